/*
 * A borderless, topmost dialog over the frozen shot where the part to keep is chosen: a dragged
 * rectangle, the window under the cursor (highlighted in Auto mode), the screen under the cursor
 * or all screens. The choice is left in Selection, in screen coordinates; empty means cancelled.
 * A small numbered panel offers the same choices as the keys 1-4 that the hook forwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

internal class Picker : Form {
	/// <summary>
	/// The chosen part in screen coordinates; it stays empty unless a choice is made, so any other
	/// way of closing cancels.
	/// </summary>
	public Rectangle Selection { get; private set; }
	readonly Shot shot;
	Mode mode;
	/// <summary>
	/// Bounds of the visible, not minimised, not cloaked top-level windows, topmost first, listed
	/// once before the picker itself shows.
	/// </summary>
	readonly List<Rectangle> windows = new List<Rectangle>();
	Rectangle marked;              // the dragged rectangle or the highlighted window
	Point? from;                   // where a drag began, while the button is held

	public Picker(Shot shot, Mode mode) {
		this.shot = shot;
		this.mode = mode;
		Native.EnumWindows(delegate(IntPtr hwnd, IntPtr data) {
			if (Native.IsWindowVisible(hwnd) && !Native.IsIconic(hwnd) && !Native.Cloaked(hwnd))
				windows.Add(Native.Bounds(hwnd));
			return true; }, IntPtr.Zero);
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		Bounds = shot.Area;
		TopMost = true;
		ShowInTaskbar = false;
		DoubleBuffered = true;
		Cursor = Cursors.Cross;
		var panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
			BackColor = SystemColors.Control };
		var primary = Screen.PrimaryScreen.Bounds;
		panel.Location = new Point(primary.X - shot.Area.X + 10, primary.Y - shot.Area.Y + 10);
		string[] labels = { Localizer.Localize("Area", "Área", "Область"),
			Localizer.Localize("Window", "Janela", "Окно"), Localizer.Localize("Screen", "Tela", "Экран"),
			Localizer.Localize("All screens", "Todas as telas", "Все экраны") };
		for (int i = 0; i < labels.Length; i++) {
			// Labels rather than buttons, so no control takes the keys that the hook forwards.
			var key = Keys.D1 + i;
			var choice = new Label { Text = (i + 1) + " " + labels[i], AutoSize = true,
				BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand,
				// Mono draws no label text through TextRenderer here, but it does through Graphics.
				UseCompatibleTextRendering = true };
			choice.Click += delegate { Command(key); };
			panel.Controls.Add(choice);
		}
		Controls.Add(panel);
		// The key that opened the picker went to another window, so the picker takes the
		// foreground itself.
		Shown += delegate { Native.ForceForeground(Handle); };
		MouseDown += delegate(object s, MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) from = ToScreen(e.Location); };
		MouseMove += delegate(object s, MouseEventArgs e) {
			var at = ToScreen(e.Location);
			if (from != null) Mark(Rectangle.FromLTRB(Math.Min(from.Value.X, at.X),
				Math.Min(from.Value.Y, at.Y), Math.Max(from.Value.X, at.X), Math.Max(from.Value.Y, at.Y)));
			else if (this.mode == Mode.Auto) Mark(WindowAt(at));
		};
		// A drag takes its rectangle; in Auto mode a click without a drag takes the highlighted
		// window.
		MouseUp += delegate(object s, MouseEventArgs e) {
			if (from == null) return;
			from = null;
			if (marked.Width > 1 && marked.Height > 1) Take(marked);
			else if (this.mode == Mode.Auto) Take(WindowAt(ToScreen(e.Location)));
		};
		Paint += delegate(object s, PaintEventArgs e) {
			e.Graphics.DrawImageUnscaled(shot.Image, 0, 0);
			if (marked.IsEmpty) return;
			using (var pen = new Pen(Color.Red, 2))
				e.Graphics.DrawRectangle(pen, marked.X - shot.Area.X, marked.Y - shot.Area.Y,
					marked.Width, marked.Height);
		};
	}

	/// <summary>
	/// Runs what the hook forwards: Esc cancels, Enter takes what is marked, and 1-4 (or numpad
	/// 1-4) pick area, window under the cursor, screen under the cursor and all screens.
	/// </summary>
	public void Command(Keys key) {
		switch (key) {
			case Keys.Escape: Take(Rectangle.Empty); break;
			case Keys.Enter: Take(marked); break;
			case Keys.D1: case Keys.NumPad1: mode = Mode.Region; Mark(Rectangle.Empty); break;
			case Keys.D2: case Keys.NumPad2: Take(WindowAt(Cursor.Position)); break;
			case Keys.D3: case Keys.NumPad3: Take(Screen.FromPoint(Cursor.Position).Bounds); break;
			case Keys.D4: case Keys.NumPad4: Take(shot.Area); break;
		}
	}

	Point ToScreen(Point client) { return new Point(client.X + shot.Area.X, client.Y + shot.Area.Y); }

	/// <summary>
	/// The topmost listed window that holds the point, or an empty rectangle.
	/// </summary>
	Rectangle WindowAt(Point at) {
		foreach (var window in windows) if (window.Contains(at)) return window;
		return Rectangle.Empty;
	}

	void Mark(Rectangle rect) {
		if (rect == marked) return;
		marked = rect;
		Invalidate();
	}

	void Take(Rectangle rect) {
		Selection = rect;
		Close();
	}
}
