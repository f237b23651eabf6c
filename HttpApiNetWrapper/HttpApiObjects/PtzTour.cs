using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// PTZ tour.
    /// </summary>
    [Serializable]
	public class PtzTour : IEquatable<PtzTour>
    {
		/// <summary>
		/// Id.
		/// </summary>
		public uint Id { get; set; }

		/// <summary>
		/// Title.
		/// </summary>
		public string Title { get; set; }

		/// <summary>
		/// Equality is by Id only, so tours with different titles still match; a null other never
		/// matches.
		/// </summary>
		public bool Equals(PtzTour other)
	    {
		    return Id == other?.Id;
	    }

		/// <summary>
		/// Returns a new instance with the same Id and Title.
		/// </summary>
		public PtzTour Copy()
	    {
		    return new PtzTour { Id = Id, Title = Title };
	    }
    }
}
