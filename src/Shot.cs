/*
 * Copies the virtual screen into one bitmap with BitBlt from the screen's device context, then
 * crops rectangles from it, translating screen coordinates to bitmap coordinates.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

// The whole virtual screen, taken once before anything appears on top of it.
internal class Shot : IDisposable {
	public Bitmap Image;
	public Rectangle Area;           // the virtual screen, in screen coordinates

	public static Shot Take() {
		// With several monitors, X and Y can be negative, so the copy's source origin is the
		// area's corner, not 0,0.
		var area = SystemInformation.VirtualScreen;
		var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
		using (var graphics = Graphics.FromImage(bitmap)) {
			IntPtr to = graphics.GetHdc();
			IntPtr from = Native.GetDC(IntPtr.Zero);
			Native.BitBlt(to, 0, 0, area.Width, area.Height, from,
				area.X, area.Y, 0x40CC0020);        // SRCCOPY | CAPTUREBLT
			Native.ReleaseDC(IntPtr.Zero, from);
			graphics.ReleaseHdc(to);
		}
		return new Shot { Image = bitmap, Area = area };
	}

	// `rect` is in screen coordinates; clipped to the virtual screen first.
	public Bitmap Crop(Rectangle rect) {
		// For example, with Area at (−1920, 0) sized 3840×1080 and rect at (−100, 100) sized
		// 200×50, the intersection keeps rect, and the offset moves it to (1820, 100) in the
		// bitmap.
		rect.Intersect(Area);
		// Null when the rectangle lies wholly outside the screens.
		if (rect.Width < 1 || rect.Height < 1) return null;
		rect.Offset(-Area.X, -Area.Y);
		return Image.Clone(rect, PixelFormat.Format32bppRgb);
	}

	public void Dispose() { Image.Dispose(); }
}
