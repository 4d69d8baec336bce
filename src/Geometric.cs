/*
 * Scales a raw image to a requested output size by handing the work to a RIPL instance's geometric
 * operations.
 */
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class Geometric : IGeometric
    {
        #region IGeometric Members
        public Rendario.Imaging.RawImage Scale(Rendario.Imaging.RawImage image, System.Drawing.Size outSize)
        {
            // The RIPL instance is disposed when the block exits, after Scale has produced its
            // return value.
            using (RIPL ripl = new RIPL())
            {
                return   ripl.Geometric.Scale(image, outSize);
            }
        }
        #endregion
    }
}
