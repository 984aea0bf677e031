/*
 * Drives a local backend process over a named pipe using one JSON object per line, and manages
 * proxy forwards on top of it. Ensure starts the backend or its service, connects, checks which
 * process owns the pipe and runs a nonce handshake, then starts a heartbeat. Call sends one
 * request and waits for the one reply whose id matches. Request, Forwards, AddForward,
 * DeleteForward and CheckProxy all go through Call, merging the engine's live forward list with
 * metadata stored under "user:port" keys. The pipe, streams, sequence, running flag and user are
 * all guarded by one lock, which the heartbeat only tries to take.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrireTro.Desktop {
    sealed class Engine : IDisposable {
        /// <summary>
        /// Monitor locks are reentrant, so nested calls such as AddForward → Start → Ensure → Call
        /// take this same lock on one thread without deadlocking.
        /// </summary>
        readonly object gate = new object();
        NamedPipeClientStream pipe;
        StreamReader reader;
        StreamWriter writer;
        Timer heartbeat;
        /// <summary>
        /// Incremented before each request is sent; the reply must echo the new value or the pipe
        /// is dropped.
        /// </summary>
        int sequence;
        bool running;
        /// <summary>
        /// Set once the engine is known or asked to run; if the pipe is then lost, Stop throws
        /// instead of treating the engine as stopped.
        /// </summary>
        bool needsStopConfirmation;
        bool exiting;
        string user = "";
        /// <summary>
        /// Set only in source builds, where each session gets a fresh pipe name for its own
        /// elevated backend.
        /// </summary>
        string sessionPipe;

        /// <summary>
        /// Win32 call that yields the process id owning the server end of the connected pipe, used
        /// to check the backend's identity.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint pid);
        internal bool Ready { get { lock (gate) { return running && pipe != null && pipe.IsConnected; } } }
        /// <summary>
        /// Both available and inRequest mirror running; an empty user is reported as null.
        /// </summary>
        internal object Status() { lock (gate) { return new { available = running, inRequest = running, error = (object)null, detail = (object)null, user = user == "" ? null : user }; } }

        /// <summary>
        /// Idempotent while the pipe is connected; repair only matters when starting the installed
        /// service fails.
        /// </summary>
        internal void Ensure(bool repair = false) {
            lock (gate) {
                if (exiting) throw new InvalidOperationException("SESSION_CLOSED");
                if (Host.Validation) throw new InvalidOperationException("VALIDATION_ENGINE_DISABLED");
                if (pipe != null && pipe.IsConnected) return;
                var backend = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrireTroProxyService.exe");
                // A missing backend or one that is a reparse point (symlink or junction) is
                // refused before anything is launched.
                if (!File.Exists(backend) || (File.GetAttributes(backend) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("ENGINE_FILES_MISSING");
                var pipeName = "PrireTroProxy-v1";
                // Source builds launch the backend elevated with this process id and a unique pipe
                // name; other builds start the installed service.
                if (Build.Source) {
                    sessionPipe = "priretro-session-" + Guid.NewGuid().ToString("N");
                    pipeName = sessionPipe;
                    try {
                        var sessionStart = new ProcessStartInfo(backend, "--session " + Process.GetCurrentProcess().Id + " " + pipeName) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                        // The handle is released at once; waiting for the backend happens through
                        // the 15 s Connect timeout below.
                        using (Process.Start(sessionStart)) { }
                    } catch { throw new InvalidOperationException("ENGINE_PERMISSION_CANCELLED"); }
                } else {
                    // A failed service start is ignored unless repair is set, so the connect below
                    // may still time out if the service is down.
                    try { Windows.Execute("sc.exe", "start " + Build.ServiceName, 15000); } catch {
                        if (repair) {
                            var serviceStart = new ProcessStartInfo(backend, "--start") { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                            // The elevated helper must exit with code 0 within 30 s, otherwise the
                            // start counts as failed.
                            using (var elevated = Process.Start(serviceStart)) if (!elevated.WaitForExit(30000) || elevated.ExitCode != 0) throw new InvalidOperationException("ENGINE_SERVICE_START_FAILED");
                        }
                    }
                }
                // Any failure from here on tears down the partial pipe and heartbeat, then
                // rethrows the original exception.
                try {
                    // A pipe that a failed request left disconnected is closed with its heartbeat first.
                    ClosePipe();
                    // Impersonation level lets the server act under the client's identity when it
                    // needs to.
                    pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, System.Security.Principal.TokenImpersonationLevel.Impersonation);
                    pipe.Connect(15000);
                    var data = Host.Trace<Dictionary<string, object>>("check-backend-identity", delegate {
                    uint serverPid;
                    // Identity is checked before any data is exchanged: source builds compare the
                    // server's image path with the backend file, other builds hand the pid to the
                    // service check.
                    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out serverPid)) throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                    if (Build.Source && !Windows.ProcessImagePath(serverPid).Equals(backend, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                    if (!Build.Source) Windows.ValidateServicePipeServer(Build.ServiceName, backend, serverPid);
                    // leaveOpen is true for both streams, so disposing the pipe in ClosePipe is
                    // the only teardown needed.
                    reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
                    writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            // 32 random bytes become a 64-character lowercase hex nonce.
            string nonce; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) { var buffer = new byte[32]; random.GetBytes(buffer); nonce = BitConverter.ToString(buffer).Replace("-", "").ToLowerInvariant(); }
            var identity = Json.Obj(Call("hello", new Dictionary<string, object> { { "nonce", nonce } }));
            // The backend's schema number must match this build's protocol version exactly.
            if (Convert.ToInt32(identity["schema"]) != Build.ProtocolVersion) throw new InvalidOperationException("BACKEND_PROTOCOL_INVALID");
            if (!Build.Source) {
                var signature = Json.Str(identity, "signature", "");
                using (var key = new System.Security.Cryptography.RSACryptoServiceProvider()) {
                    key.PersistKeyInCsp = false;
                    key.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrireTroProxyService.public.xml")));
                    // Non-source builds require the backend to have signed the nonce with the key
                    // matching the public XML file; a missing or bad signature fails the
                    // connection.
                    if (!key.VerifyData(Encoding.UTF8.GetBytes(nonce), "SHA256", Convert.FromBase64String(signature))) throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                }
            }
            return identity;
                    });
                    // The engine counts as running only if both running and posture are true; that
                    // state also decides whether a later stop must be confirmed.
                    running = Convert.ToBoolean(data["running"]) && Convert.ToBoolean(data["posture"]); needsStopConfirmation = running;
                    // Polls every 2 s after a 2 s delay.
                    heartbeat = new Timer(delegate {
                        // If a request currently holds the lock, this tick is skipped rather than
                        // queued.
                        if (!Monitor.TryEnter(gate)) return;
                        try {
                            if (exiting || pipe == null) return;
                            var status = Json.Obj(Call("status", null));
                            // Loss is reported only on the transition from running to stopped, not
                            // on every tick while stopped.
                            if (running && !Convert.ToBoolean(status["running"])) { running = false; Host.Proxy.EngineLost(); }
                        } catch { ClosePipe(); Host.Proxy.EngineLost(); }
                        finally { Monitor.Exit(gate); }
                    }, null, 2000, 2000);
                } catch { ClosePipe(); throw; }
            }
        }

        /// <summary>
        /// Callers must hold gate; every caller here does.
        /// </summary>
        object Call(string action, Dictionary<string, object> args) {
            if (pipe == null || !pipe.IsConnected) throw new InvalidOperationException("ENGINE_NOT_READY");
            var request = args == null ? new Dictionary<string, object>() : new Dictionary<string, object>(args);
            // action and id overwrite any same-named keys in args; with sequence at 4, this
            // request gets id 5.
            request["action"] = action; request["id"] = ++sequence;
            var line = Json.Codec.Serialize(request);
            // Requests above 64 KiB of UTF-8 are rejected; replies above 131072 characters close
            // the pipe.
            if (Encoding.UTF8.GetByteCount(line) > 65536) throw new InvalidOperationException("REQUEST_TOO_LARGE");
            writer.WriteLine(line);
            var task = reader.ReadLineAsync();
            // start and stop may take 65 s, other actions 15 s; a timeout closes the pipe, since a
            // late reply would otherwise be read as the answer to the next request.
            if (!task.Wait(action == "start" || action == "stop" ? 65000 : 15000)) { ClosePipe(); throw new InvalidOperationException("ENGINE_REQUEST_TIMEOUT"); }
            var reply = task.Result; if (reply == null || reply.Length > 131072) { ClosePipe(); throw new InvalidOperationException("ENGINE_DISCONNECTED"); }
            var payload = Json.Obj(Json.Codec.DeserializeObject(reply));
            // An id mismatch means the stream is out of step, so the connection is dropped.
            if (Convert.ToInt32(payload["id"]) != sequence) { ClosePipe(); throw new InvalidOperationException("ENGINE_RESPONSE_INVALID"); }
            // An ok:false reply keeps the pipe open and surfaces the backend's code, or a generic
            // code.
            if (!Convert.ToBoolean(payload["ok"])) throw new InvalidOperationException(Json.Str(payload, "code", "ENGINE_REQUEST_FAILED"));
            return Json.Get(payload, "data");
        }
        /// <summary>
        /// Calls Ensure without repair; the stop-confirmation flag is set before start so a failed
        /// start still needs a confirmed stop.
        /// </summary>
        internal void Start() {
            lock (gate) {
                Ensure(false); needsStopConfirmation = true;
                // running becomes true only after the start call returns successfully.
                Call("start", new Dictionary<string, object> { { "engineDir", Updates.EngineDirectory } }); running = true;
            }
        }
        /// <summary>
        /// Sends an HTTP-like path to the engine; the reply envelope has an HTTP status and a body
        /// whose code must be 0.
        /// </summary>
        internal object Request(string path, object body = null) {
            lock (gate) {
                if (!running) throw new InvalidOperationException("ENGINE_NOT_READY");
                var argument = new Dictionary<string, object> { { "path", path } }; if (body != null) argument["body"] = body;
                var responseEnvelope = Json.Obj(Call("request", argument));
                var response = Json.Obj(responseEnvelope["body"]);
                // Success requires both status 200 and body code 0; anything else is logged and
                // turned into an exception.
                if (Convert.ToInt32(responseEnvelope["status"]) != 200 || Convert.ToInt32(response["code"]) != 0) {
                    var message = Json.Str(response, "message", "");
                    RecordRequestFailure(path, Convert.ToInt32(responseEnvelope["status"]), Convert.ToInt32(response["code"]), message);
                    if (message.StartsWith("invalid app, not in whitelist:", StringComparison.Ordinal)) {
                        var names = new List<string>();
                        // For "invalid app, not in whitelist: C:\x\a.exe, a.exe, b.txt" the names
                        // become "a.exe" once; b.txt is dropped because it does not end in .exe.
                        foreach (var raw in message.Substring("invalid app, not in whitelist:".Length).Split(',')) {
                            var name = Path.GetFileName(raw.Trim());
                            if (Regex.IsMatch(name, @"^[^\\/:*?""<>|\r\n]+\.exe$", RegexOptions.IgnoreCase) && !names.Contains(name)) names.Add(name);
                        }
                        throw new InvalidOperationException("APP_PROXY_APP_NOT_WHITELISTED: " + string.Join(", ", names));
                    }
                    throw new InvalidOperationException("ENGINE_REQUEST_FAILED");
                }
                return Json.Get(response, "data");
            }
        }
        /// <summary>
        /// With zero set, port 0 is accepted; otherwise the valid range is 1 to 65535.
        /// </summary>
        internal int Port(string path, object body, bool zero = false) { var response = Json.Obj(Request(path, body)); var port = Convert.ToInt32(response["port"]); if (port < (zero ? 0 : 1) || port > 65535) throw new InvalidOperationException("ENGINE_RESPONSE_INVALID"); return port; }
        /// <summary>
        /// IDs of 0 to 128 word characters or hyphens pass, including empty; when the engine is not
        /// running the id is only stored locally.
        /// </summary>
        internal string Switch(string id) { if (!Regex.IsMatch(id, "^[\\w-]{0,128}$")) throw new InvalidOperationException("INVALID_ACCOUNT"); lock (gate) { if (running) { var response = Json.Obj(Request("/switch_user?user_id=" + Uri.EscapeDataString(id))); if (Json.Str(response, "user_id", "") != id) throw new InvalidOperationException("ENGINE_ACCOUNT_MISMATCH"); } user = id; return id; } }
        /// <summary>
        /// While stopped this returns the locally stored user; while running it asks the engine and
        /// requires a string user_id.
        /// </summary>
        internal string ActiveUser() { lock (gate) { if (!running) return user; var response = Json.Obj(Request("/active_user")); object value; if (!response.TryGetValue("user_id", out value) || !(value is string)) throw new InvalidOperationException("ENGINE_RESPONSE_INVALID"); return (string)value; } }

        /// <summary>
        /// Only asks the engine to stop the app proxy when it is running and has an active user.
        /// </summary>
        internal void StopApp() { lock (gate) { if (running && ActiveUser() != "") Request("/stop_app_proxy", new Dictionary<string, object>()); } }

        /// <summary>
        /// Maps known engine messages to categories for the log; logging errors are swallowed so
        /// they cannot replace the request failure being raised.
        /// </summary>
        static void RecordRequestFailure(string path, int status, int code, string message) { try { var category = message == "no active user, call switch_user first" ? "NO_ACTIVE_USER" : message == "manager not ready" ? "MANAGER_NOT_READY" : message.StartsWith("invalid app, not in whitelist:", StringComparison.Ordinal) ? "APP_NOT_WHITELISTED" : "ENGINE_ERROR"; Host.LogEngineFailure(path, status, code, category); } catch { } }

        internal void Stop() {
            lock (gate) {
                // A connected pipe is told to stop; a lost pipe while a stop is still owed throws,
                // and otherwise the call does nothing.
                if (pipe != null && pipe.IsConnected) { Call("stop", null); running = false; needsStopConfirmation = false; }
                else if (needsStopConfirmation) { throw new InvalidOperationException("ENGINE_STOP_UNCONFIRMED"); }
            }
        }
        /// <summary>
        /// Also clears running, so code that checks running stops sending requests after a
        /// disconnect.
        /// </summary>
        void ClosePipe() { if (heartbeat != null) { heartbeat.Dispose(); heartbeat = null; } if (pipe != null) { pipe.Dispose(); pipe = null; } running = false; }
        /// <summary>
        /// exiting blocks any later Ensure and ends heartbeat ticks; the pipe is closed even if
        /// Stop throws.
        /// </summary>
        public void Dispose() { lock (gate) { exiting = true; try { Stop(); } finally { ClosePipe(); } } }
        Dictionary<string, object> Metadata() { return Json.Obj(Host.Store.Read("forwards", new Dictionary<string, object>())); }
        internal object[] Forwards() {
            lock (gate) {
                // A stopped engine yields an empty list without contacting the backend.
                if (!running) return new object[0];
                var metadata = Metadata(); var output = new List<object>();
                foreach (var raw in (object[])Request("/list_proxy")) {
                    var item = Json.Obj(raw); var port = Convert.ToInt32(item["port"]); var row = Json.Obj(item["proxy"]);
                    // Stored metadata for the key "u1:1080" is copied first; the engine's row then
                    // overwrites matching keys, so live values win.
                    var key = user + ":" + port; var meta = Json.Get(metadata, key) as Dictionary<string, object>;
                    var value = meta != null ? new Dictionary<string, object>(meta) : new Dictionary<string, object>();
                    value["port"] = port; foreach (var pair in row) value[pair.Key] = pair.Value;
                    // proxy_ip falls back to the engine's addr, and missing country, create_time
                    // and id are set to null so every row has the same keys.
                    if (!value.ContainsKey("proxy_ip")) value["proxy_ip"] = Json.Str(row, "addr", "");
                    if (!value.ContainsKey("country")) value["country"] = null; if (!value.ContainsKey("create_time")) value["create_time"] = null; if (!value.ContainsKey("id")) value["id"] = null;
                    output.Add(value);
                }
                return output.ToArray();
            }
        }
        internal object AddForward(Dictionary<string, object> input) {
            lock (gate) {
                if (string.IsNullOrEmpty(user)) throw new InvalidOperationException("INVALID_ACCOUNT");
                // Starts the engine and re-applies the current user before asking it to create the
                // forward on a port it chooses.
                Start(); Switch(user); var config = ProxyController.ProxyConfig(input); var port = Port("/set_proxy", config);
                var metadata = Metadata(); var meta = new Dictionary<string, object>(input); meta["port"] = port; metadata[user + ":" + port] = meta; Host.Store.Write("forwards", metadata);
                // Re-reads the merged list to return the new row; First throws if the engine does
                // not list the new port.
                return Forwards().First(delegate(object item) { return Convert.ToInt32(Json.Obj(item)["port"]) == port; });
            }
        }
        /// <summary>
        /// The engine forward is deleted before its metadata, so a failed engine delete leaves the
        /// stored entry in place.
        /// </summary>
        internal void DeleteForward(int port) { if (port < 1 || port > 65535) throw new InvalidOperationException("INVALID_PROXY_PORT"); lock (gate) { Request("/del_proxy?port=" + port); var metadata = Metadata(); metadata.Remove(user + ":" + port); Host.Store.Write("forwards", metadata); } }
        /// <summary>
        /// At most 1000 ports; they are deleted one at a time, so a failure partway leaves the
        /// earlier deletions done.
        /// </summary>
        internal int DeleteForwards(object ports) { var values = ports as object[]; if (values == null || values.Length > 1000) throw new InvalidOperationException("INVALID_ARGUMENT"); foreach (var raw in values) DeleteForward(Convert.ToInt32(raw)); return values.Length; }
        internal int DeleteByIp(string ip) { return DeleteMatching(delegate(Dictionary<string, object> value) { return Json.Str(value, "proxy_ip", "") == ip; }); }
        /// <summary>
        /// Deletes every forward whose IP is not in the keep list, but never forwards whose source
        /// is dynamic.
        /// </summary>
        internal int ReleaseExcept(object ips) { var values = ips as object[]; if (values == null) throw new InvalidOperationException("INVALID_ARGUMENT"); var keep = new HashSet<string>(values.Select(Json.Text)); return DeleteMatching(delegate(Dictionary<string, object> value) { return Json.Str(value, "source", "") != "dynamic" && !keep.Contains(Json.Str(value, "proxy_ip", "")); }); }
        /// <summary>
        /// Ports are collected into an array first, so deleting does not run while the forward list
        /// is still being enumerated.
        /// </summary>
        int DeleteMatching(Func<Dictionary<string, object>, bool> predicate) { var ports = Forwards().Select(delegate(object item) { return Json.Obj(item); }).Where(predicate).Select(delegate(Dictionary<string, object> value) { return value["port"]; }).ToArray(); return DeleteForwards(ports); }
        internal string CheckProxy(Dictionary<string, object> input) {
            // Only dynamic socks5 inputs can be checked.
            if (Json.Str(input, "source", "") != "dynamic" || Json.Str(input, "protocol", "") != "socks5") throw new InvalidOperationException("INVALID_PROXY_CHECK");
            lock (gate) {
                var checkedUser = user; if (checkedUser == "") throw new InvalidOperationException("INVALID_ACCOUNT");
                // Creates a temporary forward whose metadata is never stored.
                Start(); Switch(checkedUser); var checkPort = Port("/set_proxy", ProxyController.ProxyConfig(input));
                // The temporary forward is deleted in the finally block whether the probe succeeds
                // or fails.
                try {
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("https://ip123.in/ip.json");
                    // The probe goes through the forward on loopback with no redirects and 12 s
                    // timeouts.
                    request.Proxy = new System.Net.WebProxy("127.0.0.1", checkPort); request.AllowAutoRedirect = false; request.Timeout = 12000; request.ReadWriteTimeout = 12000;
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream())) {
                        var envelope = Json.Obj(Json.Codec.DeserializeObject(reader.ReadToEnd())); var ip = Json.Str(envelope, "ip", "");
                        System.Net.IPAddress parsed;
                        // The reply must hold a parseable IP address, and the user must still be
                        // the one captured at the start of the check.
                        if (!System.Net.IPAddress.TryParse(ip, out parsed) || user != checkedUser) throw new InvalidOperationException("INVALID_PROXY_CHECK_RESULT");
                        return ip;
                    }
                } finally { Request("/del_proxy?port=" + checkPort); }
            }
        }
    }
}
