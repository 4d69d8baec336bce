// Stand-in for the host's quantified microscope image (Rendario.Common.Imaging), which no registry
// serves: an image with the pixel size from its metadata.
using Rendario.Common.Quantities;
using Rendario.Imaging;

namespace Rendario.Common.Imaging.Interfaces
{
    public interface IMicroscopeImageQuantified
    {
        RawImage Image { get; }
        ImageMetadata Metadata { get; }
    }

    public class ImageMetadata
    {
        public BinaryResult BinaryResult { get; set; }
    }

    public class BinaryResult
    {
        /// <summary>Null when the acquisition recorded no pixel size.</summary>
        public PixelSize? PixelSize { get; set; }
    }

    public struct PixelSize
    {
        public PixelSize(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; private set; }
        public Length Y { get; private set; }
    }

    /// <summary>An image as the host hands one in.</summary>
    public class MicroscopeImageQuantified : IMicroscopeImageQuantified
    {
        public MicroscopeImageQuantified(RawImage image, PixelSize? pixelSize)
        {
            Image = image;
            Metadata = new ImageMetadata { BinaryResult = new BinaryResult { PixelSize = pixelSize } };
        }

        public RawImage Image { get; private set; }
        public ImageMetadata Metadata { get; private set; }
    }
}
