/*
 * Checks the image-processing jobs on small hand-built images whose expected results can be worked
 * out by hand: histogram stretching and matching, recoding, region copies, running integration,
 * scaling, a resolution measure, the cleaning of difference images and the conversion of mementos
 * to COM form. The Image and Pixels helpers are shared with FourierJobTests. Image writes pixels
 * through the RawImage indexer, which rounds and clamps integer values, and Pixels reads them back
 * row by row. Several tests also check that the input image is left as it was.
 */
using System;
using System.Drawing;
using System.Linq;
using Rendario.Common.Imaging.Interfaces;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Rendario.Imaging;
using Rendario.Imaging.gen;
using Rendario.ImageProcessing.Interface.Raw;
using Rendario.ImageProcessing.Interface.Raw.Enums;
using Rendario.ImageProcessing.RawImageImplementation;
using Xunit;

namespace Rendario.ImageProcessing.Tests
{
    public class JobTests
    {
        private readonly IRawImageProcessing processing = new RawImageImplementation.RawImageImplementation();

        /// <summary>
        /// Fills every pixel from value(x, y) in row order. An 8-bit value such as 12.5 is stored
        /// as 13, and 300 as 255.
        /// </summary>
        internal static RawImage Image(int width, int height, int bits, Func<int, int, double> value,
            RawImage.Encoding encoding = RawImage.Encoding.INTEGER)
        {
            RawImage image = new RawImage(width, height, encoding, bits, RawImage.Access.WRITABLE);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image[x, y] = value(x, y);
            return image;
        }

        internal static double[] Pixels(RawImage image)
        {
            // Row-major order: index i is pixel (i % width, i / width). In a 10-wide image, index
            // 23 is (3, 2).
            return Enumerable.Range(0, image.Size.Width * image.Size.Height)
                .Select(i => image[i % image.Size.Width, i / image.Size.Width]).ToArray();
        }

        [Fact]
        public void StretchHistogramSpansTheFullRangeAndLeavesTheInput()
        {
            // Integer division turns levels 0…255 into 50…150, so the stretch has to widen a
            // 100-level range to 0…255.
            RawImage image8 = Image(16, 16, 8, (x, y) => 50 + (y * 16 + x) * 100 / 255);
            RawImage stretched8 = processing.ContrastBrightness.StretchHistogram(image8, 0.02, 0.98, 0, 255);
            Assert.Equal(0, Pixels(stretched8).Min());
            Assert.Equal(255, Pixels(stretched8).Max());
            // The input must keep its own range, so the stretch writes a new image.
            Assert.Equal(50, Pixels(image8).Min());
            Assert.Equal(150, Pixels(image8).Max());

            // For 16 bits the levels run 10000…35500 in steps of 100 and must map onto 0…65535.
            RawImage image16 = Image(16, 16, 16, (x, y) => 10000 + (y * 16 + x) * 100);
            RawImage stretched16 = processing.ContrastBrightness.StretchHistogram(image16, 0.02, 0.98, 0, 65535);
            Assert.Equal(0, Pixels(stretched16).Min());
            Assert.Equal(65535, Pixels(stretched16).Max());
            Assert.Equal(10000, Pixels(image16).Min());
        }

        [Fact]
        public void StretchHistogramClipsTheTails()
        {
            // Rows of 0, 100, 105, … 135 and 255. The bottom level is the last one whose
            // cumulative fraction stays under 0.21 (104), the top one the last at or under 0.89
            // (134); what lies beyond them is clipped.
            RawImage image = Image(10, 10, 8, (x, y) => y == 0 ? 0 : y == 9 ? 255 : 100 + 5 * (y - 1));
            RawImage stretched = processing.ContrastBrightness.StretchHistogram(image, 0.21, 0.89, 0, 255);
            // The results fit a linear map of 104…134 onto 0…255, a factor of 8.5 for each level:
            // row 2's 105 gives 8.5, stored as 9; row 4's 115 gives 93.5, stored as 94; row 1's
            // 100 falls below 0 and row 8's 135 above 255, and both are clipped.
            Assert.Equal(new double[] { 0, 0, 9, 94, 255, 255 },
                new[] { 0, 1, 2, 4, 8, 9 }.Select(y => stretched[0, y]));
        }

        [Fact]
        public void MatchHistogramTakesOnTheMastersDistribution()
        {
            // Dark spans 0…63 and bright 128…255 (mean about 191.75), so the two histograms do not
            // overlap.
            RawImage dark = Image(16, 16, 8, (x, y) => (y * 16 + x) / 4);
            RawImage bright = Image(16, 16, 8, (x, y) => 128 + (y * 16 + x) / 2);
            IContrastBrightness cb = processing.ContrastBrightness;

            // Matching against the master image and against the master's histogram must give the
            // same pixels.
            RawImage byImage = cb.MatchHistogram(dark, bright);
            RawImage byHistogram = cb.MatchHistogram(dark, cb.Histogram(bright));
            Assert.Equal(Pixels(byImage), Pixels(byHistogram));
            Assert.InRange(Pixels(byImage).Average(), Pixels(bright).Average() - 3, Pixels(bright).Average() + 3);
            // At least 250 of the 256 pixels must land in the master's upper half.
            Assert.InRange(Pixels(byImage).Count(v => v >= 128), 250, 256);
            // MatchHistogram must equal building the map with MapHistogram and then applying it
            // with ApplyHistogramMap.
            Assert.Equal(Pixels(cb.ApplyHistogramMap(dark, cb.MapHistogram(dark, cb.Histogram(bright)))), Pixels(byImage));
        }

        [Fact]
        public void MatchHistogramOfDifferentDepthsLeavesTheImage()
        {
            RawImage image = Image(8, 8, 8, (x, y) => 3 * (x + 8 * y));
            RawImage master16 = Image(8, 8, 16, (x, y) => 1000 * x);
            IContrastBrightness cb = processing.ContrastBrightness;

            // With a 100-bin master the map is the identity 0…99, as long as the master histogram.
            int[] map = cb.MapHistogram(image, new int[100]);
            Assert.Equal(Enumerable.Range(0, 100), map);
            // A 16-bit master against an 8-bit image leaves the pixels as they were.
            Assert.Equal(Pixels(image), Pixels(cb.MatchHistogram(image, master16)));
        }

        [Fact]
        public void HistogramCountsEachGreyLevel()
        {
            // Column 0 holds 7 and the other three columns hold 200, so over 2 rows that makes 2
            // and 6 pixels.
            int[] histogram = processing.ContrastBrightness.Histogram(Image(4, 2, 8, (x, y) => x == 0 ? 7 : 200));
            Assert.Equal(256, histogram.Length);
            Assert.Equal(2, histogram[7]);
            Assert.Equal(6, histogram[200]);
            Assert.Equal(8, histogram.Sum());
        }

        [Fact]
        public void RecodeMapsTheDynamicRangeOntoEightBits()
        {
            // Floats −1, 0, 1, 2, 3 are spread linearly so that the minimum becomes 0 and the
            // maximum 255: (v + 1)·255/4 gives 63.75, 127.5 and 191.25, stored as 64, 128 and 191.
            RawImage image = Image(5, 1, 32, (x, y) => x - 1, RawImage.Encoding.FLOATING);
            RawImage recoded = processing.Conversions.Recode(image, Reformat_Layout.Scale_Dynamic, 8, RawImageEncoding.INTEGER);
            Assert.Equal(RawImage.Encoding.INTEGER, recoded.Descriptor.Encoding);
            Assert.Equal(8, recoded.Descriptor.Bits);
            Assert.Equal(new double[] { 0, 64, 128, 191, 255 }, Pixels(recoded));
        }

        [Fact]
        public void CastAndCopyTakeTheRegionsOwnPixels()
        {
            RawImage image = Image(10, 8, 16, (x, y) => 100 * y + x);
            Rectangle region = new Rectangle(2, 3, 4, 2);
            // Region (2, 3, 4, 2) covers x 2…5 on rows 3 and 4; each pixel holds 100·y + x.
            double[] expected = { 302, 303, 304, 305, 402, 403, 404, 405 };
            RawImage cast = processing.Conversions.Cast(image, region);
            Assert.Equal(16, cast.Descriptor.Bits);
            Assert.Equal(expected, Pixels(cast));
            Assert.Equal(expected, Pixels(processing.Conversions.Copy(image, region)));
            // x 8…11 runs past the 10-pixel width, so Copy rejects the region.
            Assert.Throws<ArgumentException>(() => processing.Conversions.Copy(image, new Rectangle(8, 3, 4, 2)));
        }

        [Fact]
        public void IntegrateBlendsARunningAverageIntoTheFirstImage()
        {
            RawImage a = Image(4, 4, 32, (x, y) => 100, RawImage.Encoding.FLOATING);
            RawImage b = Image(4, 4, 32, (x, y) => 20 * x, RawImage.Encoding.FLOATING);
            // Integrate writes into a and returns a itself: a + (b − a)/4 gives 100 + (0 − 100)/4
            // = 75 at x = 0, then 80, 85 and 90.
            RawImage result = processing.Conversions.Integrate(a, b, 4);
            Assert.Same(a, result);
            Assert.Equal(new double[] { 75, 80, 85, 90 }, Pixels(a).Take(4));
        }

        [Fact]
        public void ScaleHalvesTheSquaresCoordinates()
        {
            // The square covers x 20…39 and y 8…23; halving gives x 10…19 and y 4…11.
            RawImage image = Image(64, 64, 8, (x, y) => x >= 20 && x < 40 && y >= 8 && y < 24 ? 200 : 0);
            RawImage scaled = processing.Geometric.Scale(image, new Size(32, 32));
            Assert.Equal(new Size(32, 32), scaled.Size);
            // (10, 4) and (19, 11) are the halved square's corners; (8, 8) lies left of it and
            // (15, 13) below it.
            Assert.Equal(200, scaled[15, 8]);
            Assert.Equal(200, scaled[10, 4]);
            Assert.Equal(200, scaled[19, 11]);
            Assert.Equal(0, scaled[8, 8]);
            Assert.Equal(0, scaled[15, 13]);
        }

        /// <summary>A bright square whose edges ramp linearly over 20 pixels, on flat ground.</summary>
        private static RawImage RampedSquare()
        {
            // The profile is 0 up to 78, rises by 1 per pixel to 20 at 98, stays there until 157
            // and falls back to 0 at 177.
            Func<int, double> profile = v => Math.Max(0, Math.Min(20, Math.Min(v - 78, 177 - v)));
            // The ground is 40 and the top 40 + 8·20 = 200; the minimum of both profiles makes the
            // corners ramp as well.
            return Image(256, 256, 8, (x, y) => 40 + 8 * Math.Min(profile(x), profile(y)));
        }

        [Fact]
        public void ImageResolutionIsTheRampsMiddleWidth()
        {
            RawImage image = RampedSquare();
            double pixels = processing.ImageMetrics.CalcImageResInPixels(new MicroscopeImageQuantified(image, null));
            // About 6 pixels, within 10%.
            Assert.InRange(pixels, 5.4, 6.6);

            PixelSize size = new PixelSize(new Length(2, SIPrefix.nano), new Length(2, SIPrefix.nano));
            // With pixels of 2 nm the same 6 pixels must come out as about 12 nm, within 10%.
            Length meters = processing.ImageMetrics.CalcImageResInMeters(new MicroscopeImageQuantified(image, size));
            Assert.InRange(meters.GetValue(SIPrefix.nano), 10.8, 13.2);

            // Without a pixel size no length in meters can be derived, and the call throws
            // MissingFieldException.
            Assert.Throws<MissingFieldException>(() =>
                processing.ImageMetrics.CalcImageResInMeters(new MicroscopeImageQuantified(image, null)));
        }

        [Fact]
        public void CleanDifferenceImageClosesHoles()
        {
            // A 20 by 20 block of 200 on a ground of 10, with a single hole of 10 at (20, 20).
            Func<int, int, double> blob = (x, y) => x >= 10 && x < 30 && y >= 10 && y < 30 && !(x == 20 && y == 20) ? 200 : 10;
            // The output is binary: 1 for the block and 0 elsewhere. With argument 1 the hole is
            // closed, so the sum is the full 20·20 = 400.
            RawImage cleaned = processing.MotionDetection.CleanDifferenceImage(Image(40, 40, 8, blob), 1);
            Assert.Equal(0, cleaned[5, 5]);
            Assert.Equal(1, cleaned[10, 10]);
            Assert.Equal(1, cleaned[20, 20]);
            Assert.Equal(400, Pixels(cleaned).Sum());

            // With argument 0 only the threshold is applied, so the hole stays 0 and the sum is
            // 399.
            RawImage thresholded = processing.MotionDetection.CleanDifferenceImage(Image(40, 40, 8, blob), 0);
            Assert.Equal(0, thresholded[20, 20]);
            Assert.Equal(399, Pixels(thresholded).Sum());
        }

        [Fact]
        public void ComMementoHoldsItemsAndSections()
        {
            // Builds a flat item (dwell, 0.25 s) and a section item (detector) that holds a nested
            // item (gain, 1.5 V).
            Memento memento = new Memento();
            MementoItemSection section = new MementoItemSection();
            section.Add("gain", new MementoItem("gain", MementoItemUnit.Volt, 1.5));
            memento.Items.Add("dwell", new MementoItem("dwell", MementoItemUnit.Second, 0.25));
            memento.Items.Add("detector", new MementoItem("detector", MementoItemUnit.None, section));

            IMemento com = processing.MementoConversions.GetComMemento(memento);

            // The converted items are read as pairs of COM unit and value, looked up by name.
            MementoItemCollectionClass items = (MementoItemCollectionClass)com.Items;
            Assert.Equal(Tuple.Create(enMementoItemUnit.Second, (object)0.25), items["dwell"]);
            Assert.Equal(enMementoItemUnit.None, items["detector"].Item1);
            // A section becomes a nested collection as the value, with unit None.
            MementoItemCollectionClass nested = (MementoItemCollectionClass)items["detector"].Item2;
            Assert.Equal(Tuple.Create(enMementoItemUnit.Volt, (object)1.5), nested["gain"]);
        }
    }
}
