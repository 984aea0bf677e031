/*
 * Drives the helper in process, one JSON request and one JSON reply per call. The static setup
 * opens the host, adds the proxy registry value and creates an empty installed application for the
 * scan. Send gives each request a fixed id and the action, then passes it to Host.Reply with the
 * current proxy generation and a fresh stopwatch. Ok and Error build on Send and assert the
 * reply's ok flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PrireTro.Desktop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireTro.Tests {
    /// <summary>
    /// Talks to the helper the way the shell does: one request line in, one reply line out.
    /// </summary>
    static class Shell {
        static Shell() {
            // Runs once, before any member is used, so every test shares one opened host.
            Host.Open(false);
            // Windows always has this key; Mono's registry starts empty.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) if (key.GetValue("ProxyEnable") == null) key.SetValue("ProxyEnable", 0);
            // An installed application for the scan to find.
            Directory.CreateDirectory(Path.GetDirectoryName(CursorPath)); File.WriteAllBytes(CursorPath, new byte[0]);
        }
        internal static readonly string CursorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cursor", "Cursor.exe");
        internal static Dictionary<string, object> Send(string action, object arguments = null) {
            // Arguments are round-tripped through JSON so an anonymous object becomes a mutable
            // dictionary; new { requestId = id } becomes { requestId: id }, and id and action are
            // then added.
            var request = arguments == null ? new Dictionary<string, object>() : Json.Obj(Json.Codec.DeserializeObject(Json.Codec.Serialize(arguments)));
            request["id"] = 7; request["action"] = action;
            var reply = Json.Obj(Json.Codec.DeserializeObject(Host.Reply(Json.Codec.Serialize(request), Host.Proxy.Generation, Stopwatch.StartNew())));
            // The fixed id 7 must come back unchanged, which ties the reply to this request.
            Assert.Equal(7, reply["id"]);
            return reply;
        }
        internal static object Ok(string action, object arguments = null) {
            var reply = Send(action, arguments);
            // The reply's error text becomes the assertion message, so a failed call shows why.
            Assert.True((bool)reply["ok"], Json.Str(reply, "error"));
            return Json.Get(reply, "data");
        }
        internal static Dictionary<string, object> OkObj(string action, object arguments = null) { return Json.Obj(Ok(action, arguments)); }
        internal static string Error(string action, object arguments = null) {
            var reply = Send(action, arguments);
            Assert.False((bool)reply["ok"]);
            return Json.Str(reply, "error");
        }
    }
}
