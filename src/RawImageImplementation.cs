/*
 * Exposes the raw-image processing services behind the IRawImageProcessing interface. Each
 * property returns a new instance of the matching implementation class, such as MotionDetection or
 * MementoConversions. Nothing is cached, so two reads of the same property give two separate
 * objects.
 */
using Rendario.ImageProcessing.Interface.Raw;


namespace Rendario.ImageProcessing.RawImageImplementation
{
    public class RawImageImplementation : IRawImageProcessing
    {
        /// <summary>
        /// The getter constructs a new object on every access. Callers that use one instance
        /// several times should keep the reference they get instead of reading the property again.
        /// </summary>
        public Rendario.ImageProcessing.Interface.Raw.IContrastBrightness ContrastBrightness
        {
            get 
            {
                return new Rendario.ImageProcessing.RawImageImplementation.ContrastBrightness();
            }
        }

        public Rendario.ImageProcessing.Interface.Raw.IConversions Conversions
        {
            get 
            {
                return new Rendario.ImageProcessing.RawImageImplementation.Conversions();
            }
        }

        public Rendario.ImageProcessing.Interface.Raw.IFeatureAlignment FeatureAlignment
        {
            get
            {
                return new Rendario.ImageProcessing.RawImageImplementation.FeatureAlignment();
            }
        }

        /// <summary>
        /// MementoConversions is internal to this assembly, so outside code reaches it only through
        /// this property's interface type.
        /// </summary>
        public Rendario.ImageProcessing.Interface.Raw.IMementoConversions MementoConversions
        {
            get
            {
                return new Rendario.ImageProcessing.RawImageImplementation.MementoConversions();
            }
        }

        public Rendario.ImageProcessing.Interface.Raw.ICalibrations Calibrations
        {
            get 
            {
                return new Rendario.ImageProcessing.RawImageImplementation.Calibrations();
            }
        }

        public Rendario.ImageProcessing.Interface.Raw.IGeometric Geometric
        {
            get 
            {
                return new Rendario.ImageProcessing.RawImageImplementation.Geometric();
            }
        }

        public Rendario.ImageProcessing.Interface.Raw.IImageMetrics ImageMetrics
        {
            get 
            {
                return new Rendario.ImageProcessing.RawImageImplementation.ImageMetrics();
            }
        }

        /// <summary>
        /// MotionDetection keeps no fields and creates its RIPL per call, so a fresh instance here
        /// carries no state between calls.
        /// </summary>
        public Rendario.ImageProcessing.Interface.Raw.IMotionDetection MotionDetection
        {
            get
            {
                return new Rendario.ImageProcessing.RawImageImplementation.MotionDetection();
            }
        }
    }
}
