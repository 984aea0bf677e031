using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PrireTro.Desktop;
using Xunit;
using static PrireTro.Tests.Shell;

namespace PrireTro.Tests {
    /// <summary>
    /// Needs the HTTPS stand-in of stubs/servers.py, which ./run starts.
    /// </summary>
    public class StandInServerTests {
        /// <summary>
        /// Every proxied request is a POST with a fixed JSON body and a 20-second timeout; only the
        /// id, URL and headers vary.
        /// </summary>
        static object Request(string id, string url, object headers) { return new { requestId = id, url, method = "POST", headers, body = "{\"phone\":\"1\"}", timeout = 20000 }; }

        [Fact]
        public void BusinessRequestsReachTheApiWithTheHelpersOwnHeaders() {
            var response = OkObj("http:request", Request(Guid.NewGuid().ToString(), "https://priretro.vip/api/phone/send-code", new Dictionary<string, object> { { "X-App-Id", "caller" }, { "X-Source", "caller" }, { "Authorization", "Bearer t" }, { "Cookie", "c=1" } }));
            Assert.Equal(200, response["status"]);
            Assert.Equal(new[] { "content-type", "r-user-notify" }, Json.Obj(response["headers"]).Keys.Select(key => key.ToLowerInvariant()).OrderBy(key => key));
            var echo = Json.Obj(Json.Obj(Json.Codec.DeserializeObject((string)response["body"]))["data"]);
            var sent = Json.Obj(echo["headers"]).ToDictionary(pair => pair.Key.ToLowerInvariant(), pair => pair.Value);
            Assert.Equal("POST", echo["method"]);
            Assert.Equal("{\"phone\":\"1\"}", echo["body"]);
            // The caller's X-App-Id and X-Source are replaced with the helper's own value,
            // Authorization passes through and Cookie is dropped.
            Assert.Equal("priretro", sent["x-app-id"]);
            Assert.Equal("priretro", sent["x-source"]);
            Assert.Equal("Bearer t", sent["authorization"]);
            Assert.False(sent.ContainsKey("cookie"));
        }

        [Fact]
        public void BusinessRequestsOffTheApiOrCancelledAreRefused() {
            var none = new Dictionary<string, object>();
            // Each URL breaks one rule: plain http, a non-default port, a path outside /api, user
            // info, or another host.
            foreach (var url in new[] { "http://priretro.vip/api/a", "https://priretro.vip:8443/api/a", "https://priretro.vip/web/a", "https://u@priretro.vip/api/a", "https://evil.example/api/a" })
                Assert.Equal("DESKTOP_API_ORIGIN_REJECTED", Error("http:request", Request(Guid.NewGuid().ToString(), url, none)));
            // An id that is not a GUID, such as 7, is refused even with an allowed URL.
            Assert.Equal("INVALID_HTTP_ID", Error("http:request", Request("7", "https://priretro.vip/api/a", none)));
            string id = Guid.NewGuid().ToString();
            // Cancelling an id before it is used makes a later request with that id fail.
            Ok("http:cancel", new { requestId = id });
            Assert.Equal("HTTP_CANCELLED", Error("http:request", Request(id, "https://priretro.vip/api/a", none)));
        }

        static Dictionary<string, object> WaitForEngine(params string[] statuses) {
            var watch = Stopwatch.StartNew();
            while (true) {
                var state = OkObj("prireTroEngine:resourceState");
                // After 60 seconds the last state is returned even if no status matched, so the
                // caller's assertion reports the stuck state instead of the test hanging.
                if (statuses.Contains(Json.Str(state, "status")) || watch.Elapsed > TimeSpan.FromSeconds(60)) return state;
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void EngineUpdateGoesFromCheckToApplied() {
            Host.Store.Write("engine-resource", null); Host.Store.Write("engine-pending", null);
            string served;
            using (var client = new WebClient()) served = client.DownloadString("https://downloads.example/assets/app/prod/engine/PrireTroEngine.zip.sha512").Trim();
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Updates.EngineDirectory);
            Ok("prireTroEngine:check");
            var downloaded = WaitForEngine("downloaded", "error", "not-available");
            Assert.Equal("downloaded", downloaded["status"]);
            Assert.Equal(served, downloaded["sha512"]);
            Ok("prireTroEngine:apply");
            Assert.Equal("applied", WaitForEngine("applied", "error")["status"]);
            Assert.Equal(served, Json.Str(Json.Obj(Host.Store.Read("engine-resource", null)), "sha512"));
            // An applied engine lives under the data root, in a folder named by the archive's
            // SHA-512.
            Assert.Equal(Path.Combine(Host.DataRoot, "priretro-engine", "x64", served), Updates.EngineDirectory);
            // Once the update is applied, nothing is pending, so a second apply is refused.
            Assert.Equal("NO_ENGINE_UPDATE", Error("prireTroEngine:apply"));
            // Back to the bundled engine, so the next start of the helper finds the update again.
            Host.Store.Write("engine-resource", null);
        }
    }
}
