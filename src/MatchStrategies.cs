using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// performs the Sobel filtered correlation match
    /// </summary>
    public class MatcherEdgeDetect : CorrelationMatcher
    {
        private const short MedianStrength = 3;

        public override Rendario.Imaging.RawImage PerformMatch(Rendario.ImageProcessing.Interface.Acceptance acceptance, Rendario.ImageProcessing.Interface.Raw.IImageMatchResults matchResults, Rendario.Imaging.RawImage theOriginalFiducialImage, ref Rendario.Imaging.RawImage theOriginalMasterImage)
        {
            Rendario.Imaging.RawImage theEditedFiducialImage;

            // The Sobel outputs and the returned image are created inside this using block.
            // Whether they remain valid after the RIPL instance is disposed depends on RIPL.
            using (RIPL ripl = new RIPL())
            {
                // Filter the images using the Sobel filter
                Rendario.Imaging.RawImage theEditedMasterImage = ripl.Filters.Sobel(theOriginalMasterImage);
                theEditedFiducialImage = ripl.Filters.Sobel(theOriginalFiducialImage);

                // Perform the match using the filtered images...
                CorrelationMatch(acceptance, matchResults, theOriginalMasterImage, theOriginalFiducialImage, theEditedMasterImage, theEditedFiducialImage);
            }
            return theEditedFiducialImage;
        }
    }

    #region MatcherStandard
    public class MatcherStandard : CorrelationMatcher
    {
        #region IMatcher Members

        public override Rendario.Imaging.RawImage PerformMatch(
            Rendario.ImageProcessing.Interface.Acceptance acceptance,
            Rendario.ImageProcessing.Interface.Raw.IImageMatchResults matchResults,
            Rendario.Imaging.RawImage theFiducialImage,
            ref Rendario.Imaging.RawImage theMasterImage)
        {
            // RIPL.TemplateMatchUsingQuotients expects contrast symmetry meaning bright spots on the master image
            // shall refer to bright spots on the fiducial image too. Perform any image subtraction before calling this
            // function (e.g. for dark image correction, use 1st.Master= native master image, 1st.Fiducial= dark image;
            // this will result in difference- images).
            CorrelationMatch(acceptance, matchResults, theMasterImage, theFiducialImage, theMasterImage, theFiducialImage);
            return theFiducialImage;
        }
        #endregion
    }
    #endregion
}
