using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Representation of 'events' node of body-content in response to venter() invocation on any IVideoSource object
    /// </summary>
    [JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public interface IEventData
    {
        /// <summary>
        /// OptIn serialization means only members marked with JsonProperty are mapped. The JSON
        /// names here differ from the property names.
        /// </summary>
        [JsonProperty(PropertyName = "time")]
        double Time { get; }

        [JsonProperty(PropertyName = "targetId")]
        uint Target { get; }

        /// <summary>
        /// A single record can carry several event identifiers for one target.
        /// </summary>
        [JsonProperty(PropertyName = "targetEvents")]
        IEnumerable<string> EventIdentifiers { get; }

        /// <summary>
        /// For modifications this carries a ModificationKind value as text.
        /// </summary>
        [JsonProperty(PropertyName = "eventData")]
        string EventData { get; }
    }
}
