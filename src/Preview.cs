/*
 * Shows a finished shot in its own window, not modal, so the tray keeps working. One button saves
 * it as a PNG into the screenshots folder under a name from the date and time, another copies it
 * to the clipboard. Closing the window disposes the picture.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

internal static class Preview {
	/// <summary>
	/// Shows the window and returns at once; from then on the window owns the bitmap.
	/// </summary>
	public static void Open(Bitmap bitmap) {
		var area = Screen.PrimaryScreen.WorkingArea;
		var form = new Form { Text = "Ranger Capture", StartPosition = FormStartPosition.CenterScreen,
			ClientSize = new Size(Math.Max(320, Math.Min(bitmap.Width, area.Width * 3 / 4)),
				Math.Min(bitmap.Height, area.Height * 3 / 4) + 40) };
		var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
		var save = new Button { Text = Localizer.Localize("Save", "Salvar", "Сохранить"), AutoSize = true };
		save.Click += delegate {
			Directory.CreateDirectory(Options.Folder);
			// Milliseconds included, so two shots in the same second keep both files.
			var path = Path.Combine(Options.Folder, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss-fff") + ".png");
			bitmap.Save(path, ImageFormat.Png);
			form.Text = "Ranger Capture — " + path; };
		var copy = new Button { Text = Localizer.Localize("Copy", "Copiar", "Копировать"), AutoSize = true };
		copy.Click += delegate { Clipboard.SetImage(bitmap); };
		bar.Controls.Add(save);
		bar.Controls.Add(copy);
		form.Controls.Add(new PictureBox { Image = bitmap, Dock = DockStyle.Fill,
			SizeMode = PictureBoxSizeMode.Zoom });
		form.Controls.Add(bar);
		form.FormClosed += delegate { bitmap.Dispose(); };
		form.Show();
	}
}
