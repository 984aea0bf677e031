/*
 * Keeps named JSON values on disk encrypted for the current Windows user, with Build.AppId mixed
 * in as extra entropy, and supplies the JSON helpers that parse and check those values.
 * ProtectedStore serializes a value through Json.Codec, protects the bytes, and writes one .bin
 * file per name under its root. One lock serializes all reads and writes on an instance.
 */
namespace PrireTro.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Diagnostics = System.Diagnostics;
using Security = System.Security;

internal sealed class ProtectedStore {
    private readonly string directory;
    private readonly object gate = new object();
    internal ProtectedStore(string root) { directory = root; Directory.CreateDirectory(directory); }
    private string PathFor(string name) {
        // Only lowercase letters and hyphens pass, so "user-prefs" maps to user-prefs.bin, while
        // dots, slashes or an empty name throw and the path cannot leave the directory.
        if (!Regex.IsMatch(name, "^[a-z-]+$")) throw new InvalidOperationException("INVALID_STORE");
        return System.IO.Path.Combine(directory, name + ".bin");
    }
    internal object Read(string name, object fallback) {
        lock (gate) {
            string path = PathFor(name);
            if (!File.Exists(path)) return fallback;
            // Links and files over 4 MiB throw instead of returning the fallback.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 4194304) throw new InvalidOperationException("INVALID_STORE");
            byte[] cipher = File.ReadAllBytes(path);
            try {
                byte[] plain = ProtectedData.Unprotect(cipher, Encoding.UTF8.GetBytes(Build.AppId), DataProtectionScope.CurrentUser);
                // A stored null (Write(name, null) clears an entry) reads back as null; Mono's
                // serializer refuses a bare "null" that the .NET Framework reads as null.
                string text = Encoding.UTF8.GetString(plain);
                return text == "null" ? null : Json.Codec.DeserializeObject(text);
            } catch (CryptographicException) { return fallback; }
        }
    }
    internal void Write(string name, object value) {
        lock (gate) {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Codec.Serialize(value)), Encoding.UTF8.GetBytes(Build.AppId), DataProtectionScope.CurrentUser);
            string path = PathFor(name);
            string pending = path + ".pending";
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("INVALID_STORE");
            // Flushing a sibling .pending file to disk before swapping it in leaves the previous
            // .bin intact if writing fails.
            using (FileStream stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(protectedBytes, 0, protectedBytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(pending, path, null); else File.Move(pending, path);
        }
    }
}

internal static class Json {
    /// <summary>
    /// Each access builds a new serializer capped at 4 MiB of JSON and 32 levels of nesting.
    /// </summary>
    internal static JavaScriptSerializer Codec { get { return new JavaScriptSerializer { MaxJsonLength = 4194304, RecursionLimit = 32 }; } }
    internal static Dictionary<string, object> Obj(object value) { Dictionary<string, object> result = value as Dictionary<string, object>; if (result == null) throw new InvalidOperationException("INVALID_ARGUMENT"); return result; }
    internal static string Text(object value) { string result = value as string; if (result == null) throw new InvalidOperationException("INVALID_ARGUMENT"); return result; }
    /// <summary>
    /// A missing key or a non-string value gives the fallback, so {"n":5} read with key "n" returns
    /// "".
    /// </summary>
    internal static string Str(Dictionary<string, object> value, string key, string fallback = "") { object result; return value.TryGetValue(key, out result) && result is string ? (string)result : fallback; }
    internal static object Get(Dictionary<string, object> value, string key) { object result; return value.TryGetValue(key, out result) ? result : null; }
    /// <summary>
    /// Copies deeply by a JSON round trip, so only shapes the serializer handles survive.
    /// </summary>
    internal static T Clone<T>(T value) { return Codec.Deserialize<T>(Codec.Serialize(value)); }
}
