using System;
using System.Diagnostics;
using System.IO;

namespace PrireTro.ProxyService {
    /// <summary>
    /// The running engine. It works in its data folder and is given the signed-in user's folders
    /// (APPDATA, LOCALAPPDATA, USERPROFILE) in place of the service's LocalSystem ones.
    /// </summary>
    internal sealed class EngineProcess : IDisposable {
        internal Process Process { get; private set; }
        internal StreamReader Output { get { return Process.StandardOutput; } }
        internal StreamReader Error { get { return Process.StandardError; } }
        internal string ExecutablePath { get; private set; }
        internal EngineProcess(string executable, string arguments, string root, string userStorage, string localUserStorage, string profile) {
            ExecutablePath = executable;
            var start = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["APPDATA"] = Path.GetDirectoryName(userStorage);
            start.EnvironmentVariables["LOCALAPPDATA"] = Path.GetDirectoryName(localUserStorage);
            start.EnvironmentVariables["USERPROFILE"] = profile;
            Process = Process.Start(start);
        }
        internal void Kill() { try { if (Process != null && !Process.HasExited) { Process.Kill(); Process.WaitForExit(5000); } } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } }
        /// <summary>
        /// Process is null afterwards, which StopEngine reads as an engine that has exited.
        /// </summary>
        public void Dispose() { Kill(); if (Process != null) { Process.Dispose(); Process = null; } }
    }
}
