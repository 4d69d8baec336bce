/*
 * Wraps RIPL conversion calls behind the IConversions interface. Each method creates a RIPL
 * instance in a using block, delegates the work to it, and disposes of it before returning. Cast
 * and Copy produce a new image from a rectangle of the source image, while Integrate blends a new
 * frame into a running average held in the first image.
 */
using System.Text;

using System.Drawing;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    using RIPL_Reformat_Layout = RIPL.Reformat_Layout;

    class Conversions : IConversions
    {
        #region IConversions Members

        public RawImage Recode(
            RawImage image, 
            Reformat_Layout layout, int bits, RawImageEncoding encoding)
        {
            using (RIPL ripl = new RIPL())
            {
                // The enums are converted through their integer values, so Reformat_Layout and
                // RawImageEncoding must keep the same numeric values as RIPL.Reformat_Layout and
                // RawImage.Encoding.
                return ripl.Conversions.Recode(image,
                    (RIPL_Reformat_Layout)(int)layout, bits,
                    (RawImage.Encoding)(int)encoding);
            }
        }

        public RawImage Cast(RawImage sourceImage, Rectangle sourceRect)
        {
            RawImage newImage = new RawImage(sourceRect.Width, sourceRect.Height,
                sourceImage.Descriptor.Encoding, sourceImage.Descriptor.Bits,
                RawImage.Access.WRITABLE);

            using (RIPL ripl = new RIPL())
            {
                ripl.Conversions.Cast(newImage, sourceImage, sourceRect);
            }
            return newImage;
        }

        public RawImage Copy(RawImage sourceImage, Rectangle sourceRect)
        {
            using (RIPL ripl = new RIPL())
            {
                return ripl.Conversions.Copy(sourceImage, sourceRect);
            }
        }

        public RawImage Integrate(RawImage imageA, RawImage imageB, int numberOfFrames)
        {
            double op1 = 1.0;
            // op2 weights the new frame and op1 weights the accumulated image, so they always sum
            // to 1; for example, numberOfFrames 4 gives imageB 0.25 and imageA 0.75.
            double op2 = 1.0 / (double)numberOfFrames;

            op1 = 1.0 - op2;

            using (RIPL ripl = new RIPL())
            {
                ripl.Basic.Blend(imageA, imageB, new PointF(0, 0), op1, op2);
            }

            return imageA;
        }
        #endregion
    }
}
