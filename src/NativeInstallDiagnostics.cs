using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
internal static class NativeInstallDiagnostics {
	// file-users FILE...: appends the processes that hold the files to the journal that the
	// online installer hands the full installer.
	public static bool Run(string[] args, InstallerConfiguration configuration) {
		if (args.Length == 0 || args[0] != "file-users") return false;
		string journal = Environment.GetEnvironmentVariable("MELRENOR_INSTALLER_JOURNAL");
		File.AppendAllText(journal, "file_users=" + new JavaScriptSerializer().Serialize(InstallerFileUsers.Query(args.Skip(1).ToArray())) + "\r\n");
		return true;
	}
}
}
