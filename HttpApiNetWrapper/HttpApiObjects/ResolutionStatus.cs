using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Resolution status.
    /// </summary>
    [Serializable]
	public class ResolutionStatus
	{
        /// <summary>
        /// Video width.
        /// </summary>
		public int X { get; set; }
		/// <summary>
		/// Video height.
		/// </summary>
        public int Y { get; set; }

		/// <summary>
		/// Written as width x height, for example 1920x1080.
		/// </summary>
		public override string ToString()
		{
			return $"{X}x{Y}";
		}

		/// <summary>
		/// Gives StreamStatus.Copy its own instance.
		/// </summary>
		public ResolutionStatus Copy()
		{
            return new ResolutionStatus { X = X, Y = Y };
		}
	}
}
