/*
 * The synchronous surface the plugin calls on its provider. UploadData is called under the
 * plugin's upload lock, SendOneTimePing outside it.
 */
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces
{
    internal interface IPlatinumProvider : System.IDisposable
    {
        /// <summary>
        /// Blocks until the upload finishes.
        /// </summary>
        void UploadData(Event @event, bool sendHeartBeat);
        void SendOneTimePing();
    }
}
