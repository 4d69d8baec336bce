using System;
using System.Text;

using System.Drawing;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;

using Rendario.Common.Quantities;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class CorrelationMatcher : IMatcher
    {
        /// <summary>
        /// Templates are downscaled by an integer factor for the coarse search. For example, a
        /// 100-pixel-wide fiducial gets factor 4, giving a 25-pixel scaled template.
        /// </summary>
        private const int MinimalSizeOfTemplate = 24;
        private const int FloatConversionFactor = 32;
        private const int ShortConversionFactor = 16;

        private const int PeakKernel = 5;

        #region Scalable code to be used with multiple images
        public virtual RawImage PerformMatch(
            Acceptance acceptance,
            IImageMatchResults matchResults,
            RawImage theFiducialImage,
            ref RawImage theMasterImage)
        {
            // Every call throws. Derived classes have to override this method.
            throw new Exception("Virtual, not implemented");
        }
        #endregion

        /// <summary>
        /// Performs the a correlation search based on the Fourier space cross correlation and 
        /// a hill climbing afterwards. 
        /// We search for the fiducial in an image and optimize the result by shifting the match
        /// in order to seach for the maximum overlap. 
        ///
        /// Use this method if you want to submit several images as one big master image and use
        /// more than one fiducial at the same time. 
        /// 
        /// Beware of Using RIPL several times - it is slow !
        /// 
        /// </summary>
        public void CorrelationMatch(
            Acceptance acceptance,
            IImageMatchResults matchResults,
            RawImage theOriginalMasterImage,
            RawImage theOriginalFiducialImage,
            
            RawImage theNewMasterImage,
            RawImage theNewFiducialImage)
        {
            // A single expected match takes a separate path that measures the shift directly
            // against the centered fiducial instead of searching the downscaled correlation.
            if(1 == acceptance.MaxNumberOfMatches)
            {
                CorrelationMatch1(acceptance, matchResults, 
                    theOriginalMasterImage, theOriginalFiducialImage, 
                    theNewMasterImage, theNewFiducialImage);

                return;
            }

            CorrelationMatches(acceptance, matchResults,
                theOriginalMasterImage, theOriginalFiducialImage,
                theNewMasterImage, theNewFiducialImage);
        }

        private void CorrelationMatches(
               Acceptance acceptance,
               IImageMatchResults matchResults,
               RawImage theOriginalMasterImage,
               RawImage theOriginalFiducialImage,

               RawImage theNewMasterImage,
               RawImage theNewFiducialImage)
        {
            // Candidates down to 0.05 below the threshold are still recorded, but a score under
            // the threshold is marked PARTIAL_SUCCES.
            double AcceptanceDelta = 0.05;

            using (RIPL ripl = new RIPL())
            {
                // To speed up the search we scale down the template in the beginning..
                int fiducialWidth = theNewFiducialImage.Descriptor.Width;
                int fiducialHeight = theNewFiducialImage.Descriptor.Height;

                int fiducialWidthScale = Math.Max(1, fiducialWidth / MinimalSizeOfTemplate);
                int fiducialHeightScale = Math.Max(1, fiducialHeight / MinimalSizeOfTemplate);

                RawImage scaledMasterImage = ripl.Geometric.Scale(theNewMasterImage,
                    new Size(theNewMasterImage.Descriptor.Width / fiducialWidthScale,
                        theNewMasterImage.Descriptor.Height / fiducialHeightScale));

                RawImage scaledFiducialImage = ripl.Geometric.Scale(theNewFiducialImage,
                    new Size(theNewFiducialImage.Descriptor.Width / fiducialWidthScale,
                        theNewFiducialImage.Descriptor.Height / fiducialHeightScale));

                // The padding adds one template size on each side, so the template can be found
                // even where it overlaps the master's border.
                int paddedWidth = scaledMasterImage.Descriptor.Width + 2 *
                    scaledFiducialImage.Descriptor.Width;

                int paddedHeight = scaledMasterImage.Descriptor.Height + 2 *
                    scaledFiducialImage.Descriptor.Height;

                int minimumDynamicRange = FloatConversionFactor;

                double meanMasterImage = ripl.Statistics.Mean(scaledMasterImage);


                //
                // 1. Pad input images - tapered borders, so they the are same size
                // This is required for the FFT
                //
                RawImage paddedMaster = ripl.Filters.Taper(scaledMasterImage,
                    new Size(paddedWidth, paddedHeight), 
                    new Point(scaledFiducialImage.Descriptor.Width, 
                        scaledFiducialImage.Descriptor.Height),
                    meanMasterImage, minimumDynamicRange);

                // 2. Perform matching.
                RawImage matchIm =
                    ripl.Miscellaneous.MatchTemplate(paddedMaster, scaledFiducialImage);

                // The 16-bit integer recode limits the dynamic range of the correlation map before
                // the maximum search and the pasting of the blocking image.
                matchIm = ripl.Conversions.Recode(matchIm, 
                    RIPL.Reformat_Layout.Scale_Dynamic,
                    ShortConversionFactor, // low dynamic range: 2^16
                    RawImage.Encoding.INTEGER);

                int cutWidth = scaledFiducialImage.Descriptor.Width / 2;
                int cutHeight = scaledFiducialImage.Descriptor.Height / 2;

                // 3. Cut away the borders
                Rectangle roi = new Rectangle(cutWidth, cutHeight,
                    scaledFiducialImage.Descriptor.Width,
                    scaledFiducialImage.Descriptor.Height);

                RawImage croppedMatchIm = ripl.Conversions.Copy(matchIm, roi);

                // 4. Scale back to be able to interpret the position values.
                croppedMatchIm = ripl.Geometric.Scale(croppedMatchIm,
                  new Size(theNewMasterImage.Descriptor.Width, theNewMasterImage.Descriptor.Height));

                // Process variables.
                double lastScore = 0;
                int iter = 0;
                bool loop = true;

                RawImage correlationImage = null;

                RawImage stop = new RawImage(
                    new Size(2 * theNewFiducialImage.Descriptor.Width / fiducialWidthScale,
                        2 * theNewFiducialImage.Descriptor.Height / fiducialHeightScale),
                    RawImage.Encoding.INTEGER,
                    ShortConversionFactor,
                    RawImage.Access.TEMP_COPY);

                do
                {
                    Match match = new Match();
                    match.Rotation = new Angle(0.0);

                    // The region of interest is the good match box.
                    Rectangle roiTotal = new Rectangle(cutWidth, cutHeight,
                        scaledMasterImage.Descriptor.Width, scaledMasterImage.Descriptor.Height);

                    // Find maximum found and extract position.
                    Point pos = ripl.Statistics.MaximumPosition(
                        matchIm, // The area to be searched.
                        roiTotal); // and the boundaries of the roi.

                    // No match found: Exit do loop.
                    if (pos.X == -1 && pos.Y == -1)
                    {
                        loop = false;
                        ++iter;
                        continue;
                    }

                    // The position is shifted back by half a template and multiplied up to
                    // full-resolution master coordinates. For example, with factor 4, template
                    // width 25 and peak X 40, the result is 4·(40-12) = 112.
                    pos.X = fiducialWidthScale * (pos.X - scaledFiducialImage.Descriptor.Width / 2);
                    pos.Y = fiducialHeightScale * (pos.Y - scaledFiducialImage.Descriptor.Height / 2);

                    double foundX = pos.X;
                    double foundY = pos.Y;

                    // The coarse position is refined at full resolution on the new images. The
                    // score is then taken on the original images at the rounded position.
                    correlationImage = RefineMatch(
                        theNewMasterImage, theNewFiducialImage, 
                        pos, 
                        ref foundX, ref foundY);

                    pos.X = (int)(foundX + 0.5f);
                    pos.Y = (int)(foundY + 0.5f);

                    // memorize current score
                    lastScore = CalcScore(theOriginalMasterImage, theOriginalFiducialImage, pos);

                    // Check if we accept the found maximum
                    if (acceptance is AcceptByTotalNumberOfMatches
                        || (acceptance is AcceptByThreshold &&
                            lastScore >= acceptance.Threshold - AcceptanceDelta))
                    {
                        // Block found fiducium so that we do not detect it a second time.
                        int foundXMax = pos.X;
                        int foundYMax = pos.Y;

                        // The position is converted back into scaled correlation-map coordinates,
                        // inverting the mapping above, so the blocking image lands on the peak
                        // just found.
                        pos.X = foundXMax / fiducialWidthScale + scaledFiducialImage.Descriptor.Width / 2;
                        pos.Y = foundYMax / fiducialHeightScale + scaledFiducialImage.Descriptor.Height / 2;

                        matchIm = BlockFoundFiducial(matchIm, stop, pos);

                        pos.X = foundXMax;
                        pos.Y = foundYMax;

                        match.Position = new PointF((float)foundX, (float)foundY);
                        match.Rotation = new Angle(0.0);
                        match.Scale = new PointF(1.0f, 1.0f);
                        match.Score = lastScore; 

                        if (correlationImage != null)
                        {
                            match.CorrelationImage = correlationImage.Clone(RawImage.Access.TEMP_COPY);

                            SuccesStatus status = SuccesStatus.SUCCES;

                            if (match.Score < acceptance.Threshold)
                            {
                                status = SuccesStatus.PARTIAL_SUCCES;
                            }

                            matchResults.Add(match, status);
                        }
                        else
                        {
                            match.CorrelationImage = null;

                            matchResults.Add(match, SuccesStatus.PARTIAL_SUCCES);
                        }
                    }

                    ++iter;

                    if (acceptance is AcceptByTotalNumberOfMatches)
                    {
                        // In total-count mode the loop runs a fixed number of times, and every
                        // peak is accepted whatever its score.
                        loop = iter < acceptance.TotalNumberOfMatches;
                    }
                    else if (acceptance is AcceptByThreshold)
                    {
                        // In threshold mode the search stops at the first score not above the
                        // threshold, or after MaxNumberOfMatches.
                        loop = ((iter < acceptance.MaxNumberOfMatches) && (lastScore > acceptance.Threshold));
                    }

                } while (loop);
            }
            // A garbage collection is forced because many large intermediate images are created
            // during the loop and none are disposed explicitly.
            GC.Collect();
        }

        private void CorrelationMatch1(
            Acceptance acceptance,
            IImageMatchResults matchResults,
            RawImage theOriginalMasterImage,
            RawImage theOriginalFiducialImage,

            RawImage theNewMasterImage,
            RawImage theNewFiducialImage)
        {
            RawImage taperedFiducialImage = null;

            //
            // 0. Helper images.
            //
            Point fiducialTopLeft = new Point(
                theOriginalMasterImage.Descriptor.Width / 2 - theOriginalFiducialImage.Descriptor.Width / 2,
                theOriginalMasterImage.Descriptor.Height / 2 - theOriginalFiducialImage.Descriptor.Height / 2);

            RIPL ripl = new RIPL();

            double meanFiducialImage = ripl.Statistics.Mean(theOriginalFiducialImage);

            // The fiducial is embedded in a master-sized canvas with tapered borders and the
            // fiducial mean, so both FFTs in MeasureShift have the same size.
            taperedFiducialImage = ripl.Filters.Taper(
                theOriginalFiducialImage,
                new Size(theOriginalMasterImage.Descriptor.Width, theOriginalMasterImage.Descriptor.Height),
                new Point(
                    (theOriginalMasterImage.Descriptor.Width - theOriginalFiducialImage.Descriptor.Width) / 2,
                    (theOriginalMasterImage.Descriptor.Height - theOriginalFiducialImage.Descriptor.Height) / 2),
                meanFiducialImage, 1);

            // The original fiducial pixels are pasted back over the centered area, so only the
            // surroundings come from the taper.
            ripl.Conversions.Paste(taperedFiducialImage, theOriginalFiducialImage, fiducialTopLeft);
            ripl.Dispose();

            // The search starts from the master's center.
            Point foundcoords = new Point(
                theOriginalMasterImage.Descriptor.Width / 2,
                theOriginalMasterImage.Descriptor.Height / 2);


            double foundX = foundcoords.X;
            double foundY = foundcoords.Y;

            // The out parameters overwrite the values from foundcoords. The shift is then added to
            // the master center to give an absolute position.
            RawImage correlationImage = MeasureShift(
                theOriginalMasterImage, 
                taperedFiducialImage,
                out foundX, out foundY);

            foundX += foundcoords.X;
            foundY += foundcoords.Y;

            foundcoords.X = (int)(foundX + 0.5f);
            foundcoords.Y = (int)(foundY + 0.5f);

            correlationImage = RefineMatch(theNewMasterImage, 
                theNewFiducialImage, 
                foundcoords,
                ref foundX, ref foundY);

            // Update coords.
            foundcoords.X = (int)(foundX + 0.5f);
            foundcoords.Y = (int)(foundY + 0.5f);

            double maxScore = CalcScore(theOriginalMasterImage, 
                theOriginalFiducialImage, 
                foundcoords);

            //
            // 4. Save found values.
            // 
            Match match = new Match();
            match.Position = new PointF((float)foundX, (float)foundY);
            match.Rotation = new Angle(0.0);
            match.Scale = new PointF(1.0f, 1.0f);
            match.Score = maxScore;

            SuccesStatus succesStatus = SuccesStatus.SUCCES;

            // Width and height are reduced by 1, so the inside test below uses these slightly
            // smaller sizes.
            Rectangle fiducialRectangle = new Rectangle(0, 0,
                theOriginalFiducialImage.Descriptor.Width - 1, theOriginalFiducialImage.Descriptor.Height - 1);

            Rectangle masterRectangle = new Rectangle(0, 0,
                theOriginalMasterImage.Descriptor.Width - 1, theOriginalMasterImage.Descriptor.Height - 1);


            // A match whose template would reach past the master's border is kept but marked
            // PARTIAL_SUCCES.
            if (!MatchRectIsInsideTestImage(new System.Windows.Point(foundX, foundY), fiducialRectangle, masterRectangle))
            {
                succesStatus = SuccesStatus.PARTIAL_SUCCES;
            }

            if (correlationImage != null)
            {
                match.CorrelationImage = correlationImage.Clone(RawImage.Access.TEMP_COPY);
                if (match.Score < acceptance.Threshold)
                    succesStatus = SuccesStatus.PARTIAL_SUCCES;
            }
            matchResults.Add(match, succesStatus);

            GC.Collect();
        }

        private 
        bool MatchRectIsInsideTestImage(System.Windows.Point matchCenter,
            Rectangle matchRectangle,
            Rectangle imageRectangle)
        {
            // This rectangle holds the centers at which a template of matchRectangle's size fits
            // completely inside the image. The comparisons are strict, so positions on the edge
            // count as outside.
            Rectangle updatedImageRectangle = new Rectangle(matchRectangle.Width / 2, matchRectangle.Height / 2,
                imageRectangle.Width - matchRectangle.Width, imageRectangle.Height - matchRectangle.Height);

            bool isInside = matchCenter.X > updatedImageRectangle.Left && 
                matchCenter.X < updatedImageRectangle.Right
                && matchCenter.Y > updatedImageRectangle.Top && 
                matchCenter.Y < updatedImageRectangle.Bottom;

            return isInside;
        }

        /// <summary>
        /// Paints over what we found, so that we do not find it again. 
        /// </summary>
        private Rendario.Imaging.RawImage BlockFoundFiducial(
            RawImage match, RawImage zeroImage, Point position)
        {
            // The blocking image is centered on the position and clamped so it lies completely
            // inside the correlation map. Near the edges it is therefore moved, not cropped.
            position.X -= zeroImage.Descriptor.Width / 2;
            position.Y -= zeroImage.Descriptor.Height / 2;

            position.X = Math.Min(
                match.Descriptor.Width - zeroImage.Descriptor.Width,
                    Math.Max(0, position.X));

            position.Y = Math.Min(
                match.Descriptor.Height - zeroImage.Descriptor.Height,
                    Math.Max(0, position.Y));

            using (RIPL ripl = new RIPL())
            {
                ripl.Conversions.Paste(match, zeroImage, position);
            }
            return match;
        }

        /// <summary>
        /// This function measures the quality of the found feature in the original master image.
        /// It simply cuts a piece out of the master at the given position
        /// and preforms QOM with the fiducial.
        /// </summary>
        /// <param name="theMasterImage">original data where the shift should be measured</param>
        /// <param name="theFiducialImage">template image</param>
        /// <param name="position">position in master data</param>
        /// <returns>Quality of this match.</returns>
        private double CalcScore(RawImage theMasterImage, RawImage theFiducialImage, Point position)
        {
            RawImage cutMaster = null;
            short cutsizeM;
            short cutsizeT;

            DoCut(theMasterImage, theFiducialImage, position,
                out cutMaster, out cutsizeM, out cutsizeT);

            double retVal = 0.0;
            // The score is computed only when the cut piece has the template's exact size.
            // Otherwise it stays 0.
            if (cutsizeM == cutsizeT && cutMaster.Descriptor.Height == theFiducialImage.Descriptor.Height)
            {
                using (RIPL ripl = new RIPL())
                {
                    retVal = ripl.Statistics.QualityOfMatch(cutMaster, theFiducialImage);
                }
            }

            return retVal;
        }

        /// <summary>
        /// This function cuts a piece out of the given master image around the given position.
        /// The sive is defined with respect to the given fiducial image. 
        /// </summary>
        /// <param name="theMasterImage">In: The master image</param>
        /// <param name="theFiducialImage">In: The template the overall image will be cut into</param>
        /// <param name="position">In: center of the piece</param>
        /// <param name="cutMaster">Out: cut piece of the master</param>
        /// <param name="cutsizeM">Out: width of the piece</param>
        /// <param name="cutsizeT">Out: width of the template</param>
        private void DoCut(RawImage theMasterImage, RawImage theFiducialImage, Point position,
            out RawImage cutMaster, out short cutsizeM, out short cutsizeT)
        {
            int cutsizeXT = theFiducialImage.Descriptor.Width;
            int cutsizeYT = theFiducialImage.Descriptor.Height;

            int widthMaster = theMasterImage.Descriptor.Width;
            int heightMaster = theMasterImage.Descriptor.Height;

            // Calculate bounding box coordinates.
            double left = position.X - cutsizeXT / 2.0;
            double right = position.X + cutsizeXT / 2.0;
            double bottom = position.Y - cutsizeYT / 2.0;
            double top = position.Y + cutsizeYT / 2.0;

            // A box that crosses an edge is slid back inside without being shrunk, as long as the
            // master is larger than the template.
            if (left < 0)
            {
                right -= left;
                left = 0.0;
            }

            // right and top lie just past the box, so a box may end at the master's border.
            if (right > widthMaster)
            {
                left -= right - widthMaster;
                right = widthMaster;
            }

            if (bottom < 0)
            {
                top -= bottom;
                bottom = 0.0;
            }

            if (top > heightMaster)
            {
                bottom -= top - heightMaster;
                top = heightMaster;
            }

            // Copy data into temporary image container.
            Rectangle roi = new Rectangle((int)left, (int)bottom,
                (int)(right - left), (int)(top - bottom));

            using (RIPL ripl = new RIPL())
            {
                cutMaster = ripl.Conversions.Copy(theMasterImage, roi);
            }

            cutsizeM = (short)cutMaster.Descriptor.Width;
            cutsizeT = (short)cutsizeXT;
        }

        /// <summary>
        /// This function refines a found position: it cuts a piece out of the master at the given
        /// position and measures the shift between this piece and the fiducial.
        /// </summary>
        /// <param name="theMasterImage">original data where the shift should be measured</param>
        /// <param name="theFiducialImage">template image</param>
        /// <param name="posvec">position in master data</param>
        /// <param name="foundX">In: position in x-direction; out: position corrected by the found shift</param>
        /// <param name="foundY">In: position in y-direction; out: position corrected by the found shift</param>
        /// <returns>Correlation image, or the cut piece of the master if no shift could be measured.</returns>
        private RawImage
        RefineMatch(RawImage theMasterImage, 
        RawImage theFiducialImage, Point posvec,
        ref double foundX, ref double foundY)
        {
            RawImage cutMaster = null;
            RawImage retVal = null;
            short cutsizeM;
            short cutsizeT;

            DoCut(theMasterImage, theFiducialImage, posvec, 
                out cutMaster, out cutsizeM, out cutsizeT);

            if (cutsizeM == cutsizeT && cutMaster.Descriptor.Height == theFiducialImage.Descriptor.Height)
            {
                double shiftX = 0.0;
                double shiftY = 0.0;
                retVal = MeasureShift(cutMaster, theFiducialImage,
                    out shiftX, out shiftY);
                foundX += shiftX;
                foundY += shiftY;
            }
            else
            {
                // If the sizes do not match, the position is left unrefined and the cut piece is
                // returned in place of a correlation image.
                retVal = cutMaster;
            }
            return retVal;
        }

        /// <summary>
        /// This function measures the shift between two images by correlating them in Fourier space
        /// and interpolating the position of the correlation peak.
        /// </summary>
        /// <param name="inputImage1">first image</param>
        /// <param name="inputImage2">second image</param>
        /// <param name="foundX">found shift in x-direction</param>
        /// <param name="foundY">found shift in y-direction</param>
        /// <returns>The correlation image.</returns>
        private RawImage MeasureShift(RawImage inputImage1,
            RawImage inputImage2,
            out double foundX,
            out double foundY)
        {
            RawImage retVal = null;

            RawImage fftinputImage1 = null;
            RawImage fftinputImage2 = null;

            using (RIPL ripl = new RIPL())
            {
                fftinputImage1 = ripl.Transforms.FFT(inputImage1,
                    RIPL.FFT_Mode.VALUES, RIPL.FFT_Window.NoWindow);

                fftinputImage2 = ripl.Transforms.FFT(inputImage2,
                    RIPL.FFT_Mode.VALUES, RIPL.FFT_Window.NoWindow);

                // Both inputs must have the same size so their spectra can be multiplied element
                // by element. The peak of the inverse transform gives the cyclic shift.
                RawImage multipliedImages = ripl.Complex.MultiplyCC(
                    fftinputImage1, fftinputImage2);

                retVal = ripl.Transforms.IFFT(multipliedImages, RIPL.IFFT_Mode.VALUES);

                Point peakPos = ripl.Statistics.MaximumPosition(retVal);

                PointF interpolatedPeakPos = ripl.Statistics.InterpolatePeak(retVal, peakPos, PeakKernel);

                // Peaks past half the image are wrapped to negative shifts. For example, a peak at
                // X 250 in a 256-wide image means a shift of -6.
                if (interpolatedPeakPos.X > retVal.Descriptor.Width * 0.5)
                    interpolatedPeakPos.X = interpolatedPeakPos.X - retVal.Descriptor.Width;
                if (interpolatedPeakPos.Y > retVal.Descriptor.Height * 0.5)
                    interpolatedPeakPos.Y = interpolatedPeakPos.Y - retVal.Descriptor.Height;

                foundX = interpolatedPeakPos.X;
                foundY = interpolatedPeakPos.Y;
            }
            return retVal;
        }
    }
}
