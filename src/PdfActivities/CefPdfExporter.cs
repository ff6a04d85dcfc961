/*
 * Renders the page in the shared browser view to a PDF and writes it to a path from the activity
 * settings. Execute sets up the browser on the main form, sizes the print settings to the page
 * content, requests PDF data from the native layer, reads the buffer it returns and writes those
 * bytes out. Validate and ShowConfig create the lazy browser instance beforehand if it does not
 * exist yet.
 */
using litcore.iecef;
using litsdk;
using MiniBlinkPinvoke;
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace PdfActivities
{
    [ActivityInfo(Index = 88, Name = "生成PDF", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins")]
    class CefPdfExporter : ToPdf
    {
        public override ActivityGroup Group
        {
            get { return ActivityGroup.Page; }
        }

        // 生成pdf的实现
        [HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            calriren.MBCefLoad.InitializeOnMainForm();
            BrowserCallbacks g = calriren.MBCefLoad.Browser;

            try
            {
                // Background and header/footer printing are on and multi-page output is off, so
                // the result is one page as large as the content measured below.
                wkePrintSettings setting = new wkePrintSettings();
                setting.isPrintBackgroud = true;
                setting.isPrintPageHeadAndFooter = true;
                setting.isPrintToMultiPage = false;
                setting.structSize = Marshal.SizeOf(setting);

                IntPtr ptr = BlinkBrowserPInvoke.wkeWebFrameGetMainFrame(g.WebViewHandle);
                int w = BlinkBrowserPInvoke.wkeGetContentWidth(g.WebViewHandle);
                int h = BlinkBrowserPInvoke.wkeGetContentHeight(g.WebViewHandle);
                // The size is the content size at this moment, so a 1200 by 5000 content area
                // gives a single 1200 by 5000 page at 300 dpi.
                setting.height = h;
                setting.width = w;
                setting.dpi = 300;
                wkePdfDatas datas = (wkePdfDatas)BlinkBrowserPInvoke.vU8OPq94u(
                    BlinkBrowserPInvoke.wkeUtilPrintToPdf(g.WebViewHandle, ptr, BlinkBrowserPInvoke.U8jvP2cvH(setting)),
                    typeof(wkePdfDatas));

                {
                    int len = datas.sizes.ToInt32();
                    datas.sizes.ToString();
                    byte[] bytes = new byte[len];
                    Marshal.Copy(datas.datas, bytes, 0, len);
                }

                BlinkBrowserPInvoke.uy8AJjJm8(datas.sizes);


                // datas.datas points to a wkeMemBuf, and its length field sets how many bytes are
                // copied from its data pointer.
                wkeMemBuf real_data = (wkeMemBuf)Marshal.PtrToStructure(datas.datas, typeof(wkeMemBuf));

                byte[] data = new byte[real_data.length];
                Marshal.Copy(real_data.data, data, 0, data.Length);

                // Variables in the path are replaced first, and an existing file at that path is
                // overwritten.
                string pdfPath = context.ReplaceVar(PdfPath);
                System.IO.File.WriteAllBytes(pdfPath, data);

                API.WriteLog("匹配网页生成成PDF文件，路径为：" + pdfPath);
            }
            catch
            {
                // The bare throw rethrows with the original stack trace once the failure is
                // logged.
                API.WriteLog("匹配网页生成PDF过程出错");
                throw;
            }

        }


        public override void Validate(ActivityContext context)
        {
            // The browser is created here only when a main form exists, while ShowConfig creates
            // it without that check.
            if (!calriren.MBCefLoad.LazyInstance.IsValueCreated)
            {
                if (API.GetMainForm != null)
                {
                    calriren.MBCefLoad.LazyInstance.Value.Initialize();
                }
            }
            base.Validate(context);
        }

        public override void ShowConfig()
        {
            if (!calriren.MBCefLoad.LazyInstance.IsValueCreated)
            {
                calriren.MBCefLoad.LazyInstance.Value.Initialize();
            }

            base.ShowConfig();
        }
    }
}
