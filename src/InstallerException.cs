using System;

namespace MelreNor.Installer {
internal sealed class InstallerException : Exception {
	// The exit code the installer reports for this failure.
	public readonly int Code;

	public InstallerException(string message, int code, Exception inner = null) : base(message, inner) {
		Code = code;
	}
}
}
