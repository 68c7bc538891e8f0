/*
 * Declares the Win32 entry points the app calls, along with the structs whose field order must
 * match the native layout. It adds small helpers built on these calls. ForceForeground, Bounds,
 * Cloaked and ClassName wrap calls whose failure cases or buffers need handling.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

internal static class Native {
	/// <summary>
	/// Mirrors the data a low-level keyboard hook receives. The fields must keep this order and
	/// width for PtrToStructure to read them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct KBDLLHOOKSTRUCT {
		public uint vkCode, scanCode, flags, time;
		public IntPtr extra;
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct RECT { public int Left, Top, Right, Bottom; }

	/// <summary>
	/// Signature of a hook callback. A delegate passed as one must stay referenced for as long as
	/// the hook is installed.
	/// </summary>
	public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
	public delegate bool EnumProc(IntPtr hwnd, IntPtr data);

	[DllImport("user32.dll", SetLastError = true)]
	public static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
	[DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
	[DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
	[DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
	[DllImport("kernel32.dll")] public static extern IntPtr GetModuleHandle(string name);

	[DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc proc, IntPtr data);
	[DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr parent, EnumProc proc, IntPtr data);
	[DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
	[DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
	[DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
	[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
	[DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
	[DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
	[DllImport("user32.dll")] public static extern bool AttachThreadInput(uint a, uint b, bool attach);
	[DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
	[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	public static extern int GetClassName(IntPtr hwnd, StringBuilder name, int size);
	[DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT value, int size);
	[DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out int value, int size);
	[DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
	[DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
	[DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
	[DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr value);
	[DllImport("user32.dll")] public static extern bool SetProcessDPIAware();

	/// <summary>
	/// Attaches this thread's input to the foreground window's thread so SetForegroundWindow may
	/// switch focus, then detaches again. When the foreground window already belongs to this
	/// thread, no attach is done.
	/// </summary>
	public static void ForceForeground(IntPtr hwnd) {
		uint pid;
		uint other = GetWindowThreadProcessId(GetForegroundWindow(), out pid);
		uint self = GetCurrentThreadId();
		if (other != self) AttachThreadInput(self, other, true);
		SetForegroundWindow(hwnd);
		if (other != self) AttachThreadInput(self, other, false);
	}

	public static Rectangle Bounds(IntPtr hwnd) {
		// A nonzero result from DWM falls back to GetWindowRect, whose rectangle includes that
		// border.
		RECT rect;
		// The extended frame bounds leave out the invisible resize border.
		if (DwmGetWindowAttribute(hwnd, 9, out rect, Marshal.SizeOf(typeof(RECT))) != 0)
			GetWindowRect(hwnd, out rect);
		return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
	}

	// A window kept on another virtual desktop is cloaked.
	public static bool Cloaked(IntPtr hwnd) {
		int value;
		// True only when the query succeeds and reports a nonzero value; a failed query counts as
		// not cloaked.
		return DwmGetWindowAttribute(hwnd, 14, out value, 4) == 0 && value != 0;
	}

	/// <summary>
	/// Reads into a 64-character buffer, so longer class names come back cut short.
	/// </summary>
	public static string ClassName(IntPtr hwnd) {
		var name = new StringBuilder(64);
		GetClassName(hwnd, name, name.Capacity);
		return name.ToString();
	}
}
