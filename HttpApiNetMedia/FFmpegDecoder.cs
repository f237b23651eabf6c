/*
 * Wraps one native decoder handle, created when the object is constructed and released by Dispose.
 * Every call first goes through EnsureInstance, which throws after disposal or when the native
 * side returned a zero handle. Callers call Init before Decode; Decode hands a frame to the native
 * side and reports success as a bool.
 */
using System;
using System.Runtime.InteropServices;

namespace HttpApiNetMedia
{
    public class FFmpegDecoder : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the native decoder exists as soon
        /// as construction finishes.
        /// </summary>
        private readonly IntPtr _instance = Interop.CreateDecoder_();
        private bool _disposed;

        private IntPtr EnsureInstance()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(FFmpegDecoder));
            }
            // A zero handle means CreateDecoder_ returned no decoder.
            if (IntPtr.Zero == _instance)
            {
                throw new Exception("FFmpegDecoder: _instance was null");
            }
            return _instance;
        }

        public FFmpegDecoder()
        {
        }

        public void Init(uint type)
        {
            Interop.Initialize_(EnsureInstance(), type);
        }

        public bool Decode(BufferPointer frame, uint format, double scaleFactor, uint dstX, uint dstY, ref BufferPointer dst, ref int w, ref int h)
        {
            // dst, w and h are passed by ref so the native side can write back the output buffer
            // and its size; any nonzero native result maps to true.
            return Interop.Decode_(EnsureInstance(), ref frame, format, scaleFactor, dstX, dstY, ref dst, ref w, ref h) != 0;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            Interop.DestroyDecoder_(EnsureInstance());
            // The flag is set only after the native destroy call returns, and a later Dispose then
            // returns early instead of destroying twice.
            _disposed = true;
        }

        private static class Interop
        {
            private const string LibName = "FFmpegDecoderHelper.dll";

            /// <summary>
            /// EntryPoint uses nameof, so renaming a C# method also changes the native symbol it
            /// looks up.
            /// </summary>
            [DllImport(LibName,
                EntryPoint = nameof(CreateDecoder_),
                CharSet = CharSet.Ansi,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr CreateDecoder_();

            [DllImport(LibName,
                EntryPoint = nameof(DestroyDecoder_),
                CharSet = CharSet.Ansi,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void DestroyDecoder_(IntPtr decoder);

            [DllImport(LibName,
                EntryPoint = nameof(Initialize_),
                CharSet = CharSet.Ansi,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void Initialize_(IntPtr decoder, uint type);

            [DllImport(LibName,
                EntryPoint = nameof(Decode_),
                CharSet = CharSet.Ansi,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern int Decode_(IntPtr decoder, ref BufferPointer frame, uint format, double scaleFactor, uint dstX, uint dstY, ref BufferPointer dst, ref int w, ref int h);
        }
    }
}
