/*
 * Sends JSON label jobs through JSPrint to the CUPS Label queue and inspects the PDF each job
 * leaves in the spool directory. PrintAndWait records the existing PDFs, prints, then polls for a
 * new file. Run starts the CUPS and PDF command-line tools, and every tool must exit with code 0.
 * The rendered page is decoded with ZXing, or its word positions are read back, to check the drawn
 * content.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;
using ZXing;

namespace ValraFen.Tests
{
    // Prints to the Label queue set up by stubs/printer; the tests of this class run one at a time,
    // so each finds its own PDF.
    public class PrintTests
    {
        const string OutDir = "/var/spool/cups-pdf/Label";

        static async Task<string> PrintAndWait(string json)
        {
            var before = Directory.GetFiles(OutDir, "*.pdf");
            // The test expects Print to return null for a job that succeeds.
            Assert.Null(await new JSPrint().Print(json));
            // 300 polls of 100 ms give about 30 seconds before the timeout.
            for (int i = 0; i < 300; i++)
            {
                await Task.Delay(100);
                var pdf = Directory.GetFiles(OutDir, "*.pdf").Except(before).FirstOrDefault();
                // The job must also be gone from lpstat's list, not just have a file present,
                // before the PDF is used.
                if (pdf != null && Run("lpstat", "-o Label").Trim() == "")
                {
                    return pdf;
                }
            }
            throw new TimeoutException("no PDF in " + OutDir);
        }

        static string Run(string file, string args)
        {
            // Redirecting output requires UseShellExecute to be false.
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read before WaitForExit so a full pipe cannot block the child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
            return output;
        }

        [Fact]
        public async Task PrintsQrCodeAndBarcodeThatDecode()
        {
            string json = @"{""PrintName"":""Label"",""Width"":400,""Height"":300,""Items"":[
                {""Type"":1,""X"":20,""Y"":20,""Width"":150,""Height"":150,""Content"":""ValraFen-QR-42""},
                {""Type"":4,""X"":20,""Y"":200,""Width"":250,""Height"":80,""Font"":""EAN_13"",""Size"":10,""Content"":""5901234123457""}]}";
            string pdf = await PrintAndWait(json);
            string png = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(pdf));
            // With -singlefile, pdftoppm appends ".png" to the given base path, which is why the
            // file opened below adds that extension.
            Run("pdftoppm", $"-r 200 -png -singlefile \"{pdf}\" \"{png}\"");

            using (var page = new Bitmap(png + ".png"))
            {
                // Results are keyed by format, so two codes of one format would make ToDictionary
                // throw.
                var found = new BarcodeReader { Options = { TryHarder = true } }.DecodeMultiple(page).ToDictionary(r => r.BarcodeFormat, r => r.Text);
                Assert.Equal("ValraFen-QR-42", found[BarcodeFormat.QR_CODE]);
                Assert.Equal("5901234123457", found[BarcodeFormat.EAN_13]);
            }
            // A null job must also return null without throwing.
            Assert.Null(await new JSPrint().Print(null));
        }

        [Fact]
        public async Task LeftAlignedTextStartsAtTheLeftOfItsBox()
        {
            string json = @"{""PrintName"":""Label"",""Width"":600,""Height"":100,""Items"":[
                {""Type"":0,""Align"":0,""X"":0,""Y"":0,""Width"":600,""Height"":40,""Font"":""DejaVu Sans"",""Size"":12,""Content"":""Leftward""}]}";
            string pdf = await PrintAndWait(json);
            XNamespace ns = "http://www.w3.org/1999/xhtml";
            // With -bbox, pdftotext emits XHTML in which each word element carries its coordinates
            // in points.
            var word = XDocument.Parse(Run("pdftotext", $"-bbox \"{pdf}\" -")).Descendants(ns + "word").Single(w => w.Value == "Leftward");
            // The invariant culture keeps the decimal point parsing the same in any locale; a
            // left-aligned word at X 0 should start within 5 points of the page edge.
            Assert.InRange(double.Parse((string)word.Attribute("xMin"), System.Globalization.CultureInfo.InvariantCulture), 0, 5);
        }
    }
}
