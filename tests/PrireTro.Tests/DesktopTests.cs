/*
 * Drives the helper's request handling through the Shell helpers Ok, OkObj and Error, comparing
 * what they return with reply data and error codes. All tests share Host.Proxy, so each proxy test
 * first switches to an account of its own to start from that account's saved profile. Other tests
 * call ProxyController's static readers directly, and one sets its private fields by reflection to
 * reach a connected state without an engine. Settings, dropped files and scans are checked through
 * the same request path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrireTro.Desktop;
using Xunit;
using static PrireTro.Tests.Shell;

namespace PrireTro.Tests {
    public class DesktopTests {
        /// <summary>
        /// An upstream with all four fields ProxyConfig reads; the address is in a
        /// documentation-only IPv4 range.
        /// </summary>
        static readonly object Proxy = new { protocol = "socks5", addr = "198.51.100.7:1080", user_name = "user", password = "secret" };

        [Fact]
        public void SettingsAreReadAndPatchedWithTheirDefaultTypes() {
            // Exactly these four keys, sorted so the comparison does not depend on dictionary
            // order.
            Assert.Equal(new[] { "connectionNotifications", "launchAtLogin", "minimizeOnClose", "proxyBypassList" }, OkObj("settings:get").Keys.OrderBy(key => key));
            // The update reply carries the whole settings object, and a later get sees the stored
            // value.
            Assert.Equal(false, OkObj("settings:update", new { patch = new { minimizeOnClose = false } })["minimizeOnClose"]);
            Assert.Equal(false, OkObj("settings:get")["minimizeOnClose"]);
            Assert.Equal(true, OkObj("settings:update", new { patch = new { minimizeOnClose = true } })["minimizeOnClose"]);
            // An unknown key, a value of the wrong type and a 4097-character bypass list are all
            // refused.
            Assert.Equal("INVALID_APP_SETTINGS", Error("settings:update", new { patch = new { theme = "dark" } }));
            Assert.Equal("INVALID_APP_SETTINGS", Error("settings:update", new { patch = new { minimizeOnClose = "no" } }));
            Assert.Equal("INVALID_APP_SETTINGS", Error("settings:update", new { patch = new { proxyBypassList = new string('a', 4097) } }));
        }

        [Fact]
        public void DroppedApplicationsAreReadAndBadPathsRefused() {
            // A fresh temp folder holds an empty executable; the content is never read.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), exe = Path.Combine(folder, "Claude.exe");
            Directory.CreateDirectory(folder); File.WriteAllBytes(exe, new byte[0]);
            var read = Json.Obj(((object[])Ok("applications:dropped", new { paths = new[] { exe } })).Single());
            // The id is the full path in lower case, the executable is the bare file name, and the
            // preset id is matched from that name.
            Assert.Equal(exe.ToLowerInvariant(), read["id"]);
            Assert.Equal("Claude.exe", read["executable"]);
            Assert.Equal("claude", read["presetId"]);
            // One missing path refuses the whole batch, as do a bare name with no folder and 51
            // copies of a valid path.
            Assert.Equal("APPLICATION_INVALID", Error("applications:dropped", new { paths = new[] { exe, Path.Combine(folder, "missing.exe") } }));
            Assert.Equal("APPLICATION_INVALID", Error("applications:dropped", new { paths = new[] { "Claude.exe" } }));
            Assert.Equal("APPLICATION_INVALID", Error("applications:dropped", new { paths = Enumerable.Repeat(exe, 51).ToArray() }));
        }

        [Fact]
        public void ScanFindsAnInstalledProduct() {
            var items = ((object[])OkObj("applications:scan")["items"]).Select(Json.Obj);
            // The scan must list the installed executable at the Shell's CursorPath with its
            // matching preset id.
            Assert.Contains(items, item => Json.Str(item, "path") == CursorPath && Json.Str(item, "presetId") == "cursor");
        }

        [Fact]
        public void AccountSwitchRestoresEachAccountsSavedProfile() {
            // An account id containing a space is refused.
            Assert.Equal("INVALID_ACCOUNT", Error("appProxy:setAccount", new { userId = "not valid" }));
            Ok("appProxy:setAccount", new { userId = "alice" }); Ok("appProxy:mode", new { mode = "isolation" });
            // Each account keeps its own mode: bob's switch to application leaves alice's
            // isolation in place.
            Ok("appProxy:setAccount", new { userId = "bob" });
            Assert.Equal("application", OkObj("appProxy:mode", new { mode = "application" })["mode"]);
            var alice = OkObj("appProxy:setAccount", new { userId = "alice" });
            Assert.Equal("alice", alice["userId"]);
            Assert.Equal("isolation", alice["mode"]);
            // Signed out, nothing may change.
            Assert.Null(OkObj("appProxy:setAccount", new { userId = (string)null })["userId"]);
            Assert.Equal("APP_PROXY_OPERATION_CANCELLED", Error("appProxy:mode", new { mode = "isolation" }));
            Assert.Equal("APP_PROXY_OPERATION_CANCELLED", Error("forwards:list"));
        }

        [Fact]
        public void ModeAndRoutesAreStoredWhileIdle() {
            Ok("appProxy:setAccount", new { userId = "carol" });
            // "tunnel" is not a known mode.
            Assert.Equal("INVALID_PROXY_MODE", Error("appProxy:mode", new { mode = "tunnel" }));
            Assert.Equal("isolation", OkObj("appProxy:mode", new { mode = "isolation" })["mode"]);
            // The route pairs an application with a static target and the shared upstream; its id
            // "r1" is what disableRoutes names later.
            var route = new { id = "r1", applicationId = "cursor", enabled = true, target = new { key = "k1" }, input = new { target = new { key = "k1", source = "static" }, proxy = Proxy } };
            // With start false the routes are stored, and both the route and the session stay
            // idle.
            var state = OkObj("appProxy:routes", new { routes = new[] { route }, start = false });
            Assert.Equal("idle", Json.Obj(((object[])state["routes"]).Single())["status"]);
            Assert.Equal("idle", state["status"]);
            // The same route listed twice refuses the whole list.
            Assert.Equal("APP_PROXY_ROUTES_INVALID", Error("appProxy:routes", new { routes = new[] { route, route }, start = false }));
            // disableRoutes needs the current revision: one behind is cancelled, the current one
            // disables r1.
            Assert.Equal("APP_PROXY_OPERATION_CANCELLED", Error("appProxy:disableRoutes", new { ids = new[] { "r1" }, revision = Convert.ToInt32(state["revision"]) - 1 }));
            state = OkObj("appProxy:disableRoutes", new { ids = new[] { "r1" }, revision = state["revision"] });
            Assert.Equal(false, Json.Obj(((object[])state["routes"]).Single())["enabled"]);
            // Storing and disabling routes while idle creates no forwards.
            Assert.Empty((object[])Ok("forwards:list"));
        }

        [Fact]
        public void AppsRefuseAnEnabledApplicationThatIsNotInstalled() {
            Ok("appProxy:setAccount", new { userId = "dave" });
            // The executable sits in a folder that does not exist.
            var missing = new { id = "x", name = "Gone", enabled = true, executablePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Gone.exe"), identifier = "gone.app" };
            Assert.Equal("APP_PROXY_APPLICATION_NOT_INSTALLED", Error("appProxy:apps", new { applications = new[] { missing }, onlyIfEmpty = false }));
            // A duplicated application gives INVALID_RULES; after both refusals no application is
            // stored.
            Assert.Equal("INVALID_RULES", Error("appProxy:apps", new { applications = new[] { missing, missing }, onlyIfEmpty = false }));
            Assert.Empty((object[])OkObj("appProxy:state")["applications"]);
        }

        [Fact]
        public void AppsLeaveTheRoutesOfAnAdvancedSessionAlone() {
            Ok("appProxy:setAccount", new { userId = "grace" });
            // A connected advanced session, which needs the service's engine to reach here.
            foreach (var field in new[] { new[] { "status", "connected" }, new[] { "acceleratorMode", "advanced" } }) typeof(ProxyController).GetField(field[0], System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(Host.Proxy, field[1]);
            // Setting an empty application list keeps the session connected, and disconnect with
            // keep false returns it to idle for later tests.
            var state = OkObj("appProxy:apps", new { applications = new object[0], onlyIfEmpty = false });
            Assert.Equal("connected", state["status"]);
            Assert.Equal("idle", OkObj("appProxy:disconnect", new { keep = false })["status"]);
        }

        [Fact]
        public void ConnectRefusesABadTargetBeforeAnyEngineWork() {
            Ok("appProxy:setAccount", new { userId = "erin" });
            // A null input, a "free" target source and port 0 are each refused, and the status
            // stays idle.
            Assert.Equal("APP_PROXY_UPSTREAM_INVALID", Error("appProxy:connect", new { input = (object)null }));
            Assert.Equal("APP_PROXY_UPSTREAM_INVALID", Error("appProxy:connect", new { input = new { target = new { key = "k", source = "free" }, proxy = Proxy } }));
            Assert.Equal("APP_PROXY_UPSTREAM_INVALID", Error("appProxy:connect", new { input = new { target = new { key = "k", source = "static" }, proxy = new { protocol = "http", addr = "host:0", user_name = "u", password = "p" } } }));
            Assert.Equal("idle", OkObj("appProxy:state")["status"]);
        }

        [Fact]
        public void UnknownActionsAndBadLinesAreRefused() {
            Assert.Equal("UNKNOWN_ACTION", Error("appProxy:fly"));
            // Reply is called directly with generation 0, since parsing fails before any dispatch.
            var reply = Json.Obj(Json.Codec.DeserializeObject(Host.Reply("not json", 0, System.Diagnostics.Stopwatch.StartNew())));
            Assert.Equal(false, reply["ok"]);
            Assert.Equal("NATIVE_REQUEST_FAILED", reply["error"]);
        }

        [Fact]
        public void ProxyConfigAcceptsOnlyAFullUpstream() {
            // A bracketed IPv6 host is accepted; the extra key is dropped and the four keys come
            // back in fixed order.
            var config = ProxyController.ProxyConfig(new Dictionary<string, object> { { "protocol", "http" }, { "addr", "[2001:db8::1]:8080" }, { "user_name", "u" }, { "password", "p" }, { "extra", 1 } });
            Assert.Equal(new[] { "protocol", "addr", "user_name", "password" }, config.Keys);
            // Refused in turn: an unknown protocol, port 65536, no port, a slash in the host, a
            // blank user name and a 4097-character password.
            foreach (var bad in new[] { new[] { "ftp", "h:1", "u", "p" }, new[] { "http", "h:65536", "u", "p" }, new[] { "http", "h", "u", "p" }, new[] { "http", "a/b:1", "u", "p" }, new[] { "socks5", "h:1", " ", "p" }, new[] { "socks5", "h:1", "u", new string('p', 4097) } })
                Assert.Equal("APP_PROXY_UPSTREAM_INVALID", Assert.Throws<InvalidOperationException>(() => ProxyController.ProxyConfig(new Dictionary<string, object> { { "protocol", bad[0] }, { "addr", bad[1] }, { "user_name", bad[2] }, { "password", bad[3] } })).Message);
        }

        [Fact]
        public void SimpleApplicationsAreDistinctBareNames() {
            // Names are deduplicated without regard to case, keeping the first spelling.
            Assert.Equal(new[] { "a.exe", "b.exe" }, ProxyController.ReadSimpleApplications(new object[] { "a.exe", "A.EXE", "b.exe" }));
            // Refused: null, an empty list, a drive-relative name, a leading space, "..", and a
            // non-string entry.
            foreach (var bad in new object[] { null, new object[0], new object[] { @"C:.exe" }, new object[] { " a.exe" }, new object[] { ".." }, new object[] { 5 } })
                Assert.Equal("APP_PROXY_WHITELIST_UNAVAILABLE", Assert.Throws<InvalidOperationException>(() => ProxyController.ReadSimpleApplications(bad)).Message);
            // 201 names exceed the route limit.
            Assert.Equal("APP_PROXY_ROUTE_LIMIT", Assert.Throws<InvalidOperationException>(() => ProxyController.ReadSimpleApplications(Enumerable.Range(0, 201).Select(i => (object)(i + ".exe")).ToArray())).Message);
        }
    }
}
