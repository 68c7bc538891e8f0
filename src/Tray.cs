/*
 * Puts an icon in the notification area and turns key presses and menu clicks into screenshots. A
 * low-level keyboard hook runs on its own background thread with its own message loop, and it
 * posts work to the UI thread through a hidden control's BeginInvoke. Start takes one full
 * virtual-screen Shot and crops it in one of three ways: to the foreground window, to the monitor
 * under the cursor, or to a region chosen in a Picker dialog. It then plays the shot cue and opens
 * the preview. The picker field is the state the two threads share, and it tells the hook when to
 * route keys to the open dialog.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

enum Mode { Auto, Region, Window, Screen }

// Runs until Windows ends the session. Print Screen is taken over only
// while the app is running — quit it and the key does what it always did.
internal class Tray : IDisposable {
	const int WH_KEYBOARD_LL = 13;
	const int VK_SNAPSHOT = 0x2C;
	const int VK_S = 0x53;
	const int VK_SHIFT = 0x10;
	const int VK_CONTROL = 0x11;
	const int VK_MENU = 0x12;

	readonly NotifyIcon icon = new NotifyIcon();
	/// <summary>
	/// Keeps the hook delegate referenced for the object's lifetime. Native code holds only a
	/// function pointer, so without this field the garbage collector could free the delegate while
	/// the hook still calls it.
	/// </summary>
	readonly Native.HookProc proc;
	/// <summary>
	/// Zero until the hook thread has installed the hook, and zero if installation failed; Dispose
	/// checks for that.
	/// </summary>
	IntPtr hook;
	/// <summary>
	/// True between a Print Screen down and its up, so auto-repeated key-downs while the key is
	/// held start only one capture.
	/// </summary>
	bool snapshotDown;
	/// <summary>
	/// Read on the hook thread and toggled from the menu on the UI thread, hence volatile; it
	/// starts from the stored option.
	/// </summary>
	volatile bool intercept = Options.Intercept;
	/// <summary>
	/// Set for the whole of Start. ShowDialog runs a nested message loop, so a Start posted by the
	/// hook while the picker is open would otherwise run inside the first one.
	/// </summary>
	bool busy;
	Picker picker;                 // open while a shot is being made
	readonly LayoutWatcher layouts;
	readonly Control ui = new Control();  // crosses into the UI thread
	bool shotSound = Options.ShotSound;
	Font bold;                     // the default entry's font, made once for every rebuild

	public Tray() {
		// Forces the handle to exist now, on the main thread. BeginInvoke calls from the hook
		// thread then have a window to post to, and they run on this thread.
		ui.CreateControl();
		layouts = new LayoutWatcher();
		layouts.Enabled = Options.LayoutSounds;
		var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
		icon.Icon = System.IO.File.Exists(path) ? new Icon(path) : SystemIcons.Application;
		icon.Text = "Ranger Capture";
		icon.ContextMenuStrip = new ContextMenuStrip();
		// Rebuilt on every opening, so checkmarks and the language read from the registry are
		// current.
		icon.ContextMenuStrip.Opening += delegate { BuildMenu(); };
		icon.MouseClick += delegate(object s, MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) Start(Mode.Auto); };
		icon.Visible = true;
		BuildMenu();

		proc = OnKey;
		// Low-level hook callbacks arrive on the thread that installed the hook, and only while
		// that thread pumps messages; this thread does both. Being a background thread, it does
		// not keep the process alive.
		new Thread(delegate() {
			hook = Native.SetWindowsHookEx(WH_KEYBOARD_LL, proc,
				Native.GetModuleHandle(null), 0);
			Application.Run();                // the hook lives on this thread
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Clears and refills the whole menu from current state, then updates the icon tooltip to show
	/// which shortcut is active.
	/// </summary>
	void BuildMenu() {
		var m = icon.ContextMenuStrip;
		var old = new ToolStripItem[m.Items.Count];
		m.Items.CopyTo(old, 0);
		m.Items.Clear();
		foreach (var item in old) item.Dispose();   // with the drop-down of "Listen to the sounds"
		var auto = m.Items.Add(Localizer.Localize("Take screenshot", "Capturar tela", "Снимок экрана") + "\tPrtSc",
			null, delegate { Start(Mode.Auto); });
		auto.Font = bold ?? (bold = new Font(m.Font, FontStyle.Bold));
		m.Items.Add(Localizer.Localize("Area", "Área", "Область"), null, delegate { Start(Mode.Region); });
		m.Items.Add(Localizer.Localize("Window", "Janela", "Окно") + "\tAlt+PrtSc", null,
			delegate { Start(Mode.Window); });
		m.Items.Add(Localizer.Localize("Screen", "Tela", "Экран") + "\tShift+PrtSc", null,
			delegate { Start(Mode.Screen); });
		m.Items.Add(new ToolStripSeparator());
		var key = new ToolStripMenuItem(Localizer.Localize("Use the Print Screen key (instead of Windows)",
			"Usar a tecla Print Screen (no lugar do Windows)", "Клавиша Print Screen — для Ranger (вместо Windows)"));
		key.Checked = intercept;
		key.ToolTipText = Localizer.Localize(
			"When off, Print Screen works as usual in Windows; Ctrl+Alt+S still takes a screenshot.",
			"Desligado, o Print Screen funciona como no Windows; Ctrl+Alt+S continua capturando.",
			"Если выключено, Print Screen работает как обычно в Windows, а снимок делается по Ctrl+Alt+S.");
		// Flips the flag the hook reads and stores it, so the next start keeps the choice.
		key.Click += delegate { intercept = !intercept; Options.Intercept = intercept; };
		m.Items.Add(key);
		m.Items.Add(Localizer.Localize("Open screenshots folder", "Abrir pasta de capturas",
			"Открыть папку снимков"), null, delegate {
			// Creates the folder first so explorer has an existing folder to open.
			System.IO.Directory.CreateDirectory(Options.Folder);
			System.Diagnostics.Process.Start("explorer.exe", "\"" + Options.Folder + "\""); });
		m.Items.Add(new ToolStripSeparator());
		var layoutSounds = new ToolStripMenuItem(Localizer.Localize("Sound on keyboard layout change",
			"Som ao mudar o idioma do teclado", "Звук при смене раскладки"));
		layoutSounds.Checked = layouts.Enabled;
		layoutSounds.Click += delegate {
			layouts.Enabled = !layouts.Enabled;
			Options.LayoutSounds = layouts.Enabled; };
		m.Items.Add(layoutSounds);
		var sound = new ToolStripMenuItem(Localizer.Localize("Sound on screenshot", "Som ao capturar",
			"Звук снимка экрана"));
		sound.Checked = shotSound;
		sound.Click += delegate { shotSound = !shotSound; Options.ShotSound = shotSound; };
		m.Items.Add(sound);
		var listen = new ToolStripMenuItem(Localizer.Localize("Listen to the sounds",
			"Ouvir os sons", "Прослушать звуки"));
		listen.DropDownItems.Add(Localizer.Localize("Russian", "Russo", "Русский"), null,
			delegate { Sounds.Play(Cue.Russian); });
		listen.DropDownItems.Add(Localizer.Localize("English", "Inglês", "Английский"), null,
			delegate { Sounds.Play(Cue.English); });
		listen.DropDownItems.Add(Localizer.Localize("Portuguese", "Português", "Португальский"), null,
			delegate { Sounds.Play(Cue.Portuguese); });
		listen.DropDownItems.Add("Print Screen", null, delegate { Sounds.Play(Cue.Shot); });
		m.Items.Add(listen);
		m.Items.Add(new ToolStripSeparator());
		m.Items.Add(Localizer.Localize("Settings…", "Configurações…", "Настройки…"), null,
			delegate { RunConverter("settings"); });
		m.Items.Add(Localizer.Localize("Check for updates", "Verificar atualizações", "Проверить обновления"), null,
			delegate { RunConverter("about"); });
		m.Items.Add(Localizer.Localize("About", "Sobre", "О программе"), null,
			delegate { RunConverter("about"); });
		m.Items.Add(Localizer.Localize("Program website", "Site do programa", "Сайт программы"), null,
			delegate { Open(new System.Diagnostics.ProcessStartInfo(
				"https://tools.converter-app.example/app/converter/")); });
		m.Items.Add(new ToolStripSeparator());
		m.Items.Add(Localizer.Localize("Quit Ranger Capture", "Sair do Ranger Capture", "Выйти из Ranger Capture"), null,
			delegate { Application.Exit(); });
		icon.Text = "Ranger Capture — " + (intercept ? "PrtSc" : "Ctrl+Alt+S");
	}

	/// <summary>
	/// Starts a process and, when one is returned, lets it take the foreground. A failure to start
	/// is shown as a five-second warning balloon instead of being thrown.
	/// </summary>
	void Open(System.Diagnostics.ProcessStartInfo start) {
		try {
			var process = System.Diagnostics.Process.Start(start);
			// So the browser or the converter itself can come forward.
			if (process != null) Native.AllowSetForegroundWindow(process.Id);
		} catch (Exception ex) {
			icon.ShowBalloonTip(5000, "Ranger Capture", ex.Message, ToolTipIcon.Warning);
		}
	}

	/// <summary>
	/// Launches the bundled runtime from the app folder, passing app.pyw and the mode word as
	/// arguments. Shell execution is off, so the runtime path is run directly.
	/// </summary>
	void RunConverter(string mode) {
		var folder = AppDomain.CurrentDomain.BaseDirectory;
		var start = new System.Diagnostics.ProcessStartInfo(
			System.IO.Path.Combine(folder, "runtime\\pythonw.exe"),
			"-I -B \"" + System.IO.Path.Combine(folder, "app.pyw") + "\" " + mode);
		start.UseShellExecute = false;
		Open(start);
	}

	/// <summary>
	/// The high bit of GetAsyncKeyState is set while the key is down at the moment of the call.
	/// </summary>
	static bool Down(int key) { return (Native.GetAsyncKeyState(key) & 0x8000) != 0; }

	/// <summary>
	/// Runs on the hook thread for every key event system-wide. Returning 1 swallows the event, and
	/// every other path passes it to the next hook. The checks go in order: picker keys, then Print
	/// Screen, then Ctrl+Alt+S.
	/// </summary>
	IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam) {
		// Negative codes must be passed on untouched.
		if (code >= 0) {
			var key = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(
				lParam, typeof(Native.KBDLLHOOKSTRUCT));
			int msg = wParam.ToInt32();
			// 0x100 and 0x101 are key down and up; 0x104 and 0x105 are the same messages while Alt
			// is held, so Alt+PrtSc still counts as a press.
			bool down = msg == 0x100 || msg == 0x104, up = msg == 0x101 || msg == 0x105;
			// Copied once so the null check and the posted delegate use the same picker, even if
			// Start clears the field in between.
			var open = picker;
			if (open != null && (key.vkCode == 0x1B || key.vkCode == 0x0D     // Esc, Enter
				|| key.vkCode >= 0x31 && key.vkCode <= 0x34                   // 1-4
				|| key.vkCode >= 0x61 && key.vkCode <= 0x64)) {               // numpad 1-4
				// Both down and up are swallowed, but only the down is forwarded, so each press
				// gives one command.
				if (down) ui.BeginInvoke((Action)delegate { open.Command((Keys)key.vkCode); });
				return (IntPtr)1;     // the shot belongs to the panel, not to the desktop
			}
			if (key.vkCode == VK_SNAPSHOT && intercept) {
				if (down && !snapshotDown) {
					// Alt is tested first, so Alt+Shift+PrtSc captures the window.
					var mode = Down(VK_MENU) ? Mode.Window : Down(VK_SHIFT) ? Mode.Screen : Mode.Auto;
					ui.BeginInvoke((Action)delegate { Start(mode); });
				}
				if (down) snapshotDown = true;
				if (up) snapshotDown = false;
				return (IntPtr)1;     // never let Windows answer it
			}
			// Works whether or not interception is on. Only the key-down of S is swallowed; the up
			// passes on.
			if (key.vkCode == VK_S && down && Down(VK_CONTROL) && Down(VK_MENU) && !Down(VK_SHIFT)) {
				ui.BeginInvoke((Action)delegate { Start(Mode.Auto); });
				return (IntPtr)1;
			}
		}
		return Native.CallNextHookEx(hook, code, wParam, lParam);
	}

	/// <summary>
	/// Runs on the UI thread. Window and Screen modes crop a full shot straight away, while Auto
	/// and Region open a Picker over the frozen shot.
	/// </summary>
	void Start(Mode mode) {
		if (busy) return;           // one key held for a while repeats
		busy = true;
		try {
			Bitmap bitmap;
			if (mode == Mode.Window) {
				using (var shot = Shot.Take())
					bitmap = shot.Crop(Native.Bounds(Native.GetForegroundWindow()));
			} else if (mode == Mode.Screen) {
				using (var shot = Shot.Take())
					bitmap = shot.Crop(Screen.FromPoint(Cursor.Position).Bounds);
			} else {
				using (var shot = Shot.Take())
				using (var picker = new Picker(shot, mode)) {
					// Published so the hook sends Esc, Enter and 1–4 to the dialog; the finally
					// clears it even if the dialog throws.
					this.picker = picker;
					try { picker.ShowDialog(); } finally { this.picker = null; }
					// A selection 1 pixel or less in either direction, for example 1×300, counts
					// as cancelled and yields null.
					bitmap = picker.Selection.Width <= 1 || picker.Selection.Height <= 1
						? null : shot.Crop(picker.Selection);
				}
			}
			if (bitmap != null) {
				if (shotSound) Sounds.Play(Cue.Shot);
				Preview.Open(bitmap);
			}
		} catch (Exception ex) {
			// Any capture failure becomes a warning balloon, and busy is still reset so later
			// shortcuts work.
			icon.ShowBalloonTip(5000, "Ranger Capture", ex.Message, ToolTipIcon.Warning);
		} finally {
			busy = false;
		}
	}

	public void Dispose() {
		// Unhooks only if the hook thread managed to install the hook.
		if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
		layouts.Dispose();
		icon.Visible = false;
		icon.Dispose();
	}
}
