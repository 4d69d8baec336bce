using System;
using System.Drawing;

using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;

namespace Rendario.ImageProcessing.RawImageImplementation
{
    /// <summary>
    /// Drift Corrected Imaging - early implementation for ADF
    /// </summary>
    class DriftCorrectedImaging : IDriftCorrectedImaging, IDisposable
    {
        RIPL ripl = new RIPL();
        RIA ria = new RIA();

        private bool disposed;

        private Rendario.Imaging.RIA.ShiftMeasurer measure;
        /// <summary>
        /// Holds the aligned result and receives every blended frame; it is the same object passed
        /// in as firstImage, so the caller's image is modified in place.
        /// </summary>
        private Rendario.Imaging.RawImage dcImage;
        private Rectangle reducedAreaSettings = Rectangle.Empty; //rectangle empty means, full area should be used
        private bool averaging = true;
        private uint numberOfFrames = 0;
        /// <summary>
        /// Starts at 2 because the first image is already in dcImage, so the first added frame is
        /// the second one to be counted.
        /// </summary>
        private int currentImageIndex = 2;

        public Rendario.Imaging.RawImage DCImage { get { return dcImage; } }

        /// <summary>
        /// construct for image averaging
        /// </summary>
        /// <param name="firstImage"></param>
        public DriftCorrectedImaging(Rendario.Imaging.RawImage firstImage)
            : this(firstImage, System.Drawing.Rectangle.Empty)
        { }

        /// <summary>
        /// construct for image averaging with reduced area
        /// </summary>
        /// <param name="firstImage"></param>
        public DriftCorrectedImaging(Rendario.Imaging.RawImage firstImage, System.Drawing.Rectangle reducedAreaDciSettings)
        {
            averaging = true;
            dcImage = firstImage;
            reducedAreaSettings = reducedAreaDciSettings;
            this.InitRia();
        }

        /// <summary>
        /// construct for image integration
        /// </summary>
        /// <param name="firstImage"></param>
        /// <param name="totalNumberOfFrames"></param>
        public DriftCorrectedImaging(Rendario.Imaging.RawImage firstImage, System.Drawing.Rectangle reducedAreaSettings, uint totalNumberOfFrames)
        {
            averaging = false;
            dcImage = firstImage;
            this.reducedAreaSettings = reducedAreaSettings;
            numberOfFrames = totalNumberOfFrames;
            this.InitRia();
        }

        private void InitRia()
        {
            System.Drawing.Rectangle rect;
            if (reducedAreaSettings.IsEmpty)
            {
                // With no reduced area, the shift is measured over the whole image, from the
                // origin to the last pixel index in each direction.
                rect = new System.Drawing.Rectangle(0, 0, dcImage.Descriptor.Size.Width - 1, dcImage.Descriptor.Size.Height - 1);
            }
            else
            {
                rect = new System.Drawing.Rectangle(reducedAreaSettings.X, reducedAreaSettings.Y, reducedAreaSettings.Width, reducedAreaSettings.Height);
            }
            // The first image is fed to the measurer right after Reset so it becomes the reference
            // that later frames are measured against.
            measure = ria.CreateShiftMeasurer(dcImage.Descriptor, true, true, rect);
            measure.Reset();
            measure.ComputeShift(dcImage);
        }

        private float LastDcfaShiftX;
        private float LastDcfaShiftY;

        /// <summary>
        /// Measures a frame's shift against the first image and blends it into DCImage. Averaging
        /// gives frame n a weight of 1/n; integration uses fixed weights of 1/numberOfFrames and 1
        /// - 1/numberOfFrames.
        /// </summary>
        public void AddImage(Rendario.Imaging.RawImage image)
        {
            // In integration mode each call advances currentImageIndex, so the first image and
            // numberOfFrames - 1 added frames are taken and the next call throws.
            if (!averaging && (currentImageIndex++ > numberOfFrames))
            {
                throw new ArgumentException("More images provided then the max number of frames.");
            }

            //check if shift in image is reliable  > 50%
            float confidence_limit = 0.5f;
            Rendario.Imaging.RIA.ShiftResult result = measure.ComputeShift(image);
            float confidence = result.confidence;
            float shiftX = 0f;
            float shiftY = 0f;
            // A shift whose confidence is 0.5 or lower is treated as no shift, and the frame is
            // still blended in without any offset.
            if (confidence > confidence_limit)
            {
                shiftX = result.dx;
                shiftY = result.dy;
            }
            LastDcfaShiftX = shiftX;
            LastDcfaShiftY = shiftY;

            PointF p = new PointF();
            p.X = shiftX;
            p.Y = shiftY;
            double initalWeightF1 = 1.0;
            // When numberOfFrames is zero, as it is in averaging mode, this is infinity. The
            // averaging branch below overwrites both weights before they are used.
            double initalWeightF2 = 1.0 / this.numberOfFrames;
            initalWeightF1 -= initalWeightF2;
            if (averaging)
            {
                // Post-increment: the second frame is weighted 1/2, the third 1/3, and so on,
                // which keeps DCImage a running mean of all frames. For example, with 3 frames the
                // third frame gets 0.333 and the result so far gets 0.667.
                initalWeightF2 = 1.0 / this.currentImageIndex++;
                initalWeightF1 = 1.0 - initalWeightF2;
            }
            // Blends with the sub-pixel shift p.
            ripl.Basic.Blend(dcImage, image, p, initalWeightF1, initalWeightF2);

        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of unmanaged resources.
        /// </summary>
        /// <param name="disposing">True if Dispose was
        /// explicitly called; False if the Dispose is called
        /// by the Garbage Collector.</param>
        private void Dispose(bool disposing)
        {
            // Ensure Dispose cleans up only once.
            if (!(disposed))
            {
                if (disposing)
                {
                    // Only managed wrappers are released, and only on an explicit Dispose call.
                    // The class has no finalizer.
                    ripl.Dispose();
                    ria.Dispose();
                }
                disposed = true;
            }
        }
        #endregion
    }
}
