/*
 * Measures the translation between an input image and a template image, and stores a confidence
 * value. Each public MeasureImageAlignment overload creates a RIA instance and builds a shift
 * measurer from the template's descriptor, using the Rebin and FastSize settings and an optional
 * search rectangle. It then hands both images to PerformImageAlignMeasurement. That method works
 * on copies: it optionally blurs them and matches the input histogram to the template. It feeds
 * the template and then the input to the measurer, and keeps the processed copies in fields that
 * the properties expose. GaussianBlur, MatchHistograms, Rebin and FastSize are read at measurement
 * time, so they must be set before calling.
 */
using System;
using System.Windows;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.Imaging;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    class ImageShiftMeasurer : IImageShiftMeasurement
    {
        private double gaussianBlur_pix;
        private bool matchHistograms;
        private Rendario.Imaging.RawImage processedTemplateImage;
        private Rendario.Imaging.RawImage processedInputImage;
        private ContrastBrightness contrastBrightness;

        public Point MeasureImageAlignment(MeasureImageAlignmentParameters parameters)
        {
            if (parameters.InputImage == null || parameters.TemplateImage == null)
                throw new ArgumentException("InputImage and TemplateImage must both be non-null");

            // Either window option alone is rejected, and the check runs before any RIA or
            // measurer is created.
            if (parameters.WindowRadius != null || parameters.WindowWeight != null)
            {
                throw new NotSupportedException("WindowRadius and WindowWeight are not supported in this version.");
            }
            Point shift = new Point(0.0, 0.0);
            using (var ria = new Rendario.Imaging.RIA())
            {
                // The nested using blocks dispose the measurer before the RIA instance that
                // created it.
                using (var shiftMeasurer = this.CreateShiftMeasurer(ria, parameters.TemplateImage, parameters.SearchRectangle))
                {
                    shift = this.PerformImageAlignMeasurement(parameters.InputImage, parameters.TemplateImage, shiftMeasurer);
                }
            }
            return shift;
        }

        #region IImageShiftMeasurer Members
        public double GaussianBlur
        {
            get
            {
                return this.gaussianBlur_pix;
            }
            set
            {
                this.gaussianBlur_pix = value;
            }
        }

        public bool MatchHistograms
        {
            get
            {
                return this.matchHistograms;
            }
            set
            {
                this.matchHistograms = value;
            }
        }
        public Rendario.Imaging.RawImage ProcessedTemplateImage
        {
            get
            {
                return this.processedTemplateImage;
            }
            set
            {
                this.processedTemplateImage = value;
            }
        }
        public Rendario.Imaging.RawImage ProcessedInputImage
        {
            get
            {
                return this.processedInputImage;
            }
            set
            {
                this.processedInputImage = value;
            }
        }

        public bool Rebin { get; set; }
        public bool FastSize { get; set; }

        public float Confidence { get; private set; }

        /// <summary>
        /// Histogram matching is on by default. GaussianBlur starts at 0, which means no blur, and
        /// Rebin and FastSize start as false.
        /// </summary>
        public ImageShiftMeasurer()
        {
            this.matchHistograms = true;
            this.contrastBrightness = new ContrastBrightness();
        }

        public Point MeasureImageAlignment(Rendario.Imaging.RawImage inputImage, Rendario.Imaging.RawImage templateImage)
        {
            Point shift = new Point(0.0, 0.0);
            using (var ria = new Rendario.Imaging.RIA())
            {
                var measurer = CreateShiftMeasurer(ria, templateImage);
                try
                {
                    shift = this.PerformImageAlignMeasurement(inputImage, templateImage, measurer);
                }
                finally
                {
                    // The finally block releases the measurer even when the measurement throws.
                    if (measurer != null)
                        measurer.Dispose();
                }
            }
            return shift;
        }

        public Point MeasureImageAlignment(Rendario.Imaging.RawImage inputImage, Rendario.Imaging.RawImage templateImage, System.Drawing.Rectangle rect)
        {
            Point shift = new Point(0.0, 0.0);
            using (var ria = new RIA())
            {
                using (var shiftMeasurer = this.CreateShiftMeasurer(ria, templateImage, rect))
                {
                    shift = this.PerformImageAlignMeasurement(inputImage, templateImage, shiftMeasurer);
                }
            }
            return shift;
        }

        /// <summary>
        /// Only a null rect selects the factory overload without a search area. The rectangle
        /// overload always passes a value, so even Rectangle.Empty is forwarded as an explicit
        /// area.
        /// </summary>
        private Rendario.Imaging.RIA.ShiftMeasurer CreateShiftMeasurer(RIA ria, RawImage templateImage, System.Drawing.Rectangle? rect = null)
        {
            if (rect.HasValue)
            {
                return ria.CreateShiftMeasurer(templateImage.Descriptor, this.Rebin, this.FastSize, rect.Value);
            }
            else
            {
                return ria.CreateShiftMeasurer(templateImage.Descriptor, this.Rebin, this.FastSize);
            }
        }

        private Point PerformImageAlignMeasurement(Rendario.Imaging.RawImage inputImage, Rendario.Imaging.RawImage templateImage, Rendario.Imaging.RIA.ShiftMeasurer shiftMeasurer)
        {
            Point shift = new Point(0.0, 0.0);
            using (var ripl = new Rendario.Imaging.RIPL())
            {
                // The filters run on read-write clones, never on the caller's images. Each call
                // replaces the previously stored processed images.
                this.processedTemplateImage = templateImage.Clone(RawImage.Access.ReadWrite);
                this.processedInputImage = inputImage.Clone(RawImage.Access.ReadWrite);
                // Any blur value of zero or below skips the Gaussian step for both images.
                if (this.gaussianBlur_pix > 0.0)
                {
                    this.processedTemplateImage = ripl.Filters.Gauss(this.processedTemplateImage, this.gaussianBlur_pix);
                    this.processedInputImage = ripl.Filters.Gauss(this.processedInputImage, this.gaussianBlur_pix);
                }
                // Only the input is adjusted, so its histogram follows the template and the
                // template stays as it was.
                if (this.matchHistograms)
                    this.processedInputImage = this.contrastBrightness.MatchHistogram(this.processedInputImage, this.processedTemplateImage);

                // The result of the template call is discarded. The reported dx and dy come only
                // from the second call, made on the processed input, in the same measurer.
                Rendario.Imaging.RIA.ShiftResult result = shiftMeasurer.ComputeShift(this.processedTemplateImage);
                result = shiftMeasurer.ComputeShift(this.processedInputImage);
                shift.X = result.dx;
                shift.Y = result.dy;
                // Confidence is computed separately by comparing the two processed images, so it
                // reflects the blur and histogram step. It is not the measurer's own confidence.
                this.Confidence = (float)ripl.Statistics.QualityOfMatch(this.processedTemplateImage, processedInputImage);
            }
            return shift;
        }
        #endregion

    }
}
