// Stand-in for the full installer MelreNor-Setup.exe that the online installer downloads and runs,
// and, copied as MelreNor.exe, for the MelreNor application itself (a small window).
// As the installer it takes the child command line (/S, /allusers, /carrier=ID, /D=PATH last and
// unquoted), puts MelreNor.exe in the folder (/D=, else the registered one, else the per-user
// default), registers InstallLocation under the uninstall key (HKCU, HKLM with /allusers) and
// exits 0. With MELRENOR_SETUP_UNINSTALLER_EXIT=N set it fails as
// the real one does when the previous version's uninstaller fails: it writes uninstaller_exit=N to
// the journal and exits 2.
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelreNor.Installer.Stubs {
static class FullInstaller {
	const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MelreNor";

	static int Main(string[] args) {
		string self = typeof(FullInstaller).Assembly.Location;
		if (Path.GetFileName(self) == "MelreNor.exe") {
			Application.Run(new Form { Text = "MelreNor", Width = 320, Height = 120, Controls = { new Label { Text = "MelreNor is running." } } });
			return 0;
		}
		string uninstallerExit = Environment.GetEnvironmentVariable("MELRENOR_SETUP_UNINSTALLER_EXIT");
		if (!String.IsNullOrEmpty(uninstallerExit)) {
			File.AppendAllText(Environment.GetEnvironmentVariable("MELRENOR_INSTALLER_JOURNAL"), "uninstaller_exit=" + uninstallerExit + "\r\n");
			return 2;
		}
		// Like NSIS: /D= wins, else the registered location, else the per-user default.
		RegistryKey hive = Array.IndexOf(args, "/allusers") >= 0 ? Registry.LocalMachine : Registry.CurrentUser;
		string directory;
		using (RegistryKey key = hive.OpenSubKey(UninstallKey)) directory = key == null ? null : key.GetValue("InstallLocation") as string;
		if (String.IsNullOrEmpty(directory)) directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelreNor");
		int index = Array.FindIndex(args, arg => arg.StartsWith("/D=", StringComparison.Ordinal));
		if (index >= 0) directory = String.Join(" ", args, index, args.Length - index).Substring("/D=".Length);
		Directory.CreateDirectory(directory);
		File.Copy(self, Path.Combine(directory, "MelreNor.exe"), true);
		using (RegistryKey key = hive.CreateSubKey(UninstallKey)) {
			key.SetValue("InstallLocation", directory);
		}
		return 0;
	}
}
}
