/*
 * The credentials and endpoint a client needs for setup; Onboarding is the shown implementation.
 */
namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.Interfaces
{
    public interface IOnboarding
    {
        string ApiKey { get; set; }
        string ApiSecret { get; set; }
        string EndpointUrl { get; set; }
    }
}
