/*
 * Identifies one target action by id and title and keeps its external service, so RemoveAsync can
 * pass this object back to that service for removal.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
	internal class TargetAction : ITargetAction
	{
		ExternalService _externalService;

		public string Id
		{
			get;
			internal set;
		}

		public string Title
		{
			get;
			internal set;
		}

		public async Task RemoveAsync()
		{
			await _externalService.RemoveTargetActionAsync(this);
		}

		internal TargetAction(ExternalService externalService, string id, string title)
		{
			_externalService = externalService;
			Id = id;
			Title = title;
		}
	}
}
