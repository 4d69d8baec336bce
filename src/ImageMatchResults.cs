/*
 * Collects pattern-match hits in an untyped list with an overall status that starts as Failed.
 * Callers fill it through Add, which stores each non-null match and lets the status become
 * Success, after which it stays Success.
 */
using System;
using System.Collections;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    [Serializable()]
    public class ImageMatchResults : IImageMatchResults
    {
        public ImageMatchResults()
        {
            this.ResultCollection = new System.Collections.ArrayList();
            this.ImageMatchStatus = Interface.SuccesStatus.Failed;
        }
        #region IImageMatchResults Members

        public System.Collections.ArrayList ResultCollection { get; set; }

        public Interface.SuccesStatus ImageMatchStatus { get; set; }

        private Rendario.Imaging.RawImage matchImage;
        public Rendario.Imaging.RawImage MatchImage
        {
            get
            {
                return this.matchImage;
            }
            set
            {
                matchImage = null;
                if (value != null)
                {
                    matchImage = value;
                }
            }
        }

        public void Add(IMatch match, Interface.SuccesStatus success)
        {
            // Until a Success arrives, each call overwrites the status with the one passed. For
            // example, Add(a, Failed), Add(b, Success), Add(c, Failed) ends as Success. A null
            // match can still change the status but adds no entry.
            if (ImageMatchStatus != Interface.SuccesStatus.Success)
                ImageMatchStatus = success;
            if (match != null)
            {
                ResultCollection.Add(match);
            }
        }
        #endregion
    }
}
