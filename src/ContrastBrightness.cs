using System;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// The working class for all operations related to manipulating the brightness and contrast 
    /// of an image, both on global and local level. 
    /// </summary>
    class ContrastBrightness : IContrastBrightness
    {
        /// <summary>
        /// Stretches the histogram of an image.
        /// </summary>
        /// <param name="img">Input image</param>
        /// <param name="BottomTailFraction">Fraction of pixels that are set to 0. Tail ends are not stretched.</param>
        /// <param name="TopTailFraction">Fraction of pixels that are set to max value. Tail ends are not stretched.</param>
        /// <param name="BottomGrayLevel">Set the lower cutoff value to this gray level. </param>
        /// <param name="TopGrayLevel">Set the upper cutoff value to this gray level.</param>
        /// <returns>A new image: Input image with changed contrast.</returns>
        public RawImage StretchHistogram(RawImage img, double BottomTailFraction, double TopTailFraction,
            double BottomGrayLevel, double TopGrayLevel)
        {
            // The clone is stretched and returned, and the input image is left unchanged.
            RawImage modImg = img.Clone(RawImage.Access.WRITABLE);
            ///////////////////////////////////
            // "preparations for tone mapping:
            ///////////////////////////////////

            //Calculate the number of gray levels:

            int numberOfGrayLevels = (int)Math.Pow(2.0, img.Descriptor.Bits);

            ////////////////
            // calc histogram for the given image
            ////////////////
            using (RIPL ripl = new RIPL())
            {
                // Plain per-level counts. The loop below accumulates them itself.
                int[] histogram = ripl.Statistics.Histogram(modImg, numberOfGrayLevels);

                // Pixel value for which major parts of the population is affected. 
                int startIdx = 0;
                // If no cumulative fraction is <= TopTailFraction, endIdx stays at the last gray
                // level.
                int endIdx = numberOfGrayLevels - 1;

                #region Cumulative closure over the data constraining start idx and end idx with the cut fraction.
                int cumulativeOccurences = 0;        // used to calc the percentage.
                double fractionValue = 0.0;                // Percentage (in nr. of pixel)

                // Equivalent to Number of total pixels. 
                int totPixels = img.Descriptor.Width * img.Descriptor.Height;

                // startIdx ends as the last level whose cumulative fraction is still below
                // BottomTailFraction. endIdx ends as the last level at or under TopTailFraction.
                // For example, with Bottom 0.01, a level holding 0.5% cumulative becomes startIdx,
                // and the next level above 1% does not.
                for (int i = 0; i < histogram.Length; ++i)
                {
                    cumulativeOccurences += histogram[i];

                    // The total is taken from img, the image being stretched, so the fractions
                    // reach 1.0 at the last occupied level.
                    fractionValue = (double)cumulativeOccurences / (double)(totPixels);

                    // Because startIdx is the last level still under the bottom fraction, pixels
                    // at exactly startIdx map to 0.
                    if (fractionValue < BottomTailFraction) startIdx = i;
                    if (fractionValue <= TopTailFraction) endIdx = i;
                };
                #endregion

                ///////////////////////////////
                // Perform Histogram Stretch
                ///////////////////////////////

                double scale = endIdx - startIdx; // instead of Top and bottom we use endIdx and Startidx

                // some helpful ints to avoid frequent substructions.

                int idxH = img.Descriptor.Height;
                int idxW = img.Descriptor.Width;
                int idxBits = modImg.Descriptor.Bits;

                #region unsafe version
                // Only 8-bit and 16-bit images are handled. For any other bit depth the unmodified
                // clone is returned.
                switch (idxBits)
                {
                    case 8:
                        unsafe
                        {
                            using (RawImage.WriteAccessor<byte> ptrA = modImg.GetWriteAccess<byte>())
                            {
                                byte* lpByte = (byte*)(void*)ptrA.Ptr(0);

                                // For 8-bit pixels the byte stride can index the buffer directly,
                                // because each element is one byte.
                                int idxStride = modImg.Descriptor.StrideY;

                                byte MaxByte = byte.MaxValue;
                                // Values within half a quantum of 1.0 snap to the maximum instead
                                // of being rounded. This also catches results above 1.0 from
                                // pixels above endIdx, which would otherwise overflow the cast.
                                double relaxedMaxByte = 1.0 / (2.0 * MaxByte);

                                for (int y = 0; y < idxH; ++y)
                                {
                                    for (int x = 0; x < idxW; ++x)
                                    {
                                        // we have to calc new color and then use it
                                        double newColorValue = (double)lpByte[x + y * idxStride] - startIdx;

                                        if (newColorValue < 0)
                                        {
                                            lpByte[x + y * idxStride] = 0;
                                            continue;
                                        }

                                        // Example: with startIdx 10, endIdx 210 and pixel 110, the
                                        // result is 100/200 = 0.5, which gives 128 after rounding.
                                        newColorValue = newColorValue / scale;

                                        if (newColorValue > 1.0 - relaxedMaxByte)
                                        {
                                            lpByte[x + y * idxStride] =
                                                MaxByte;
                                        }
                                        else
                                        {
                                            lpByte[x + y * idxStride] =
                                                (byte)(newColorValue * MaxByte + 0.5);
                                        }
                                    } // end of for x
                                } // end of for y 
                            } // end of using
                        } // end of unsafe
                        break;
                    case 16:
                        unsafe
                        {
                            using (RawImage.WriteAccessor<UInt16> ptrA = modImg.GetWriteAccess<UInt16>())
                            {
                                UInt16* lpUInt16 = (UInt16*)(void*)ptrA.Ptr(0);

                                // denote stride not in bytes but in singular entities

                                int idxStride = modImg.Descriptor.StrideY / modImg.Descriptor.StrideX;

                                UInt16 MaxUInt16 = UInt16.MaxValue;
                                double relaxedMaxUInt16 = 1.0 / (2.0 * MaxUInt16);

                                for (int y = 0; y < idxH; ++y)
                                {
                                    for (int x = 0; x < idxW; ++x)
                                    {
                                        // we have to calc new color and then use it
                                        double newColorValue = (double)lpUInt16[x + y * idxStride] - startIdx;

                                        if (newColorValue < 0.0)
                                        {
                                            lpUInt16[x + y * idxStride] = 0;
                                            continue;
                                        }

                                        newColorValue = newColorValue / scale;

                                        if (newColorValue > 1.0 - relaxedMaxUInt16)
                                        {
                                            lpUInt16[x + y * idxStride] = MaxUInt16;
                                        }
                                        else
                                        {
                                            lpUInt16[x + y * idxStride] =
                                                (UInt16)(newColorValue * MaxUInt16 + 0.5);
                                        }
                                    } // end of for x run
                                } // end of for y run
                            } // end of using
                        } // end of unsafe code
                        break;
                }// end of switch
                #endregion
            }// end of "using ripl"

            return modImg;
        }

        /// <summary>
        /// Builds a lookup table from source gray levels to master gray levels by matching
        /// normalized cumulative distributions. The result has one entry per master histogram bin.
        /// </summary>
        public int[] MapHistogram(RawImage img, int[] masterHistogram)
        {
            int histSize = masterHistogram.Length;

            double[] imgCumHistNorm = new double[histSize];   // Cumulative histogram for the given img.
            double[] masterCumHistNorm = new double[histSize];  // Cumulative histogram for the master img.

            int[] histogramMap = new int[histSize];

            //
            // Calculate the cumulative densities for the histograms of both
            // images and normalize them.
            //
            using (RIPL ripl = new RIPL())
            {
                int[] imgHist = ripl.Statistics.Histogram(img);

                // both histograms must have the same size
                if (imgHist.Length != histSize)
                {
                    // If the bin counts differ, the identity map is returned, so applying it
                    // leaves the image unchanged.
                    for (int i = 0; i < histSize; ++i) histogramMap[i] = i;
                    return histogramMap;
                }

                int masterTotal = 0;
                int idxTimg, inxTmaster;
                // Image fractions are normalized by the pixel count. Master fractions are
                // normalized by the sum of the master's bins, so the master may come from an image
                // of any size.
                int iTot = img.Descriptor.Size.Width * img.Descriptor.Size.Height;

                for (idxTimg = 0; idxTimg < histSize; ++idxTimg)
                {
                    imgCumHistNorm[idxTimg] = 0.0;
                    masterCumHistNorm[idxTimg] = 0.0;
                    // Every entry starts as the identity. Source levels that the loop below never
                    // advances to keep mapping to themselves.
                    histogramMap[idxTimg] = idxTimg;

                    masterTotal += masterHistogram[idxTimg];
                }

                imgCumHistNorm[0] = (double)(imgHist[0]) / (double)(iTot);

                for (idxTimg = 1; idxTimg < histSize; ++idxTimg)
                {
                    imgCumHistNorm[idxTimg] = imgCumHistNorm[idxTimg - 1]
                                              + (double)(imgHist[idxTimg]) / (double)(iTot);
                }

                // A master histogram whose bins sum to zero makes every master fraction NaN. The
                // comparison below then always fails, and the identity map stays in place.
                masterCumHistNorm[0] = (double)(masterHistogram[0]) / (double)(masterTotal);

                for (idxTimg = 1; idxTimg < histSize; ++idxTimg)
                {
                    masterCumHistNorm[idxTimg] = masterCumHistNorm[idxTimg - 1]
                                                 + (double)(masterHistogram[idxTimg]) / (double)(masterTotal);
                }
                //
                //
                // Here the mapping occurs. Find the smallest value for each
                // value in the target histogram such that target[j] >= source[i]
                // and store that index j  in map[i].
                //
                //
                for (inxTmaster = 0, idxTimg = 0; inxTmaster < histSize; inxTmaster++)
                {
                    while (imgCumHistNorm[idxTimg] < masterCumHistNorm[inxTmaster]
                           && idxTimg < histSize - 1)
                    {
                        idxTimg++;
                        histogramMap[idxTimg] = inxTmaster;
                    }
                }
            }

            return histogramMap;
        }// end of function MapHistogram

        /// <summary>
        /// Histogram matching against a given histogram.
        /// </summary>
        /// <param name="img">Image which should be matched.</param>
        /// <param name="masterHistogram">The actual histogram</param>
        /// <returns>An image with altered contrast.</returns>
        public RawImage MatchHistogram(RawImage img, int[] masterHistogram)
        {
            RawImage modImg = null;

            using (RIPL ripl = new RIPL())
            {
                int[] map = MapHistogram(img, masterHistogram);

                // Images that are not 8-bit or 16-bit come back as an unmapped copy.
                modImg = ApplyHistogramMap(img, map);

            } // end of using "RIPl"

            return modImg;
        }// end of Match Histogram output with backprojection.

        public RawImage ApplyHistogramMap(RawImage img, int[] histogramMap)
        {
            // The source image is not modified. Each pixel value is used as an index into
            // histogramMap, so the map must have at least 2^bits entries, or a pixel beyond its
            // end throws.
            RawImage modImg = img.Clone(RawImage.Access.TEMP_COPY);

            ///////////////////////////////////
            // Mapping occurs
            ////////////////////////////////////

            int xPix, yPix;
            int w = modImg.Descriptor.Width;
            int h = modImg.Descriptor.Height;
            int idxStride = modImg.Descriptor.StrideY;
            int bits = modImg.Descriptor.Bits;

            unsafe
            {
                switch (bits)
                {
                    case 8:
                        using (RawImage.WriteAccessor<byte> ptrAaccessor = modImg.GetWriteAccess<byte>())
                        {

                            byte* ptrA = (byte*)(void*)ptrAaccessor.Ptr(0);

                            for (yPix = 0; yPix < h; ++yPix)
                            {
                                for (xPix = 0; xPix < w; ++xPix)
                                {
                                    // Get a byte value.
                                    byte currColor = ptrA[xPix + yPix * idxStride];

                                    // Single value mapping - following the given
                                    // histogram mapping
                                    ptrA[xPix + yPix * idxStride]
                                        = (byte)(histogramMap[currColor]); // warning: loss of data !
                                } // <--- end of for i
                            }//<--- end of for j
                            break;
                        }
                    case 16:
                        using (RawImage.WriteAccessor<ushort> ptrAaccessor = modImg.GetWriteAccess<ushort>())
                        {

                            ushort* ptrA = (ushort*)(void*)ptrAaccessor.Ptr(0);
                            
                            // make physical dimension counted in ints,
                            // not bytes.
                            idxStride = modImg.Descriptor.StrideY / modImg.Descriptor.StrideX;

                            for (yPix = 0; yPix < h; ++yPix)
                            {
                                for (xPix = 0; xPix < w; ++xPix)
                                {
                                    // Get a 16 bit value.
                                    UInt16 currColor = ptrA[xPix + yPix * idxStride];

                                    // Single value mapping - following the given
                                    // histogram mapping
                                    ptrA[xPix + yPix * idxStride]
                                        = (UInt16)(histogramMap[currColor]);
                                } // <--- end of for i
                            }//<--- end of for j
                            break;
                        }
                }// end switch for presented "bits" value
            }// end of unsafe pointer arithmetics

            return modImg;
        }// end of function "ApplyHistogramMap"

        /// <summary>
        /// Histogram matching against the histogram of a master image.
        /// </summary>
        /// <param name="img">Image which should be matched.</param>
        /// <param name="masterImg">An image representing the target histogram; it can be approximated by the 
        /// approximate mean of many images (RIF)
        /// Should not be used if you only have one image as target because meanwhile there should not be sufficent
        /// contrast in the image.</param>
        /// <returns>An image with altered contrast.</returns>
        public RawImage MatchHistogram(RawImage img, RawImage masterImg)
        {
            RawImage modImg = null;

            using (RIPL ripl = new RIPL())
            {
                // The master histogram is taken with the same default bin count as the image's
                // histogram in MapHistogram. Otherwise the sizes differ and the identity map is
                // used.
                int[] masterHistogram = ripl.Statistics.Histogram(masterImg);
                int[] map = MapHistogram(img, masterHistogram);

                modImg = ApplyHistogramMap(img, map);

            } // end of using "RIPl"

            return modImg;
        }// end of Match Histogram output with backprojection.

        public int[] Histogram(RawImage image)
        {
            using (RIPL ripl = new RIPL())
            {
                return ripl.Statistics.Histogram(image);
            }
        }
    }// end of class ContrastBrightness.
}// end of namespace RawImageImplementation 
