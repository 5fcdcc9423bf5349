// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers) over HttpClient, written from the game's callers.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override bool isDone => webRequest.isDone;
    }

    // The request runs on the thread pool; its completion is seen by polling isDone (from a coroutine or a busy-wait).
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbDELETE = "DELETE", kHttpVerbHEAD = "HEAD";
        static readonly HttpClient client = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        readonly CancellationTokenSource cts = new();
        volatile bool done;
        Result res = Result.InProgress;
        string err;
        long code;
        bool sent;

        public string url { get; set; }
        public string method { get; set; } = "GET";
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool isDone => done;
        public Result result => done ? res : Result.InProgress;
        public string error => done ? err : null;
        public long responseCode => done ? code : 0;
        public float downloadProgress => done ? 1 : 0;
        public float uploadProgress => done ? 1 : 0;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new(uri, "GET", new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Delete(string uri) => new(uri, "DELETE");
        public static UnityWebRequest Head(string uri) => new(uri, "HEAD");
        public static UnityWebRequest Post(string uri, string postData) =>
            new(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = "application/x-www-form-urlencoded" });
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new(uri, "POST", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static UnityWebRequest Put(string uri, string bodyData) => new(uri, "PUT", new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyData ?? "")));
        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace("+", " "));

        public void SetRequestHeader(string name, string value) => headers[name] = value;
        public string GetRequestHeader(string name) => headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => responseHeaders != null && responseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again");
            sent = true;
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(Run);
            return op;
        }
        async Task Run()
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), url);
                if (uploadHandler?.data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    var ct = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var tcs = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                if (timeout > 0) tcs.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var resp = await client.SendAsync(msg, tcs.Token).ConfigureAwait(false);
                var body = await resp.Content.ReadAsByteArrayAsync(tcs.Token).ConfigureAwait(false);
                var rh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in resp.Headers) rh[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) rh[h.Key] = string.Join(", ", h.Value);
                responseHeaders = rh;
                code = (long)resp.StatusCode;
                if (downloadHandler != null) { downloadHandler.bytes = body; downloadHandler.isDone = true; }
                if (code >= 400) { res = Result.ProtocolError; err = $"HTTP/1.1 {code} {resp.ReasonPhrase}"; }
                else res = Result.Success;
            }
            catch (OperationCanceledException) when (!cts.IsCancellationRequested) { res = Result.ConnectionError; err = "Request timeout"; }
            catch (OperationCanceledException) { res = Result.ConnectionError; err = "Request aborted"; }
            catch (HttpRequestException e) { res = Result.ConnectionError; err = e.InnerException is System.Net.Sockets.SocketException ? "Cannot connect to destination host" : e.Message; }
            catch (Exception e) { res = Result.ConnectionError; err = e.Message; }
            finally { done = true; }
        }
        public void Abort() { if (!done) cts.Cancel(); }
        public void Dispose()
        {
            if (!done && sent) cts.Cancel();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
        }
    }
}
