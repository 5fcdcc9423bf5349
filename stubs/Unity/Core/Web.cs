// Stand-in for UnityEngine.Networking (UnityWebRequest and its handlers) over HttpClient, written from the game's callers.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { public byte[] data { get; protected set; } }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        public string text => bytes == null ? "" : Encoding.UTF8.GetString(bytes);
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest request;
        public override bool isDone => request.isDone;
    }

    // The request runs on the thread pool; its completion is seen by polling isDone (from a coroutine or a busy-wait).
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        static readonly HttpClient client = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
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
        public bool isDone => done;
        public Result result => done ? res : Result.InProgress;
        public string error => done ? err : null;
        public long responseCode => done ? code : 0;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again");
            sent = true;
            var op = new UnityWebRequestAsyncOperation { request = this };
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
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", headers.TryGetValue("Content-Type", out var ct) ? ct : "application/octet-stream");
                }
                foreach (var h in headers)
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
                using var resp = await client.SendAsync(msg, cts.Token).ConfigureAwait(false);
                var body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                code = (long)resp.StatusCode;
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (code >= 400) { res = Result.ProtocolError; err = $"HTTP/1.1 {code} {resp.ReasonPhrase}"; }
                else res = Result.Success;
            }
            catch (OperationCanceledException) { res = Result.ConnectionError; err = "Request aborted"; }
            catch (HttpRequestException e) { res = Result.ConnectionError; err = e.InnerException is System.Net.Sockets.SocketException ? "Cannot connect to destination host" : e.Message; }
            catch (Exception e) { res = Result.ConnectionError; err = e.Message; }
            finally { done = true; }
        }
        /// <summary>
        /// Dispose here only cancels a request still in flight. Unity's Dispose also disposes the
        /// upload and download handlers by default, whereas here they stay readable after Dispose.
        /// </summary>
        public void Dispose() { if (!done && sent) cts.Cancel(); }
    }
}
