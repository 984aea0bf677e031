/*
 * Wraps the Windows-specific work of the desktop helper. It checks that a named service and the
 * parent process are the expected executables, runs child processes and PowerShell scripts with
 * bounded waits, points the per-user system proxy at a local relay and undoes that, reads and
 * patches app settings, and finds installed applications that match a product catalog. Settings
 * and Scan share the ScanGate lock, and Scan reuses its result for ten seconds through cachedScan
 * and scannedAt. ApplyProxy records an ownership entry in Host.Store so that ProxyState and
 * ClearOwnedProxy recognise only the relay server this code wrote. Scan, Pick and Dropped all pass
 * each candidate through ReadApplication, which uses Product and Preset to map it to a catalog
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PrireTro.Desktop;
using Microsoft.Win32;

namespace PrireTro.Desktop {
    internal static class Windows {
        /// <summary>
        /// Settings and Scan both lock on this object, so a settings read-modify-write and a scan
        /// never overlap. A scan can hold the lock for a long time, which also delays ApplyProxy
        /// and NotifyConnection because they call Settings.
        /// </summary>
        private static readonly object ScanGate=new object();
        /// <summary>
        /// Holds the last anonymous result built by Scan. It stays null until the first scan and is
        /// reused while scannedAt, kept in UTC, is less than ten seconds old.
        /// </summary>
        private static object cachedScan;
        private static DateTime scannedAt;

        /// <summary>
        /// These are access masks for OpenSCManager, OpenService and OpenProcess. The two service
        /// query rights are ORed together when the service is opened.
        /// </summary>
        const uint SC_MANAGER_CONNECT=1,SERVICE_QUERY_CONFIG=1,SERVICE_QUERY_STATUS=4,PROCESS_QUERY_LIMITED_INFORMATION=0x1000;

        [DllImport("wininet.dll",SetLastError=true)] static extern bool InternetSetOption(IntPtr handle,int option,IntPtr data,int length);
        [DllImport("kernel32.dll",SetLastError=true)] static extern IntPtr OpenProcess(uint access,bool inherit,uint processId);
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder path,ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr OpenSCManager(string machine,string database,uint access);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern IntPtr OpenService(IntPtr manager,string name,uint access);
        [DllImport("advapi32.dll",SetLastError=true)] static extern bool CloseServiceHandle(IntPtr handle);
        /// <summary>
        /// The field order and count must match the native record that QueryServiceStatusEx fills,
        /// because Marshal.SizeOf of this struct is passed as the buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        struct ServiceProcessStatus {
            public uint Type,State,Controls,Win32ExitCode,ServiceExitCode,CheckPoint,WaitHint,ProcessId,Flags;
        }
        /// <summary>
        /// Mirrors the fixed header at the start of the buffer that QueryServiceConfig writes. The
        /// IntPtr string fields point into that same buffer, so they can only be read before the
        /// buffer is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
        struct ServiceConfiguration {
            public uint Type,StartType,ErrorControl;
            public IntPtr BinaryPath,LoadOrderGroup;
            public uint TagId;
            public IntPtr Dependencies,StartName,DisplayName;
        }
        [DllImport("advapi32.dll",SetLastError=true)]
        static extern bool QueryServiceStatusEx(IntPtr service,int level,out ServiceProcessStatus status,int size,out int needed);
        [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
        static extern bool QueryServiceConfig(IntPtr service,IntPtr config,int size,out int needed);
        /// <summary>
        /// Filled by NtQueryInformationProcess with kind 0, and only ParentProcessId is read. All
        /// six fields are pointer-sized, so the size and offsets follow the bitness of the process.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct ProcessInfo {
            public IntPtr Reserved1,PebBaseAddress,Reserved2a,Reserved2b,UniqueProcessId,ParentProcessId;
        }
        [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess
            (IntPtr process,int kind,out ProcessInfo info,int size,out int returned);
        /// <summary>
        /// Confirms that processId is the running process of serviceName and that the service's
        /// configured binary path is exactly the quoted full path of executable. Any API failure or
        /// mismatch throws BACKEND_IDENTITY_INVALID; otherwise the method returns with no value.
        /// The nested finally blocks free the buffer and close the service and manager handles in
        /// reverse order.
        /// </summary>
        internal static void ValidateServicePipeServer(string serviceName,string executable,uint processId){
            IntPtr manager=OpenSCManager(null,null,SC_MANAGER_CONNECT);
            if(manager==IntPtr.Zero) throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
            try{
                IntPtr service=OpenService(manager,serviceName,SERVICE_QUERY_CONFIG|SERVICE_QUERY_STATUS);
                if(service==IntPtr.Zero) throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                try{
                    ServiceProcessStatus status;int needed;
                    // The status must report type 16, state 4 and a process ID equal to processId.
                    // A zero processId is rejected explicitly.
                    if(!QueryServiceStatusEx(service,0,out status,
                        Marshal.SizeOf(typeof(ServiceProcessStatus)),out needed)||
                        status.Type!=16||status.State!=4||status.ProcessId!=processId||
                        processId==0)
                        throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                    // This sizing call passes a null buffer and zero size. It is expected to fail
                    // with last error 122 and set needed; any other error, a non-positive size or
                    // one above 65536 bytes aborts before allocating. The error is read straight
                    // away, before another call can overwrite it.
                    QueryServiceConfig(service,IntPtr.Zero,0,out needed);
                    int failure=Marshal.GetLastWin32Error();
                    if(failure!=122||needed<=0||needed>65536)
                        throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                    // The buffer is freed in finally, even when the second query or the parsing
                    // throws.
                    IntPtr config=Marshal.AllocHGlobal(needed);
                    try{
                        if(!QueryServiceConfig(service,config,needed,out needed))
                            throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                        ServiceConfiguration value=(ServiceConfiguration)Marshal
                            .PtrToStructure(config,typeof(ServiceConfiguration));
                        // The check is an ordinal, case-insensitive equality with the full path
                        // wrapped in double quotes, and Trim removes only outer whitespace. For
                        // example, "C:\App\svc.exe" in quotes matches executable C:\App\svc.exe.
                        // The same path without quotes does not match, and neither does the quoted
                        // path followed by any argument.
                        string configuredPath=Marshal.PtrToStringUni(value.BinaryPath);
                        if(string.IsNullOrWhiteSpace(configuredPath)||
                            !configuredPath.Trim().Equals(
                            "\""+Path.GetFullPath(executable)+"\"",
                            StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                    }finally{Marshal.FreeHGlobal(config);}
                }finally{CloseServiceHandle(service);}
            }finally{CloseServiceHandle(manager);}
        }
        /// <summary>
        /// Returns the normalized full image path of processId. It opens the process with limited
        /// query rights only and throws BACKEND_IDENTITY_INVALID when the process cannot be opened
        /// or queried. The handle is closed in finally.
        /// </summary>
        internal static string ProcessImagePath(uint processId){
            IntPtr process=OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION,false,processId);
            if(process==IntPtr.Zero) throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
            try{
                // size is passed in as the builder's capacity of 32768 characters and is updated
                // by the call. The builder's text ends at the native terminator, so ToString
                // returns only the path.
                var path=new StringBuilder(32768);
                int size=path.Capacity;
                if(!QueryFullProcessImageName(process,0,path,ref size))
                    throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
                return Path.GetFullPath(path.ToString());
            }finally{CloseHandle(process);}
        }

        /// <summary>
        /// Returns true only when id parses to a positive integer that is this process's real
        /// parent as reported by the kernel, shares its session, and runs from an accepted host
        /// path. Parse failures and mismatches return false. GetProcessById and MainModule can
        /// still throw, for example for an exited or inaccessible process.
        /// </summary>
        internal static bool ValidateParent(string id) {
            int parent; if (!int.TryParse(id, out parent) || parent <= 0) return false;
            using (var current = Process.GetCurrentProcess()) {
                using (var candidate = Process.GetProcessById(parent)) {
                    ProcessInfo info; int returned;
                    // A non-zero status from the native query counts as failure. The parent ID is
                    // compared as a 64-bit value against the parsed id.
                    if (NtQueryInformationProcess(current.Handle, 0, out info,
                            Marshal.SizeOf(typeof(ProcessInfo)), out returned) != 0 ||
                        info.ParentProcessId.ToInt64() != parent ||
                        current.SessionId != candidate.SessionId) return false;
                    // A source build accepts only its fixed release host, or its fixed debug host;
                    // an installed build expects PrireTro.exe one directory above this helper's
                    // base directory.
                    var productionHost = Build.Source ? Build.MainExecutable : Path.GetFullPath(Path.Combine(
                        AppDomain.CurrentDomain.BaseDirectory, "..", "PrireTro.exe"));
                    // Path.GetFullPath has already collapsed the ".." segment, so the comparison
                    // is between normalized path strings, ordinal and case-insensitive. Only a
                    // source build also accepts the debug executable.
                    return candidate.MainModule.FileName.Equals(productionHost, StringComparison.OrdinalIgnoreCase) ||
                        (Build.Source && candidate.MainModule.FileName
                            .Equals(Build.DebugExecutable, StringComparison.OrdinalIgnoreCase));
                }
            }
        }

        // Avoid deadlocking redirected streams.
        internal static string Execute(string executable,string arguments,int timeout,string input=null) {
            // Runs executable with no window and returns its UTF-8 standard output, with any
            // leading byte order mark and outer whitespace removed. Standard input is redirected
            // only when input is non-null; it is written and then closed so the child sees end of
            // input. The method throws NATIVE_TIMEOUT after timeout milliseconds,
            // NATIVE_COMMAND_FAILED on a non-zero exit code, and NATIVE_REPLY_TOO_LARGE above
            // 4194304 characters.
            var si = new ProcessStartInfo(executable, arguments) {
                UseShellExecute=false, CreateNoWindow=true,
                RedirectStandardOutput=true,RedirectStandardError=true,
                StandardOutputEncoding=Encoding.UTF8,
                RedirectStandardInput=input!=null
            };
            using (Process started = Process.Start(si)) {
                if (input != null) { started.StandardInput.Write(input); started.StandardInput.Close(); }
                // Both streams are drained asynchronously from the start, so the child cannot
                // stall on a full pipe while WaitForExit waits. The error text is awaited only to
                // finish draining and is then discarded.
                Task<string> output=started.StandardOutput.ReadToEndAsync(),
                    error=started.StandardError.ReadToEndAsync();
                if (!started.WaitForExit(timeout)) {
                    // Kill can fail when the child has already exited. That failure is ignored so
                    // that the timeout error is still raised.
                    try { started.Kill(); } catch { }
                    throw new InvalidOperationException("NATIVE_TIMEOUT");
                }
                if (started.ExitCode != 0) throw new InvalidOperationException("NATIVE_COMMAND_FAILED");
                string value=output.GetAwaiter().GetResult();
                // The limit counts characters, not bytes, and applies only after all of standard
                // output has been buffered.
                if(value.Length>4194304)throw new InvalidOperationException("NATIVE_REPLY_TOO_LARGE");
                error.GetAwaiter().GetResult();
                return value.TrimStart('\uFEFF').Trim();
            }
        }
        /// <summary>
        /// Runs script in the system Windows PowerShell. The script is passed as UTF-16LE Base64 to
        /// -EncodedCommand, so its quotes need no command-line escaping; for example, the script
        /// "1" becomes the bytes 31 00 and is sent as "MQA=". The default timeout is 20000 ms, and
        /// all limits and errors come from Execute.
        /// </summary>
        internal static string PowerShell(string script, int timeout=20000) {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell\v1.0\powershell.exe");
            return Execute(path,"-NoLogo -NoProfile -NonInteractive -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),timeout);
        }
        /// <summary>
        /// Builds a PowerShell single-quoted literal by doubling any embedded quote, so it's
        /// becomes 'it''s'. NotifyConnection uses it to embed the toast XML and the app ID.
        /// </summary>
        internal static string Quote(string value) { return "'" + value.Replace("'", "''") + "'"; }
        /// <summary>
        /// Asks an external IP lookup service for a country code. Proxy is null, so any configured
        /// proxy is bypassed and the answer reflects the direct connection. Redirects are not
        /// followed and both timeouts are 12 seconds. The method returns null in validation mode
        /// and on any exception.
        /// </summary>
        internal static string DirectCountry() {
            if(Host.Validation)return null;
            try {
                var request=(HttpWebRequest)WebRequest.Create("https://ip123.in/ip.json");
                request.Proxy=null;request.Timeout=12000;request.ReadWriteTimeout=12000;
                request.AllowAutoRedirect=false;
                using(var response=request.GetResponse())
                using(var stream=new StreamReader(response.GetResponseStream())) {
                    var value=Json.Obj(Json.Codec.DeserializeObject(stream.ReadToEnd()));
                    IPAddress ignored;
                    string country=Json.Str(value,"country_code","").ToUpperInvariant();
                    // The code is accepted only when ip parses as an IP address and the uppercased
                    // code is exactly two letters A to Z, other than XX or ZZ. For example, "de"
                    // with a valid ip gives "DE"; "zz", or a missing ip, gives null.
                    return IPAddress.TryParse(Json.Str(value,"ip",""),out ignored)&&
                        Regex.IsMatch(country,"^[A-Z]{2}$")&&!(new[]{"XX","ZZ"}).Contains(country)?country:null;
                }
            } catch { return null; }
        }
        /// <summary>
        /// Accepts only absolute http or https URLs with no user-info and at most 16384 characters,
        /// then opens them through the shell handler. The URL is checked before the validation-mode
        /// check, so an invalid URL reports INVALID_EXTERNAL_URL even in validation mode.
        /// </summary>
        internal static void OpenWeb(string value) {
            Uri uri; if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http") || uri.UserInfo != "" || value.Length > 16384) throw new InvalidOperationException("INVALID_EXTERNAL_URL");
            if(Host.Validation)throw new InvalidOperationException("VALIDATION_EXTERNAL_ACTION_DISABLED");
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});
        }
        /// <summary>
        /// Removes every double quote from path and then wraps it in quotes, so Explorer receives
        /// it as one argument; null becomes an empty argument. In validation mode nothing is
        /// started.
        /// </summary>
        internal static void OpenDirectory(string path) { if(!Host.Validation)Process.Start(new ProcessStartInfo("explorer.exe","\""+(path??"").Replace("\"","")+"\"") { UseShellExecute = false }); }
        /// <summary>
        /// Returns the stored settings merged with Build.DefaultSettings. When patch is non-null it
        /// is applied first, and Settings(null) reads only. Every patch key must exist in the
        /// defaults, with a non-null value of exactly the default's runtime type. If any key fails,
        /// INVALID_APP_SETTINGS is thrown before anything is written.
        /// </summary>
        internal static Dictionary<string,object> Settings(Dictionary<string,object> patch) {
            var defaults = Json.Obj(Json.Codec.DeserializeObject(Build.DefaultSettings));
            lock(ScanGate){
                var saved = Json.Obj(Host.Store.Read("settings", defaults));
                if (patch != null) {
                    foreach (var item in patch) {
                        if (!defaults.ContainsKey(item.Key) || item.Value == null || item.Value.GetType() != defaults[item.Key].GetType()) throw new InvalidOperationException("INVALID_APP_SETTINGS");
                    }
                    // Only proxyBypassList has a length cap of 4096 characters. This text later
                    // becomes the proxy override list in ApplyProxy.
                    if (patch.ContainsKey("proxyBypassList") && Json.Text(patch["proxyBypassList"]).Length > 4096) throw new InvalidOperationException("INVALID_APP_SETTINGS");
                    // The Run key is changed before the settings are stored, so a refusal or a
                    // registry failure here leaves the stored settings unchanged. Source and
                    // validation builds always refuse this change.
                    if (patch.ContainsKey("launchAtLogin")) {
                        if(Build.Source||Host.Validation)throw new InvalidOperationException("LAUNCH_AT_LOGIN_REQUIRES_INSTALLATION");
                        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                            if ((bool)patch["launchAtLogin"])
                                key.SetValue("PrireTro","\""+Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","PrireTro.exe")+"\"");
                            else key.DeleteValue("PrireTro",false);
                        }
                    }
                    // The merge is shallow: each patched key replaces its stored value outright.
                    foreach (var item in patch) saved[item.Key] = item.Value;
                    Host.Store.Write("settings", saved);
                }
                // Missing defaults are added after the write, so they appear in the returned
                // dictionary but are not persisted.
                foreach (var item in defaults) if (!saved.ContainsKey(item.Key)) saved[item.Key] = item.Value;
                // launchAtLogin in the result never comes from the store. It is recomputed on
                // every call from whether the Run value exists, and a source build always reports
                // false.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                // Development and validation must never repair or enable a machine
                // registry reference to their isolated state roots.
                saved["launchAtLogin"]=!Build.Source&&key!=null&&key.GetValue("PrireTro")!=null;
            }
                return saved;
            }
        }

        /// <summary>
        /// The per-user Internet Settings key that ProxySnapshot, ApplyProxy and ClearOwnedProxy
        /// read and write.
        /// </summary>
        static readonly string ProxyKey=@"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Reads the current proxy values, using 0 and empty strings when a value is absent.
        /// enabled is true only when ProxyEnable equals exactly 1. A missing key throws
        /// SYSTEM_PROXY_READ_FAILED.
        /// </summary>
        internal static Dictionary<string,object> ProxySnapshot(){
            using(RegistryKey key=Registry.CurrentUser.OpenSubKey(ProxyKey)){
                if(key==null)throw new InvalidOperationException("SYSTEM_PROXY_READ_FAILED");
                return new Dictionary<string,object>{
                    {"enabled",Convert.ToInt32(key.GetValue("ProxyEnable",0))==1},
                    {"server",Convert.ToString(key.GetValue("ProxyServer",""))},
                    {"override",Convert.ToString(key.GetValue("ProxyOverride",""))}
                };
            }
        }
        internal static object ProxyState(string user){
            var actual=ProxySnapshot();
            var ownership=Host.Store.Read("proxy-ownership",null) as Dictionary<string,object>;
            bool owned=ownership!=null&&Json.Str(ownership,"server","")==Json.Str(actual,"server","");
            bool selected=owned&&(bool)actual["enabled"];
            return new{selected,backend=owned?"127.0.0.1":null,port=owned?Host.Proxy.RelayPort:null,
                certificateReady=(object)null,error=(object)null};
        }
        internal static void ApplyProxy(int port){
            if(Host.Validation)throw new InvalidOperationException("VALIDATION_PROXY_DISABLED");
            if(port<1||port>65535)throw new InvalidOperationException("INVALID_PROXY_PORT");
            string bypass=Json.Str(Settings(null),"proxyBypassList","");
            var entries=bypass.Split(';');
            if(!entries.Any(item=>item.Trim().Equals("<local>",StringComparison.OrdinalIgnoreCase)))
                bypass+=";<local>";
            Host.Store.Write("proxy-ownership",new{server="127.0.0.1:"+port,pid=Process.GetCurrentProcess().Id});
            using(RegistryKey key=Registry.CurrentUser.CreateSubKey(ProxyKey)){
                key.SetValue("ProxyServer","127.0.0.1:"+port);
                key.SetValue("ProxyOverride",bypass);
                key.SetValue("ProxyEnable",1,RegistryValueKind.DWord);
            }
            // Refresh runs before verification so that running WinINet clients reload the new
            // settings. Verification then rereads the registry through Host.Trace under the label
            // read-system-proxy.
            Refresh();
            Host.Trace("read-system-proxy",()=>VerifyProxy(port));
        }
        static void VerifyProxy(int port){
            var actual=ProxySnapshot();
            if(!(bool)actual["enabled"]||(string)actual["server"]!="127.0.0.1:"+port)throw new InvalidOperationException("APP_PROXY_SYSTEM_PROXY_FAILED");
        }
        /// <summary>
        /// Disables the proxy and blanks ProxyServer only when the registry server still equals the
        /// recorded one, so a proxy changed elsewhere in the meantime is left alone. ProxyOverride
        /// is not touched. The ownership record is cleared whenever one existed; with no record, or
        /// in validation mode, nothing happens.
        /// </summary>
        internal static void ClearOwnedProxy(){
            if(Host.Validation)return;
            var ownership=Host.Store.Read("proxy-ownership",null) as Dictionary<string,object>;
            if(ownership==null)return;
            var actual=ProxySnapshot();
            if((string)actual["server"]==Json.Str(ownership,"server","")){
                using(RegistryKey key=Registry.CurrentUser.CreateSubKey(ProxyKey)){
                    key.SetValue("ProxyEnable",0,RegistryValueKind.DWord);key.SetValue("ProxyServer","");
                }
                Refresh();
            }
            Host.Store.Write("proxy-ownership",null);
        }
        /// <summary>
        /// Calls InternetSetOption with a null handle, first with option 39 and then with option
        /// 37. If the first call fails the second is skipped, and either failure throws.
        /// </summary>
        static void Refresh(){
            if(!InternetSetOption(IntPtr.Zero,39,IntPtr.Zero,0)||!InternetSetOption(IntPtr.Zero,37,IntPtr.Zero,0))
                throw new InvalidOperationException("APP_PROXY_SYSTEM_PROXY_REFRESH_FAILED");
        }
        /// <summary>
        /// Shows a toast through PowerShell using WinRT types, only in installed, non-validation
        /// builds with connectionNotifications enabled. The Settings call and the bool cast sit
        /// outside the try, so errors there propagate. Any failure inside the try, including the
        /// 5000 ms timeout, is ignored. The localized text is XML-escaped for the template, and the
        /// XML is then quoted for PowerShell.
        /// </summary>
        internal static void NotifyConnection(bool connected) {
            if (Host.Validation || Build.Source || !(bool)Settings(null)["connectionNotifications"]) return;
            try {
                string message=SecurityElement.Escape(connected?Host.T("已连接"):Host.T("未连接"));
                string xml="<toast><visual><binding template='ToastGeneric'><text>AI LINKER</text><text>"+message+"</text></binding></visual></toast>";
                string script="$ErrorActionPreference='Stop'; [Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType=WindowsRuntime] | Out-Null; [Windows.Data.Xml.Dom.XmlDocument,Windows.Data.Xml.Dom,ContentType=WindowsRuntime] | Out-Null; $xml=New-Object Windows.Data.Xml.Dom.XmlDocument; $xml.LoadXml("+Quote(xml)+"); $toast=[Windows.UI.Notifications.ToastNotification]::new($xml); [Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier("+Quote(Build.AppId)+").Show($toast)";
                PowerShell(script,5000);
            } catch {}
        }
        /// <summary>
        /// Maps a file or display name and a package identity to a catalog product name, or null.
        /// The first pass checks identities across the whole catalog: an exact match, or identity
        /// starting with an identifier plus "_". The second pass lowercases name, removes every
        /// ".exe" and ".lnk", and strips whitespace, underscores and hyphens; for example,
        /// "My-App.exe" becomes "myapp" and matches a catalog name "My App". The first match in
        /// catalog order wins.
        /// </summary>
        static string Product(string name,string identity){
            var products=(object[])Json.Codec.DeserializeObject(Build.ApplicationCatalog);
            string compact=Regex.Replace(name.ToLowerInvariant().Replace(".exe","").Replace(".lnk",""),@"[\s_-]+","");
            foreach(var candidateValue in products){var candidate=Json.Obj(candidateValue);
                foreach(string identifier in (object[])candidate["identifiers"])
                    if(identity.Equals(identifier,StringComparison.OrdinalIgnoreCase)||identity.StartsWith(identifier+"_",StringComparison.OrdinalIgnoreCase))return Json.Str(candidate,"name","");
            }
            foreach(var entry in products){var candidate=Json.Obj(entry);
                foreach(string product in (object[])candidate["names"])
                    if(compact==Regex.Replace(product.ToLowerInvariant(),@"[\s_-]+",""))return Json.Str(candidate,"name","");
            }
            return null;
        }
        /// <summary>
        /// Validates path and builds an application descriptor for it, throwing APPLICATION_INVALID
        /// on failure. The path must be rooted, not UNC, free of NUL characters and at most 32767
        /// characters long. Shortcuts resolve to their target. A non-packaged .exe must exist on
        /// disk. id is the lowercased full path, so found entries in Scan are keyed
        /// case-insensitively.
        /// </summary>
        internal static Dictionary<string,object> ReadApplication(string path,string label=null,string identity="",bool packaged=false) {
            if (string.IsNullOrEmpty(path) || path.Length > 32767 || path.IndexOf('\0') >= 0 || !Path.IsPathRooted(path) || path.StartsWith(@"\\")) throw new InvalidOperationException("APPLICATION_INVALID");
            if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) {
                // Reads the shortcut target through the WScript.Shell COM object. The target must
                // end in .exe, and it is read again with the shortcut's file name as its label;
                // identity and packaged fall back to their defaults for that target.
                var type=Type.GetTypeFromProgID("WScript.Shell");dynamic shell=Activator.CreateInstance(type);
                dynamic link=shell.CreateShortcut(path);
                string target=link.TargetPath;
                Marshal.FinalReleaseComObject(link);Marshal.FinalReleaseComObject(shell);
                if(string.IsNullOrEmpty(target) || !target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("APPLICATION_INVALID");
                return ReadApplication(target,Path.GetFileNameWithoutExtension(path));
            }
            if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || (!File.Exists(path)&&!packaged)) throw new InvalidOperationException("APPLICATION_INVALID");
            path = Path.GetFullPath(path);
            // Without a label, the name comes from ProductName, then FileDescription, skipping
            // blank values and the whole words electron, application, setup and update. If both
            // are skipped, the file name without extension is used. For example, ProductName
            // "Electron" with FileDescription "Foo" gives "Foo".
            string name=label; if (string.IsNullOrWhiteSpace(name)) { var info = FileVersionInfo.GetVersionInfo(path); string[] values={info.ProductName,info.FileDescription}; name = values.FirstOrDefault(value=>!string.IsNullOrWhiteSpace(value)&&!Regex.IsMatch(value,@"^(electron|application|setup|update)$",RegexOptions.IgnoreCase))??Path.GetFileNameWithoutExtension(path); }
            var application=new Dictionary<string,object>{{"id",path.ToLowerInvariant()},{"name",name},{"path",path},{"executablePath",path},{"executable",Path.GetFileName(path)},{"identifier",identity}};
            // Preset receives null when no catalog product matched, and then returns null, so no
            // presetId is added.
            string product=Product(name,identity),preset=Preset(product);
            if(preset!=null)application["presetId"]=preset;
            // The icon is best-effort: any failure leaves out iconDataUrl and does not affect the
            // descriptor. On success the icon is stored as a PNG data URL.
            try{using(Icon icon=Icon.ExtractAssociatedIcon(path))using(Bitmap bitmap=icon.ToBitmap())using(var image=new MemoryStream()){bitmap.Save(image,ImageFormat.Png);application["iconDataUrl"]="data:image/png;base64,"+Convert.ToBase64String(image.ToArray());}}catch{}
            // Only for this one catalog product, the method collects other executables: a sibling,
            // one in a resources subfolder, one in a per-user bin folder, and codex.exe in up to
            // 50 immediate subfolders of that bin folder that are not reparse points. Only the
            // first three candidates are compared against path. Duplicates are removed
            // case-insensitively.
            if(product=="Codex"){
                var related=new List<string>();string directory=Path.GetDirectoryName(path);
                foreach(string candidate in new[]{Path.Combine(directory,"Codex.exe"),Path.Combine(directory,"resources","codex.exe"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OpenAI","Codex","bin","codex.exe")}){
                    if(File.Exists(candidate)&&!candidate.Equals(path,StringComparison.OrdinalIgnoreCase))related.Add(candidate);
                }
                string codexBin=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OpenAI","Codex","bin");
                if(Directory.Exists(codexBin)){
                    foreach(string child in Directory.GetDirectories(codexBin).Take(50)){
                        string candidate=Path.Combine(child,"codex.exe");
                        if(File.Exists(candidate)&&(File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)related.Add(candidate);
                    }
                }
                application["relatedExecutablePaths"]=related.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            }
            return application;
        }
        /// <summary>
        /// Maps two product names to fixed preset IDs and each name in the fixed list to its
        /// lowercase form. For example, "Grok" gives "grok" and "Grok Bot" gives "grok-bot". Any
        /// other name, including null, gives null.
        /// </summary>
        static string Preset(string product){
            if(product=="Codex")return "chatgpt";
            if(product=="Grok Bot")return "grok-bot";
            return new[]{"Gemini","Cursor","Antigravity","Grok","ChatGPT","Manus","Midjourney","Claude","Anthropic","Muse","Perplexity"}.Contains(product)?product.ToLowerInvariant():null;
        }
        /// <summary>
        /// Returns an anonymous object with items and incomplete, served from the cache when it is
        /// under ten seconds old. The whole scan runs inside the lock, so concurrent callers wait
        /// and then receive the cached object. Results come from the discovery script first and
        /// then from a bounded breadth-first walk of candidate folders.
        /// </summary>
        internal static object Scan() {
          lock(ScanGate){
            if (cachedScan != null && DateTime.UtcNow-scannedAt < TimeSpan.FromSeconds(10)) return cachedScan;
            bool incomplete=false;var found=new Dictionary<string,Dictionary<string,object>>(StringComparer.OrdinalIgnoreCase);var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try {string result=PowerShell(Build.DiscoveryScript,20000);var value=Json.Obj(Json.Codec.DeserializeObject(result));incomplete=Convert.ToBoolean(value["incomplete"]);
                // Each script item is mapped through Product. Installers, uninstallers, updaters,
                // helpers and launchers are dropped by a file-name regex. A matched item's
                // location and parent folder also seed the folder walk. The product name is passed
                // as the label, so it becomes the displayed name.
                foreach(object itemValue in (object[])value["items"]){var item=Json.Obj(itemValue);string target=Json.Str(item,"path","");string product=Product(Json.Str(item,"name",""),Json.Str(item,"identifier",""));
                    if(product!=null&&!Regex.IsMatch(Path.GetFileName(target),"unins|update|setup|helper|launcher",RegexOptions.IgnoreCase)){string location=Json.Str(item,"location","");if(Directory.Exists(location))directories.Add(location);if(Path.IsPathRooted(target))directories.Add(Path.GetDirectoryName(target));
                        // A failure on one item marks the result incomplete but keeps the other
                        // items. A failure of the whole script, or of its JSON, is caught by the
                        // outer handler.
                        try{var application=ReadApplication(target,product,Json.Str(item,"identifier",""),Json.Get(item,"packaged") is bool&&(bool)item["packaged"]);found[(string)application["id"]]=application;}catch{incomplete=true;}
                    }
                }
            } catch { incomplete = true; }
            // Standard install roots are always added to the walk, together with a local
            // application data folder named after each catalog product.
            directories.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            directories.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs"));
            foreach (object productValue in (object[])Json.Codec.DeserializeObject(Build.ApplicationCatalog))
                directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Json.Str(Json.Obj(productValue),"name","")));
            var pending=new Queue<Tuple<string,int>>();
            // Only rooted, non-UNC folders that are not a drive root are queued, at depth 0. For
            // example, C:\ normalizes to "C:", equals its root and is skipped, while C:\Program
            // Files is kept. Empty folder paths are skipped as well.
            foreach (string directory in directories) if(!string.IsNullOrEmpty(directory)&&Path.IsPathRooted(directory)&&!directory.StartsWith(@"\\")){string full=Path.GetFullPath(directory).TrimEnd('\\');if(full!=Path.GetPathRoot(directory).TrimEnd('\\'))pending.Enqueue(Tuple.Create(directory,0));}
            var timer=Stopwatch.StartNew();int visited=0;
            // A filesystem scan must neither freeze the window nor follow reparse
            // points into an unbounded traversal. Return deterministic partial data.
            while(pending.Count>0&&visited<18000&&timer.ElapsedMilliseconds<10000&&found.Count<200){Tuple<string,int> current=pending.Dequeue();try{if(!Directory.Exists(current.Item1)||(File.GetAttributes(current.Item1)&FileAttributes.ReparsePoint)!=0)continue;
                    // An executable is added only when its file name maps to a product not yet
                    // found by name. This way script results and earlier folders take precedence.
                    foreach(string file in Directory.EnumerateFiles(current.Item1,"*.exe")){visited++;string product=Product(Path.GetFileName(file),"");if(product!=null&&!found.Values.Any(value=>Json.Str(value,"name","")==product)){var application=ReadApplication(file,product);found[(string)application["id"]]=application;}}
                    // Subfolders are queued only from depth below 4, so depths 0 through 4 are
                    // read. Folders named node_modules, cache, .git or WindowsApps are never
                    // queued.
                    if(current.Item2<4)foreach(string child in Directory.EnumerateDirectories(current.Item1)){visited++;if(!new[]{"node_modules","cache",".git","WindowsApps"}.Contains(Path.GetFileName(child)))pending.Enqueue(Tuple.Create(child,current.Item2+1));}
                }catch{incomplete=true;}}
            // Folders still queued when a limit stops the walk mark the result incomplete. The new
            // result then replaces the cache and resets its timestamp.
            incomplete|=pending.Count>0;cachedScan=new{items=found.Values.ToArray(),incomplete};scannedAt=DateTime.UtcNow;return cachedScan;
          }
        }
        /// <summary>
        /// Shows a file dialog on a new STA thread, which the dialog needs, and blocks the caller
        /// until it closes. It returns null when cancelled and the ReadApplication descriptor when
        /// a file is chosen. Any exception becomes APPLICATION_INVALID.
        /// </summary>
        internal static object Pick() {
            object selected=null;Exception error=null;
            var thread=new Thread(delegate(){
                try{using(var dialog=new OpenFileDialog{Filter="Applications (*.exe;*.lnk)|*.exe;*.lnk",Multiselect=false,InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)})
                    if(dialog.ShowDialog()==DialogResult.OK)selected=ReadApplication(dialog.FileName);
                }catch(Exception exception){error=exception;}
            });
            thread.SetApartmentState(ApartmentState.STA);thread.Start();thread.Join();
            if(error!=null)throw new InvalidOperationException("APPLICATION_INVALID");return selected;
        }
        /// <summary>
        /// Accepts an object array of at most 50 paths and reads each one with ReadApplication.
        /// ToArray forces every read here, so one invalid path throws APPLICATION_INVALID for the
        /// whole batch.
        /// </summary>
        internal static object Dropped(object value) { var paths=value as object[]; if(paths==null||paths.Length>50)throw new InvalidOperationException("APPLICATION_INVALID");return paths.Select(item=>ReadApplication(Json.Text(item))).ToArray(); }
    }
}
