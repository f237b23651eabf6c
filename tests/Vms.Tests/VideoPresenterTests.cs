/*
 * Tests VideoPresenter on a real form. It must show live frames on screen, save the current frame
 * as an image and clear to black. Mouse drags must raise PanTiltChanged only while pan-tilt is
 * enabled. Window runs the form's message loop on its own STA thread and sends work there through
 * Invoke. The first test also creates its client on that thread. Screen reads a pixel back from
 * the display, and Until polls checks until they pass or ClientFixture.Wait runs out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Vms.Client;
using Vms.Controls;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    public class VideoPresenterTests
    {
        class Presenter : VideoPresenter
        {
            /// <summary>
            /// Exposes the protected mouse handlers so tests can feed mouse events without real
            /// input. The second MouseEventArgs argument is the click count.
            /// </summary>
            public void Down(int x, int y) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            public void Move(int x, int y) => OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x, y, 0));
            public void Up(int x, int y) => OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        /// <summary>
        /// A form with a presenter on a WinForms thread, where the client is made and used too.
        /// </summary>
        sealed class Window : IDisposable
        {
            public Form Form;
            public Presenter Presenter;
            private readonly Thread _thread;

            public Window()
            {
                var shown = new ManualResetEvent(false);
                // The form is built on the new thread, so the form and its controls belong to that
                // thread's message loop.
                _thread = new Thread(() =>
                {
                    Form = new Form { ClientSize = new Size(400, 300), StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
                    Presenter = new Presenter { Dock = DockStyle.Fill };
                    Form.Controls.Add(Presenter);
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                });
                // The WinForms UI thread needs a single-threaded apartment.
                _thread.SetApartmentState(ApartmentState.STA);
                _thread.Start();
                // The constructor returns only after the form is shown, so Form and Presenter are
                // set before any Run call.
                Assert.True(shown.WaitOne(ClientFixture.Wait));
            }

            /// <summary>
            /// Invoke blocks until the delegate has run on the form's thread, then passes back its
            /// result.
            /// </summary>
            public T Run<T>(Func<T> func) => (T)Form.Invoke(func);

            public void Run(Action action) => Form.Invoke(action);

            public Color Screen(int x, int y)
            {
                // Copies one screen pixel at the presenter's point, so the form must be visible
                // and uncovered. It is placed at the top-left corner of the screen.
                using (var shot = new Bitmap(1, 1))
                {
                    Run(() =>
                    {
                        var at = Presenter.PointToScreen(new Point(x, y));
                        using (var g = Graphics.FromImage(shot))
                            g.CopyFromScreen(at, Point.Empty, new Size(1, 1));
                    });
                    // GetPixel runs after Run returns, when the copy is complete.
                    return shot.GetPixel(0, 0);
                }
            }

            public void Dispose()
            {
                // Closing the form ends Application.Run, which lets the thread finish so Join
                // returns.
                Run(() => Form.Close());
                _thread.Join();
            }
        }

        static void Until(Func<bool> condition)
        {
            // Checks the condition about every 100 ms and fails once ClientFixture.Wait has
            // passed.
            var deadline = DateTime.UtcNow + ClientFixture.Wait;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void PresenterShowsSavesAndClearsLiveFrames()
        {
            using (var server = new StandInServer(System.Net.IPAddress.Loopback, 0, ClientFixture.Password))
            using (var window = new Window())
            {
                var channels = new BlockingCollection<int>();
                var client = window.Run(() =>
                {
                    // The client is created on the form thread with that thread's
                    // SynchronizationContext, so the client and the presenter share one thread.
                    var c = VmsClientFactory.Create(SynchronizationContext.Current);
                    c.ChannelsUpdated += (s, e) => channels.Add(e.Values.Count);
                    c.Host = "127.0.0.1";
                    c.Port = server.Port;
                    c.User = StandInServer.AdminUser;
                    c.Password = ClientFixture.Password;
                    c.BeginConnect();
                    return c;
                });
                // Takes channel updates until one lists at least two channels.
                while (ClientFixture.Next(channels) < 2) { }
                var source = window.Run(() =>
                {
                    var s = client.Channels[1].CreateVideoSource();
                    window.Presenter.VideoSource = s;
                    s.StartLive();
                    return s;
                });

                byte[] png = null;
                // An empty result means no frame yet, so saving is retried until it returns bytes.
                Until(() => (png = Save(window.Presenter)).Length > 0);
                using (var frame = new Bitmap(new MemoryStream(png)))
                {
                    // The saved image has the frame's own size, not the 400 by 300 of the control.
                    Assert.Equal(StandInServer.MainSize, frame.Size);
                    Frame.AssertNear(StandInServer.ChannelColor(1), frame.GetPixel(10, 10));
                    Frame.AssertNear(Color.FromArgb(40, 40, 40), frame.GetPixel(frame.Width - 10, frame.Height / 2 + 10));
                }
                // The screen is checked separately, because a saved frame doesn't prove anything
                // was painted.
                Until(() => Near(StandInServer.ChannelColor(1), window.Screen(20, 20)));

                window.Run(() => source.Stop());
                // Gives frames already on their way time to arrive before Clear.
                Thread.Sleep(300);
                window.Run(() => window.Presenter.Clear());
                Until(() => Near(Color.Black, window.Screen(20, 20)));
                window.Run(() => client.Terminate());
            }
        }

        static byte[] Save(VideoPresenter presenter)
        {
            var stream = new MemoryStream();
            presenter.SaveFrame(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Unlike Frame.AssertNear, this check ignores alpha, since screen pixels are compared.
        /// </summary>
        static bool Near(Color a, Color b) => Math.Abs(a.R - b.R) < 40 && Math.Abs(a.G - b.G) < 40 && Math.Abs(a.B - b.B) < 40;

        [Fact]
        public void DragWithPanTiltEnabledGivesPanAndTilt()
        {
            using (var window = new Window())
            {
                // Only the signs of pan and tilt are recorded, so the test doesn't depend on their
                // size.
                var changes = new List<(int pan, int tilt)>();
                var p = window.Presenter;
                window.Run(() => p.PanTiltChanged += (s, e) => changes.Add((Math.Sign(e.Pan), Math.Sign(e.Tilt))));
                Action drag = () =>
                {
                    window.Run(() =>
                    {
                        // The press is at the centre of the 400 by 300 presenter, which fills the
                        // client area.
                        p.Down(200, 150);
                        p.Move(360, 150);
                    });
                    Thread.Sleep(250);
                    window.Run(() => p.Move(200, 20));
                    Thread.Sleep(250);
                    window.Run(() => p.Move(40, 280));
                    window.Run(() => p.Move(360, 150));
                    window.Run(() => p.Up(40, 280));
                };
                drag();
                // With pan-tilt not enabled, the same drag raises no event.
                Assert.Empty(changes);

                window.Run(() => p.PanTiltEnabled = true);
                drag();
                // The centre press gives (0, 0). Right of centre gives positive pan, above it
                // positive tilt, and lower left negative both. Release gives (0, 0). The quick
                // move back to (360, 150) just before release adds no entry.
                Assert.Equal(new[] { (0, 0), (1, 0), (0, 1), (-1, -1), (0, 0) }, changes);

                changes.Clear();
                Thread.Sleep(250);
                window.Run(() =>
                {
                    p.Down(360, 150);
                    p.PanTiltEnabled = false;
                    p.Move(40, 280);
                });
                // A press right of centre is reported at once. Turning pan-tilt off while pressed
                // reports (0, 0), and the move after that adds nothing.
                Assert.Equal(new[] { (1, 0), (0, 0) }, changes);
            }
        }
    }
}
