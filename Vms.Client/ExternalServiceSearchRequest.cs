/*
 * Represents one search the server asked this service to run. The constructor copies the target
 * ids and time range from the notification and builds SearchCriteria keyed by criterion name.
 * Along the way it unwraps value-list criteria whose values arrive as JSON arrays. PushResult
 * converts each EventData the same way ExternalService.PushEvent does and sends it on the search
 * response. Finish closes the response and removes the request from the owning service's open
 * list. The owning service sets IsCancelled when the server cancels the search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HttpApiNetWrapper.ExternalServices;
using HttpApiNetWrapper.HttpApiObjects.ExternalService;
using Newtonsoft.Json.Linq;
using WrapperEventData = HttpApiNetWrapper.EventDataImpl;
using WrapperExternalService = HttpApiNetWrapper.ExternalServices.ExternalService;

namespace Vms.Client
{
    internal class ExternalServiceSearchRequest: IExternalServiceSearchRequest
    {
        private readonly Object _sync = new Object();

        private readonly WrapperExternalService.SearchEventArgs _searchEventArgs;
        private readonly ExternalService _externalService;

        /// <summary>
        /// Read and written only under _sync through IsCancelled.
        /// </summary>
        private bool _isCancelled = false;

        public int Cookie => _searchEventArgs.Notification.Request.Cookie;
        public IEnumerable<int> TargetIds { get; private set; }
        public DateTime FromTime { get; private set; }
        public DateTime ToTime { get; private set; }
        public IDictionary<string, IEnumerable<string>> SearchCriteria { get; private set; }

        public bool IsCancelled
        {
            get
            {
                lock (_sync) { return _isCancelled; }
            }
            internal set
            {
                lock (_sync) { _isCancelled = value; }
            }
        }

        public void PushResult(EventData eventData)
        {
            var wrapperEventData = new WrapperEventData();

            wrapperEventData.Target = (uint)eventData.Target.Id;
            // UTC, then OLE Automation date, as in ExternalService.PushEvent.
            wrapperEventData.Time = eventData.Time.ToUniversalTime().ToOADate();

            var eventIdentifiers = new List<string>();

            if (eventData.TargetEvents != null)
            {
                foreach (var targetEvent in eventData.TargetEvents)
                {
                    eventIdentifiers.Add(targetEvent.Type);
                }
            }

            wrapperEventData.EventIdentifiers = eventIdentifiers;

            foreach (var dataItem in eventData.Data)
            {
                wrapperEventData.EventDataItems[dataItem.Key] = dataItem.Value;
            }

            _searchEventArgs.Response.PushResult(wrapperEventData);
        }

        public void Finish()
        {
            // Removing the request afterwards means a later cancellation for this cookie finds
            // nothing and raises no event.
            _searchEventArgs.Response.Finish(0, "");
            _externalService.RemoveSearchRequest(this.Cookie);
        }

        public override string ToString()
        {
            return $"Type: {((ExternalServiceNotification)_searchEventArgs.Notification).Type}, {_searchEventArgs.Notification.Request}";
        }

        internal ExternalServiceSearchRequest(WrapperExternalService.SearchEventArgs e, ExternalService externalService)
        {
            _searchEventArgs = e;
            _externalService = externalService;

            var targetIds = new List<int>();

            foreach (var targetId in _searchEventArgs.Notification.Request.Targets)
            {
                targetIds.Add((int)targetId);
            }

            this.TargetIds = targetIds;

            FromTime = _searchEventArgs.Notification.Request.FromTime;
            ToTime = _searchEventArgs.Notification.Request.ToTime;

            SearchCriteria = new Dictionary<string, IEnumerable<string>>();

            var jsonValueListSearchCriterionNames = new List<string>();

            // Names of criteria whose runtime type is exactly ValueListSearchCriterion, since
            // GetType().Equals does not match subclasses. This reads the service's current
            // SearchCriteria, not the saved snapshot.
            foreach(var criterion in _externalService.SearchCriteria)
            {
                if (criterion.GetType().Equals(typeof(ValueListSearchCriterion)))
                    jsonValueListSearchCriterionNames.Add(criterion.Name);
            }

            foreach (var criteria in _searchEventArgs.Notification.Request.Criteria)
            {
                var values = new List<string>();

                var containsJson = jsonValueListSearchCriterionNames.Contains(criteria.Name);

                foreach (var value in criteria.Values)
                {
                    // Values of such criteria are parsed as JSON arrays, and only the first
                    // element is kept: ["red","blue"] gives red, while an empty [] keeps the raw
                    // text. A value that is not a JSON array makes JArray.Parse throw out of the
                    // constructor.
                    if (containsJson)
                    {
                        var array = JArray.Parse(value);
                        if (array.Count > 0)
                        {
                            values.Add(array.First.ToString());
                        }
                        else
                        {
                            values.Add(value);
                        }
                    }
                    else
                    {
                        values.Add(value);
                    }
                }
                // A repeated criterion name replaces the earlier entry.
                SearchCriteria[criteria.Name] = values;
            }
        }
    }
}
