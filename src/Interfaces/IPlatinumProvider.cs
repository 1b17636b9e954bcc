using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces
{
    internal interface IPlatinumProvider : System.IDisposable
    {
        /// <summary>
        /// Despite the Async suffix, this blocks until the upload finishes.
        /// </summary>
        void UploadDataAsync(Event @event, bool sendHeartBeat);
        void SendOneTimePingAsync();
    }
}
