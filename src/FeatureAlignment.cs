/*
 * Hands out feature alignment objects, creating a new instance on every call so that no state is
 * shared between callers. Three overloads build DriftCorrectedImaging from a first image,
 * optionally adding a reduced area and a total frame count, and the remaining two return a new
 * pattern matcher and a new shift measurer.
 */
using Rendario.Imaging;

using Rendario.ImageProcessing.Interface.Raw;

using System.Drawing;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class FeatureAlignment : IFeatureAlignment
    {
        #region IFeaturAlignment Members

        /// <summary>
        /// Both settings are passed unchanged to the constructor.
        /// </summary>
        public IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage, 
            Rectangle reducedAreaDciSettings, uint totalNumberOfFrames)
        {
            return new DriftCorrectedImaging(firstImage,
                reducedAreaDciSettings, totalNumberOfFrames);
        }

        public IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage,
            Rectangle reducedAreaDciSettings)
        {
            return new DriftCorrectedImaging(firstImage,
                reducedAreaDciSettings);
        }

        public IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage)
        {
            return new DriftCorrectedImaging(firstImage);
        }


        public IImagePatternMatch GetPatternMatcher()
        {
            return new ImagePatternMatch();
        }

        public IImageShiftMeasurement GetImageShiftMeasurer()
        {
            return new ImageShiftMeasurer();
        }

        #endregion
    }
}
