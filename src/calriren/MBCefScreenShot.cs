/*
 * Defines the web-page screenshot activity. Execute ensures native setup through MBCefLoad and
 * picks the output format and target path. It packs these into a CaptureState and runs its
 * OnCaptureRequested on the main form's thread, which captures and then saves or copies to the
 * clipboard. Convert32bppTo24bpp serves that capture step, while Validate and ShowConfig only
 * trigger native initialization before deferring to the base class.
 */
using litsdk;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace calriren
{
	[ActivityInfo(Name ="网页截图",IsFront =false, IsWinForm =true,RefFile = "node.dll,Plugins",Index=20)]
	public sealed class MBCefScreenShot : litcore.iecef.ScreenShot
	{
		public override ActivityGroup Group { get { return (ActivityGroup)22; } }
		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		public override void Execute(ActivityContext context)
		{
			CaptureState context2 = new CaptureState();
			context2.Owner = this;
			context2.Context = context;
			MBCefLoad.InitializeOnMainForm();
			context2.Browser = MBCefLoad.Browser;
			context2.Bitmap = null;
			// Jpeg is the default and stays when ImageFormat matches none of the three strings
			// below.
			context2.OutputFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
			string format = ImageFormat;
			if (format == StringTable.StringResources.yX1iMCDQ7i(3440))
			{
				context2.OutputFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
			}
			else if (format == StringTable.StringResources.yX1iMCDQ7i(3450))
			{
				context2.OutputFormat = System.Drawing.Imaging.ImageFormat.Bmp;
			}
			else if (format == StringTable.StringResources.yX1iMCDQ7i(3460))
			{
				context2.OutputFormat = System.Drawing.Imaging.ImageFormat.Png;
			}
			context2.FilePath = "";
			if (UseTempPath)
			{
				// Path.GetTempFileName creates an empty file and returns its path, which is
				// written back into the variable named by SaveFilePathVarName.
				context2.FilePath = Path.GetTempFileName();
				context2.Context.SetVarStr(SaveFilePathVarName, context2.FilePath);
			}
			else
			{
				context2.FilePath = context2.Context.GetStr(SaveFilePathVarName);
			}
			// Invoke blocks until the handler finishes, and an exception thrown there surfaces
			// from this call.
			API.GetMainForm.Invoke().Invoke(new EventHandler(context2.OnCaptureRequested));
		}
		/// <summary>
		/// Returns null for a null source or any format other than the three 32bpp ones. Otherwise
		/// it draws the source at 0,0 onto a new 24bpp bitmap of the same size and resolution, and
		/// leaves the source undisposed.
		/// </summary>
		public static Bitmap Convert32bppTo24bpp(Bitmap bmpSource)
		{
			Bitmap bitmap = null;
			if (bmpSource == null)
			{
				return bitmap;
			}
			else if (bmpSource.PixelFormat == PixelFormat.Format32bppArgb)
			{
				bitmap = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			}
			else if (bmpSource.PixelFormat == PixelFormat.Format32bppPArgb)
			{
				bitmap = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			}
			else if (bmpSource.PixelFormat == PixelFormat.Format32bppRgb)
			{
				bitmap = new Bitmap(bmpSource.Width, bmpSource.Height, PixelFormat.Format24bppRgb);
			}
			else
			{
				return bitmap;
			}
			bitmap.SetResolution(bmpSource.HorizontalResolution, bmpSource.VerticalResolution);
			Graphics graphics = Graphics.FromImage(bitmap);
			try
			{
				graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
				graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
				graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
				graphics.DrawImage(bmpSource, 0, 0);
			}
			finally
			{
				if (graphics != null) graphics.Dispose();
			}
			return bitmap;
		}
		public Bitmap nastaviVSivine(Bitmap bitmap)
		{
			// A 24bpp bitmap is returned untouched; any other format is locked as 24bpp, so GDI+
			// converts it on lock and writes it back on unlock.
			if (bitmap.PixelFormat == PixelFormat.Format24bppRgb)
			{
				return bitmap;
			}
			int num3;
			System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
			IntPtr p = bitmapData.Scan0;
			// Stride is rounded up to a multiple of 4, so rows end in padding: width 5 gives 15
			// pixel bytes and stride 16, so the pointer skips 1 byte per row.
			int num = bitmapData.Stride - (bitmap.Width * 3);
			int width = bitmap.Width;
			int height = bitmap.Height;
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					byte num4 = Marshal.ReadByte(p, 0);
					byte num5 = Marshal.ReadByte(p, 1);
					byte num6 = Marshal.ReadByte(p, 2);
					// Bytes are stored blue, green, red, and the standard luma weights mix them
					// into one gray value. A pure red pixel gives 0.299 × 255 = 76.245, which
					// Convert.ToByte rounds to 76.
					num3 = Convert.ToByte((0.299 * num6) + (0.587 * num5) + (0.114 * num4));
					Marshal.WriteByte(p, 0, Convert.ToByte(num3));
					Marshal.WriteByte(p, 1, Convert.ToByte(num3));
					Marshal.WriteByte(p, 2, Convert.ToByte(num3));
					p = new IntPtr(p.ToInt64() + 3);
				}
				p = new IntPtr(p.ToInt64() + num);
			}
			bitmap.UnlockBits(bitmapData);
			return bitmap;
		}
		public override void Validate(ActivityContext context)
		{
			// Initialization is skipped when there is no main form accessor, since Initialize
			// invokes on that form.
			if (!(MBCefLoad.LazyInstance.IsValueCreated || API.GetMainForm == null))
			{
				MBCefLoad.LazyInstance.Value.Initialize();
			}
			base.Validate(context);
		}
		public override void ShowConfig()
		{
			if (!MBCefLoad.LazyInstance.IsValueCreated)
			{
				MBCefLoad.LazyInstance.Value.Initialize();
			}
			base.ShowConfig();
		}
		public MBCefScreenShot()
		{
		}
	}
}
