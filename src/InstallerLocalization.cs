using System;
using System.Collections.Generic;
using System.Globalization;

namespace MelreNor.Installer {
internal static class InstallerLocalization {
	// The UI culture and its parents, most specific first: de-AT, de.
	public static List<string> PreferredLanguages() {
		List<string> languages = new List<string>();
		for (CultureInfo culture = CultureInfo.CurrentUICulture; culture.Name.Length != 0; culture = culture.Parent) languages.Add(culture.Name);
		return languages;
	}

	// The first preferred language that is available, spelled as available, else English.
	public static string ResolveLanguage(IEnumerable<string> preferred, IEnumerable<string> available) {
		foreach (string language in preferred) {
			foreach (string candidate in available) {
				if (String.Equals(language, candidate, StringComparison.OrdinalIgnoreCase)) return candidate;
			}
		}
		return "en";
	}
}
}
