/*
 * Same pattern for tours: title and id read from the wrapped tour, and ActivateAsync hands this
 * object to the channel's ActivateTour.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
	internal class PtzTour : IPtzTour
	{
		readonly HttpApiNetWrapper.HttpApiObjects.PtzTour _PtzTour;
		readonly Channel Channel;

		public string Title => _PtzTour.Title;
		public uint Id => _PtzTour.Id;

		public async Task ActivateAsync()
		{
			await Channel.ActivateTour(this);
		}

		internal PtzTour(Channel channel, HttpApiNetWrapper.HttpApiObjects.PtzTour ptzTour)
		{
			Channel = channel;
			_PtzTour = ptzTour;
		}

		internal HttpApiNetWrapper.HttpApiObjects.PtzTour WrapperPtzTour => _PtzTour;
	}
}
