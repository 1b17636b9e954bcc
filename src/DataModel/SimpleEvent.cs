/*
 * An event that carries a tag. The Tag is serialized under the member name "Value", so its
 * EventTag appears as a nested Value inside Value.
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    [Serializable]
    [DataContract(Name = "SimpleEvent")]
	public class SimpleEvent : Event
    {
        [DataMember(Name = "Value")]
        public EventTag Tag { get; protected set; }

        public SimpleEvent(EventTag tag)
        {
            Tag = tag;
        }
    }
}
