/*
 * Downloads, verifies and stages new desktop installers and engine packages, and publishes their
 * progress as two state objects. Every public entry point takes the shared gate lock and calls
 * Restore once to reload pending work from the host store. It then publishes a new state through
 * App or Engine and hands the long work to a background worker through StartWorker; the busy flag
 * allows one worker at a time. The check paths fetch a published hash or manifest, download within
 * size limits, compare SHA-512 values and write files under the data root. The apply and install
 * paths check those files again, stop the proxy, and then switch the engine record or start the
 * installer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;

namespace PrireTro.Desktop {
 internal static class Updates {
  /// <summary>
  /// Every engine archive must contain these three files. They are also used to compare the
  /// installed folder with a new package and to decide whether a recorded engine folder can be
  /// used.
  /// </summary>
  static readonly object gate = new object(); static readonly string[] engineFiles = new[] { "PrireTroEngine.exe", "WinDivert.dll", "WinDivert64.sys" };
  /// <summary>
  /// These are the last published state objects, returned by AppState and EngineState. They are
  /// replaced whole on each change, never edited in place.
  /// </summary>
  static object appState = new { status = "idle" }, engineState = new { status = "idle", source = "bundled" };
  /// <summary>
  /// The two status strings mirror the status of the latest states, so a change is logged once and
  /// CheckApp or CheckEngine can tell whether the running worker is theirs. The downloaded fields
  /// describe the staged installer, and pendingEngine is the folder of a verified engine that has
  /// not been applied yet.
  /// </summary>
  static string appStatus = "idle", engineStatus = "idle", downloadedInstaller, downloadedVersion, downloadedHash, pendingEngine;
  /// <summary>
  /// restored makes Restore run once and busy marks a running worker. closed is read by workers
  /// outside the lock. applying is an int so Interlocked can set it. One revision counter serves
  /// both state kinds, so each emitted state is numbered above every earlier one of either kind.
  /// </summary>
  static bool restored, busy; static volatile bool closed; static int applying; static long revision;
  /// <summary>
  /// Cancel cancels this token, which aborts running downloads and the checks between steps.
  /// </summary>
  static readonly CancellationTokenSource lifetime = new CancellationTokenSource();
  /// <summary>
  /// This is nonzero from ApplyEngine or InstallApp until their worker's finally block clears it.
  /// </summary>
  internal static bool IsApplying { get { return Volatile.Read(ref applying) != 0; } }
  internal static bool HasAppUpdate { get { lock (gate) { Restore(); return downloadedInstaller != null; } } }
  /// <summary>
  /// A stored engine record is used only if it was written for this exact build version, its hash
  /// is well formed and all three files exist. Otherwise the engine beside the executable is used.
  /// For example, after an app update, a record tagged with the older appVersion is ignored.
  /// </summary>
  internal static string EngineDirectory {
   get {
    var current = Host.Store.Read("engine-resource", null) as Dictionary<string, object>;
    var sha = current == null ? "" : Json.Str(current, "sha512", "");
    if (current != null && Json.Str(current, "appVersion", "") == Build.Version && ValidHash(sha)) {
     string folder = EngineFolder(sha);
     if (engineFiles.All(f => File.Exists(Path.Combine(folder, f)))) return folder;
    }
    return AppDomain.CurrentDomain.BaseDirectory;
   }
  }
  /// <summary>
  /// A valid hash is exactly 128 lowercase hex digits, the form FileHash and Hash produce. Because
  /// the hash doubles as a folder name, this also limits folder names to hex.
  /// </summary>
  static bool ValidHash(string hash) { return Regex.IsMatch(hash ?? "", "^[a-f0-9]{128}$"); }
  static string EngineFolder(string sha) { return Path.Combine(Host.DataRoot, "priretro-engine", "x64", sha); }
  /// <summary>
  /// CheckAppCore requires the manifest's path to equal this name, so a test build never accepts a
  /// release installer and a release build never accepts a test one.
  /// </summary>
  static string InstallerName { get { return Build.Test ? "AI_LINKER_Dev_x64.exe" : "AI_LINKER_x64.exe"; } }
  /// <summary>
  /// Produces lowercase hex without dashes so the result compares directly with stored and
  /// published hashes.
  /// </summary>
  static string FileHash(string path) { using (SHA512 hash = SHA512.Create()) using (var stream = File.OpenRead(path)) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
  static string Hash(byte[] value) { using (SHA512 hash = SHA512.Create()) return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
  /// <summary>
  /// The caller must hold gate. After a restart, a pending engine is offered again only if it was
  /// recorded for this build and its zip still exists. An app update is offered only if its version
  /// is strictly newer, has three numeric parts and its file exists; for example, a stored 1.2.3
  /// against build 1.2.3 is ignored. File contents are not hashed here; ApplyEngine and InstallApp
  /// do that before use.
  /// </summary>
  static void Restore() {
   if (restored) return; restored = true;
   var pending = Host.Store.Read("engine-pending", null) as Dictionary<string, object>;
   var pendingHash = pending == null ? "" : Json.Str(pending, "sha512", "");
   if (pending != null && Json.Str(pending, "appVersion", "") == Build.Version && ValidHash(pendingHash) && File.Exists(Path.Combine(EngineFolder(pendingHash), "PrireTroEngine.zip"))) { pendingEngine = EngineFolder(pendingHash); Engine(new { status = "downloaded", source = "remote", sha512 = pendingHash, applyNow = true }); }
   var pendingApp = Host.Store.Read("app-update", null) as Dictionary<string, object>;
   Version installedAppVersion, pendingAppVersion;
   var version = pendingApp == null ? "" : Json.Str(pendingApp, "version", ""); var hash = pendingApp == null ? "" : Json.Str(pendingApp, "sha512", "");
   if (Version.TryParse(version, out pendingAppVersion) && Version.TryParse(Build.Version, out installedAppVersion) && pendingAppVersion > installedAppVersion && Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") && ValidHash(hash)) {
    string file = Path.Combine(Host.DataRoot, "updates", version, InstallerName);
    if (File.Exists(file)) { downloadedInstaller = file; downloadedVersion = version; downloadedHash = hash; App(new { status = "downloaded", updateInfo = new { version = version }, applyNow = true }); }
   }
  }
  internal static object AppState() { lock (gate) { Restore(); return appState; } }
  internal static object EngineState() { lock (gate) { Restore(); return engineState; } }
  /// <summary>
  /// The serialize and deserialize round trip turns the anonymous object into a dictionary so
  /// revision can be added. A log entry is written only when status changes, so repeated
  /// downloading progress is not logged. The gate lock is reentrant, so callers already holding it
  /// are fine.
  /// </summary>
  static void App(object value) {
   lock (gate) { var item = Json.Obj(Json.Codec.DeserializeObject(Json.Codec.Serialize(value))); item["revision"] = revision = revision + 1; if (Json.Str(item, "status", "") != appStatus) Host.LogUpdate("app", Json.Str(item, "status", ""), Json.Str(item, "error", null)); appStatus = Json.Str(item, "status", ""); appState = item; Host.Emit("app:updateState", item); }
  }
  static void Engine(object value) {
   lock (gate) { var item = Json.Obj(Json.Codec.DeserializeObject(Json.Codec.Serialize(value))); item["revision"] = revision = revision + 1; if (Json.Str(item, "status", "") != engineStatus) Host.LogUpdate("engine", Json.Str(item, "status", ""), Json.Str(item, "error", null)); engineStatus = Json.Str(item, "status", ""); engineState = item; Host.Emit("prireTroEngine:resourceState", item); }
  }
  internal static void Cancel() { lock (gate) { closed = true; lifetime.Cancel(); } }
  /// <summary>
  /// Callers hold gate. busy is set before the task starts, so a second request made right after
  /// sees it. The finally block clears busy and applying whatever happens. Cancellation exits
  /// quietly, and the work bodies catch their own other errors.
  /// </summary>
  static void StartWorker(Action work) {
   busy = true; Task.Run(() => { try { work(); } catch (OperationCanceledException) { } finally { lock (gate) { busy = false; Interlocked.Exchange(ref applying, 0); } } });
  }
  internal static void CheckOnStartup() {
   // The engine check runs before the app check in the same worker, so busy stays set across both.
   // The app stage is skipped if Cancel ran in between.
   lock (gate) { if (Host.Validation || Build.Source || closed) return; Restore(); Engine(new { status = "checking" }); StartWorker(delegate { CheckEngineCore(); lock (gate) { if (closed) return; App(new { status = "checking" }); } CheckAppCore(); }); }
  }
  /// <summary>
  /// Native error 1223 becomes UPDATE_CANCELLED. An InvalidOperationException whose message is an
  /// upper-case code passes through unchanged. Anything else, such as an IOException, becomes the
  /// fallback, for example ENGINE_UPDATE_FAILED.
  /// </summary>
  static string ErrorCode(Exception error, string fallback) {
   var native = error as System.ComponentModel.Win32Exception;
   if (native != null && native.NativeErrorCode == 1223) return "UPDATE_CANCELLED";
   return error is InvalidOperationException && Regex.IsMatch(error.Message, "^[A-Z][A-Z0-9_]+$") ? error.Message : fallback;
  }
  /// <summary>
  /// An unknown length (ContentLength of -1) is clamped to a total of 0. Percent then stays at 0
  /// until the finished call reports 100. With a known length, 50 of 200 bytes gives 25.
  /// </summary>
  static object Progress(long transferred, long total, double seconds, bool finished) {
   return new { transferred = transferred, total = Math.Max(0, total), delta = 0, percent = total > 0 ? Math.Min(100, 100.0 * transferred / total) : (finished ? 100 : 0), bytesPerSecond = seconds > 0 ? transferred / seconds : 0.0 };
  }
  /// <summary>
  /// Redirects, proxy and cache are all disabled, and the call fails at once if Cancel has already
  /// run.
  /// </summary>
  static byte[] Download(string url, int limit, Action<object> progress = null) { lifetime.Token.ThrowIfCancellationRequested();
   var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.Proxy = null;
   request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
   // Aborting the request on cancel unblocks a read that would otherwise wait for the timeout.
   using (CancellationTokenRegistration cancelRequest = lifetime.Token.Register(request.Abort))
   using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (Stream stream = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream()) {
    // An unknown length of -1 passes this check. The loop below enforces the limit on the bytes
    // actually received.
    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidOperationException("UPDATE_DOWNLOAD_FAILED");
    // Progress is reported at most every 100 ms, plus once at the start and once at the end.
    var watch = System.Diagnostics.Stopwatch.StartNew(); long emitted = 0; if (progress != null) progress(Progress(0, response.ContentLength, 0, false));
    byte[] buffer = new byte[65536]; int count;
    // The limit is checked before writing: with a 1024 limit, 1000 bytes held plus a 100-byte
    // chunk throws UPDATE_TOO_LARGE.
    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { lifetime.Token.ThrowIfCancellationRequested(); if (memory.Length + count > limit) throw new InvalidOperationException("UPDATE_TOO_LARGE"); memory.Write(buffer, 0, count); if (progress != null && watch.ElapsedMilliseconds - emitted >= 100) { progress(Progress(memory.Length, response.ContentLength, watch.Elapsed.TotalSeconds, false)); emitted = watch.ElapsedMilliseconds; } }
    // A short body is detected only when the server sent a length.
    if (response.ContentLength >= 0 && memory.Length != response.ContentLength) throw new InvalidOperationException("UPDATE_DOWNLOAD_INCOMPLETE");
    if (progress != null) progress(Progress(memory.Length, response.ContentLength, watch.Elapsed.TotalSeconds, true));
    return memory.ToArray();
   }
  }
  /// <summary>
  /// An archive may hold at most four entries: the three required files plus an optional contract
  /// JSON. Entries inside folders, unknown names, duplicates and any entry declaring more than 150
  /// MiB (157286400 = 150 × 1024 × 1024) are rejected.
  /// </summary>
  static Dictionary<string, byte[]> ReadEngine(byte[] bytes) {
   var files = new Dictionary<string, byte[]>();
   using (ZipArchive archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
    if (archive.Entries.Count > 4) throw new InvalidOperationException("ENGINE_FILES_INVALID");
    foreach (ZipArchiveEntry entry in archive.Entries) {
     if (entry.FullName != entry.Name || (!engineFiles.Contains(entry.Name) && entry.Name != "PrireTroEngine.contract.json") || files.ContainsKey(entry.Name) || entry.Length > 157286400) throw new InvalidOperationException("ENGINE_FILES_INVALID");
     using (Stream item = entry.Open(), memory = new MemoryStream()) { item.CopyTo(memory); files.Add(entry.Name, ((MemoryStream)memory).ToArray()); }
    }
   }
   // Each required file must be present; the contract file may be absent.
   if (engineFiles.Any(name => !files.ContainsKey(name))) throw new InvalidOperationException("ENGINE_FILES_MISSING");
   return files;
  }
  /// <summary>
  /// The manifest is capped at 16 KiB. The strict UTF-8 decoder throws on invalid bytes instead of
  /// replacing them.
  /// </summary>
  internal static string FrontendManifest() {
   if (Build.Source || Host.Validation) throw new InvalidOperationException("FRONTEND_UPDATE_UNAVAILABLE");
   return new UTF8Encoding(false, true).GetString(Download("https://downloads.example/assets/app/prod/frontend/latest.json", 16384));
  }
  /// <summary>
  /// The package is capped at 64 MiB and saved under a random id with a .download suffix in a
  /// per-build folder. CreateNew refuses an existing file. The caller gets the id and must find and
  /// check the file itself; no hash is compared here.
  /// </summary>
  internal static string FrontendPackage() {
   if (Build.Source || Host.Validation) throw new InvalidOperationException("FRONTEND_UPDATE_UNAVAILABLE");
   byte[] bytes = Download("https://downloads.example/assets/app/prod/frontend/frontend.pack", 67108864);
   lifetime.Token.ThrowIfCancellationRequested();
   string folder = Path.Combine(Host.DataRoot, "frontend-updates", "v2", Build.Version);
   Directory.CreateDirectory(folder);
   string id = Guid.NewGuid().ToString("N");
   using (var stream = new FileStream(Path.Combine(folder, id + ".download"), FileMode.CreateNew, FileAccess.Write)) stream.Write(bytes, 0, bytes.Length);
   return id;
  }
  /// <summary>
  /// Each required file must exist, must not be a reparse point, and must hash the same as its
  /// archive entry. The contract file is not compared.
  /// </summary>
  static bool SameEngine(string folder, Dictionary<string, byte[]> files) {
   return engineFiles.All(name => File.Exists(Path.Combine(folder, name)) && (File.GetAttributes(Path.Combine(folder, name)) & FileAttributes.ReparsePoint) == 0 && FileHash(Path.Combine(folder, name)) == Hash(files[name]));
  }
  /// <summary>
  /// The folder name is the zip's hash. The zip must still hash to that name, and the extracted
  /// files must still match its contents.
  /// </summary>
  static void VerifyPendingEngine(string folder) {
   string sha = Path.GetFileName(folder);
   if (!ValidHash(sha) || FileHash(Path.Combine(folder, "PrireTroEngine.zip")) != sha || !SameEngine(folder, ReadEngine(File.ReadAllBytes(Path.Combine(folder, "PrireTroEngine.zip"))))) throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
  }
  /// <summary>
  /// If a worker is already busy with an engine phase, the current state is returned. If it is busy
  /// with app work, the call throws UPDATE_IN_PROGRESS.
  /// </summary>
  internal static object CheckEngine() {
   lock (gate) { Restore(); if (Host.Validation || Build.Source || closed) return engineState; if (busy) { if (engineStatus == "checking" || engineStatus == "downloading" || engineStatus == "applying") return engineState; throw new InvalidOperationException("UPDATE_IN_PROGRESS"); } Engine(new { status = "checking" }); StartWorker(CheckEngineCore); return engineState; }
  }
  static void CheckEngineCore() {
   try {
    // The published hash is capped at 1 KiB and normalised to lowercase before validation.
    string sha = Encoding.UTF8.GetString(Download("https://downloads.example/assets/app/prod/engine/PrireTroEngine.zip.sha512", 1024)).Trim().ToLowerInvariant();
    if (!ValidHash(sha)) throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
    string folder = EngineFolder(sha);
    string package = Path.Combine(folder, "PrireTroEngine.zip"); byte[] bytes;
    // A cached zip that already matches the hash is reused, so no download is needed.
    if (File.Exists(package) && FileHash(package) == sha) bytes = File.ReadAllBytes(package);
    else { bytes = Download("https://downloads.example/assets/app/prod/engine/PrireTroEngine.zip", 157286400, delegate(object progress) { Engine(new { status = "downloading", progress = progress }); }); if (Hash(bytes) != sha) throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED"); }
    // A hash folder that is a reparse point is refused. The zip is written again only if it is
    // missing or its hash differs.
    var files = ReadEngine(bytes); lifetime.Token.ThrowIfCancellationRequested(); if (Directory.Exists(folder) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED"); Directory.CreateDirectory(folder); if (!File.Exists(package) || FileHash(package) != sha) File.WriteAllBytes(package, bytes);
    // If the engine in use already matches the package, pending work is cleared. The source is
    // reported as bundled when EngineDirectory falls back to the executable's folder.
    if (SameEngine(EngineDirectory, files)) { pendingEngine = null; Host.Store.Write("engine-pending", null); Engine(new { status = "not-available", source = EngineDirectory == AppDomain.CurrentDomain.BaseDirectory ? "bundled" : "remote", sha512 = sha }); return; }
    string installed = Path.GetFullPath(EngineDirectory).TrimEnd('\\');
    // Files are never extracted over the folder currently in use. The comparison ignores case and
    // a trailing backslash.
    if (Path.GetFullPath(folder).TrimEnd('\\').Equals(installed, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
    // Existing targets that are reparse points are refused before each file is written.
    foreach (KeyValuePair<string, byte[]> item in files) { string target = Path.Combine(folder, item.Key); if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED"); File.WriteAllBytes(target, item.Value); }
    File.WriteAllBytes(package, bytes); File.WriteAllText(package + ".sha512", sha);
    // Persisting the pending record lets Restore offer this engine again after a restart.
    pendingEngine = folder; Host.Store.Write("engine-pending", new { appVersion = Build.Version, sha512 = sha }); Engine(new { status = "downloaded", source = "remote", sha512 = sha, applyNow = true });
   } catch (Exception error) { if (!closed) Engine(new { status = "error", error = ErrorCode(error, "ENGINE_UPDATE_FAILED"), applyNow = pendingEngine != null }); }
  }
  /// <summary>
  /// Returns the current state without acting if busy or closed. EngineDirectory resolves to the
  /// new folder once the record is switched.
  /// </summary>
  internal static object ApplyEngine() {
   lock (gate) {
    Restore(); if (busy || closed) return engineState;
    if (pendingEngine == null) throw new InvalidOperationException("NO_ENGINE_UPDATE");
    Interlocked.Exchange(ref applying, 1);
    Engine(new { status = "applying" });
    StartWorker(delegate {
     // previous and switched let a failure restore the old engine-resource record only if it was
     // already rewritten. An integrity failure also drops the pending engine, and a failed
     // rollback is reported as ENGINE_APPLY_FAILED.
     object previous = null;
     bool switched = false;
     try { VerifyPendingEngine(pendingEngine); Host.Proxy.StopForUpdate(); lifetime.Token.ThrowIfCancellationRequested(); previous = Host.Store.Read("engine-resource", null);
      Host.Store.Write("engine-resource", new { appVersion = Build.Version, sha512 = Path.GetFileName(pendingEngine) }); switched = true; Host.Store.Write("engine-pending", null); pendingEngine = null; Engine(new { status = "applied", source = "remote" }); }
     catch (Exception error) { string code = ErrorCode(error, "ENGINE_APPLY_FAILED"); try { if (switched) Host.Store.Write("engine-resource", previous); if (code == "ENGINE_INTEGRITY_FAILED") { pendingEngine = null; Host.Store.Write("engine-pending", null); } } catch { code = "ENGINE_APPLY_FAILED"; } if (!closed) Engine(new { status = "error", error = code, applyNow = pendingEngine != null }); }
    });
    return engineState;
   }
  }
  /// <summary>
  /// Mirrors CheckEngine: repeated requests during app phases return the state, and a request made
  /// during engine work throws.
  /// </summary>
  internal static object CheckApp() {
   lock (gate) { Restore(); if (Host.Validation || Build.Source || closed) return appState; if (busy) { if (appStatus == "checking" || appStatus == "downloading" || appStatus == "installing") return appState; throw new InvalidOperationException("UPDATE_IN_PROGRESS"); } App(new { status = "checking" }); StartWorker(CheckAppCore); return appState; }
  }
  static void CheckAppCore() {
   try {
    string manifest = Encoding.UTF8.GetString(Download("https://downloads.example/assets/app/prod/latest.yml", 65536));
    // The version is taken from the first line that starts with version:, with surrounding quotes
    // stripped.
    string version = Regex.Match(manifest, @"(?m)^version:\s*([^\s]+)").Groups[1].Value.Trim('"', '\'');
    Version available, installed;
    if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") || !Version.TryParse(version, out available) || !Version.TryParse(Build.Version, out installed)) throw new InvalidOperationException("INVALID_UPDATE_MANIFEST");
    // A same or older version clears any staged installer and its stored record.
    if (available <= installed) { downloadedInstaller = null; Host.Store.Write("app-update", null); App(new { status = "not-available" }); return; }
    string path = Regex.Match(manifest, @"(?m)^path:\s*([^\s]+)").Groups[1].Value.Trim('"', '\'');
    if (path != InstallerName) throw new InvalidOperationException("UPDATE_CHANNEL_MISMATCH");
    // The manifest gives the hash in base64. It must decode to 64 bytes, which are then turned
    // into lowercase hex to compare with Hash.
    byte[] manifestHash = Convert.FromBase64String(Regex.Match(manifest, @"(?m)^sha512:\s*([^\s]+)").Groups[1].Value);
    if (manifestHash.Length != 64) throw new InvalidOperationException("INVALID_UPDATE_MANIFEST");
    string sha = BitConverter.ToString(manifestHash).Replace("-", "").ToLowerInvariant();
    string folder = Path.Combine(Host.DataRoot, "updates", version); string file = Path.Combine(folder, path); byte[] bytes;
    if (File.Exists(file) && FileHash(file) == sha) bytes = File.ReadAllBytes(file); else bytes = Download("https://downloads.example/assets/app/prod/" + path, 314572800, delegate(object progress) { App(new { status = "downloading", updateInfo = new { version = version }, progress = progress }); });
    // The hash is checked for both cached and downloaded bytes. The file is then written again
    // and, outside test builds, its publisher is checked before it is staged.
    if (Hash(bytes) != sha) throw new InvalidOperationException("UPDATE_INTEGRITY_FAILED"); lifetime.Token.ThrowIfCancellationRequested(); Directory.CreateDirectory(folder); File.WriteAllBytes(file, bytes); if (!Build.Test) VerifyPublisher(file); downloadedInstaller = file; downloadedVersion = version; downloadedHash = sha;
    Host.Store.Write("app-update", new { version = version, sha512 = sha }); App(new { status = "downloaded", updateInfo = new { version = version }, applyNow = true });
   } catch (Exception error) { if (!closed) App(new { status = "error", error = ErrorCode(error, "APP_UPDATE_FAILED"), applyNow = downloadedInstaller != null }); }
  }
  /// <summary>
  /// Both the installer and the running executable must have Valid Authenticode signatures with the
  /// same signer subject. Any output other than valid throws.
  /// </summary>
  static void VerifyPublisher(string file) {
   string current = Process.GetCurrentProcess().MainModule.FileName;
   string script = "$ErrorActionPreference='Stop'; $a=Get-AuthenticodeSignature -LiteralPath " + Windows.Quote(file) + "; $b=Get-AuthenticodeSignature -LiteralPath " + Windows.Quote(current) + "; if($a.Status -ne 'Valid' -or $b.Status -ne 'Valid' -or $a.SignerCertificate.Subject -ne $b.SignerCertificate.Subject){throw 'INVALID_SIGNATURE'}; 'valid'";
   if (Windows.PowerShell(script, 20000) != "valid") throw new InvalidOperationException("UPDATE_SIGNATURE_INVALID");
  }
  /// <summary>
  /// The runas verb with shell execute asks Windows for elevation. The current process id is passed
  /// on the command line.
  /// </summary>
  internal static ProcessStartInfo InstallerStartInfo(string installer, int parentId) { return new ProcessStartInfo(installer, "/P /R /UPDATE /NS /PRIRETROPID=" + parentId) { UseShellExecute = true, Verb = "runas" }; }
  /// <summary>
  /// Unlike ApplyEngine, this throws when busy, and it returns null instead of a state.
  /// </summary>
  internal static object InstallApp() {
   lock (gate) {
    Restore(); if (busy || closed) throw new InvalidOperationException("UPDATE_IN_PROGRESS"); if (Host.Validation || downloadedInstaller == null) throw new InvalidOperationException("NO_APP_UPDATE");
    Interlocked.Exchange(ref applying, 1);
    App(new { status = "installing", updateInfo = new { version = downloadedVersion } });
    StartWorker(delegate { try {
     // The staged file is checked again before launch because it may have changed since download.
     // An integrity failure here forgets the staged installer.
     if (!File.Exists(downloadedInstaller) || (File.GetAttributes(downloadedInstaller) & FileAttributes.ReparsePoint) != 0 || FileHash(downloadedInstaller) != downloadedHash) throw new InvalidOperationException("UPDATE_INTEGRITY_FAILED");
     if (!Build.Test) VerifyPublisher(downloadedInstaller);
     Host.Proxy.StopForUpdate(); lifetime.Token.ThrowIfCancellationRequested();
     // If the installer exits within 300 ms, or no process is returned, the start counts as
     // failed. Otherwise native:quit is emitted with the version.
     using (var process = System.Diagnostics.Process.Start(InstallerStartInfo(downloadedInstaller, Host.ParentId))) if (process == null || process.WaitForExit(300)) throw new InvalidOperationException("UPDATE_INSTALLER_START_FAILED"); Host.Emit("native:quit", new { version = downloadedVersion });
    } catch (Exception error) { string code = ErrorCode(error, "APP_INSTALL_FAILED"); if (code == "UPDATE_INTEGRITY_FAILED") { downloadedInstaller = null; Host.Store.Write("app-update", null); } if (!closed) App(new { status = "error", error = code, applyNow = downloadedInstaller != null }); }
    });
    return null;
   }
  }
 }
}
