/*
 * Builds synthetic images of Gaussian blobs and checks the Fourier-based routines against them:
 * the sector filter against its closed formula, the stigmation criterion's sign and symmetry,
 * shift measurement of moved content, and drift-corrected averaging and integration. Every image
 * comes from Blobs, which fixes the random seed so that a moved image differs from an unmoved one
 * only by the requested offset. The expected shifts and brightness steps are read straight from
 * those offsets.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Common.Quantities;
using Rendario.Imaging;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.RawImageImplementation;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class FourierJobTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// implementation object and shares no measurer state with the others.
        /// </summary>
        private readonly IRawImageProcessing processing = new RawImageImplementation.RawImageImplementation();

        /// <summary>Gaussian blobs of half-widths sx, sy at fixed places, their content moved by (dx, dy).</summary>
        private static RawImage Blobs(int size, double sx, double sy, double dx = 0, double dy = 0)
        {
            // The fixed seed gives the same centres on every call; without it a moved image would
            // hold different blobs and no shift could be measured.
            Random random = new Random(7);
            // One blob per 8 pixels of edge, so 16 blobs for a 128 image and 8 for a 64 one,
            // placed anywhere in the square.
            double[][] centres = Enumerable.Range(0, size / 8).Select(i => new[] { random.NextDouble() * size, random.NextDouble() * size }).ToArray();
            // Ground level 40 plus 100 per blob peak; at a distance of sx or sy from a centre a
            // blob has dropped to 1/e. Subtracting dx, dy moves each blob's peak to c + (dx, dy).
            // Overlaps above 255 are clamped when written as 8-bit pixels.
            return JobTests.Image(size, size, 8, (x, y) => 40 + 100 * centres.Sum(c =>
                Math.Exp(-Math.Pow((x - dx - c[0]) / sx, 2) - Math.Pow((y - dy - c[1]) / sy, 2))));
        }

        [Fact]
        public void SectorFilterFollowsItsFormula()
        {
            // Angle 0 and π/6 give different cosine phases, so a filter that ignored the angle
            // would fail.
            foreach (double angle in new[] { 0.0, Math.PI / 6 })
            {
                RawImage filter = new Calibrations().CreateSectorFilter(256, new Angle(angle));
                // A 256 transform keeps a half spectrum: 256/2 + 1 = 129 columns by all 256 rows.
                Assert.Equal(new Size(129, 256), filter.Size);
                Assert.Equal(RawImage.Encoding.FLOATING, filter.Descriptor.Encoding);
                foreach (Point p in new[] { new Point(0, 0), new Point(10, 20), new Point(128, 100), new Point(3, 60) })
                {
                    // At (0,0) the angle term is atan2(0,0) = 0 and the Gaussian is 1, so the
                    // value is cos(2·angle): 1 at angle 0 and 0.5 at π/6. The Gaussian has a 1/e
                    // radius of 64 frequency steps. The values are checked to 5 decimals.
                    double phi = Math.Atan2(p.X, p.Y), gaussian = Math.Exp(-(p.X * p.X + p.Y * p.Y) / (64.0 * 64.0));
                    Assert.Equal(Math.Cos(2 * (angle + phi)) * gaussian, filter[p.X, p.Y], 5);
                    // Row 255 − y mirrors row y: it holds the same Gaussian, but with angle − phi
                    // in place of angle + phi.
                    Assert.Equal(Math.Cos(2 * (angle - phi)) * gaussian, filter[p.X, 255 - p.Y], 5);
                }
            }
        }

        [Fact]
        public void StigmationCriterionChangesSignWithTheStretch()
        {
            // Two images with the same blobs, one stretched along x (6 by 3) and one along y (3 by
            // 6).
            RawImage alongX = Blobs(256, 6, 3), alongY = Blobs(256, 3, 6);
            Calibrations calibrations = new Calibrations();
            RawImage at0 = calibrations.CreateSectorFilter(256, new Angle(0)), at45 = calibrations.CreateSectorFilter(256, new Angle(Math.PI / 4));
            ICalibrations c = processing.Calibrations;

            // Swapping the two images must only flip the sign of X, to 12 decimals.
            System.Windows.Point forward = c.StigmationCriterion(alongX, alongY, at0, at45);
            System.Windows.Point backward = c.StigmationCriterion(alongY, alongX, at0, at45);
            // With filters at 0 and 45°, a stretch along an axis shows in X, which must be over
            // ten times the size of Y.
            Assert.True(forward.X > 10 * Math.Abs(forward.Y));
            Assert.Equal(-forward.X, backward.X, 12);
            // Identical images give exactly (0, 0), and leaving out the 45° filter leaves Y at 0.
            Assert.Equal(new System.Windows.Point(0, 0), c.StigmationCriterion(alongX, alongX, at0, at45));
            Assert.Equal(0, c.StigmationCriterion(alongX, alongY, at0, null).Y);

            // The region's spectrum must match the 128 filter's size, or Multiply would run off it.
            RawImage small = calibrations.CreateSectorFilter(128, new Angle(0));
            Rectangle region = new Rectangle(0, 0, 128, 128);
            // Both windows must still see the stretch, with X positive, and they must give
            // different values.
            double hanning = c.StigmationCriterion(alongX, alongY, small, null, Rendario.Imaging.FFT_Window.Hanning, region).X;
            double hamming = c.StigmationCriterion(alongX, alongY, small, null, Rendario.Imaging.FFT_Window.Hamming, region).X;
            Assert.True(hanning > 0 && hamming > 0 && hanning != hamming);
        }

        [Fact]
        public void ShiftMeasurementFindsTheMovedContent()
        {
            // The input's blobs sit 5 pixels right and 3 up (−3 in y) of the template's, and the
            // measured shift must come out as (5, −3) within half a pixel.
            RawImage template = Blobs(128, 12, 12), input = Blobs(128, 12, 12, 5, -3);
            IImageShiftMeasurement measurer = processing.FeatureAlignment.GetImageShiftMeasurer();
            // Every variant below must pass the same check, including a confidence above 0.8.
            Action<System.Windows.Point> near = shift =>
            {
                Assert.InRange(shift.X, 4.5, 5.5);
                Assert.InRange(shift.Y, -3.5, -2.5);
                Assert.True(measurer.Confidence > 0.8);
            };
            near(measurer.MeasureImageAlignment(input, template));
            measurer.MatchHistograms = false;
            near(measurer.MeasureImageAlignment(input, template));
            measurer.GaussianBlur = 1.5;
            near(measurer.MeasureImageAlignment(input, template));
            // The search rectangle and the parameter object must give the same shift as the whole
            // image.
            near(measurer.MeasureImageAlignment(input, template, new Rectangle(20, 30, 80, 64)));
            near(measurer.MeasureImageAlignment(new MeasureImageAlignmentParameters { InputImage = input, TemplateImage = template, SearchRectangle = new Rectangle(20, 30, 80, 64) }));

            // A parameter set without a template is rejected; setting a window radius or window
            // weight is refused as not supported.
            Assert.Throws<ArgumentException>(() => measurer.MeasureImageAlignment(new MeasureImageAlignmentParameters { InputImage = input }));
            Assert.Throws<NotSupportedException>(() => measurer.MeasureImageAlignment(
                new MeasureImageAlignmentParameters { InputImage = input, TemplateImage = template, WindowRadius = 3 }));
            Assert.Throws<NotSupportedException>(() => measurer.MeasureImageAlignment(
                new MeasureImageAlignmentParameters { InputImage = input, TemplateImage = template, WindowWeight = 0.5 }));
        }

        [Fact]
        public void DriftCorrectedAveragingAlignsEachFrame()
        {
            // Three frames of the same blobs, moved by (0, 0), (3, −2) and (−4, 1); once aligned,
            // their average must give back the first frame.
            RawImage first = Blobs(128, 4, 4);
            double[] expected = JobTests.Pixels(first);
            IDriftCorrectedImaging dci = processing.FeatureAlignment.GetDriftCorrectedImaging(first);
            dci.AddImage(Blobs(128, 4, 4, 3, -2));
            dci.AddImage(Blobs(128, 4, 4, -4, 1));
            // The 8-pixel margin is larger than the largest shift of 4, so the comparison stays
            // where every frame covered the content after alignment.
            for (int y = 8; y < 120; y++)
                for (int x = 8; x < 120; x++)
                    Assert.InRange(dci.DCImage[x, y] - expected[y * 128 + x], -1, 1);
        }

        [Fact]
        public void DriftCorrectedIntegrationWeighsAndCountsTheFrames()
        {
            // The third argument of GetDriftCorrectedImaging is a frame count of 3, and the first
            // frame counts toward it.
            RawImage first = Blobs(64, 4, 4);
            double[] expected = JobTests.Pixels(first);
            // The same blobs with no movement and 30 brighter (clamped at 255 where they would
            // exceed it).
            RawImage brighter = JobTests.Image(64, 64, 8, (x, y) => expected[y * 64 + x] + 30);
            IDriftCorrectedImaging dci = processing.FeatureAlignment.GetDriftCorrectedImaging(first, Rectangle.Empty, 3);
            dci.AddImage(brighter);
            // Each added frame moves the result a third of the way toward it: a pixel of 40 whose
            // frame holds 70 becomes 40 + (70 − 40)/3 = 50, so 10 above the first.
            for (int y = 1; y < 63; y++)
                for (int x = 1; x < 63; x++)
                    Assert.InRange(dci.DCImage[x, y] - expected[y * 64 + x], 9, 11);
            dci.AddImage(brighter);
            // The first frame plus two added ones make the 3 frames, so a third call to AddImage
            // is one too many; with a count of 2 only one frame may be added.
            Assert.Throws<ArgumentException>(() => dci.AddImage(brighter));

            IDriftCorrectedImaging two = processing.FeatureAlignment.GetDriftCorrectedImaging(Blobs(64, 4, 4), Rectangle.Empty, 2);
            two.AddImage(brighter);
            Assert.Throws<ArgumentException>(() => two.AddImage(brighter));
        }
    }
}
