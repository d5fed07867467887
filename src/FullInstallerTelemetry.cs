/*
 * Runs as a command-line helper for installer telemetry. Preflight, diagnostic and language-lookup
 * commands return early, and the rest take five arguments: action, marker, online value, session
 * file path and an extra value. The "opened" action writes a small JSON session file, which later
 * calls read back and check against the resolved carrier before they emit events, write a handoff
 * or flush queued uploads. Uploads, cancels and stops for one session coordinate through a named
 * mutex, a named event and a ".stop" file. Errors are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelreNor.Installer {
    static class FullInstallerTelemetry {
        /// <summary>
        /// The lowercase property names are the JSON keys used when the session file is written and
        /// read.
        /// </summary>
        sealed class Session {
            public string carrierId { get; set; }
            public string sessionId { get; set; }
            public string kind { get; set; }
        }

        /// <summary>
        /// Any failure, including loading the configuration, ends with exit code 0.
        /// </summary>
        static int Main(string[] args) {
            try { return Run(args, InstallerConfiguration.Load(), null); }
            catch (Exception) { return 0; }
        }

        internal static int Run(string[] args, InstallerConfiguration configuration, string localBackend = null) {
            try {
                if (args.Length != 0 && args[0] == "check-space") return InstallerPreflight.Run(args);
                if (NativeInstallDiagnostics.Run(args, configuration)) return 0;
                // The exit code is the configured language id, chosen by matching the preferred
                // languages against the configured keys.
                if (args.Length == 1 && args[0] == "language") return configuration.languageIds[
                    InstallerLocalization.ResolveLanguage(InstallerLocalization.PreferredLanguages(), configuration.languageIds.Keys)];
                if (args.Length != 5) return 0;
                var serializer = new JavaScriptSerializer();
                // An empty third argument becomes null, which makes the session kind "full" below
                // instead of "online".
                string action = args[0], marker=args[1], online = args[2].Length==0 ? null : args[2];
                string carrierId = InstallerTelemetry.ResolveCarrier(marker, online);
                if (action == "save-update" || action == "restore-update") {
                    // The handoff transfer runs only when no carrier resolves, but both actions
                    // stop here either way.
                    if (carrierId == null) InstallerTelemetry.TransferUpdateHandoff(action == "restore-update", args[3], args[4], configuration, localBackend);
                    return 0;
                }
                if (carrierId == null) return 0;
                string context = args[3]; Session session;
                if (action == "opened") {
                    session = new Session{ carrierId=carrierId, sessionId=Guid.NewGuid().ToString(), kind=online==null?"full":"online" };
                    // CreateNew throws if the session file already exists, so a repeated "opened"
                    // on the same path falls into the outer catch without emitting anything.
                    using (var fs=new FileStream(context,FileMode.CreateNew,FileAccess.Write,FileShare.Read))
                    using (var writer=new StreamWriter(fs)) writer.Write(serializer.Serialize(session));
                } else {
                    // Reparse points and files over 1024 bytes are rejected before they are read.
                    if ((File.GetAttributes(context) & FileAttributes.ReparsePoint) != 0 || new FileInfo(context).Length > 1024) return 0;
                    session=serializer.Deserialize<Session>(File.ReadAllText(context));
                    // The file must name the carrier this call resolved and a known kind, or
                    // nothing is emitted.
                    if (session.carrierId != carrierId || !InstallerTelemetry.ValidCarrier(session.sessionId) || (session.kind != "full" && session.kind != "online")) return 0;
                }
                var telemetry = new InstallerTelemetry(carrierId, configuration.environment, configuration.version, session.kind, session.sessionId,
                    action == "opened" ? 0 : 1, localBackend);
                if (action == "opened") { if (session.kind == "full") telemetry.Emit("desktop_installer_opened"); }
                else if (action == "completed") { if (session.kind == "full") telemetry.Emit("desktop_installer_completed"); telemetry.WriteHandoff(()=>args[4], false); }
                else if (action == "cancelled") {
                    // The stopwatch gives the mutex wait, the flush and the stop one shared 2000
                    // ms budget.
                    var stopwatch=Stopwatch.StartNew();
                    SignalStop(context, session.sessionId);
                    if (session.kind == "full") {
                        telemetry.Emit("desktop_installer_cancelled");
                        using (var queueMutex=new Mutex(false,@"Local\MelreNorInstallerUploadLock-"+session.sessionId)) {
                            bool acquired=false;
                            try { try { acquired=queueMutex.WaitOne(Remaining(stopwatch)); } catch (AbandonedMutexException) { acquired=true; }
                                // Each wait gets what is left of the budget. If taking the mutex
                                // used 1500 ms, the flush may wait 500 ms, and the stop may wait
                                // only what the flush leaves.
                                if (acquired && Remaining(stopwatch)>0) { telemetry.FlushPending("desktop_installer_cancelled").Wait(Remaining(stopwatch)); telemetry.StopUpload().Wait(Remaining(stopwatch)); }
                            } finally { if (acquired) queueMutex.ReleaseMutex(); }
                        }
                    }
                } else if (action == "upload" && session.kind == "full") {
                    using (var queueMutex=new Mutex(false,@"Local\MelreNorInstallerUploadLock-"+session.sessionId)) {
                        // This never waits, so only one uploader runs per session, and any later
                        // one exits at once. A mutex abandoned by an uploader that ended still
                        // passes ownership to this one, which releases it in finally.
                        bool acquired; try { acquired=queueMutex.WaitOne(0); } catch (AbandonedMutexException) { acquired=true; }
                        if (!acquired) return 0;
                        try {
                            // SignalStop writes the ".stop" file before it opens this event. A
                            // stop issued before the event exists is caught by the file check, and
                            // a stop issued after it finds the event and sets it.
                            using (var stopEvent=new EventWaitHandle(false,EventResetMode.ManualReset,@"Local\MelreNorInstallerUpload-"+session.sessionId)) {
                                if (File.Exists(context+".stop")) return 0;
                                // Runs once on a pool thread when the stop event is set, and stops
                                // the upload while FlushPending blocks this thread.
                                var stopRegistration=ThreadPool.RegisterWaitForSingleObject(stopEvent,(state,timeout)=>{
                                    telemetry.StopUpload().GetAwaiter().GetResult();
                                },null,-1,true);
                                try { telemetry.FlushPending(null).GetAwaiter().GetResult(); }
                                finally { stopRegistration.Unregister(null); }
                            }
                        } finally { queueMutex.ReleaseMutex(); }
                    }
                } else if (action == "stop") { SignalStop(context, session.sessionId);
                    // Waits up to 6000 ms for a running uploader to release its lock. If no
                    // uploader ever created the lock, OpenExisting throws and the stop ends at
                    // once.
                    try { using (var queueMutex=Mutex.OpenExisting(@"Local\MelreNorInstallerUploadLock-"+session.sessionId)) {
                        bool acquired; try { acquired=queueMutex.WaitOne(6000); } catch (AbandonedMutexException) { acquired=true; }
                        if (acquired) queueMutex.ReleaseMutex(); } }
                    catch (WaitHandleCannotBeOpenedException) { }
                }
            } catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Returns the milliseconds left of a 2000 ms budget, floored at zero. For example, 2500 ms
        /// elapsed gives 0, and WaitOne then only checks without blocking.
        /// </summary>
        static int Remaining(Stopwatch budget) { return (int)Math.Max(0, 2000 - budget.ElapsedMilliseconds); }

        static void SignalStop(string context, string sessionId) {
            File.WriteAllText(context + ".stop", "");
            try { using (var stopEvent=EventWaitHandle.OpenExisting(@"Local\MelreNorInstallerUpload-"+sessionId)) stopEvent.Set(); } catch (WaitHandleCannotBeOpenedException) { }
        }
    }
}
