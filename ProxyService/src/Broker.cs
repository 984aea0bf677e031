/*
 * Runs a privileged named-pipe server that takes newline-delimited JSON requests from one verified
 * client process and, for that client, starts, queries and stops a local engine process. Run
 * creates the pipe and waits for a connection. Authenticate checks the connecting process's id,
 * session, executable path and start time, then captures its user SID and folders. Dispatch sends
 * each request to status, start, stop or a validated HTTP call to the engine on a loopback port,
 * which the engine reports on its error stream at startup. A timer and the pipe loop both call
 * RevokeLease, which closes the pipe and shuts the engine down; engineLock guards the engine and
 * port, and leaseLock guards the pipe and the revocation flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PrireTro.ProxyService {
/// <summary>
/// Owns one pipe session at a time plus the engine started for it; static helpers cover bundle
/// hashing, state-directory ACLs and the RSA identity used to sign hello nonces.
/// </summary>
internal sealed class Broker : IDisposable {
	/// <summary>
	/// Expected client executable in development builds; the constructor and Authenticate use it in
	/// place of the install-directory path.
	/// </summary>
	private const string DEVELOPMENT_CLIENT="D:\\Projects\\obrozo_linker\\.local\\tauri-resources\\production\\PrireTroNativeHost.exe";
	/// <summary>
	/// Set by RevokeLease and cleared after each successful authentication; while set, RevokeLease
	/// skips engine shutdown and StartEngine refuses to launch.
	/// </summary>
	private bool revoked;
        private readonly string pipeName;
        /// <summary>
        /// Zero lets any verified client connect and keeps Run accepting new connections; a nonzero
        /// pid pins the session to that process and ends Run after its first connection.
        /// </summary>
        private readonly int sessionOwner;
        private readonly string resources;
        /// <summary>
        /// Caps request JSON at 65536 characters and 16 levels of nesting; engine replies are
        /// parsed with the same limits.
        /// </summary>
        private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=65536,RecursionLimit=16};
        private readonly object engineLock=new object();
        private readonly object leaseLock=new object();
        /// <summary>
        /// Volatile because Dispose sets it from another thread while Run's loops read it.
        /// </summary>
        private volatile bool stopping;
        private NamedPipeServerStream pipe;
        private EngineProcess engine;
        /// <summary>
        /// Zero means no engine port has been discovered; EngineRequest refuses to call the engine
        /// while it is zero.
        /// </summary>
        private int port;
        private Process owner;
        /// <summary>
        /// UTC start-time ticks of the owner; paired with the pid so that a reused pid does not
        /// pass as the same process.
        /// </summary>
        private long ownerStart;
        private string ownerSid;
        private string ownerAppData;
        private string ownerLocalAppData;
        private string ownerProfile;
        /// <summary>
        /// Refreshed on connect and on every received line; the timer revokes the lease once it is
        /// more than 60 seconds old.
        /// </summary>
        private DateTime lastContact;
        /// <summary>
        /// With a nonzero pid the owner is checked up front, and its start time is recorded for
        /// Authenticate to match later; a failed check throws UnauthorizedAccessException after
        /// releasing the Process object.
        /// </summary>
        internal Broker(string name,int ownerPid){
                pipeName=name;
                sessionOwner=ownerPid;
                resources=AppDomain.CurrentDomain.BaseDirectory;
                if(!BrokerBuild.Development)Program.ValidateInstallDirectory(Path.Combine(resources,"PrireTroProxyService.exe"));
		lastContact=DateTime.UtcNow;
		if(sessionOwner!=0){
			owner=Process.GetProcessById(sessionOwner);
			// Session 0 is the non-interactive services session, so a process there is rejected,
			// as is one whose executable path differs from the expected one (case-insensitive).
			if(owner.SessionId==0||!string.Equals(owner.MainModule.FileName,BrokerBuild.Development?DEVELOPMENT_CLIENT:Path.GetFullPath(Path.Combine(resources,"PrireTroNativeHost.exe")),StringComparison.OrdinalIgnoreCase)){owner.Dispose();owner=null;throw new UnauthorizedAccessException();}
			ownerStart=owner.StartTime.ToUniversalTime().Ticks;
                }
        }
        /// <summary>
        /// Serves pipe connections one at a time until stopping is set, or after one connection
        /// when pinned to an owner pid; each connection ends with the lease revoked and the engine
        /// stopped.
        /// </summary>
        internal void Run(){
                // Fires every 500 ms. It revokes if the owner has exited, if an owner is known or
                // the pipe is connected and contact is over 60 s old, or if the pipe reports
                // disconnection. Example: the owner is alive but last wrote 61 s ago, so the lease
                // is revoked. An exception in the check also revokes.
                Timer timer=new Timer(delegate {
			Process current=owner;
			try{
				if(current!=null&&current.HasExited||(current!=null||(pipe!=null&&pipe.IsConnected))&&DateTime.UtcNow-lastContact>TimeSpan.FromSeconds(60)||(pipe!=null&&Native.IsDisconnected(pipe)))RevokeLease();
			}catch{try{RevokeLease();}catch(Exception){}}
		},null,500,500);
                try{
                        while(!stopping){
                                // Creating the pipe under leaseLock means RevokeLease snapshots
                                // either the old or the new stream, and a Dispose that set
                                // stopping first prevents a new pipe from being created.
                                lock(leaseLock){
					if(stopping)break;
					pipe=Native.CreatePipeServer(pipeName, null);
				}
                                try{
                                        // Blocks until a client connects; a RevokeLease that
                                        // disposes the pipe makes this throw, and the catch below
                                        // absorbs it.
                                        pipe.WaitForConnection();
					lastContact=DateTime.UtcNow;
					bool authenticated=false;
					while(!stopping&&pipe.IsConnected){
                                    // Null means end of stream with no partial data, which ends
                                    // the session; an over-long line throws IOException.
                                    string line=ReadLine(pipe,65536);
                                    if(line==null)break;
					// Authentication waits for the first line because a named-pipe client can be
					// impersonated only after the server has read from it; the line is parsed
					// afterwards.
					if(!authenticated){
                                        Authenticate();
                                        // Clearing revoked under leaseLock re-arms RevokeLease for
                                        // this client, unless Dispose has already begun stopping.
                                        lock(leaseLock){if(stopping)break;revoked=false;}
                                        authenticated=true;
					}
											lastContact=DateTime.UtcNow;
					Dictionary<string, object> request;
					// Malformed JSON closes the connection without a reply rather than producing
					// an error response.
					try{request=json.DeserializeObject(line) as Dictionary<string, object>;}catch(ArgumentException){break;}
					if(request==null)break;
					// The request id, or null when absent, is echoed in the reply so the client
					// can match responses.
					object id=request!=null&&request.ContainsKey("id")?request["id"]:null;
					object result;
					try{
					if(request==null)throw new InvalidOperationException("INVALID_REQUEST");
					result=new{id,ok=true,data=Dispatch(request)};
					}catch(Exception error){
                    // Only InvalidOperationException messages reach the client as codes, such as
                    // INVALID_REQUEST from Text; any other exception type is reported as
                    // BACKEND_FAILURE.
                    string code=error is InvalidOperationException?error.Message:"BACKEND_FAILURE";
                    result=new{id,ok=false,code};
                    }
					// Replies use the same framing as requests: one UTF-8 JSON object ending in a
					// newline, flushed immediately.
					byte[] output=Encoding.UTF8.GetBytes(json.Serialize(result)+"\n");
					pipe.Write(output,0,output.Length);
					pipe.Flush();
                                }
                        }catch(IOException){}catch(UnauthorizedAccessException){}catch(ObjectDisposedException){}catch(ArgumentException){}catch(Win32Exception){}
                        finally{
						// Cleanup runs in this order: revoke the lease (closing the pipe and
						// shutting down the engine), stop the engine, then release the pipe and
						// owner. Clearing owner lets the next unpinned connection establish a new
						// one.
						try{RevokeLease();}catch(Exception){}
						try{try{StopEngine();}catch(Exception){}}finally{if(pipe!=null){pipe.Dispose();pipe=null;}
						if(owner!=null){owner.Dispose();owner=null;}}
                        }
                        // A broker pinned to an owner pid serves a single connection and then
                        // returns.
                        if(sessionOwner!=0)break;
                }
                }finally{if(timer!=null)timer.Dispose();}
        }
		/// <summary>
		/// Verifies the connected pipe client and records it as owner, filling ownerSid and the
		/// three owner folder fields; throws UnauthorizedAccessException on any mismatch.
		/// </summary>
		private void Authenticate(){
			uint rawPid;
			if(!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle,out rawPid))throw new UnauthorizedAccessException();
			Process client=Process.GetProcessById((int)rawPid);
			try{
				// Reading Handle opens the process now; while that handle is held, the pid cannot
				// be reused by another process during the checks below.
				client.Handle.ToInt64();
				string expected=BrokerBuild.Development?DEVELOPMENT_CLIENT:Path.GetFullPath(Path.Combine(resources,"PrireTroNativeHost.exe"));
				// The client must be the pinned pid when one is set, must be outside session 0,
				// and must run exactly the expected executable (case-insensitive).
				if((sessionOwner!=0&&rawPid!=sessionOwner)||client.SessionId==0||!string.Equals(client.MainModule.FileName,expected,StringComparison.OrdinalIgnoreCase))throw new UnauthorizedAccessException();
				string sid=null;
				// Runs under the client's identity to read its user SID and three per-user folder
				// paths resolved from its token; the owner folder fields are assigned inside the
				// impersonated call.
				pipe.RunAsClient(new PipeStreamImpersonationWorker(delegate {
					using(WindowsIdentity impersonated=WindowsIdentity.GetCurrent()){
						sid=impersonated.User.Value;
						ownerAppData=Native.UserFolder(impersonated.Token,new Guid("3EB685DB-65F9-4CF6-A03A-E3EF65729F3D"));
						ownerLocalAppData=Native.UserFolder(impersonated.Token,new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091"));
						ownerProfile=Native.UserFolder(impersonated.Token, new Guid("5E6C858F-0E22-4760-9AFE-EA3317B67173"));
					}
					}));
				if(sid==null)throw new UnauthorizedAccessException();
				ownerSid=sid;
				long clientStart=client.StartTime.ToUniversalTime().Ticks;
				// A later authentication must come from the same process, matched by pid and start
				// ticks. Example: an owner that restarts and gets the same pid has different start
				// ticks and is rejected.
				if(owner!=null){
					if(owner.Id!=client.Id||ownerStart!=clientStart)throw new UnauthorizedAccessException();
				}
				ownerStart=clientStart;
				// The first verified client becomes owner; nulling client keeps the finally block
				// from disposing the Process now held in owner.
				if(owner==null){owner=client;client=null;}
			}finally{if(client!=null)client.Dispose();}
		}
		/// <summary>
		/// Routes on the action string: hello and status report state, start and stop manage the
		/// engine, and request forwards a validated call; any other action throws INVALID_REQUEST.
		/// </summary>
		private object Dispatch(Dictionary<string, object> request){
						string action=Text(request,"action");
			// running is true only while a live engine process exists. A dead one is cleaned up
			// through StopEngine, and posture additionally requires a discovered port.
			if(action=="hello"||action=="status"){
				bool running;lock(engineLock){
					running=engine!=null&&engine.Process!=null&&!engine.Process.HasExited;
					if(!running)StopEngine();
					// hello signs the supplied nonce so the client can check this broker holds the
					// identity key; status returns a null signature.
					string signature=action=="hello"?SignNonce(Text(request,"nonce")):null;
				return new{schema=1,running,posture=running&&port!=0,signature};
                }
                }
			if(action=="start"){
							// An absent engineDir becomes the empty string, which
							// ResolveEngineDirectory maps to the install directory.
							string selected=request.ContainsKey("engineDir")?Text(request,"engineDir"):"";
                StartEngine(selected);
                    return new{started=true};
                }
			if(action=="stop"){ StopEngine();return new{started=false};}
			if(action!="request")throw new InvalidOperationException("INVALID_REQUEST");
										string endpoint=Text(request,"path");
						object body=request.ContainsKey("body")?request["body"]:null;
				// Validation runs before engineLock is taken, so a rejected body never touches the
				// engine.
				ValidateRequest(endpoint,body);
						lock(engineLock){
							EngineReply reply=EngineRequest(endpoint,body);
						// For successful replies, endpoints that report a port must return an int
						// in 0..65535, and /set_proxy_mode must also echo the requested mode;
						// otherwise the engine is stopped and ENGINE_RESPONSE_INVALID is raised.
						if(reply.status==200&&reply.body.code==0){
							try{
								if(endpoint=="/set_app_proxy_apps"||endpoint=="/set_advanced_proxy"){
									var data=reply.body.data as Dictionary<string,object>;
									object rawPort;
									if(data==null||!data.TryGetValue("port",out rawPort)||!(rawPort is int)||(int)rawPort<0||(int)rawPort>65535)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");
								}
								if(endpoint=="/set_proxy_mode"){
									var data=reply.body.data as Dictionary<string,object>;object rawPort;object rawMode;
									string expected=Text((Dictionary<string,object>)body,"mode");
									if(data==null||!data.TryGetValue("mode",out rawMode)||!(rawMode is string)||(string)rawMode!=expected||!data.TryGetValue("port",out rawPort)||!(rawPort is int)||(int)rawPort<0||(int)rawPort>65535)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");
								}
							}catch{StopEngine();throw;}}
							// Non-200 or nonzero-code replies are still returned as data, so the
							// client sees the engine's status, code and diagnostics with ok=true.
							return reply;
			}
			}
		/// <summary>
		/// Allow-list for engine calls: each accepted path has a fixed body shape, and anything
		/// else throws an InvalidOperationException whose message names the rule broken.
		/// </summary>
		internal static void ValidateRequest(string path,object body){
	// Bodiless query paths. Example: "/del_proxy?port=8080" matches, while
	// "/del_proxy?port=123456" (six digits) does not. A user_id may be empty and at most 128 word
	// or dash characters.
	bool legacyEmpty=path=="/active_user"||path=="/list_proxy"||path=="/list_app_whitelist"||path=="/tun_enabled"||path=="/traffic_stats"||
		Regex.IsMatch(path,"^/switch_user\\?user_id=[\\w-]{0,128}$")||Regex.IsMatch(path,"^/del_proxy\\?port=[0-9]{1,5}$")||
		Regex.IsMatch(path,"^/list_proxy\\?ip=[a-zA-Z0-9.%:_-]{1,256}$");
	// These paths pass only with a null body; with a body they fall through and end as
	// INVALID_REQUEST.
	if(legacyEmpty&&body==null)return;
	var data=body as Dictionary<string,object>;if(data==null)throw new InvalidOperationException("INVALID_REQUEST");
	if(path=="/stop_app_proxy"&&data.Count==0)return;
	// The body must be exactly {"apps": [...]} with at most 200 entries. Each entry holds a
	// boolean enabled, two or three keys from app, enabled and proxy, and an app that passes the
	// /set_app_proxy_apps rules.
	if(path=="/set_advanced_proxy"){
		object[] apps=data.ContainsKey("apps")?data["apps"] as object[]:null;
		if(data.Count!=1||apps==null||apps.Length>200)throw new InvalidOperationException("INVALID_ROUTES");
		var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach(object value in apps){
			var entry=value as Dictionary<string,object>;
			if(entry==null||entry.Count<2||entry.Count>3||!entry.ContainsKey("enabled")||!(entry["enabled"] is bool))throw new InvalidOperationException("INVALID_ROUTES");
			foreach(string key in entry.Keys){if(key!="app"&&key!="enabled"&&key!="proxy")throw new InvalidOperationException("INVALID_ROUTES");}
			string app=Text(entry,"app");ValidateRequest("/set_app_proxy_apps",new Dictionary<string,object>{{"apps",new object[]{app}}});
			if((bool)entry["enabled"]){
				// Enabled entries must have distinct file names, compared case-insensitively after
				// turning slashes into backslashes. Example: "C:\a\x.exe" and "D:/b/X.EXE"
				// conflict.
				if(!seen.Add(Path.GetFileName(app.Replace('/','\\'))))throw new InvalidOperationException("ROUTE_PATH_CONFLICT");
				var upstream=entry.ContainsKey("proxy")?entry["proxy"] as Dictionary<string,object>:null;
				// An enabled entry's proxy must pass the upstream checks and also carry a
				// non-blank user name and password; a missing proxy fails as INVALID_REQUEST.
				ValidateRequest("/set_app_proxy",upstream);
				if(String.IsNullOrWhiteSpace(Text(upstream,"user_name"))||String.IsNullOrWhiteSpace(Text(upstream,"password")))throw new InvalidOperationException("INVALID_UPSTREAM");
			}
		}return;
	}
	// Exactly one key, mode, whose value is "app" or "isolate".
	if(path=="/set_proxy_mode"){string mode=Text(data,"mode");if(data.Count!=1||(mode!="app"&&mode!="isolate"))throw new InvalidOperationException("INVALID_PROXY_MODE");return;}
	if(path=="/set_app_proxy_apps"){
		if(data.Count!=1)throw new InvalidOperationException("INVALID_RULES");
		object[] entries=data.ContainsKey("apps")?data["apps"] as object[]:null;
		if(entries==null||entries.Length>200)throw new InvalidOperationException("INVALID_RULES");
		foreach(object value in entries){
			string item=value as string;
			// Each rule must be non-blank without surrounding whitespace, at most 32767
			// characters, not "." or "..", and free of control characters and * ? < > " |.
			if(String.IsNullOrWhiteSpace(item)||item!=item.Trim()||item.Length>32767||item=="."||item==".."||Regex.IsMatch(item,"[\\x00-\\x1f*?<>\"|]"))throw new InvalidOperationException("INVALID_RULES");
			// A slash, backslash or colon makes the rule a path, which must end in .exe and start
			// with a drive letter and separator or with a double backslash. Otherwise it is a bare
			// name of at most 255 characters. Example: "x\y.exe" is rejected, "C:\x\y.exe" is
			// accepted.
			bool absolute=item.Contains("\\")||item.Contains("/")||item.Contains(":");
			if(absolute?!item.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||
				(!Regex.IsMatch(item,"^[a-zA-Z]:[\\\\/]")&&!item.StartsWith("\\\\")):item.Length>255)throw new InvalidOperationException("INVALID_RULES");
		}
		return;
	}
	if(path!="/set_app_proxy"&&path!="/set_proxy")throw new InvalidOperationException("INVALID_REQUEST");
	// Because Text throws on a missing key, four keys means exactly addr, user_name, password and
	// protocol.
	if(data.Count!=4)throw new InvalidOperationException("INVALID_UPSTREAM");
	if(Text(data,"protocol")!="http"&&Text(data,"protocol")!="socks5")throw new InvalidOperationException("INVALID_UPSTREAM");
	foreach(string field in new[]{"addr","user_name","password","protocol"}){string value=Text(data,field);
	if(value.Length>4096||value.IndexOf('\0')>=0)throw new InvalidOperationException("INVALID_UPSTREAM");}
	if(!Regex.IsMatch(Text(data,"addr"),"^[^\\s/\\\\]+:[0-9]{1,5}$"))throw new InvalidOperationException("INVALID_UPSTREAM");
}
		/// <summary>
		/// Does nothing while an engine is alive; otherwise it verifies the bundle, launches the
		/// engine with the owner's folders and blocks until the engine reports its port and answers
		/// a probe. Every failure stops the engine and surfaces as ENGINE_START_FAILED.
		/// </summary>
		private void StartEngine(string requestedDirectory){
			lock(engineLock){
				if(engine!=null&&engine.Process!=null&&!engine.Process.HasExited)return;
				StopEngine();
				string directory=ResolveEngineDirectory(requestedDirectory);
				string normalizedDirectory=Path.GetFullPath(directory).TrimEnd('\\');
				// The install directory is checked against built-in SHA-256 hashes; any other
				// directory must pass the downloaded-bundle checks.
				if(string.Equals(normalizedDirectory,Path.GetFullPath(resources).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))VerifyBundle(directory);else VerifyDownloadedBundle(directory);
				// The owner folders are filled only by Authenticate, so an unauthenticated session
				// cannot start the engine.
				if(String.IsNullOrEmpty(ownerAppData))throw new InvalidOperationException("USER_PROFILE_UNAVAILABLE");
				string userStorage=Path.Combine(ownerAppData,"PrireTro");
				string localUserStorage=Path.Combine(ownerLocalAppData,"PrireTro");
				string root=Path.Combine(userStorage,"priretro-engine");
				Directory.CreateDirectory(root);
				// This nests leaseLock inside engineLock; rechecking here keeps an engine from
				// being launched for a session that was revoked or closed during verification.
				lock(leaseLock){
					if(revoked||stopping||owner==null||owner.HasExited)throw new InvalidOperationException("SESSION_CLOSED");
					engine=new EngineProcess(Path.Combine(directory,"PrireTroEngine.exe"),"",root,userStorage,localUserStorage,ownerProfile);
				}
				// The port comes from a stderr line such as "local_http_port=52100". End of stream
				// or a read error before such a line fails discovery, and values outside 1..65535
				// are ignored.
				TaskCompletionSource<int> discovered=new TaskCompletionSource<int>();
				EngineProcess child=engine;
				Task.Run(delegate {
					try{
						string log;
						while((log=ReadLine(child.Error.BaseStream,8192))!=null){
								Match match=Regex.Match(log,"^local_http_port=([0-9]{1,5})\\s*$");int value;
								if(match.Success&&int.TryParse(match.Groups[1].Value,out value)&&value>0&&value<=65535)discovered.TrySetResult(value);
						}
							discovered.TrySetException(new IOException("ENGINE_EXITED"));
						}catch{discovered.TrySetException(new IOException("ENGINE_EXITED"));}
                            });
                        // Drains stdout so the engine cannot stall on a full output pipe.
                        Task.Run(delegate { try { child.Output.BaseStream.CopyTo(Stream.Null); } catch { } });
                        try{
						// Waits at most 30 seconds for the port, then confirms the engine answers
						// /active_user with code 0.
						if(!discovered.Task.Wait(30000))throw new InvalidOperationException("ENGINE_START_TIMEOUT");
							port=discovered.Task.Result;
						EngineReply active=EngineRequest("/active_user",null);
						if(active.status!=200||active.body.code!=0)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");
                    }catch{StopEngine();throw new InvalidOperationException("ENGINE_START_FAILED");}
                }
                }
		/// <summary>
		/// Calls the engine over loopback with no proxy, no redirects and 10-second timeouts. A
		/// body makes it a JSON POST, otherwise a GET. Error statuses are still read and parsed.
		/// </summary>
		private EngineReply EngineRequest(string path,object body){
			if(engine==null||engine.Process==null||engine.Process.HasExited||port==0)throw new InvalidOperationException("ENGINE_NOT_READY");
				HttpWebRequest request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+port+path);
				request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=10000;request.ReadWriteTimeout=10000;
			if(body!=null){byte[] payload=Encoding.UTF8.GetBytes(json.Serialize(body));request.Method="POST";request.ContentType="application/json";request.ContentLength=payload.Length;using(Stream input=request.GetRequestStream())input.Write(payload,0,payload.Length);}
			HttpWebResponse response;try{response=(HttpWebResponse)request.GetResponse();}catch(WebException error){response=error.Response as HttpWebResponse;if(response==null)throw new InvalidOperationException("ENGINE_REQUEST_FAILED");}
			// Response bodies over 65536 bytes throw IOException, which Run reports as
			// BACKEND_FAILURE.
			using(response){using(Stream output=response.GetResponseStream()){string payload=ReadPayload(output,65536);
						// An engine without /set_advanced_proxy gets a synthetic reply whose code
						// equals the HTTP status, so Dispatch skips its port check.
						if(path=="/set_advanced_proxy"&&(response.StatusCode==HttpStatusCode.NotFound||response.StatusCode==HttpStatusCode.MethodNotAllowed))
						return new EngineReply{status=(int)response.StatusCode,body=new EngineBody{code=(int)response.StatusCode,message="UNSUPPORTED_ENDPOINT",data=null}};
						return ParseEngineResponse((int)response.StatusCode,payload);}}
}
/// <summary>
/// Keeps data only when code is 0, and keeps the raw payload as diagnostics only for non-2xx
/// statuses or nonzero codes.
/// </summary>
internal EngineReply ParseEngineResponse(int status,string payload){
	var data=json.DeserializeObject(payload) as Dictionary<string,object>;
	if(data==null)throw new InvalidOperationException("ENGINE_RESPONSE_INVALID");
	int code=Convert.ToInt32(data["code"]);string message=data.ContainsKey("message")?data["message"] as string:null;object value=data.ContainsKey("data")?data["data"]:null;
	return new EngineReply{status=status,body=new EngineBody{code=code,data=code==0?value:null,message=message},diagnostics=new EngineDiagnostics{version=1,response=status<200||status>=300||code!=0?payload:null}};
}
			/// <summary>
			/// Empty input, or a path equal to the install directory after normalizing and trimming
			/// trailing backslashes, resolves to the install directory. Other paths must be rooted,
			/// existing and not reparse points.
			/// </summary>
			private string ResolveEngineDirectory(string requested){
					if(String.IsNullOrEmpty(requested))return resources;
			if(!Path.IsPathRooted(requested))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
				string path=Path.GetFullPath(requested);
				string requestedKey=path.TrimEnd('\\');
							if(string.Equals(requestedKey,Path.GetFullPath(resources).TrimEnd('\\'),StringComparison.OrdinalIgnoreCase))return resources;
				DirectoryInfo info=new DirectoryInfo(path);
				if(!info.Exists||(info.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
				return path;
			}
				/// <summary>
				/// A downloaded bundle passes only if all four files exist as plain files and a
				/// 128-hex-digit hash from the companion file prefixes the folder name. That hash
				/// must also equal the published one and the archive's SHA-512, and each checked
				/// file must match its archive entry by SHA-512.
				/// </summary>
				internal static void VerifyDownloadedBundle(string directory){
					string[] files={"PrireTroEngine.exe","WinDivert.dll","WinDivert64.sys","PrireTroEngine.zip"};
					foreach(string name in files){string path=Path.Combine(directory,name);if(!File.Exists(path))throw new InvalidOperationException("ENGINE_FILES_MISSING");
					if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");}
					string hashPath=Path.Combine(directory,"PrireTroEngine.zip.sha512");
					if(!File.Exists(hashPath)||(File.GetAttributes(hashPath)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
					string expected=File.ReadAllText(hashPath,Encoding.UTF8).Trim();
					if(!Regex.IsMatch(expected,"^[a-f0-9]{128}$",RegexOptions.IgnoreCase)||!new DirectoryInfo(directory).Name.StartsWith(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
					// The folder, its hash file and archive are the requester's own; only the hash that the download server publishes vouches for them.
					HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://downloads.example/assets/app/prod/engine/PrireTroEngine.zip.sha512");request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=10000;request.ReadWriteTimeout=10000;
					// The published hash is read with a 1024-byte cap; network failures map to
					// ENGINE_INTEGRITY_FAILED.
					string published;try{using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())using(Stream body=response.GetResponseStream())published=ReadPayload(body,1024).Trim();}catch(WebException){throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");}
					if(!published.Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
					using(SHA512 sha=SHA512.Create())using(FileStream package=File.OpenRead(Path.Combine(directory,"PrireTroEngine.zip"))){string actual=BitConverter.ToString(sha.ComputeHash(package)).Replace("-","").ToLowerInvariant();if(!actual.Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
						// The engine and driver files that run must be the verified archive's own, read from the same open archive, which no one can write meanwhile.
						package.Position=0;
						// leaveOpen keeps the FileStream open for the outer using, which owns and
						// finally closes it; a missing entry fails verification.
						using(ZipArchive archive=new ZipArchive(package,ZipArchiveMode.Read,true))foreach(string name in BrokerBuild.Hashes.Keys){ZipArchiveEntry entry=archive.GetEntry(name);if(entry==null)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
							using(Stream packed=entry.Open())using(FileStream file=File.OpenRead(Path.Combine(directory,name)))if(Convert.ToBase64String(sha.ComputeHash(packed))!=Convert.ToBase64String(sha.ComputeHash(file)))throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");}}
				}
			/// <summary>
			/// Every file named in the build's hash table must exist and not be a reparse point.
			/// Unless hashing is switched off, its lowercase hex SHA-256 must equal the declared
			/// value exactly.
			/// </summary>
			internal static void VerifyBundle(string directory){
				foreach(KeyValuePair<string,string> declared in BrokerBuild.Hashes){
					string path=Path.Combine(directory,declared.Key);if(!File.Exists(path))throw new InvalidOperationException("ENGINE_FILES_MISSING");
					if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
					if(!BrokerBuild.SkipBundleHashVerification)using(SHA256 sha=SHA256.Create())using(FileStream stream=File.OpenRead(path)){
						string actual=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();
						if(actual!=declared.Value)throw new InvalidOperationException("ENGINE_INTEGRITY_FAILED");
					}
				}
			}
/// <summary>
/// Machine-wide state folder under the common application data directory.
/// </summary>
internal static string StateRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"PrireTroProxy");}}
			internal static void EnsureIdentity(string resources){EnsureIdentity(resources,StateRoot);}
			/// <summary>
			/// Generates a 2048-bit RSA key when the state folder was just re-secured or holds no
			/// key. The key goes to a fresh temp file, is moved into place only if no key appeared
			/// meanwhile, and the temp file is removed in every case.
			/// </summary>
			internal static void EnsureIdentity(string resources,string stateRoot){
				bool recreated=SecureDirectory(stateRoot);
				string privatePath=Path.Combine(stateRoot,"identity.xml");
				string publicPath=Path.Combine(resources,"PrireTroProxyService.public.xml");
				if(recreated||!File.Exists(privatePath)){
					using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048)){rsa.PersistKeyInCsp=false;string temporary=Path.Combine(stateRoot,Guid.NewGuid().ToString("N")+".tmp");
						try{using(FileStream output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(StreamWriter writer=new StreamWriter(output,Encoding.UTF8))writer.Write(rsa.ToXmlString(true));
							// After re-securing, the old key is deleted so a key written under the
							// previous ACL is not kept.
							if(recreated)File.Delete(privatePath);if(File.Exists(privatePath))File.Delete(temporary);else File.Move(temporary,privatePath);}
						finally{if(File.Exists(temporary))File.Delete(temporary);}}
				}
				if((File.GetAttributes(privatePath)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
				// The public half is rewritten to the install directory on every call so clients
				// can verify SignNonce output.
				using(RSACryptoServiceProvider signer=new RSACryptoServiceProvider()){signer.PersistKeyInCsp=false;signer.FromXmlString(File.ReadAllText(privatePath,Encoding.UTF8));File.WriteAllText(publicPath,signer.ToXmlString(false),Encoding.UTF8);}
		}
		/// <summary>
		/// Development builds return no signature. Otherwise the nonce must be 64 lowercase hex
		/// characters, and its UTF-8 text is signed with the stored key using SHA-256.
		/// </summary>
		private string SignNonce(string nonce){
			if(BrokerBuild.Development)return null;
			if(!Regex.IsMatch(nonce,"^[a-f0-9]{64}$"))throw new InvalidOperationException("INVALID_REQUEST");
			string path=Path.Combine(StateRoot,"identity.xml");
			if(!File.Exists(path)||(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("BACKEND_IDENTITY_INVALID");
			using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(File.ReadAllText(path,Encoding.UTF8));return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(nonce),"SHA256"));}
		}
		/// <summary>
		/// Requires administrator rights and rejects reparse points on the path or its ancestors.
		/// An existing folder must have an accepted owner; a too-permissive ACL only marks it for
		/// re-creation. The folder then gets a protected ACL with Administrators as owner and full
		/// control for SYSTEM and Administrators only.
		/// </summary>
		internal static bool SecureDirectory(string path){
			Program.RequireAdministrator();
			ValidateAncestors(path);bool recreateState=false;
			if(Directory.Exists(path)){
				DirectorySecurity current=Directory.GetAccessControl(path);
				ValidateDirectoryOwner(current);
				try{ValidateProtectedDirectoryAcl(current);}catch(UnauthorizedAccessException){recreateState=true;}
			}
			DirectorySecurity acl=new DirectorySecurity();
			acl.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null));
			acl.SetAccessRuleProtection(true,false);
		foreach(WellKnownSidType sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})
			acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
		// Returns true when the previous ACL failed validation, which tells EnsureIdentity to
		// regenerate the key.
		Directory.CreateDirectory(path,acl);Directory.SetAccessControl(path,acl);ValidateProtectedDirectory(path);return recreateState;
		}
		/// <summary>
		/// Walks from the path up to its root, checking only the levels that exist.
		/// </summary>
		internal static void ValidateAncestors(string path){
			for(DirectoryInfo item=new DirectoryInfo(path);item!=null;item=item.Parent)if(item.Exists&&(item.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("STATE_DIRECTORY_INVALID");
		}
		internal static void ValidateProtectedDirectory(string path){ValidateProtectedDirectoryAcl(Directory.GetAccessControl(path));}
		/// <summary>
		/// Accepts Administrators, SYSTEM or the fixed service SID as owner; any other owner throws
		/// UNTRUSTED_DIRECTORY_OWNER.
		/// </summary>
		private static void ValidateDirectoryOwner(DirectorySecurity acl){
			var administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
			var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
			var service=new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
			IdentityReference owner=acl.GetOwner(typeof(SecurityIdentifier));
			if(!owner.Equals(administrators)&&!owner.Equals(system)&&!owner.Equals(service))throw new UnauthorizedAccessException("UNTRUSTED_DIRECTORY_OWNER");
		}
		/// <summary>
		/// Fails when any Allow rule, inherited or explicit, grants a write, delete, permission or
		/// ownership right to an identity other than Administrators, SYSTEM, the service SID or
		/// S-1-3-0. Deny rules and read-only grants are ignored.
		/// </summary>
		internal static void ValidateProtectedDirectoryAcl(DirectorySecurity acl){
			ValidateDirectoryOwner(acl);
			var administrators=new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null);
			var system=new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null);
			var service=new SecurityIdentifier("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
			FileSystemRights mutable=FileSystemRights.WriteData|FileSystemRights.AppendData|FileSystemRights.WriteExtendedAttributes|FileSystemRights.DeleteSubdirectoriesAndFiles|
				FileSystemRights.WriteAttributes|FileSystemRights.Delete|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership;
			foreach(FileSystemAccessRule rule in acl.GetAccessRules(true,true,typeof(SecurityIdentifier)))
				if(rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&mutable)!=0&&!rule.IdentityReference.Equals(administrators)&&
					!rule.IdentityReference.Equals(system)&&!rule.IdentityReference.Equals(service)&&rule.IdentityReference.Value!="S-1-3-0")
					throw new UnauthorizedAccessException("UNTRUSTED_DIRECTORY_ACCESS");
		}
	/// <summary>
	/// Snapshots the pipe, the engine and the port under leaseLock and marks the lease revoked,
	/// then acts outside the lock. Disposing the pipe unblocks Run, and the engine is shut down
	/// only on the first revocation since authentication. The engine field stays set for
	/// StopEngine.
	/// </summary>
	private void RevokeLease(){EngineProcess current;int managePort;NamedPipeServerStream streamToClose;lock(leaseLock){streamToClose=pipe;current=revoked?null:engine;managePort=port;revoked=true;}try{if(streamToClose!=null)streamToClose.Dispose();}catch(IOException){}if(current!=null){try{ShutdownEngine(current,managePort);}catch(Exception){}}}
		/// <summary>
		/// Locking the engine object serializes concurrent shutdowns. A /shutdown POST with
		/// 3-second timeouts is followed, on HTTP 200, by up to 5 s of waiting for exit. Request
		/// errors are swallowed, and Kill runs afterwards either way.
		/// </summary>
		internal static void ShutdownEngine(EngineProcess current,int managePort){
				lock(current){try{if(current.Process!=null&&!current.Process.HasExited&&managePort!=0){
					HttpWebRequest request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+managePort+"/shutdown");request.Proxy=null;request.AllowAutoRedirect=false;request.Method="POST";request.ContentLength=0;request.Timeout=3000;request.ReadWriteTimeout=3000;using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode==HttpStatusCode.OK)current.Process.WaitForExit(5000);} }}catch{}current.Kill();}
			}
			/// <summary>
			/// Clears engine and port only once the process is gone. Otherwise it rethrows the
			/// first shutdown or dispose error, or ENGINE_STOP_FAILED, and leaves the fields set so
			/// a later call can retry. A successful stop then waits briefly for the engine files to
			/// be released.
			/// </summary>
			internal void StopEngine(){
				EngineProcess current;
				lock(engineLock){current=engine;if(current!=null){Exception issue=null;try{ShutdownEngine(current,port);}catch(Exception error){issue=error;}
						bool exited=current.Process==null;
						try{exited=exited||current.Process.HasExited;}catch{}
 						if(exited){try{current.Dispose();}catch(Exception error){issue=issue??error;}
                                                exited=current.Process==null;try{exited=exited||current.Process.HasExited;}catch{}}
		if(!exited)throw issue??new InvalidOperationException("ENGINE_STOP_FAILED");
                                                engine=null;port=0;
					try{WaitForEngineFilesReleased(current.ExecutablePath);}catch(Exception){}return;
				}port=0;engine=null;}
			}
			/// <summary>
			/// Polls every 50 ms for exclusive access to the engine executable and both driver
			/// files, skipping missing ones. All three share one 5-second budget; access denied
			/// fails immediately.
			/// </summary>
			internal static void WaitForEngineFilesReleased(string executable){
				string directory=Path.GetDirectoryName(executable);
				Stopwatch wait=Stopwatch.StartNew();
				foreach(string name in new[]{executable,Path.Combine(directory,"WinDivert.dll"),Path.Combine(directory,"WinDivert64.sys")}){
					while(File.Exists(name)){
						try{using(File.Open(name,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}break;}
						catch(IOException){if(wait.ElapsedMilliseconds>=5000)throw new InvalidOperationException("ENGINE_STOP_FAILED");Thread.Sleep(50);continue;}
						catch(UnauthorizedAccessException){throw new InvalidOperationException("ENGINE_STOP_FAILED");}
                                }
                                }
                        }
		/// <summary>
		/// Reply shapes serialized back to the pipe client as a request's data.
		/// </summary>
		internal sealed class EngineBody{public int code;public object data;public string message;}
		internal sealed class EngineDiagnostics{public int version;public string response;}
		internal sealed class EngineReply{public int status;public EngineBody body;public EngineDiagnostics diagnostics;}
		/// <summary>
		/// A missing key or a non-string value throws INVALID_REQUEST, which is the error callers
		/// report for absent fields.
		/// </summary>
		internal static string Text(Dictionary<string, object> data,string key){object value;if(!data.TryGetValue(key,out value)||!(value is string))throw new InvalidOperationException("INVALID_REQUEST");return (string)value;}
        /// <summary>
        /// Reads byte by byte so no bytes past the newline are consumed. The newline is dropped and
        /// a preceding CR is kept. With maximum 65536, the 65537th byte before a newline throws;
        /// end of stream returns any partial line or null if none.
        /// </summary>
        internal static string ReadLine(Stream stream,int maximum){
                using(MemoryStream output=new MemoryStream()){int value;
                        while((value=stream.ReadByte())!=-1){
                                if(value==10)return Encoding.UTF8.GetString(output.ToArray());
                                if(output.Length>=maximum)throw new IOException("MESSAGE_TOO_LARGE");
                                output.WriteByte((byte)value);
                        }
                        return output.Length==0?null:Encoding.UTF8.GetString(output.ToArray());
                }
        }
        /// <summary>
        /// Reads to end of stream; throws as soon as the running total would exceed maximum.
        /// </summary>
        private static string ReadPayload(Stream stream,int maximum){
                using(MemoryStream output=new MemoryStream()){byte[] chunk=new byte[4096];int count;
                        while((count=stream.Read(chunk,0,chunk.Length))>0){
                                if(output.Length+count>maximum)throw new IOException("MESSAGE_TOO_LARGE");
                                output.Write(chunk,0,count);
                        }
                        return Encoding.UTF8.GetString(output.ToArray());
                }
        }
			/// <summary>
			/// Sets stopping first so Run's loop and StartEngine see it, then revokes the lease and
			/// stops the engine, ignoring errors from both.
			/// </summary>
			public void Dispose(){stopping=true;try{RevokeLease();}catch(Exception){}try{StopEngine();}catch(Exception){}}
		}
}
