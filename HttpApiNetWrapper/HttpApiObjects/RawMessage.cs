using System;

namespace HttpApiNetWrapper.HttpApiObjects
{
	/// <summary>
	/// Wraps a rented buffer.  Returns the buffer when disposed.
	/// </summary>
	public class RawMessage : IDisposable
	{
		/// <summary>
		/// Buffer holding the message.
		/// </summary>
		public BufferPointer Buffer;

		/// <summary>
		/// Kept apart from the public Buffer field so the rented buffer is still returned if Buffer
		/// is reassigned.
		/// </summary>
		protected readonly BufferPointer _actualBuffer;

		protected readonly Once _once = new Once();

		public RawMessage(BufferPointer bp)
		{
			_actualBuffer = bp;
			Buffer = bp;
		}

		public void Dispose()
		{
			// Only the first call returns the buffer; later calls exit early, so disposing twice
			// is harmless.
			if (_once.RegisterSafe("Dispose"))
			{ return; }

			BufferHelpersU.Return(_actualBuffer);
		}
	}
}
