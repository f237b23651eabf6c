/*
 * Pins a non-empty byte array so native code can use its address through Pointer, and frees the
 * pin when disposed or finalized.
 */
using System;

using System.Runtime.InteropServices;


namespace HttpApiNetWrapper.Functional
{
    internal class BufferContext : IDisposable
    {
        public GCHandle Handle;
        /// <summary>
        /// Valid only while the handle is allocated, so it must not be used after Dispose.
        /// </summary>
        public IntPtr Pointer;

        private bool _disposed;

        public BufferContext(Bytes bytes) : this(bytes.Data)
        {
        }
        public BufferContext(byte[] bytes)
        {
            if (null == bytes || 1 > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(LF2.Func_("bytes"));
            }


            // Pinning keeps the garbage collector from moving the array while Pointer is held.
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            IntPtr pointer = handle.AddrOfPinnedObject();

            Handle = handle;
            Pointer = pointer;
        }

        ~BufferContext()
        {
            Dispose();
        }

        public void Dispose()
        {
            // The flag stops a second call, such as the finalizer after an explicit Dispose, from
            // freeing the handle twice.
            if (!_disposed)
            {
                Handle.Free();
                _disposed = true;
            }
        }
    }
}
