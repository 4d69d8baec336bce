using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Drawing;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common;
using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class ImageMetrics: IImageMetrics
    {
        /// <summary>
        /// Calculate the image resolution, in pixels (does not require pixel size metadata).
        /// </summary>
        /// <param name="image">An image, usually containing a string of lines.</param>
        /// <returns>The mean intensity gradient distance of the mid-points of the edges 
        /// found. In units of pixels, but stored as double-precision real nubmer.</returns>
        public double CalcImageResInPixels(IMicroscopeImageQuantified image)
        {
            var analysis = new ImageAnalysis(image.Image.ToBitmap(),
                                       0, 0,
                                       new ImageMetrics.ImageAnalysis.Prefs());
            // The analysis is run with both pixel sizes zero, so only the pixel result is
            // meaningful here. MeanNm would be zero.
            return analysis.MeanPixels;
        }

        public Rendario.Common.Quantities.Length CalcImageResInMeters(IMicroscopeImageQuantified image)
        {
            if (image.Metadata.BinaryResult.PixelSize != null)
            {
                // Casting the double to float can overflow to infinity, so infinities are clamped
                // to the float range. This keeps the value passed on to the analysis finite.
                float fX_nm = (float)image.Metadata.BinaryResult.PixelSize.Value.X.GetValue(Rendario.Common.Types.SIPrefix.nano);
                if (float.IsPositiveInfinity(fX_nm))
                    fX_nm = float.MaxValue;
                else if (float.IsNegativeInfinity(fX_nm))
                    fX_nm = float.MinValue;

                float fY_nm = (float)image.Metadata.BinaryResult.PixelSize.Value.Y.GetValue(Rendario.Common.Types.SIPrefix.nano);
                if (float.IsPositiveInfinity(fY_nm))
                    fY_nm = float.MaxValue;
                else if (float.IsNegativeInfinity(fY_nm))
                    fY_nm = float.MinValue;

                // The analysis takes the pixel sizes only to scale its result. Edges are detected
                // in pixel units whatever sizes are passed.
                var analysis = new ImageAnalysis(image.Image.ToBitmap(), fX_nm, fY_nm, new ImageAnalysis.Prefs());

                // MeanNm is the mean width in pixels times the X pixel size. The Y size is not
                // used for the mean.
                return new Length(analysis.MeanNm, Common.Types.SIPrefix.nano);
                
            }
            // Reached only when the metadata has no pixel size. Without one, no length in metres
            // can be formed.
            throw new MissingFieldException("Missing pixel size from image metadata. Cannot perform calculations correctly.");
        }


        /// <summary>
        /// Represents a complex number.
        /// </summary>
        public struct complex
        {
            private double real;
            private double imaginary;

            /// <summary>
            /// Constructor for a complex number
            /// </summary>
            /// <param name="real">Real part of number</param>
            /// <param name="imaginary">Imaginary part of number</param>
            public complex(double real, double imaginary)
            {
                this.real = real;
                this.imaginary = imaginary;
            }

            public double Re
            {
                get { return (real); }
                set { real = value; }
            }
            public double Im
            {
                get { return (imaginary); }
                set { imaginary = value; }
            }
            /// <summary>
            /// Returns complex number expressed as string
            /// </summary>
            /// <returns>String representation of value</returns>
            public override String ToString()
            {
                // Shows one decimal place, for example "3.0 +i-1.5".
                return (String.Format("{0:F1} +i{1:F1}", real, imaginary));
            }
        }

        
        /// <summary>
        /// One detected edge. cx and cy are the edge centre in image pixels. di and dj are the unit
        /// gradient direction, and Width is the measured transition width. Sorting orders edges by
        /// Width, ascending.
        /// </summary>
        public class TEdge : IComparable
        {
            public int cx, cy; //center of pixel under consideration, units are pixels
            public double a, di, dj; //length and components of direction vector, in terms of pixel coords
            public double vi, vj; //gradient components
            public int neighborsAboveThreshold;
            public int iMin; 
            public int jMin;
            public int iMax;
            public int jMax;
            public int nMin;
            public int nMax;
            /// <summary>
            /// The raw intensity profile sampled across the edge, starting nMin steps back along
            /// the gradient and ending nMax steps forward.
            /// </summary>
            public double[] line; //linear array of total gradients from min to max point, in units of pixels
            public double[]smoothedLine; //linear array of total gradients from min to max point, in units of pixels
            public int smoothCount;
            /// <summary>
            /// Sub-pixel end points of the measured transition in image coordinates. I1, J1, I2 and
            /// J2 hold the same points rounded to whole pixels.
            /// </summary>
            public double x1, y1, x2, y2; //iOrigin, jOrigin, iEnd, jEnd : Physical coords of edge end points

            
            private double width; //edge width
            private double angle; //angle of direction vector, in radians
            private int i1, j1;
            private int i2, j2; 

            public TEdge()
            {
                this.cx = 0;
                this.cy = 0;
                this.a = this.di = this.dj = this.vi = this.vj = 0.0;
                this.neighborsAboveThreshold = 0;
                this.nMin = this.nMax = 0;
                this.iMin = this.jMin = this.iMax = this.jMax = 0;
                this.line = null;
                this.smoothedLine = null;
                this.smoothCount = 0;
                this.x1 = this.y1 = this.x2 = this.y2 = 0.0;
                this.width = this.angle = 0.0;
                this.i1 = this.i2 = this.j1 = this.j2 = 0;
            }

            public TEdge(double width, double angle, int i1, int j1, int i2, int j2)
            {
                this.cx = 0;
                this.cy = 0;
                this.a = this.di = this.dj = this.vi = this.vj = 0.0;
                this.neighborsAboveThreshold = 0;
                this.nMin = this.nMax = 0;
                this.iMin = this.jMin = this.iMax = this.jMax = 0;
                this.line = null;
                this.smoothedLine = null;
                this.smoothCount = 0;
                this.x1 = this.y1 = this.x2 = this.y2 = 0.0;
                this.width = width; //edge width
                this.angle = angle; // angle of direction vector, in radians
                this.i1 = i1;
                this.i2 = i2;
                this.j1 = j1;
                this.j2 = j2;
            }

            public double Width
            {
                get { return (width); }
                set { width = value; }
            }
            public double Angle
            {
                get { return (angle); }
                set { angle = value; }
            }
            public int I1
            {
                get { return (i1); }
                set { i1 = value; }
            }
            public int I2
            {
                get { return (i2); }
                set { i2 = value; }
            }
            public int J1
            {
                get { return (j1); }
                set { j1 = value; }
            }
            public int J2
            {
                get { return (j2); }
                set { j2 = value; }
            }
            /// <summary>
            /// Override default toString method to provide more descriptive string.
            /// </summary>
            /// <returns>The string. Be desciptive, not functional.</returns>
            public override String ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("pixel ({0},{1}) \n", cx, cy);
                sb.AppendFormat("local gradient {0:F2} \n", a);
                sb.AppendFormat("normal ({0:F2},{1:F2}) \n", di, dj);
                sb.AppendFormat("vector ({0:F2},{1:F2}) \n", vi, vj);
                sb.AppendFormat("neighbors {0} \n", neighborsAboveThreshold);
                sb.AppendFormat("smooth count {0} \n", smoothCount);
                sb.AppendFormat("({0},{1}) - ({2},{3}) \n", iMin, jMin, iMax, jMax);
                sb.AppendFormat("nMin {0}  nMax {1}\n", nMin, nMax);
                sb.AppendFormat("({0:F1},{1:F1}) - ({2:F1},{3:F1}) \n", x1, y1, x2, y2);
                sb.AppendFormat("width {0:F2}   angle {1:F1} \n", width, angle * 180 / Math.PI);
                return sb.ToString();
            }
           
            /// <summary>
            /// Compare two edge objects.
            /// </summary>
            ///<remarks> Part of the IComparable interface, allow this class to be sorted.
            /// </remarks>
            /// <param name="obj">An object. Cast this to a TEdge object for numerical
            /// comparison. If this fails it will throw an error.</param>
            /// <returns></returns>
            public int CompareTo(Object obj)
            {
                // obj must be a TEdge. Any other type gives a null te, and the next line then
                // throws.
                TEdge te = obj as TEdge;
                if (this.width > te.width) return 1;
                if (this.width < te.width) return -1;
                return 0;
            }
        } 

        /// <summary>
        /// A private class to provide algorithms for measuring distances in an image.
        /// </summary>
        ///<remarks> This class provides no checking for an image to actually have
        /// such calculations performed on it. It merely acts as a natural extension
        /// of modularizing the algorithms.</remarks>
        private class ImageAnalysis
        {
            /// <summary>
            /// Holds squared gradient magnitudes indexed in image coordinates. Cells within
            /// nGradient of the border stay zero.
            /// </summary>
            public double[,] GradientMagnitude; //normalized Gradient, square normalized vector magnitude
            public double[,] GradientX; //normalized dat in x-direction;
            public double[,] GradientY; //normalized dat in y-direction;
            public double GradientAverage;
            public double GradientStdev;
            public double GradientThreshold;
            public double[,] ImageData;
            private complex[] FData; // incoming image as complex values, Gradients derived from this
            private int FxSize; //dimensions of data
            private int FySize;
            /// <summary>
            /// Gradient array of size nx by ny. Index (i, j) corresponds to image pixel (i +
            /// nGradient, j + nGradient).
            /// </summary>
            private complex[] Gradients; // Gradient of the image
            private int nx; //gradient size x direction
            private int ny; //gradient size y direction
            public TEdge[] TEdgeArray;
            private double[] line; //temporary container for line of intensities.
            private int nLine; //number of elements in line
            private double[] smoothed; // temporary array for smoothed lines.
            private int EdgeSize; //size of edge array
            private double[] PAWidths;   //pie angle widths
            private int nEdges; //number of edges

            private double avg;
            private double stdev;
            private double avgnm;
            private double stdevnm;
            private StringBuilder runLog; //the run log for timing/debugging
            //final analysis time when analysis is complete.
            private TimeSpan analysisTime;

            //analysis algorithm parameters
            private int nAngles = 32; //number of Pie angle segments
            /// <summary>
            /// Both stay 1.0, so widths come out in pixels and scaling to nm happens only in MeanNm
            /// and StdevNm.
            /// </summary>
            private double PixelWidth = 1.0; //
            private double PixelHeight = 1.0;
            public Prefs Preferences; //user defined prerferences for analysis


            /// <summary>
            /// Gets the mean resolution of an image, in pixels.
            /// </summary>
            public double MeanPixels
            {
                get { return avg; }
            }
            /// <summary>
            /// Gets the standard deviation resolution of an image, in pixels.
            /// </summary>
            public double StdevPixels
            {
                get { return stdev; }
            }

            /// <summary>
            /// Gets the mean resolution, in nanometers.
            /// </summary>
            public double MeanNm
            {
                // Multiplies by the X pixel size passed to the constructor. For example, 4.2 px at
                // 2.5 nm per pixel gives 10.5 nm.
                get { return avg * avgnm; }
            }

            /// <summary>
            /// Gets the standard dev of resolution, in nanometers.
            /// </summary>
            public double StdevNm
            {
                // Multiplies by the Y pixel size passed to the constructor.
                get { return stdev * stdevnm; }
            }
            /// <summary>
            /// Gets the number of edges found in the analysis.
            /// </summary>
            public int NumberOfEdges
            {
                get { return nEdges; }
            }

            public string Log
            {
                get { return runLog.ToString();}
            }

            public TimeSpan AnalysisTime
            {
                get { return analysisTime;}
            }

            /// <summary>
            /// Computes all edges found in the analysis that include the passed in x,y value.
            /// </summary>
            /// <remarks>
            /// This call iterates through the collection of edges and tests for 
            /// whether the provided x and y values fall with in the start and end points 
            /// of each edge, and only returns those edges that contain the x,y point provided.
            /// </remarks>
            /// <param name="x">X-value in the image</param>
            /// <param name="y">Y-value in the image.</param>
            /// <returns>An array of <see cref="TEdge"/> objects, empty array provided
            /// if no edges are found at the (x,y) position.
            /// </returns>
            public TEdge[] EdgesNearOld(double x, double y)
            {

                List<TEdge> foundEdges = new List<TEdge>();
                Int32 size = TEdgeArray.Length;
                for (Int32 i = 0; i < size; i++)
                {
                    TEdge currentEdge = TEdgeArray[i];
                    int minx = Math.Min(currentEdge.I1, currentEdge.I2);
                    int maxx = Math.Max(currentEdge.I1, currentEdge.I2);
                    int miny = Math.Min(currentEdge.J1, currentEdge.J2);
                    int maxy = Math.Max(currentEdge.J1, currentEdge.J2);
                    // The test uses the bounding box of the rounded end points. A point inside
                    // that box counts even if it is off the edge line itself.
                    if (minx <= x && maxx >= x && miny <= y && maxy >= y)
                    {
                        foundEdges.Add(currentEdge);
                    }
                }
                return foundEdges.ToArray();
            }


            /// <summary>
            /// Gets an edge at a given center point, caluclated by <see cref="FindEdges"/>.
            /// </summary>
            /// <remarks>The center point of each edge is the pixel at which the Gradient was
            /// unusually large. </remarks>
            /// <param name="cx">X value of center of edge</param>
            /// <param name="cy">Y value of center of edge</param>
            /// <returns>TEdge Object.</returns>
            public TEdge EdgeAt(double cx, double cy)
            {
                List<TEdge> edges = new List<TEdge>();
                Int32 size = TEdgeArray.Length;
                for (Int32 i = 0; i < size; i++)
                {
                    TEdge currentEdge = TEdgeArray[i];
                    // The match is on the centre pixel in image coordinates, which already
                    // includes the nGradient offset.
                    if (currentEdge.cx == cx && currentEdge.cy == cy)
                    {
                        edges.Add(currentEdge);
                    }
                }
                // Both no match and several matches return a fresh edge with cx = -1. Callers must
                // test cx for -1 rather than for null.
                if (edges.Count == 1)
                    return edges[0];
                else
                {
                    TEdge c = new TEdge();
                    c.cx = -1;
                    return c;
                }

            }

            /// <summary>
            /// Gets the TEdge objects whose end points lie inside a rectangular area.
            /// </summary>
            /// <param name="r">A rectlangle defining a region within the iamge that has computed
            /// <see cref="FindEdges"/>.
            /// </param>
            /// <returns>An array of <see cref="TEdge"/> whose end points lie inside the rectangle.</returns>
            /// <remarks>This is different than the other [Edgesxxx] methods that test for
            /// inclusion inside an edge - here both end points of the edge must
            /// lie within the rectangle.</remarks>
            public TEdge[] EdgesIn(Rectangle r)
            {
                List<TEdge> edges = new List<TEdge>();
                Int32 size = TEdgeArray.Length;
                for (Int32 i = 0; i < size; i++)
                {
                    TEdge currentEdge = TEdgeArray[i];
                    // Both Left/Right and Top/Bottom are compared inclusively. An end point lying
                    // on r.Right or r.Bottom is therefore accepted.
                    if (r.Left <= currentEdge.I1 && r.Right >= currentEdge.I1
                        && r.Left <= currentEdge.I2 && r.Right >= currentEdge.I2
                        && r.Top <= currentEdge.J1 && r.Bottom >= currentEdge.J1
                        && r.Top <= currentEdge.J2 && r.Bottom >= currentEdge.J2)
                    {
                        edges.Add(currentEdge);
                    }
                }
                return edges.ToArray();
            }

            public class Prefs
            {
                /// <summary>
                /// Half-width of the box filter used for the gradient. With 3 the box is 7 pixels
                /// wide, and the gradient array loses 3 pixels on every side.
                /// </summary>
                private int ngradient = 3;
                public int nGradient 
                {
                    get { return ngradient; }
                    set { ngradient = value; }
                }
                public double MinSlope
                {
                    get { return minSlope; }
                    set { minSlope = value; }
                }
                public double ResThreshold
                {
                    get { return resThreshold; }
                    set { resThreshold = value; }
                }
                public bool SquarePixels
                {
                    get { return squarePixels; }
                    set { squarePixels = value; }
                }
                public double PercentageMin
                {
                    get { return percentageMin; }
                    set { percentageMin = value; }
                }
                public double PercentageMax
                {
                    get { return percentageMax; }
                    set { percentageMax = value; }
                }
                //mininimum slope value for in Gradient to determine point (pixel) belonging to edge
                public double minSlope = 0.1;

                /// <summary>
                /// Threshold that defines what gradients are calculated when tring to detect edges.
                /// </summary>
                public double resThreshold = 2.0; //defines threshold in Gradients to determine pixels that may belong to edge.
                //resolution threshold - the lower the value the less sensitive the program is
                /// <summary>
                /// Set if pixels are square.
                /// </summary>
                public bool squarePixels = true; //pixels are square (to give correct results)
                /// <summary>
                /// The width is measured between the 35% and 65% levels of the smoothed profile's
                /// intensity range.
                /// </summary>
                public double percentageMin = 0.35;
                public double percentageMax = 0.65;            
            }

            /// <summary>
            /// Class contructor.
            /// </summary>
            /// <param name="inputImage">Image to calculate resolution on.</param>
            /// <param name="pixelSizeX_nm">Pixel size, in nanometers, in x direction. 
            /// Provide pixel size metadata from an image.
            /// </param>
            /// <param name="pixelSizeY_nm">Pixel size, in nanometers, in y dirction
            ///  Provide pixel size metadata from an image.</param>
            /// <param name="prefs">Custom object that provides the <see cref="Preferences"/> 
            /// to use to control internal calculations.
            /// </param>
            public ImageAnalysis(Image inputImage, double pixelSizeX_nm, double pixelSizeY_nm,
                Prefs prefs)
            {
                runLog = new StringBuilder();
                runLog.AppendLine("Analyzing Image");
                runLog.AppendLine("");
                DateTime start = DateTime.Now;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                this.Preferences = prefs;
                // On this path the image reaches here as a Bitmap from ToBitmap, so the as-cast
                // inside does not yield null.
                ImageData = this.BitmapToGrayScaleArray(inputImage);
                if (ImageData == null)
                    return;
                FxSize = ImageData.GetUpperBound(0) + 1;
                FySize = ImageData.GetUpperBound(1) + 1;
                // Builds the complex copy, which the gradient and the profile sampling both read.
                // It must exist before CalculateGradient.
                this.RefMakeFData(ImageData, ref FData);
                runLog.AppendLine("Reading data " + sw.Elapsed.TotalSeconds.ToString("F1") + " seconds");
                runLog.AppendLine("");
                sw.Reset();
                sw.Start();
                this.CalculateGradient(FData, ref Gradients, ref nx, ref ny);
                runLog.AppendLine("Calculate Gradient took " + sw.Elapsed.TotalSeconds.ToString("F1") + " seconds");
                runLog.AppendLine("");
                sw.Reset();
                sw.Start();
                this.FindEdges(Gradients, nx, ny, ref TEdgeArray, ref nEdges);
                runLog.AppendLine("Find Edges took " + sw.Elapsed.TotalSeconds.ToString("F1") + " seconds");
                runLog.AppendLine("");
                sw.Reset();
                sw.Start();
                // Set here because RejectOutliers overwrites it with the edge count from before
                // its last pass.
                EdgeSize = nx * ny;
                this.RejectOutliers(ref TEdgeArray, ref EdgeSize, ref nEdges);
                runLog.AppendLine("Reject Outliers took " + sw.Elapsed.TotalSeconds.ToString("F1") + " seconds");
                runLog.AppendLine("");
                sw.Reset();
                sw.Start();
                List<TEdge> intermediate = new List<TEdge>(TEdgeArray);
                // Sorting happens after rejection, so TEdgeArray ends up ordered by ascending
                // Width.
                intermediate.Sort();
                TEdgeArray = intermediate.ToArray();
                runLog.AppendLine("Sorting edge array took " + sw.Elapsed.TotalSeconds.ToString("F1") + " seconds");
                runLog.AppendLine("");
                sw.Reset();
                sw.Start();
                // If no edges were found, this returns at once and avg and stdev stay 0.
                AverageInPieSegments(TEdgeArray, nEdges, ref PAWidths, nAngles, ref avg, ref stdev);
                avgnm = pixelSizeX_nm;
                stdevnm = pixelSizeY_nm;
                analysisTime = DateTime.Now - start;
                runLog.AppendLine("");
                runLog.AppendLine("Calculate Resolution took " + analysisTime.TotalSeconds.ToString("F1") + " seconds");

            }

            /// <summary>
            /// Converts an Image object (assumed to be of single Gray mode pixel depth)
            /// to a 2-D array of point values.
            /// </summary>
            /// <param name="image">The image to convert to array values</param>
            /// <returns>A 2-D double precison array of the image values.</returns>
            private unsafe double[,] BitmapToGrayScaleArray(Image image)
            {

                // Each pixel's value is its first byte. For 8bpp indexed that byte is the palette
                // index. For 24 and 32 bit GDI+ formats it is the blue channel. For 16 bit grey and
                // for 48 and 64 bit formats it is the whole 16-bit first channel.
                Bitmap theBitmap = image as Bitmap;

                int bitmapWidth = theBitmap.Width;
                int bitmapHeight = theBitmap.Height;

                double[,] returnArray = new double[bitmapWidth, bitmapHeight];

                System.Drawing.Imaging.PixelFormat pf = theBitmap.PixelFormat;

                System.Drawing.Imaging.BitmapData bmpData;

                // Locked in the bitmap's own format, so bytesPerPixel must match that format for
                // the pointer walk to line up with pixels.
                bmpData = theBitmap.LockBits
                    (new Rectangle(0, 0, bitmapWidth, bitmapHeight),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, pf);

                int bytesPerPixel = BytesPerPixel(pf);
                bool wideChannel = bytesPerPixel > 4 || pf == System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;

                int heightInPixels = bmpData.Height;

                System.IntPtr ptrFirstPixel = bmpData.Scan0;

                // Stride includes row padding. This is the number of bytes left at the end of each
                // row after the last pixel. For example, width 5 at 3 bytes with stride 16 gives
                // 1.
                int paddingBytesInRow = bmpData.Stride - (bitmapWidth * bytesPerPixel);

                byte* _rgbPtr = (byte*)(void*)ptrFirstPixel;

                for (int y = 0; y < heightInPixels; y++)
                {

                    for (int x = 0; x < bitmapWidth; x++)
                    {

                        returnArray[x, y] = wideChannel ? *(ushort*)_rgbPtr : (double)*_rgbPtr;

                        _rgbPtr += bytesPerPixel;

                    }

                    // Skips the row padding so the pointer starts exactly at the next row's first
                    // pixel.
                    _rgbPtr += paddingBytesInRow;

                }

                // unlock the bitmap, to free system resources

                theBitmap.UnlockBits(bmpData);
                return returnArray;
            }

            /// <summary>
            /// Uses a switch on <see cref="PixelFormat"/> to determine the number of bytes
            /// per pixel given the bitmap format.
            /// </summary>
            /// <param name="pf"></param>
            /// <returns></returns>
            private int BytesPerPixel(System.Drawing.Imaging.PixelFormat pf)
            {
                if (pf == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
                {
                    return 1;
                }
                else if (pf == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                {
                    return 3;
                }
                else if (pf == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                {
                    return 4;
                }
                else if (pf == System.Drawing.Imaging.PixelFormat.Format32bppRgb)
                {
                    return 4;
                }
                else if (pf == System.Drawing.Imaging.PixelFormat.Format48bppRgb)
                {
                    return 6;
                }
                else if (pf == System.Drawing.Imaging.PixelFormat.Format64bppArgb)
                {
                    return 8;
                }
                else
                {
                    // Formats not listed take their size from GDI+.
                    return Image.GetPixelFormatSize(pf) / 8;
                }
            }



            public void GetImageDim(ref int x, ref int y, int datbarheightpix)
            {
                x = (this.ImageData.GetUpperBound(0) + 1);
                // Drops datbarheightpix rows from the bottom of the height, for example 1024 - 64
                // = 960.
                y = (this.ImageData.GetUpperBound(1) + 1) - datbarheightpix;
            }

            /// <summary>
            /// Creates a complex array 
            /// </summary>
            /// <param name="ImagDat"></param>
            /// <param name="FDat"></param>
            public void RefMakeFData(double[,] ImagDat, ref complex[] FDat)
            {

                FDat = new complex[FxSize * FySize];
                for (Int32 i = 0; i < FxSize; i++)
                {
                    for (Int32 j = 0; j < FySize; j++)
                    {

                        // Row-major flat index: x varies fastest. GetNorm and the gradient code
                        // rely on this same i + j * width layout.
                        Int32 k = i + j * FxSize;
                        FDat[k].Re = ImagDat[i, j];
                        FDat[k].Im = 0;

                    }
                }
            }

            /// <summary>
            /// A specific search algorithm. Find edge in image
            /// </summary>
            /// <param name="Gradients">Gradient array</param>
            /// <param name="ni">Size of gradient in x direction</param>
            /// <param name="nj">Size of gradient in y direction</param>
            /// <param name="iStart">x pixel</param>
            /// <param name="jStart">y pixel</param>
            /// <param name="a">magnitude of first point</param>
            /// <param name="di">first direction, normalized</param>
            /// <param name="dj">second direction, normalized</param>
            /// <param name="iEnd">returns pixel at farthest distance in first direction</param>
            /// <param name="jEnd">returns pixel at farthest distance in second direction</param>
            /// <returns>true if non of the points are outside the array, false if a point is outside array</returns>
            public bool WalkUp(complex[] Gradients, Int32 ni, Int32 nj,
                          Int32 iStart, Int32 jStart, double a,
                          double di, double dj,
                          ref Int32 iEnd, ref Int32 jEnd)
            {
                double Gg11, Gg12, Gg1, aa1;
                bool WalkUp = true;
                Int32 iter = 0;
                do
                {
                    iter++;
                    // Steps outward along the gradient direction one unit at a time, rounding to
                    // the nearest pixel. Several steps can land on the same pixel when di or dj is
                    // small.
                    iEnd = iStart + Convert.ToInt32(Math.Round(iter * di));
                    jEnd = jStart + Convert.ToInt32(Math.Round(iter * dj));

                    // Bounds checking to prevent crash in case there are large gradients at edge of picture
                    if ((iEnd < 0) || (iEnd >= ni) || (jEnd < 0) || (jEnd >= nj))
                    {
                        WalkUp = false;
                        return WalkUp;
                    }

                    Gg11 = di * Gradients[iEnd + jEnd * ni].Re;
                    Gg12 = dj * Gradients[iEnd + jEnd * ni].Im;
                    Gg1 = Gg11 + Gg12;
                    // This is the signed length of the gradient components projected onto the edge
                    // direction. It turns negative when the local gradient points against the
                    // start direction.
                    aa1 = Math.Sign(Gg1) * Math.Pow((Math.Pow(Gg11, 2) + Math.Pow(Gg12, 2)), 0.5);
                } while (!((aa1 / a) < Preferences.MinSlope));

                return WalkUp;
            }

            /// <summary>
            /// A specific search algorithm. Find edge in image
            /// </summary>
            /// <param name="Gradients">Gradient array</param>
            /// <param name="ni">Size of gradient in x direction</param>
            /// <param name="nj">Size of gradient in y direction</param>
            /// <param name="iStart">x pixel</param>
            /// <param name="jStart">y pixel</param>
            /// <param name="a">magnitude of first point</param>
            /// <param name="di">first direction, normalized</param>
            /// <param name="dj">second direction, normalized</param>
            /// <param name="iEnd">returns pixel at farthest distance in first direction</param>
            /// <param name="jEnd">returns pixel at farthest distance in second direction</param>
            /// <returns>true if edge is detected, false if not</returns>
            public bool WalkDown(complex[] Gradients, Int32 ni, Int32 nj,
                          Int32 iStart, Int32 jStart, double a,
                          double di, double dj,
                          ref Int32 iEnd, ref Int32 jEnd)
            {
                double Gg11, Gg12, Gg1, aa1;
                bool WalkDown = true;
                Int32 iter = 0;
                Int32 lastFail = 0;
                do
                {
                    iter++;
                    iEnd = iStart - Convert.ToInt32(Math.Round(iter * di));
                    jEnd = jStart - Convert.ToInt32(Math.Round(iter * dj));

                    // bounds checking to prevent crash in case there are large gradients at edge of picture
                    if ((iEnd < 0) || (iEnd >= ni) || (jEnd < 0) || (jEnd >= nj))
                    {
                        WalkDown = false;
                        return WalkDown;
                    }
                    Gg11 = di * Gradients[iEnd + jEnd * ni].Re;
                    Gg12 = dj * Gradients[iEnd + jEnd * ni].Im;
                    Gg1 = Gg11 + Gg12;
                    aa1 = Math.Sign(Gg1) * Math.Pow((Math.Pow(Gg11, 2) + Math.Pow(Gg12, 2)), 0.5);
                    if ((aa1 / a) < Preferences.MinSlope)
                    {
                        // Counts consecutive weak steps. One strong step resets the count.
                        lastFail += 1;
                    }
                    else
                    {
                        lastFail = 0;
                    }
                } while ((lastFail < 15) && !((aa1 / a) < -Preferences.MinSlope));
                // Succeeds only if at least 3 weak steps preceded the stop. Stopping on a reverse
                // edge right after a strong run therefore rejects the edge. iEnd and jEnd hold the
                // last pixel visited, not the first weak one.
                WalkDown = (lastFail >= 3);

                return WalkDown;
            }

            public void CollectLine(Int32 i, Int32 j,
                               Int32 nMin, Int32 NClipMax,
                               double di, double dj,
                               ref double[] line, ref Int32 nLine)
            {
                // Samples run from nMin steps back to NClipMax steps forward inclusive. For
                // example, nMin 4 and NClipMax 6 give 11 samples, with the centre at index 4.
                nLine = nMin + NClipMax + 1;
                line = new double[nLine];
                for (Int32 n = -nMin; n < (NClipMax + 1); n++)
                {
                    // Adding nGradient converts gradient-array coordinates to image coordinates,
                    // since the gradient array is inset by nGradient.
                    double sampleX = i + n * di + Preferences.nGradient;
                    double sampleY = j + n * dj + Preferences.nGradient;
                    line[n + nMin] = this.GetAvgNorm(sampleX, sampleY, this.FData);
                }
            }

            public void Smooth(double[] Source, ref double[] Dest, Int32 N, Int32 smoothSize)
            {

                Dest = new double[N];

                for (Int32 p = 0; p < N; p++)
                {
                    Dest[p] = this.AverageAroundCenter(Source, N, p, smoothSize);
                }
            }

            public double AverageAroundCenter(double[] Values, Int32 N,
                                            Int32 Center, Int32 smoothSize)
            {
                double avg = 0.0;
                // The window is smoothSize wide and starts smoothSize/2 before the centre, then is
                // clipped to the array. At the ends fewer values are averaged. For example, size 5
                // at Center 0 averages indices 0..2.
                Int32 nmin = Center - smoothSize / 2;
                Int32 nmax = nmin + smoothSize - 1;
                if (nmin < 0) nmin = 0;
                if (nmax >= N) nmax = N - 1;
                for (Int32 n = nmin; n < (nmax + 1); n++)
                {
                    avg += Values[n];
                }
                avg = avg / (nmax - nmin + 1);
                return avg;
            }


            public void EdgeWidth(double[] Values, Int32 N,
                             Int32 LeftCursor, Int32 RightCursor,
                             double PercMin, double PercMax,
                             ref double min, ref double max,
                             ref double pMin, ref double pMax,
                             ref double w)
            {
                // Finds the extremes between the two cursors inclusive, keeping the first index of
                // each.
                min = Values[LeftCursor];
                max = Values[LeftCursor];
                Int32 iMin = LeftCursor;
                Int32 iMax = LeftCursor;
                for (Int32 n = LeftCursor + 1; n < (RightCursor + 1); n++)
                {
                    if (Values[n] < min)
                    {
                        min = Values[n];
                        iMin = n;
                    }
                    if (Values[n] > max)
                    {
                        max = Values[n];
                        iMax = n;
                    }
                }
                // A flat profile has no levels to cross, so the width is taken as the full cursor
                // span.
                if (max == min)
                {
                    pMin = LeftCursor;
                    pMax = RightCursor;
                    w = Math.Abs(pMax - pMin);
                    return;
                }
                // The crossing levels. For example, min 20, max 120 and 0.35/0.65 give 55 and 85.
                double val1 = min + PercMin * (max - min);
                double val2 = min + PercMax * (max - min);
                Int32 i1 = iMin;
                Int32 i2 = iMax;
                // Rising profile: walk right from the minimum to the first sample above val1, and
                // left from the maximum to the last sample below val2. Each crossing is then
                // interpolated linearly between neighbours.
                if (iMin < iMax)
                {
                    while ((Values[i1] <= val1) && (i1 < RightCursor)) i1 += 1;
                    if (i1 < RightCursor)
                    {
                        // Linear interpolation. For example, samples 40 then 70 with val1 55 give
                        // pMin = i1 - 15/30, half a step back.
                        pMin = i1 - (Values[i1] - val1) / (Values[i1] - Values[i1 - 1]);
                    }
                    else
                    {
                        pMin = i1;
                    }

                    while ((Values[i2] >= val2) && (i2 > LeftCursor)) i2 -= 1;
                    if (i2 > LeftCursor)
                    {
                        pMax = i2 + (val2 - Values[i2]) / (Values[i2 + 1] - Values[i2]);
                    }
                    else
                    {
                        pMax = i2;
                    }
                }
                else
                {
                    while ((Values[i1] <= val1) && (i1 > LeftCursor)) i1 -= 1;
                    if (i1 > LeftCursor)
                    {
                        pMin = i1 + (Values[i1] - val1) / (Values[i1] - Values[i1 + 1]);
                    }
                    else
                    {
                        pMin = i1;
                    }

                    while ((Values[i2] >= val2) && (i2 < RightCursor)) i2 += 1;
                    if (i2 < RightCursor)
                    {
                        pMax = i2 - (val2 - Values[i2]) / (Values[i2 - 1] - Values[i2]);
                    }
                    else
                    {
                        pMax = i2;
                    }
                }
                // The width is in sample steps along the profile, which are one pixel long because
                // di and dj form a unit vector.
                w = Math.Abs(pMax - pMin);

            }


            /// <summary>
            /// Find edges, rejects points that are within 1/2 pixel of the clip points.
            /// </summary>
            /// <param name="Gradients">Gradient array</param>
            /// <param name="ni">Size of Gradient, x dirction</param>
            /// <param name="nj">Size of gradient, y direction</param>
            /// <param name="Edges">Returns collection of edges</param>
            public void FindEdges(complex[] Gradients, Int32 ni, Int32 nj,
                             ref TEdge[] Edges, ref Int32 nEdges)
            {
                nEdges = 0;

                //temporary variabls 
                Int32 iMin, iMax, jMin, jMax, i, j, iN, jN;
                double avg1 = 0.0;
                double sigma1 = 0.0;
                iMin = 0;
                iMax = 0;
                jMin = 0;
                jMax = 0;
                double aa1 = 0.0, aa2 = 0.0, aa3 = 0.0, aa4 = 0.0;
                double Gg11 = 0.0, Gg12 = 0.0, Gg1 = 0.0;
                double dx = 0.0, dy = 0.0;
                double lineMin = 0.0, lineMax = 0.0, pMin = 0.0, pMax = 0.0, edgeWidth = 0.0;
                Int32 nn = 0;
                Int32 nMinDist = 0, nMaxDist = 0;

                List<TEdge> tempEdges = new List<TEdge>();

                // Mean and sigma of the gradient magnitudes over the gradient array.
                StdDevNorm(Gradients, ref avg1, ref sigma1); //calculate avg and sigma of the gradient
                // Compared as squares so each pixel needs no square root. For example, mean 10,
                // sigma 5 and ResThreshold 2 give 20, squared 400.
                aa1 = Math.Pow((avg1 + Preferences.ResThreshold * sigma1), 2); //set a threshold and square it (*)
                this.GradientAverage = avg1;
                this.GradientStdev = sigma1;
                this.GradientThreshold = Math.Sqrt(aa1);
                for (j = 0; j < nj; j++)//step through all pixels checking for gradients greater than threshold
                {
                    for (i = 0; i < ni; i++)
                    {
                        aa2 = Math.Pow(Gradients[i + j * ni].Re, 2) + Math.Pow(Gradients[i + j * ni].Im, 2);//square pixel (*)
                        if (aa2 < aa1) continue; //basically checks to see if pixel has a high enough gradient or not
                        else //pixel has high enough Gradient, now check to see if it fits in with surrounding high gradient pixels
                        {
                            // From here aa2 is the magnitude, not its square. It is the divisor
                            // for the unit direction and the reference for the walks.
                            aa2 = Math.Pow(aa2, 0.5);
                            TEdge temp = new TEdge();
                            temp.a = aa2;
                            Gg11 = Gradients[i + j * ni].Re / aa2;
                            Gg12 = Gradients[i + j * ni].Im / aa2;
                            temp.di = Gg11;
                            temp.dj = Gg12;
                            temp.vi = Gradients[i + j * ni].Re;
                            temp.vj = Gradients[i + j * ni].Im;

                            //count neighbors within 2 pixels, roughly along the edge, that are above threshold
                            nn = 0;
                            for (jN = j - 2; jN < (j + 2 + 1); jN++)
                            {
                                if (jN >= 0 && jN < nj)
                                {
                                    for (iN = i - 2; iN < (i + 2 + 1); iN++)
                                    {
                                        if (iN >= 0 && iN < ni)
                                        {
                                            if (iN != i || jN != j)
                                            {
                                                dx = iN - i;
                                                dy = jN - j;
                                                aa3 = Math.Pow((Math.Pow(dx, 2) + Math.Pow(dy, 2)), 0.5);

                                                // Only neighbours within a radius of 2 pixels count,
                                                // so the 5x5 corners at distance 2.83 are skipped.
                                                if (aa3 <= 2)
                                                {
                                                    dx = dx / aa3;
                                                    dy = dy / aa3;
                                                    Gg1 = temp.di * dx + temp.dj * dy;
                                                    // The cosine to the gradient is at most 0.707, so
                                                    // the neighbour lies at least 45 degrees off the
                                                    // gradient direction, that is, roughly along the
                                                    // edge line.
                                                    if (Math.Abs(Gg1) <= 0.707)
                                                    {
                                                        aa4 = Math.Pow(Gradients[iN + jN * ni].Re, 2)
                                                                    + Math.Pow(Gradients[iN + jN * ni].Im, 2);
                                                        if (aa4 >= aa1)
                                                        {
                                                            nn += 1;
                                                        }//if above thresh
                                                    }//if slope < 0.707
                                                }//if aa3 <= 2
                                            }//is not (i,j)
                                        }//endif over bounds
                                    }//right of pixsel loop
                                }//endif over bounds
                            }//bottom of pixel loop
                            // Fewer than 4 strong neighbours along the edge means an isolated
                            // spike or speck rather than an edge, so the pixel is skipped.
                            if (nn < 4)
                                continue;

                            temp.neighborsAboveThreshold = nn;
                            // WalkDown runs first and short-circuits WalkUp. Both must succeed, so
                            // edges whose profile runs off the gradient array are dropped.
                            if ((!this.WalkDown(Gradients, ni, nj, i, j, aa2, temp.di, temp.dj,
                                    ref iMin, ref jMin))
                                || (!this.WalkUp(Gradients, ni, nj, i, j, aa2, temp.di, temp.dj,
                                    ref iMax, ref jMax)))
                                continue;

                            temp.iMin = iMin + Preferences.nGradient;
                            temp.jMin = jMin + Preferences.nGradient;
                            temp.iMax = iMax + Preferences.nGradient;
                            temp.jMax = jMax + Preferences.nGradient;

                            // Walk lengths are rounded Euclidean distances in pixels. These are
                            // the profile lengths on each side of the centre.
                            nMinDist = Convert.ToInt32(Math.Round(Math.Pow(Math.Pow((iMin - i), 2)
                                                                   + Math.Pow((jMin - j), 2), 0.5)));
                            nMaxDist = Convert.ToInt32(Math.Round(Math.Pow(Math.Pow((iMax - i), 2)
                                                                   + Math.Pow((jMax - j), 2), 0.5)));
                            temp.nMin = nMinDist + Preferences.nGradient;
                            temp.nMax = nMaxDist + Preferences.nGradient;

                            this.CollectLine(i, j, nMinDist, nMaxDist,
                                              Gg11, Gg12, ref this.line, ref this.nLine);


                            // line is a reused buffer, so the edge keeps its own copy.
                            temp.line = (double[])line.Clone();

                            Int32 smoothSize = 1;
                            Boolean endSmoothing;
                            do
                            {
                                this.Smooth(this.line, ref this.smoothed, this.nLine, smoothSize);
                                this.EdgeWidth(this.smoothed, this.nLine, 0, this.nLine - 1,
                                                 Preferences.PercentageMin, Preferences.PercentageMax,
                                                 ref lineMin, ref lineMax, ref pMin, ref pMax, ref edgeWidth);
                                // Smoothing windows tried are 1, 3, 5, 7 and 9. The loop stops
                                // once the width is under three times the window, or after window
                                // 9. For example, width 12 stops at window 5, because 12 is not
                                // below 9 but is below 15.
                                endSmoothing = (smoothSize > 7) || (edgeWidth < (smoothSize * 3));
                                if (!endSmoothing) smoothSize += 2;
                            } while (!endSmoothing);

                            temp.smoothCount = smoothSize;
                            if (Preferences.SquarePixels)
                            {
                                // Gg11 and Gg12 form a unit vector, so the root is 1 and the width
                                // stays in profile steps times PixelWidth.
                                temp.Width = edgeWidth * PixelWidth * Math.Pow(Math.Pow(Gg11, 2) + Math.Pow(Gg12, 2), 0.5);
                            }
                            else
                            {
                                temp.Width = edgeWidth * Math.Pow(Math.Pow(Gg11 * PixelWidth, 2)
                                                     + Math.Pow(Gg12 * PixelHeight, 2), 0.5);
                            }
                            // Atan2 gives an angle in the range -pi to pi. AverageInPieSegments
                            // depends on that range.
                            temp.Angle = Math.Atan2(Gradients[i + j * ni].Im, Gradients[i + j * ni].Re);
                            // pMin is measured from the profile start, so subtracting nMinDist
                            // makes it relative to the centre pixel before projecting along the
                            // direction.
                            temp.I1 = i + Convert.ToInt32(Math.Round((pMin - nMinDist) * Gg11)) + Preferences.nGradient;
                            temp.J1 = j + Convert.ToInt32(Math.Round((pMin - nMinDist) * Gg12)) + Preferences.nGradient;
                            temp.I2 = i + Convert.ToInt32(Math.Round((pMax - nMinDist) * Gg11)) + Preferences.nGradient;
                            temp.J2 = j + Convert.ToInt32(Math.Round((pMax - nMinDist) * Gg12)) + Preferences.nGradient;
                            temp.smoothedLine = (double[])smoothed.Clone();
                            temp.cx = i + Preferences.nGradient;
                            temp.cy = j + Preferences.nGradient;
                            temp.x1 = i + (pMin - nMinDist) * Gg11 + this.Preferences.nGradient;
                            temp.y1 = j + (pMin - nMinDist) * Gg12 + this.Preferences.nGradient;
                            temp.x2 = i + (pMax - nMinDist) * Gg11 + this.Preferences.nGradient;
                            temp.y2 = j + (pMax - nMinDist) * Gg12 + this.Preferences.nGradient;
                            tempEdges.Add(temp);
                            nEdges = nEdges + 1;
                        } //edges above thesh
                    } //forx
                }//fory
                Edges = tempEdges.ToArray();
            }


            public static void AvgSigmaEdges(TEdge[] Edges, Int32 nEdges, ref double avg, ref double sigma)
            {
                //computes the avg and sigma of the edges
                double tempAvg = 0.0;
                double TempSigma = 0.0;
                // The guard checks the array length, but the sums run over the first nEdges
                // entries.
                if (Edges.Length < 2)
                {
                    avg = 0.0;
                    sigma = 0.0;
                    return;
                }
                Int32 i = 0;
                do
                {
                    tempAvg += Edges[i].Width;
                    TempSigma += Math.Pow(Edges[i].Width, 2);
                    i++;
                } while (i < nEdges);
                avg = tempAvg / nEdges;
                // Sample standard deviation, dividing by nEdges - 1. For example, widths 2 and 4
                // give avg 3 and sigma 1.414.
                sigma = Math.Pow((TempSigma - Math.Pow(tempAvg, 2) / nEdges) / (nEdges - 1), 0.5);
            }

            public void RejectOutliers(ref TEdge[] Edges, ref Int32 EdgeSize, ref Int32 nEdges)
            {
                if (nEdges == 0)
                    return;

                Int32 loops = 0;
                Int32 i, ii, removedCount;
                TEdge[] tempEdges;
                double avg = 0.0;
                double sigma = 0.0;

                // Allocated once at the starting size. After the first pass, Edges refers to this
                // same array. Compaction in place works because ii never gets ahead of i.
                tempEdges = new TEdge[nEdges];
                this.runLog.AppendLine("  RejectOutliers starting with " + nEdges + " points");
                do
                {
                    loops++;
                    AvgSigmaEdges(Edges, nEdges, ref avg, ref sigma);
                    // Keeps widths within 3 sigma of the mean, bounds included. For example, avg 5
                    // and sigma 1 keep 2 to 8.
                    double min = avg - 3 * sigma;
                    double max = avg + 3 * sigma;
                    ii = 0;
                    i = 0;
                    do
                    {
                        if ((min <= Edges[i].Width) && (Edges[i].Width <= max))
                        {
                            tempEdges[ii] = Edges[i];
                            ii += 1;
                        }
                        i += 1;


                    } while (i < nEdges);
                    // Records the count before this pass, not after it.
                    EdgeSize = nEdges;
                    Edges = tempEdges;
                    removedCount = (nEdges - ii);
                    this.runLog.AppendLine("  RejectOutliers removing " + removedCount + " points");
                    nEdges = ii;
                } while ((removedCount >= 100) && (loops <= 10));

                // Trims the shared buffer down to the kept edges.
                Edges = new TEdge[nEdges];

                for (i = 0; i < nEdges; i++)
                {
                    Edges[i] = tempEdges[i];
                }
            }

            /// <summary>
            /// Removes edges that have fewer than two neighbouring edges.
            /// </summary>
            /// <remarks>
            /// This is not used within this class.
            /// </remarks>
            /// <param name="Edges"></param>
            /// <param name="EdgeSize"></param>
            /// <param name="nEdges"></param>
            public static void RejectSingles(ref TEdge[] Edges, ref Int32 EdgeSize, ref Int32 nEdges)
            {
                TEdge[] tempEdges = new TEdge[nEdges];
                Int32 ii = 0;
                Int32 i = 0;
                do
                {
                    // Sums of the two end points, which is twice the midpoint. The test dd <= 4
                    // therefore means the midpoints lie within 1 pixel.
                    double X1 = Edges[i].I1 + Edges[i].I2;
                    double Y1 = Edges[i].J1 + Edges[i].J2;
                    Int32 c = 0;
                    Int32 i2 = i + 1;
                    do
                    {
                        double X2 = Edges[i2].I1 + Edges[i2].I2;
                        double Y2 = Edges[i2].J1 + Edges[i2].J2;
                        double dd = Math.Pow((X1 - X2), 2) + Math.Pow((Y1 - Y2), 2);
                        if (dd <= 4)
                        {
                            c += 1;
                        }
                        i2 += 1;
                    } while (i2 < nEdges - 1);
                    if (c >= 2)
                    {
                        tempEdges[ii] = Edges[i];
                        ii += 1;
                    }
                    i += 1;
                } while (i < nEdges - 1);
                EdgeSize = nEdges;
                Edges = tempEdges;
                nEdges = ii;
            }

            public static void AverageInPieSegments(TEdge[] Edges, Int32 nEdges,
                                           ref double[] PAWidths, Int32 nAngles,
                                           ref double avg, ref double stdev)
            {
                if (nEdges == 0)
                    return;

                Int32 i, n;
                Int32[] count = new Int32[nAngles];
                PAWidths = new double[nAngles];
                avg = 0.0;
                double alength = 0.0;
                for (n = 0; n < nAngles; n++)
                {
                    PAWidths[n] = 0.0;
                    count[n] = 0;
                }
                i = 0;
                do
                {
                    avg += Edges[i].Width;
                    alength += Edges[i].Width * Edges[i].Width;
                    // Bins the angle into nAngles sectors by rounding. -pi maps to -16 and is
                    // wrapped to 16, the same bin as +pi, so n stays within 0 to nAngles - 1.
                    n = Convert.ToInt32(Math.Round(Edges[i].Angle * nAngles / (2 * Math.PI)));
                    if (n < 0)
                    {
                        n += nAngles;
                    }
                    PAWidths[n] += Edges[i].Width;
                    count[n] += 1;
                    i += 1;
                } while (i < nEdges);
                avg = avg / nEdges;
                // Population standard deviation, dividing by nEdges. For example, widths 2 and 4
                // give 1.
                stdev = Math.Pow(alength / nEdges - avg * avg, 0.5);
                for (n = 0; n < nAngles; n++)
                {
                    // Empty sectors stay 0. ComputeAstigmatism treats 0 as empty.
                    if (count[n] > 0)
                        PAWidths[n] = PAWidths[n] / count[n];
                }

            }

            public static void FillWidthsArray(TEdge[] Edges, Int32 nEdges, ref double[] PWidths)
            {
                Int32 i = 0;
                do
                {
                    PWidths[i] = Edges[i].Width;
                    i += 1;
                } while (i < nEdges);
            }

            /// <summary>
            /// used for finding a lens distortion or astigmatism in the image
            /// </summary>
            /// <param name="PAWidths"></param>
            /// <param name="nAngles"></param>
            /// <param name="stigA"></param>
            /// <param name="stigB"></param>
            public static void ComputeAstigmatism(double[] PAWidths, Int32 nAngles,
                                   ref double stigA, ref double stigB)
            {
                double wtA = 0.0;
                double wtB = 0.0;
                double totalA = 0; double totalB = 0;

                for (Int32 i = 0; i < nAngles; i++)
                {
                    double angle = i * 2 * Math.PI / nAngles;
                    // Uses the cos and sin of twice the angle, so opposite directions add to the
                    // same component. Widths that differ between perpendicular directions show up
                    // as a nonzero result.
                    double sinA = Math.Cos(angle * 2);
                    double sinB = Math.Sin(angle * 2);
                    if (PAWidths[i] != 0)
                    {
                        wtA += PAWidths[i] * sinA;
                        wtB += PAWidths[i] * sinB;
                        // Normalised by the summed absolute weights of occupied sectors only.
                        totalA += Math.Abs(sinA);
                        totalB += Math.Abs(sinB);
                    }
                }
                stigA = 0;
                stigB = 0;
                if (totalA != 0) stigA = wtA / totalA;
                if (totalB != 0) stigB = wtB / totalB;
            }

            //calculates the gradient of the image data and returns it as an array
            public void CalculateGradient(complex[] FDat, ref complex[] Grad, ref Int32 nx, ref Int32 ny)
            {

                // the Gradient is a convolution of FDat with a pair of box features of size (2*NC+1) x (2*NC+1).  The points with FDat values >= NC from the boundary will not be calculated
                // this done to compute the convolution as fast as possible. all other points in array are zero'ed.
                // variables
                Int32 nw, nh, i, j, n, k;
                double n1, n2, tmp, n3;
                double norm = 0.0, R1 = 0.0, I1 = 0.0;
                complex[] v1;

                // calculate normalization of Gradient convolution
                for (n = 1; n < (Preferences.nGradient + 1); n++)
                {
                    // Sum of k squared for k = 1..nGradient. For nGradient 3 that is 1 + 4 + 9 =
                    // 14.
                    norm += Math.Pow((double)n, 2);
                }
                // Matches the weighting applied below: taps at distances -k and +k with weight k,
                // each over a box 2n+1 wide. For nGradient 3 this gives 2 * 7 * 14 = 196.
                norm = 2 * (2 * Preferences.nGradient + 1) * norm;

                nw = FxSize;
                nh = FySize;
                // The output shrinks by nGradient on each side. For a 512 wide image with
                // nGradient 3, nx is 506. Images no wider or taller than 2 * nGradient give no
                // valid size.
                nx = (nw - (2 * Preferences.nGradient));
                ny = (nh - (2 * Preferences.nGradient));
                Grad = new complex[nx * ny];
                v1 = new complex[nw * nh];

                this.GradientX = new double[nw, nh];
                this.GradientY = new double[nw, nh];
                this.GradientMagnitude = new double[nw, nh];

                // divide convolution operation into two 1-D convolutions
                for (j = 0; j < nh; j++)
                {
                    tmp = 0.0;
                    n3 = 0.0;

                    for (i = (-Preferences.nGradient); i < Preferences.nGradient + 1; i++)
                    {
                        // Seeds the running sum with the first full horizontal window, which is
                        // centred at x = nGradient.
                        tmp += this.GetNorm(Preferences.nGradient + i, j, FDat);
                    }
                    v1[Preferences.nGradient + j * nw].Re = tmp;

                    for (i = Preferences.nGradient + 1; i < (nw - Preferences.nGradient); i++)
                    {
                        // Sliding window: drops the sample leaving on the left and adds the one
                        // entering on the right. Each row therefore costs one add and one subtract
                        // per pixel.
                        n3 = tmp - this.GetNorm(i - Preferences.nGradient - 1, j, FDat) 
                                    + this.GetNorm(i + Preferences.nGradient, j, FDat);
                        v1[i + j * nw].Re = n3;
                        tmp = n3;
                    }
                }

                for (i = 0; i < nw; i++)
                {
                    tmp = 0;
                    n3 = 0;
                    for (j = (-Preferences.nGradient); j < (Preferences.nGradient + 1); j++)
                    {
                        tmp += this.GetNorm(i, Preferences.nGradient + j, FDat);
                    }
                    // Same running sum done vertically, stored in Im. Re holds horizontal box sums
                    // and Im holds vertical ones.
                    v1[i + Preferences.nGradient * nw].Im = tmp;

                    for (j = Preferences.nGradient + 1; j < (nh - Preferences.nGradient); j++)
                    {
                        n3 = tmp - this.GetNorm(i, j - Preferences.nGradient - 1, FDat) 
                                    + this.GetNorm(i, j + Preferences.nGradient, FDat);
                        v1[i + j * nw].Im = n3;
                        tmp = n3;
                    }
                }

                // NOTE: the edges are not calculated, so only perform calc. on valid gradient points
                for (i = Preferences.nGradient; i < (nw - Preferences.nGradient); i++)
                {
                    for (j = Preferences.nGradient; j < (nh - Preferences.nGradient); j++)
                    {
                        R1 = 0.0;
                        I1 = 0.0;
                        // The x gradient differences vertical box sums (Im) along x, and the y
                        // gradient differences horizontal box sums (Re) along y. Each is smoothed
                        // across its own direction.
                        R1 += v1[i + 1 + j * nw].Im - v1[i - 1 + j * nw].Im;
                        I1 += v1[i + (j + 1) * nw].Re - v1[i + (j - 1) * nw].Re;

                        // Taps at distance k carry weight k, a ramp kernel matching the norm
                        // computed above.
                        for (k = 2; k < (Preferences.nGradient + 1); k++)
                        {
                            R1 += k * (v1[i + k + j * nw].Im - v1[i - k + j * nw].Im);
                            I1 += k * (v1[i + (j + k) * nw].Re - v1[i + (j - k) * nw].Re);
                        }

                        n1 = R1 / norm;
                        n2 = I1 / norm;

                        // Written shifted by nGradient into the smaller array. FindEdges adds
                        // nGradient back to get image coordinates.
                        Grad[i - Preferences.nGradient + (j - Preferences.nGradient) * nx].Re = n1;
                        Grad[i - Preferences.nGradient + (j - Preferences.nGradient) * nx].Im = n2;

                        this.GradientX[i, j] = n1;
                        this.GradientY[i, j] = n2;
                        this.GradientMagnitude[i, j] = n1 * n1 + n2 * n2;
                    }
                }

            }


            public static void StdDevNorm(complex[] Data, ref double avg, ref double sigma)
            {

                double x = 0.0;
                double y = 0.0;
                double z = 0.0;


                // GetUpperBound gives Length - 1, and the loop stops below it. The statistics
                // therefore cover indices 0 to Length - 2 and divide by that count.
                Int32 n = Data.GetUpperBound(0);
                for (Int32 i = 0; i < n; i++)
                {
                    x = Math.Pow(Data[i].Re, 2) + Math.Pow(Data[i].Im, 2);
                    y = y + Math.Pow(x, 0.5);
                    z = z + x;
                }
                avg = y / n;
                // Sample standard deviation from the running sums: (sum of squares - sum squared /
                // n) / (n - 1).
                sigma = Math.Pow((z - Math.Pow(y, 2) / n) / (n - 1), 0.5);


            }



            public static void StdDev(double[] Data, ref double avg, ref double sigma)
            {

                double x = 0.0;
                double y = 0.0;

                Int32 n = Data.GetUpperBound(0);
                for (Int32 i = 0; i < n; i++)
                {
                    x = x + (Data[i]);
                    y = y + Math.Pow(Data[i], 2);
                }
                avg = x / n;
                sigma = Math.Pow((y - Math.Pow(x, 2) / n) / (n - 1), 0.5);

            }



            public double GetNorm(Int32 x, Int32 y, complex[] FDat)
            {
                // Uses the row-major layout from RefMakeFData. No bounds check is made here.
                Int32 index = x + y * FxSize;
                double result = Math.Pow((Math.Pow(FDat[index].Re, 2) + Math.Pow(FDat[index].Im, 2)), 0.5);

                return result;
            }



            public double GetAvgNorm(double x, double y, complex[] FDat)
            {
                // Bilinear interpolation over the four surrounding pixels. For example, x 2.25
                // weights column 2 by 0.75 and column 3 by 0.25.
                Int32 Ix1 = (Int32)Math.Floor(x);
                Int32 Iy1 = (Int32)Math.Floor(y);
                Int32 Ix2 = Ix1 + 1;
                Int32 Iy2 = Iy1 + 1;

                double result = GetNorm(Ix1, Iy1, FDat) * (Ix2 - x) * (Iy2 - y);
                // Neighbours past the right or bottom edge are left out rather than clamped. Their
                // weight is dropped, so the result is lower there.
                if (Ix2 < FxSize)
                {
                    result += GetNorm(Ix2, Iy1, FDat) * (x - Ix1) * (Iy2 - y);
                    if (Iy2 < FySize)
                    {
                        result = result + GetNorm(Ix1, Iy2, FDat) * (Ix2 - x) * (y - Iy1)
                                        + GetNorm(Ix2, Iy2, FDat) * (x - Ix1) * (y - Iy1);
                    }
                }
                else
                {
                    if (Iy2 < FySize)
                    {
                        result = result + GetNorm(Ix1, Iy2, FDat) * (Ix2 - x) * (y - Iy1);
                    }
                }
                return result;
            }
        }


    }
}
