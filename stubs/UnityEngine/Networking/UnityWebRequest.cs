// Stand-in for the engine's web requests (UnityEngine.Networking.UnityWebRequest, DownloadHandler,
// UnityWebRequestAsyncOperation, AsyncOperation): sent with HttpClient, always to this machine
// (StandInWeb.HostVariable), and completed on the stand-in's frame loop as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }

        /// <summary>Runs when the operation ends; a handler added after that runs at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else completedHandlers += value;
            }
            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            isDone = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            handlers?.Invoke(this);
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public string text { get; internal set; }

        public void Dispose() => text = null;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => webRequest = request;

        public UnityWebRequest webRequest { get; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        // No proxy: every request goes to this machine.
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private CancellationTokenSource cancel;
        internal Task<(Result Result, string Body)> Sending;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandler() };

        public string url { get; set; }
        public string method { get; set; }

        /// <summary>Seconds; zero waits for ever.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>Starts the request; it completes in the first stand-in frame after the answer came.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (Sending != null) throw new InvalidOperationException("The request has already been sent.");
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Sending = Send(StandInWeb.Redirect(url), cancel.Token);
            var operation = new UnityWebRequestAsyncOperation(this);
            StandInWeb.Track(operation);
            return operation;
        }

        private async Task<(Result, string)> Send(Uri target, CancellationToken token)
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), target);
                using HttpResponseMessage response = await Client.SendAsync(message, token).ConfigureAwait(false);
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return (response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError, body);
            }
            catch (Exception)
            {
                return (Result.ConnectionError, string.Empty);
            }
        }

        internal void Finish()
        {
            (result, string body) = Sending.Result;
            if (downloadHandler != null) downloadHandler.text = body;
            isDone = true;
        }

        public void Dispose()
        {
            cancel?.Cancel();
            downloadHandler?.Dispose();
        }
    }

    /// <summary>
    /// Not part of the engine: where the stand-in sends requests, and a wait for the example and
    /// the tests. Every request keeps its path and query, and goes to the scheme, host and port of
    /// the environment variable STANDIN_WEB_HOST (e.g. http://127.0.0.1:8080); when it is unset,
    /// to a closed port of this machine, so the request fails as offline.
    /// </summary>
    public static class StandInWeb
    {
        public const string HostVariable = "STANDIN_WEB_HOST";
        private const string ClosedPort = "http://127.0.0.1:1";

        private static readonly List<UnityWebRequestAsyncOperation> Pending = new List<UnityWebRequestAsyncOperation>();

        static StandInWeb()
        {
            StandInPlayer.FrameStarted += Deliver;
        }

        /// <summary>Blocks until every request in flight has its answer, which the next frame then delivers.</summary>
        public static bool WaitForResponses(TimeSpan timeout)
        {
            Task[] sending;
            lock (Pending) sending = Pending.Select(operation => (Task)operation.webRequest.Sending).ToArray();
            return Task.WaitAll(sending, timeout);
        }

        internal static Uri Redirect(string url)
        {
            var host = new Uri(Environment.GetEnvironmentVariable(HostVariable) is { Length: > 0 } value ? value : ClosedPort);
            return new UriBuilder(url) { Scheme = host.Scheme, Host = host.Host, Port = host.Port }.Uri;
        }

        internal static void Track(UnityWebRequestAsyncOperation operation)
        {
            lock (Pending) Pending.Add(operation);
        }

        private static void Deliver()
        {
            List<UnityWebRequestAsyncOperation> done;
            lock (Pending)
            {
                done = Pending.Where(operation => operation.webRequest.Sending.IsCompleted).ToList();
                Pending.RemoveAll(done.Contains);
            }
            foreach (UnityWebRequestAsyncOperation operation in done)
            {
                operation.webRequest.Finish();
                operation.Complete();
            }
        }
    }
}
