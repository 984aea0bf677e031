/*
 * Runs a broker either as a Windows service or, with a single flag, installs, starts or removes
 * that service's registration through sc.exe. Main picks the mode from the arguments. The install,
 * start and uninstall paths require an administrator, check that the executable lives under
 * Program Files with no reparse points on the way, and refuse to touch a registration whose image
 * path is another executable. A shared static stage string records how far an operation got, so a
 * failure in those modes prints a stage and a short code. The service class runs the broker on a
 * background thread and disposes it on stop or shutdown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PrireTro.ProxyService {
    static class Program {
        /// <summary>
        /// SDDL for the service: LocalSystem (SY) and Administrators (BA) get full control, while
        /// authenticated users (AU) may query, start, interrogate and read the service but not
        /// stop, reconfigure or delete it.
        /// </summary>
        const string ServiceDacl =
            "D:(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)" +
            "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
            "(A;;CCLCSWRPLOCRRC;;;AU)";
        static int Main(string[] args) {
            try {
                if (args.Length == 1 && args[0] == "--install") { Install(); return 0; }
                if (args.Length == 1 && args[0] == "--uninstall") { Uninstall(); return 0; }
                if (args.Length == 1 && args[0] == "--start") { StartInstalled(); return 0; }
                // A development-only direct mode: the process id must be positive and the session
                // name must be the prefix followed by exactly 32 lowercase hex digits, otherwise
                // the exit code is 2.
                if (args.Length == 3 && args[0] == "--session" && BrokerBuild.Development) {
                    RequireAdministrator();
                    int processId;
                    if (!int.TryParse(args[1], out processId) || processId <= 0 || !Regex.IsMatch(args[2], "^priretro-session-[a-f0-9]{32}$")) return 2;
                    using (var direct = new Broker(args[2], processId)) direct.Run(); return 0;
                }
                // A release build with no arguments runs under the service control manager; any
                // other arguments, or a development build with none, exit with 2.
                if (args.Length != 0 || BrokerBuild.Development) return 2;
                ServiceBase.Run(new ProxyWindowsService()); return 0;
            } catch (Exception error) {
                // Only the three installer modes print the error; operationStage then holds the
                // last stage reached, for example "sc-create".
                if (args.Length == 1 && (args[0] == "--install" || args[0] == "--uninstall" || args[0] == "--start")) Console.Error.WriteLine(FormatInstallError(operationStage, error));
                return 1;
            }
        }

        internal static string FormatInstallError(string stage, Exception error) {
            // A message shaped like an uppercase token such as "INSTALL_UNDER_PROGRAM_FILES" is
            // used as the code; anything else is replaced by the exception type name.
            var code = Regex.IsMatch(error.Message, "^[A-Z][A-Z0-9_]{2,80}$") ? error.Message : error.GetType().Name;
            // Looks one level into InnerException, so a Win32 error wrapped once still reports its
            // native code.
            var win32 = (error as Win32Exception) ?? (error.InnerException as Win32Exception);
            return "stage=" + stage + "; code=" + code + "; hresult=" + error.HResult + (win32 == null ? "" : "; win32=" + win32.NativeErrorCode);
        }

        internal static void RequireAdministrator() {
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("ADMINISTRATOR_REQUIRED");
        }
        internal static void ValidateInstallDirectory(string executable) {
            var directory = Path.GetDirectoryName(Path.GetFullPath(executable));
            // The root always ends in exactly one backslash, so a sibling such as "C:\Program
            // FilesX" does not pass the prefix test.
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).TrimEnd('\\') + "\\";
            if (!directory.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("INSTALL_UNDER_PROGRAM_FILES");
            // Walks up from the executable's directory, rejecting any reparse point and validating
            // each directory below the root. It stops at the root, which is checked for a reparse
            // point but not passed to ValidateProtectedDirectory.
            for (var info = new DirectoryInfo(directory); info != null; info = info.Parent) {
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException();
                var full = info.FullName.TrimEnd('\\');
                if (full.Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
                Broker.ValidateProtectedDirectory(info.FullName);
            }
        }

        static void Install() {
            operationStage = "administrator";
            RequireAdministrator();
            if (BrokerBuild.Development) throw new InvalidOperationException();
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            operationStage = "install-directory";
            ValidateInstallDirectory(executable);
            operationStage = "engine-bundle";
            Broker.VerifyBundle(AppDomain.CurrentDomain.BaseDirectory);
            operationStage = "existing-service";
            var exists = Exists();
            // An existing registration must already point at this executable before it is
            // reconfigured.
            if (exists) EnsureOwnedService(executable);
            operationStage = "state-identity";
            Broker.EnsureIdentity(AppDomain.CurrentDomain.BaseDirectory);
            // Both branches set the same binary path, automatic start, LocalSystem account and
            // display name; only the verb differs.
            RunSc(exists ? new[] { "config", "PrireTroProxy", "binPath=", "\"" + executable + "\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "PrireTroProxy Application Proxy" }
                : new[] { "create", "PrireTroProxy", "binPath=", "\"" + executable + "\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "PrireTroProxy Application Proxy" });
            ConfigureRecoveryActions("PrireTroProxy");
            ConfigureRecoveryFlag("PrireTroProxy");
            // The DACL is reapplied after every create or config.
            RunSc(new[] { "sdset", "PrireTroProxy", ServiceDacl });
            RunSc(new[] { "description", "PrireTroProxy", "Manages PrireTro application proxy only while its desktop client is connected." });
            // An existing service is stopped so the following start runs with the new
            // configuration.
            if (exists) Stop();
            operationStage = "start-service";
            StartServiceIfStopped();
        }

        static void StartInstalled() {
            operationStage = "start-administrator";
            RequireAdministrator();
            if (BrokerBuild.Development) throw new InvalidOperationException();
            var executable = Process.GetCurrentProcess().MainModule.FileName;
            operationStage = "start-directory";
            ValidateInstallDirectory(executable);
            operationStage = "existing-service";
            if (!Exists()) throw new InvalidOperationException("SERVICE_REGISTRATION_MISSING");
            EnsureOwnedService(executable);
            operationStage = "start-service-acl";
            RunSc(new[] { "sdset", "PrireTroProxy", ServiceDacl });
            operationStage = "start-service";
            StartServiceIfStopped();
        }

        /// <summary>
        /// Running returns at once and StartPending waits up to 15 s; StopPending waits up to 20 s,
        /// then state is re-read before Start. WaitForStatus throws if the timeout passes.
        /// </summary>
        static void StartServiceIfStopped() {
            using (var controller = new ServiceController("PrireTroProxy")) {
                controller.Refresh();
                if (controller.Status == ServiceControllerStatus.Running) return;
                if (controller.Status == ServiceControllerStatus.StartPending) { controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15)); return; }
                if (controller.Status == ServiceControllerStatus.StopPending) controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
                controller.Refresh(); if (controller.Status == ServiceControllerStatus.Running) return;
                controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
        }

        static void Uninstall() {
            operationStage = "uninstall-administrator";
            RequireAdministrator();
            operationStage = "uninstall-service";
            // Uninstalling when no service exists counts as success.
            if (!Exists()) return;
            EnsureOwnedService(Process.GetCurrentProcess().MainModule.FileName);
            Stop();
            RunSc(new[] { "delete", "PrireTroProxy" });
        }
        /// <summary>
        /// Disposes every controller that GetServices returns while it searches for the name.
        /// </summary>
        static bool Exists() { foreach (var service in ServiceController.GetServices()) using (service) if (service.ServiceName == "PrireTroProxy") return true; return false; }
        /// <summary>
        /// Sends Stop only if no stop is already pending, then waits up to 20 s for Stopped.
        /// </summary>
        static void Stop() { using (var service = new ServiceController("PrireTroProxy")) { if (service.Status != ServiceControllerStatus.Stopped) { if (service.Status != ServiceControllerStatus.StopPending) service.Stop(); service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20)); } } }
        /// <summary>
        /// For a quoted ImagePath the text between the first pair of quotes is used; otherwise it
        /// is cut at the first space, so an unquoted "C:\Program Files\x.exe" yields "C:\Program"
        /// and fails the full-path comparison.
        /// </summary>
        static void EnsureOwnedService(string expectedExecutable) {
            const string serviceKey = @"SYSTEM\CurrentControlSet\Services\PrireTroProxy";
            using (var key = Registry.LocalMachine.OpenSubKey(serviceKey, false)) {
                if (key == null) throw new IOException("SERVICE_REGISTRATION_MISSING");
                var imagePath = key.GetValue("ImagePath") as string;
                if (string.IsNullOrWhiteSpace(imagePath)) throw new UnauthorizedAccessException("SERVICE_IMAGE_INVALID");
                var executable = imagePath.Trim();
                if (executable.StartsWith("\"", StringComparison.Ordinal)) {
                    var end = executable.IndexOf('"', 1);
                    if (end < 0) throw new UnauthorizedAccessException("SERVICE_IMAGE_INVALID");
                    executable = executable.Substring(1, end - 1);
                } else {
                    var space = executable.IndexOf(' ');
                    if (space >= 0) executable = executable.Substring(0, space);
                }
                if (!string.Equals(Path.GetFullPath(executable), Path.GetFullPath(expectedExecutable), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("SERVICE_NAME_CONFLICT");
            }
        }
        /// <summary>
        /// The failure count resets after 86400 s (one day); the first three failures restart the
        /// service after 1 s, 5 s and 30 s.
        /// </summary>
        internal static void ConfigureRecoveryActions(string serviceName) { RunSc(new[] { "failure", serviceName, "reset=", "86400", "actions=", "restart/1000/restart/5000/restart/30000" }); }
        /// <summary>
        /// Flag 1 makes the recovery actions also apply when the service stops with a non-zero exit
        /// code.
        /// </summary>
        internal static void ConfigureRecoveryFlag(string serviceName) { RunSc(new[] { "failureflag", serviceName, "1" }); }
        /// <summary>
        /// Shared by every installer method and RunSc; FormatInstallError reads it in Main's catch
        /// block.
        /// </summary>
        static string operationStage = "startup";
        static void RunSc(string[] args) {
            operationStage = "sc-" + args[0];
            // Every argument is wrapped in quotes with any inner quotes backslash-escaped.
            var quoted = Array.ConvertAll(args, value => "\"" + value.Replace("\"", "\\\"") + "\"");
            using (var process = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), string.Join(" ", quoted)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                // Output and error are drained asynchronously, so sc.exe is not blocked on full
                // pipes. After 30 s it is killed, and a non-zero exit becomes a Win32Exception
                // carrying that code, which FormatInstallError reports as win32.
                process.OutputDataReceived += delegate { }; process.ErrorDataReceived += delegate { }; process.BeginOutputReadLine(); process.BeginErrorReadLine(); if (!process.WaitForExit(30000)) { process.Kill(); throw new IOException("SERVICE_COMMAND_TIMEOUT"); } if (process.ExitCode != 0) throw new Win32Exception(process.ExitCode, "SERVICE_COMMAND_FAILED");
            }
        }
    }

    internal sealed class ProxyWindowsService : ServiceBase {
        Broker broker; Thread worker;
        internal ProxyWindowsService() { ServiceName = "PrireTroProxy"; CanShutdown = true; }
        /// <summary>
        /// If Run throws, the service sets exit code 1, disposes the broker while ignoring errors,
        /// and ends the process, so the failure is visible to the service's recovery settings.
        /// </summary>
        protected override void OnStart(string[] args) { broker = new Broker("PrireTroProxy-v1", 0); worker = new Thread(delegate(){ try { broker.Run(); } catch { ExitCode = 1; try { if (broker != null) broker.Dispose(); } catch { } Environment.Exit(1); } }); worker.IsBackground = true; worker.Start(); }
        /// <summary>
        /// Joins the worker for up to 10 s unless OnStop is running on the worker thread itself.
        /// </summary>
        protected override void OnStop() { try { if (broker != null) broker.Dispose(); } finally { if (worker != null && worker != Thread.CurrentThread) worker.Join(10000); } }
        protected override void OnShutdown() { OnStop(); }
    }
}
