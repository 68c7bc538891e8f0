/*
 * Makes the process DPI-aware so screen pixels are copied 1:1, and allows one instance per user
 * name through a named mutex. It then runs the tray's message loop until Application.Exit and
 * disposes the tray afterwards.
 */
using System;
using System.Threading;
using System.Windows.Forms;

public static class CaptureApp {
	[STAThread]
	static void Main(string[] args) {
		// Raw screen pixels at the monitor's own scale, not the 96 dpi
		// bitmap Windows scales for a DPI-unaware app.
		try {
			// −4 is the per-monitor v2 awareness context; if the call refuses it, system-wide
			// awareness is set instead.
			if (!Native.SetProcessDpiAwarenessContext((IntPtr)(-4)))
				Native.SetProcessDPIAware();
		} catch (EntryPointNotFoundException) {
			Native.SetProcessDPIAware();            // older Windows
		}
		// A second start would hook the key twice; it quits and leaves the running one.
		bool isNew;
		// The mutex stays owned for the whole run, so later starts see isNew false.
		using (new Mutex(true, "RangerCapture_" + Environment.UserName, out isNew)) {
			if (!isNew) return;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Application.Run with no form returns only after Application.Exit; disposing the tray
			// then removes the hook and the icon.
			using (new Tray()) Application.Run();
		}
	}
}
