using System.Drawing;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;

namespace Rendario.ImageProcessing.Interface
{
    /// <summary>
    /// Outcome of a match. SUCCES is the older spelling of Success and has the same value.
    /// </summary>
    public enum SuccesStatus
    {
        Failed,
        Success,
        PARTIAL_SUCCES,
        SUCCES = Success
    }

    /// <summary>
    /// Says which matches a pattern search keeps.
    /// </summary>
    public abstract class Acceptance
    {
        public double Threshold { get; set; }
        public int MaxNumberOfMatches { get; set; }
        public int TotalNumberOfMatches { get; set; }
    }

    /// <summary>
    /// Keeps matches scoring at or above Threshold, up to MaxNumberOfMatches.
    /// </summary>
    public class AcceptByThreshold : Acceptance
    {
    }

    /// <summary>
    /// Keeps the TotalNumberOfMatches best peaks, whatever their scores.
    /// </summary>
    public class AcceptByTotalNumberOfMatches : Acceptance
    {
    }

    public enum PatternMatchFilters
    {
        None,
        Gauss,
        Median
    }

    /// <summary>
    /// How a pattern is searched for. Rotations are in radians.
    /// </summary>
    public class PatternMatchAlgorithm
    {
        public bool Standard { get; set; }
        public bool EdgeDetect { get; set; }
        public bool Bounded { get; set; }
        public Rectangle BoundRect { get; set; }
        public PatternMatchFilters FilterToApply { get; set; }
        public double FilterDeviation { get; set; }
        public bool DeteriorationCorrection { get; set; }
        public double DeteriorationThreshold { get; set; }
        public bool EnableRotationCorrection { get; set; }
        public bool EnableFastRotationCorrection { get; set; }
        public double NominalRotation { get; set; }
        public double RangeOfRotation { get; set; }
        public double IncrementOfRotation { get; set; }
    }

    public class Match : IMatch
    {
        public PointF Position { get; set; }
        public Angle Rotation { get; set; }
        public PointF Scale { get; set; }
        public double Score { get; set; }
        public RawImage CorrelationImage { get; set; }
    }

    public interface IMatcher
    {
        RawImage PerformMatch(Acceptance acceptance, IImageMatchResults matchResults,
            RawImage theFiducialImage, ref RawImage theMasterImage);
    }
}
