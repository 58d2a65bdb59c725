// Stand-in for Unity's UnityWebRequest over HttpClient, written from the TalleNo client's callers.
// SendWebRequest starts the request on a background task; the operation's isDone turns true when
// the response (or the error) has been stored, and the main loop polls it (a coroutine yielding the
// operation resumes on the frame after that).
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        readonly string url, method;
        bool sent;

        UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
            downloadHandler = new DownloadHandler();
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");

        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            sent = true;
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    using (var resp = await http.SendAsync(new HttpRequestMessage(new HttpMethod(method), url)))
                    {
                        downloadHandler.data = await resp.Content.ReadAsByteArrayAsync();
                        if (resp.IsSuccessStatusCode) result = Result.Success;
                        else
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                        }
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException || e is InvalidOperationException)
                {
                    result = Result.ConnectionError;
                    error = e.InnerException?.Message ?? e.Message;
                }
                op.done = true;
            });
            return op;
        }

        public void Dispose() { downloadHandler.data = null; }
    }
}
