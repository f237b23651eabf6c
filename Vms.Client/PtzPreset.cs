/*
 * Wraps an HTTP API wrapper preset together with its owning channel; title and id read through to
 * the wrapped object, and activation goes to that channel.
 */
using System.Threading.Tasks;

namespace Vms.Client
{
	internal class PtzPreset : IPtzPreset
	{
		readonly HttpApiNetWrapper.HttpApiObjects.PtzPreset _PtzPreset;
		readonly Channel Channel;

		public string Title => _PtzPreset.Title;
		public uint Id => _PtzPreset.Id;

		public async Task ActivateAsync()
		{
			await Channel.ActivatePreset(this);
		}

		internal PtzPreset(Channel channel, HttpApiNetWrapper.HttpApiObjects.PtzPreset ptzPreset)
		{
			Channel = channel;
			_PtzPreset = ptzPreset;
		}

		/// <summary>
		/// Exposes the wrapped object, unchanged, inside this assembly.
		/// </summary>
		internal HttpApiNetWrapper.HttpApiObjects.PtzPreset WrapperPtzPreset => _PtzPreset;
	}
}
