using System;
using System.Runtime.InteropServices;

namespace HttpApiNetWrapper.HttpApiObjects
{
	/// <summary>
	/// Wraps actual sample data.  Used for the client to receive remote
	/// streaming source's sample as byte array.  Since it implements
	/// <see cref="System.IDisposable"/>, it should be used with a
	/// <c>using</c> clause to prevent memory leaks.
	/// Work in progress, based on <see cref="RawMessage"/>
	/// </summary>
	/// <example>
	/// <c>
	/// using (var sample = rs.GetSample())
	/// {
	///		// do something with the sample
	/// }
	/// </c>
	/// </example>
	public class RawSample : RawMessage
	{
		/// <summary>
		/// Native struct sizes; sample data starts right after Header1 then Header2 in the buffer.
		/// </summary>
		internal static readonly int Header1Size = Marshal.SizeOf<Header1>();
		internal static readonly int Header2Size = Marshal.SizeOf<Header2>();

		/// <summary>
		/// Sample type, video or audio.
		/// </summary>
		public Header1 Header1;
		/// <summary>
		/// Sample details.
		/// </summary>
		public Header2 Header2;

		/// <summary>
		/// True if sample is a video sample.
		/// </summary>
		public bool IsVideoSample => SampleType.Video == Header1.Type;

		/// <summary>
		/// True if sample is a video sample and it is also a key frame.
		/// </summary>
	    public bool IsKeyFrame => (1 & (int)Header2.Flags) != 0;

		/// <summary>
		/// Sample's type.
		/// </summary>
	    public SampleType Type => Header2.Header.Type;

		/// <summary>
		/// Pointer, size tuple that references the actual sample data
		/// without the header information.
		/// </summary>
		public BufferPointer SampleData
		{
			// Throws after Dispose because the buffer may already be back in the pool.
			get
			{
				if (_once.CheckSafe("Dispose"))
				{ throw new ObjectDisposedException(nameof(RawSample)); }

				// Skips both headers: for example, 16 and 32 byte headers place the data at offset
				// 48, with Header2.DataSize bytes.
				return new BufferPointer(_actualBuffer.Pointer +
				                         (Header1Size + Header2Size),
										 Header2.DataSize);
			}
		}

		/// <summary>
		/// Takes ownership of bp, which is returned to the pool on Dispose.
		/// </summary>
		public RawSample(BufferPointer bp, Header1 h1, Header2 h2)
			: base (bp)
		{
			Header1 = h1;
			Header2 = h2;
		}
	}

	/// <summary>
	/// OBSOLETE, won't be included.
	/// Original design used a byte array to
	/// pass the data to subscribers.
	/// </summary>
	[Obsolete]
	public class RawVideoSample : RawSample
	{
		/// <summary>
		/// Native copy from the C runtime, used to move sample bytes between unmanaged buffers.
		/// </summary>
		[DllImport("msvcrt.dll", EntryPoint = "memcpy",
			CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
		static extern IntPtr memcpy(IntPtr dest, IntPtr src, UIntPtr count);

		/// <summary>
		/// OBSOLETE FUNCTION, USE CONVERSION TO
		/// <see cref="RawSample"/> INSTEAD!
		/// Converts base class to actual video
		/// sample object.
		/// </summary>
		[Obsolete]
		public static RawVideoSample FromBasicBufferWithCopy(BufferPointer bb)
	    {
		    // Both headers are read from the start of the source buffer, Header2 straight after
		    // Header1.
		    var h1 = (Header1)Marshal.PtrToStructure(bb.Pointer,
			    typeof(Header1));
		    var h2 = (Header2)Marshal.PtrToStructure(bb.Pointer + Header1Size,
			    typeof(Header2));

		    // The source must hold exactly both headers plus DataSize bytes, otherwise the
		    // conversion throws.
		    if ((bb.Size - (Header1Size + Header2Size)) != h2.DataSize)
		    { throw new InvalidOperationException(); }

			// The new buffer matches the full source size, but only the data part is copied to its
			// start.
			var newBp = BufferHelpersU.Rent(bb.Size);
			memcpy(newBp.Pointer,
				bb.Pointer + (Header1Size + Header2Size),
				(UIntPtr)(bb.Size - (ulong)(Header1Size + Header2Size)));

			// The result owns newBp; the caller still owns bb.
			return new RawVideoSample(newBp, h1, h2);
	    }

	    /// <summary>
	    /// Use of actual header data prevents the use of this usage.
	    /// </summary>
	    public BufferPointer Bytes => Buffer;

		/// <summary>
		/// Use <see cref="Header2"/> property instead.
		/// </summary>
		public Header2 H2 => Header2;

        /// <summary>
        /// Passes ownership of bp to the base, like RawSample.
        /// </summary>
        public RawVideoSample(BufferPointer bp, Header1 h1, Header2 h2)
            : base(bp, h1, h2)
        {

        }
    }
}
