/*
 * Runs the plugin's jobs as the host would, against a web service on a free loopback port that
 * records each posted JSON message with its X-Api-Key header. Tests then check what arrived and
 * which files remain in the telemetry store. xUnit builds a new class instance for each test, so
 * each test gets its own temporary agent folder, log and service, and Dispose closes that service.
 * RecordingLog captures log lines and can block a thread at one traced line, which lets a test
 * hold an upload in progress. ProxyHelper scripts which proxy each client gets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Quartz.Impl;
using Torritix.Client.Framework.Agent;
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload;
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Common.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>The plugin's jobs, run as the host runs them, against a web service on loopback.</summary>
    public class PluginTests : IDisposable
    {
        #region Helpers

        /// <summary>
        /// The folder is not deleted afterwards; only the service is closed in Dispose.
        /// </summary>
        private readonly string _agentFolder = Directory.CreateTempSubdirectory().FullName;
        private readonly RecordingLog _log = new RecordingLog();
        private readonly TelemetryService _service = new TelemetryService();

        /// <summary>
        /// Shared and never changed; the first test expects these pairs back in the same order as
        /// Key and Value objects in the event's Values array.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("user", "alice"),
            new KeyValuePair<string, string>("method", "password")
        };

        /// <summary>
        /// Where the tests expect the saved messages: the first test waits for it to empty, and the
        /// folder test deletes and recreates it.
        /// </summary>
        private string TelemetryStore => Path.Combine(_agentFolder, "TelemetryStore");

        public void Dispose()
        {
            // Closing the listener makes the service's blocked GetContext call throw, which ends
            // its receive task.
            _service.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick a free loopback port; the listener is stopped
            // at once so the caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms until the condition holds or the limit (10 s by default) passes.
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(50);
            }
            // Checked once more, so a condition that turns true right at the deadline still
            // counts.
            return condition();
        }

        /// <summary>The web service: keeps each message that arrives with its API key, answers 200.</summary>
        private class TelemetryService : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public TelemetryService()
            {
                Address = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Address);
                _listener.Start();
                // One background task serves requests one at a time, in arrival order, so Messages
                // keeps the order of the posts.
                Task.Run(() =>
                {
                    while (_listener.IsListening)
                    {
                        var context = _listener.GetContext();
                        // The body is parsed as a JSON document and stored with the X-Api-Key
                        // header value.
                        Messages.Enqueue((context.Request.Headers["X-Api-Key"], JsonDocument.Parse(context.Request.InputStream).RootElement));
                        // No status code is set, so the response goes out with
                        // HttpListenerResponse's default of 200.
                        context.Response.Close();
                    }
                });
            }

            public string Address { get; }
            /// <summary>
            /// A concurrent queue, because the listener task adds to it while test threads read
            /// Count and ToArray.
            /// </summary>
            public ConcurrentQueue<(string ApiKey, JsonElement Message)> Messages { get; } = new ConcurrentQueue<(string, JsonElement)>();

            public void Dispose() => _listener.Close();
        }

        private static int RunningSchedulers()
        {
            // Counts the schedulers registered in Quartz's in-process repository. Each
            // QueueMessageClient creates one under a new Guid name, and it stays registered until
            // Shutdown, so the count shows how many clients are still alive.
            return new StdSchedulerFactory().GetAllSchedulers().GetAwaiter().GetResult().Count;
        }

        private class RecordingLog : ILogHelper
        {
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

            /// <summary>A thread that traces this line waits there, once Held is set, until Release is set.</summary>
            public string HoldAt;
            public ManualResetEventSlim Held { get; } = new ManualResetEventSlim();
            public ManualResetEventSlim Release { get; } = new ManualResetEventSlim();

            public void LogTrace(string message)
            {
                Lines.Enqueue(message);
                // HoldAt is null until a test sets it, so no trace line matches before then.
                if (message == HoldAt)
                {
                    // Tells the test that a thread has reached the traced line. Release.Wait then
                    // blocks that thread in the middle of the plugin's call until the test sets
                    // Release.
                    Held.Set();
                    Release.Wait();
                }
            }

            public void LogDebug(string message) => Lines.Enqueue(message);
            public void LogInfo(string message) => Lines.Enqueue(message);
            public void LogWarning(string message) => Lines.Enqueue(message);
            public void LogError(string message) => Lines.Enqueue(message);
            public void LogException(string message, Exception exception) => Lines.Enqueue($"{message}: {exception}");
            /// <summary>
            /// Matches substrings, so a type name such as "FolderPathException" is found inside the
            /// exception text that LogException writes.
            /// </summary>
            public bool Has(string text) => Lines.Any(line => line.Contains(text));
        }

        /// <summary>Hands out the given proxies in turn, then none, counting the calls.</summary>
        private class ProxyHelper : IWebProxyHelper
        {
            private readonly ConcurrentQueue<IWebProxy> _proxies;

            public ProxyHelper(params IWebProxy[] proxies)
            {
                _proxies = new ConcurrentQueue<IWebProxy>(proxies);
            }

            /// <summary>
            /// A public field, so Interlocked.Increment can take it by ref.
            /// </summary>
            public int Calls;

            public IWebProxy GetProxy()
            {
                Interlocked.Increment(ref Calls);
                // When the given proxies run out, null is returned, and a client built with it
                // posts directly.
                return _proxies.TryDequeue(out var proxy) ? proxy : null;
            }
        }

        #endregion

        [Fact]
        public void UploadTelemetryData_SendsPingHeartbeatAndEventToTheService()
        {
            var plugin = new PlatinumUploadPlugin(new HostAgent(_agentFolder));
            plugin.InitializePlugin();

            Assert.True(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", _service.Address));
            Assert.True(plugin.IsPlatinumProviderReady());
            Assert.True(plugin.UploadTelemetryData("login", Values, true));

            // An empty store shows that every saved file was posted and then deleted, because a
            // file is deleted only after its post succeeds.
            Assert.True(WaitUntil(() => _service.Messages.Count >= 3 && Directory.GetFiles(TelemetryStore).Length == 0));
            var messages = _service.Messages.ToArray();
            Assert.All(messages, message => Assert.Equal("api-key", message.ApiKey));
            // The expected order is the ping, which is posted at once, then the heartbeat and the
            // event in the order they were saved.
            Assert.Equal(new[] { "Ping", "Heartbeat", "Event" }, messages.Select(message => message.Message.GetProperty("Kind").GetString()));
            // Index 2 is the event, since the order was asserted just above.
            var loggedEvent = messages[2].Message;
            Assert.Equal("login", loggedEvent.GetProperty("Tag").GetString());
            Assert.Equal("user=alice method=password", string.Join(" ", loggedEvent.GetProperty("Values").EnumerateArray().Select(pair => $"{pair.GetProperty("Key")}={pair.GetProperty("Value")}")));

            plugin.Dispose();
        }

        [Fact]
        public void Lifecycle_InitializeAndStopSetTheStateAndStopBuildsNoProvider()
        {
            var plugin = new PlatinumUploadPlugin(new HostAgent(_agentFolder));
            var assembly = typeof(PlatinumUploadPlugin).Assembly;
            // The expected version is the plugin assembly's file version.
            Assert.Equal(FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion, plugin.PluginInfo.PluginVersion);
            Assert.Equal(Resources.PluginDescriptionPlatinumUpload, plugin.PluginInfo.PluginDescription);

            plugin.InitializePlugin();
            Assert.True(plugin.IsPluginInitialized);
            Assert.Equal("Active", plugin.PluginInfo.PluginState);

            plugin.StopPlugin();
            Assert.True(plugin.IsPluginStopped);
            // "Unitialized" is ManagerState's own spelling of the member.
            Assert.Equal("Unitialized", plugin.PluginInfo.PluginState);
            // After StopPlugin, building a provider is expected to fail, and nothing reaches the
            // service.
            Assert.False(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", _service.Address));
            Assert.Empty(_service.Messages);

            plugin.Dispose();
        }

        [Fact]
        public void InitializePlatinumUploadProvider_RefusesBlankKeysAndInvalidEndpointsAndReleasesAReplacedProvider()
        {
            var plugin = new PlatinumUploadPlugin(new HostAgent(_agentFolder), _log);

            // With no provider yet, an upload is expected to fail and log that it was skipped.
            Assert.False(plugin.UploadTelemetryData("login", Values, true));
            Assert.True(_log.Has("Skipping data upload"));

            // A blank API key is expected to be treated as an opt-out, not as an invalid
            // configuration.
            Assert.False(plugin.InitializePlatinumUploadProvider(" ", "secret-key", _service.Address));
            Assert.True(_log.Has("Telemetry Opt out"));
            Assert.False(plugin.IsPlatinumProviderReady());

            Assert.False(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", "not an address"));
            Assert.True(_log.Has("Invalid configuration"));
            Assert.False(plugin.IsPlatinumProviderReady());

            var running = RunningSchedulers();
            Assert.True(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", _service.Address));
            Assert.True(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", _service.Address));
            // Two successful calls add only one scheduler, so the client of the replaced provider
            // must have been shut down.
            Assert.Equal(running + 1, RunningSchedulers());

            plugin.Dispose();
            Assert.Equal(running, RunningSchedulers());
        }

        [Fact]
        public async Task ProxyErrors_FromThePingAndFromTheJob_RestartTheClientWithANewProxy()
        {
            // Nothing listens on this port, so every request through this proxy fails.
            var deadProxy = new WebProxy($"http://127.0.0.1:{FreePort()}/");
            var proxyHelper = new ProxyHelper(deadProxy, deadProxy);
            using var client = new PlatinumClient(new PlatinumQueueMessageClient(), proxyHelper);
            var uploadLock = new object();
            Directory.CreateDirectory(TelemetryStore);
            client.Initialize(new Onboarding { ApiKey = "api-key", ApiSecret = "secret-key", EndpointUrl = _service.Address }, TelemetryStore, "1.0", _log, ref uploadLock);

            await client.OneTimePingAsync();
            // Two proxy lookups are expected: one for the first client, and one for the client
            // rebuilt after the failed ping's ProxySettingException.
            Assert.Equal(2, proxyHelper.Calls);
            Assert.True(_log.Has("ProxySettingException"));

            await client.LogEventAsync("login", Values);
            // The saved event is first posted through the second dead proxy; the failure reaches
            // the log as Quartz's JobExecutionException. The third lookup returns null, so the
            // rebuilt client sends the event directly.
            Assert.True(WaitUntil(() => _service.Messages.Count == 1));
            Assert.Equal(3, proxyHelper.Calls);
            Assert.True(_log.Has("JobExecutionException"));
            Assert.Equal("login", _service.Messages.Single().Message.GetProperty("Tag").GetString());
        }

        [Fact]
        public void FolderErrors_StopTheScheduling()
        {
            var plugin = new PlatinumUploadPlugin(new HostAgent(_agentFolder), _log);
            Assert.True(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", _service.Address));
            // Deleting the store makes the next save fail; the failure is reported as a
            // FolderPathException, not thrown.
            Directory.Delete(TelemetryStore);

            // The upload still returns true, because the save failure goes only through the event.
            Assert.True(plugin.UploadTelemetryData("login", Values, false));
            Assert.True(_log.Has("FolderPathException"));

            Directory.CreateDirectory(TelemetryStore);
            Assert.True(plugin.UploadTelemetryData("logout", Values, false));
            // Five seconds covers more than two of the 2-second send intervals.
            Thread.Sleep(5000);
            // The logout file is still waiting, and the service holds only one message, so
            // scheduled sending is expected to have stopped after the folder error.
            Assert.Single(Directory.GetFiles(TelemetryStore));
            Assert.Single(_service.Messages);

            plugin.Dispose();
        }

        [Fact]
        public void Dispose_WaitsForTheUploadUnderWayAndLeavesNoProviderToUploadThrough()
        {
            var plugin = new PlatinumUploadPlugin(new HostAgent(_agentFolder), _log);
            Assert.True(plugin.InitializePlatinumUploadProvider("api-key", "secret-key", _service.Address));

            _log.HoldAt = "UploadData - begin";
            var upload = Task.Run(() => plugin.UploadTelemetryData("login", Values, true));
            // Waits until the upload thread is blocked at its "UploadData - begin" trace line.
            _log.Held.Wait();
            var dispose = Task.Run(plugin.Dispose);
            // Dispose must not finish within a second while the upload is held, which shows it
            // waits for the upload.
            var disposedDuringUpload = dispose.Wait(1000);
            // Released before any assertion, so a failing assert does not leave the upload thread
            // blocked.
            _log.Release.Set();
            Assert.False(disposedDuringUpload);
            Assert.True(upload.Result);
            dispose.Wait();
            // After Dispose, no provider is left: the check and a new upload both return false.
            Assert.False(plugin.IsPlatinumProviderReady());
            Assert.False(plugin.UploadTelemetryData("login", Values, true));
        }
    }
}
