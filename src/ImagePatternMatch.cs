using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface;
using Rendario.Common.Quantities;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// Finds a pattern image inside an input image, optionally with rotation correction.
    /// </summary>
    [Serializable()]
    public class ImagePatternMatch : IImagePatternMatch
    {
        private const int MinimalSizeOfTemplate = 32;
        private const int FloatConversionFactor = 32;
        private const int ShortConversionFactor = 16;
        private RIPL ripl;

        public ImagePatternMatch()
        {
            this.InputImage = null;
            this.PatternImage = null;
            this.MatchStrategy = new PatternMatchAlgorithm();
            ripl = new RIPL();
        }

        /// <summary>
        /// The finalizer disposes the RIPL instance, because this class does not implement
        /// IDisposable.
        /// </summary>
        ~ImagePatternMatch()
        {
            ripl.Dispose();
        }
        #region IImagePatternMatch Members

        private Rendario.Imaging.RawImage inputImage;
        private Rendario.Imaging.RawImage patternImage;

        public Rendario.Imaging.RawImage InputImage
        {
            get
            {
                return this.inputImage;
            }
            set
            {
                inputImage = null;
                if (value != null)
                {
                    inputImage = value;
                }
            }
        }

        public Rendario.Imaging.RawImage PatternImage
        {
            get
            {
                return this.patternImage;
            }
            set
            {
                patternImage = null;
                if (value != null)
                {
                    patternImage = value;
                }
            }
        }

        public Rectangle PatternLocation { get; set; }

        public double RotationThreshold { get; set; }

        public Rendario.ImageProcessing.Interface.PatternMatchAlgorithm MatchStrategy { get; set; }

        public Rendario.ImageProcessing.Interface.Acceptance Acceptance { get; set; }

        /// <summary>
        /// Uses the provided IImagePatternMatch and performs the requested matches.
        /// </summary>
        /// <returns>This function returns an IMatchResult object, which describes
        /// the finding of the match and the locations of the match.</returns>
        public IImageMatchResults Execute()
        {
            //perform the appropriate type of match, and return results
            ImageMatchResults results = null;

            if (this.MatchStrategy.EnableRotationCorrection)
            {
                // Sweeps the range centred on NominalRotation. For example, a nominal of 0.1 rad
                // and a range of 0.2 rad give a sweep from 0 to 0.2 rad.
                double Start = MatchStrategy.NominalRotation - MatchStrategy.RangeOfRotation / 2;
                double End = MatchStrategy.NominalRotation + MatchStrategy.RangeOfRotation / 2;
                double Inc = MatchStrategy.IncrementOfRotation;
                double nominal = MatchStrategy.NominalRotation;
                if (MatchStrategy.EnableFastRotationCorrection)
                {
                    // The coarse pass runs on half-size images and looks for only 1 match, without
                    // deterioration correction.
                    ImageMatchResults fastMatchResults = ExecuteWithRotationFast(inputImage, patternImage, false, 1, Start, End, Inc);
                    if (fastMatchResults.ResultCollection.Count > 0)
                    {
                        Match fastMatch = (Match)fastMatchResults.ResultCollection[0];
                        // The result entry at index 0 is the vertex match, or a placeholder with
                        // rotation 0 when the vertex angle finds no match. A placeholder therefore
                        // centres the fine search on 0 rad.
                        nominal = (double)fastMatch.Rotation;
                        Inc = Math.PI / 180;    //1 degrees
                        // The fine pass covers plus or minus 1 degree around the coarse angle, in
                        // 1-degree steps, which gives 3 data points.
                        Start = nominal - Inc;
                        End = nominal + Inc;
                    }
                }
                results = ExecuteWithRotation(inputImage, patternImage, MatchStrategy.DeteriorationCorrection, Acceptance.MaxNumberOfMatches, Start, End, Inc);
            }
            else
            {
                results = ExecuteOne(inputImage, patternImage, MatchStrategy.DeteriorationCorrection, Acceptance.MaxNumberOfMatches);
            }
            return results;
        }

        /// <summary>
        /// ExecuteWithRotation
        ///	Here the angle in which the correlation is biggest is calculated. 
        /// </summary>
        private ImageMatchResults ExecuteWithRotationFast(RawImage inputImage, RawImage patternImage, bool DeteriorationCorrection, int NumberToFind, double StartAngle_rad, double EndAngle_rad, double IncAngle_rad)
        {
            const int ReduceFactor = 2;
            // Integer division drops odd pixels. For example, a width of 1023 becomes 511.
            Size newImagesize = new Size(inputImage.Descriptor.Size.Width / ReduceFactor, inputImage.Descriptor.Size.Height / ReduceFactor);
            Size newPatternSize = new Size(patternImage.Descriptor.Size.Width / ReduceFactor, patternImage.Descriptor.Size.Height / ReduceFactor);
            RawImage newInputImage = ripl.Geometric.Scale(inputImage, newImagesize);
            RawImage newPatternImage = ripl.Geometric.Scale(patternImage, newPatternSize);
            // The step is doubled for the reduced images, so the coarse sweep uses half as many
            // angles as the full-size sweep.
            ImageMatchResults results = ExecuteWithRotation(newInputImage, newPatternImage, DeteriorationCorrection, NumberToFind, StartAngle_rad, EndAngle_rad, IncAngle_rad * ReduceFactor);
            return results;
        }

        private ImageMatchResults ExecuteWithRotation(RawImage inputImage, RawImage patternImage, bool DeteriorationCorrection, int NumberToFind, double Start, double End,
            double Inc)
        {
            const double RadiansToDegrees = 180 / Math.PI;
            ImageMatchResults results = new ImageMatchResults();
            ImageMatchResults newResults = new ImageMatchResults();
            // A zero increment or range skips the whole search and returns empty results with the
            // Failed status.
            if ((Math.Abs(Inc) > 0) && (Math.Abs(End - Start) > 0))
            {
                double angle = Start;
                RawImage theRotatedFiducialImage;

                // Number of data points in the for loop below
                int NumberOfDataPoints = (int)Math.Abs(1 + (End - Start) / Inc);
                // Confirm that the number of data points is not less than 3.
                if (NumberOfDataPoints < 3)
                {
                    NumberOfDataPoints = 3;
                }
                List<PointF> buildingCurve = new List<PointF>(NumberOfDataPoints);

                // Calculate the match data points for all angle values.
                for (int i = 0; i < NumberOfDataPoints; i++)
                {
                    theRotatedFiducialImage = ripl.Geometric.Rotate(patternImage, angle);
                    ImageMatchResults matchResult = ExecuteOne(inputImage, theRotatedFiducialImage, false, 1);

                    // An angle that finds no match adds no point to the parabola fit.
                    if (matchResult.ResultCollection.Count > 0)
                    {
                        Match match = (Match)matchResult.ResultCollection[0];
                        buildingCurve.Add(new PointF((float)(angle * RadiansToDegrees), (float)match.Score));
                        // Angle is stored in degrees here for the histogram. It is converted back
                        // to radians in the loop at the end.
                        match.Rotation = new Angle(angle * RadiansToDegrees);
                        match.CorrelationImage = null;
                        //Implicit conversion normally displays radian unit, however, here for the presentation 
                        //in the Rotation Histogram, degree unit is required.)
                        results.Add(match, Interface.SuccesStatus.Success);
                    }
                    angle += Inc;
                }
                // The fit uses only the points centred on the highest score, so that the parabola
                // is fitted to a single peak.
                PointF[] symmetricCurve = MakeArraySymmetric(buildingCurve.ToArray());
                // Calculation of the best match with parabola.
                Parabola calcCurve = new Parabola(symmetricCurve, false); // just use real values here.
                PointF pointOfMax = new PointF();
                // The X value of the vertex is the best angle, in degrees, interpolated between
                // the sampled angles.
                calcCurve.GetVertex(ref pointOfMax);
                // the angle with the biggest correlation is calculated in radians.
                double ResultRad = pointOfMax.X / RadiansToDegrees;

                RawImage theFiducialImage = ripl.Geometric.Rotate(patternImage, ResultRad);
                ImageMatchResults almostMatch = ExecuteOne(inputImage, theFiducialImage, false, 1);

                // Deterioration correction can only work if almostMatch.ResultCollection.Count > 0
                RawImage deteriorationCorrection = null;
                if (almostMatch.ResultCollection.Count > 0)
                {
                    Match exactMatcOverlay = (Match)almostMatch.ResultCollection[0];
                    exactMatcOverlay.Rotation = new Angle(ResultRad);
                    // The cutout is made only when the best score is at or below the threshold.
                    // It only adds MatchImage; the vertex match is recorded either way.
                    if (DeteriorationCorrection && exactMatcOverlay.Score <= this.MatchStrategy.DeteriorationThreshold)
                    {
                        deteriorationCorrection = CreateCutoutFromRotatedMatch(patternImage, inputImage, exactMatcOverlay);
                    }
                    newResults.MatchImage = deteriorationCorrection;
                    newResults.Add(exactMatcOverlay, Interface.SuccesStatus.Success);
                }
                else
                {
                    Match notHoldingAnything = new Match();
                    notHoldingAnything.Rotation = new Angle(0);
                    newResults.Add(notHoldingAnything, Interface.SuccesStatus.Failed);
                }
                // The vertex match or placeholder stays first in the collection. The per-angle
                // matches follow, so callers that read index 0 get the interpolated result.
                foreach (Match m in results.ResultCollection)
                {
                    // Convert angles to radians. (Note: Setting Match.Rotation property interprets value as degree and converts to radian!)
                    m.Rotation = m.Rotation / RadiansToDegrees;
                    newResults.Add(m, Interface.SuccesStatus.Success);
                }
            }
            return newResults;
        }

        /// <summary>
        /// Cuts out a region around the match that is enlarged to hold the rotated template,
        /// rotates it back to upright, and crops it to the template size. Returns null when the
        /// enlarged region reaches the image border.
        /// </summary>
        private RawImage CreateCutoutFromRotatedMatch(RawImage templateImage, RawImage testImage, Match M)
        {
            // create Template image with border pixel at origin WxH = templateImage.Descriptor.Width + X, templateImage.Descriptor.Height + Y
            RawImage holdingImage = null;
            double width = templateImage.Descriptor.Width;
            double height = templateImage.Descriptor.Height;
            const double RadiansToDegrees = 180.0 / Math.PI;
            double rotationAngleInDegrees = (double)(RadiansToDegrees * M.Rotation);

            System.Drawing.Drawing2D.Matrix rotX = new System.Drawing.Drawing2D.Matrix((float)(width / 2.0), 0, (float)(height / 2.0), 0, 0, 0);
            System.Drawing.Drawing2D.Matrix rotY = new System.Drawing.Drawing2D.Matrix((float)(width / 2.0), 0, (float)(height / 2.0), 0, 0, 0);
            rotX.Rotate((float)rotationAngleInDegrees);
            rotY.Rotate((float)(-rotationAngleInDegrees));
            // The extra width and height needed so that the template, rotated by the match angle,
            // still fits inside the window.
            double X = Math.Abs(2.0 * (rotY.Elements[0] - (width / 2.0)));
            double Y = Math.Abs(2.0 * (rotX.Elements[2] - (height / 2.0)));
            rotX.Dispose();
            rotY.Dispose();
            Size newSize = new System.Drawing.Size(templateImage.Descriptor.Width + (int)(X + 0.5), templateImage.Descriptor.Height + (int)(Y + 0.5));
            Point topLeftInMatchImage = new Point((int)(M.Position.X + 0.5 - (newSize.Width / 2.0)),
                                                    (int)(M.Position.Y + 0.5 - (newSize.Height / 2.0)));
            Rectangle rectInTestImage = new Rectangle();
            rectInTestImage.Location = topLeftInMatchImage;
            rectInTestImage.Size = newSize;

            int matchImageWidth = testImage.Descriptor.Width;
            int matchImageHeight = testImage.Descriptor.Height;
            // A region that reaches the image border is rejected.
            if (!((rectInTestImage.X <= 0) || (rectInTestImage.Y <= 0) ||
                    (rectInTestImage.Right >= matchImageWidth) || (rectInTestImage.Bottom >= matchImageHeight)))
            {
                // create Snippet from matchImage with plus-signs at corners around borders of templateImage size , snippet size WxH =  templateImage.Descriptor.Width  templateImage.Descriptor.Height,
                RawImage SnippetFromMatchImage = ripl.Conversions.Copy(testImage, rectInTestImage);
                // rotate the image -rotationAngleInDegrees 
                RawImage overlayInRotatedWindow = ripl.Geometric.Rotate(SnippetFromMatchImage, (double)(-M.Rotation));
                // create Rectangle.FromCenter(center,size) - the resulting "face-up-image" shall have the same size then the original pattern image.
                Size facedUpImageSize = new Size(templateImage.Descriptor.Width, templateImage.Descriptor.Height);
                // The rotated window is centre-cropped to the template size, which removes the
                // padding added above.
                Point topLeft = new Point((overlayInRotatedWindow.Descriptor.Width - facedUpImageSize.Width) / 2, (overlayInRotatedWindow.Descriptor.Height - facedUpImageSize.Height) / 2);
                rectInTestImage.Location = topLeft;
                rectInTestImage.Size = facedUpImageSize;
                holdingImage = ripl.Conversions.Copy(overlayInRotatedWindow, rectInTestImage);
            }
            return holdingImage;
        }

        /// <summary>
        /// Returns the slice of A centred on its highest Y value, with at least 3 points, so that
        /// the parabola fit is balanced around the peak.
        /// </summary>
        private PointF[] MakeArraySymmetric(PointF[] A)
        {
            // Searches the array for the maximum value and symmetrizes the array around this maximum:
            // e.g. 
            //      x: 0 1 2 3 4 5 6 7 8  
            // ==>  y: 0 1 2 3 5 6 5 3 5 2
            // ==>  v: 2 3 5 0.5
            // where: x = independant variable (e.g. Angles)
            //        y = dependant variable (e.g. images) as y(x)
            //        v = output result after symmetrization
            const int ATLEAST = 3;
            PointF[] return_value = null;

            // Find max.
            float max = 0;
            // If every score is 0 or below, the maximum stays at index 0 and the fallback below
            // centres the slice on index 1.
            int iMax = 0;
            for (int i = 0; i < A.Length; i++)
            {
                if (A[i].Y > max)
                {
                    max = A[i].Y;
                    iMax = i;
                }
            }

            // Calculate new array (V) length so that it is symmetric around max.
            int V_length;
            if (iMax <= A.Length / 2)
            {
                // Takes as many points on each side as the nearer end allows. For example, with a
                // length of 9 and a peak at index 2, 5 points are taken: indices 0 to 4.
                V_length = 1 + iMax * 2;
            }
            else
            {
                V_length = 1 + (A.Length - 1 - iMax) * 2;
            }
            // If extension to the outside losses a value, reduce the length with 1.
            if ((iMax - V_length / 2 < 0) || (iMax + V_length / 2 > A.Length - 1))
            {
                V_length--;
            }
            // For a peak at either end, the slice is moved to the three points next to that end.
            // For example, with a length of 9 and a peak at index 8, indices 6, 7 and 8 are taken.
            if (V_length < ATLEAST)
            {
                V_length = ATLEAST;
                if (iMax <= A.Length / 2)
                {
                    iMax = 1;
                }
                else
                {
                    iMax = A.Length - 2;
                }
            }
            // Attribute values from A to V.
            int V_index = 0;
            // Clamping keeps the slice inside A, even for inputs shorter than 3 points.
            int Start = Math.Max(iMax - V_length / 2, 0);
            int End = Math.Min(iMax + V_length / 2, A.Length - 1);
            return_value = new PointF[End - Start + 1];
            for (int i = Start; i <= End; i++)
            {
                return_value[V_index] = A[i];
                V_index++;
            }
            return return_value;
        }

        /// <summary>
        /// ExecuteOne
        ///	This function does a single match based upon the InputImage and PatternImage, and 
        ///	makes use of the other attributes for how the match is to occur.
        /// </summary>
        private ImageMatchResults ExecuteOne(RawImage inputImage, RawImage patternImage, bool DeteriorationCorrection, int NumberToFind)
        {
            // Runs one match without rotation. Any exception is caught and reported as Failed with
            // no matches, rather than thrown.
            ImageMatchResults myResults = new ImageMatchResults();
            RawImage myPatternImage, myInputImage;
            try
            {
                // Checks the properties rather than the parameters, so both properties must be set
                // even when rotated or scaled images are passed in.
                if ((null == this.InputImage) || (null == this.PatternImage))
                {
                    myResults.ImageMatchStatus = Interface.SuccesStatus.Failed;
                    return myResults;
                }

                // perform region of interest offset correction
                myInputImage = inputImage;
                int offsetX = 0;
                int offsetY = 0;
                if (MatchStrategy.Bounded)
                {
                    // A negative Top disables bounding even when Bounded is set.
                    if (MatchStrategy.BoundRect.Top >= 0)
                    {
                        Rectangle boundRect = Scaled(MatchStrategy.BoundRect, inputImage, this.InputImage);
                        // Use RIPL Copy function to cut a subimage from the image.    
                        myInputImage = ripl.Conversions.Copy(inputImage, boundRect);
                        // Matches are found in the cropped image. These offsets move the positions
                        // back into the coordinates of inputImage.
                        offsetX = boundRect.Left;
                        offsetY = boundRect.Top;
                    }
                }

                if (PatternLocation.IsEmpty)
                {
                    myPatternImage = patternImage;
                }
                else
                {
                    try
                    {
                        myPatternImage = ripl.Conversions.Copy(patternImage, Scaled(PatternLocation, patternImage, this.PatternImage));
                    }
                    catch (Exception exc)
                    {
                        Logger.Write("Exception occured in pattern match. Handled as no match found.");
                        Logger.Write(exc.Message);
                        myResults.ImageMatchStatus = Interface.SuccesStatus.Failed;
                        return myResults;
                    }
                }

                IMatcher matcher;
                if (this.MatchStrategy.EdgeDetect)
                {
                    matcher = new MatcherEdgeDetect();
                }
                else if (this.MatchStrategy.Standard)
                {
                    matcher = new MatcherStandard();
                }
                else
                {
                    throw new Exception("Unknown pattern match strategy type");
                }
                switch (this.MatchStrategy.FilterToApply)
                {
                    case PatternMatchFilters.Gauss:
                        myPatternImage = ripl.Filters.Gauss(myPatternImage, this.MatchStrategy.FilterDeviation);
                        myInputImage = ripl.Filters.Gauss(myInputImage, this.MatchStrategy.FilterDeviation);
                        break;
                    case PatternMatchFilters.Median:
                        myPatternImage = ripl.Filters.Median(myPatternImage, new System.Drawing.Size(Convert.ToInt32(this.MatchStrategy.FilterDeviation), Convert.ToInt32(this.MatchStrategy.FilterDeviation)));
                        myInputImage = ripl.Filters.Median(myInputImage, new System.Drawing.Size(Convert.ToInt32(this.MatchStrategy.FilterDeviation), Convert.ToInt32(this.MatchStrategy.FilterDeviation)));
                        break;
                    case PatternMatchFilters.None:
                    default:
                        break;
                }

                // The method may replace myInputImage through ref.
                matcher.PerformMatch(this.Acceptance, myResults, myPatternImage, ref myInputImage);

                // These starting values assume scores lie between -10 and 10.
                double max = -10.0; // very low starting point
                double min = 10.0; // very high starting point

                foreach (Match m in myResults.ResultCollection)
                {
                    if (m.Score < min)
                    {
                        min = m.Score;
                    }
                    if (m.Score > max)
                    {
                        max = m.Score;
                    }
                    PointF p = m.Position;
                    p.X += offsetX;
                    p.Y += offsetY;
                    m.Position = p;
                }
                const double correctionRange = 0.05;
                // Deterioration correction copies out the input region under the matches that
                // scored within 0.05 of the best score. When several qualify, the last one copied
                // is kept.
                if (DeteriorationCorrection && min <= MatchStrategy.DeteriorationThreshold)
                {
                    foreach (Match m in myResults.ResultCollection)
                    {
                        if (Math.Abs(m.Score - max) <= correctionRange)
                        {
                            Rectangle rect = new Rectangle();

                            Size rect_size = new Size(myPatternImage.Descriptor.Width, myPatternImage.Descriptor.Height);
                            Point topLeft = new Point((int)(m.Position.X + 0.5 - (rect_size.Width / 2.0)),
                                                      (int)(m.Position.Y + 0.5 - (rect_size.Height / 2.0)));
                            rect.Location = topLeft;
                            rect.Size = rect_size;
                            // Skips any region whose top-left corner is at 0 or below, or that
                            // reaches past the right or bottom edge.
                            if ((topLeft.X > 0) && (topLeft.Y > 0) && (rect.Right <= inputImage.Descriptor.Width) && (rect.Bottom <= inputImage.Descriptor.Height))
                            {
                                myResults.MatchImage = ripl.Conversions.Copy(inputImage, rect);
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                Logger.Write("Exception occured in pattern match. Handled as no match found.");
                Logger.Write(excep.Message);
                myResults.ImageMatchStatus = Interface.SuccesStatus.Failed;
                return myResults;
            }

            return myResults;
        }

        /// <summary>
        /// Scales a rectangle given on fullImage to image, which the fast rotation correction
        /// reduces; on an image of the same size it stays as it is.
        /// </summary>
        private static Rectangle Scaled(Rectangle r, RawImage image, RawImage fullImage)
        {
            Size s = image.Descriptor.Size, f = fullImage.Descriptor.Size;
            return new Rectangle(r.X * s.Width / f.Width, r.Y * s.Height / f.Height, r.Width * s.Width / f.Width, r.Height * s.Height / f.Height);
        }

        #endregion
    }
}
