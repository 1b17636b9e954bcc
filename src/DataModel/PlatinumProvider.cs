/*
 * Turns events into message client calls for the plugin. Construction initializes an
 * IPlatinumClient at once, so a provider exists only after its client configuration has passed
 * validation. UploadData and SendOneTimePing block on the asynchronous client calls, so failures
 * surface as an AggregateException from Wait. Only ComplexEvent instances are sent, preceded by a
 * heartbeat when one is requested.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Torritix.TrustedDevice.Common;
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces;
using Torritix.TrustedDevice.Common.DataObjects;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    internal class PlatinumProvider : IPlatinumProvider
    {
        /// <summary>
        /// The first constructor uses this client; the second replaces it with the one supplied.
        /// </summary>
        private IPlatinumClient _client = new PlatinumClient();
        private readonly ILogHelper _logHelper;

        public PlatinumProvider(IOnboarding clientOnboarding, string outputPath, string applicationVersion, ILogHelper logHelper, ref object uploadLock, IQueueMessageClient queueMessageClient = null)
        {
            _logHelper = logHelper;
            // Exceptions from Initialize, such as an invalid configuration, escape the
            // constructor.
            _client.Initialize(clientOnboarding, outputPath, applicationVersion, _logHelper, ref uploadLock, queueMessageClient);
        }

        // For unit tests only.
        public PlatinumProvider(IOnboarding clientOnboarding, string outputPath, string applicationVersion, ILogHelper logHelper, IPlatinumClient platinumClient, ref object uploadLock, IQueueMessageClient queueMessageClient = null)
        {
            _logHelper = logHelper;
            _client = platinumClient;
            _client.Initialize(clientOnboarding, outputPath, applicationVersion, _logHelper, ref uploadLock, queueMessageClient);
        }

        public void SendOneTimePing()
        {
            _logHelper.LogTrace("PlatinumProvider - SendOneTimePing - (begin)");
            _client.OneTimePingAsync().Wait();
            _logHelper.LogTrace("PlatinumProvider - SendOneTimePing - (end)");
        }

        public void UploadData(Event @event, bool sendHeartBeat)
        {
            _logHelper.LogTrace("UploadData - begin");
            var platinumEvent = new PlatinumEvent(@event);
            // Blocks the calling thread until the heartbeat and event calls have both finished.
            UploadAsync(platinumEvent, sendHeartBeat).Wait();
            _logHelper.LogTrace("UploadData - end");
        }

        internal async Task UploadAsync(PlatinumEvent platinumEvent, bool sendHeartBeat)
        {
            _logHelper.LogTrace("UploadAsync - begin");
            if (sendHeartBeat)
            {
                // Awaited first, so the event is logged only after the heartbeat call returns.
                await _client.HeartbeatAsync();
            }

            // A SimpleEvent, a plain Event or a null Event gives null here and is skipped without
            // error.
            var e = platinumEvent.Event as ComplexEvent;

            if(e != null)
            {
                // Example: tag "x" with pairs [("k","v")] leads to LogEventAsync("x",
                // [("k","v")]).
                await _client.LogEventAsync(e.Tag.Value, e.KeyValuePairs.ToList());
            }
            _logHelper.LogTrace("UploadAsync - end");
        }

        #region IDisposable Support
        private bool _disposedValue;

        /// <summary>
        /// Disposes the client once and drops the reference; repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    // Dispose of managed resources here if Dispose
                    if (_client != null)
                    {
                        _client.Dispose();
                        _client = null;
                    }
                }

                _disposedValue = true;
            }
        }

        [ExceptionHandling(IgnoreExceptionTesting = true)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
