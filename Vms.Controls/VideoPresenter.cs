/*
 * Shows video frames from a video source in a WinForms control through Direct2D, and turns
 * left-button drags into pan/tilt events. Frames arrive through the source's MediaDataReceived
 * event. They are copied into a cached Direct2D bitmap and drawn stretched over a window render
 * target, which exists only while the control has a window handle. Every drawing path goes through
 * SafeRender, which brackets the work with BeginDraw/EndDraw and rebuilds the target when one
 * specific HRESULT comes back. Render state is guarded by _syncLock, so frame callbacks, resizes,
 * handle changes and SaveFrame do not interleave, while the mouse handlers share _isPanTilting and
 * raise PanTiltChanged through PanTilt.
 */
namespace Vms.Controls
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    using SharpDX;
    using SharpDX.Direct2D1;
    using SharpDX.Mathematics.Interop;
    using SharpDX.WIC;

    using Client;

    using Point = System.Drawing.Point;
    using Bitmap = SharpDX.WIC.Bitmap;
    using PixelFormat = SharpDX.Direct2D1.PixelFormat;
    using BitmapInterpolationMode = SharpDX.Direct2D1.BitmapInterpolationMode;
    using Format = SharpDX.DXGI.Format;

    public class VideoPresenter : Control
    {
        /// <summary>
        /// The three factories are created once per control and disposed in OnDisposed. The
        /// Direct2D factory is created multithreaded, and render calls on it are serialized by
        /// _syncLock.
        /// </summary>
        private readonly Factory _direct2D1Factory;
        private readonly SharpDX.DirectWrite.Factory _directWriteFactory;
        private readonly ImagingFactory _imagingFactory;
        /// <summary>
        /// Guards _renderTarget, _renderBitmap, _handle and _clientSize. Monitor locks are
        /// reentrant, so the nested locking in SafeRender, RecreateRenderTarget and the handle
        /// handlers does not deadlock.
        /// </summary>
        private readonly object _syncLock = new object();
        
        /// <summary>
        /// Pixel size given to a newly created render target. It is set in the constructor and on
        /// every Resize.
        /// </summary>
        private Size2 _clientSize;
        private IntPtr _handle;
        /// <summary>
        /// Last frame uploaded to the target's device, kept so Resize can redraw it and SaveFrame
        /// can export it. It is null before the first frame and after the target is destroyed.
        /// </summary>
        private SharpDX.Direct2D1.Bitmap _renderBitmap;
        private WindowRenderTarget _renderTarget;
        /// <summary>
        /// Volatile because the frame callback reads it to drop frames from a source that was just
        /// replaced.
        /// </summary>
        private volatile IVideoSourceWithEvents _videoSource;
        /// <summary>
        /// True from a left-button press until its release, or until PanTiltEnabled is turned off.
        /// </summary>
        private bool _isPanTilting;
        private bool _panTiltEnabled;
        /// <summary>
        /// MinValue lets the first drag move pass the 200 ms throttle at once.
        /// </summary>
        private DateTime _lastPanTiltEventTime = DateTime.MinValue;

        [Browsable(true)]
        [Category("Behavior")]
        [DefaultValueAttribute(false)]
        [Description("Defines is the control should be responsible to pan/tilt activity")]
        public bool PanTiltEnabled 
        { 
            get { return _panTiltEnabled; }
            // Turning the feature off in the middle of a drag ends the drag and sends a zero
            // pan/tilt event with the default cursor, so listeners still see a stop.
            set
            {
                _panTiltEnabled = value;
                if (!_panTiltEnabled && _isPanTilting)
                {
                    _isPanTilting = false;
                    PanTilt(Point.Empty);
                }
            }
        }

        public event EventHandler<PanTiltChangedEventArgs> PanTiltChanged;
        protected virtual void OnPanTiltChanged(PanTiltChangedEventArgs e)
        {
            // Copying the delegate first means a subscriber leaving between the check and the call
            // cannot cause a null reference.
            EventHandler<PanTiltChangedEventArgs> handler = PanTiltChanged;
            if (handler != null) handler(this, e);
        }

        #region Constructor, Destructor

        public VideoPresenter()
        {
            // WinForms painting is suppressed, together with the empty OnPaint and
            // OnPaintBackground, so GDI does not erase the Direct2D output.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.SupportsTransparentBackColor, false);

            _direct2D1Factory = new Factory(FactoryType.MultiThreaded, DebugLevel.Information);
            _directWriteFactory = new SharpDX.DirectWrite.Factory();
            _imagingFactory = new ImagingFactory();

            // The render target follows the window handle: it is built on HandleCreated and
            // disposed on HandleDestroyed.
            HandleDestroyed += RenderControl_HandleDestroyed;
            HandleCreated += RenderControl_HandleCreated;
            Resize += RenderControl_Resize;

            MouseDown += RenderControl_MouseDown;
            MouseUp += RenderControl_MouseUp;
            MouseMove += RenderControl_MouseMove;

            _clientSize = new Size2(ClientSize.Width, ClientSize.Height);

            Disposed += OnDisposed;
        }

        /// <summary>
        /// Detaches from the current source so it stops calling into a disposed control, then
        /// releases the factories. The render target itself is released through HandleDestroyed.
        /// </summary>
        private void OnDisposed(object sender, EventArgs e)
        {
            if (_videoSource != null)
            {
                _videoSource.MediaDataReceived -= _videoSource_MediaDataReceived;
            }

            _imagingFactory.Dispose();
            _direct2D1Factory.Dispose();
            _directWriteFactory.Dispose();
        }

        #endregion

        #region Properties

        public IVideoSource VideoSource
        {
            get { return _videoSource; }
            set
            {
                var oldVideoSource = _videoSource;
                // A non-null value that implements only IVideoSource makes this cast throw
                // InvalidCastException. The field is replaced before the old handler is removed,
                // and any frames the old source delivers in between are dropped by the sender
                // check in _videoSource_MediaDataReceived.
                _videoSource = (IVideoSourceWithEvents)value;

                // Blanks the picture so the previous source's last frame does not stay on screen.
                // Without a render target this does nothing.
                Clear();

                if (oldVideoSource != null)
                {
                    oldVideoSource.MediaDataReceived -= _videoSource_MediaDataReceived;
                }

                if (_videoSource != null)
                {
                    _videoSource.MediaDataReceived += _videoSource_MediaDataReceived;
                }
            }
        }

        #endregion

        #region Public Members

        public void Clear()
        {
            SafeRender(() => _renderTarget.Clear(null));
        }

        /// <summary>
        /// Writes the last drawn frame as PNG to the stream, or writes nothing if no frame has
        /// arrived yet. Only the copy out of the render bitmap happens under the lock; PNG encoding
        /// runs outside it so rendering is not held up by the stream.
        /// </summary>
        public void SaveFrame(Stream stream)
        {
            Bitmap bmp;
            lock (_syncLock)
            {
                if (_renderBitmap == null)
                {
                    return;
                }

                bmp = CreateWICBitmap(_renderBitmap, _renderTarget, _imagingFactory, SharpDX.WIC.PixelFormat.Format32bppBGRA);
            }
            using (bmp)
            {
                using (var enc = new BitmapEncoder(_imagingFactory, ContainerFormatGuids.Png, stream))
                {
                    using (var bframe = new BitmapFrameEncode(enc))
                    {
                        // The frame is committed before the encoder, as WIC requires.
                        bframe.Initialize();
                        bframe.SetSize(bmp.Size.Width, bmp.Size.Height);
                        bframe.WriteSource(bmp);
                        bframe.Commit();
                        enc.Commit();
                    }
                }
            }
        }

        #endregion

        #region OnPaint

        /// <summary>
        /// Left empty because all drawing happens through SafeRender, when frames arrive or the
        /// control is resized.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        #endregion

        #region Events

        #region Video Events

        /// <summary>
        /// Runs on whatever thread the source raises the event from. The sender check drops late
        /// frames from a source that has already been replaced through VideoSource.
        /// </summary>
        private void _videoSource_MediaDataReceived(object sender, MediaDataEventArgs e)
        {
            lock (_syncLock)
            {
                if (_videoSource != sender)
                {
                    return;
                }

                RenderFrame(e);
            }
        }

        #endregion

        #region RenderControl Events

        private void RenderControl_HandleCreated(object sender, EventArgs e)
        {
            lock (_syncLock)
            {
                // The handle is cached for CreateRenderTarget, which builds the HWND target at the
                // current _clientSize.
                _handle = Handle;
                CreateRenderTarget();
            }
        }

        private void RenderControl_HandleDestroyed(object sender, EventArgs e)
        {
            lock (_syncLock)
            {
                _handle = IntPtr.Zero;
                DestroyRenderTarget();
            }
        }

        private void RenderControl_Resize(object sender, EventArgs e)
        {
            lock (_syncLock)
            {
                // The size is recorded even when there is no target, so a target created later
                // gets the right size.
                _clientSize = new Size2(ClientSize.Width, ClientSize.Height);

                if (_renderTarget == null)
                {
                    return;
                }

                // Resizing is skipped when the target already has this pixel size.
                if (_renderTarget.PixelSize == _clientSize)
                {
                    return;
                }

                _renderTarget.Resize(_clientSize);

                if (_renderBitmap == null)
                {
                    return;
                }

                // Redraws the last frame at once so the window is not blank until the next frame
                // arrives. A retry after a lost target has no bitmap left to draw.
                SafeRender(() =>
                {
                    if (_renderBitmap == null)
                        return;
                    _renderTarget.DrawBitmap(_renderBitmap, 
                                            new RawRectangleF(0, 0, _renderTarget.Size.Width, _renderTarget.Size.Height), 
                                            1.0f, 
                                            BitmapInterpolationMode.NearestNeighbor
                                            );
                });
            }
        }

        private void RenderControl_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag, and a second press during a drag is ignored.
            if (PanTiltEnabled && !_isPanTilting && e.Button == MouseButtons.Left)
            {
                _isPanTilting = true;

                PanTilt(e.Location);
            }
        }

        private void RenderControl_MouseUp(object sender, MouseEventArgs e)
        {
            if (PanTiltEnabled && _isPanTilting && e.Button == MouseButtons.Left)
            {
                _isPanTilting = false;

                // Because _isPanTilting is already false, PanTilt ignores the point, sends pan 0
                // and tilt 0, and restores the default cursor.
                PanTilt(Point.Empty);
            }
        }

        private void RenderControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (PanTiltEnabled && _isPanTilting && e.Button == MouseButtons.Left)
            {
                var now = DateTime.Now;
                // A drag move is sent only if more than 200 ms have passed since the last one
                // sent. For example, with the last event at t=0, moves at 150 ms and 210 ms yield
                // a single event at 210 ms; MouseDown does not reset this time.
                if ((now - _lastPanTiltEventTime).TotalMilliseconds > 200)
                {
                    _lastPanTiltEventTime = now;

                    PanTilt(e.Location);
                }
            }
        }

        #endregion

        #endregion

        #region Private Helpers

        private void CreateRenderTarget()
        {
            lock (_syncLock)
            {
                // B8G8R8A8 premultiplied matches the bitmaps RenderFrame creates. RetainContents
                // keeps the presented image between draws, and Immediately presents without
                // waiting for the display refresh.
                _renderTarget = new WindowRenderTarget(
                    _direct2D1Factory,
                    new RenderTargetProperties(
                        new PixelFormat(
                            Format.B8G8R8A8_UNorm,
                            AlphaMode.Premultiplied
                            )
                        ),
                    new HwndRenderTargetProperties
                    {
                        Hwnd = _handle,
                        PixelSize = new Size2(_clientSize.Width, _clientSize.Height),
                        PresentOptions = PresentOptions.RetainContents | PresentOptions.Immediately
                    }
                    );
            }
        }

        /// <summary>
        /// The render bitmap is copied into a CPU-readable Bitmap1 on the target's device context,
        /// mapped, and wrapped in a WIC bitmap. Unmap sits in finally, so the mapping is released
        /// even if the WIC constructor throws.
        /// </summary>
        private Bitmap CreateWICBitmap(SharpDX.Direct2D1.Bitmap image, RenderTarget renderTarget, ImagingFactory imagingFactory, Guid pixelFormat)
        {
            using (var dc = renderTarget.QueryInterface<DeviceContext>())
            {
                var size = new Size2((int)image.Size.Width, (int)image.Size.Height);
                var props = new BitmapProperties1
                {
                    BitmapOptions = BitmapOptions.CannotDraw | BitmapOptions.CpuRead,
                    PixelFormat = image.PixelFormat
                };
                using (var cpuImage = new SharpDX.Direct2D1.Bitmap1(dc, size, props))
                {
                    cpuImage.CopyFromBitmap(image);

                    var data = cpuImage.Map(MapOptions.Read);
                    try
                    {
                        return new Bitmap(imagingFactory, image.PixelSize.Width, image.PixelSize.Height, pixelFormat, data,
                                              0);
                    }
                    finally
                    {
                        cpuImage.Unmap();
                    }
                }
            }
        }

        /// <summary>
        /// The bitmap is disposed before the target because it is a resource of the target's
        /// device. Both fields become null, which makes SafeRender a no-op until a target is
        /// created again.
        /// </summary>
        private void DestroyRenderTarget()
        {
            lock (_syncLock)
            {
                if (_renderBitmap != null)
                {
                    _renderBitmap.Dispose();
                    _renderBitmap = null;
                }

                if (_renderTarget != null)
                {
                    _renderTarget.Dispose();
                    _renderTarget = null;
                }
            }
        }

        private byte[] GetPixels(SharpDX.Direct2D1.Bitmap image, RenderTarget renderTarget)
        {
            using (var dc = renderTarget.QueryInterface<DeviceContext>())
            {
                var size = new Size2((int)image.Size.Width, (int)image.Size.Height);
                var props = new BitmapProperties1
                {
                    BitmapOptions = BitmapOptions.CannotDraw | BitmapOptions.CpuRead,
                    PixelFormat = image.PixelFormat
                };
                using (var cpuImage = new SharpDX.Direct2D1.Bitmap1(dc, size, props))
                {
                    cpuImage.CopyFromBitmap(image);

                    var data = cpuImage.Map(MapOptions.Read);
                    var byteCount = ((int)image.Size.Width * (int)image.Size.Height) * 4;
                    var bytes = new byte[byteCount];
                    Marshal.Copy(data.DataPointer, bytes, 0, byteCount);
                    cpuImage.Unmap();

                    return bytes;
                }
            }
        }

        /// <summary>
        /// Used after a lost-target error. The cached frame is discarded along with the old target,
        /// so the next RenderFrame builds a fresh bitmap.
        /// </summary>
        private void RecreateRenderTarget()
        {
            lock (_syncLock)
            {
                DestroyRenderTarget();
                CreateRenderTarget();
            }
        }

        private void RenderFrame(MediaDataEventArgs frame)
        {
            SafeRender(() =>
            {
                // The bitmap is reused while the frame dimensions stay the same. It is rebuilt
                // when they change, or when the target was recreated and left it null.
                if (_renderBitmap == null || 
                    _renderBitmap.PixelSize.Width != frame.Width || 
                    _renderBitmap.PixelSize.Height != frame.Height)
                {
                    if (_renderBitmap != null)
                    {
                        _renderBitmap.Dispose();
                    }

                    _renderBitmap = new SharpDX.Direct2D1.Bitmap(
                        _renderTarget,
                        new Size2(frame.Width, frame.Height),
                        new BitmapProperties(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied))
                        );
                }

                // Rows are copied with a pitch of Width * 4 bytes, which expects tightly packed
                // 32-bit pixels; a 640x480 frame, for example, has a 2560-byte pitch. The frame is
                // then stretched over the whole target with nearest-neighbor sampling, so its
                // aspect ratio follows the control rather than the video.
                _renderBitmap.CopyFromMemory(frame.Data.Pointer, frame.Width * 4);
                _renderTarget.DrawBitmap(_renderBitmap, 
                                        new RawRectangleF(0, 0, _renderTarget.Size.Width, _renderTarget.Size.Height), 
                                        1.0f, 
                                        BitmapInterpolationMode.NearestNeighbor
                                        );
            });
        }

        /// <summary>
        /// Runs a drawing callback between BeginDraw and EndDraw, saving the drawing state before
        /// it and restoring it after, so changes a callback makes to transforms or antialiasing do
        /// not carry into the next draw. It returns at once when no target exists.
        /// </summary>
        private void SafeRender(Action render)
        {
            lock (_syncLock)
            {
                if (_renderTarget == null)
                {
                    return;
                }

                while (true)
                {
                    try
                    {
                        _renderTarget.BeginDraw();
                        try
                        {
                            using (Factory factory = _renderTarget.Factory)
                            {
                                using (var state = new DrawingStateBlock(factory))
                                {
                                    _renderTarget.SaveDrawingState(state);
                                    try
                                    {
                                        render();
                                    }
                                    finally
                                    {
                                        _renderTarget.RestoreDrawingState(state);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // EndDraw runs even when the callback throws, so the target is never
                            // left mid-draw; errors that EndDraw reports reach the catch below.
                            _renderTarget.EndDraw();
                        }
                        break;
                    }
                    catch (Exception exception)
                    {
                        // Only this one HRESULT is handled: the target is rebuilt and the callback
                        // runs again on the new one. Any other error propagates, and the loop
                        // keeps retrying for as long as this HRESULT recurs.
                        if (exception.HResult != unchecked((int)0x8899000C))
                        {
                            throw;
                        }

                        RecreateRenderTarget();
                    }
                }
            }
        }

        private Rect _tempRect = new Rect();
        
        /// <summary>
        /// Maps the cursor to pan and tilt in -1..1, with the control's centre as zero, X growing
        /// rightward and Y growing upward. In a 200x100 control, for example, the point (150, 25)
        /// gives pan 0.5 and tilt 0.5, which selects the north-east cursor.
        /// </summary>
        private void PanTilt(Point cursorPoint)
        {
            PanTiltChangedEventArgs args = new PanTiltChangedEventArgs();
            if (_isPanTilting)
            {
                args.Pan = (2.0f * cursorPoint.X / Width) - 1;
                args.Tilt = 1 - (2.0f * cursorPoint.Y / Height);

                var panSqr = args.Pan * args.Pan;
                var tiltSqr = args.Tilt * args.Tilt;

                // Drags that leave the control give values past ±1, and those are clamped here.
                // The squares used below come from before clamping, which only matters above 1,
                // where the dead-zone tests cannot pass anyway.
                if (panSqr > 1)
                {
                    args.Pan = (args.Pan > 0) ? 1f : -1f;
                }

                if (tiltSqr > 1)
                {
                    args.Tilt =  (args.Tilt > 0) ? 1f : -1f;
                }

                // Dead zone: within radius 0.1 of the centre both axes are zeroed; pan 0.05 and
                // tilt 0.05, for instance, give 0.005 < 0.01. Outside it, an axis whose absolute
                // value is under 0.1 selects a pure east/west or north/south cursor, but its small
                // value is still sent unchanged.
                if (panSqr + tiltSqr < 0.01)
                {
                    Cursor = Cursors.NoMove2D;
                    args.Pan = 0;
                    args.Tilt = 0;
                }
                else if (tiltSqr < 0.01)
                {
                    Cursor = args.Pan > 0 ? Cursors.PanEast : Cursors.PanWest;
                }
                else if (panSqr < 0.01)
                {
                    Cursor = args.Tilt > 0 ? Cursors.PanNorth : Cursors.PanSouth;
                }
                else if (args.Pan > 0)
                {
                    Cursor = args.Tilt > 0 ? Cursors.PanNE : Cursors.PanSE;
                }
                else
                {
                    Cursor = args.Tilt > 0 ? Cursors.PanNW : Cursors.PanSW;
                }
            }
            else
            {
                // When no drag is active, a stop event is sent and the default cursor is restored.
                args.Pan = 0;
                args.Tilt = 0;
                Cursor = Cursors.Default;
            }            

            OnPanTiltChanged(args);
        }

        #endregion

        #region Private Types

        private class Rect
        {
           public int X, Y, W, H;
        }

        #endregion
    }
}
