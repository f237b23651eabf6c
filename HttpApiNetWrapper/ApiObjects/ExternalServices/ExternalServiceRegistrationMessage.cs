/*
 * Carries a service's title, GUID and search criteria as a plain settable data object implementing
 * IExternalServiceInfo.
 */
using System.Collections.Generic;
using HttpApiNetWrapper.HttpApiObjects.ExternalService;

namespace HttpApiNetWrapper.ApiObjects.ExternalServices
{
    public class ExternalServiceRegistrationMessage : IExternalServiceInfo
    {
        public string Title { get; set; }
        public IEnumerable<IExternalEventSearchCriteria> SearchCriteria { get; set; }
        public string Guid { get; set; }
    }
}
