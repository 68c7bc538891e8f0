/*
 * Polls every 100 ms for the keyboard layout of the focused window and plays the matching language
 * cue when it changes. The Windows Forms timer ticks on the thread that created it. Current finds
 * the focused window's thread and returns the low word of its layout handle, and Tick compares
 * that with the last reading.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Switching with Win+Space (or with Windows' own hotkey) does not announce
// itself to the app. Poll for a different keyboard layout of the window
// being typed into and let Sounds say which one it is.
internal class LayoutWatcher : IDisposable {
	readonly Timer timer = new Timer();
	/// <summary>
	/// Last nonzero language id seen; 0 means there is no usable reading yet.
	/// </summary>
	int last;
	/// <summary>
	/// Checked only when a change is found. While off, the last reading still follows each switch,
	/// so turning it back on does not sound an old change.
	/// </summary>
	public bool Enabled = true;

	public LayoutWatcher() {
		last = Current();
		timer.Interval = 100;
		timer.Tick += delegate {
			int now = Current();
			// A zero reading, from a console or from no foreground window, is skipped without
			// touching last. Going back from a console to the same layout therefore makes no
			// sound.
			if (now == 0 || now == last) return;
			bool known = last != 0;
			last = now;
			if (!Enabled || !known) return;            // first reading is not a switch
			// For example, 0x0419 & 0x3FF = 0x19 gives Russian, and 0x0409 and 0x0809 both give
			// 0x09, English. Other languages are silent.
			switch (now & 0x3FF) {                      // primary language
				case 0x19: Sounds.Play(Cue.Russian); break;
				case 0x09: Sounds.Play(Cue.English); break;
				case 0x16: Sounds.Play(Cue.Portuguese); break;
			}
		};
		timer.Start();
	}

	/// <summary>
	/// Returns 0 when there is no foreground window or it is a console window. Otherwise it returns
	/// the language id in the low 16 bits of the layout used by the focused control's thread, or by
	/// the foreground window's thread when no focus is reported.
	/// </summary>
	static int Current() {
		var window = Native.GetForegroundWindow();
		if (window == IntPtr.Zero || Native.ClassName(window) == "ConsoleWindowClass") return 0;
		var gui = new GuiThreadInfo();
		// GetGUIThreadInfo needs the struct size filled in before the call, and thread 0 asks
		// about the foreground thread.
		gui.size = Marshal.SizeOf(typeof(GuiThreadInfo));
		if (GetGUIThreadInfo(0, ref gui) && gui.focus != IntPtr.Zero) window = gui.focus;
		uint pid;
		uint thread = Native.GetWindowThreadProcessId(window, out pid);
		return (int)(GetKeyboardLayout(thread).ToInt64() & 0xFFFF);
	}

	[StructLayout(LayoutKind.Sequential)]
	struct GuiThreadInfo {
		public int size, flags;
		public IntPtr active, focus, capture, menuOwner, moveSize, caret;
		public int left, top, right, bottom;
	}

	[DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GuiThreadInfo info);
	[DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint thread);

	public void Dispose() { timer.Dispose(); }
}
