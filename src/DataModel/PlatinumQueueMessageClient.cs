/*
 * A thin adapter over the SDK's QueueMessageClient that places its operations behind
 * IQueueMessageClient, so PlatinumClient and the plugin can accept another implementation.
 * GetInstance must run before the scheduling and send methods, because they call straight through
 * to the stored client.
 */
using Torritix.Pla.P1.MessageClient;
using Torritix.TrustedDevice.Common.DataObjects;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    public class PlatinumQueueMessageClient : IQueueMessageClient
    {
        /// <summary>
        /// Null until GetInstance runs, and null again after Dispose. PlatinumClient checks it
        /// through GetClient before sending.
        /// </summary>
        private QueueMessageClient _client;

        public QueueMessageClient GetClient()
        {
            return _client;
        }

        public void GetInstance(MessageClientConfiguration configuration, Func<string, string> decryptionCallback)
        {
            // Each call overwrites the stored client with the static factory's result.
            // PlatinumClient stops and clears the old client before calling this.
            _client = QueueMessageClient.GetInstance(configuration, decryptionCallback);
        }

        public void ScheduleStart()
        {
            _client.ScheduleStart();
        }

        public void ScheduleStop()
        {
            _client.ScheduleStop();
        }

        public void Clear()
        {
            _client.Clear();
        }

        public async Task HeartbeatAsync()
        {
            await _client.HeartbeatAsync();
        }

        public async Task LogEventAsync(string tag, List<KeyValuePair<string, string>> eventValue)
        {
            await _client.LogEventAsync(tag, eventValue);
        }

        public async Task OneTimePingAsync()
        {
            await _client.OneTimePingAsync();
        }

        #region IDisposable Support
        private bool _disposedValue;

        /// <summary>
        /// Disposes and nulls the client at most once. When there is no client, only the flag is
        /// set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing && _client != null)
                {
                    _client.Dispose();
                    _client = null;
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
