/*
 * Checks the output steps against the shared browser: screenshots saved to a given file, to a temp
 * file or to the clipboard, an element's image, PDF export, the bitmap helpers, frame JSON
 * parsing, and how the browser tab draws, resizes and shows alerts. Anything touching WinForms
 * objects or the clipboard goes through OnUi, which runs it on the main form's thread.
 */
using BrowserControls;
using example;
using litcore.ictype;
using MiniBlinkPinvoke;
using PdfActivities;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace calriren.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// Invoke runs f on the thread that owns the main form and returns its boxed result, which
        /// is cast back to T. Controls and the clipboard must be used from that thread.
        /// </summary>
        private static T OnUi<T>(Func<T> f)
        {
            return (T)Shared.Host.MainForm.Invoke(f);
        }

        /// <summary>
        /// Writes a page with an img element plus a 3×2 PNG beside it. An element shot can then be
        /// told apart from a render of the page by its size alone.
        /// </summary>
        private static string PageWithImage()
        {
            string url = Shared.Page("<title>Shot</title><p>Some text</p><img id='i' src='pic.png'>");
            using (Bitmap pic = new Bitmap(3, 2))
            {
                pic.SetPixel(0, 0, Color.Red);
                pic.Save(new Uri(new Uri(url), "pic.png").LocalPath, ImageFormat.Png);
            }
            return url;
        }

        [Fact]
        public void ScreenShotSavesThePageToTheVariablesFileOrATempFileWrittenBack()
        {
            Flow flow = Shared.Open(PageWithImage());
            flow.Strs["path"] = Path.GetTempFileName();
            Shared.Run(flow, new MBCefScreenShot { SaveFilePathVarName = "path" });
            BrowserCallbacks browser = MBCefLoad.Browser;
            using (Image shot = Image.FromFile(flow.Strs["path"]))
            {
                // A full-page shot is expected to match the content size the engine reports, not
                // the visible control's size.
                Assert.Equal(BlinkBrowserPInvoke.wkeGetContentWidth(browser.WebViewHandle), shot.Width);
                Assert.Equal(BlinkBrowserPInvoke.wkeGetContentHeight(browser.WebViewHandle), shot.Height);
            }
            // With the variable emptied and UseTempPath set, the step writes a temp file and
            // stores that file's path back into "path".
            flow.Strs["path"] = "";
            Shared.Run(flow, new MBCefScreenShot { SaveFilePathVarName = "path", UseTempPath = true });
            Assert.True(new FileInfo(flow.Strs["path"]).Length > 0);
        }

        [Fact]
        public void ScreenShotSavesAnImgElementsOwnBytesOrFailsWithoutAnXPath()
        {
            Flow flow = Shared.Open(PageWithImage());
            flow.Strs["path"] = Path.GetTempFileName();
            // The 指定元素 type with an XPath saves the element's own image bytes. So the file is 3×2
            // like pic.png, not the size the image takes on screen.
            Shared.Run(flow, new MBCefScreenShot { SaveFilePathVarName = "path", ScreenShotType = ScreenShotType.指定元素, XPathStr = "//img[@id='i']" });
            using (Image shot = Image.FromFile(flow.Strs["path"]))
            {
                Assert.Equal(new Size(3, 2), shot.Size);
            }
            // The same type without XPathStr has no element to find and is expected to throw.
            Assert.ThrowsAny<Exception>(() => Shared.Run(flow, new MBCefScreenShot { SaveFilePathVarName = "path", ScreenShotType = ScreenShotType.指定元素 }));
        }

        [Fact]
        public void ScreenShotPutsThePageOnTheClipboard()
        {
            Flow flow = Shared.Open(PageWithImage());
            flow.Strs["path"] = "";
            // The clipboard is first filled with text so that an image left over from an earlier
            // test cannot satisfy the later check.
            Assert.False(OnUi(() => { Clipboard.SetText("text"); return Clipboard.ContainsImage(); }));
            Shared.Run(flow, new MBCefScreenShot { SaveFilePathVarName = "path", SaveToClipboard = true });
            // Mono's clipboard tells that it holds an image but gives none back.
            Assert.True(OnUi(() => Clipboard.ContainsImage()));
            // A clipboard-only shot leaves the path variable as it was, empty.
            Assert.Equal("", flow.Strs["path"]);
        }

        [Fact]
        public void PdfWritesTheOnePagePdfToThePathWithVariablesReplaced()
        {
            Flow flow = Shared.Open(Shared.Page("<title>Report</title><p>Printed text</p>"));
            flow.Strs["dir"] = Path.GetTempPath();
            Shared.Run(flow, new CefPdfExporter { PdfPath = "{dir}/report.pdf" });
            string pdf = Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "report.pdf")));
            Assert.StartsWith("%PDF-", pdf);
            // Splitting on the marker and subtracting one counts its occurrences. The trailing
            // "\n" keeps "/Type /Pages" from matching, so exactly one page object is required.
            Assert.Equal(1, pdf.Split(new[] { "/Type /Page\n" }, StringSplitOptions.None).Length - 1);
            Assert.EndsWith("%%EOF\n", pdf);
        }

        [Fact]
        public void BitmapHelpersCopyTo24BitAndTurnGrey()
        {
            using (Bitmap colour = new Bitmap(4, 3, PixelFormat.Format32bppArgb))
            {
                colour.SetResolution(96, 96);
                colour.SetPixel(1, 1, Color.FromArgb(200, 100, 50));
                // The copy must be 24-bit with the colour kept. A bitmap that is already 24-bit
                // gives null, as the next check shows.
                Bitmap copy = MBCefScreenShot.Convert32bppTo24bpp(colour);
                Assert.Equal(PixelFormat.Format24bppRgb, copy.PixelFormat);
                Assert.Equal(Color.FromArgb(200, 100, 50).ToArgb(), copy.GetPixel(1, 1).ToArgb());
                Assert.Null(MBCefScreenShot.Convert32bppTo24bpp(copy));

                Bitmap grey = new MBCefScreenShot().nastaviVSivine(colour);
                // A colour pixel is expected to come out with equal R, G and B. The 124 for
                // (200,100,50) is not the plain mean of about 116.7.
                Assert.Equal(Color.FromArgb(124, 124, 124).ToArgb(), grey.GetPixel(1, 1).ToArgb());
            }
        }

        [Fact]
        public void GetFramesParsesAJsonArrayAndGivesAnEmptyListForOtherText()
        {
            Frame frame = Frame.GetFrames("[{\"id\":\"1\",\"name\":\"main\",\"src\":\"a.html\"}]").Single();
            Assert.Equal(new[] { "1", "main", "a.html" }, new[] { frame.id, frame.name, frame.src });
            // Text that is not JSON gives an empty list rather than an exception.
            Assert.Empty(Frame.GetFrames("not json"));
        }

        [Fact]
        public void TheTabShowsThePageResizesWithTheWindowAndShowsAlerts()
        {
            // Draws the browser control into a bitmap on the UI thread. It then counts the columns
            // x from 0 to 199 that have any pixel with red below 128 in rows 0 to 59, which gives
            // a rough measure of painted text. This assumes the control is at least 200×60.
            Func<int> darkPixels = () => OnUi(() =>
            {
                BrowserCallbacks browser = MBCefLoad.Browser;
                using (Bitmap seen = new Bitmap(browser.Width, browser.Height))
                {
                    browser.DrawToBitmap(seen, new Rectangle(Point.Empty, seen.Size));
                    return Enumerable.Range(0, 200).Count(x => Enumerable.Range(0, 60).Any(y => seen.GetPixel(x, y).R < 128));
                }
            });
            Shared.Open(Shared.Page("<title></title>"));
            // A page with nothing to show must give no dark columns, while the text page must give
            // more than 10.
            Assert.Equal(0, darkPixels());
            Shared.Open(Shared.Page("<title>Shown title</title><p>Shown text</p>"));
            Assert.True(darkPixels() > 10);

            // Resizing the main form is expected to resize the browser control, and the engine's
            // content size must follow it exactly.
            Size size = OnUi(() => { Shared.Host.MainForm.Size = new Size(900, 650); return MBCefLoad.Browser.Size; });
            Assert.Equal(size.Width, BlinkBrowserPInvoke.wkeGetContentWidth(MBCefLoad.Browser.WebViewHandle));
            Assert.Equal(size.Height, BlinkBrowserPInvoke.wkeGetContentHeight(MBCefLoad.Browser.WebViewHandle));

            Shared.Js("alert('page says hi')");
            Form box = null;
            for (int i = 0; i < 50 && box == null; i++)
            {
                Thread.Sleep(100);
                // Polls up to 50 times at 100 ms for the alert's form, found by the suffix on its
                // title. Its full title must be the browser's start URL followed by that suffix.
                box = OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.EndsWith("#3432")));
            }
            Assert.Equal(MBCefLoad.Browser.GetStartUrl() + "#3432", box.Text);
            // The alert is closed on the UI thread so it does not stay open into later tests.
            OnUi(() => { box.Close(); return 0; });
        }
    }
}
