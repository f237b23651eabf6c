using System.Collections.Generic;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.HttpApiObjects.ExternalService
{
    /// <summary>
    /// Can only be sent by the external service to the VMS one.
    /// Will update the search criteria displayed to the user in
    /// the client's server browser.
    /// </summary>
    public class ExternalServiceSearchCriteriaUpdate
    {
        /// <summary>
        /// Search criteria version, for when criteria is changed.
        /// If resolving SCV becomes a problem, this may have to be removed
        /// and the VMS can query using async requests for this information.
        /// </summary>
		[JsonProperty (PropertyName = "searchCriteriaDataVersion")]
		public uint SearchCriteriaDataVersion { get; set; }

		/// <summary>
		/// Search criteria.
		/// </summary>
		[JsonProperty (PropertyName = "searchCriteria")]
		public IEnumerable<IExternalEventSearchCriteria> SearchCriteria { get; set; }
    }
}
