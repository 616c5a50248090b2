/*
 * Resizes, re-encodes and decodes GDI+ images for the rest of the program. GetImageProportion
 * works out a size that fits inside a bound without changing the aspect ratio, then hands it to
 * GetImageThumb, which draws the source into a new bitmap of exactly that size. CompressImage
 * scales by a percentage using the drawing settings from GetGraphics. Compress fits a stream's
 * image onto a fixed 480×360 canvas and re-encodes it at a quality level, finding the codec
 * through GetEncoderInfo. The byte and Base64 helpers convert between images and encoded bytes,
 * and each image they decode keeps its MemoryStream open for as long as it lives.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;


namespace ValraFen
{
    /// <summary>
    /// Every member is static, and each call works only on the image, stream or bytes passed in, so
    /// calls share no state.
    /// </summary>
    public class ImageHelper
    {
        /// <summary> 
        /// 按比例缩放图片文件,无畸变 
        /// </summary> 
        /// <param name="image"></param> 
        /// <param name="newSize"></param> 
        /// <returns></returns> 
        public static Image GetImageProportion(Image image, Size newSize)
        {
            // 源图宽度及高度 
            var intSourceWidht = image.Width;
            var intSourceHeight = image.Height;

            // 缩略图宽、高计算 
            int intThumbWidth, intThumbHeight;

            var intNewWidth = newSize.Width;
            var intNewHeight = newSize.Height;

            //宽度比目标大 
            if (intSourceHeight > intNewHeight || intSourceWidht > intNewWidth)
            {
                // Cross-multiplying compares the two aspect ratios without division; if the source
                // is relatively wider than the bound, width is the limiting side. Example: 800×600
                // into 400×400 gives 800*400=320000 > 600*400=240000, so the thumb is 400 wide and
                // 400*600/800=300 high.
                if ((intSourceWidht * intNewHeight) > (intSourceHeight * intNewWidth))
                {
                    intThumbWidth = intNewWidth;
                    intThumbHeight = (intNewWidth * intSourceHeight) / intSourceWidht;
                }
                else
                {
                    intThumbHeight = intNewHeight;
                    // Integer division truncates, so a side can come out a pixel short of the
                    // exact ratio: 333×1000 into 100×100 takes this branch and gives width
                    // 333*100/1000=33.
                    intThumbWidth = (intSourceWidht * intNewHeight) / intSourceHeight;
                }
            }
            else
            {
                // An image already within the bound on both sides keeps its own size, so images
                // are never enlarged here.
                intThumbWidth = image.Width;
                intThumbHeight = image.Height;
            }
            // 实例化图片类 
            return GetImageThumb(image, new Size(intThumbWidth, intThumbHeight));
        }



        /// <summary>
        /// 按规定尺寸生成图片,会不成比例截取
        /// </summary>
        /// <param name="image"></param>
        /// <param name="newSize"></param>
        /// <returns></returns>
        public static Image GetImageThumb(Image image, Size newSize)
        {
            double b = 0;
            double lb = 0;
            double lb1 = 0;
            int x = 0;
            int y = 0;
            // b is the larger of the two source-to-target ratios, and lb and lb1 are the source
            // width and height divided by it, rounded up; 800×600 into 400×400 gives b=2, lb=400,
            // lb1=300.
            if ((image.Width / Convert.ToDouble(newSize.Width)) > (image.Height / Convert.ToDouble(newSize.Height)))
                b = Convert.ToDouble(image.Width) / Convert.ToDouble(newSize.Width);
            else
                b = Convert.ToDouble(image.Height) / Convert.ToDouble(newSize.Height);
            lb1 = Math.Ceiling(image.Height / b);
            lb = Math.Ceiling(image.Width / b);

            Bitmap bmPhoto;
            Size targetSize = new Size(newSize.Width, newSize.Height);
            //原图画到模板图上保证等比
            bmPhoto = new Bitmap(newSize.Width, newSize.Height);

            // targetSize equals newSize, so x and y are both 0 and tSrcRect covers the whole new
            // bitmap. The source is stretched to fill it, and its aspect ratio changes unless the
            // caller passes a matching size, as GetImageProportion does.
            x = (newSize.Width - targetSize.Width) / 2;
            y = newSize.Height - targetSize.Height;

            Graphics gfxPhoto = Graphics.FromImage(bmPhoto);
            gfxPhoto.SmoothingMode = SmoothingMode.AntiAlias;
            // Nearest-neighbour sampling copies source pixels without blending them, so scaled
            // edges stay hard.
            gfxPhoto.InterpolationMode = InterpolationMode.NearestNeighbor;
            gfxPhoto.PixelOffsetMode = PixelOffsetMode.HighSpeed;
            Rectangle tSrcRect = new Rectangle(x, y, targetSize.Width, targetSize.Height);
            // The source rectangle is the whole image in pixels, so all of it is mapped into
            // tSrcRect.
            gfxPhoto.DrawImage(image, tSrcRect, 0, 0,
                image.Width, image.Height, GraphicsUnit.Pixel);
            return bmPhoto;
        }
        #region   按规定尺寸生成图片
        /// <summary>
        /// 图片转字节数组
        /// </summary>
        /// <param name="image">图片</param>
        /// <returns>返回图片字节流</returns>
        public static byte[] ImageToBytes(Image image)
        {
            using (MemoryStream ms = new MemoryStream())
            {

                // The output is always JPEG, whatever the source format, so any transparency is
                // dropped and the encoding is lossy.
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                byte[] imgbyte = new byte[ms.Length];
                //从0位置开始读取为imgbyte字节
                ms.Seek(0, SeekOrigin.Begin);
                // One Read call returns everything here: the array is exactly ms.Length long and
                // the position was reset to 0.
                ms.Read(imgbyte, 0, imgbyte.Length);
                return imgbyte;
            }

        }
        /// <summary>
        /// 直接保存原图片，解决图片有些情况下保存会失真的问题
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        public static byte[] ImageToBytesNoCompress(Image image)
        {
            // The format is read from the source before copying, because the Bitmap copy is an
            // in-memory bitmap whose RawFormat no longer names the original file format.
            ImageFormat tFormat = image.RawFormat;
            using (Bitmap bm = new Bitmap(image))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    //图片格式JPEG
                    if (tFormat.Equals(ImageFormat.Jpeg))
                    {
                        bm.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    //图片格式PNG
                    else if (tFormat.Equals(ImageFormat.Png))
                    {
                        bm.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    //图片格式BMP
                    else if (tFormat.Equals(ImageFormat.Bmp))
                    {
                        bm.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    //图片格式GIF
                    else if (tFormat.Equals(ImageFormat.Gif))
                    {
                        bm.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    }
                    //图片格式ICON
                    else if (tFormat.Equals(ImageFormat.Icon))
                    {
                        bm.Save(ms, System.Drawing.Imaging.ImageFormat.Icon);
                    }
                    else
                    {
                        // Any format not listed above is written as BMP.
                        bm.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                    }



                    byte[] imgbyte = new byte[ms.Length];
                    //从0位置开始读取为imgbyte字节
                    ms.Seek(0, SeekOrigin.Begin);
                    ms.Read(imgbyte, 0, imgbyte.Length);
                    return imgbyte;
                }
            }
        }

        /// <summary>
        /// Searches the installed GDI+ encoders in order for one whose FormatID matches the
        /// format's Guid. Returns null when no encoder handles that format.
        /// </summary>
        private static ImageCodecInfo GetEncoderInfo(ImageFormat tFormat)
        {
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].FormatID == tFormat.Guid)
                    return encoders[j];
            }
            return null;
        }



        /// <summary>
        /// 压缩图片
        /// </summary>
        /// <param name="sourceStream"></param>
        /// <param name="level"></param>
        /// <returns></returns>
        public static Image Compress(Stream sourceStream, long level)
        {
            var I = Image.FromStream(sourceStream);
            //图片格式
            ImageFormat tFormat = I.RawFormat;

            // 范围界定
            const int MaxWidth = 480; const int MaxHeigth = 360;
            int dWidth = 0, dHeigth = 0;
            Size scope = new Size(I.Width, I.Height);
            if (!(scope.Width > MaxWidth || scope.Height > MaxHeigth))
            {
                // An image within 480×360 on both sides is returned as decoded. sourceStream stays
                // open on this path because the image still reads from it.
                return I;
            }
            else
            {
                // 按比例放大还是放小
                if (scope.Width * MaxHeigth > scope.Height * MaxWidth)
                {
                    // This uses the same cross-multiplied aspect test as GetImageProportion,
                    // against 480×360. Example: 960×540 gives 960*360=345600 > 540*480=259200, so
                    // the image is drawn 480×270 and offset down by (360-270)/2=45.
                    dWidth = MaxWidth; dHeigth = MaxWidth * scope.Height / scope.Width;
                }
                else
                {
                    dHeigth = MaxHeigth; dWidth = (scope.Width * MaxHeigth) / scope.Height;
                }
                // 开始生成
                Bitmap B = new Bitmap(MaxWidth, MaxHeigth);
                // The canvas is always the full 480×360. The scaled image is centred on it and the
                // margins stay WhiteSmoke, so the result is letterboxed rather than cropped.
                Graphics G = Graphics.FromImage(B);
                try
                {
                    //设置画布的描绘质量         
                    G.Clear(Color.WhiteSmoke);
                    G.CompositingQuality = CompositingQuality.HighQuality;
                    G.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    G.SmoothingMode = SmoothingMode.HighQuality;

                    G.DrawImage(I, new Rectangle((MaxWidth - dWidth) / 2, (MaxHeigth - dHeigth) / 2, dWidth, dHeigth), 0, 0, I.Width, I.Height, GraphicsUnit.Pixel);
                    // The encoder is picked from the source's own format, and level goes in as the
                    // Quality parameter, which the JPEG encoder reads on a 0–100 scale.
                    ImageCodecInfo encoderParams = GetEncoderInfo(tFormat);
                    System.Drawing.Imaging.Encoder sFormat = System.Drawing.Imaging.Encoder.Quality;
                    System.Drawing.Imaging.EncoderParameters ep = new System.Drawing.Imaging.EncoderParameters(1);
                    System.Drawing.Imaging.EncoderParameter ePara = new System.Drawing.Imaging.EncoderParameter(sFormat, level);
                    ep.Param[0] = ePara;
                    //流须在图片存续期间保持打开，交由图片持有
                    MemoryStream saveStream = new MemoryStream();
                    B.Save(saveStream, encoderParams, ep);
                    // Decoding again makes the returned image carry the re-encoded data rather
                    // than the raw canvas B.
                    Image newImg = Image.FromStream(saveStream);
                    return newImg;
                }
                catch (System.Exception)
                {
                    return I;
                }
                finally
                {
                    // This runs on every path past the size check and releases the Graphics, the
                    // source image and the caller's stream.
                    G.Dispose();
                    I.Dispose();
                    sourceStream.Close();
                }
            }
        }

        #endregion
        /// <summary>
        /// 字节数组转图片
        /// </summary>
        /// <param name="byteArrayIn"></param>
        /// <returns></returns>
        public static Image ByteArrayToImage(byte[] byteArrayIn)
        {
            // Null or empty input returns null instead of throwing; DrawImg in the printing code
            // relies on this to skip empty image items.
            if (byteArrayIn == null || byteArrayIn.Length == 0)
            {
                return null;
            }
            else
            {
                //流须在图片存续期间保持打开，交由图片持有
                Image returnImage = Image.FromStream(new MemoryStream(byteArrayIn, 0, byteArrayIn.Length));
                return returnImage;
            }
        }

        /// <summary>
        /// 字节流转图片
        /// </summary>
        /// <param name="strbase64"></param>
        /// <returns></returns>
        public static Image Base64ToImage(string strbase64)
        {
            // Only the PNG data-URL prefix is removed. Any other prefix stays in the string and
            // Convert.FromBase64String throws FormatException on it, and a null string throws at
            // Replace.
            var arr = Convert.FromBase64String(strbase64.Replace("data:image/png;base64,", ""));
            //流须在图片存续期间保持打开，交由图片持有
            return Image.FromStream(new MemoryStream(arr));
        }


        /// <summary>
        /// 按比例压缩图片
        /// </summary>
        public static Image CompressImage(Image iSource, float proportion)
        {
            // proportion is a percentage: 100 keeps the size and 50 halves each side.
            if (proportion <= 0 || proportion > 100)
                throw new Exception("压缩比例必须大于0，小于等于100");

            // The casts truncate. Example: 1000×500 at 25 gives 250×125, while a 3×3 image at 10
            // gives 0 and is rejected just below.
            int pigHeight = (int)(iSource.Height * (proportion / 100));
            int pigWidth = (int)(iSource.Width * (proportion / 100));

            if (pigHeight == 0 || pigWidth == 0)
                throw new Exception("图片尺寸过小，无法压缩");

            // The using block disposes the Graphics when the method returns; the bitmap itself
            // goes to the caller, who owns it.
            Image img = new Bitmap(pigWidth, pigHeight);
            using (Graphics g = GetGraphics(img))
            {
                g.DrawImage(iSource, new Rectangle(0, 0, pigWidth, pigHeight), new Rectangle(0, 0, iSource.Width, iSource.Height), GraphicsUnit.Pixel);
                return img;
            }


        }

        /// <summary>
        /// Holds the high-quality drawing settings that CompressImage uses; the caller must dispose
        /// the returned Graphics.
        /// </summary>
        private static Graphics GetGraphics(Image img)
        {
            Graphics graphics = Graphics.FromImage(img);
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.Default;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            return graphics;
        }


    }
}
