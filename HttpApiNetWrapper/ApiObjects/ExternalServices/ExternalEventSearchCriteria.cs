using System;
using System.Collections.Generic;
using HttpApiNetWrapper.HttpApiObjects.ExternalService;
using Newtonsoft.Json;

namespace HttpApiNetWrapper.ApiObjects.ExternalServices
{
    /// <summary>
    /// Container class for the criterion name and type.  This class
    /// was used previously to transfer the legacy criterion options
    /// to the clients for the server browser.  Kept it around in case
    /// it's needed in the future.
    /// </summary>
    public class ExternalEventSearchCriteria : IExternalEventSearchCriteria
    {
	    /// <summary>
	    /// Name shown to the user for this criterion; Type selects how its Options are used.
	    /// </summary>
	    public string Name { get; set; }
		
        public SearchCriteriaTypes Type { get; set; }

		/// <summary>
		/// Members of the criterion.
		/// </summary>
        public IEnumerable<IExternalEventSearchCriteria> Members
        {
	        // Always returns the list behind MemberCollection, so serialized members are whatever
	        // was added there.
	        get { return UsableMembers; }
	        // Setting throws, so deserializing into this type fails if the payload carries a
	        // members value.
	        set { throw new Exception("setter should not be accessed"); }
        }

        [JsonIgnore]
        public List<IExternalEventSearchCriteria> UsableMembers
        {
	        // The cast holds because Criterias is created as a List and is readonly.
	        get { return (List<IExternalEventSearchCriteria>) MemberCollection.Criterias;}
	        // Throws on set; add members through MemberCollection instead.
	        set { throw new Exception("setter should not be accessed"); }
        }

        /// <summary>
        /// Actual member collection, not exposed in the API.
        /// </summary>
        [JsonIgnore]
	    public readonly ExternalServiceSearchCriterias
			MemberCollection = new ExternalServiceSearchCriterias();

        /// <summary>
        /// Not used.
        /// </summary>
        public string Class { get; set; }
		
		/// <summary>
		/// Starts as an empty array so readers can enumerate without a null check.
		/// </summary>
		public string[] Options { get; set; } = new string[0];
    }

    /// <summary>
    /// Convenience class for gathering the criteria
    /// for an external service.
    /// </summary>
    public class ExternalServiceSearchCriterias : System.Collections.IEnumerable
    {
        /// <summary>
        /// Declared as IEnumerable but always a List, which the Add methods cast back to.
        /// </summary>
        public readonly IEnumerable<IExternalEventSearchCriteria>
	        Criterias = new List<IExternalEventSearchCriteria>();

	    /// <summary>
	    /// Builds a plain criterion from its parts; a null opts replaces the empty default Options.
	    /// </summary>
	    public void Add(string name, SearchCriteriaTypes type, string[] opts)
        {
	        ((List<IExternalEventSearchCriteria>)Criterias).Add(new ExternalEventSearchCriteria
			                                     {
			                                         Name = name, Type = type, Options = opts
			                                     });
        }

        /// <summary>
        /// Adds an existing criterion as is; null is not rejected.
        /// </summary>
        public void Add(IExternalEventSearchCriteria criterion)
        {
	        ((List<IExternalEventSearchCriteria>)Criterias).Add(criterion);
        }

	    /// <summary>
	    /// Implementing IEnumerable together with Add allows collection initializer syntax.
	    /// </summary>
	    public System.Collections.IEnumerator GetEnumerator()
	    {
		    return Criterias.GetEnumerator();
	    }
    }
}
