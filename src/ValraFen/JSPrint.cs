/*
 * Prints a label described as JSON on a system printer using System.Drawing printing.
 * JSPrint.Print parses its argument's ToString text into a PrintContent and passes it to
 * PrintBase. The PrintBase constructor prepares a PrintDocument, picks the printer by name when
 * one is given and wires the PrintPage handler. PrintBase.Print then sends one page: the handler
 * reads the page width, applies the rotation chosen by Flip, and walks Items in order, drawing
 * each as text, a line, an image, a QR code or a barcode in its own rectangle. PrintDialect
 * supplies size ratios that are multiplied by the page width.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Threading.Tasks;

namespace ValraFen
{
    /// <summary>
    /// A thin wrapper that parses the request and runs one print job per call.
    /// </summary>
    public class JSPrint
    {        
        /// <summary>
        /// The method is marked async but awaits nothing, so the whole print runs synchronously on
        /// the caller's thread and the returned task is already complete. Its result is always
        /// null: a null argument returns before printing, and PrintBase.Print returns null.
        /// </summary>
        public async Task<object> Print(object cont)
        {
            if (cont == null)
            {
                return null;
            }
            try
            {
                // cont.ToString() must produce the JSON text. Newtonsoft accepts enum fields such
                // as Type and Align either as integers or as their names.
                PrintContent content = JsonConvert.DeserializeObject<PrintContent>(cont.ToString());
                PrintBase base_ = new PrintBase(content);
                return base_.Print();               
            }
            catch (Exception ex)             
            {
                throw ex;
            }
        }

    }

    /// <summary>
    /// 这里是借原来生产的一个尺寸，是自定义设置礼签的大小，应该是一个641*934的图片
    /// </summary>
    public class PrintBase
    {
        /// <summary>
        /// Page width in page units (hundredths of an inch). It is refreshed on every PrintPage
        /// event and used to scale the fonts.
        /// </summary>
        private int printWidth { get; set; }
        private Font DefaultFont { get; set; }
        PrintDocument document { get; set; } = null;

        PrintContent printContent { get; set; } = null;

        /// <summary>
        /// Holds only constant ratios; HeadFontSize is the only one this class reads.
        /// </summary>
        PrintDialect dialect = new PrintDialect();

        /// <summary>
        /// A black brush shared by the DrawString helpers.
        /// </summary>
        Brush dBrush = new SolidBrush(Color.Black);                
        public PrintBase(PrintContent content)
        {           
            document = new PrintDocument();
            // StandardPrintController sends pages to the printer without showing a progress
            // dialog.
            StandardPrintController standctlr = new StandardPrintController();
            document.PrintController = standctlr;
            // An empty PrintName leaves the printer settings on the system default printer.
            if (!string.IsNullOrEmpty(content.PrintName))
            {
                document.PrinterSettings.PrinterName = content.PrintName;
            }

            // The handler reads printContent, which is set on the next line. This order works
            // because nothing is drawn until Print is called.
            document.PrintPage += new PrintPageEventHandler(Doc_PrintPage);
            printContent = content;            
        }

        public string Print()
        {
            // Blocks until the page has been spooled. The handler never sets HasMorePages, so each
            // call prints exactly one page.
            document.Print();
            return null;
        }

        private void Doc_PrintPage(object sender, PrintPageEventArgs e)
        {
            // Bounds is in hundredths of an inch, so an A4 portrait page is about 827 wide and
            // DefaultFont comes out at 0.04*827≈33 points.
            Rectangle rec = e.PageSettings.Bounds;
            printWidth = rec.Width;
            DefaultFont = new Font("微软雅黑", dialect.HeadFontSize * printWidth, FontStyle.Regular);

            Draw(e);
        }

        private void DrawStringText(PrintPageEventArgs e, string Content, int Width, int X, int Y, int wordsize, string fontName, string style)
        {
            // style must be a FontStyle name such as "Bold" or a comma list such as "Bold,
            // Italic"; Enum.Parse throws on anything else.
            Font font = new Font(fontName, wordsize, (FontStyle)Enum.Parse(typeof(FontStyle), style));
            Brush brush = new SolidBrush(Color.Black);

            SizeF ItemContent = e.Graphics.MeasureString(Content, font, Width);

            e.Graphics.DrawString(Content, font, brush, X, Y);
        }

        /// <summary>
        /// 画礼签
        /// </summary>
        /// <param name="e"></param>        
        private void Draw(PrintPageEventArgs e)
        {
            // With no content the handler returns without drawing, so the page goes out blank.
            if (printContent == null)
            {
                return;
            }

            #region //A10半张A4纸，世界坐标调整好
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
            float photoWidth = printContent.Width;
            float photoHeight = printContent.Height;
            //--画板平移至世界坐标零点--------
            e.Graphics.TranslateTransform(0.0F, 0.0F);
            //小票
            switch (printContent.Flip)
            {
                // Flip values other than 1–3, including 0, leave the page unrotated.
                // RotateTransform and TranslateTransform both prepend, so each point is translated
                // first and then rotated. For a layout W wide and H high, the origin lands at (H,
                // 0) and (W, H) lands at (0, W), so the layout fills an area H wide and W high.
                case 1: //--翻转90度--------------
                    e.Graphics.RotateTransform(90.0F); //指定旋转角度
                    e.Graphics.TranslateTransform(0, -photoHeight);
                    break;
                // (0,0) ends at (W,H) and (W,H) ends at (0,0), so the layout is turned upside down
                // inside the same W×H box.
                case 2: //--翻转180度-------------- 
                    e.Graphics.RotateTransform(+180.0F); //指定旋转角度
                    e.Graphics.TranslateTransform(-photoWidth, -photoHeight);
                    break;
                // The origin lands at (0, W) and (W, H) lands at (H, 0), turning the layout the
                // opposite way from case 1 inside an H×W box.
                case 3: //--翻转270度-------------
                    e.Graphics.RotateTransform(+270.0F); //指定旋转角度
                    e.Graphics.TranslateTransform(-photoWidth, 0);
                    break;
            }
            //A10
            #endregion


            //A10不用乘以0.66，页面用的645
            Font titleFont = new Font("微软雅黑", dialect.HeadFontSize * 1.2f * printWidth, FontStyle.Regular);
            // titleFont starts at 0.04*1.2=0.048 times the page width, in points. Once an item
            // names a Font, that font replaces it and also applies to every later item that leaves
            // Font empty. Items are drawn in list order, so later items paint over earlier ones.
            foreach (PrintItem item in printContent.Items)
            {
                if (!string.IsNullOrEmpty(item.Font))
                {                     
                    // item.Size is read in points, which is the Font constructor's default unit.
                    titleFont = new Font(item.Font, item.Size, item.IsBold? FontStyle.Bold : FontStyle.Regular);
                }                    
                switch (item.Type)
                {
                    //文本
                    case EmunContentType.Text:
                        // Text is wrapped and aligned inside the item's own rectangle, given in
                        // layout coordinates after any Flip rotation.
                        DrawString(e.Graphics, new Rectangle(item.X, item.Y, item.Width, item.Height), item.Content, titleFont,item.Align);
                        break;
                    //直线
                    case EmunContentType.Line:
                        DrawLine(e.Graphics, item.X, item.Y, item.Width, item.Height);
                        break;
                    //图片
                    case EmunContentType.Img:
                        // Content must be plain Base64 with no data-URL prefix. An empty string
                        // decodes to an empty array, ByteArrayToImage then returns null, and
                        // DrawImg draws nothing.
                        byte[] bytes = Convert.FromBase64String(item.Content);
                        var img = ImageHelper.ByteArrayToImage(bytes);
                        DrawImg(e.Graphics, img, item.X, item.Y, item.Width, item.Height);
                        break;
                    //二维码
                    case EmunContentType.QrCode:
                        DrawQRCode(e.Graphics, item.Content, item.X, item.Y, item.Width, item.Height);
                        break;
                    case EmunContentType.BarCode:
                        // For barcodes the Font field holds a ZXing format name such as "EAN_13";
                        // when Font is empty, CODE_128 is used.
                        ZXing.BarcodeFormat barcode = ZXing.BarcodeFormat.CODE_128;
                        if (!string.IsNullOrEmpty(item.Font))
                        {
                            Enum.TryParse<ZXing.BarcodeFormat>(item.Font, out barcode);
                        }
                        DrawBarCode(e.Graphics, item.Content,item.X,item.Y, item.Width, item.Height, barcode);
                        break;
                }
            }

        }

        /// <summary>
        /// 二维码
        /// </summary>
        private void DrawQRCode(Graphics g, string data, int x, int y, int width, int height)
        {
            // ZXing renders the code as a bitmap of the requested size, with Margin 0 removing the
            // quiet zone around it. The bitmap is scaled into rect and disposed once drawn.
            ZXing.BarcodeWriter barWriter = new ZXing.BarcodeWriter();
            barWriter.Format = ZXing.BarcodeFormat.QR_CODE;
            barWriter.Options.Margin = 0;
            barWriter.Options.Width = width;
            barWriter.Options.Height = height;
            Bitmap img = barWriter.Write(data);
            Rectangle rect = new Rectangle() { X = x, Y = y, Width = width, Height = height };
            g.DrawImage(img, rect);
            img.Dispose();
        }

        /// <summary>
        /// 条形码
        /// </summary>
        /// <param name="g"></param>
        /// <param name="data"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="barcode"></param>
        private void DrawBarCode(Graphics g, string data, int x, int y, int width, int height, ZXing.BarcodeFormat barcode)
        {
            ZXing.BarcodeWriter barWriter = new ZXing.BarcodeWriter();
            barWriter.Format = barcode;
            barWriter.Options.Margin = 0;
                        
            // PureBarcode leaves out the human-readable text ZXing would otherwise print under the
            // bars, so the bars fill the whole height.
            barWriter.Options.PureBarcode = true;
            barWriter.Options.Width = width;
            barWriter.Options.Height = height;
            Bitmap img = barWriter.Write(data);
            Rectangle rect = new Rectangle() { X = x, Y = y, Width = width, Height = height };
            g.DrawImage(img, rect);
            img.Dispose();
        }


        /// <summary>
        /// 画内容
        /// </summary>
        /// <param name="g"></param>
        /// <param name="pos"></param>
        /// <param name="text"></param>
        /// <param name="font"></param>
        private void DrawString(Graphics g, Rectangle pos, string text, Font font, EmunAlignType emunAlignType)
        {
            StringFormat sf = new StringFormat();

            switch (emunAlignType)
            {
                case EmunAlignType.Centere:
                    sf.Alignment = StringAlignment.Center;
                    break;
                case EmunAlignType.Left:
                    sf.Alignment = StringAlignment.Near;
                    break;
                case EmunAlignType.Right:
                    sf.Alignment = StringAlignment.Far;
                    break;
            }
            // Only the horizontal alignment varies between items; every item's text is centred
            // vertically in pos and wraps at pos.Width.
            sf.LineAlignment = StringAlignment.Center;
            SizeF ItemContent = g.MeasureString(text, font, pos.Width);
            g.DrawString(text, font, this.dBrush, pos, sf);            
        }

        /// <summary>
        /// 画内容
        /// </summary>
        /// <param name="g"></param>
        /// <param name="pos"></param>
        /// <param name="text"></param>
        /// <param name="font"></param>
        private void DrawCenterString(Graphics g, Rectangle pos, string text, Font font)
        {
            StringFormat sf = new StringFormat();
            // The text is centred horizontally but top-aligned, because LineAlignment keeps its
            // default of Near.
            sf.Alignment = StringAlignment.Center;
            SizeF ItemContent = g.MeasureString(text, font, pos.Width);

            g.DrawString(text, font, dBrush, pos, sf);
        }

        /// <summary>
        /// 画内容(靠左)
        /// </summary>
        /// <param name="g"></param>
        /// <param name="pos"></param>
        /// <param name="text"></param>
        /// <param name="font"></param>
        private void DrawLeftString(Graphics g, Rectangle pos, string text, Font font)
        {
            SizeF ItemContent = g.MeasureString(text, font, pos.Width);

            // Without a StringFormat the text starts at the top-left of pos and wraps at its
            // width.
            g.DrawString(text, font, dBrush, pos);
        }


        /// <summary>
        /// 画直线
        /// </summary>
        /// <param name="g"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        private void DrawLine(Graphics g,int x, int y, int width ,int height)
        {
            // height is used as the pen thickness, not as a box height, and zero or negative
            // values become 1. The pen is centred on y, so a thickness of 4 covers y-2 to y+2.
            if(height <= 0)
            {
                height = 1;
            }
            // The line is always horizontal, running from (x, y) to (x + width, y).
            g.DrawLine(new Pen(Color.Black, height), x, y, x + width, y);
        }
        /// <summary>
        /// 画图片
        /// </summary>
        /// <param name="g"></param>
        /// <param name="img"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        private void DrawImg(Graphics g, Image img, int x, int y, int width = 0, int height = 0)
        {
            // A null image, such as one from empty Content, is skipped.
            if (img != null)
            {
                //没获取到宽高，就使用原来图片的尺寸
                if (width <= 0)
                {
                    // A zero or negative width or height falls back to the image's pixel count,
                    // which is then drawn in page units.
                    width = img.Width;
                }
                if (height <= 0)
                {
                    height = img.Height;
                }
                int newWidth = 0, newHeight = 0, srcWidth = img.Width, srcHeight = img.Height;
                int boundWidth = width, boundHeight = height;
                if (srcHeight > boundHeight || srcWidth > boundWidth)
                {
                    // Fits the image inside the box as GetImageProportion does. Example: 600×300
                    // in a 300×300 box gives 600*300=180000 > 300*300=90000, so it is drawn
                    // 300×150. An image already inside the box keeps its size and is not enlarged.
                    if ((srcWidth * boundHeight) > (srcHeight * boundWidth))
                    {
                        newWidth = boundWidth;
                        newHeight = (boundWidth * srcHeight) / srcWidth;
                    }
                    else
                    {
                        newHeight = boundHeight;
                        newWidth = (srcWidth * boundHeight) / srcHeight;
                    }
                }
                else
                {
                    newWidth = srcWidth;
                    newHeight = srcHeight;
                }
                g.DrawImage(img, new Rectangle(x, y, newWidth, newHeight));
                // DrawImg takes ownership and disposes the image after drawing, so callers must
                // not use it again.
                img.Dispose();
            }
        }
    }


    /// <summary>
    /// The deserialized print request. Width and Height are read by PrintBase only for the Flip
    /// transforms, as the layout size that each rotation is offset by.
    /// </summary>
    public class PrintContent
    {
        public string PrintName { get; set; }
        /// <summary>
        /// 旋转角度 0 不转  1 90 2 180 3 270
        /// </summary>
        public int Flip { get; set; }
        
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// 打印容
        /// </summary>
        public List<PrintItem> Items { get; set; }
    }

    /// <summary>
    /// One drawable element, positioned in layout coordinates before the Flip rotation is applied.
    /// Content holds the text, the Base64 image data or the data to encode, depending on Type.
    /// </summary>
    public class PrintItem
    {
        public EmunContentType Type { get; set; } = EmunContentType.Text;
        public int X { get; set; }
        
        /// <summary>
        /// Align is read only for Text items.
        /// </summary>
        public EmunAlignType Align { get; set; } = EmunAlignType.Left;
        public int Y { get; set; }
        public int Width { get; set; }
        /// <summary>
        /// For Line items Height is the pen thickness; for QrCode and BarCode items Width and
        /// Height set both the rendered size and the drawn rectangle.
        /// </summary>
        public int Height { get; set; }
        /// <summary>
        /// Font holds a font family name for text and a ZXing format name for BarCode items.
        /// </summary>
        public string Font { get; set; }
        /// <summary>
        /// Size is a point size and is read only when Font is non-empty.
        /// </summary>
        public int Size { get; set; }
        public bool IsBold { get; set; } = false;
        public string Content { get; set; }
    }

    /// <summary>
    /// JSON numbers map to these integer values, so renumbering them changes how existing requests
    /// are read.
    /// </summary>
    public enum EmunContentType
    {
        [System.ComponentModel.Description("文本")]
        Text = 0,
        [System.ComponentModel.Description("二维码")]
        QrCode = 1,

        [System.ComponentModel.Description("Img")]
        Img = 2,
        [System.ComponentModel.Description("线")]
        Line = 3,

        [System.ComponentModel.Description("条码")]
        BarCode = 4
    }

    public enum EmunAlignType
    {

        /// <summary>
        /// JSON that gives Align by name must use these spellings, including Centere.
        /// </summary>
        [System.ComponentModel.Description("左")]
        Left = 0,
        [System.ComponentModel.Description("右")]
        Right = 1,
        [System.ComponentModel.Description("居中")]
        Centere = 2
    }

    /// <summary>
    /// 打关联的A4礼签尺寸
    /// </summary>
    public class PrintDialect
    {
        /// <summary>
        /// Every member returns a constant fraction; PrintBase multiplies HeadFontSize by the page
        /// width to get a font size in points.
        /// </summary>
        public float HeadOffsetY { get { return 0.1f; } }
        /// <summary>
        /// 标题字号
        /// </summary>
        public float HeadFontSize { get { return 0.04f; } }
        /// <summary>
        /// 内容字号
        /// </summary>
        public float FontSize { get { return 0.5f; } }
        /// <summary>
        /// 品目宽度
        /// </summary>
        public float ItemNamePercent { get { return 0.40f; } }
        /// <summary>
        /// 单价宽度
        /// </summary>
        public float ItemPricePercent { get { return 0.21f; } }
        /// <summary>
        /// 数量宽度
        /// </summary>
        public float ItemAmountPercent { get { return 0.15f; } }
        /// <summary>
        /// 金额宽度
        /// </summary>
        public float ItemTotlePercent { get { return 0.21f; } }
        /// <summary>
        /// 支付名称宽度
        /// </summary>
        public float PayNamePercent { get { return 0.4f; } }
        /// <summary>
        /// 支付金额宽度
        /// </summary>
        public float PayMoneyPercent { get { return 0.3f; } }
        /// <summary>
        /// 张
        /// </summary>
        public float PayMemoPercent { get { return 0.3f; } }
        /// <summary>
        /// 尾部内边距
        /// </summary>
        public float FootRemain { get { return 0.5f; } }
        public PrintDialect()
        {
        }        
    }
}
