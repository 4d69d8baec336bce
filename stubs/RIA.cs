// Stand-in for RIA, the host's image alignment library, which no registry serves.
using System;
using System.Drawing;

namespace Rendario.Imaging
{
    public class RIA : IDisposable
    {
        /// <summary>How far an image's content lies shifted against the reference.</summary>
        public struct ShiftResult
        {
            public float dx;
            public float dy;
            public float confidence;
        }

        public class ShiftMeasurer : IDisposable
        {
            public void Reset()
            {
                throw new NotSupportedException("Shift measurement comes with the Fourier jobs.");
            }

            public ShiftResult ComputeShift(RawImage image)
            {
                throw new NotSupportedException("Shift measurement comes with the Fourier jobs.");
            }

            public void Dispose()
            {
            }
        }

        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData descriptor, bool rebin, bool fastSize)
        {
            throw new NotSupportedException("Shift measurement comes with the Fourier jobs.");
        }

        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData descriptor, bool rebin, bool fastSize, Rectangle area)
        {
            throw new NotSupportedException("Shift measurement comes with the Fourier jobs.");
        }

        public void Dispose()
        {
        }
    }
}
