/*
 * The contract PlatinumProvider uses to drive the client. Initialize must run first, because the
 * three send methods rely on the configuration, logger and lock it stores.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.TrustedDevice.Common;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces
{
    public interface IPlatinumClient : System.IDisposable
    {
        void Initialize(IOnboarding onboarding, string outputPath, string appVersion, ILogHelper logHelper, ref object uploadLock, IQueueMessageClient queueMessageClient = null);
        Task HeartbeatAsync();
        Task LogEventAsync(string tag, List<KeyValuePair<string, string>> eventValue);
        Task OneTimePingAsync();
    }
}
