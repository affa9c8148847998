/*
 * Test doubles and helpers shared by the suite. FakeServer records each request as a FakeRequest
 * with its path, headers and JSON body, then routes it to a delegate that returns a FakeResponse.
 * It serves either in process through Handler or on a loopback HttpListener. ListLog and
 * SyncProgress collect reports synchronously, and TestFiles makes a unique temp folder or an
 * initialised database per call. Ui runs window tests on one STA thread with a WinForms
 * synchronisation context, pumps messages while waiting and searches control trees.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// WinForms under Mono and the process-wide Ozon rate limiter both want one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALNENIA.Prohibited.Check.Tests
{
    internal sealed class FakeRequest
    {
        public string Path;
        public NameValueCollection Headers = new NameValueCollection();
        public JObject Body;
        /// <summary>
        /// Stamped in UTC when the request object is created, which is just after the request is
        /// read.
        /// </summary>
        public DateTime At = DateTime.UtcNow;
    }

    internal sealed class FakeResponse
    {
        public int Status = 200;
        /// <summary>
        /// An empty object by default, so an unset body is sent as {}.
        /// </summary>
        public object Body = new { };
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static FakeResponse Json(object body, int status = 200, params string[] headerPairs)
        {
            var response = new FakeResponse { Status = status, Body = body };
            // Names and values alternate, and the loop stops before an unpaired last entry, so
            // ("A", "1", "B") sets only A = 1.
            for (int i = 0; i + 1 < headerPairs.Length; i += 2) response.Headers[headerPairs[i]] = headerPairs[i + 1];
            return response;
        }
    }

    /// <summary>
    /// A scripted HTTP peer: in process through Handler, or on a loopback port for code that
    /// builds its own HttpClient.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        private readonly Func<FakeRequest, FakeResponse> _route;
        private HttpListener _listener;
        /// <summary>
        /// Every answered request is appended here in arrival order; all access locks the list
        /// itself, because the listener loop runs on a pool thread.
        /// </summary>
        public readonly List<FakeRequest> Requests = new List<FakeRequest>();

        public FakeServer(Func<FakeRequest, FakeResponse> route) { _route = route; }

        public string BaseUrl { get; private set; }

        public FakeServer Listen(int port = 0)
        {
            // For port 0, a free loopback port is borrowed from a short-lived TcpListener and
            // released, because the HttpListener prefix needs a concrete port number.
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Serves one request at a time while the listener runs; GetContextAsync throws once
            // Dispose closes the listener, and that ends the loop.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    // Leading and trailing slashes are trimmed the same way as in
                    // InProcessHandler, so "/v3/product/list/" is recorded as "v3/product/list".
                    var request = new FakeRequest { Path = context.Request.Url.AbsolutePath.Trim('/'), Headers = context.Request.Headers };
                    request.Body = Parse(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    var response = Answer(request);
                    foreach (var header in response.Headers) context.Response.Headers[header.Key] = header.Value;
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response.Body));
                    context.Response.StatusCode = response.Status;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            return this;
        }

        /// <summary>
        /// Each read builds a new handler, but all of them feed the same Answer and the same
        /// Requests list.
        /// </summary>
        public HttpMessageHandler Handler => new InProcessHandler(this);

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while requests keep
        /// arriving.
        /// </summary>
        public List<string> Paths { get { lock (Requests) return Requests.Select(t => t.Path).ToList(); } }

        private FakeResponse Answer(FakeRequest request)
        {
            // Recorded before the route runs, so a request stays in the list even if the route
            // throws.
            lock (Requests) Requests.Add(request);
            return _route(request);
        }

        /// <summary>
        /// An empty or null body becomes an empty JObject; any other text must be a JSON object, or
        /// Parse throws.
        /// </summary>
        private static JObject Parse(string text) => string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);

        public void Dispose() { if (_listener != null) _listener.Close(); }

        private sealed class InProcessHandler : HttpMessageHandler
        {
            private readonly FakeServer _server;
            public InProcessHandler(FakeServer server) { _server = server; }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken)
            {
                var request = new FakeRequest { Path = message.RequestUri.AbsolutePath.Trim('/') };
                // Only request headers are copied, with multiple values joined by commas; content
                // headers such as Content-Type are not recorded.
                foreach (var header in message.Headers) request.Headers[header.Key] = string.Join(",", header.Value);
                request.Body = Parse(message.Content == null ? null : await message.Content.ReadAsStringAsync());
                var answer = _server.Answer(request);
                // The status number is cast straight to HttpStatusCode, and the body is serialised
                // the same way as over the listener.
                var response = new HttpResponseMessage((HttpStatusCode)answer.Status)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(answer.Body), Encoding.UTF8, "application/json")
                };
                foreach (var header in answer.Headers) response.Headers.TryAddWithoutValidation(header.Key, header.Value);
                return response;
            }
        }
    }

    internal sealed class ListLog : IProgress<Infrastructure.OperationLogEntry>
    {
        public readonly List<Infrastructure.OperationLogEntry> Entries = new List<Infrastructure.OperationLogEntry>();
        /// <summary>
        /// Locked because reports may arrive from background threads.
        /// </summary>
        public void Report(Infrastructure.OperationLogEntry value) { lock (Entries) Entries.Add(value); }
        /// <summary>
        /// One line per entry, level then message.
        /// </summary>
        public string Text { get { lock (Entries) return string.Join("\n", Entries.Select(t => t.Level + " " + t.Message)); } }
    }

    internal sealed class SyncProgress<T> : IProgress<T>
    {
        private readonly Action<T> _action;
        public SyncProgress(Action<T> action) { _action = action; }
        /// <summary>
        /// Calls the action at once on the reporting thread, unlike Progress&lt;T&gt;, which posts
        /// to a captured context; this way the reports are complete when the awaited call returns.
        /// </summary>
        public void Report(T value) { _action(value); }
    }

    internal static class TestFiles
    {
        public static string NewDirectory()
        {
            // A new GUID in "N" format gives each call its own folder under the temp path; nothing
            // here deletes it.
            var path = Path.Combine(Path.GetTempPath(), "prohibited-check-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static SqliteDatabase NewDatabase()
        {
            var database = new SqliteDatabase(Path.Combine(NewDirectory(), "test.db"));
            // Initialised here, so repository tests start with a ready schema.
            database.Initialize();
            return database;
        }
    }

    /// <summary>
    /// Runs bodies on one long-lived STA thread with a WinForms synchronization context, as the
    /// program's UI thread has. Mono's context posts through a marshaling control bound to the
    /// first thread that made one, so every UI test shares this thread.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Bodies queued by Run and consumed in order by the single UI thread.
        /// </summary>
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        /// <summary>
        /// Started once, when the class is first used, and kept as a background thread for the
        /// whole run.
        /// </summary>
        private static readonly Thread Thread = Start();

        private static Thread Start()
        {
            var thread = new Thread(() =>
            {
                // Created on the UI thread itself and reinstalled before every action, so each
                // body sees this context even if an earlier body replaced it.
                var context = new WindowsFormsSynchronizationContext();
                foreach (var action in Work.GetConsumingEnumerable())
                {
                    SynchronizationContext.SetSynchronizationContext(context);
                    action();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        public static void Run(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // Exceptions are caught on the UI thread and rethrown below with their original
                // stack; the event is set either way.
                Work.Add(() =>
                {
                    try { body(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
                });
                // The caller blocks for at most 90 seconds before giving up.
                if (!done.Wait(TimeSpan.FromSeconds(90))) throw new TimeoutException("UI test did not finish.");
            }
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Must run on the UI thread inside Run, because DoEvents processes that thread's message
        /// queue. This lets posted continuations and form work progress between checks roughly
        /// every 10 ms, up to timeoutMs, which is 20 seconds by default.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Condition not met in time.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Depth-first over all descendants, excluding root itself; children of a match are
        /// searched too, so nested matches are all returned.
        /// </summary>
        public static List<T> Find<T>(Control root) where T : Control
        {
            var found = new List<T>();
            foreach (Control child in root.Controls)
            {
                if (child is T match) found.Add(match);
                found.AddRange(Find<T>(child));
            }
            return found;
        }

        /// <summary>
        /// Single throws unless exactly one control of type T has exactly this text.
        /// </summary>
        public static T Find<T>(Control root, string text) where T : Control => Find<T>(root).Single(t => t.Text == text);
    }
}
