using System;
using System.Collections.Generic;

namespace MelreNor.Installer {
internal sealed class InstallerArguments {
	public readonly bool Silent;
	public readonly bool AllUsers;
	public string Directory;
	public string CarrierId;

	public InstallerArguments(bool silent, bool allUsers, string directory, string carrierId) {
		Silent = silent;
		AllUsers = allUsers;
		Directory = directory;
		CarrierId = carrierId;
	}

	// /S, /allusers, /dir=PATH and /carrier=ID; anything else is ignored.
	public static InstallerArguments Parse(string[] args) {
		bool silent = false, allUsers = false;
		string directory = null, carrierId = null;
		foreach (string arg in args) {
			if (arg == "/S") silent = true;
			else if (arg == "/allusers") allUsers = true;
			else if (arg.StartsWith("/dir=", StringComparison.Ordinal)) directory = arg.Substring("/dir=".Length);
			else if (arg.StartsWith("/carrier=", StringComparison.Ordinal)) carrierId = arg.Substring("/carrier=".Length);
		}
		return new InstallerArguments(silent, allUsers, directory, carrierId);
	}

	// The full installer's command line. NSIS takes /D= last and unquoted.
	public string ChildArguments() {
		List<string> args = new List<string> { "/S" };
		if (AllUsers) args.Add("/allusers");
		if (CarrierId != null) args.Add("/carrier=" + CarrierId);
		if (Directory != null) args.Add("/D=" + Directory);
		return String.Join(" ", args);
	}
}
}
