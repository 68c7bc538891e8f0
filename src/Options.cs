/*
 * Exposes the capture settings as properties backed by the current user's registry, with no
 * caching. Flags are DWORD values that default to on when missing, and setters create the key if
 * needed.
 */
using System;
using System.IO;
using Microsoft.Win32;

// Stored in the converter app's registry key and read on every access.
internal static class Options {
	const string Key = @"Software\RangerConverter";

	public static bool Intercept {
		get { return Get("CaptureIntercept", 1) != 0; }
		set { Set("CaptureIntercept", value ? 1 : 0); }
	}
	public static string Folder {
		get {
			using (var key = Registry.CurrentUser.OpenSubKey(Key)) {
				var value = key == null ? null : key.GetValue("CaptureFolder") as string;
				// An empty string counts as unset and falls back to a folder under the user's
				// Pictures.
				if (!string.IsNullOrEmpty(value)) return value;
			}
			return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
				"Ranger 3D Capture");
		}
	}
	public static bool LayoutSounds {
		get { return Get("LayoutSounds", 1) != 0; }
		set { Set("LayoutSounds", value ? 1 : 0); }
	}
	public static bool ShotSound {
		get { return Get("ShotSound", 1) != 0; }
		set { Set("ShotSound", value ? 1 : 0); }
	}

	static int Get(string name, int fallback) {
		using (var key = Registry.CurrentUser.OpenSubKey(Key)) {
			var value = key == null ? null : key.GetValue(name);
			// Anything other than a DWORD, such as a string "0", reads as the fallback.
			return value is int ? (int)value : fallback;
		}
	}
	static void Set(string name, int value) {
		using (var key = Registry.CurrentUser.CreateSubKey(Key))
			key.SetValue(name, value);
	}
}
