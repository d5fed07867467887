using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
// Queues each event as a file in %TEMP%\MelreNorInstallerTelemetry\<session> and POSTs the queue
// to the backend. Telemetry never throws into its callers.
internal sealed class InstallerTelemetry {
	public readonly string CarrierId;
	public readonly string SessionId;
	private readonly string environment, version, kind, backend, queue;
	private readonly object gate = new object();
	private int sequence;
	private bool uploading;
	private CancellationTokenSource stop = new CancellationTokenSource();
	private Task flushing = Task.FromResult(0);

	// The online installer's session uploads in the background.
	public InstallerTelemetry(string carrier, string environment, string version, string kind) : this(carrier, environment, version, kind, Guid.NewGuid().ToString(), 0, null) {
		uploading = true;
	}

	// The full installer's helper continues a session; sequence numbers this process's first event.
	public InstallerTelemetry(string carrier, string environment, string version, string kind, string sessionId, int sequence, string localBackend) {
		CarrierId = carrier;
		SessionId = sessionId;
		this.environment = environment;
		this.version = version;
		this.kind = kind;
		this.sequence = sequence;
		backend = localBackend ?? (environment == "production" ? "https://app.example" : environment == "beta" ? "https://staging.example" : null);
		queue = Path.Combine(Path.GetTempPath(), "MelreNorInstallerTelemetry", sessionId);
	}

	public void Emit(string name, Dictionary<string, object> properties = null) {
		try {
			int number;
			lock (gate) number = sequence++;
			Directory.CreateDirectory(queue);
			string file = Path.Combine(queue, number.ToString(CultureInfo.InvariantCulture));
			// The event is written aside and moved in, so an uploader never reads half of it.
			File.WriteAllText(file + ".tmp", new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
				{"event", name}, {"sessionId", SessionId}, {"carrierId", CarrierId}, {"kind", kind}, {"environment", environment},
				{"version", version}, {"sequence", number}, {"time", DateTime.UtcNow.ToString("o")}, {"properties", properties ?? new Dictionary<string, object>()}
			}));
			File.Move(file + ".tmp", file);
			if (uploading) FlushPending(null);
		} catch (Exception) {}
	}

	public void DownloadRetry(Exception error) {
		Emit("desktop_installer_download_retry", new Dictionary<string, object> { {"error_type", error.GetType().Name} });
	}

	// Flushes run one after another; each sends what is queued when it starts.
	public Task FlushPending(string eventName) {
		lock (gate) {
			CancellationToken token = stop.Token;
			return flushing = flushing.ContinueWith(previous => Send(eventName, token), TaskScheduler.Default).Unwrap();
		}
	}

	private async Task Send(string eventName, CancellationToken token) {
		if (backend == null || !Directory.Exists(queue)) return;
		try {
			long number;
			IEnumerable<string> files = Directory.GetFiles(queue).Where(file => Int64.TryParse(Path.GetFileName(file), out number)).OrderBy(file => Int64.Parse(Path.GetFileName(file)));
			using (HttpClient client = new HttpClient()) {
				foreach (string file in files) {
					if (token.IsCancellationRequested) return;
					string body = File.ReadAllText(file);
					if (eventName != null && (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body)["event"] != eventName) continue;
					using (HttpResponseMessage response = await client.PostAsync(backend + "/api/desktop-installer-events", new StringContent(body, Encoding.UTF8, "application/json"), token)) {
						if (!response.IsSuccessStatusCode) return;
					}
					File.Delete(file);
				}
			}
		} catch (Exception) {}
	}

	// Ends background uploading and cancels a running flush; completes when it has ended.
	public Task StopUpload() {
		lock (gate) {
			uploading = false;
			stop.Cancel();
			return flushing;
		}
	}

	public void ResumeUpload() {
		lock (gate) {
			uploading = true;
			if (stop.IsCancellationRequested) stop = new CancellationTokenSource();
		}
		FlushPending(null);
	}

	// Tells the installed application which carrier and session installed it.
	public void WriteHandoff(Func<string> executable, bool overwrite = true) {
		try {
			if (CarrierId == null) return;
			string file = Path.Combine(Path.GetDirectoryName(executable()), "installer-handoff.json");
			if (!overwrite && File.Exists(file)) return;
			File.WriteAllText(file, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"carrierId", CarrierId}, {"sessionId", SessionId}, {"kind", kind} }));
		} catch (Exception) {}
	}

	// A valid explicit carrier wins; else the suffix after the marker's last '_', as in
	// MelreNor-Setup_homepage.exe.
	public static string ResolveCarrier(string marker, string carrier) {
		if (ValidCarrier(carrier)) return carrier;
		string name = Path.GetFileNameWithoutExtension(marker ?? "");
		string suffix = name.Substring(name.LastIndexOf('_') + 1);
		return name.Contains("_") && ValidCarrier(suffix) ? suffix : null;
	}

	public static bool ValidCarrier(string value) {
		return value != null && value.Length >= 1 && value.Length <= 64 && value.All(c => c < 128 && (Char.IsLetterOrDigit(c) || c == '-'));
	}

	// An update keeps the handoff: save moves it from beside the executable to saved, restore
	// moves it back.
	public static void TransferUpdateHandoff(bool restore, string saved, string executable, InstallerConfiguration configuration, string localBackend) {
		string handoff = Path.Combine(Path.GetDirectoryName(executable), "installer-handoff.json");
		string source = restore ? saved : handoff, destination = restore ? handoff : saved;
		if (!File.Exists(source)) return;
		File.Delete(destination);
		File.Move(source, destination);
	}
}
}
