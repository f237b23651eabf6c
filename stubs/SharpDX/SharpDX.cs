// Stand-in for the SharpDX types and members that Vms.Controls' VideoPresenter uses: Direct2D,
// DirectWrite, WIC and DXGI can't be had here (see README.md). A render target draws with GDI+
// into a back buffer and shows it on the window of the handle it is given; bitmaps are GDI+
// bitmaps in 32-bit BGRA; the PNG encoder is GDI+'s.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpDX.Mathematics.Interop;

namespace SharpDX
{
    public struct Size2
    {
        public int Width;
        public int Height;

        public Size2(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public static bool operator ==(Size2 a, Size2 b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size2 a, Size2 b) => !(a == b);
        public override bool Equals(object obj) => obj is Size2 other && this == other;
        public override int GetHashCode() => Width * 65536 + Height;
    }

    public struct Size2F
    {
        public float Width;
        public float Height;

        public Size2F(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Mapped pixels: a pointer and the bytes of a row.
    /// </summary>
    public class DataRectangle
    {
        public IntPtr DataPointer;
        public int Pitch;
    }

    public class ComObject : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}

namespace SharpDX.Mathematics.Interop
{
    public struct RawRectangleF
    {
        public float Left, Top, Right, Bottom;

        public RawRectangleF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public struct RawColor4
    {
        public float R, G, B, A;
    }
}

namespace SharpDX.DXGI
{
    public enum Format
    {
        B8G8R8A8_UNorm = 87
    }
}

namespace SharpDX.DirectWrite
{
    public class Factory : ComObject
    {
    }
}

namespace SharpDX.Direct2D1
{
    public enum FactoryType { SingleThreaded, MultiThreaded }
    public enum DebugLevel { None, Error, Warning, Information }
    public enum AlphaMode { Unknown, Premultiplied, Straight, Ignore }
    public enum BitmapInterpolationMode { NearestNeighbor, Linear }
    [Flags] public enum PresentOptions { None = 0, RetainContents = 1, Immediately = 2 }
    [Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4 }
    [Flags] public enum MapOptions { None = 0, Read = 1 }

    public class Factory : ComObject
    {
        public Factory()
        {
        }

        public Factory(FactoryType type, DebugLevel level)
        {
        }
    }

    public struct PixelFormat
    {
        public DXGI.Format Format;
        public AlphaMode AlphaMode;

        public PixelFormat(DXGI.Format format, AlphaMode alphaMode)
        {
            Format = format;
            AlphaMode = alphaMode;
        }
    }

    public class RenderTargetProperties
    {
        public PixelFormat PixelFormat;

        public RenderTargetProperties(PixelFormat pixelFormat)
        {
            PixelFormat = pixelFormat;
        }
    }

    public class HwndRenderTargetProperties
    {
        public IntPtr Hwnd;
        public Size2 PixelSize;
        public PresentOptions PresentOptions;
    }

    public class BitmapProperties
    {
        public PixelFormat PixelFormat;

        public BitmapProperties()
        {
        }

        public BitmapProperties(PixelFormat pixelFormat)
        {
            PixelFormat = pixelFormat;
        }
    }

    public class BitmapProperties1 : BitmapProperties
    {
        public BitmapOptions BitmapOptions;
    }

    public class DrawingStateBlock : ComObject
    {
        public DrawingStateBlock(Factory factory)
        {
        }
    }

    /// <summary>
    /// A GDI+ bitmap in 32-bit BGRA.
    /// </summary>
    public class Bitmap : ComObject
    {
        internal readonly System.Drawing.Bitmap Image;

        /// <summary>
        /// The render target, pixel format and alpha mode given are ignored: the image is always
        /// GDI+ 32-bit ARGB, unlike Direct2D, which creates the bitmap in the format given.
        /// </summary>
        public Bitmap(RenderTarget renderTarget, Size2 size, BitmapProperties properties)
        {
            Image = new System.Drawing.Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            PixelFormat = properties.PixelFormat;
        }

        public Size2 PixelSize => new Size2(Image.Width, Image.Height);
        public Size2F Size => new Size2F(Image.Width, Image.Height);
        public PixelFormat PixelFormat { get; }

        /// <summary>
        /// Copies rows of pitch bytes from memory into the bitmap.
        /// </summary>
        public void CopyFromMemory(IntPtr pointer, int pitch)
        {
            var data = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.WriteOnly, Image.PixelFormat);
            try
            {
                var row = new byte[Image.Width * 4];
                for (var y = 0; y < Image.Height; y++)
                {
                    Marshal.Copy(pointer + y * pitch, row, 0, row.Length);
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
                }
            }
            finally
            {
                Image.UnlockBits(data);
            }
        }

        public override void Dispose() => Image.Dispose();
    }

    /// <summary>
    /// A bitmap whose pixels the CPU can map.
    /// </summary>
    public class Bitmap1 : Bitmap
    {
        private BitmapData _mapped;

        public Bitmap1(DeviceContext context, Size2 size, BitmapProperties1 properties) : base(context.Target, size, properties)
        {
        }

        public void CopyFromBitmap(Bitmap source)
        {
            using (var g = Graphics.FromImage(Image))
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.DrawImageUnscaled(source.Image, 0, 0);
            }
        }

        /// <summary>
        /// Options are ignored and any bitmap can be mapped, unlike Direct2D, which maps only
        /// bitmaps created with the CPU-read option and fails on others.
        /// </summary>
        public DataRectangle Map(MapOptions options)
        {
            _mapped = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            return new DataRectangle { DataPointer = _mapped.Scan0, Pitch = _mapped.Stride };
        }

        public void Unmap() => Image.UnlockBits(_mapped);
    }

    public class DeviceContext : ComObject
    {
        internal readonly RenderTarget Target;

        internal DeviceContext(RenderTarget target)
        {
            Target = target;
        }
    }

    /// <summary>
    /// Draws into a back buffer; EndDraw shows it on the control of the window handle.
    /// </summary>
    public class RenderTarget : ComObject
    {
        protected System.Drawing.Bitmap BackBuffer;
        private Graphics _graphics;

        public Factory Factory { get; protected set; }
        public Size2 PixelSize => new Size2(BackBuffer.Width, BackBuffer.Height);
        public Size2F Size => new Size2F(BackBuffer.Width, BackBuffer.Height);

        /// <summary>
        /// Gives a new DeviceContext on every call, and null for any other T, where SharpDX throws
        /// when the interface is not supported.
        /// </summary>
        public T QueryInterface<T>() where T : ComObject => new DeviceContext(this) as T;

        public void BeginDraw() => _graphics = Graphics.FromImage(BackBuffer);

        public void Clear(RawColor4? color)
        {
            var c = color ?? default(RawColor4);
            _graphics.Clear(Color.FromArgb((int)(c.A * 255), (int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255)));
        }

        /// <summary>
        /// Opacity is ignored here; Direct2D blends the bitmap by it.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, RawRectangleF destination, float opacity, BitmapInterpolationMode mode)
        {
            _graphics.InterpolationMode = mode == BitmapInterpolationMode.NearestNeighbor ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
            _graphics.PixelOffsetMode = PixelOffsetMode.Half;
            _graphics.DrawImage(bitmap.Image, RectangleF.FromLTRB(destination.Left, destination.Top, destination.Right, destination.Bottom));
        }

        /// <summary>
        /// Both methods are empty, so no drawing state is saved or restored, unlike Direct2D, which
        /// keeps the transform and antialiasing modes in the block.
        /// </summary>
        public void SaveDrawingState(DrawingStateBlock state)
        {
        }

        public void RestoreDrawingState(DrawingStateBlock state)
        {
        }

        public void EndDraw()
        {
            _graphics.Dispose();
            _graphics = null;
            Present();
        }

        protected virtual void Present()
        {
        }

        public override void Dispose() => BackBuffer.Dispose();
    }

    public class WindowRenderTarget : RenderTarget
    {
        private readonly IntPtr _hwnd;

        /// <summary>
        /// The pixel format and present options are ignored here; Direct2D creates the target with
        /// them.
        /// </summary>
        public WindowRenderTarget(Factory factory, RenderTargetProperties properties, HwndRenderTargetProperties window)
        {
            Factory = factory;
            _hwnd = window.Hwnd;
            Resize(window.PixelSize);
        }

        public void Resize(Size2 size)
        {
            BackBuffer?.Dispose();
            BackBuffer = new System.Drawing.Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// Shows a copy of the back buffer on the control, on its own thread.
        /// </summary>
        protected override void Present()
        {
            var control = Control.FromHandle(_hwnd);
            if (control == null || control.IsDisposed)
                return;
            var frame = (System.Drawing.Bitmap)BackBuffer.Clone();
            Action show = () =>
            {
                using (frame)
                using (var g = control.CreateGraphics())
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImageUnscaled(frame, 0, 0);
                }
            };
            if (control.InvokeRequired)
                control.BeginInvoke(show);
            else
                show();
        }
    }
}

namespace SharpDX.WIC
{
    public class ImagingFactory : ComObject
    {
    }

    public static class PixelFormat
    {
        public static readonly Guid Format32bppBGRA = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    }

    public static class ContainerFormatGuids
    {
        public static readonly Guid Png = new Guid("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
    }

    /// <summary>
    /// A GDI+ bitmap made from mapped 32-bit BGRA pixels.
    /// </summary>
    public class Bitmap : ComObject
    {
        internal readonly System.Drawing.Bitmap Image;

        /// <summary>
        /// The pixel format GUID and buffer size are ignored and the pixels are always read as
        /// 32-bit ARGB, unlike WIC, which reads them in the format given.
        /// </summary>
        public Bitmap(ImagingFactory factory, int width, int height, Guid pixelFormat, DataRectangle data, int size)
        {
            using (var source = new System.Drawing.Bitmap(width, height, data.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppArgb, data.DataPointer))
                Image = new System.Drawing.Bitmap(source);
        }

        public Size2 Size => new Size2(Image.Width, Image.Height);

        public override void Dispose() => Image.Dispose();
    }

    /// <summary>
    /// Writes the frame given to it as PNG when the frame is committed.
    /// </summary>
    public class BitmapEncoder : ComObject
    {
        internal readonly Stream Stream;

        /// <summary>
        /// The container format is ignored and frames are always saved as PNG, unlike WIC, which
        /// encodes in the container format given.
        /// </summary>
        public BitmapEncoder(ImagingFactory factory, Guid containerFormat, Stream stream)
        {
            Stream = stream;
        }

        public void Commit() => Stream.Flush();
    }

    public class BitmapFrameEncode : ComObject
    {
        private readonly BitmapEncoder _encoder;
        private Bitmap _source;

        public BitmapFrameEncode(BitmapEncoder encoder)
        {
            _encoder = encoder;
        }

        /// <summary>
        /// Initialize and SetSize do nothing, so the frame is written at the source's own size
        /// rather than the size set, as WIC would use.
        /// </summary>
        public void Initialize()
        {
        }

        public void SetSize(int width, int height)
        {
        }

        public void WriteSource(Bitmap source) => _source = source;

        public void Commit() => _source.Image.Save(_encoder.Stream, ImageFormat.Png);
    }
}
