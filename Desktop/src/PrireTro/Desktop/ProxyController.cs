/*
 * Runs one account's application proxy session under a single lock and a generation counter. Each
 * public operation takes the gate and checks its epoch with Current around every external call. It
 * drives the engine and the Windows system proxy, then saves the account profile and publishes a
 * new state snapshot. Cancel bumps the generation, so slower operations abort at their next check
 * instead of overwriting newer work. A simple session (Connect) sends one application list through
 * one relay port, while an advanced session (Routes) gives each route its own upstream. Stop is
 * the shared teardown used before each reconfiguration and after failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PrireTro.Desktop
{
    internal sealed class ProxyController
    {
        /// <summary>
        /// Every mutating entry point and the guard timer callback take this lock. Cancel and the
        /// Generation getter do not, so a cancel can land while an operation is mid-way.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Epoch counter. Callers capture it before starting and pass it back as epoch. Only Cancel
        /// increments it, through Interlocked, so it can be checked without the gate.
        /// </summary>
        private int generation;
        /// <summary>
        /// Incremented by every Publish and exposed in State. DisableRoutes compares it with the
        /// caller's expected value to reject edits made against an older snapshot.
        /// </summary>
        private int revision;
        /// <summary>
        /// Values set here are idle, connecting, connected and error.
        /// </summary>
        private string status = "idle";
        /// <summary>
        /// Either application or isolation. When sent to the engine, these become app and isolate.
        /// </summary>
        private string mode = "application";
        /// <summary>
        /// Either simple (Connect and Apps) or advanced (Routes). Several guards use it to tell
        /// which kind of connected session is running.
        /// </summary>
        private string acceleratorMode = "simple";
        private string error;
        private object target;
        private Dictionary<string, object> selection;
        /// <summary>
        /// Saved as enabled in the profile. Connect sets it, Disconnect keeps it only when keep is
        /// true, and an advanced rebuild sets it only when at least one process is routed.
        /// </summary>
        private bool restore;
        private object[] applications = new object[0];
        private object[] routes = new object[0];
        private object[] routeInputs = new object[0];
        /// <summary>
        /// Unix time in milliseconds. Publish nulls it whenever status is not connected.
        /// </summary>
        private long? connectedAt;
        private Timer guard;
        /// <summary>
        /// Last connected flag passed to Windows.NotifyConnection, so a notification is sent only
        /// when the flag changes.
        /// </summary>
        private bool notifiedConnected;
        internal int Generation { get { return Volatile.Read(ref generation); } }
        /// <summary>
        /// Checks the epoch and account both before and after work. A result produced across a
        /// Cancel or an account change is therefore discarded with an exception, although any side
        /// effects of work have already happened.
        /// </summary>
        internal object WithAccount(int epoch, Func<object> work)
        {
            lock (gate)
            {
                Current(epoch);
                object result = work();
                Current(epoch);
                return result;
            }
        }
        /// <summary>
        /// Null when no account is selected. Current rejects every operation while it is null or
        /// empty.
        /// </summary>
        internal string UserId { get; private set; }
        /// <summary>
        /// Set from the port the engine returns. Stop clears it, unless StopApp fails after the
        /// proxy was cleared.
        /// </summary>
        internal int? RelayPort { get; private set; }
        /// <summary>
        /// Bumping the generation makes every operation holding an older epoch fail at its next
        /// Current check. Disposing the guard stops it from reapplying the system proxy; the guard is
        /// taken in one step, as Cancel runs off the gate.
        /// </summary>
        internal void Cancel() { Interlocked.Increment(ref generation); Timer current = Interlocked.Exchange(ref guard, null); if (current != null) current.Dispose(); }
        /// <summary>
        /// Throws UPDATE_IN_PROGRESS while an update is applying, otherwise
        /// APP_PROXY_OPERATION_CANCELLED. For example, an operation captured epoch 3, Cancel moves
        /// Generation to 4, and the next Current(3) throws.
        /// </summary>
        private void Current(int epoch)
        {
            if (Updates.IsApplying) throw new InvalidOperationException("UPDATE_IN_PROGRESS");
            if (epoch != Generation || string.IsNullOrEmpty(UserId)) throw new InvalidOperationException("APP_PROXY_OPERATION_CANCELLED");
        }
        /// <summary>
        /// The anonymous object holds the current arrays by reference. systemProxy is always null
        /// here, and lastStopResult is always "command".
        /// </summary>
        internal object State()
        {
            lock (gate) return new { userId = UserId, mode, status, applications, target, relayPort = RelayPort, error, systemProxy = (object)null, tunRepairAvailable = !Host.Validation, restore, lastStopResult = "command", revision, acceleratorMode, connectedAt, routes };
        }
        /// <summary>
        /// Every caller holds the gate. The connection notification runs on the thread pool, so
        /// that call does not run inside the lock.
        /// </summary>
        private void Publish()
        {
            revision++;
            if (status != "connected") connectedAt = null;
            Host.Emit("appProxy:stateChanged", State());
            bool next = status == "connected";
            if (next != notifiedConnected)
            {
                notifiedConnected = next;
                Task.Run(() => Windows.NotifyConnection(next));
            }
        }
        /// <summary>
        /// The store keeps one map for all accounts, keyed by user id.
        /// </summary>
        private Dictionary<string, object> Profiles() { return Json.Obj(Host.Store.Read("proxy-profiles", new Dictionary<string, object>())); }
        /// <summary>
        /// Reads the whole map, replaces only the current user's entry and writes it back. Nothing
        /// is stored when no user is set.
        /// </summary>
        private void Save()
        {
            if (UserId == null) return;
            Dictionary<string, object> profiles = Profiles();
            profiles[UserId] = new { applications, target, mode, acceleratorMode, routes, routeInputs, enabled = restore, selection };
            Host.Store.Write("proxy-profiles", profiles);
        }
        /// <summary>
        /// Accepts null to sign out, or an id of 1 to 128 word characters or hyphens. A stale epoch
        /// returns the current state unchanged.
        /// </summary>
        internal object SetAccount(string user, int epoch)
        {
            lock (gate)
            {
                if (user != null && !Regex.IsMatch(user, @"^[\w-]{1,128}$")) throw new InvalidOperationException("INVALID_ACCOUNT");
                if (epoch != Generation) return State();
                // For the same account, the engine is switched again but the session and settings
                // are kept.
                if (user == UserId) { Host.Engine.Switch(user ?? string.Empty); return State(); }
                Stop();
                // Stop makes external calls without the gate blocking Cancel, so the epoch is
                // checked again before switching.
                if (epoch != Generation) return State();
                Host.Engine.Switch(user ?? string.Empty);
                // All fields are reset first, so keys missing from the profile fall back to these
                // defaults.
                UserId = user; selection = null; target = null; applications = new object[0]; routes = new object[0]; routeInputs = new object[0]; mode = "application"; acceleratorMode = "simple"; restore = false; error = null; status = "idle";
                Dictionary<string, object> profile = user == null ? null : Json.Get(Profiles(), user) as Dictionary<string, object>;
                if (profile != null)
                {
                    applications = Json.Get(profile, "applications") as object[] ?? applications;
                    routes = Json.Get(profile, "routes") as object[] ?? routes;
                    routeInputs = Json.Get(profile, "routeInputs") as object[] ?? routeInputs;
                    target = Json.Get(profile, "target");
                    selection = Json.Get(profile, "selection") as Dictionary<string, object>;
                    // Any stored value other than the recognised one falls back to the default.
                    // For example, "ISOLATION" loads as application.
                    mode = Json.Str(profile, "mode", string.Empty) == "isolation" ? "isolation" : "application";
                    acceleratorMode = Json.Str(profile, "acceleratorMode", string.Empty) == "advanced" ? "advanced" : "simple";
                    // Only a real boolean true restores the session. A string "true" does not.
                    restore = Json.Get(profile, "enabled") is bool && (bool)profile["enabled"];
                    // A saved target whose source is free is dropped together with its selection
                    // and restore flag.
                    if (target is Dictionary<string, object> && Json.Str(Json.Obj(target), "source", "") == "free") { target = null; selection = null; restore = false; }
                }
                Publish(); return State();
            }
        }
        /// <summary>
        /// Returns a new dictionary with exactly the four fields. addr must be host:port or
        /// [ipv6]:port with a port from 1 to 65535. For example, "[::1]:1080" passes, while "h:0"
        /// and "h:70000" fail the numeric check even though they match the pattern.
        /// </summary>
        internal static Dictionary<string, object> ProxyConfig(Dictionary<string, object> input)
        {
            string protocol = Json.Str(input, "protocol", string.Empty), addr = Json.Str(input, "addr", string.Empty);
            string user = Json.Str(input, "user_name", string.Empty), pass = Json.Str(input, "password", string.Empty);
            Match match = Regex.Match(addr, @"^(?:\[[a-fA-F0-9:]+\]|[^\s/:\\?#@]+):(\d{1,5})$");
            // User name and password must be non-blank and at most 4096 characters each.
            if ((protocol != "http" && protocol != "socks5") || !match.Success || int.Parse(match.Groups[1].Value) < 1 || int.Parse(match.Groups[1].Value) > 65535 || user.Trim() == "" || pass.Trim() == "" || user.Length > 4096 || pass.Length > 4096) throw new InvalidOperationException("APP_PROXY_UPSTREAM_INVALID");
            return new Dictionary<string, object>{{"protocol",protocol},{"addr",addr},{"user_name",user},{"password",pass}};
        }
        /// <summary>
        /// Validation only. The target needs a non-empty key and a static or dynamic source, and
        /// the proxy block must pass ProxyConfig.
        /// </summary>
        private static void Target(Dictionary<string, object> input)
        {
            Dictionary<string, object> target = Json.Obj(input["target"]);
            if (Json.Str(target, "key", "") == "" || !new[]{"static","dynamic"}.Contains(Json.Str(target, "source", ""))) throw new InvalidOperationException("APP_PROXY_UPSTREAM_INVALID");
            ProxyConfig(Json.Obj(input["proxy"]));
        }
        /// <summary>
        /// Entries whose enabled flag is not a real true are skipped. The set ignores case, so two
        /// paths that differ only in case count once toward the 200 limit.
        /// </summary>
        private static string[] Rules(object[] apps)
        {
            HashSet<string> rules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> app in apps.Select(Json.Obj).Where(x => Json.Get(x, "enabled") is bool && (bool)x["enabled"]))
            {
                // The path is taken from executablePath, then path, then executable.
                string path = Json.Str(app, "executablePath", Json.Str(app, "path", Json.Str(app, "executable", "")));
                AddRule(rules, path);
                object[] related = Json.Get(app, "relatedExecutablePaths") as object[];
                if (related != null) foreach (object item in related) AddRule(rules, Json.Text(item));
            }
            if (rules.Count > 200) throw new InvalidOperationException("APP_PROXY_ROUTE_LIMIT");
            return rules.ToArray();
        }
        private static void AddRule(HashSet<string> rules, string value)
        {
            // One bad value fails the whole rule set rather than being skipped. For example, a
            // bare "notepad.exe" fails the rooted-path test.
            if (string.IsNullOrWhiteSpace(value) || !value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(value, @"[\0\r\n*?<>""|]") || !Path.IsPathRooted(value)) throw new InvalidOperationException("INVALID_RULES");
            rules.Add(value);
        }
        /// <summary>
        /// Disabled apps pass through unchanged, and an app without a boolean enabled throws. For
        /// an enabled app, details read from its path are merged over the stored entry, but the
        /// stored id and name are kept.
        /// </summary>
        private static object[] Installed(object[] apps)
        {
            // The serialize and deserialize round trip gives the scan result the dictionary and
            // object[] shapes that the cast and Json.Obj expect.
            Dictionary<string, object> scan = Json.Obj(Json.Codec.DeserializeObject(Json.Codec.Serialize(Windows.Scan())));
            object[] known = (object[])scan["items"];
            List<object> output = new List<object>();
            foreach (object value in apps)
            {
                Dictionary<string, object> app = Json.Obj(value);
                if (!(Json.Get(app, "enabled") is bool)) throw new InvalidOperationException("INVALID_RULES");
                if (!(bool)app["enabled"]) { output.Add(app); continue; }
                string identity = Json.Str(app, "identifier", ""), path = Json.Str(app, "executablePath", Json.Str(app, "path", ""));
                try
                {
                    Dictionary<string, object> independent = Windows.ReadApplication(path, null, "", false), merged = new Dictionary<string, object>(app);
                    foreach (KeyValuePair<string, object> item in independent) if (item.Key != "id" && item.Key != "name") merged[item.Key] = item.Value;
                    output.Add(merged);
                }
                catch
                {
                    // Fallback when the path cannot be read: the app must match a scanned item's
                    // identifier, ignoring case. An app with an empty identifier never matches and
                    // ends as APP_PROXY_APPLICATION_NOT_INSTALLED.
                    Dictionary<string, object> match = known.Select(Json.Obj).FirstOrDefault(item => identity != "" && Json.Str(item, "identifier", "").Equals(identity, StringComparison.OrdinalIgnoreCase));
                    if (match == null) throw new InvalidOperationException("APP_PROXY_APPLICATION_NOT_INSTALLED");
                    Dictionary<string, object> merged = new Dictionary<string, object>(app);
                    foreach (KeyValuePair<string, object> item in match) if (item.Key != "id" && item.Key != "name") merged[item.Key] = item.Value;
                    output.Add(merged);
                }
            }
            return output.ToArray();
        }
        /// <summary>
        /// Compares rule file names, not full paths, against the engine whitelist. For example,
        /// C:\A\x.exe checked against [y.exe] leaves x.exe missing.
        /// </summary>
        private static void Whitelist(string[] rules)
        {
            if (rules.Length == 0) return;
            CheckTun();
            // A failed request is treated the same as an unreadable list.
            object[] allowedValue = null; try { allowedValue = Host.Engine.Request("/list_app_whitelist", null) as object[]; } catch { }
            string[] missing = null;
            if (allowedValue != null && allowedValue.Length > 0)
            {
                HashSet<string> allowed = new HashSet<string>(allowedValue.Select(Json.Text), StringComparer.OrdinalIgnoreCase);
                missing = rules.Select(Path.GetFileName).Where(name => !allowed.Contains(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (missing.Length == 0) return;
            }
            string country = Windows.DirectCountry();
            // Missing or unverifiable names are accepted whenever DirectCountry returns a value
            // other than CN. They fail only for CN or null.
            if (country != null && country != "CN") return;
            // missing is still null when the whitelist was unreadable or empty, so that case gets
            // its own error.
            if (missing == null) throw new InvalidOperationException("APP_PROXY_WHITELIST_UNAVAILABLE");
            throw new InvalidOperationException("APP_PROXY_APP_NOT_WHITELISTED: " + string.Join(", ", missing));
        }
        /// <summary>
        /// Fails closed: a request error or a non-boolean enabled both give TUN_CHECK_FAILED, and
        /// enabled true gives TUN_ACTIVE.
        /// </summary>
        private static void CheckTun()
        {
            Dictionary<string, object> value;
            try { value = Json.Obj(Host.Engine.Request("/tun_enabled", null)); }
            catch { throw new InvalidOperationException("APP_PROXY_TUN_CHECK_FAILED"); }
            if (!(Json.Get(value, "enabled") is bool)) throw new InvalidOperationException("APP_PROXY_TUN_CHECK_FAILED");
            if ((bool)value["enabled"]) throw new InvalidOperationException("APP_PROXY_TUN_ACTIVE");
        }
        /// <summary>
        /// Accepts only a non-empty array of plain file names. Untrimmed, dot, over-long,
        /// separator, control or wildcard entries reject the whole list. Duplicates that differ
        /// only in case collapse, and the 200 cap is checked as names are added.
        /// </summary>
        internal static string[] ReadSimpleApplications(object value)
        {
            object[] list = value as object[];
            if (list == null || list.Length == 0) throw new InvalidOperationException("APP_PROXY_WHITELIST_UNAVAILABLE");
            HashSet<string> applications = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object entry in list)
            {
                string name = entry as string;
                if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name.Length > 255 || name == "." || name == ".." || Regex.IsMatch(name, @"[\\/:\x00-\x1f*?""<>|]")) throw new InvalidOperationException("APP_PROXY_WHITELIST_UNAVAILABLE");
                applications.Add(name);
                if (applications.Count > 200) throw new InvalidOperationException("APP_PROXY_ROUTE_LIMIT");
            }
            return applications.ToArray();
        }
        private static string[] SimpleApplications()
        {
            object value;
            try { value = Host.Engine.Request("/list_app_whitelist", null); }
            catch { throw new InvalidOperationException("APP_PROXY_WHITELIST_UNAVAILABLE"); }
            return ReadSimpleApplications(value);
        }
        /// <summary>
        /// With null input, the saved selection is reused. The applications routed are the engine's
        /// whitelist names, not the configured applications list. Each step is traced under a label
        /// and followed by an epoch check, so a Cancel stops the sequence at the next step.
        /// </summary>
        internal object Connect(object input, int epoch)
        {
            lock (gate)
            {
                Current(epoch);
                // An advanced session must be stopped first. A connected simple session is simply
                // replaced.
                if (acceleratorMode == "advanced" && status == "connected") throw new InvalidOperationException("APP_PROXY_STOP_OTHER_MODE");
                Dictionary<string, object> next = input == null ? selection : Json.Obj(input);
                if (next == null) throw new InvalidOperationException("APP_PROXY_UPSTREAM_INVALID");
                Host.Trace("validate-target", () => Target(next));
                // connecting is published before any engine call, so listeners see the attempt
                // even if it fails.
                status = "connecting"; error = null; Publish();
                try
                {
                    Host.Trace("ensure-service", () => Host.Engine.Ensure(false)); Current(epoch);
                    Host.Trace("start-engine", () => Host.Engine.Start()); Current(epoch);
                    Host.Trace("switch-user", () => Host.Engine.Switch(UserId)); Current(epoch);
                    Host.Trace("check-tun", () => CheckTun()); Current(epoch);
                    string[] rules = Host.Trace("check-whitelist", () => SimpleApplications()); Current(epoch);
                    Host.Trace("stop-previous-proxy", () => Stop()); Current(epoch);
                    Host.Trace("configure-upstream", () => Host.Engine.Port("/set_app_proxy", ProxyConfig(Json.Obj(next["proxy"])), true)); Current(epoch);
                    // The port returned when setting the applications becomes the relay port for
                    // the system proxy and the guard.
                    int port = Host.Trace("configure-applications", () => Host.Engine.Port("/set_app_proxy_apps", new { apps = rules }, false)); Current(epoch);
                    Host.Trace("configure-mode", () => Host.Engine.Port("/set_proxy_mode", new { mode = mode == "isolation" ? "isolate" : "app" }, false)); Current(epoch);
                    Host.Trace("apply-system-proxy", () => Windows.ApplyProxy(port)); Current(epoch);
                    // Commits only after every step has succeeded. restore becomes true, so the
                    // saved profile reconnects the selection on the next SetAccount. The guard
                    // starts last.
                    selection = next; target = next["target"]; RelayPort = port; status = "connected"; acceleratorMode = "simple"; restore = true; connectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); Save(); Publish(); Guard(epoch); return State();
                }
                catch
                {
                    // A cleanup failure is recorded in error, but the original exception is the
                    // one rethrown.
                    try { Host.Trace("cleanup-proxy", () => Stop()); }
                    catch { error = "APP_PROXY_SYSTEM_PROXY_CLEANUP_FAILED"; }
                    // A cancelled attempt leaves status alone, so it cannot overwrite state
                    // written by newer work.
                    if (epoch == Generation) { status = "error"; error = error ?? "APP_PROXY_CONNECT_FAILED"; Publish(); }
                    throw;
                }
            }
        }
        /// <summary>
        /// The timer first fires after 1.5 s and then repeats every 1.5 s. A tick is skipped while
        /// the gate is busy rather than waiting. It does nothing once the epoch is stale, the
        /// session is not a connected simple one, or no port is set.
        /// </summary>
        private void Guard(int epoch)
        {
            Timer previous = Interlocked.Exchange(ref guard, null); if (previous != null) previous.Dispose();
            guard = new Timer(delegate
            {
                if (!Monitor.TryEnter(gate)) return;
                try
                {
                    if (epoch != Generation || status != "connected" || acceleratorMode != "simple" || RelayPort == null) return;
                    var snapshot = Windows.ProxySnapshot();
                    if (!(bool)snapshot["enabled"] || Json.Str(snapshot, "server", "") != "127.0.0.1:" + RelayPort.Value) Windows.ApplyProxy(RelayPort.Value);
                }
                catch { Cancel(); try { Stop(); } catch { } status = "error"; error = "APP_PROXY_SYSTEM_PROXY_FAILED"; Publish(); }
                finally { Monitor.Exit(gate); }
            }, null, 1500, 1500);
        }
        /// <summary>
        /// Shared teardown; it never changes status. Both the proxy clear and StopApp are attempted
        /// even when the first one throws.
        /// </summary>
        private void Stop()
        {
            Timer current = Interlocked.Exchange(ref guard, null); if (current != null) current.Dispose();
            Exception cleanup = null;
            try { Windows.ClearOwnedProxy(); } catch (Exception error) { cleanup = error; }
            try { Host.Engine.StopApp(); }
            catch { if (cleanup == null) throw; }
            RelayPort = null;
            if (cleanup != null) throw new InvalidOperationException("APP_PROXY_SYSTEM_PROXY_CLEANUP_FAILED");
        }
        /// <summary>
        /// Checks only the epoch, not Current, so a disconnect works without an account or during
        /// an update. restore survives only when keep is true and restore was already set.
        /// </summary>
        internal object Disconnect(bool keep, int epoch)
        {
            lock (gate)
            {
                if (epoch != Generation) throw new InvalidOperationException("APP_PROXY_OPERATION_CANCELLED");
                restore = keep && restore;
                try { Stop(); status = "idle"; error = null; Save(); Publish(); return State(); }
                catch { status = "error"; error = "APP_PROXY_SYSTEM_PROXY_CLEANUP_FAILED"; Publish(); throw; }
            }
        }
        /// <summary>
        /// The value is validated before taking the lock. The engine is told only while connected;
        /// otherwise the mode is stored for the next connect.
        /// </summary>
        internal object Mode(string value, int epoch)
        {
            if (value != "application" && value != "isolation") throw new InvalidOperationException("INVALID_PROXY_MODE");
            lock (gate)
            {
                Current(epoch);
                if (status == "connected") { Host.Engine.Port("/set_proxy_mode", new { mode = value == "isolation" ? "isolate" : "app" }, false); Current(epoch); }
                mode = value; Save(); Publish(); return State();
            }
        }
        /// <summary>
        /// Replaces the configured applications: at most 200, with unique ids, a boolean enabled
        /// and a non-blank name. With onlyIfEmpty, it only seeds an empty list.
        /// </summary>
        internal object Apps(object value, bool onlyIfEmpty, int epoch)
        {
            lock (gate)
            {
                Current(epoch);
                object[] list = value as object[];
                if (list == null || list.Length > 200) throw new InvalidOperationException("INVALID_RULES");
                if (onlyIfEmpty && applications.Length > 0) return State();
                HashSet<string> ids = new HashSet<string>();
                foreach (Dictionary<string, object> app in list.Select(Json.Obj))
                    if (!ids.Add(Json.Str(app, "id", "")) || !(Json.Get(app, "enabled") is bool) || Json.Str(app, "name", "").Trim() == "") throw new InvalidOperationException("INVALID_RULES");
                Dictionary<string, Dictionary<string, object>> previous = applications.Select(Json.Obj).ToDictionary(app => Json.Str(app, "id", ""));
                // Changed means a new id, or an enabled entry that was previously disabled or has
                // a different executablePath. Only those entries pay for the install, engine and
                // whitelist checks.
                object[] changed = list.Select(Json.Obj).Where(app => !previous.ContainsKey(Json.Str(app, "id", "")) || ((bool)app["enabled"] && (!(bool)previous[Json.Str(app, "id", "")]["enabled"] || Json.Str(app, "executablePath", "") != Json.Str(previous[Json.Str(app, "id", "")], "executablePath", "")))).ToArray();
                if (changed.Length > 0)
                {
                    Installed(changed); Host.Engine.Ensure(false); Current(epoch); Host.Engine.Start(); Current(epoch); Host.Engine.Switch(UserId); Current(epoch);
                    Whitelist(Rules(changed)); Current(epoch);
                }
                // Rule paths are checked for the whole list even when nothing changed, so a bad
                // path throws before anything is stored.
                Rules(list);
                // Only a simple session routes the configured applications; an advanced one keeps its
                // routes.
                if (status == "connected" && acceleratorMode == "simple")
                {
                    try
                    {
                        int port = Host.Engine.Port("/set_app_proxy_apps", new { apps = Rules(list) }, true); Current(epoch);
                        // A port of 0 is handled by stopping the session and leaving it idle, with
                        // restore off.
                        if (port == 0) { Stop(); status = "idle"; restore = false; }
                        else { Host.Engine.Port("/set_proxy_mode", new { mode = mode == "isolation" ? "isolate" : "app" }, false); Current(epoch); Windows.ApplyProxy(port); Current(epoch); RelayPort = port; }
                    }
                    catch
                    {
                        // Teardown errors are swallowed so the original failure is what
                        // propagates.
                        try { Stop(); } catch { }
                        if (epoch == Generation) { status = "error"; Publish(); }
                        throw;
                    }
                }
                // The list is stored only after every engine step has succeeded.
                Current(epoch); applications = list; Save(); Publish(); return State();
            }
        }
        /// <summary>
        /// Stores route definitions, and when start is set or an advanced session is running,
        /// rebuilds that session from them. Each enabled route expands to the installed apps whose
        /// presetId equals its applicationId. Every resulting executable file name gets that
        /// route's upstream proxy.
        /// </summary>
        internal object Routes(object value, bool start, int epoch)
        {
            lock (gate)
            {
                Current(epoch);
                object[] list = value as object[];
                if (list == null || list.Length > 200) throw new InvalidOperationException("APP_PROXY_ROUTES_INVALID");
                HashSet<string> ids = new HashSet<string>(); List<object> output = new List<object>(); List<object> process = new List<object>(); HashSet<string> claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool active = status == "connected" && acceleratorMode == "advanced";
                bool requested = start || active;
                Dictionary<string, object>[] installed = new Dictionary<string, object>[0];
                if (requested)
                {
                    Dictionary<string, object> scan = Json.Obj(Json.Codec.DeserializeObject(Json.Codec.Serialize(Windows.Scan())));
                    installed = ((object[])scan["items"]).Select(Json.Obj).ToArray();
                    Current(epoch);
                }
                foreach (Dictionary<string, object> route in list.Select(Json.Obj))
                {
                    string id = Json.Str(route, "id", ""), application = Json.Str(route, "applicationId", "");
                    if (!Regex.IsMatch(id, @"^[\w-]{1,128}$") || !ids.Add(id) || string.IsNullOrWhiteSpace(application) || !(Json.Get(route, "enabled") is bool)) throw new InvalidOperationException("APP_PROXY_ROUTES_INVALID");
                    bool enabled = (bool)route["enabled"];
                    // status is reported as running for enabled routes whenever a rebuild is
                    // requested. It is set before the engine calls run.
                    output.Add(new Dictionary<string, object>{{"id",id},{"applicationId",application},{"enabled",enabled},{"target",Json.Get(route, "target")},{"status",enabled && requested ? "running" : "idle"}});
                    if (!enabled || !requested) continue;
                    Dictionary<string,object> input = Json.Obj(Json.Get(route, "input")); Target(input);
                    // The key in the route's input target must equal the key of the target the
                    // route displays.
                    if (Json.Str(Json.Obj(input["target"]), "key", "") != Json.Str(Json.Obj(route["target"]), "key", "")) throw new InvalidOperationException("APP_PROXY_ROUTES_INVALID");
                    object[] candidates = installed.Where(app => Json.Str(app, "presetId", "") == application).Select(app => { var copy = new Dictionary<string, object>(app); copy["enabled"] = true; return (object)copy; }).ToArray();
                    if (candidates.Length == 0) throw new InvalidOperationException("APP_PROXY_APPLICATION_NOT_INSTALLED");
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string rule in Rules(Installed(candidates)))
                    {
                        string name = Path.GetFileName(rule);
                        // The same file name found twice within one route counts once. Only a name
                        // claimed by two different routes is a conflict.
                        if (!names.Add(name)) continue;
                        if (!claimed.Add(name)) throw new InvalidOperationException("APP_PROXY_ROUTE_PATH_CONFLICT");
                        process.Add(new { app = name, enabled = true, proxy = ProxyConfig(Json.Obj(input["proxy"])) });
                    }
                }
                // The cap counts processes, not routes. For example, 150 routes with 2 executables
                // each give 300 processes and fail.
                if (process.Count > 200) throw new InvalidOperationException("APP_PROXY_ROUTE_LIMIT");
                Current(epoch);
                if (requested)
                {
                    // A connected simple session blocks starting advanced mode until it is
                    // stopped.
                    if (status == "connected" && !active) throw new InvalidOperationException("APP_PROXY_STOP_OTHER_MODE");
                    try
                    {
                        Stop(); Current(epoch); Host.Engine.Ensure(false); Current(epoch); Host.Engine.Start(); Current(epoch); Host.Engine.Switch(UserId); Current(epoch);
                        Whitelist(claimed.ToArray()); Current(epoch);
                        int port = Host.Engine.Port("/set_advanced_proxy", new { apps = process }, true); Current(epoch);
                        if (process.Count > 0) { Host.Engine.Port("/set_proxy_mode", new { mode = "app" }, false); Current(epoch); status = "connected"; RelayPort = port; connectedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
                        else { Stop(); status = "idle"; }
                        // Advanced mode clears the simple session's target and selection and
                        // forces application mode.
                        restore = process.Count > 0; acceleratorMode = "advanced"; mode = "application"; target = null; selection = null;
                    }
                    catch
                    {
                        try { Stop(); } catch { }
                        if (epoch == Generation) { status = "error"; error = "APP_PROXY_ROUTES_FAILED"; Publish(); }
                        throw;
                    }
                }
                // Routes are stored even when no rebuild is requested, so edits made without start
                // are kept for later.
                Current(epoch); routes = output.ToArray(); routeInputs = list; Save(); Publish(); return State();
            }
        }
        /// <summary>
        /// Compares against revision to reject edits made against a stale snapshot; for example,
        /// expected 7 with revision 8 is cancelled. The stored inputs are copied through a
        /// serialize and deserialize round trip so routeInputs is not modified before Routes
        /// accepts the list.
        /// </summary>
        internal object DisableRoutes(object value, int expected, int epoch)
        {
            lock (gate)
            {
                Current(epoch);
                if (expected != revision) throw new InvalidOperationException("APP_PROXY_OPERATION_CANCELLED");
                HashSet<string> ids = new HashSet<string>((value as object[] ?? new object[0]).Select(Json.Text));
                object[] next = (object[])Json.Codec.DeserializeObject(Json.Codec.Serialize(routeInputs));
                foreach (Dictionary<string, object> route in next.Select(Json.Obj)) if (ids.Contains(Json.Str(route, "id", ""))) route["enabled"] = false;
                return Routes(next, status == "connected" && acceleratorMode == "advanced", epoch);
            }
        }
        /// <summary>
        /// Returns null for a different user or an engine that is not ready. Each of the four
        /// counters must be finite, non-negative and at most 2^53−1, the largest integer a double
        /// holds exactly. The raw map is returned as it is.
        /// </summary>
        internal object Traffic(string user)
        {
            lock (gate)
            {
                if (user != UserId || !Host.Engine.Ready) return null;
                Dictionary<string, object> raw = Json.Obj(Host.Engine.Request("/traffic_stats", null));
                string[] fields = new[] { "download_bytes_total", "upload_bytes_total", "download_bytes_per_second", "upload_bytes_per_second" };
                foreach (string name in fields)
                {
                    double value = Convert.ToDouble(raw[name]);
                    if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 9007199254740991) throw new InvalidOperationException("ENGINE_TRAFFIC_STATS_INVALID");
                }
                return raw;
            }
        }
        /// <summary>
        /// The port and proxy_ip must match one of the engine's existing forwards for the current
        /// user. Status is not changed and the guard is not started.
        /// </summary>
        internal object EnableSystemProxy(Dictionary<string, object> options, int epoch)
        {
            lock (gate)
            {
                Current(epoch);
                if (Json.Str(options, "userId", "") != UserId) throw new InvalidOperationException("INVALID_ACCOUNT");
                int port = Convert.ToInt32(Json.Get(options, "port")); string ip = Json.Str(options, "proxy_ip", "");
                if (!Host.Engine.Forwards().Select(Json.Obj).Any(value => Convert.ToInt32(value["port"]) == port && Json.Str(value, "proxy_ip", "") == ip)) throw new InvalidOperationException("INVALID_PROXY_RESOURCE");
                Windows.ApplyProxy(port); Current(epoch); RelayPort = port;
                Host.Emit("systemProxy:stateChanged", Windows.ProxyState(UserId)); return Windows.ProxyState(UserId);
            }
        }
        /// <summary>
        /// The epoch is captured after this Cancel, so the queued cleanup runs only if no further
        /// cancel has happened. Clearing the proxy there is best-effort.
        /// </summary>
        internal void EngineLost()
        {
            Cancel();
            int epoch = Generation;
            Task.Run(() => { lock (gate) { if (epoch != Generation) return; try { Windows.ClearOwnedProxy(); } catch { } RelayPort = null; status = "error"; error = "ENGINE_DISCONNECTED"; Publish(); } });
        }
        /// <summary>
        /// Cancel comes first so in-flight operations abort. If Stop throws, the engine stop is
        /// skipped and no state is published.
        /// </summary>
        internal void Shutdown() { Cancel(); lock (gate) { Stop(); Host.Engine.Stop(); } }
        /// <summary>
        /// On success, restore is saved as false, so the session is not reconnected from the
        /// profile. On failure, ENGINE_STOP_UNCONFIRMED is published and the error is rethrown.
        /// </summary>
        internal void StopForUpdate()
        {
            Cancel();
            lock (gate)
            {
                try { Stop(); Host.Engine.Stop(); restore = false; status = "idle"; error = null; Save(); Publish(); Host.Emit("systemProxy:stateChanged", Windows.ProxyState(UserId)); }
                catch { status = "error"; error = "ENGINE_STOP_UNCONFIRMED"; Publish(); throw; }
            }
        }
    }
}
