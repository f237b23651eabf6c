using System;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// A pointer, size pair that references unmanaged memory; passed by ref to the native decoder.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct BufferPointer
{
    public IntPtr Pointer;
    public uint Size;

    public BufferPointer(IntPtr pointer, uint size)
    {
        Pointer = pointer;
        Size = size;
    }
}

namespace HttpApiNetWrapper
{
    /// <summary>
    /// A managed byte array with the count of bytes in use.
    /// </summary>
    public class Bytes
    {
        public byte[] Data;
        public int Size { get; set; }

        public Bytes(byte[] data) : this(data, data.Length)
        {
        }

        public Bytes(byte[] data, int size)
        {
            Data = data;
            Size = size;
        }

        public void SetSize(int size)
        {
            Size = size;
        }

        public static implicit operator Bytes(byte[] data)
        {
            return data == null ? null : new Bytes(data);
        }
    }

    /// <summary>
    /// Managed buffers for socket reads and writes.
    /// </summary>
    public static class BufferHelpers
    {
        public static Bytes Rent(int size)
        {
            return new Bytes(new byte[size]);
        }

        public static void Return(Bytes bytes)
        {
        }

        public static string ExtractNativeString(this BufferPointer bp)
        {
            return Encoding.UTF8.GetString(ExtractNativeBytes(bp).Data);
        }

        public static Bytes ExtractNativeBytes(BufferPointer bp)
        {
            var data = new byte[bp.Size];
            Marshal.Copy(bp.Pointer, data, 0, data.Length);
            return data;
        }
    }

    /// <summary>
    /// Unmanaged buffers; each rented one must be returned once.
    /// </summary>
    public static class BufferHelpersU
    {
        public static BufferPointer Rent(int size)
        {
            return new BufferPointer(Marshal.AllocHGlobal(size), (uint)size);
        }

        public static BufferPointer Rent(uint size)
        {
            return Rent((int)size);
        }

        public static void Return(this BufferPointer bp)
        {
            if (bp.Pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(bp.Pointer);
            }
        }
    }
}
