/*
 * Turns a grey-level difference image into a cleaned mask. It first picks a threshold from the
 * image histogram with Otsu's method, using only the upper half of the 256 bins. It then applies a
 * morphological closing: closingLevel 3x3 dilations followed by the same number of 3x3 erosions.
 * The passes alternate between the result image and a cloned scratch image.
 */
using System;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class MotionDetection : IMotionDetection
    {
        /// <summary>
        /// Each call makes its own RIPL instance, and disposes it after the result image is
        /// produced.
        /// </summary>
        public Rendario.Imaging.RawImage CleanDifferenceImage(Rendario.Imaging.RawImage differenceImage, int closingLevel)
        {
            using (RIPL rpl = new RIPL())
            {
                int threshold = this.GetThreshold(rpl, differenceImage);
                // Threshold is applied with the histogram-derived value and the value one above
                // it; for example, 148 gives arguments 149 and 148.
                RawImage res = rpl.Basic.Threshold(differenceImage, threshold + 1, 0, threshold, 1);

                using (RawImage resTmp = res.Clone(RawImage.Access.Clone))
                {
                    // Dilation passes alternate buffers: count 0 calls Dilate3x3(res, resTmp), and
                    // count 1 calls Dilate3x3(resTmp, res).
                    for (int count = 0; count < closingLevel; count++)
                    {
                        if (count % 2 == 0)
                        {
                            rpl.Morphology.Dilate3x3(res, resTmp);
                        }
                        else
                        {
                            rpl.Morphology.Dilate3x3(resTmp, res);
                        }
                    }
                    
                    // Erosions run the counts in reverse, so the buffer order mirrors the
                    // dilations. The last pass is always count 0, which calls Erode3x3(resTmp,
                    // res). With closingLevel 0, no pass runs and res is the plain thresholded
                    // image.
                    for (int count = closingLevel - 1; count >= 0; count--)
                    {
                        if (count % 2 == 0)
                        {
                            rpl.Morphology.Erode3x3(resTmp, res);
                        }
                        else
                        {
                            rpl.Morphology.Erode3x3(res, resTmp);
                        }
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Ignores bins 0 to 127 and builds a probability histogram over bins 128 to 255. Each
        /// probability divides a bin count by the number of pixels left after removing the
        /// lower-half count.
        /// </summary>
        private int GetThreshold(RIPL rpl, RawImage image)
        {
            int histogramCount = 256;
            int elimationOffset = histogramCount / 2;
            int[] histo = rpl.Statistics.Histogram(image, histogramCount);

            //elimation
            double pixelWithValueZero = 0;
            int count;
            for (count = 0; count < elimationOffset; count++)
            {
                pixelWithValueZero += histo[count];
            }

            double[] pdfhistogram = new double[elimationOffset];
            // If every pixel falls in the lower half, this is 0. Every probability is then NaN, no
            // bin passes Otsu's range check, and the threshold comes out as 128.
            double pixelWithoutValueZero = (double)image.Size.Height * (double)image.Size.Width - pixelWithValueZero;
            for (count = elimationOffset; count < histogramCount; count++)
            {
                pdfhistogram[count - elimationOffset] = histo[count] / pixelWithoutValueZero;
            }
            int threshold = this.GetThesholdOtsusMethod(pdfhistogram);
            // Otsu's index is relative to bin 128, so an index of 20 becomes threshold 148.
            return threshold + elimationOffset;
        }

        /// <summary>
        /// Standard Otsu search. pk holds cumulative class probability, ct holds the cumulative
        /// first moment, and ctOverall is the total mean. The result is the bin that maximises
        /// between-class variance.
        /// </summary>
        [Obsolete]
        private int GetThesholdOtsusMethod(double[] pdfhistogram)
        {
            double[] pk = new double[pdfhistogram.Length];
            double[] ct = new double[pdfhistogram.Length];
            pk[0] = pdfhistogram[0];
            ct[0] = 0;

            for (int count = 1; count < pdfhistogram.Length; count++)
            {
                pk[count] = pk[count - 1] + pdfhistogram[count];
                ct[count] = ct[count - 1] + count * pdfhistogram[count];
            }
            double ctOverall = ct[pdfhistogram.Length - 1];
            int maxk = 0;
            double maxTrans = 0;
            double tmp = 0;
            for (int count = 0; count < pdfhistogram.Length; count++)
            {
                // Bins where the cumulative probability is exactly 0 or 1 would divide by zero, so
                // they are skipped.
                if (pk[count] > 0 && pk[count] < 1)
                {
                    tmp = Math.Pow(ctOverall * pk[count] - ct[count], 2) / (pk[count] * (1 - pk[count]));
                    
                    if (tmp > maxTrans)
                    {
                        maxTrans = tmp;
                        maxk = count;
                    }
                }
            }
            // If no bin gives positive variance, the result stays 0.
            return maxk;
        }
    }
}
