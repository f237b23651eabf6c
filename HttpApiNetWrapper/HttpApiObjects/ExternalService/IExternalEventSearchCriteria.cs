using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Criteria form a tree through Members, which nests child criteria when Type is Object.
    /// </summary>
    public interface IExternalEventSearchCriteria
    {
        /// <summary>
        /// Criteria property name
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        string Name { get; set; }

        /// <summary>
        /// Criteria property type
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        SearchCriteriaTypes Type { get; set; }

        /// <summary>
        /// Available options for this criteria where provided.
        /// May contain one or more options, as an array of available strings values provided to choose from
        /// </summary>
        [JsonProperty(PropertyName = "options")]
        string[] Options { get; set; }

        /// <summary>
        /// If Type member is Object C, this member is required
        /// Must contain subsequent search criteria object
        /// </summary>
        [JsonProperty(PropertyName = "members")]
        IEnumerable<IExternalEventSearchCriteria> Members { get; set; }

        /// <summary>
        /// Field of view class name e.g. 'Object_Class'
        /// Only for object. Class names are vendor dependent. Contains field of view class name e.g. 'Object_Class'. 
        /// The names come from spreadsheet provided by third party
        /// </summary>
        [JsonProperty(PropertyName = "class")]
        string Class { get; set; }
    }
}
