/*
 * Sends business API calls for the front end: it checks the id, URL, method, timeout, headers and
 * body, sends the request directly with redirects off, reads at most 4 MiB and returns status, two
 * chosen headers and the body text. Two shared maps link Request and Cancel. requests holds each
 * in-flight request so Cancel can abort it; cancelled remembers ids cancelled before Request
 * registered them. Request checks cancelled both before and after registering, so a cancel
 * arriving at any point is honoured.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace PrireTro.Desktop
{
  internal static class BusinessHttp
  {
    private static readonly ConcurrentDictionary<string, HttpWebRequest> requests = new ConcurrentDictionary<string, HttpWebRequest>();
    private static readonly ConcurrentDictionary<string, DateTime> cancelled = new ConcurrentDictionary<string, DateTime>();

    /// <summary>
    /// Aborts a registered request, which makes its pending call fail; otherwise it stores a
    /// pending-cancel mark. Once 256 marks exist, further early cancels are not stored.
    /// </summary>
    internal static void Cancel(string id)
    {
      Guid parsed;
      if (!Guid.TryParse(id, out parsed)) throw new InvalidOperationException("INVALID_HTTP_ID");
      HttpWebRequest request;
      if (requests.TryGetValue(id, out request)) request.Abort();
      else if (cancelled.Count < 256) cancelled[id] = DateTime.UtcNow;
    }

    internal static object Request(Dictionary<string, object> input, long dispatchWaitMs)
    {
      if (Host.Validation) throw new InvalidOperationException("VALIDATION_NETWORK_DISABLED");
      var requestId = Json.Str(input, "requestId", "");
      Guid parsedRequest;
      if (!Guid.TryParse(requestId, out parsedRequest)) throw new InvalidOperationException("INVALID_HTTP_ID");
      // Marks older than two minutes are purged on every call; enumerating while removing is
      // permitted for ConcurrentDictionary.
      foreach (var item in cancelled) if (DateTime.UtcNow - item.Value > TimeSpan.FromMinutes(2)) { DateTime ignored; cancelled.TryRemove(item.Key, out ignored); }
      DateTime wasCancelled;
      if (cancelled.TryRemove(requestId, out wasCancelled)) throw new InvalidOperationException("HTTP_CANCELLED");
      Uri uri;
      // Only https to priretro.vip on port 443 under /api/ is accepted, with no user info and no
      // fragment; any other URL is rejected before a request exists.
      if (!Uri.TryCreate(Json.Str(input, "url", ""), UriKind.Absolute, out uri) ||
        uri.Scheme != "https" || uri.Host != "priretro.vip" || !uri.IsDefaultPort ||
        uri.UserInfo != "" || !uri.AbsolutePath.StartsWith("/api/", StringComparison.Ordinal) ||
        uri.Fragment != "") throw new InvalidOperationException("DESKTOP_API_ORIGIN_REJECTED");
      // The comparison is case-sensitive, so "get" is rejected.
      var method = Json.Str(input, "method", "");
      var allowed = new HashSet<string> { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS" };
      if (!allowed.Contains(method)) throw new InvalidOperationException("INVALID_HTTP_METHOD");
      // A missing timeout converts to 0 and fails the 1 to 60000 millisecond range check.
      var timeout = Convert.ToInt32(Json.Get(input, "timeout"));
      if (timeout < 1 || timeout > 60000) throw new InvalidOperationException("INVALID_HTTP_TIMEOUT");
      var request = (HttpWebRequest)WebRequest.Create(uri);
      request.Method = method;
      request.AllowAutoRedirect = false;
      request.Timeout = timeout;
      request.ReadWriteTimeout = timeout;
      request.Proxy = null;
      request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      // This throw sits outside the try, so a duplicate id leaves the other request's entry in
      // place.
      if (!requests.TryAdd(requestId, request)) throw new InvalidOperationException("DUPLICATE_HTTP_ID");
      bool dispatchMeasured = method == "POST" && uri.AbsolutePath == "/api/phone/send-code";
      Stopwatch http = null;
      bool httpSucceeded = false;
      try
      {
        // Catches a Cancel that arrived after the first check but before TryAdd, when the id was
        // not yet in requests.
        if (cancelled.TryRemove(requestId, out wasCancelled)) throw new InvalidOperationException("HTTP_CANCELLED");
        var headers = Json.Obj(input["headers"]);
        var allowedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Authorization", "X-User-Id", "X-Language", "X-Timezone", "X-Device-Id", "X-Source", "X-App-Id", "Content-Type", "Accept" };
        foreach (var header in headers)
        {
          if (!allowedHeaders.Contains(header.Key)) continue;
          var value = Json.Text(header.Value);
          // CR or LF is refused so a value cannot begin a new header line.
          if (value.Length > 16384 || value.Contains("\r") || value.Contains("\n")) throw new InvalidOperationException("INVALID_HTTP_HEADER");
          if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) request.ContentType = value;
          else if (header.Key.Equals("Accept", StringComparison.OrdinalIgnoreCase)) request.Accept = value;
          else request.Headers[header.Key] = value;
        }
        // Set after the caller's headers, so these two values always override whatever was
        // supplied.
        request.Headers["X-App-Id"] = "priretro";
        request.Headers["X-Source"] = "priretro";
        var body = Json.Str(input, "body", "");
        if (dispatchMeasured)
        {
          Host.LogStep("native", "phone-sms-dispatch", "succeeded", dispatchWaitMs, requestId, null);
          http = Stopwatch.StartNew();
        }
        if (body != "")
        {
          var bytes = Encoding.UTF8.GetBytes(body);
          // The limit counts UTF-8 bytes, not characters: 400,000 three-byte characters make
          // 1,200,000 bytes and are rejected.
          if (bytes.LongLength > 1048576L) throw new InvalidOperationException("HTTP_BODY_TOO_LARGE");
          request.ContentLength = bytes.LongLength;
          using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException error)
        {
          // Error statuses such as 404 arrive as WebException carrying a response; that response
          // is read normally so the caller sees its status and body.
          response = error.Response as HttpWebResponse;
          if (response == null) throw new InvalidOperationException(
            error.Status == WebExceptionStatus.Timeout ? "BUSINESS_API_TIMEOUT" :
            error.Status == WebExceptionStatus.RequestCanceled ? "HTTP_CANCELLED" : "BUSINESS_API_UNAVAILABLE");
        }
        using (response)
        using (var stream = response.GetResponseStream())
        using (var buffer = new MemoryStream())
        {
          var chunk = new byte[32768];
          int count;
          while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
          {
            // Checked before writing, so exactly 4,194,304 bytes pass and one more byte throws.
            if (buffer.Length + count > 4194304L) throw new InvalidOperationException("HTTP_RESPONSE_TOO_LARGE");
            buffer.Write(chunk, 0, count);
          }
          var responseHeaders = new Dictionary<string, string>();
          foreach (string name in response.Headers.AllKeys)
            if (name.Equals("content-type", StringComparison.OrdinalIgnoreCase) ||
              name.Equals("r-user-notify", StringComparison.OrdinalIgnoreCase)) responseHeaders[name] = response.Headers[name];
          // Decoded as UTF-8 whatever charset the content type names.
          var responseBody = Encoding.UTF8.GetString(buffer.ToArray());
          if (Build.Source)
          {
            object businessCode = null;
            try { businessCode = Json.Get(Json.Obj(Json.Codec.DeserializeObject(responseBody)), "code"); } catch { }
            try
            {
              Directory.CreateDirectory(Path.Combine(Host.DataRoot, "logs"));
              // Overwrites the file each time, so it holds only the most recent response.
              File.WriteAllText(Path.Combine(Host.DataRoot, "logs", "http-summary.json"),
                Json.Codec.Serialize(new { path = uri.AbsolutePath, status = (int)response.StatusCode, code = businessCode }));
            }
            catch { }
          }
          // Set just before returning, so the finally block logs success only when a result is
          // returned.
          httpSucceeded = true;
          return new { status = (int)response.StatusCode, headers = responseHeaders, body = responseBody };
        }
      }
      finally
      {
        HttpWebRequest ignored;
        // Removal frees the id for reuse and stops Cancel from aborting a finished request.
        requests.TryRemove(requestId, out ignored);
        if (http != null) Host.LogStep("native", "phone-sms-http", httpSucceeded ? "succeeded" : "failed", http.ElapsedMilliseconds, requestId, null);
      }
    }
  }
}
