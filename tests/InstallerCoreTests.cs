using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelreNor.Installer.Tests {
// Answers the download's requests in place of the network.
sealed class Network : HttpMessageHandler {
	public readonly List<Uri> Requests = new List<Uri>();
	readonly Func<Uri, HttpResponseMessage> answer;

	public Network(Func<Uri, HttpResponseMessage> answer) { this.answer = answer; }

	protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) {
		Requests.Add(request.RequestUri);
		return Task.Run(() => answer(request.RequestUri));
	}

	public static HttpResponseMessage Redirect(string location) {
		HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Found);
		response.Headers.Location = new Uri(location, UriKind.RelativeOrAbsolute);
		return response;
	}

	public static HttpResponseMessage Body(byte[] bytes) { return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) }; }
}

public class InstallerCoreTests : IDisposable {
	readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melrenor-test-" + Guid.NewGuid().ToString("N"))).FullName;
	readonly byte[] payload = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelreNor-Setup.exe"));
	readonly InstallerConfiguration configuration = InstallerConfiguration.Load();

	public InstallerCoreTests() {
		// As the download server does: the stand-in payload's size and SHA-512 go into installer.json.
		configuration.size = payload.Length;
		using (SHA512 sha = SHA512.Create()) configuration.sha512 = Convert.ToBase64String(sha.ComputeHash(payload));
		File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer.json"), new JavaScriptSerializer().Serialize(configuration));
	}

	public void Dispose() {
		Registry.CurrentUser.DeleteSubKeyTree(configuration.registryKey, false);
		Directory.Delete(folder, true);
	}

	InstallerCore Core(params string[] args) { return new InstallerCore(configuration, InstallerArguments.Parse(args)); }

	string Installed { get { return Path.Combine(folder, "MelreNor.exe"); } }

	static void Pump(Func<bool> done) {
		Stopwatch watch = Stopwatch.StartNew();
		while (!done()) {
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
			Application.DoEvents();
			Thread.Sleep(10);
		}
	}

	// Shows the window on this thread, as its message loop would, and hands on its parts: phase,
	// progress, folder, change, install, quit, launch, cancel, error, full installer.
	static void Drive(InstallerCore core, Action<InstallerWindow, Control[]> steps) {
		using (InstallerWindow window = new InstallerWindow(core)) {
			window.Show();
			steps(window, window.Controls[0].Controls.Cast<Control>().ToArray());
		}
	}

	// A core whose signed hash no longer fits once the payload is taken; the configuration keeps
	// the wrong hash.
	InstallerCore Tampered() {
		InstallerCore core = Core("/dir=" + folder);
		core.Changed += () => { if (core.Phase == "verifying") configuration.sha512 = Convert.ToBase64String(new byte[64]); };
		return core;
	}

	// The window's cases share one test, so that Mono's windows stay on one thread.
	[Fact]
	public void WindowWaitsForInstallThenInstallsAndLaunchesOrOffersTheFullInstaller() {
		SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		try {
			Drive(Core("/dir=" + folder), (window, parts) => {
				Pump(() => parts[4].Enabled);
				Assert.False(File.Exists(Installed));
				((Button)parts[4]).PerformClick();
				Pump(() => parts[6].Visible);
				Assert.Equal(folder, Registry.CurrentUser.OpenSubKey(configuration.registryKey).GetValue("InstallLocation"));
				((Button)parts[6]).PerformClick();
				Pump(() => window.IsDisposed);
			});
			Drive(Tampered(), (window, parts) => {
				Pump(() => parts[9].Visible);
				Assert.Contains("SHA-512", parts[8].Text);
			});
		} finally {
			SynchronizationContext.SetSynchronizationContext(null);
			Process.Start("pkill", "-f " + folder).WaitForExit();
		}
	}

	[Fact]
	public void PayloadThatFailsVerificationFailsWith13() {
		Assert.Equal(13, Assert.Throws<InstallerException>(() => Tampered().Install(CancellationToken.None).GetAwaiter().GetResult()).Code);
		Assert.False(File.Exists(Installed));
	}

	[Fact]
	public async Task DownloadFollowsARelativeRedirect() {
		Network network = new Network(url => url.AbsolutePath == "/MelreNor-Setup.exe" ? Network.Redirect("/files/1.0.0") : Network.Body(payload));
		InstallerCore core = Core();
		string destination = Path.Combine(folder, "MelreNor-Setup.exe");
		await core.Download(destination, CancellationToken.None, () => network);
		Assert.Equal("https://localhost:8443/files/1.0.0", network.Requests[1].ToString());
		Assert.True(core.Verify(destination));
	}

	[Fact]
	public async Task RedirectsAreBoundedAndStayOnHttpsWithoutCredentials() {
		foreach (string target in new[] { "/again", "http://localhost/MelreNor-Setup.exe", "https://user:secret@localhost/MelreNor-Setup.exe" }) {
			Network network = new Network(url => Network.Redirect(target));
			Assert.Equal(12029, (await Assert.ThrowsAsync<InstallerException>(() => Core().Download(Path.Combine(folder, "download"), CancellationToken.None, () => network))).Code);
			Assert.Equal(target == "/again" ? 9 : 1, network.Requests.Count);
		}
	}

	[Fact]
	public async Task TransportFailureIsRetriedAndTheThirdRethrown() {
		List<TimeSpan> waits = new List<TimeSpan>();
		Network network = new Network(url => { throw new HttpRequestException("refused"); });
		await Assert.ThrowsAsync<HttpRequestException>(() => Core().Download(Path.Combine(folder, "download"), CancellationToken.None, () => network,
			(delay, token) => { waits.Add(delay); return Task.FromResult(0); }));
		Assert.Equal(3, network.Requests.Count);
		Assert.Equal(new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) }, waits);
	}

	[Fact]
	public async Task DownloadOverTheSignedSizeFailsWith13() {
		Network declared = new Network(url => Network.Body(new byte[payload.Length + 1]));
		Network undeclared = new Network(url => {
			HttpResponseMessage response = Network.Body(new byte[payload.Length + 1]);
			response.Content.Headers.ContentLength = payload.Length;
			return response;
		});
		foreach (Network network in new[] { declared, undeclared }) {
			string destination = Path.Combine(folder, Guid.NewGuid().ToString("N"));
			Assert.Equal(13, (await Assert.ThrowsAsync<InstallerException>(() => Core().Download(destination, CancellationToken.None, () => network))).Code);
			Assert.True(!File.Exists(destination) || new FileInfo(destination).Length <= payload.Length);
		}
	}

	[Fact]
	public async Task InstallReusesTheVerifiedAdjacentCopyAndHandsOff() {
		configuration.packageUrl = "https://127.0.0.1:1/MelreNor-Setup.exe";
		InstallerCore core = Core("/dir=" + folder, "/carrier=homepage");
		await core.Install(CancellationToken.None);
		Assert.True(core.Installed);
		Assert.True(File.Exists(Installed));
		Assert.Contains("\"carrierId\":\"homepage\"", File.ReadAllText(Path.Combine(folder, "installer-handoff.json")));
	}

	[Fact]
	public void SilentModeInstallsAndAnswersByExitCode() {
		Assert.Equal(0, InstallerWindow.Main(new[] { "/S", "/dir=" + folder }));
		Assert.True(File.Exists(Installed));
		string application = Path.Combine(folder, "MelreNor");
		File.Copy("/bin/sleep", application);
		using (Process running = Process.Start(application, "30")) {
			try {
				Assert.Equal(1618, InstallerWindow.Main(new[] { "/S", "/dir=" + folder }));
			} finally {
				running.Kill();
			}
		}
	}

	[Fact]
	public async Task FailingFullInstallerReportsItsCodeJournalAndUninstallerCode() {
		Environment.SetEnvironmentVariable("MELRENOR_SETUP_UNINSTALLER_EXIT", "5");
		try {
			InstallerException error = await Assert.ThrowsAsync<InstallerException>(() => Core("/dir=" + folder).Install(CancellationToken.None));
			Assert.Equal(2, error.Code);
			Assert.Contains("Native installer journal:\nuninstaller_exit=5", error.Message);
			Assert.Equal(5, ((InstallerException)error.InnerException).Code);
		} finally {
			Environment.SetEnvironmentVariable("MELRENOR_SETUP_UNINSTALLER_EXIT", null);
		}
	}

	[Fact]
	public async Task CancelDuringDownloadRemovesTheWorkingFolder() {
		configuration.packageUrl = "https://127.0.0.1:1/MelreNor-Setup.exe";
		configuration.sha512 = "not the adjacent copy";
		string[] before = Directory.GetDirectories(Path.GetTempPath(), "melrenor-install-*");
		using (CancellationTokenSource cancellation = new CancellationTokenSource(500)) {
			await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Core().Install(cancellation.Token));
		}
		Assert.Equal(before, Directory.GetDirectories(Path.GetTempPath(), "melrenor-install-*"));
	}

	[Fact]
	public void PayloadCrashMatchesHexOrDecimalIdAndRelativePath() {
		string xml = "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><EventData><Data Name='ProcessId'>{0}</Data><Data Name='AppPath'>{1}</Data></EventData></Event>";
		string file = Path.Combine(Environment.CurrentDirectory, "MelreNor-Setup.exe");
		Assert.True(InstallerCore.MatchesPayloadCrash(String.Format(xml, "0x1F4", file), 500, file));
		Assert.True(InstallerCore.MatchesPayloadCrash(String.Format(xml, "500", "MelreNor-Setup.exe"), 500, file));
		Assert.False(InstallerCore.MatchesPayloadCrash(String.Format(xml, "501", file), 500, file));
	}

	[Fact]
	public void JournalsLastUninstallerExitWins() {
		MethodInfo failure = typeof(InstallerCore).GetMethod("UninstallerFailure", BindingFlags.NonPublic | BindingFlags.Static);
		Assert.Equal(7, ((InstallerException)failure.Invoke(null, new object[] { "uninstaller_exit=3\r\nfile_users={}\r\nuninstaller_exit=7" })).Code);
		Assert.Null(failure.Invoke(null, new object[] { "uninstaller_exit=3\nuninstaller_exit=0" }));
	}

	[Fact]
	public void InstallDirectoryIsTheChoiceThenTheRegisteredThenTheDefault() {
		Registry.CurrentUser.DeleteSubKeyTree(configuration.registryKey, false);
		Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelreNor"), Core().InstallDirectory());
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(configuration.registryKey)) key.SetValue("InstallLocation", folder);
		Assert.Equal(folder, Core().InstallDirectory());
		Assert.Equal("/chosen", Core("/dir=/chosen").InstallDirectory());
	}

	[Fact]
	public void ArgumentsMakeTheFullInstallersCommandLine() {
		InstallerArguments arguments = InstallerArguments.Parse(new[] { "/dir=C:\\Program Files\\MelreNor", "/carrier=homepage", "/allusers", "/S" });
		Assert.True(arguments.Silent && arguments.AllUsers);
		Assert.Equal("/S /allusers /carrier=homepage /D=C:\\Program Files\\MelreNor", arguments.ChildArguments());
		Assert.Equal("/S", InstallerArguments.Parse(new string[0]).ChildArguments());
	}

	[Fact]
	public void FullInstallerUrlNamesTheCarrierOnlyWhereServed() {
		InstallerCore carried = Core("/carrier=home-page"), plain = Core();
		Assert.Equal(configuration.packageUrl, carried.FullInstallerUrl());
		// Set after the cores exist, so their telemetry has no backend to reach.
		configuration.environment = "beta";
		Assert.Equal("https://staging.example/api/homepage-installer-fallback?carrier=home-page&platform=windows", carried.FullInstallerUrl());
		Assert.Equal(configuration.packageUrl, plain.FullInstallerUrl());
	}
}
}
