/*
 * Calls the service broker's checks directly: request validation per engine path, parsing of
 * engine replies, the hash checks on bundled and downloaded engine files, the install error text
 * and the capped pipe line reader. Bundle tests copy the built engine files from the test output
 * folder into temp folders, then alter, replace or delete them one at a time. The download test
 * fetches the published package over HTTP, so that server must be running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using PrireTro.ProxyService;
using Xunit;

namespace PrireTro.Tests {
    public class ServiceTests {
        /// <summary>
        /// Body turns JSON text into the dictionary ValidateRequest takes; Refused returns the
        /// message of the InvalidOperationException that ValidateRequest must throw.
        /// </summary>
        static Dictionary<string, object> Body(string json) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json); }
        static string Refused(string path, object body) { return Assert.Throws<InvalidOperationException>(() => Broker.ValidateRequest(path, body)).Message; }
        const string Upstream = "{\"protocol\":\"socks5\",\"addr\":\"h:1080\",\"user_name\":\"u\",\"password\":\"p\"}";

        [Fact]
        public void RequestsWithoutBodiesAndModesAreValidated() {
            // Query strings are allowed on these paths, an empty user_id is accepted, and a null
            // body stands for no body.
            foreach (var path in new[] { "/active_user", "/list_proxy", "/traffic_stats", "/switch_user?user_id=a-1", "/switch_user?user_id=", "/del_proxy?port=1080", "/list_proxy?ip=1.2.3.4" }) Broker.ValidateRequest(path, null);
            // A space in user_id, a body on a path that takes none, and the unlisted /shutdown
            // path are refused.
            Assert.Equal("INVALID_REQUEST", Refused("/switch_user?user_id=a b", null));
            Assert.Equal("INVALID_REQUEST", Refused("/active_user", Body("{}")));
            Assert.Equal("INVALID_REQUEST", Refused("/shutdown", Body("{}")));
            Broker.ValidateRequest("/stop_app_proxy", Body("{}"));
            // The broker's mode is spelled "isolate"; the desktop's "isolation" is refused, as is
            // an extra key beside the mode.
            Broker.ValidateRequest("/set_proxy_mode", Body("{\"mode\":\"isolate\"}"));
            Assert.Equal("INVALID_PROXY_MODE", Refused("/set_proxy_mode", Body("{\"mode\":\"isolation\"}")));
            Assert.Equal("INVALID_PROXY_MODE", Refused("/set_proxy_mode", Body("{\"mode\":\"app\",\"x\":1}")));
        }

        [Fact]
        public void ApplicationRulesAreBareNamesOrWindowsExecutables() {
            // After C# and JSON unescaping these are a.exe, C:\Apps\b.exe and the UNC path
            // \\server\c.exe, all accepted.
            Broker.ValidateRequest("/set_app_proxy_apps", Body("{\"apps\":[\"a.exe\",\"C:\\\\Apps\\\\b.exe\",\"\\\\\\\\server\\\\c.exe\"]}"));
            Assert.Equal("INVALID_RULES", Refused("/set_app_proxy_apps", Body("{\"app_list\":[\"a.exe\"]}")));
            // Refused in turn: a .dll, a forward-slash path, a wildcard, a leading space, "..",
            // and an empty name.
            foreach (var bad in new[] { "C:\\\\Apps\\\\b.dll", "Apps/b.exe", "*.exe", " a.exe", "..", "" })
                Assert.Equal("INVALID_RULES", Refused("/set_app_proxy_apps", Body("{\"apps\":[\"" + bad + "\"]}")));
            // 201 entries are refused even when all are the same name.
            Assert.Equal("INVALID_RULES", Refused("/set_app_proxy_apps", Body("{\"apps\":[" + string.Join(",", Enumerable.Repeat("\"a.exe\"", 201)) + "]}")));
        }

        [Fact]
        public void UpstreamsAndAdvancedRoutesAreValidated() {
            Broker.ValidateRequest("/set_proxy", Body(Upstream));
            // A missing password, the ftp protocol and a slash in the host are refused.
            Assert.Equal("INVALID_UPSTREAM", Refused("/set_app_proxy", Body("{\"protocol\":\"socks5\",\"addr\":\"h:1080\",\"user_name\":\"u\"}")));
            Assert.Equal("INVALID_UPSTREAM", Refused("/set_app_proxy", Body(Upstream.Replace("socks5", "ftp"))));
            Assert.Equal("INVALID_UPSTREAM", Refused("/set_app_proxy", Body(Upstream.Replace("h:1080", "h/x:1080"))));
            string route = "{\"app\":\"a.exe\",\"enabled\":true,\"proxy\":" + Upstream + "}";
            // A disabled route may omit its proxy, so the same application may appear again when
            // one entry is disabled.
            Broker.ValidateRequest("/set_advanced_proxy", Body("{\"apps\":[" + route + ",{\"app\":\"a.exe\",\"enabled\":false}]}"));
            // Two enabled routes for one application conflict.
            Assert.Equal("ROUTE_PATH_CONFLICT", Refused("/set_advanced_proxy", Body("{\"apps\":[" + route + "," + route + "]}")));
            // The blank user name inside a route's proxy reports as an upstream error, not a route
            // error.
            Assert.Equal("INVALID_UPSTREAM", Refused("/set_advanced_proxy", Body("{\"apps\":[" + route.Replace("\"u\"", "\" \"") + "]}")));
            // An extra key on a route or the wrong list key is refused as INVALID_ROUTES.
            Assert.Equal("INVALID_ROUTES", Refused("/set_advanced_proxy", Body("{\"apps\":[{\"app\":\"a.exe\",\"enabled\":true,\"x\":1}]}")));
            Assert.Equal("INVALID_ROUTES", Refused("/set_advanced_proxy", Body("{\"app_list\":[" + route + "]}")));
        }

        [Fact]
        public void EngineResponsesHideDataOfFailedCodes() {
            // The broker is built without running its constructor; only the json field that
            // ParseEngineResponse uses is set.
            var broker = (Broker)FormatterServices.GetUninitializedObject(typeof(Broker));
            typeof(Broker).GetField("json", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(broker, new JavaScriptSerializer());
            // Code 0 keeps the data and records no raw response.
            var ok = broker.ParseEngineResponse(200, "{\"code\":0,\"data\":{\"port\":5}}");
            Assert.Equal(5, ((Dictionary<string, object>)ok.body.data)["port"]);
            Assert.Null(ok.diagnostics.response);
            string failing = "{\"code\":3,\"message\":\"manager not ready\",\"data\":{\"secret\":1}}";
            // A non-zero code drops the data and keeps the message, while the raw text goes to
            // diagnostics.
            var failed = broker.ParseEngineResponse(200, failing);
            Assert.Null(failed.body.data);
            Assert.Equal("manager not ready", failed.body.message);
            Assert.Equal(failing, failed.diagnostics.response);
            // HTTP status 500 records the raw text even with code 0.
            Assert.Equal("{\"code\":0}", broker.ParseEngineResponse(500, "{\"code\":0}").diagnostics.response);
            // A JSON array is not an object, so it is refused.
            Assert.Equal("ENGINE_RESPONSE_INVALID", Assert.Throws<InvalidOperationException>(() => broker.ParseEngineResponse(200, "[1]")).Message);
        }

        /// <summary>
        /// Copies each hashed file from the test output folder into a named temp folder,
        /// overwriting what is there.
        /// </summary>
        static string Copy(string name) {
            string folder = Path.Combine(Path.GetTempPath(), name);
            Directory.CreateDirectory(folder);
            foreach (var file in BrokerBuild.Hashes.Keys) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file), true);
            return folder;
        }

        [Fact]
        public void BundledEngineMustMatchItsBuildHashes() {
            // The build output itself must pass.
            Broker.VerifyBundle(AppDomain.CurrentDomain.BaseDirectory);
            string folder = Copy(Guid.NewGuid().ToString("N"));
            // Appending bytes fails the hash check; deleting the file reports it missing.
            File.AppendAllText(Path.Combine(folder, "WinDivert.dll"), "changed");
            Assert.Equal("ENGINE_INTEGRITY_FAILED", Assert.Throws<InvalidOperationException>(() => Broker.VerifyBundle(folder)).Message);
            File.Delete(Path.Combine(folder, "WinDivert.dll"));
            Assert.Equal("ENGINE_FILES_MISSING", Assert.Throws<InvalidOperationException>(() => Broker.VerifyBundle(folder)).Message);
        }

        static string Package(byte[] package) {
            // The folder is named after the package's lowercase hex SHA-512. Archive entries
            // overwrite the copied files, and the zip is written beside them with a .sha512 file
            // holding that hash and a newline.
            string sha; using (var hash = SHA512.Create()) sha = BitConverter.ToString(hash.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            string folder = Copy(sha);
            using (var zip = new ZipArchive(new MemoryStream(package))) foreach (var entry in zip.Entries) entry.ExtractToFile(Path.Combine(folder, entry.Name), true);
            File.WriteAllBytes(Path.Combine(folder, "PrireTroEngine.zip"), package);
            File.WriteAllText(Path.Combine(folder, "PrireTroEngine.zip.sha512"), sha + "\n");
            return folder;
        }

        /// <summary>
        /// Needs the download stand-in of stubs/servers.py, which ./run starts.
        /// </summary>
        [Fact]
        public void DownloadedEngineMustBeThePublishedPackage() {
            string folder; using (var client = new System.Net.WebClient()) folder = Package(client.DownloadData("https://downloads.example/assets/app/prod/engine/PrireTroEngine.zip"));
            // The published package passes.
            Broker.VerifyDownloadedBundle(folder);
            // A package that agrees with its own hash file and folder, but that the server did not publish.
            byte[] own;
            // An archive of empty entries with the same names, whose hash file and folder name
            // agree with it.
            using (var memory = new MemoryStream()) { using (var zip = new ZipArchive(memory, ZipArchiveMode.Create)) foreach (var name in BrokerBuild.Hashes.Keys) zip.CreateEntry(name); own = memory.ToArray(); }
            Assert.Equal("ENGINE_INTEGRITY_FAILED", Assert.Throws<InvalidOperationException>(() => Broker.VerifyDownloadedBundle(Package(own))).Message);
            // The published zip and its hash file, placed in a folder not named after that hash,
            // are refused.
            string misnamed = Copy(Guid.NewGuid().ToString("N"));
            foreach (var name in new[] { "PrireTroEngine.zip", "PrireTroEngine.zip.sha512" }) File.Copy(Path.Combine(folder, name), Path.Combine(misnamed, name), true);
            Assert.Equal("ENGINE_INTEGRITY_FAILED", Assert.Throws<InvalidOperationException>(() => Broker.VerifyDownloadedBundle(misnamed)).Message);
            // The published archive beside an engine that is not its own.
            byte[] engine = File.ReadAllBytes(Path.Combine(folder, "PrireTroEngine.exe"));
            File.AppendAllText(Path.Combine(folder, "PrireTroEngine.exe"), "x");
            Assert.Equal("ENGINE_INTEGRITY_FAILED", Assert.Throws<InvalidOperationException>(() => Broker.VerifyDownloadedBundle(folder)).Message);
            File.WriteAllBytes(Path.Combine(folder, "PrireTroEngine.exe"), engine);
            File.AppendAllText(Path.Combine(folder, "PrireTroEngine.zip"), "x");
            Assert.Equal("ENGINE_INTEGRITY_FAILED", Assert.Throws<InvalidOperationException>(() => Broker.VerifyDownloadedBundle(folder)).Message);
            // With the zip still altered, the deleted file is what is reported.
            File.Delete(Path.Combine(folder, "WinDivert64.sys"));
            Assert.Equal("ENGINE_FILES_MISSING", Assert.Throws<InvalidOperationException>(() => Broker.VerifyDownloadedBundle(folder)).Message);
        }

        [Fact]
        public void InstallErrorsPrintTheirStageAndCode() {
            // The stage, the exception message as the code, its HResult and its native error code.
            Assert.Equal("stage=sc-create; code=SERVICE_COMMAND_FAILED; hresult=-2147467259; win32=1073", Program.FormatInstallError("sc-create", new Win32Exception(1073, "SERVICE_COMMAND_FAILED")));
            var plain = new UnauthorizedAccessException("Access is denied.");
            // A non-Win32 exception gives its type name as the code and no win32 part.
            Assert.Equal("stage=install-directory; code=UnauthorizedAccessException; hresult=" + plain.HResult, Program.FormatInstallError("install-directory", plain));
        }

        [Fact]
        public void PipeLinesAreCappedAtTheirLimit() {
            // With a limit of 8 bytes, a line of exactly 8 is read, a final line without a newline
            // is returned, and the end of the stream gives null.
            var stream = new MemoryStream(Encoding.UTF8.GetBytes("{\"a\":1}\n" + new string('x', 8) + "\nend"));
            Assert.Equal("{\"a\":1}", Broker.ReadLine(stream, 8));
            Assert.Equal(new string('x', 8), Broker.ReadLine(stream, 8));
            Assert.Equal("end", Broker.ReadLine(stream, 8));
            Assert.Null(Broker.ReadLine(stream, 8));
            // Nine bytes with no newline exceed the limit.
            Assert.Equal("MESSAGE_TOO_LARGE", Assert.Throws<IOException>(() => Broker.ReadLine(new MemoryStream(new byte[9]), 8)).Message);
        }
    }
}
