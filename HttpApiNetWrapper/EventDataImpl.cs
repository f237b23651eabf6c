using System.Collections.Generic;
using System.Linq;
using HttpApiNetWrapper.HttpApiObjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// An event or result pushed to the server; subclasses give its data items.
    /// </summary>
    public abstract class EventDataImpl : IEventData
    {
        public uint Target { get; set; }
        /// <summary>
        /// OLE Automation date, UTC.
        /// </summary>
        public double Time { get; set; }
        public IEnumerable<string> EventIdentifiers { get; set; } = new string[0];

        public string EventData => new JObject(GetEventDataDictionary().Select(kv => new JProperty(kv.Key, kv.Value))).ToString(Formatting.None);

        protected virtual IEnumerable<KeyValuePair<string, string>> GetEventDataDictionary() => new KeyValuePair<string, string>[0];

        public string Serialize() => JsonConvert.SerializeObject((IEventData)this);
    }
}
