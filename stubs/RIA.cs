// Stand-in for RIA, the host's image alignment library, which no registry serves: phase
// correlation through the RIPL stand-in. The rebin and fastSize hints are taken but not needed;
// this stand-in always measures at full size.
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
            private readonly RIPL ripl = new RIPL();
            private readonly Rectangle area;
            private RawImage reference;
            private RawImage referenceSpectrum;

            internal ShiftMeasurer(Rectangle area)
            {
                this.area = area;
            }

            /// <summary>Forgets the reference, so the next image becomes it.</summary>
            public void Reset()
            {
                reference = null;
            }

            /// <summary>
            /// The first image after creation or Reset is kept as the reference (0, 0, 1). For
            /// later ones: how far their content lies moved against it over the area (right and
            /// down positive), and the normalized cross-correlation at that shift.
            /// </summary>
            public ShiftResult ComputeShift(RawImage image)
            {
                if (reference == null)
                {
                    reference = image.Clone(RawImage.Access.Clone);
                    referenceSpectrum = Spectrum(reference);
                    return new ShiftResult { dx = 0f, dy = 0f, confidence = 1f };
                }
                RawImage spectrum = ripl.Complex.MultiplyCC(Spectrum(image), referenceSpectrum);
                Whiten(spectrum);
                RawImage correlation = ripl.Transforms.IFFT(spectrum, RIPL.IFFT_Mode.VALUES);
                PointF peak = ripl.Statistics.InterpolatePeak(correlation, ripl.Statistics.MaximumPosition(correlation), 3);
                ShiftResult result = new ShiftResult();
                result.dx = peak.X > area.Width / 2f ? peak.X - area.Width : peak.X;
                result.dy = peak.Y > area.Height / 2f ? peak.Y - area.Height : peak.Y;

                // Where both the reference pixel p and the image pixel p + shift lie in the area.
                int dx = (int)Math.Round(result.dx), dy = (int)Math.Round(result.dy);
                Rectangle overlap = Rectangle.Intersect(area, new Rectangle(area.X - dx, area.Y - dy, area.Width, area.Height));
                Rectangle moved = new Rectangle(overlap.X + dx, overlap.Y + dy, overlap.Width, overlap.Height);
                result.confidence = (float)Math.Max(0.0, ripl.Statistics.QualityOfMatch(
                    ripl.Conversions.Copy(reference, overlap), ripl.Conversions.Copy(image, moved)));
                return result;
            }

            private RawImage Spectrum(RawImage image)
            {
                return ripl.Transforms.FFT(ripl.Conversions.Copy(image, area), RIPL.FFT_Mode.VALUES, RIPL.FFT_Window.Hanning);
            }

            /// <summary>Divides each value by its modulus, so only the phases count.</summary>
            private static unsafe void Whiten(RawImage spectrum)
            {
                for (int y = 0; y < spectrum.Size.Height; y++)
                {
                    float* p = (float*)spectrum.GetWriteAccess<float>().Ptr(y);
                    for (int i = 0; i < 2 * spectrum.Size.Width; i += 2)
                    {
                        float modulus = (float)Math.Sqrt(p[i] * p[i] + p[i + 1] * p[i + 1]);
                        if (modulus > 0f)
                        {
                            p[i] /= modulus;
                            p[i + 1] /= modulus;
                        }
                    }
                }
            }

            public void Dispose()
            {
                ripl.Dispose();
                if (reference != null)
                {
                    reference.Dispose();
                    referenceSpectrum.Dispose();
                }
            }
        }

        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData descriptor, bool rebin, bool fastSize)
        {
            return CreateShiftMeasurer(descriptor, rebin, fastSize, Rectangle.Empty);
        }

        /// <summary>A measurer over area, clipped to the image; the whole image when area is empty.</summary>
        public ShiftMeasurer CreateShiftMeasurer(RawImage.DescriptorData descriptor, bool rebin, bool fastSize, Rectangle area)
        {
            Rectangle whole = new Rectangle(Point.Empty, descriptor.Size);
            return new ShiftMeasurer(area.IsEmpty ? whole : Rectangle.Intersect(area, whole));
        }

        public void Dispose()
        {
        }
    }
}
