/*
 * Holds server, channel and resource id arrays, each starting empty rather than null.
 */
namespace HttpApiNetWrapper.HttpApiObjects
{
    internal class UpdatedResourceIds
    {
		public int[] Servers { get; set; } = new int[0];
		public int[] Channels { get; set; } = new int[0];
		public int[] Resources { get; set; } = new int[0];
	}
}
