// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient, finished on the main thread by PollAll.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> pending = new List<UnityWebRequest>();

        readonly string url;
        readonly string method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        byte[] body;
        Task<(long code, string status, byte[] data)> task;
        CancellationTokenSource cancel;
        UnityWebRequestAsyncOperation operation;

        UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            var request = new UnityWebRequest(uri, "POST") { downloadHandler = new DownloadHandlerBuffer() };
            byte[] data = formData.data;
            if (data.Length > 0) request.body = data;
            foreach (var header in formData.headers) request.SetRequestHeader(header.Key, header.Value);
            return request;
        }

        public void SetRequestHeader(string name, string value)
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent and its request headers cannot be altered");
            headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            operation = new UnityWebRequestAsyncOperation { webRequest = this };
            cancel = new CancellationTokenSource();
            task = Fetch(cancel.Token);
            pending.Add(this);
            return operation;
        }

        /// <summary>Called by the engine loop each frame: finishes the requests whose answer has come.</summary>
        public static void PollAll()
        {
            foreach (UnityWebRequest request in pending.ToArray())
            {
                if (!request.task.IsCompleted) continue;
                pending.Remove(request);
                request.Finish();
            }
        }

        public void Dispose()
        {
            if (pending.Remove(this)) cancel.Cancel();
        }

        // WEB_BASE_URL, when set, replaces the scheme, host and port; the path and query stay.
        static Uri Target(string url)
        {
            // Unity sends a request to its URL exactly as given; the WEB_BASE_URL rewrite below
            // exists only in this stub.
            var uri = new Uri(url);
            string baseUrl = Environment.GetEnvironmentVariable("WEB_BASE_URL");
            return string.IsNullOrEmpty(baseUrl) ? uri : new Uri(baseUrl.TrimEnd('/') + uri.PathAndQuery);
        }

        async Task<(long code, string status, byte[] data)> Fetch(CancellationToken token)
        {
            using (var message = new HttpRequestMessage(new HttpMethod(method), Target(url)))
            {
                if (body != null) message.Content = new ByteArrayContent(body);
                foreach (var header in headers)
                {
                    if (message.Content != null && string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    else
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (HttpResponseMessage response = await client.SendAsync(message, token).ConfigureAwait(false))
                {
                    byte[] data = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    string status = "HTTP/" + response.Version.Major + "." + response.Version.Minor + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    return ((long)response.StatusCode, status, data);
                }
            }
        }

        void Finish()
        {
            if (task.IsCompletedSuccessfully)
            {
                var (code, status, data) = task.Result;
                responseCode = code;
                downloadHandler?.Receive(data);
                result = code >= 400 ? Result.ProtocolError : Result.Success;
                if (result == Result.ProtocolError) error = status;
            }
            else
            {
                result = Result.ConnectionError;
                // The error text is the .NET exception's message rather than Unity's own wording,
                // such as "Cannot connect to destination host", so code that compares error
                // strings sees different text here.
                error = task.Exception?.GetBaseException().Message ?? "Request aborted";
            }
            isDone = true;
            operation.Complete();
        }
    }
}
