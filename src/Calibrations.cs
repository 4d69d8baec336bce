using System;
using System.Text;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.Enums;

using System.Drawing;
using System.Windows;

using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// The working class for all stigmation- and alignment related functions.
    /// </summary>
    public class Calibrations : ICalibrations
    {
        public Calibrations()
        {
        }

        /// <summary>
        /// A sector filter is an image containing cosine functions with a specific frequency,
        /// fading out to all sides.
        /// The image is lying in the fourier space indent instead of quadrant,
        /// which makes it useless for image processing.
        /// However, taking the sum of two FFT images, multipied by the two images of this function,
        /// leads to a rapid change of the value, which changes sign with the tilt direction.
        /// The direction of the change is parallel to the y axis of the sector filter. 
        /// </summary>
        /// <param name="height">Height of the sector filter image in pixels.
        /// Due to the indent the width of the sector filter image is height/2+1</param>
        /// <param name="angle">The x axis of this filter corresponds to this angle in rotation space. </param>
        /// <returns>The sector filter image</returns>
        public Rendario.Imaging.RawImage CreateSectorFilter(int height, Angle angle)
        {
            // Only the non-negative half of the frequency axis is stored, so for height 256 the
            // width is 129 columns.
            int width = height / 2 + 1;

            RawImage result = new RawImage(MakeFloatDescriptor(width, height), RawImage.Access.TEMP_COPY);

            // Integer division happens before the conversion to double, so for height 258 sigma is
            // 64, not 64.5.
            double sigma = height / 4;

            unsafe
            {
                RawImage.WriteAccessor<float> imageAccessor = result.GetWriteAccess<float>();
                float* pData = (float*)(void*)imageAccessor.Ptr(0);

                // The v loop runs over the stored columns and the u loop over half the rows. Each
                // pass writes row u and its mirror row height-1-u, so the filter is filled from
                // both ends toward the middle.
                for (int v = 0; v < width; v++)
                {
                    // For an odd height the middle row is never written and keeps whatever the
                    // TEMP_COPY buffer started with.
                    for (int u = 0; u < height / 2; u++)
                    {
                        // Atan2(v, u) measures phi from the row axis, and v is never negative, so
                        // phi stays within 0 to PI/2 in this half.
                        double phi = Math.Atan2(v, u);
                        double r2 = v * v + u * u;

                        // The Gaussian uses r^2/sigma^2 without the usual factor of 2. At r =
                        // sigma the weight is exp(-1), about 0.37.
                        double gaussian = Math.Exp(-r2 / (sigma * sigma));

                        // The factor 2 gives the cosine a period of PI, so opposite directions get
                        // the same weight. Adding phi here and subtracting it in the mirrored row
                        // keeps the pattern symmetric across the row axis.
                        pData[v + u * width] = (float)
                            (Math.Cos((double)(2 * (angle + phi))) * gaussian);

                        pData[v + (height - 1 - u) * width] = (float)
                            (Math.Cos((double)(2 * (angle - phi))) * gaussian);
                    }
                }
            }

            return result;
        }
        #region Implementation of the ICalibrations interface

        /// <summary>
        /// Convenience function to get the point to stigmate with just two images.
        /// The phase has to be adjusted to approx. 0.9*PI.
        /// The image has to contain more or less perfect granular bumps.
        /// The criterion does not work with strong contrast images and crystals.
        /// </summary>
        /// <param name="image1">A FFT image acquired a certain tilt value</param>
        /// <param name="image2">A FFT image acquired at the opposite tilt value</param>
        /// <param name="sectorFilterX">A sector filter with a certain orientation</param>
        /// <param name="sectorFilterY">A sector filter perpendicular to the first one</param>
        /// <returns>A 2D vector, containing the stigmation criterion in terms of an added or
        /// subtracted effect in each of the directions of the sector filters</returns>
        public System.Windows.Point StigmationCriterion(RawImage image1, RawImage image2,
            RawImage sectorFilterX, RawImage sectorFilterY)
        {
            // A Hamming window is used, and the empty rectangle makes the FFT cover the whole
            // image.
            return StigmationCriterion(image1, image2, sectorFilterX, sectorFilterY,
                FFT_Window.Hamming, Rectangle.Empty );
        }

        /// <summary>
        /// Essentially a convenience function to get the point to stigmate with just two images.
        /// The phase has to be adjusted to approx. 0.9*PI.
        /// The image has to contain more or less perfect granular bumps.
        /// The criterion does not work with strong contrast images and crystals.
        /// </summary>
        /// <param name="image1">A FFT image acquired a certain tilt value</param>
        /// <param name="image2">A FFT image acquired at the opposite tilt value</param>
        /// <param name="sectorFilterX">A sector filter with a certain orientation</param>
        /// <param name="sectorFilterY">A sector filter perpendicular to the first one</param>
        /// <param name="fftWindow">Hamming or Hanning</param>
        /// <param name="regionOfInterest">If empty, the full image is used,
        /// a centered square the ROI height and width otherwise</param>
        /// <returns>A 2D vector, containing the stigmation criterion in terms of an added or
        /// subtracted effect in each of the directions of the sector filters</returns>
        public System.Windows.Point StigmationCriterion(
            RawImage image1, 
            RawImage image2,
            RawImage sectorFilterX, 
            RawImage sectorFilterY, 
            FFT_Window fftWindow, 
            Rectangle regionOfInterest)
        {
            // An axis stays 0 when its sector filter is null, so a caller can evaluate just one
            // direction.
            System.Windows.Point maxCurr = new System.Windows.Point();
            
            using( RIPL ripl = new RIPL() )
            {
                // The sector filters are multiplied pixel by pixel with this spectrum, so they
                // must have the same dimensions as the FFT output.
                RawImage img1FFT = ripl.Transforms.FFT(image1,
                    RIPL.FFT_Mode.VALUES, fftWindow, 0.0, regionOfInterest );
            
                RawImage modImg1  = ripl.Complex.Modulus(img1FFT);

                // normalize it to one:
                double mean = ripl.Statistics.Mean(modImg1);

                // Dividing by the mean makes the two spectra comparable even when the images
                // differ in overall brightness or exposure. A zero mean, as for an all-black
                // image, would divide by zero.
                ripl.Basic.Divide(modImg1, mean);
            
                // Get current maxima and check them:
                RawImage img2FFT = ripl.Transforms.FFT(image2,
                    RIPL.FFT_Mode.VALUES, fftWindow, 0.0, regionOfInterest );

                RawImage modImg2  = ripl.Complex.Modulus(img2FFT);

                // normalize it to one:
                double mean2 = ripl.Statistics.Mean(modImg2);

                // modImg2 must be normalized the same way as modImg1, otherwise the difference
                // would be dominated by the intensity offset.
                ripl.Basic.Divide(modImg2, mean2);

                // modImg1 and modImg2 are real images in frequency space with sync intensities,
                // the image dimension is (height/2+1)^2. Take the difference of them:
                RawImage diffImg = ripl.Basic.Subtract(modImg1, modImg2);

                // ... and multiply it with the sector filter 
                // in M space, which comprises two images: 
                double mMean = 0.5 * (mean + mean2);

                // only do this if the sector filter is not empty
                if (null != sectorFilterX)
                {
                    RawImage filteredImg = ripl.Basic.Multiply(diffImg, sectorFilterX);
                    // The result is divided by the squared average of the two raw means, on top of
                    // the earlier per-image normalization, so the criterion scales with the
                    // original signal level.
                    maxCurr.X = ripl.Statistics.Mean(filteredImg) / (mMean * mMean);
                    filteredImg.Dispose();
                }

                // only do this if the sector filter is not empty
                if (null != sectorFilterY)
                {
                    RawImage filteredImg = ripl.Basic.Multiply(diffImg, sectorFilterY);
                    maxCurr.Y = ripl.Statistics.Mean(filteredImg) / (mMean * mMean);
                    filteredImg.Dispose();
                }

                // Clean up, if necessary. 

                img1FFT.Dispose();
                img2FFT.Dispose();

                modImg1.Dispose();
                modImg2.Dispose();

                diffImg.Dispose();

                // The intermediate images above are disposed one by one, so any early exit added
                // before this point would leak them.
                return maxCurr;
            }
        }
        #endregion

        private Rendario.Imaging.RawImage.DescriptorData MakeFloatDescriptor(int width, int height)
        {
            RawImage.DescriptorData descriptor = new RawImage.DescriptorData();
            descriptor.Width = width;
            descriptor.Height = height;
            // The 32-bit FLOATING format matches the float* writes in CreateSectorFilter.
            descriptor.Bits = 32;
            descriptor.Encoding = RawImage.Encoding.FLOATING;
            descriptor.Offset = 0;
            // Rows are packed with no padding: StrideY is width times 4 bytes, and StrideX is one
            // float.
            descriptor.StrideY = descriptor.Width * sizeof(float);
            descriptor.StrideX = sizeof(float);

            return descriptor;
        }
    }
}
