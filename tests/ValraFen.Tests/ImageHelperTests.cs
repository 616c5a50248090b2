/*
 * Checks ImageHelper's resizing, compression, centring and byte conversions against solid-colour
 * bitmaps built in memory. Each test draws its source with Filled, turns it into encoded bytes
 * with Encoded when the helper reads a stream, then asserts on sizes, formats, pixel colours or
 * leading bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace ValraFen.Tests
{
    public class ImageHelperTests
    {
        /// <summary>
        /// Returns a new bitmap painted entirely in one colour; the caller owns it and must dispose
        /// it.
        /// </summary>
        static Bitmap Filled(int width, int height, Color color)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
            }
            return bitmap;
        }

        /// <summary>
        /// Position is reset to 0 so the helper under test reads from the first byte rather than
        /// the end of the stream.
        /// </summary>
        static MemoryStream Encoded(Image image, ImageFormat format)
        {
            var ms = new MemoryStream();
            image.Save(ms, format);
            ms.Position = 0;
            return ms;
        }

        [Fact]
        public void ScalesImages()
        {
            using (var wide = Filled(400, 200, Color.Red))
            using (var small = Filled(50, 40, Color.Red))
            {
                // 400x200 into 100x100 scales by 0.25 to 100x50, while the 50x40 image below
                // already fits and is not enlarged.
                Assert.Equal(new Size(100, 50), ImageHelper.GetImageProportion(wide, new Size(100, 100)).Size);
                Assert.Equal(new Size(50, 40), ImageHelper.GetImageProportion(small, new Size(100, 100)).Size);
                // The thumbnail takes exactly the requested size, even though 30x70 ignores the
                // 2:1 source ratio.
                Assert.Equal(new Size(30, 70), ImageHelper.GetImageThumb(wide, new Size(30, 70)).Size);
                // Percentage 25 gives 400*25/100 = 100 by 200*25/100 = 50.
                Assert.Equal(new Size(100, 50), ImageHelper.CompressImage(wide, 25).Size);
            }
        }

        [Fact]
        public void CompressImageRefusesBadProportionsAndEmptyResults()
        {
            using (var small = Filled(50, 40, Color.Red))
            {
                // Assert.Throws matches only the exact Exception type: 0 and 101 fall outside the
                // accepted percentages, and 1 shrinks 50x40 to 0x0.
                Assert.Throws<Exception>(() => ImageHelper.CompressImage(small, 0));
                Assert.Throws<Exception>(() => ImageHelper.CompressImage(small, 101));
                Assert.Throws<Exception>(() => ImageHelper.CompressImage(small, 1));
            }
        }

        [Fact]
        public void CompressFitsLargeUploadsCentredOnWhiteSmoke()
        {
            using (var source = Filled(960, 360, Color.Red))
            {
                var result = (Bitmap)ImageHelper.Compress(Encoded(source, ImageFormat.Jpeg), 90);
                // 960x360 fitted into 480x360 scales by 0.5 to 480x180, centred in rows 90 to 269,
                // so row 10 is background and row 180 is red.
                Assert.Equal(new Size(480, 360), result.Size);
                Assert.Equal(ImageFormat.Jpeg, result.RawFormat);
                Color edge = result.GetPixel(240, 10), middle = result.GetPixel(240, 180);
                // The range tolerates JPEG noise around the near-white background.
                Assert.InRange(edge.R + edge.G + edge.B, 3 * 235, 3 * 255);
                Assert.True(middle.R > 200 && middle.G < 50 && middle.B < 50, middle.ToString());
            }
            using (var source = Filled(100, 80, Color.Red))
            {
                var result = ImageHelper.Compress(Encoded(source, ImageFormat.Png), 90);
                Assert.Equal(new Size(100, 80), result.Size);
                Assert.Equal(ImageFormat.Png, result.RawFormat);
            }
        }

        [Fact]
        public void ConvertsImagesToAndFromBytes()
        {
            using (var png = Image.FromStream(Encoded(Filled(30, 20, Color.Blue), ImageFormat.Png)))
            {
                byte[] jpeg = ImageHelper.ImageToBytes(png);
                // FF D8 opens every JPEG, so ImageToBytes re-encodes the PNG.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpeg[0], jpeg[1] });
                byte[] own = ImageHelper.ImageToBytesNoCompress(png);
                // 0x89 opens the PNG signature, so this path keeps the source format.
                Assert.Equal(0x89, own[0]);
                var back = ImageHelper.ByteArrayToImage(own);
                Assert.Equal(new Size(30, 20), back.Size);
                Assert.Equal(ImageFormat.Png, back.RawFormat);
                // The data-URL prefix before the comma must be accepted.
                var fromBase64 = ImageHelper.Base64ToImage("data:image/png;base64," + Convert.ToBase64String(own));
                Assert.Equal(new Size(30, 20), fromBase64.Size);
            }
            Assert.Null(ImageHelper.ByteArrayToImage(null));
            Assert.Null(ImageHelper.ByteArrayToImage(new byte[0]));
        }
    }
}
