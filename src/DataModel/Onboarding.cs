/*
 * Holds the API key, secret and endpoint URL that PlatinumClient.Initialize copies into the
 * message client configuration.
 */
using Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    public class Onboarding : IOnboarding
    {
        public string ApiKey { get; set; }
        public string ApiSecret { get; set; }
        public string EndpointUrl { get; set; }
    }
}
