/*
 * Wraps an Event for upload together with a retry counter that starts at zero.
 * PlatinumProvider.UploadData creates one per upload.
 */
namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    internal class PlatinumEvent
    {
        internal int Retries { get; set; }

        internal Event Event { get; set; }

        internal PlatinumEvent(Event @event)
        {
            Event = @event;
        }
    }
}
