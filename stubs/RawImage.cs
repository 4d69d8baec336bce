// Stand-in for Rendario.Imaging.RawImage, the host's image container, which no registry serves:
// a plain image in zeroed unmanaged memory with rows packed without padding.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Rendario.Imaging
{
    public class RawImage : IDisposable
    {
        public enum Encoding { INTEGER, FLOATING, COMPLEX }

        public enum Access { TEMP_COPY, WRITABLE, ReadWrite, Clone }

        public struct DescriptorData
        {
            public int Width;
            public int Height;
            public int Bits;
            public Encoding Encoding;
            public int Offset;
            /// <summary>Bytes a pixel.</summary>
            public int StrideX;
            /// <summary>Bytes a row.</summary>
            public int StrideY;

            public Size Size { get { return new Size(Width, Height); } }
        }

        /// <summary>Hands out the address of the pixel rows while it is held.</summary>
        public class WriteAccessor<T> : IDisposable where T : struct
        {
            private readonly RawImage image;

            internal WriteAccessor(RawImage image)
            {
                this.image = image;
            }

            public IntPtr Ptr(int row)
            {
                return image.data + row * image.descriptor.StrideY;
            }

            public void Dispose()
            {
            }
        }

        private DescriptorData descriptor;
        private IntPtr data;

        /// <summary>For a half spectrum: the width of the image it is the transform of.</summary>
        internal int SpectrumWidth;

        public RawImage(int width, int height, Encoding encoding, int bits, Access access)
        {
            descriptor.Width = width;
            descriptor.Height = height;
            descriptor.Encoding = encoding;
            descriptor.Bits = bits;
            descriptor.StrideX = bits / 8;
            descriptor.StrideY = width * descriptor.StrideX;
            int bytes = Math.Max(1, descriptor.StrideY * height);
            data = Marshal.AllocHGlobal(bytes);
            Marshal.Copy(new byte[bytes], 0, data, bytes);
        }

        public RawImage(Size size, Encoding encoding, int bits, Access access)
            : this(size.Width, size.Height, encoding, bits, access)
        {
        }

        public RawImage(DescriptorData descriptor, Access access)
            : this(descriptor.Width, descriptor.Height, descriptor.Encoding, descriptor.Bits, access)
        {
        }

        ~RawImage()
        {
            Dispose();
        }

        public DescriptorData Descriptor { get { return descriptor; } }

        public Size Size { get { return descriptor.Size; } }

        /// <summary>
        /// A pixel as a number (the real part of a COMPLEX one). Integer pixels are written
        /// rounded and clamped to their range.
        /// </summary>
        public unsafe double this[int x, int y]
        {
            get
            {
                byte* p = Pixel(x, y);
                if (descriptor.Encoding != Encoding.INTEGER)
                    return *(float*)p;
                switch (descriptor.Bits)
                {
                    case 8: return *p;
                    case 16: return *(ushort*)p;
                    default: return *(uint*)p;
                }
            }
            set
            {
                byte* p = Pixel(x, y);
                if (descriptor.Encoding != Encoding.INTEGER)
                {
                    *(float*)p = (float)value;
                    return;
                }
                double v = Math.Max(0.0, Math.Min(Math.Pow(2.0, descriptor.Bits) - 1, Math.Floor(value + 0.5)));
                switch (descriptor.Bits)
                {
                    case 8: *p = (byte)v; break;
                    case 16: *(ushort*)p = (ushort)v; break;
                    default: *(uint*)p = (uint)v; break;
                }
            }
        }

        private unsafe byte* Pixel(int x, int y)
        {
            if (data == IntPtr.Zero)
                throw new ObjectDisposedException("RawImage");
            if ((uint)x >= (uint)descriptor.Width || (uint)y >= (uint)descriptor.Height)
                throw new ArgumentOutOfRangeException("x, y", "The pixel lies outside the image.");
            return (byte*)data + y * descriptor.StrideY + x * descriptor.StrideX;
        }

        public unsafe RawImage Clone(Access access)
        {
            RawImage copy = new RawImage(descriptor, access);
            long bytes = (long)descriptor.StrideY * descriptor.Height;
            Buffer.MemoryCopy((void*)data, (void*)copy.data, bytes, bytes);
            return copy;
        }

        public WriteAccessor<T> GetWriteAccess<T>() where T : struct
        {
            return new WriteAccessor<T>(this);
        }

        /// <summary>
        /// An 8-bit grey copy: integer pixels scaled from their range to 0…255, others clamped.
        /// </summary>
        public Bitmap ToBitmap()
        {
            int w = descriptor.Width, h = descriptor.Height;
            double scale = descriptor.Encoding == Encoding.INTEGER ? 255.0 / (Math.Pow(2.0, descriptor.Bits) - 1) : 1.0;
            Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
            ColorPalette palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
                palette.Entries[i] = Color.FromArgb(i, i, i);
            bitmap.Palette = palette;
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[w];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    row[x] = (byte)Math.Max(0.0, Math.Min(255.0, Math.Floor(this[x, y] * scale + 0.5)));
                Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, w);
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }

        public void Dispose()
        {
            if (data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(data);
                data = IntPtr.Zero;
            }
            GC.SuppressFinalize(this);
        }
    }
}
