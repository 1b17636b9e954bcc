/*
 * An abstraction over the SDK's QueueMessageClient. GetInstance creates the client, GetClient
 * exposes it for null checks and event subscription, and the other methods forward to it.
 */
using Torritix.Pla.P1.MessageClient;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces
{
    public interface IQueueMessageClient : IDisposable
    {
        /// <summary>
        /// Returns null until GetInstance has run.
        /// </summary>
        QueueMessageClient GetClient();

        void GetInstance(MessageClientConfiguration configuration, Func<string, string> decryptionCallback);

        void ScheduleStart();

        void ScheduleStop();

        void Clear();

        Task HeartbeatAsync();

        Task LogEventAsync(string tag, List<KeyValuePair<string, string>> eventValue);

        Task OneTimePingAsync();
    }
}
