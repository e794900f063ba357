// Stands in for UnityEngine.Networking: UnityWebRequest makes real HTTP requests through HttpClient.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone { get; internal set; }
        /// <summary>
        /// Dispose does nothing here, while Unity's DownloadHandler.Dispose frees the handler's
        /// native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest m_Request;
        public override bool isDone => m_Request.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's Result enum also has DataProcessingError, which this stub never reports.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient s_Client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        readonly System.Collections.Generic.List<(string, string)> m_Headers = new System.Collections.Generic.List<(string, string)>();
        Task m_Task;
        CancellationTokenSource m_Cancel;
        Result m_Result = Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; } // seconds; 0 = none
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result => isDone ? m_Result : Result.InProgress;
        public bool isDone => m_Task != null && m_Task.IsCompleted;

        public void SetRequestHeader(string name, string value) => m_Headers.Add((name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_Cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            m_Task = Run(m_Cancel.Token);
            return new UnityWebRequestAsyncOperation { m_Request = this };
        }

        async Task Run(CancellationToken token)
        {
            try
            {
                var msg = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.m_Data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.m_Data);
                    if (uploadHandler.contentType != null) msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var (n, v) in m_Headers)
                    if (!msg.Headers.TryAddWithoutValidation(n, v) && msg.Content != null)
                    {
                        msg.Content.Headers.Remove(n);
                        msg.Content.Headers.TryAddWithoutValidation(n, v);
                    }
                using (var resp = await s_Client.SendAsync(msg, token).ConfigureAwait(false))
                {
                    var body = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (downloadHandler != null) { downloadHandler.m_Data = body; downloadHandler.isDone = true; }
                    responseCode = (long)resp.StatusCode;
                    if (resp.IsSuccessStatusCode) m_Result = Result.Success;
                    else { m_Result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                }
            }
            catch (OperationCanceledException) { m_Result = Result.ConnectionError; error = m_Disposed ? "Request aborted" : "Request timeout"; }
            catch (Exception e) { m_Result = Result.ConnectionError; error = (e.InnerException ?? e).Message; }
        }

        bool m_Disposed;
        public void Dispose()
        {
            if (m_Task != null && !m_Task.IsCompleted) { m_Disposed = true; m_Cancel?.Cancel(); }
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
