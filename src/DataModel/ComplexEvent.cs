/*
 * An event with a tag and a set of string key/value pairs. It is the only kind of event that
 * PlatinumProvider.UploadAsync actually sends.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Torritix.TrustedDevice.Agent.Plugin.PlatinumUpload.DataModel
{
    [Serializable]
    [DataContract(Name = "ComplexEvent")]
    public class ComplexEvent : SimpleEvent
    {
        /// <summary>
        /// The sequence is stored exactly as given. If it is null, ToList in
        /// PlatinumProvider.UploadAsync throws.
        /// </summary>
        [DataMember(Name = "KeyValuePairs")]
        public IEnumerable<KeyValuePair<string, string>> KeyValuePairs { get; set; }

        public ComplexEvent(EventTag tag, IEnumerable<KeyValuePair<string, string>> keyValuePairs) : base(tag)
        {
            KeyValuePairs = keyValuePairs;
        }
    }
}
