using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
// The property names are the JSON names of installer.json.
internal sealed class InstallerConfiguration {
	public string environment { get; set; }
	public string version { get; set; }
	public string productName { get; set; }
	public string installerName { get; set; }
	public string packageUrl { get; set; }
	public string sha512 { get; set; }
	public long size { get; set; }
	public string registryKey { get; set; }
	public Dictionary<string, Dictionary<string, string>> strings { get; set; }
	public Dictionary<string, int> languageIds { get; set; }

	public static InstallerConfiguration Load() {
		string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.json");
		return new JavaScriptSerializer().Deserialize<InstallerConfiguration>(File.ReadAllText(file));
	}
}
}
