/*
 * Wraps the string tag that names an event. The tag is set once in the constructor and serialized
 * as "Value".
 */
using System;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    [Serializable]
    [DataContract(Name = "EventTag")]
    public class EventTag
    {
        [DataMember(Name = "Value")]
        public string Value { get; protected set; }

        public EventTag(string tag)
        {
            Value = tag;
        }
    }
}
