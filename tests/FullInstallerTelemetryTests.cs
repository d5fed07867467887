using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreNor.Installer.Tests {
// A telemetry backend on 127.0.0.1 that accepts every event.
sealed class Backend : IDisposable {
	readonly HttpListener listener = new HttpListener();
	public readonly List<string> Events = new List<string>();
	public readonly string Url;

	public Backend() {
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		listener.Prefixes.Add(Url + "/");
		listener.Start();
		Serve();
	}

	async void Serve() {
		try {
			for (;;) {
				HttpListenerContext context = await listener.GetContextAsync();
				using (StreamReader reader = new StreamReader(context.Request.InputStream)) lock (Events) Events.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
				context.Response.Close();
			}
		} catch (Exception) {}
	}

	public void Dispose() { listener.Close(); }
}

public class FullInstallerTelemetryTests : IDisposable {
	readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "melrenor-test-" + Guid.NewGuid().ToString("N"))).FullName;
	readonly InstallerConfiguration configuration = InstallerConfiguration.Load();
	readonly Backend backend = new Backend();

	public void Dispose() {
		backend.Dispose();
		Directory.Delete(folder, true);
	}

	string Place(string name, string content = "") {
		string path = Path.Combine(folder, name);
		File.WriteAllText(path, content);
		return path;
	}

	int Session(string action, string marker) {
		return FullInstallerTelemetry.Run(new[] { action, Path.Combine(folder, marker), "", Path.Combine(folder, "context.json"), Path.Combine(folder, "MelreNor.exe") }, configuration, backend.Url);
	}

	string Queue() {
		string sessionId = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(folder, "context.json")))["sessionId"];
		return Path.Combine(Path.GetTempPath(), "MelreNorInstallerTelemetry", sessionId);
	}

	[Fact]
	public void CheckSpaceAnswersRoomShortfallAndError() {
		string archive = Place("archive.7z", "0123456789"), report = Path.Combine(folder, "report.txt"), target = Path.Combine(folder, "not", "yet");
		Assert.Equal(0, FullInstallerTelemetry.Run(new[] { "check-space", archive, folder, target, folder, "1", report }, configuration));
		Assert.False(File.Exists(report));
		// Temp, target and cache share one volume: twice the archive and twice the unpacked size.
		Assert.Equal(112, FullInstallerTelemetry.Run(new[] { "check-space", archive, folder, target, folder, "1000000000000", report }, configuration));
		Assert.EndsWith(" / 1953125001 MiB", File.ReadAllText(report, Encoding.Unicode));
		Assert.Equal(1, FullInstallerTelemetry.Run(new[] { "check-space", Path.Combine(folder, "missing"), folder, target, folder, "1", report }, configuration));
	}

	[Fact]
	public void LanguageAnswersThePreferredLanguagesId() {
		CultureInfo before = CultureInfo.CurrentUICulture;
		try {
			CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
			Assert.Equal(1031, FullInstallerTelemetry.Run(new[] { "language" }, configuration));
			CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
			Assert.Equal(1033, FullInstallerTelemetry.Run(new[] { "language" }, configuration));
		} finally {
			CultureInfo.CurrentUICulture = before;
		}
	}

	[Fact]
	public void SessionQueuesEventsHandsOffAndUploads() {
		Session("opened", "MelreNor-Setup_homepage.exe");
		Session("completed", "MelreNor-Setup_homepage.exe");
		Assert.Equal(2, Directory.GetFiles(Queue()).Length);
		Assert.Contains("\"carrierId\":\"homepage\"", File.ReadAllText(Path.Combine(folder, "installer-handoff.json")));
		Session("upload", "MelreNor-Setup_homepage.exe");
		Assert.Equal(2, backend.Events.Count);
		Assert.StartsWith("/api/desktop-installer-events {\"event\":\"desktop_installer_opened\"", backend.Events[0]);
		Assert.Contains("\"event\":\"desktop_installer_completed\"", backend.Events[1]);
		Assert.Empty(Directory.GetFiles(Queue()));
	}

	[Fact]
	public void StopEndsUploadsAndCancelledSendsWithinItsBudget() {
		Session("opened", "MelreNor-Setup_homepage.exe");
		Session("stop", "MelreNor-Setup_homepage.exe");
		Session("upload", "MelreNor-Setup_homepage.exe");
		Assert.Empty(backend.Events);
		Stopwatch watch = Stopwatch.StartNew();
		Session("cancelled", "MelreNor-Setup_homepage.exe");
		Assert.InRange(watch.ElapsedMilliseconds, 0, 2500);
		Assert.Contains("\"event\":\"desktop_installer_cancelled\"", backend.Events.Single());
	}

	[Fact]
	public void SessionCommandsDoNothingWithoutCarrier() {
		foreach (string action in new[] { "opened", "completed", "upload", "cancelled" }) Assert.Equal(0, Session(action, "MelreNor-Setup.exe"));
		Assert.Empty(Directory.GetFiles(folder));
		Assert.Empty(backend.Events);
	}

	[Fact]
	public void RefusedContextIsNotContinued() {
		Session("opened", "MelreNor-Setup_homepage.exe");
		Session("completed", "MelreNor-Setup_other.exe");
		File.AppendAllText(Path.Combine(folder, "context.json"), new string(' ', 1024));
		Session("completed", "MelreNor-Setup_homepage.exe");
		Assert.Single(Directory.GetFiles(Queue()));
		Assert.False(File.Exists(Path.Combine(folder, "installer-handoff.json")));
	}

	[Fact]
	public void UpdateKeepsTheHandoffOnlyWithoutCarrier() {
		string handoff = Place("installer-handoff.json", "{}"), saved = Path.Combine(folder, "saved.json"), executable = Path.Combine(folder, "MelreNor.exe");
		FullInstallerTelemetry.Run(new[] { "save-update", "MelreNor-Setup.exe", "", saved, executable }, configuration);
		Assert.False(File.Exists(handoff));
		File.WriteAllText(handoff, "new");
		FullInstallerTelemetry.Run(new[] { "restore-update", "MelreNor-Setup.exe", "", saved, executable }, configuration);
		Assert.Equal("{}", File.ReadAllText(handoff));
		Assert.False(File.Exists(saved));
		FullInstallerTelemetry.Run(new[] { "save-update", "MelreNor-Setup_homepage.exe", "", saved, executable }, configuration);
		Assert.True(File.Exists(handoff));
	}

	[Fact]
	public void FileUsersJournalsTheProcessesHoldingTheFiles() {
		string file = Place("held.bin"), journal = Place("journal.log");
		Environment.SetEnvironmentVariable("MELRENOR_INSTALLER_JOURNAL", journal);
		try {
			using (new FileStream(file, FileMode.Open)) Assert.Equal(0, FullInstallerTelemetry.Run(new[] { "file-users", file }, configuration));
		} finally {
			Environment.SetEnvironmentVariable("MELRENOR_INSTALLER_JOURNAL", null);
		}
		Assert.Contains("\"processId\":" + Process.GetCurrentProcess().Id + ",", File.ReadAllText(journal));
	}

	[Fact]
	public void CostAddsUpPathsOnOneVolumeAndKeepsTheSmallerFreeFigure() {
		Dictionary<string, ulong> free = new Dictionary<string, ulong> { {"temp", 5000}, {"target", 3000}, {"cache", 9000} };
		List<InstallerPreflight.Volume> volumes = InstallerPreflight.Cost("temp", "target", "cache", 100, 400,
			path => new InstallerPreflight.Volume { Key = path == "cache" ? "D:" : path == "temp" ? "C:" : "c:", Path = path, Available = free[path] });
		Assert.Equal(new ulong[] { 900, 100 }, volumes.Select(volume => volume.Required));
		Assert.Equal(new ulong[] { 3000, 9000 }, volumes.Select(volume => volume.Available));
	}

	[Fact]
	public void CarrierRules() {
		Assert.Equal("partner-7", InstallerTelemetry.ResolveCarrier("MelreNor-Setup_homepage.exe", "partner-7"));
		Assert.Equal("homepage", InstallerTelemetry.ResolveCarrier("Melre_Nor-Setup_homepage.exe", "not valid"));
		Assert.Null(InstallerTelemetry.ResolveCarrier("MelreNor-Setup.exe", null));
		Assert.Null(InstallerTelemetry.ResolveCarrier("MelreNor-Setup_.exe", null));
		Assert.Null(InstallerTelemetry.ResolveCarrier("MelreNor-Setup_home.page.exe", null));
		Assert.Null(InstallerTelemetry.ResolveCarrier("MelreNor-Setup_" + new string('a', 65) + ".exe", ""));
		Assert.True(InstallerTelemetry.ValidCarrier(Guid.NewGuid().ToString()));
		Assert.False(InstallerTelemetry.ValidCarrier("h\u00f6me"));
	}

	[Fact]
	public void ResolveLanguageIgnoresCaseAndAnswersAsAvailable() {
		Assert.Equal("de", InstallerLocalization.ResolveLanguage(new[] { "de-AT", "DE" }, new[] { "en", "de" }));
	}
}
}
