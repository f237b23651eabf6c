using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// Represents a PTZ preset.
    /// </summary>
    [Serializable]
	public class PtzPreset : IEquatable<PtzPreset>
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
		/// Equality is by Id only; a null other gives false.
		/// </summary>
		public bool Equals(PtzPreset other)
	    {
		    return Id == other?.Id;
	    }

		/// <summary>
		/// Returns a new instance with the same Id and Title.
		/// </summary>
		public PtzPreset Copy()
	    {
		    return new PtzPreset { Id = Id, Title = Title };
	    }
    }
}
