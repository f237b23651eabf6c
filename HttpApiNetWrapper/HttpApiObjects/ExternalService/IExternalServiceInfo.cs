using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Only members marked with JsonProperty are serialized.
    /// </summary>
    [JsonObject(Newtonsoft.Json.MemberSerialization.OptIn)]
    public interface IExternalServiceInfo
    {
        /// <summary>
        /// Search scope readable name
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        string Title { get; set; }

        /// <summary>
        /// The set of search criteria offered for this search scope. 
        /// May contain none or more search parameter pre-defined by external service developer
        /// </summary>
        [JsonProperty(PropertyName = "searchCriteria")]
        IEnumerable<IExternalEventSearchCriteria> SearchCriteria { get; set; }
    }
}
