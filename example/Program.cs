using System;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.RawImageImplementation;

namespace Example
{
    /// <summary>
    /// What a host does: hands the library a RawImage and reads what comes back.
    /// </summary>
    class Program
    {
        static void Main()
        {
            IRawImageProcessing processing = new RawImageImplementation();

            // A 16×16 8-bit ramp holding grey levels 50…150.
            RawImage image = new RawImage(16, 16, RawImage.Encoding.INTEGER, 8, RawImage.Access.WRITABLE);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                    image[x, y] = 50 + 100 * (y * 16 + x) / 255.0;

            RawImage stretched = processing.ContrastBrightness.StretchHistogram(image, 0.02, 0.98, 0, 255);
            Console.WriteLine("Input spans {0}…{1}, stretched spans {2}…{3}",
                image[0, 0], image[15, 15], stretched[0, 0], stretched[15, 15]);

            int[] histogram = processing.ContrastBrightness.Histogram(stretched);
            Console.WriteLine("Stretched histogram: {0} levels, {1} pixels at 0, {2} at 255",
                histogram.Length, histogram[0], histogram[255]);
        }
    }
}
