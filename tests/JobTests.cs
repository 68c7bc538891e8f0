/*
 * One test per job of ../shared/JOBS.md, run in order against one Tray on its own UI thread, as
 * Program.Main starts it, with keys and the mouse from xdotool on the Xvfb display; then the rules
 * the jobs rest on. The stand-ins log to $CAPTURE_LOG and sound to $CAPTURE_SOUND.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

/// <summary>
/// Runs the job tests by name, so that Quit comes last.
/// </summary>
public class ByName : ITestCaseOrderer {
	public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase {
		return cases.OrderBy(c => c.TestMethod.Method.Name);
	}
}

[TestCaseOrderer("ByName", "Tests")]
public class JobTests {
	static readonly string folder = Path.Combine(Path.GetTempPath(), "capture-tests");
	static readonly Thread thread;
	static Tray tray;

	static JobTests() {
		using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RangerConverter")) {
			key.SetValue("CaptureFolder", folder);
			foreach (var name in new[] { "CaptureIntercept", "LayoutSounds", "ShotSound" }) key.SetValue(name, 1);
			key.DeleteValue("Language", false);
		}
		Process.Start("setxkbmap", "us").WaitForExit();     // a failed run may have left ru
		var ready = new ManualResetEvent(false);
		Tray made = null;
		thread = new Thread(delegate() {
			using (made = new Tray()) { ready.Set(); Application.Run(); }
		});
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		ready.WaitOne(10000);
		tray = made;
		Until(() => Field<IntPtr>("hook") != IntPtr.Zero);
	}

	static T Field<T>(string name) {
		return (T)typeof(Tray).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
	}
	static T OnUi<T>(Func<T> f) { return (T)Field<Control>("ui").Invoke(f); }
	static ToolStripItem Item(int index) { return OnUi(() => Field<NotifyIcon>("icon").ContextMenuStrip.Items[index]); }
	static void Click(ToolStripItem item) { Field<Control>("ui").BeginInvoke((Action)delegate { item.PerformClick(); }); }
	/// <summary>
	/// Opens and closes the tray menu, which rebuilds it and the tooltip, and returns the tooltip.
	/// </summary>
	static string Reopened() {
		return OnUi(() => { var strip = Field<NotifyIcon>("icon").ContextMenuStrip; strip.Show(0, 0); strip.Close();
			return Field<NotifyIcon>("icon").Text; });
	}
	/// <summary>
	/// The picker is shown and, once a window manager has framed it, on the screen.
	/// </summary>
	static bool PickerOpen() {
		var picker = Field<Picker>("picker");
		return picker != null && OnUi(() => picker.Visible && Native.IsWindowVisible(picker.Handle));
	}

	static bool Until(Func<bool> done, int ms = 5000) {
		for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < ms; Thread.Sleep(50))
			if (done()) return true;
		return done();
	}

	/// <summary>
	/// Runs xdotool. A chain pauses after a press, before a release and between a move and a key:
	/// the window manager holds a press back a moment and Mono hands on a motion late, so without
	/// the pauses the picker may get them out of order.
	/// </summary>
	static void X(string args) {
		var start = new ProcessStartInfo("xdotool", args) { UseShellExecute = false };
		using (var process = Process.Start(start)) process.WaitForExit();
		Thread.Sleep(200);
	}

	/// <summary>
	/// Waits for the one Preview the step opens, closes it and returns the size of its picture.
	/// </summary>
	static Size Shown(Action step) {
		step();
		Form form = null;
		Assert.True(Until(() => (form = OnUi(() => Application.OpenForms.Cast<Form>()
			.FirstOrDefault(f => !(f is Picker) && f.Text.StartsWith("Ranger Capture")))) != null));
		return OnUi(() => { var size = form.Controls.OfType<PictureBox>().Single().Image.Size; form.Close(); return size; });
	}

	/// <summary>
	/// Bytes the sound card's stand-in got from a step.
	/// </summary>
	static long Sound(Action step) {
		var file = Environment.GetEnvironmentVariable("CAPTURE_SOUND");
		Func<long> bytes = () => File.Exists(file) ? new FileInfo(file).Length : 0;
		long before = bytes();
		step();
		Until(() => bytes() > before, 2000);
		return bytes() - before;
	}

	static string Logged(Action step) {
		var log = Environment.GetEnvironmentVariable("CAPTURE_LOG");
		var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
		step();
		Until(() => File.Exists(log) && File.ReadAllLines(log).Length > before);
		return string.Join("\n", File.ReadAllLines(log).Skip(before));
	}

	[Fact]
	public void J01_StartHooksTheKeysAndShowsTheIcon() {
		Assert.Equal("Ranger Capture — PrtSc", Field<NotifyIcon>("icon").Text);
		Assert.True(Field<NotifyIcon>("icon").Visible);
	}

	[Fact]
	public void J02_PrintScreenOpensThePickerAndItsChoiceThePreview() {
		Assert.Equal(new Size(1280, 800), Shown(() => { X("key Print"); Assert.True(Until(PickerOpen)); X("key 4"); }));
		Assert.Equal(new Size(1280, 800), Shown(() => { X("key ctrl+alt+s"); Assert.True(Until(PickerOpen)); X("key KP_3"); }));
	}

	[Fact]
	public void J03_AreaTakesTheDraggedRectangle() {
		Assert.Equal(new Size(200, 150), Shown(() => {
			Click(Item(1));
			Assert.True(Until(PickerOpen));
			X("mousemove 100 100 mousedown 1 sleep 0.1 mousemove 200 180 mousemove 300 250 sleep 0.1 mouseup 1");
		}));
	}

	[Fact]
	public void J04_AltPrintScreenTakesTheForegroundWindow() {
		var form = OnUi(() => {
			var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
				Bounds = new Rectangle(50, 60, 300, 200) };
			f.Show();
			return f;
		});
		// On the UI thread, as the program makes its own calls: Xlib, under the stand-in, takes one
		// thread at a time.
		Until(() => OnUi(() => Native.SetForegroundWindow(form.Handle) && Native.GetForegroundWindow() != IntPtr.Zero));
		Assert.Equal(new Size(300, 200), Shown(() => X("key alt+Print")));
		// In Auto mode Enter takes the highlighted window.
		Assert.Equal(new Size(300, 200), Shown(() => { X("key Print"); Assert.True(Until(PickerOpen)); X("mousemove 200 150 sleep 0.1 key Return"); }));
		OnUi(() => { form.Close(); return 0; });
	}

	[Fact]
	public void J05_ShiftPrintScreenTakesTheScreen() {
		Assert.Equal(new Size(1280, 800), Shown(() => { X("mousemove 640 400"); X("key shift+Print"); }));
	}

	[Fact]
	public void J06_PickerKeysCancelTakeAndChoose() {
		X("key Print");
		Assert.True(Until(PickerOpen));
		X("key Escape");
		Assert.True(Until(() => !PickerOpen()));
		// Enter takes the mark, but one a pixel wide counts as cancelled.
		X("key Print");
		Assert.True(Until(PickerOpen));
		X("key 1 mousemove 600 300 mousedown 1 sleep 0.1 mousemove 601 400 sleep 0.1 mouseup 1 key Return");
		Assert.True(Until(() => !PickerOpen()));
		Thread.Sleep(300);
		Assert.DoesNotContain(OnUi(() => Application.OpenForms.Cast<Form>().ToList()), f => f.Text.StartsWith("Ranger Capture"));
		Assert.Equal(new Size(100, 40), Shown(() => {
			X("key Print");
			Assert.True(Until(PickerOpen));
			X("key KP_1 mousemove 400 300 mousedown 1 sleep 0.1 mousemove 450 320 mousemove 500 340 sleep 0.1 mouseup 1");
		}));
	}

	[Fact]
	public void J07_PreviewSavesTheShownPixels() {
		if (Directory.Exists(folder)) Directory.Delete(folder, true);
		X("key shift+Print");
		Form form = null;
		Assert.True(Until(() => (form = OnUi(() => Application.OpenForms.Cast<Form>()
			.FirstOrDefault(f => f.Text == "Ranger Capture"))) != null));
		var shown = OnUi(() => (Bitmap)form.Controls.OfType<PictureBox>().Single().Image.Clone());
		OnUi(() => { form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First().PerformClick(); return 0; });
		var file = Directory.GetFiles(folder, "*.png").Single();
		Assert.Equal("Ranger Capture — " + file, OnUi(() => form.Text));
		using (var saved = new Bitmap(file))
			for (int y = 0; y < shown.Height; y += 37)
				for (int x = 0; x < shown.Width; x += 41)
					Assert.Equal(shown.GetPixel(x, y).ToArgb(), saved.GetPixel(x, y).ToArgb());
		OnUi(() => { form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Last().PerformClick(); return 0; });
		Assert.True(OnUi(() => Clipboard.ContainsImage()));
		OnUi(() => { form.Close(); return 0; });
	}

	[Fact]
	public void J08_PrintScreenOffPassesItOnButCtrlAltSStillWorks() {
		Click(Item(5));
		Assert.True(Until(() => !Options.Intercept));
		Assert.Equal("Ranger Capture — Ctrl+Alt+S", Reopened());
		X("key Print");
		Assert.False(Until(PickerOpen, 1000));
		X("key ctrl+alt+s");
		Assert.True(Until(PickerOpen));
		X("key Escape");
		Until(() => !PickerOpen());
		Click(Item(5));
		Assert.True(Until(() => Options.Intercept));
	}

	[Fact]
	public void J09_OpenFolderMakesItAndStartsExplorer() {
		if (Directory.Exists(folder)) Directory.Delete(folder, true);
		Assert.Contains("explorer.exe [", Logged(() => Click(Item(6))));
		Assert.Contains("] " + folder, File.ReadAllText(Environment.GetEnvironmentVariable("CAPTURE_LOG")));
		Assert.True(Directory.Exists(folder));
	}

	[Fact]
	public void J10_LayoutSwitchPlaysItsCueOnlyWhileOn() {
		X("mousemove 640 400");
		Assert.True(Sound(() => Process.Start("setxkbmap", "ru").WaitForExit()) > 0);
		Click(Item(8));
		Assert.True(Until(() => !Options.LayoutSounds));
		Assert.Equal(0, Sound(() => Process.Start("setxkbmap", "us").WaitForExit()));
		Click(Item(8));
		Assert.True(Until(() => Options.LayoutSounds));
	}

	[Fact]
	public void J11_ShotSoundPlaysAfterACaptureWhileOn() {
		Assert.True(Sound(() => Shown(() => X("key shift+Print"))) > 0);
		Click(Item(9));
		Assert.True(Until(() => !Options.ShotSound));
		Assert.Equal(0, Sound(() => Shown(() => X("key shift+Print"))));
		Click(Item(9));
		Assert.True(Until(() => Options.ShotSound));
	}

	[Fact]
	public void J12_ListenPlaysTheCue() {
		Assert.True(Sound(() => Click(OnUi(() => ((ToolStripMenuItem)Field<NotifyIcon>("icon").ContextMenuStrip.Items[10]).DropDownItems[1]))) > 0);
	}

	[Fact]
	public void J13_ConverterEntriesStartTheRuntime() {
		var app = AppDomain.CurrentDomain.BaseDirectory;
		var run = "pythonw.exe [" + app.TrimEnd('/') + "] -I -B " + Path.Combine(app, "app.pyw") + " ";
		Assert.Equal(run + "settings", Logged(() => Click(Item(12))));
		Assert.Equal(run + "about", Logged(() => Click(Item(13))));
		Assert.Equal(run + "about", Logged(() => Click(Item(14))));
	}

	[Fact]
	public void J14_WebsiteStartsTheBrowserOrWarns() {
		var line = Logged(() => Click(Item(15)));
		if (line != "") {
			Assert.Equal("xdg-open [" + Environment.CurrentDirectory + "] https://tools.converter-app.example/app/converter/", line);
			return;
		}
		// Mono 6.8's shell execution never falls back to xdg-open (see README), so here the entry warns.
		Assert.True(Until(() => OnUi(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "BalloonWindow"))));
	}

	[Fact]
	public void J15_LanguageSetsTheMenu() {
		Func<string, string> first = language => {
			using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RangerConverter")) key.SetValue("Language", language);
			Reopened();
			return Item(17).Text;
		};
		Assert.Equal("Sair do Ranger Capture", first("pt"));
		Assert.Equal("Выйти из Ranger Capture", first("ru"));
		Assert.Equal("Quit Ranger Capture", first("de"));
	}

	[Fact]
	public void J16_QuitEndsTheLoopAndRemovesTheIcon() {
		var icon = Field<NotifyIcon>("icon");
		Click(Item(17));
		Assert.True(thread.Join(5000));
		Assert.False(icon.Visible);
		X("key Print");
		Assert.False(Until(PickerOpen, 500));
	}
}

public class RuleTests {
	[Fact]
	public void CropClipsAndOffsetsFromANegativeCorner() {
		using (var shot = new Shot { Image = new Bitmap(300, 100), Area = new Rectangle(-200, 0, 300, 100) }) {
			shot.Image.SetPixel(150, 20, Color.Red);
			using (var crop = shot.Crop(new Rectangle(-60, 10, 500, 20))) {
				Assert.Equal(new Size(160, 20), crop.Size);
				Assert.Equal(Color.Red.ToArgb(), crop.GetPixel(10, 10).ToArgb());
			}
			Assert.Null(shot.Crop(new Rectangle(100, 0, 50, 50)));
		}
	}

	[Fact]
	public void OptionsReadDefaultsAndFallBacks() {
		using (var key = Registry.CurrentUser.CreateSubKey(@"Software\RangerConverter")) {
			var folder = key.GetValue("CaptureFolder");
			key.SetValue("ShotSound", "0");
			key.DeleteValue("LayoutSounds", false);
			key.SetValue("CaptureFolder", "");
			try {
				Assert.True(Options.ShotSound);
				Assert.True(Options.LayoutSounds);
				Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Ranger 3D Capture"), Options.Folder);
			} finally {
				key.SetValue("ShotSound", 1);
				key.SetValue("LayoutSounds", 1);
				key.SetValue("CaptureFolder", folder ?? "");
			}
		}
	}
}
