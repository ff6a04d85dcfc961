/*
 * Carries one screenshot run: MBCefScreenShot.Execute fills its fields, then runs
 * OnCaptureRequested on the main form's thread. By ScreenShotType, the handler either renders the
 * browser's main frame through the native print-to-bitmap call or runs an XPath-built script that
 * returns the element's image as Base64. The decoded Bitmap is then saved to FilePath in
 * OutputFormat or put on the clipboard, and a log line is written.
 */
using litsdk;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace calriren
{
	internal sealed class CaptureState
	{
		internal calriren.MBCefScreenShot Owner;
		internal BrowserCallbacks Browser;
		internal System.Drawing.Bitmap Bitmap;
		internal string FilePath;
		internal System.Drawing.Imaging.ImageFormat OutputFormat;
		internal ActivityContext Context;
		public CaptureState()
		{
		}
		internal void OnCaptureRequested(object a, EventArgs b)
		{
			if (this.Owner.ScreenShotType == litcore.ictype.ScreenShotType.当前浏览器主框体)
			{
				IntPtr handle = this.Browser.WebViewHandle;
				IntPtr frame = MiniBlinkPinvoke.BlinkBrowserPInvoke.wkeWebFrameGetMainFrame(handle);
				int width = MiniBlinkPinvoke.BlinkBrowserPInvoke.wkeGetContentWidth(handle);
				int height = MiniBlinkPinvoke.BlinkBrowserPInvoke.wkeGetContentHeight(handle);
				MiniBlinkPinvoke.wkeScreenshotSettings settings = new MiniBlinkPinvoke.wkeScreenshotSettings();
				settings.width = width;
				settings.height = height;
				settings.structSize = Marshal.SizeOf<MiniBlinkPinvoke.wkeScreenshotSettings>(settings);
				IntPtr ptr = MiniBlinkPinvoke.BlinkBrowserPInvoke.wkePrintToBitmap(handle, frame, settings);
				// A null result ends the run silently: nothing is saved, logged or thrown.
				if (ptr == IntPtr.Zero)
				{
					return;
				}
				try
				{
					MiniBlinkPinvoke.wkeMemBuf buffer = (MiniBlinkPinvoke.wkeMemBuf)Marshal.PtrToStructure(ptr, typeof(MiniBlinkPinvoke.wkeMemBuf));
					if (buffer.data != IntPtr.Zero)
					{
						if (buffer.length != 0)
						{
							byte[] result;
							result = new byte[buffer.length];
							Marshal.Copy(buffer.data, result, 0, result.Length);
							this.Bitmap = new Bitmap(new MemoryStream(result));
							// The compared string is the one Execute maps to ImageFormat.Bmp, so
							// only a BMP run whose capture came back as Format32bppRgb is redrawn
							// into a 24bpp copy before saving.
							if (this.Owner.ImageFormat == StringTable.StringResources.yX1iMCDQ7i(3450) && this.Bitmap.PixelFormat == PixelFormat.Format32bppRgb)
							{
								this.Bitmap = MBCefScreenShot.Convert32bppTo24bpp(this.Bitmap);
							}
							// The save branch disposes Bitmap after logging its size, while the
							// clipboard branch keeps it in the field.
							if (this.Owner.SaveToClipboard == false)
							{
								this.Bitmap.Save(this.FilePath, this.OutputFormat);
								API.WriteLog.Invoke(string.Format(StringTable.StringResources.yX1iMCDQ7i(4436), this.Bitmap.Height, this.Bitmap.Width, this.FilePath));
								this.Bitmap.Dispose();
							}
							else
							{
								Clipboard.SetImage(this.Bitmap);
								API.WriteLog.Invoke(StringTable.StringResources.yX1iMCDQ7i(4400));
							}
						}
					}
				}
				finally
				{
					// Runs in finally, so the pointer from wkePrintToBitmap is passed to te2aTSsnW
					// even when decoding or saving throws.
					MiniBlinkPinvoke.BlinkBrowserPInvoke.te2aTSsnW(ptr);
				}
			}
			else if (this.Owner.ScreenShotType == litcore.ictype.ScreenShotType.指定元素)
			{
				string xpath = this.Context.ReplaceVar(this.Owner.XPathStr);
				if (xpath == "")
				{
					throw new Exception(StringTable.StringResources.yX1iMCDQ7i(4482));
				}
				// Every occurrence of one resource string is removed from the XPath, and the rest
				// is split at each newline into the list that CefImageByXPathJs turns into script.
				string script = litcore.iecef.XPath.CefImageByXPathJs(xpath.Replace(StringTable.StringResources.yX1iMCDQ7i(544), "").Split('\n').ToList(), true);
				MiniBlinkPinvoke.JsValue value = this.Browser.RunScript(script);
				if (value == null)
				{
					throw new Exception(StringTable.StringResources.yX1iMCDQ7i(4526));
				}
				// The script's string result must be Base64, or Convert.FromBase64String throws
				// FormatException and nothing is saved.
				byte[] data = Convert.FromBase64String(value.ToString());
				this.Context.GetStr(this.Owner.SaveFilePathVarName);
				this.Bitmap = new Bitmap(new MemoryStream(data));
				if (this.Owner.SaveToClipboard == false)
				{
					this.Bitmap.Save(this.FilePath, this.OutputFormat);
					this.Bitmap.Dispose();
					API.WriteLog.Invoke(string.Concat(StringTable.StringResources.yX1iMCDQ7i(4504), this.FilePath));
				}
				else
				{
					Clipboard.SetImage(this.Bitmap);
					API.WriteLog.Invoke(StringTable.StringResources.yX1iMCDQ7i(4400));
				}
			}
		}
	}
}
