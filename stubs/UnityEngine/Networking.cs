// Stand-in of Unity: UnityEngine.Networking. UnityWebRequest reads file:// URLs from disk and sends http(s)
// requests through HttpClient; while one is in flight the frames let real time pass. DownloadHandlerBuffer,
// DownloadHandlerAudioClip (clips through AudioClip's own reader), UploadHandlerRaw.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public byte[] data => bytes;
        /// <summary>
        /// Always decodes the body as UTF-8 and ignores any charset named in the response's
        /// Content-Type, which Unity's DownloadHandler honours.
        /// </summary>
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        internal virtual void Received(byte[] b, string url) { bytes = b; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;
        AudioClip clip;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { type = audioType; }
        public bool streamAudio { get; set; }
        public AudioClip audioClip => clip;
        internal override void Received(byte[] b, string url)
        {
            base.Received(b, url);
            clip = AudioClip.FromBytes(Path.GetFileNameWithoutExtension(new Uri(url).LocalPath), b, type, streamAudio);
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] bytes;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly System.Collections.Generic.Dictionary<string, string> headers = new System.Collections.Generic.Dictionary<string, string>();
        volatile bool done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => done;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.doneCheck = () => done;
            Uri uri;
            try { uri = new Uri(url); }
            catch (UriFormatException) { Finish(Result.ConnectionError, "Cannot resolve destination host", 0, null); return op; }
            if (uri.IsFile)
            {
                try { Finish(Result.Success, null, 200, File.ReadAllBytes(uri.LocalPath)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Finish(Result.ConnectionError, "Cannot connect to destination host", 0, null); }
                return op;
            }
            Interlocked.Increment(ref Engine.realOpsInFlight);
            Task.Run(Send);
            return op;
        }

        async Task Send()
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.bytes != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.bytes);
                    if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var kv in headers)
                    if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && msg.Content != null)
                    {
                        msg.Content.Headers.Remove(kv.Key);
                        msg.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                using var resp = await http.SendAsync(msg, cts.Token);
                var body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                int code = (int)resp.StatusCode;
                if (code >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + code + " " + resp.ReasonPhrase, code, body);
                else Finish(Result.Success, null, code, body);
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, "Request timeout", 0, null); }
            catch (HttpRequestException e) { Finish(Result.ConnectionError, e.Message, 0, null); }
            finally { Interlocked.Decrement(ref Engine.realOpsInFlight); }
        }

        void Finish(Result r, string err, long code, byte[] body)
        {
            responseCode = code;
            error = err;
            if (body != null && downloadHandler != null)
            {
                try { downloadHandler.Received(body, url); }
                catch (Exception e) { r = Result.DataProcessingError; error = e.Message; }
            }
            result = r;
            done = true;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
