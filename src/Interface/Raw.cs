using System.Collections;
using System.Drawing;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.Imaging.gen;
using Rendario.ImageProcessing.Interface.Raw.Enums;

namespace Rendario.ImageProcessing.Interface.Raw
{
    /// <summary>
    /// The entry point a host uses: one property for each group of raw-image operations.
    /// </summary>
    public interface IRawImageProcessing
    {
        IContrastBrightness ContrastBrightness { get; }
        IConversions Conversions { get; }
        IFeatureAlignment FeatureAlignment { get; }
        IMementoConversions MementoConversions { get; }
        ICalibrations Calibrations { get; }
        IGeometric Geometric { get; }
        IImageMetrics ImageMetrics { get; }
        IMotionDetection MotionDetection { get; }
    }

    public interface IContrastBrightness
    {
        RawImage StretchHistogram(RawImage img, double BottomTailFraction, double TopTailFraction,
            double BottomGrayLevel, double TopGrayLevel);
        int[] MapHistogram(RawImage img, int[] masterHistogram);
        RawImage MatchHistogram(RawImage img, int[] masterHistogram);
        RawImage MatchHistogram(RawImage img, RawImage masterImg);
        RawImage ApplyHistogramMap(RawImage img, int[] histogramMap);
        int[] Histogram(RawImage image);
    }

    public interface IConversions
    {
        RawImage Recode(RawImage image, Reformat_Layout layout, int bits, RawImageEncoding encoding);
        RawImage Cast(RawImage sourceImage, Rectangle sourceRect);
        RawImage Copy(RawImage sourceImage, Rectangle sourceRect);
        RawImage Integrate(RawImage imageA, RawImage imageB, int numberOfFrames);
    }

    public interface IFeatureAlignment
    {
        IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage,
            Rectangle reducedAreaDciSettings, uint totalNumberOfFrames);
        IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage, Rectangle reducedAreaDciSettings);
        IDriftCorrectedImaging GetDriftCorrectedImaging(RawImage firstImage);
        IImagePatternMatch GetPatternMatcher();
        IImageShiftMeasurement GetImageShiftMeasurer();
    }

    public interface IMementoConversions
    {
        IMemento GetComMemento(Memento m);
    }

    public interface ICalibrations
    {
        System.Windows.Point StigmationCriterion(RawImage image1, RawImage image2,
            RawImage sectorFilterX, RawImage sectorFilterY);
        System.Windows.Point StigmationCriterion(RawImage image1, RawImage image2,
            RawImage sectorFilterX, RawImage sectorFilterY, FFT_Window fftWindow, Rectangle regionOfInterest);
    }

    public interface IGeometric
    {
        RawImage Scale(RawImage image, Size outSize);
    }

    public interface IImageMetrics
    {
        double CalcImageResInPixels(IMicroscopeImageQuantified image);
        Length CalcImageResInMeters(IMicroscopeImageQuantified image);
    }

    public interface IMotionDetection
    {
        RawImage CleanDifferenceImage(RawImage differenceImage, int closingLevel);
    }

    public interface IDriftCorrectedImaging
    {
        void AddImage(RawImage image);
        RawImage DCImage { get; }
    }

    public interface IImagePatternMatch
    {
        RawImage InputImage { get; set; }
        RawImage PatternImage { get; set; }
        Rectangle PatternLocation { get; set; }
        double RotationThreshold { get; set; }
        PatternMatchAlgorithm MatchStrategy { get; set; }
        Acceptance Acceptance { get; set; }
        IImageMatchResults Execute();
    }

    public interface IImageShiftMeasurement
    {
        System.Windows.Point MeasureImageAlignment(MeasureImageAlignmentParameters parameters);
        System.Windows.Point MeasureImageAlignment(RawImage inputImage, RawImage templateImage);
        System.Windows.Point MeasureImageAlignment(RawImage inputImage, RawImage templateImage, Rectangle rect);
        double GaussianBlur { get; set; }
        bool MatchHistograms { get; set; }
        RawImage ProcessedTemplateImage { get; set; }
        RawImage ProcessedInputImage { get; set; }
        bool Rebin { get; set; }
        bool FastSize { get; set; }
        float Confidence { get; }
    }

    public interface IImageMatchResults
    {
        ArrayList ResultCollection { get; set; }
        SuccesStatus ImageMatchStatus { get; set; }
        RawImage MatchImage { get; set; }
        void Add(IMatch match, SuccesStatus success);
    }

    public interface IMatch
    {
        PointF Position { get; set; }
        Angle Rotation { get; set; }
        PointF Scale { get; set; }
        double Score { get; set; }
        RawImage CorrelationImage { get; set; }
    }

    /// <summary>
    /// Arguments for one shift measurement. WindowRadius and WindowWeight are not supported.
    /// </summary>
    public class MeasureImageAlignmentParameters
    {
        public RawImage InputImage { get; set; }
        public RawImage TemplateImage { get; set; }
        public double? WindowRadius { get; set; }
        public double? WindowWeight { get; set; }
        public Rectangle? SearchRectangle { get; set; }
    }
}
