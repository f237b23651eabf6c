/*
 * Same shape keyed by event type: RemoveAsync hands this object to the owning external service's
 * RemoveTargetEventAsync for removal.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
	internal class TargetEvent : ITargetEvent
	{
		ExternalService _externalService;

		public string Type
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
			await _externalService.RemoveTargetEventAsync(this);
		}

		internal TargetEvent(ExternalService externalService, string type, string title)
		{
			_externalService = externalService;
			Type = type;
			Title = title;
		}
	}
}
