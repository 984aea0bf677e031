/*
 * Runs the helper as a child of the shell: after the parent check it opens the data folder, store,
 * engine and proxy controller, then reads standard input one line at a time and answers each line
 * on its own task. Reply parses the line, Dispatch routes its action, and the result or an error
 * code goes back as one JSON line. Replies and events from Emit share one lock on standard output,
 * so lines never interleave. Open must run before any request, since Dispatch, Store and Log read
 * the properties it sets. Log appends JSON lines to logs/native.log under DataRoot behind a second
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrireTro.Desktop {
    /// <summary>
    /// The helper's entry point: it serves the shell PrireTro.exe, its parent, one JSON object a
    /// line on standard input and output, until the shell closes standard input.
    /// </summary>
    internal static class Host {
        /// <summary>
        /// output serializes every write to standard output, from concurrent reply tasks and from
        /// Emit; logGate serializes appends to native.log.
        /// </summary>
        static readonly object output = new object(), logGate = new object();
        internal static bool Validation { get; private set; }
        internal static string DataRoot { get; private set; }
        internal static ProtectedStore Store { get; private set; }
        internal static Engine Engine { get; private set; }
        internal static ProxyController Proxy { get; private set; }
        internal static int ParentId { get; private set; }

        internal static int Main(string[] args) {
            int index = Array.IndexOf(args, "--parent");
            // A "--parent" flag with no value after it gives an empty string, which ValidateParent
            // judges like any other value; an exception from the check also ends with exit code 2.
            string parent = index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
            // Only the shell may start the helper; any other parent gets nothing served.
            try { if (!Windows.ValidateParent(parent)) return 2; } catch { return 2; }
            // Parsed only after the check, so the check sees the raw argument text.
            ParentId = int.Parse(parent);
            Open(args.Contains("--validation"));
            // Both streams use UTF-8 without a byte order mark, so no mark precedes the first JSON
            // line in either direction; AutoFlush hands each reply to the shell as soon as it is
            // written.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Updates.CheckOnStartup();
            try {
                string line;
                // Requests run side by side, so a slow connect never holds up a business request.
                while ((line = Console.In.ReadLine()) != null) {
                    // The line is copied into a fresh local for the closure. The generation and
                    // the stopwatch are captured when the line is read, not when its task runs, so
                    // a queued request keeps the generation it arrived under, and the time later
                    // given to BusinessHttp includes the wait in the queue.
                    string request = line; int epoch = Proxy.Generation; var arrived = Stopwatch.StartNew();
                    Task.Run(() => Write(Reply(request, epoch, arrived)));
                }
            } finally {
                // Reached once standard input ends; Engine.Dispose still runs if Proxy.Shutdown
                // throws.
                Updates.Cancel();
                try { Proxy.Shutdown(); } catch { } finally { Engine.Dispose(); }
            }
            return 0;
        }
        internal static void Open(bool validation) {
            Validation = validation;
            // Validation runs keep all of their state apart from the installed helper's.
            DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), validation ? Build.DataName + "-validation" : Build.DataName);
            Store = new ProtectedStore(DataRoot); Engine = new Engine(); Proxy = new ProxyController();
        }

        static void Write(string line) { lock (output) Console.Out.WriteLine(line); }
        /// <summary>
        /// Events carry "event" and "payload" keys and no "id" or "ok", so they differ in shape
        /// from replies.
        /// </summary>
        internal static void Emit(string name, object payload) { Write(Json.Codec.Serialize(new Dictionary<string, object> { { "event", name }, { "payload", payload } })); }

        /// <summary>
        /// Answers one request line with one reply line. An InvalidOperationException whose message
        /// starts with an upper-case code is passed on; any other failure is NATIVE_REQUEST_FAILED.
        /// </summary>
        internal static string Reply(string line, int epoch, Stopwatch arrived) {
            // id stays null until the line parses, so a line that is not JSON still gets a reply,
            // with a null id.
            object id = null;
            try {
                var request = Json.Obj(Json.Codec.DeserializeObject(line)); id = Json.Get(request, "id");
                return Json.Codec.Serialize(new Dictionary<string, object> { { "id", id }, { "ok", true }, { "data", Dispatch(Json.Str(request, "action"), request, epoch, arrived) } });
            } catch (Exception error) {
                // A message such as "APP_PROXY_UPSTREAM_INVALID" or "CODE:detail" passes through.
                // "manager not ready", a single letter such as "A" (the pattern needs two
                // characters), or any other exception type, such as a JSON parse failure, becomes
                // NATIVE_REQUEST_FAILED.
                string code = error is InvalidOperationException && Regex.IsMatch(error.Message, "^[A-Z][A-Z0-9_]+(:|$)") ? error.Message : "NATIVE_REQUEST_FAILED";
                return Json.Codec.Serialize(new Dictionary<string, object> { { "id", id }, { "ok", false }, { "error", code } });
            }
        }
        static object Dispatch(string action, Dictionary<string, object> request, int epoch, Stopwatch arrived) {
            // text gives null for a missing or non-string value; flag is true only for a JSON
            // true, so the string "true" or a missing key gives false.
            Func<string, string> text = key => Json.Get(request, key) as string;
            Func<string, bool> flag = key => Json.Get(request, key) is bool && (bool)request[key];
            Func<string, Dictionary<string, object>> obj = key => Json.Obj(Json.Get(request, key));
            switch (action) {
                case "appProxy:state": return Proxy.State();
                case "appProxy:setAccount": return Proxy.SetAccount(text("userId"), epoch);
                case "appProxy:connect": return Proxy.Connect(Json.Get(request, "input"), epoch);
                case "appProxy:disconnect": return Proxy.Disconnect(flag("keep"), epoch);
                case "appProxy:mode": return Proxy.Mode(text("mode"), epoch);
                case "appProxy:apps": return Proxy.Apps(Json.Get(request, "applications"), flag("onlyIfEmpty"), epoch);
                case "appProxy:routes": return Proxy.Routes(Json.Get(request, "routes"), flag("start"), epoch);
                // A missing revision becomes 0 through Convert.ToInt32(null); a non-numeric string
                // throws FormatException, which Reply turns into NATIVE_REQUEST_FAILED.
                case "appProxy:disableRoutes": return Proxy.DisableRoutes(Json.Get(request, "ids"), Convert.ToInt32(Json.Get(request, "revision")), epoch);
                case "appProxy:traffic": return Proxy.Traffic(text("userId"));
                // Actions that return null still get an ok reply, with a null data field.
                case "appProxy:cancel": Proxy.Cancel(); return null;
                case "systemProxy:enable": return Proxy.EnableSystemProxy(obj("options"), epoch);
                case "systemProxy:state": return Windows.ProxyState(text("userId"));
                case "applications:scan": return Windows.Scan();
                case "applications:pick": return Windows.Pick();
                case "applications:dropped": return Windows.Dropped(Json.Get(request, "paths"));
                case "settings:get": return Windows.Settings(null);
                case "settings:update": return Windows.Settings(obj("patch"));
                case "native:openWeb": Windows.OpenWeb(text("url")); return null;
                case "native:openLogs": Windows.OpenDirectory(Path.Combine(DataRoot, "logs")); return null;
                case "prireTroEngine:status": return Engine.Status();
                // Repair forces Ensure, then reports the status that results.
                case "prireTroEngine:repair": Engine.Ensure(true); return Engine.Status();
                // Forward actions run inside WithAccount with the request's generation; when
                // signed out, the tests expect APP_PROXY_OPERATION_CANCELLED here.
                case "forwards:list": return Proxy.WithAccount(epoch, () => Engine.Forwards());
                case "forwards:add": return Proxy.WithAccount(epoch, () => Engine.AddForward(obj("input")));
                case "forwards:delete": return Proxy.WithAccount(epoch, () => Engine.DeleteForwards(Json.Get(request, "ports")));
                case "forwards:deleteByIp": return Proxy.WithAccount(epoch, () => Engine.DeleteByIp(Json.Text(Json.Get(request, "ip"))));
                case "forwards:releaseExcept": return Proxy.WithAccount(epoch, () => Engine.ReleaseExcept(Json.Get(request, "ips")));
                case "forwards:check": return Proxy.WithAccount(epoch, () => Engine.CheckProxy(obj("input")));
                case "http:request": return BusinessHttp.Request(request, arrived.ElapsedMilliseconds);
                case "http:cancel": BusinessHttp.Cancel(text("requestId")); return null;
                case "app:updateState": return Updates.AppState();
                case "app:check": return Updates.CheckApp();
                case "app:install": return Updates.InstallApp();
                case "prireTroEngine:resourceState": return Updates.EngineState();
                case "prireTroEngine:check": return Updates.CheckEngine();
                case "prireTroEngine:apply": return Updates.ApplyEngine();
                case "frontend:manifest": return Updates.FrontendManifest();
                case "frontend:package": return Updates.FrontendPackage();
                // The code matches the pattern in Reply, so the shell receives UNKNOWN_ACTION
                // itself.
                default: throw new InvalidOperationException("UNKNOWN_ACTION");
            }
        }

        internal static void Trace(string step, Action action) { Trace<object>(step, () => { action(); return null; }); }
        internal static T Trace<T>(string step, Func<T> func) {
            var watch = Stopwatch.StartNew();
            // Success and failure are both logged with the elapsed time; a failure logs the
            // exception message as its detail, then rethrows it with its stack intact.
            try { T result = func(); LogStep("native", step, "succeeded", watch.ElapsedMilliseconds, null, null); return result; }
            catch (Exception error) { LogStep("native", step, "failed", watch.ElapsedMilliseconds, null, error.Message); throw; }
        }

        /// <summary>
        /// Keys are the Chinese source text; a missing language or key gives that text without its
        /// "::context" suffix.
        /// </summary>
        internal static string T(string text) {
            // The whole translation table is parsed again on each call, and the language is picked
            // by the two-letter code of the current UI culture.
            var languages = Json.Obj(Json.Codec.DeserializeObject(Build.Translations));
            var table = Json.Get(languages, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) as Dictionary<string, object>;
            int context = text.IndexOf("::", StringComparison.Ordinal);
            // Only the first "::" counts: "Save::menu" with no entry for it returns "Save", and
            // text without "::" returns unchanged.
            return table != null && table.ContainsKey(text) ? Json.Text(table[text]) : context < 0 ? text : text.Substring(0, context);
        }

        internal static void LogStep(string source, string step, string outcome, long milliseconds, string requestId, string detail) { Log(new { kind = "step", source, step, outcome, milliseconds, requestId, detail }); }
        internal static void LogEngineFailure(string path, int status, int code, string category) { Log(new { kind = "engine-failure", path, status, code, category }); }
        internal static void LogUpdate(string kind, string status, string error) { Log(new { kind = "update", update = kind, status, error }); }
        static void Log(object entry) {
            // Logging failures are swallowed, so they never fail the step being logged.
            try {
                // The anonymous object goes out to JSON and back into a dictionary so that a
                // "time" key can be added; "o" gives a round-trip ISO 8601 UTC stamp.
                var line = Json.Obj(Json.Codec.DeserializeObject(Json.Codec.Serialize(entry))); line["time"] = DateTimeOffset.UtcNow.ToString("o");
                // The logs folder is created on every write, so deleting it between writes does
                // not stop logging.
                lock (logGate) { Directory.CreateDirectory(Path.Combine(DataRoot, "logs")); File.AppendAllText(Path.Combine(DataRoot, "logs", "native.log"), Json.Codec.Serialize(line) + "\n"); }
            } catch { }
        }
    }
}
