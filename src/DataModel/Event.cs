/*
 * An empty data-contract base for all events. Its protected constructor means only subclasses can
 * be created.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    [Serializable]
    [DataContract(Name = "Event")]
    public class Event
    {
        protected Event() { }
    }
}
