/*
 * Tests for the pattern matcher, run on synthetic 16-bit scenes. Each scene is a fixed noise
 * texture with copies of a smaller noise pattern pasted in, some rotated or blurred. Each test
 * builds a matcher through Matcher, varies the search strategy and the acceptance rule, runs
 * Execute, and checks the returned status, positions, scores, rotations or copied match image
 * against where the copies were placed.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface;
using Rendario.ImageProcessing.Interface.Raw;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class PatternMatchJobTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every matcher within one
        /// test comes from the same processing object.
        /// </summary>
        private readonly IRawImageProcessing processing = new RawImageImplementation.RawImageImplementation();

        /// <summary>Noise averaged over 3 × 3 pixels, in a 16-bit image.</summary>
        private static RawImage Texture(int seed, int size)
        {
            // A fixed seed makes each texture the same on every run, so the scene background (seed
            // 1) and the pattern (seed 2 or 3) never coincide by chance.
            Random random = new Random(seed);
            // The grid is two larger than the image in each direction because pixel (x, y) reads
            // noise from x..x+2 and y..y+2.
            double[,] noise = new double[size + 2, size + 2];
            for (int y = 0; y < size + 2; y++)
                for (int x = 0; x < size + 2; x++)
                    noise[x, y] = random.NextDouble();
            // For i = 0..8, i % 3 and i / 3 walk the 3 × 3 block; i = 5 reads noise[x + 2, y + 1].
            // Summing nine centred values smooths the noise, so the pattern has texture a match
            // can lock onto.
            return JobTests.Image(size, size, 16, (x, y) =>
                2048 + 1000 * Enumerable.Range(0, 9).Sum(i => noise[x + i % 3, y + i / 3] - 0.5));
        }

        /// <summary>A 256 × 256 texture holding the pattern centred at each of the centres.</summary>
        private static RawImage Scene(RawImage pattern, params Point[] centres)
        {
            RawImage scene = Texture(1, 256);
            // Each copy is pasted with its top-left corner at the centre minus half the pattern
            // size: a 40-pixel pattern centred at (90, 150) covers x 70..109 and y 130..169.
            foreach (Point c in centres)
                new RIPL().Conversions.Paste(scene, pattern, new Point(c.X - pattern.Size.Width / 2, c.Y - pattern.Size.Height / 2));
            return scene;
        }

        /// <summary>
        /// Converts degrees to radians, the unit that rotation settings and match rotations are
        /// compared in.
        /// </summary>
        private const double Degree = Math.PI / 180;

        private IImagePatternMatch Matcher(RawImage input, RawImage pattern, Acceptance acceptance, Action<PatternMatchAlgorithm> configure)
        {
            IImagePatternMatch matcher = processing.FeatureAlignment.GetPatternMatcher();
            matcher.InputImage = input;
            matcher.PatternImage = pattern;
            // Standard is set before configure runs, so each configuration only states how it
            // differs from the standard matcher. Acceptance is assigned after the strategy is
            // configured.
            matcher.MatchStrategy = new PatternMatchAlgorithm { Standard = true };
            configure(matcher.MatchStrategy);
            matcher.Acceptance = acceptance;
            return matcher;
        }

        /// <summary>Rotation correction from -10 to 10 degrees around the nominal, in steps of 2.</summary>
        private static void SweepTwentyDegrees(PatternMatchAlgorithm strategy)
        {
            // A 20-degree range in 2-degree steps gives eleven angles, -10, -8, … 10, around the
            // nominal rotation.
            strategy.EnableRotationCorrection = true;
            strategy.RangeOfRotation = 20 * Degree;
            strategy.IncrementOfRotation = 2 * Degree;
        }

        private static Acceptance Threshold(int maxNumberOfMatches)
        {
            // Only matches scoring at least 0.8 are accepted, up to the given count.
            return new AcceptByThreshold { Threshold = 0.8, MaxNumberOfMatches = maxNumberOfMatches };
        }

        [Fact]
        public void FindsThePatternWithEitherMatcherEachFilterAndWithinBounds()
        {
            RawImage pattern = Texture(2, 40);
            RawImage input = Scene(pattern, new Point(90, 150));
            // The five strategies are the plain standard matcher, edge detection in place of the
            // standard matcher, a Gauss filter, a median filter, and a search bounded to x
            // 30..149, y 80..199, which holds the whole copy.
            foreach (Action<PatternMatchAlgorithm> configure in new Action<PatternMatchAlgorithm>[] {
                s => { },
                s => { s.Standard = false; s.EdgeDetect = true; },
                s => { s.FilterToApply = PatternMatchFilters.Gauss; s.FilterDeviation = 1.5; },
                s => { s.FilterToApply = PatternMatchFilters.Median; s.FilterDeviation = 3; },
                s => { s.Bounded = true; s.BoundRect = new Rectangle(30, 80, 120, 120); } })
            {
                IImageMatchResults results = Matcher(input, pattern, Threshold(1), configure).Execute();
                Assert.Equal(SuccesStatus.Success, results.ImageMatchStatus);
                Match match = (Match)Assert.Single(results.ResultCollection);
                // Positions are match centres, allowed one pixel either side of the paste centre.
                Assert.InRange(match.Position.X, 89, 91);
                Assert.InRange(match.Position.Y, 149, 151);
                Assert.True(match.Score > 0.9);
            }
        }

        [Fact]
        public void FindsEachCopyOnceByThresholdOrByTotal()
        {
            RawImage pattern = Texture(2, 40);
            // The second copy touches the right and bottom borders.
            RawImage input = Scene(pattern, new Point(90, 150), new Point(236, 236));
            // Threshold(3) permits one more match than there are copies, so a third entry would
            // mean one copy was reported twice.
            foreach (Acceptance acceptance in new[] { Threshold(3), new AcceptByTotalNumberOfMatches { TotalNumberOfMatches = 2 } })
            {
                IImageMatchResults results = Matcher(input, pattern, acceptance, s => { }).Execute();
                // Sorting by X makes the check independent of the order in which the matcher
                // reports the two copies.
                Assert.Equal(new[] { new Point(90, 150), new Point(236, 236) },
                    results.ResultCollection.Cast<Match>().Select(m => Point.Round(m.Position)).OrderBy(p => p.X));
            }

            // A 60-pixel template is searched at half size; blocking the copy found first must
            // not hide the slightly blurred one 70 pixels to its left.
            RawImage large = Texture(3, 60);
            // The exact copy covers x 140..199; the blurred one, pasted at (70, 98), covers x
            // 70..129 and is centred at (100, 128).
            RawImage close = Scene(large, new Point(170, 128));
            new RIPL().Conversions.Paste(close, new RIPL().Filters.Gauss(large, 0.6), new Point(70, 98));
            IImageMatchResults both = Matcher(close, large, Threshold(3), s => { }).Execute();
            // Compared without sorting, so the exact copy must be listed before the blurred one.
            Assert.Equal(new[] { new Point(170, 128), new Point(100, 128) },
                both.ResultCollection.Cast<Match>().Select(m => Point.Round(m.Position)));
        }

        [Fact]
        public void DeteriorationCorrectionCopiesTheInputUnderTheMatch()
        {
            RawImage pattern = Texture(2, 40);
            IImageMatchResults results = Matcher(Scene(pattern, new Point(90, 150)), pattern, Threshold(1),
                s => { s.DeteriorationCorrection = true; s.DeteriorationThreshold = 1.5; }).Execute();
            // The match lies exactly on an unaltered copy, so the copied region must equal the
            // pattern pixel for pixel.
            Assert.Equal(JobTests.Pixels(pattern), JobTests.Pixels(results.MatchImage));

            // A copy cut off by the right border: no region to copy, but the match stands.
            results = Matcher(Scene(pattern, new Point(240, 150)), pattern, Threshold(1),
                s => { s.DeteriorationCorrection = true; s.DeteriorationThreshold = 1.5; }).Execute();
            // Centred at x = 240, the copy would span x 220..259 and is cut off by the 256-pixel
            // width.
            Assert.NotEqual(SuccesStatus.Failed, results.ImageMatchStatus);
            Assert.Null(results.MatchImage);
            Assert.Single(results.ResultCollection);

            // A turned copy whose enlarged window lies inside the image, near its left border.
            results = Matcher(Scene(new RIPL().Geometric.Rotate(pattern, 6 * Degree), new Point(40, 150)), pattern, Threshold(1),
                s => { s.DeteriorationCorrection = true; s.DeteriorationThreshold = 1.5; SweepTwentyDegrees(s); }).Execute();
            // The copied region keeps the pattern size even though the scene holds a rotated copy.
            Assert.Equal(new Size(40, 40), results.MatchImage.Size);
            Assert.True(new RIPL().Statistics.QualityOfMatch(results.MatchImage, pattern) > 0.8);
        }

        [Fact]
        public void PatternLocationOutsideThePatternFindsNothing()
        {
            RawImage pattern = Texture(2, 40);
            IImagePatternMatch matcher = Matcher(Scene(pattern, new Point(90, 150)), pattern, Threshold(1), s => { });
            // At (20, 20), a 30 × 30 rectangle reaches x and y = 50, past the edge of the 40 × 40
            // pattern.
            matcher.PatternLocation = new Rectangle(20, 20, 30, 30);
            IImageMatchResults results = matcher.Execute();
            Assert.Equal(SuccesStatus.Failed, results.ImageMatchStatus);
            Assert.Empty(results.ResultCollection);
        }

        [Fact]
        public void RotationCorrectionInterpolatesTheAngleFirstThenListsEachAngle()
        {
            RawImage pattern = Texture(2, 40);
            RawImage input = Scene(new RIPL().Geometric.Rotate(pattern, 6 * Degree), new Point(90, 150));
            foreach (bool fast in new[] { false, true })
            {
                // Each run returns, in order, the match at the interpolated angle and then one
                // entry per angle tried.
                Match[] matches = Matcher(input, pattern, Threshold(1), s => { SweepTwentyDegrees(s); s.EnableFastRotationCorrection = fast; })
                    .Execute().ResultCollection.Cast<Match>().ToArray();
                double[] rotations = matches.Select(m => (double)(Quantity)m.Rotation).ToArray();
                // The copy is turned by 6 degrees, so the interpolated angle must fall within one
                // degree of it.
                Assert.InRange(rotations[0], 5 * Degree, 7 * Degree);
                Assert.InRange(matches[0].Position.X, 89, 91);
                Assert.InRange(matches[0].Position.Y, 149, 151);
                // The full sweep runs from -10 to 10 degrees in steps of 2; the fast one refines
                // its coarse angle in steps of 1.
                Assert.Equal(fast ? 4 : 12, matches.Length);
                if (!fast)
                    Assert.Equal(-10 * Degree, rotations[1], 6);
                for (int i = 2; i < rotations.Length; i++)
                    Assert.Equal(fast ? Degree : 2 * Degree, rotations[i] - rotations[i - 1], 6);
            }

            // The angle found first: for a sweep from 0 to 20 degrees, for a coarse pass bounded in
            // full-size coordinates, and with the angles that find no match (up to 2 above the
            // threshold) left out of the fit.
            Func<RawImage, int, Action<PatternMatchAlgorithm>, double> vertex = (scene, maxNumberOfMatches, configure) =>
                (double)(Quantity)((Match)Matcher(scene, pattern, Threshold(maxNumberOfMatches), s => { SweepTwentyDegrees(s); configure(s); })
                    .Execute().ResultCollection[0]).Rotation;
            // Nominal 10 degrees moves the sweep to 0..20 degrees, which still brackets the
            // 6-degree copy.
            Assert.InRange(vertex(input, 1, s => s.NominalRotation = 10 * Degree), 5 * Degree, 7 * Degree);
            // The bound rectangle is given in full-size pixels even though the fast coarse pass
            // works on a reduced image.
            Assert.InRange(vertex(input, 1, s => { s.EnableFastRotationCorrection = true; s.Bounded = true; s.BoundRect = new Rectangle(30, 80, 120, 120); }),
                5 * Degree, 7 * Degree);
            RawImage turnedFurther = Scene(new RIPL().Geometric.Rotate(pattern, 20 * Degree), new Point(90, 150));
            // A nominal of 20 degrees sweeps 10..30 degrees around the copy turned by 20. Up to
            // two matches are allowed, and angles that find no match must not pull the fitted
            // angle away.
            Assert.InRange(vertex(turnedFurther, 2, s => s.NominalRotation = 20 * Degree), 19 * Degree, 21 * Degree);
        }
    }
}
