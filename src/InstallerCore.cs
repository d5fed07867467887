using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelreNor.Installer {
internal sealed class InstallerCore {
	public readonly InstallerConfiguration Configuration;
	public readonly InstallerArguments Arguments;
	public readonly InstallerTelemetry Telemetry;

	public InstallerCore(InstallerConfiguration configuration, InstallerArguments arguments) {
		Configuration = configuration;
		Arguments = arguments;
		// The carrier is resolved before telemetry is built, because the telemetry is created with
		// it.
		arguments.CarrierId = InstallerTelemetry.ResolveCarrier(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, arguments.CarrierId);
		Telemetry = new InstallerTelemetry(arguments.CarrierId, configuration.environment, configuration.version, "online");
		Telemetry.Emit("desktop_installer_opened");
		Phase = "ready";
	}

	public string Phase { get; private set; }
	public int Percent { get; private set; }
	public bool Committing { get; private set; }
	public bool Installed { get; private set; }
	public event Action Changed;

	public void Report(string phase, int percent) {
		// The percentage is clamped to the range 0 to 100 before it is published.
		Phase = phase; Percent = Math.Max(0, Math.Min(100, percent));
		if (Changed != null) Changed();
	}

	public async Task Install(System.Threading.CancellationToken cancellation, Func<Task> waitForFolderChoice = null) {
		Installed = false;
		Report("downloading", 0);
		string working = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "melrenor-install-" + Guid.NewGuid().ToString("N"));
		System.IO.Directory.CreateDirectory(working);
		try {
			string payload = System.IO.Path.Combine(working, "MelreNor-Setup.exe");
			string adjacent = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Configuration.installerName);
			// An adjacent copy is used only if it already matches the size and hash. Otherwise the
			// package is downloaded.
			bool reusable = System.IO.File.Exists(adjacent) && await System.Threading.Tasks.Task.Run(() => Verify(adjacent), cancellation);
			if (reusable) {
				await System.Threading.Tasks.Task.Run(() => System.IO.File.Copy(adjacent, payload), cancellation);
			} else {
				await Download(payload, cancellation);
			}
			cancellation.ThrowIfCancellationRequested();
			Report("verifying", 98);
			// Reused bytes are copied and then verified again at the working path, because the
			// adjacent file may change after its first check.
			if (!await System.Threading.Tasks.Task.Run(() => Verify(payload), cancellation)) throw new InstallerException("The downloaded installer failed SHA-512/size verification", 13);
			Telemetry.Emit("desktop_installer_payload_verified", new System.Collections.Generic.Dictionary<string, object> { {"payload_bytes", Configuration.size}, {"payload_reused", reusable} });
			// The second directory decision belongs after a complete download
			// has been verified against the expected size and hash.
			if (waitForFolderChoice != null) await waitForFolderChoice();
			// The application is waited for only after verification, so a bad package fails
			// without asking the user to quit.
			await WaitForApplicationExit(cancellation);
			cancellation.ThrowIfCancellationRequested();
			Report("installing", 99);
			// Committing stays true only while the package runs and the result is checked. The
			// finally clears it on failure too.
			Committing = true;
			Telemetry.Emit("desktop_installer_install_started");
			try {
				// The verified bytes stay held by a shared-read handle through the child
				// and its MelreNor native successor; only then does the disposable working
				// directory retire the temporary file.
				using (System.IO.FileStream verified = new System.IO.FileStream(payload, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
					if (!VerifyStream(verified)) throw new InstallerException("The verified installer changed before execution", 13);
					await System.Threading.Tasks.Task.Run(() => RunPayload(payload));
				}
				// A zero exit code alone is not success; the executable must exist at its resolved
				// location.
				RequireInstalledExecutable();
				Installed = true;
				Telemetry.Emit("desktop_installer_completed");
				Telemetry.WriteHandoff(InstalledExecutable);
			} finally {
				Committing = false;
			}
		} finally {
			try {
				// A failed cleanup is ignored, and the temporary directory may remain.
				System.IO.Directory.Delete(working, true);
			} catch (System.IO.IOException) {
			} catch (System.UnauthorizedAccessException) {}
		}
	}

	public bool Verify(string file) {
		using (System.IO.FileStream input = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) return VerifyStream(input);
	}

	private bool VerifyStream(System.IO.Stream stream) {
		// The length check runs first and skips hashing a file of the wrong size.
		if (stream.Length != Configuration.size) return false;
		using (var sha = System.Security.Cryptography.SHA512.Create()) return Convert.ToBase64String(sha.ComputeHash(stream)) == Configuration.sha512;
	}

	public bool ApplicationRunning() {
		System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(Configuration.productName);
		// Every returned process handle is disposed even though only the count is used.
		try { return processes.Length != 0; } finally { foreach (System.Diagnostics.Process p in processes) p.Dispose(); }
	}

	// WM_CLOSE asks the application's main window. Unlike Kill, this gives it a
	// chance to flush state and run its own shutdown code.
	public void RequestApplicationQuit() {
		System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(Configuration.productName);
		try {
			foreach (System.Diagnostics.Process process in processes) {
				try {
					// CloseMainWindow only posts the request; the exit is waited for by
					// WaitForApplicationExit.
					if (!process.HasExited) process.CloseMainWindow();
				} catch (InvalidOperationException) {
					// A process can exit between enumeration and the close request;
					// its absence is the state this method requests.
					if (!process.HasExited) throw;
				}
			}
		} finally {
			foreach (System.Diagnostics.Process process in processes) process.Dispose();
		}
	}

	public async Task WaitForApplicationExit(CancellationToken cancellation) {
		if (!ApplicationRunning()) return;
		// Silent mode cannot prompt, so a running application fails immediately.
		if (Arguments.Silent) throw new InstallerException(Configuration.strings["en"]["waitingForQuit"], 1618);
		Report("waitingForQuit", 98);
		// Continue only when no process with MelreNor's bundle name remains. If the
		// user keeps it open, this wait is the reversible pre-commit state.
		while (ApplicationRunning()) await Task.Delay(250, cancellation);
	}

	// .NET Framework can default to older protocols. Enable TLS 1.2 explicitly.
	internal static void ConfigureTls() {
		System.Net.ServicePointManager.SecurityProtocol =
			System.Net.SecurityProtocolType.Tls12;
	}

	private sealed class DownloadConnectionException : Exception {
		internal DownloadConnectionException(Exception cause) : base(cause.Message, cause) {}
	}

	private static bool IsTransportFailure(Exception error) {
		// Certificate and redirect-policy failures are deterministic. Never price
		// another TLS handshake or reconnect through an untrusted redirect target.
		for (Exception current = error; current != null; current = current.InnerException) {
			// The whole inner-exception chain is walked, so an authentication failure wrapped
			// inside an HttpRequestException still counts as final.
			if (current is System.Security.Authentication.AuthenticationException) return false;
			System.Net.WebException webError = current as System.Net.WebException;
			if (webError != null && (webError.Status == System.Net.WebExceptionStatus.TrustFailure || webError.Status == System.Net.WebExceptionStatus.SecureChannelFailure)) return false;
		}

		// Read() exposes the socket/timeout exception that caused this wrapper.
		return error is System.Net.Http.HttpRequestException ||
			error is System.IO.IOException ||
			error is System.Threading.Tasks.TaskCanceledException;
	}

	// Each attempt fails after 30 seconds without progress at any point. The
	// overall 30-minute ceiling is tracked independently and is never refreshed.
	internal async Task Download(string destination, CancellationToken cancellation, Func<System.Net.Http.HttpMessageHandler> handlerFactory = null, Func<TimeSpan, CancellationToken, Task> wait = null) {
		ConfigureTls();
		using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
			deadline.CancelAfter(TimeSpan.FromMinutes(30));
			for (int attempt = 1;; attempt++) {
				deadline.Token.ThrowIfCancellationRequested();
				Report("downloading", 0);
				try {
					await DownloadAttempt(destination, cancellation, deadline, handlerFactory);
					return;
				} catch (DownloadConnectionException error) {
					// The third failure, or any failure after the deadline, rethrows the
					// underlying cause with its original stack. The bare throw only satisfies the
					// compiler's flow analysis.
					if (attempt == 3 || deadline.IsCancellationRequested) {
						System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
						throw;
					}
					Telemetry.DownloadRetry(error.InnerException);
					// The destination is opened with CreateNew, so a partial file from the failed
					// attempt must be removed first.
					System.IO.File.Delete(destination);
					// The backoff doubles: 1 s after the first attempt and 2 s after the second.
					// The wait honours the overall deadline.
					await (wait ?? Task.Delay)(TimeSpan.FromSeconds(1 << (attempt - 1)), deadline.Token);
				}
			}
		}
	}

	private static async Task<System.Net.Http.HttpResponseMessage> ReadResponse(System.Net.Http.HttpClient client, Uri url, CancellationToken headersToken, CancellationToken totalToken) {
		try {
			return await client.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, headersToken);
		} catch (Exception error) {
			// After the overall deadline, errors are not wrapped, so they are never retried.
			if (!totalToken.IsCancellationRequested && IsTransportFailure(error)) throw new DownloadConnectionException(error);
			throw;
		}
	}

	private async Task DownloadAttempt(string destination, CancellationToken cancellation, CancellationTokenSource deadline, Func<System.Net.Http.HttpMessageHandler> handlerFactory) {
		System.Net.Http.HttpMessageHandler handler;
		if (handlerFactory != null) {
			handler = handlerFactory();
		} else {
			System.Net.Http.HttpClientHandler defaultHandler = new System.Net.Http.HttpClientHandler();
			defaultHandler.AllowAutoRedirect = false;
			handler = defaultHandler;
		}
		using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient(handler, true)) {
			client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
			client.DefaultRequestHeaders.UserAgent.ParseAdd("MelreNor-Online-Installer/" + Configuration.version);
			Uri url = new Uri(Configuration.packageUrl);
			Telemetry.Emit("desktop_installer_download_started");
			const int maxRedirects = 8;
			int redirects = 0;
			// The post-increment allows nine requests, which is the first plus up to eight
			// followed redirects. A ninth redirect falls through to the error below.
			while (redirects++ <= maxRedirects) {
				// This is checked on every hop, including resolved redirect targets, because the
				// default handler does not follow redirects itself.
				if (url.Scheme != Uri.UriSchemeHttps || !String.IsNullOrEmpty(url.UserInfo)) throw new InstallerException("The download must use HTTPS without credentials", 12029);
				using (CancellationTokenSource headers = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token)) {
					headers.CancelAfter(TimeSpan.FromSeconds(30));
					using (System.Net.Http.HttpResponseMessage response = await ReadResponse(client, url, headers.Token, deadline.Token)) {
						// Once headers arrive, their 30-second limit is disarmed. From then on the
						// body is governed only by the per-chunk timer and the deadline.
						headers.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
						System.Net.HttpStatusCode status = response.StatusCode;
						if (status == System.Net.HttpStatusCode.Moved || status == System.Net.HttpStatusCode.Redirect || status == System.Net.HttpStatusCode.RedirectMethod || status == System.Net.HttpStatusCode.RedirectKeepVerb || (int)status == 308) {
							if (response.Headers.Location == null) throw new InstallerException("Redirect missing Location", 12029);
							// The Location header may be relative, so it is resolved against the
							// current URL.
							url = new Uri(url, response.Headers.Location);
							continue;
						}
						if (status != System.Net.HttpStatusCode.OK) throw new InstallerException("Download failed: HTTP " + (int)status, 12029);
						// A missing Content-Length is allowed here. The running byte count below
						// still enforces the size.
						if (response.Content.Headers.ContentLength != null && response.Content.Headers.ContentLength != Configuration.size) throw new InstallerException("Download size does not match the signed manifest", 13);
						// Only the selected payload's byte count/hash authorizes execution.

						using (System.IO.Stream source = await response.Content.ReadAsStreamAsync())
						using (System.IO.FileStream file = new System.IO.FileStream(destination, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 128 * 1024, true)) {
							byte[] buffer = new byte[128 * 1024];
							long done = 0;
							for (;;) {
								int count;
								using (CancellationTokenSource chunk = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token)) {
									chunk.CancelAfter(TimeSpan.FromSeconds(30));
									try {
										// Disposing the source when the chunk timer fires unblocks
										// a read that ignores its token. Each read gets its own
										// fresh 30-second window.
										using (chunk.Token.Register(() => source.Dispose())) {
											count = await source.ReadAsync(buffer, 0, buffer.Length, chunk.Token);
										}
									} catch (Exception error) {
										// User cancellation is checked before the deadline and
										// chunk timers, so a user abort surfaces as cancellation
										// and not as a timeout.
										cancellation.ThrowIfCancellationRequested();
										if (deadline.IsCancellationRequested) throw new InstallerException("The payload download exceeded its 30 minute deadline", 12029, error);
										// A stall is wrapped as a connection failure so the outer
										// loop can retry it. A deadline overrun above is not
										// wrapped, so it ends the download.
										if (chunk.IsCancellationRequested) throw new DownloadConnectionException(new InstallerException("The payload download stopped receiving data for 30 seconds", 12029, error));
										if (IsTransportFailure(error)) throw new DownloadConnectionException(error);
										throw;
									}
								}
								if (count == 0) break;
								done += count;
								// The check runs before writing, so the file never grows past the
								// expected size.
								if (done > Configuration.size) throw new InstallerException("Download exceeded the signed size", 13);
								await file.WriteAsync(buffer, 0, count, deadline.Token);
								// Progress is scaled to 97 so the download never reaches the 98
								// used for verifying. For example, a size of 1000 with 500 bytes
								// done reports 48.
								int percent = (int)(done * 97 / Configuration.size);
								if (percent != Percent) Report("downloading", percent);
							}
						}
						Telemetry.Emit("desktop_installer_payload_downloaded", new System.Collections.Generic.Dictionary<string, object> { {"payload_bytes", new System.IO.FileInfo(destination).Length} });
						return;
					}
				}
			}
			throw new InstallerException("Too many download redirects", 12029);
		}
	}

	[DllImport("shell32.dll")]
	private static extern int SHGetKnownFolderPath(ref Guid folder, uint flags, IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] out string path);

	internal static bool MatchesPayloadCrash(string xml, int processId, string file) {
		System.Xml.XmlDocument document = new System.Xml.XmlDocument();
		// Event XML is identical whether it comes from the machine's Event Log
		// service or a caller-supplied string. Never resolve entities/external DTDs.
		document.XmlResolver = null;
		document.LoadXml(xml);
		var data = new System.Collections.Generic.Dictionary<string, string>();
		foreach (System.Xml.XmlNode node in document.SelectNodes("//*[local-name()='EventData']/*[local-name()='Data']")) {
			if (node.Attributes["Name"] != null) data[node.Attributes["Name"].Value] = node.InnerText;
		}
		string rawPid, app;
		if (!data.TryGetValue("ProcessId", out rawPid) || !data.TryGetValue("AppPath", out app)) return false;
		// ProcessId may be hex with a 0x prefix, or decimal. Malformed values throw, and the
		// caller's catch swallows that.
		long crashedPid = rawPid.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt64(rawPid.Substring(2), 16) : Convert.ToInt64(rawPid);
		// Let Windows resolve any relative path it recorded so an equivalent
		// absolute and relative spelling of the verified payload both match.
		return crashedPid == processId && String.Equals(System.IO.Path.GetFullPath(app), System.IO.Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase);
	}

	private static Exception ReadPayloadCrash(int processId, string file, DateTime startedAt) {
		try {
			System.Diagnostics.Eventing.Reader.EventLogQuery query = new System.Diagnostics.Eventing.Reader.EventLogQuery(
				"Application",
				System.Diagnostics.Eventing.Reader.PathType.LogName,
				"*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime) <= 30000]]]");
			query.ReverseDirection = true;
			using (System.Diagnostics.Eventing.Reader.EventLogReader reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query)) {
				// At most 16 records are examined, newest first, and only those from the last 30
				// seconds.
				for (int examined = 0; examined < 16; examined++) {
					using (System.Diagnostics.Eventing.Reader.EventRecord record = reader.ReadEvent()) {
						if (record == null) break;
						// Do not let the current installer instance or an older coincidence
						// occupy the bounded search window instead of the payload's own event.
						if (!record.TimeCreated.HasValue || record.TimeCreated.Value.ToUniversalTime() < startedAt || !MatchesPayloadCrash(record.ToXml(), processId, file)) continue;
						return new Exception(record.FormatDescription() ?? record.ToXml());
					}
				}
			}
		} catch (Exception) {}
		return null;
	}

	private void RunPayload(string file) {
		DateTime startedAt = DateTime.UtcNow;
		string journal = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file), "native-install.log");
		System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(file, Arguments.ChildArguments());
		psi.UseShellExecute = false;
		psi.WorkingDirectory = System.IO.Path.GetDirectoryName(file);
		// The inherited value is removed first, so the child sees a journal path only if this run
		// created the file below.
		psi.EnvironmentVariables.Remove("MELRENOR_INSTALLER_JOURNAL");
		psi.EnvironmentVariables["MELRENOR_NATIVE_INSTALL_CONTEXT"] = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object> {
			{"parentInstallerSessionId", Telemetry.SessionId}, {"installerCarrierId", Telemetry.CarrierId}, {"trigger", "website-online"}
		});
		// Failing to create the journal is tolerated; the child just runs without one.
		try { using (System.IO.File.Create(journal)) {} psi.EnvironmentVariables["MELRENOR_INSTALLER_JOURNAL"] = journal; } catch (System.IO.IOException) {} catch (System.UnauthorizedAccessException) {}
		using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi)) {
			process.WaitForExit();
			int code = process.ExitCode;
			if (code != 0) {
				string diagnostic = ReadNativeJournal(journal);
				// An NTSTATUS exit code means the payload crashed; look for the
				// matching Application Error event.
				Exception crash = (uint)code >= 0xC0000000U ? ReadPayloadCrash(process.Id, file, startedAt) : null;
				// Only when no crash event was found does exit code 2 consult the journal's last
				// uninstaller_exit line.
				if (crash == null && code == 2) crash = UninstallerFailure(diagnostic);
				throw new InstallerException("The installer exited with code " + code + (diagnostic.Length == 0 ? "" : "\nNative installer journal:\n" + diagnostic), code, crash);
			}
		}
	}

	private static string ReadNativeJournal(string file) {
		try {
			// Never let an unrelated large file at a predictable path grow this
			// process. Native journals are a few kilobytes; the bound is deliberately generous.
			if (!System.IO.File.Exists(file) || new System.IO.FileInfo(file).Length > 8 * 1024) return "";
			return System.IO.File.ReadAllText(file).Trim();
		} catch (System.IO.IOException) {
			// Absence is a valid diagnostic state. Unreadable journals are treated as absent too.
		} catch (System.UnauthorizedAccessException) {}
		return "";
	}

	private static Exception UninstallerFailure(string journal) {
		string[] lines = journal.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		// The journal is scanned from the end, so the latest uninstaller result wins. An exit of 0
		// yields no inner error.
		for (int index = lines.Length - 1; index >= 0; index--) {
			string line = lines[index];
			int code;
			if (line.StartsWith("uninstaller_exit=", StringComparison.Ordinal) && Int32.TryParse(line.Substring("uninstaller_exit=".Length), out code)) {
				return code == 0 ? null : new InstallerException("The previous application's uninstaller exited with code " + code, code);
			}
		}
		return null;
	}

	private string RegisteredDirectory(Microsoft.Win32.RegistryHive hive) {
		// On 64-bit Windows both hives have native and WOW64 Uninstall realms.
		// Check every plausible realm so scope and build bitness stay independent.
		foreach (Microsoft.Win32.RegistryView view in new Microsoft.Win32.RegistryView[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) {
			using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
			using (Microsoft.Win32.RegistryKey key = baseKey.OpenSubKey(Configuration.registryKey)) {
				string path = key == null ? null : key.GetValue("InstallLocation") as string;
				// Registry64 is tried before Registry32, and an empty InstallLocation counts as
				// absent.
				if (!String.IsNullOrEmpty(path)) return path;
			}
		}
		return null;
	}

	// An explicit parent directory names the existing application root; without
	// one the historical product-name subdirectory remains the default below.
	private string ConfiguredDirectory() {
		string directory = Arguments.Directory;
		// /dir is a user choice and wins. Otherwise keep an existing managed
		// installation in its registered/default scope. Do not offer a lossy
		// scope conversion before the application's verified migration exists.
		if (directory == null) directory = RegisteredDirectory(Arguments.AllUsers ? Microsoft.Win32.RegistryHive.LocalMachine : Microsoft.Win32.RegistryHive.CurrentUser);
		return directory;
	}

	// A visible default and a live upgrade must use the same scope the uninstall
	// registration intentionally switches to. Do not discard either install's part.
	public string InstallDirectory() {
		string configured = ConfiguredDirectory();
		if (configured != null) return configured;
		string root;
		if (Arguments.AllUsers) {
			root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
		} else {
			// Respect FOLDERID_UserProgramFiles when Windows redirects the profile
			// or moves Programs; only known-folder lookup failure uses the default.
			Guid folder = new Guid("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB");
			// A nonzero result means the lookup failed, and the LocalApplicationData\Programs path
			// is used.
			if (SHGetKnownFolderPath(ref folder, 0x4000, IntPtr.Zero, out root) != 0) {
				root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
			}
		}
		return System.IO.Path.Combine(root, Configuration.productName);
	}

	public string InstalledExecutable() {
		// A denied current-user registration may have made the native handler disclose
		// its committed per-user fallback. Executable presence remains the final proof.
		string directory = ConfiguredDirectory();
		// A per-user install that finds no per-user location falls back to the machine-wide
		// registration.
		if (directory == null && !Arguments.AllUsers) directory = RegisteredDirectory(Microsoft.Win32.RegistryHive.LocalMachine);
		if (directory == null) throw new InstallerException("The installed application location was not found", 1603);
		return System.IO.Path.Combine(directory, Configuration.productName + ".exe");
	}

	public async Task Launch() {
		Report("launching", 99);
		string executable = RequireInstalledExecutable();
		Telemetry.Emit("desktop_installer_launch_requested");
		// Release the completed installer's singletons before the application starts.
		await Telemetry.StopUpload();
		try {
			System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(executable);
			psi.UseShellExecute = true;
			psi.WorkingDirectory = System.IO.Path.GetDirectoryName(executable);
			using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(psi)) {
				if (process == null) throw new InstallerException("Windows did not return an application process", 1603);
				// A process still running after one second, or one that exited with 0, counts as a
				// successful start.
				await Task.Delay(1000);
				if (process.HasExited && process.ExitCode != 0) {
					throw new InstallerException("MelreNor exited during startup with code " + process.ExitCode, process.ExitCode);
				}
			}
		} catch {
			// Telemetry upload resumes if the start fails, so the error can still be reported.
			Telemetry.ResumeUpload();
			throw;
		}
		Report("complete", 100);
	}

	private string RequireInstalledExecutable() {
		string value = InstalledExecutable();
		// Touch the handler's declared location immediately before launch. A missing
		// receipt path or deleted executable is a fresh-install diagnostic state;
		// any other file-system failure is also an application-location failure.
		try {
			System.IO.FileAttributes attributes = System.IO.File.GetAttributes(value);
			if ((attributes & System.IO.FileAttributes.Directory) != 0) throw new InstallerException("The installed application path is not a file: " + value, 1603);
		} catch (System.IO.IOException error) {
			throw new InstallerException("The installed application could not be verified: " + value, 1603, error);
		} catch (UnauthorizedAccessException error) {
			throw new InstallerException("The installed application could not be verified: " + value, 1603, error);
		}
		return value;
	}

	public string FullInstallerUrl() {
		// Carriers can be an enumeration or a bounded generated campaign suffix.
		if (Arguments.CarrierId == null || (Configuration.environment != "beta" && Configuration.environment != "production")) return Configuration.packageUrl;
		string origin = Configuration.environment == "beta" ? "https://staging.example" : "https://app.example";
		// The carrier is escaped because it is placed in a query string.
		return origin + "/api/homepage-installer-fallback?carrier=" + Uri.EscapeDataString(Arguments.CarrierId) + "&platform=windows";
	}
}
}
