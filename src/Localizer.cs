/*
 * Picks one of three translations from the Language string under the current user's settings key,
 * read again on every call. "pt" gives Portuguese and "ru" Russian; anything else, including a
 * missing value, gives English.
 */
using Microsoft.Win32;

internal static class Localizer {
	public static string Localize(string en, string pt, string ru) {
		using (var key = Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter")) {
			string value = key == null ? null : key.GetValue("Language") as string;
			return value == "pt" ? pt : value == "ru" ? ru : en;
		}
	}
}
