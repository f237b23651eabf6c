/*
 * Tests that live video from the StandInServer reaches the client as decoded BGRA frames of the
 * expected size and colours, and that the video stops on request. VideoFixture connects a client
 * and waits for the channel list. It then hands out video sources whose MediaDataReceived handler
 * copies each frame into a BlockingCollection, which the test thread reads. Sources are made and
 * started through Ui.Run, while the test thread only takes items from the collections. The last
 * test drives HttpApiNetMedia.LiveStream directly, without the client.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using Vms.Client;
using Vms.Common;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    /// <summary>
    /// A decoded frame copied out of its event, with the BGRA pixel at a point.
    /// </summary>
    public class Frame
    {
        /// <summary>
        /// Filled from the event arguments in VideoFixture.Source. For the Bgra format, Data holds
        /// Width * Height * 4 bytes, as the first test asserts.
        /// </summary>
        public int Width, Height;
        public DateTime Time;
        public Format Format;
        public byte[] Data;

        public Color At(int x, int y)
        {
            // Pixels are four bytes each, row after row with no padding. For a width of 100, pixel
            // (10, 10) starts at byte (10 * 100 + 10) * 4 = 4040.
            var i = (y * Width + x) * 4;
            // Bytes are stored blue, green, red, alpha, so they are handed to FromArgb in reverse
            // order.
            return Color.FromArgb(Data[i + 3], Data[i + 2], Data[i + 1], Data[i]);
        }

        public static void AssertNear(Color expected, Color actual)
        {
            // Each colour channel must differ by less than 40, and the pixel must be fully opaque.
            Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40 && actual.A == 255,
                $"expected about {expected}, got {actual}");
        }
    }

    public class VideoFixture : ClientFixture
    {
        public VideoFixture(bool secondServer = false) : base(secondServer)
        {
            // Subscribing before Connect means the first channel update can't be missed.
            var channels = Collect<ChannelsUpdatedEventArgs>((c, h) => c.ChannelsUpdated += h);
            Connect();
            // The StandInServer gives two channels and the second server adds a third, so reaching
            // that count means every server has reported.
            NextWhere(channels, e => e.Values.Count == (secondServer ? 3 : 2));
        }

        /// <summary>
        /// Takes frames until none comes for a while.
        /// </summary>
        public static void Drain(BlockingCollection<Frame> frames)
        {
            // Returns only after 300 ms pass with no frame, so every frame still on its way is
            // taken.
            while (frames.TryTake(out _, 300)) { }
        }

        /// <summary>
        /// Stop ends the frames: after those on their way, none comes.
        /// </summary>
        public static void AssertStops(ClientFixture f, IVideoSource source, BlockingCollection<Frame> frames)
        {
            f.Ui.Run(() => source.Stop());
            Drain(frames);
            // After draining, a further 500 ms with no frame shows that Stop ended the stream.
            Assert.False(frames.TryTake(out _, 500));
        }

        /// <summary>
        /// A video source of the channel whose frames are copied into the returned collection.
        /// </summary>
        public IVideoSourceWithEvents Source(int channelId, BlockingCollection<Frame> frames, BlockingCollection<VideoSourceStateUpdatedEventArgs> states = null)
        {
            return Ui.Run(() =>
            {
                var source = (IVideoSourceWithEvents)Client.Channels[channelId].CreateVideoSource();
                source.MediaDataReceived += (s, e) =>
                {
                    // The pixels are copied into an array the Frame owns, so the test can read
                    // them after the handler returns.
                    var data = new byte[e.DataSize];
                    e.CopyTo(data);
                    frames.Add(new Frame { Width = e.Width, Height = e.Height, Time = e.Time, Format = e.Format, Data = data });
                };
                if (states != null)
                    source.VideoSourceStateUpdated += (s, e) => states.Add(e);
                return source;
            });
        }
    }

    public class LiveVideoTests
    {
        [Fact]
        public void LiveFramesAreDecodedUntilStop()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var states = new BlockingCollection<VideoSourceStateUpdatedEventArgs>();
                var source = f.Source(1, frames, states);
                f.Ui.Run(() => source.StartLive());

                var first = ClientFixture.Next(frames);
                var second = ClientFixture.Next(frames);
                // StartLive with no argument gives the main stream, at MainSize.
                Assert.Equal(StandInServer.MainSize, new Size(first.Width, first.Height));
                Assert.Equal(Format.Bgra, first.Format);
                Assert.Equal(first.Width * first.Height * 4, first.Data.Length);
                Frame.AssertNear(StandInServer.ChannelColor(1), first.At(10, 10));
                // A pixel in the right half, just below the middle, is expected to be dark grey,
                // unlike the channel colour at the top left.
                Frame.AssertNear(Color.FromArgb(40, 40, 40), first.At(first.Width - 10, first.Height / 2 + 10));
                Assert.True(second.Time > first.Time);
                // Frame times are compared with UtcNow, so they must be UTC times close to now.
                Assert.True(Math.Abs((DateTime.UtcNow - first.Time).TotalSeconds) < 30);
                Assert.Equal(SourceType.Live, f.NextWhere(states, e => e.Type == SourceType.Live).Type);

                VideoFixture.AssertStops(f, source, frames);
            }
        }

        [Fact]
        public void SubStreamHasTheSubSize()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var source = f.Source(2, frames);
                // Passing false asks for the sub stream, which shows as frames of SubSize.
                f.Ui.Run(() => source.StartLive(false));
                var frame = ClientFixture.Next(frames);
                Assert.Equal(StandInServer.SubSize, new Size(frame.Width, frame.Height));
                Frame.AssertNear(StandInServer.ChannelColor(2), frame.At(5, 5));
            }
        }

        [Fact]
        public void ChannelOfTheSecondServerGetsItsOwnFrames()
        {
            using (var f = new VideoFixture(secondServer: true))
            {
                var frames = new BlockingCollection<Frame>();
                var source = f.Source(3, frames);
                f.Ui.Run(() => source.StartLive());
                // Channel 3 belongs to the second server, so its colour shows the frames come from
                // that server.
                Frame.AssertNear(StandInServer.ChannelColor(3), ClientFixture.Next(frames).At(10, 10));
            }
        }

        [Fact]
        public void ALiveStreamStartsAgainAfterStop()
        {
            // Port 0 lets the system pick a free port, which is read back from server.Port.
            using (var server = new StandInServer(System.Net.IPAddress.Loopback, 0, ClientFixture.Password))
            {
                var location = new HttpApiNetWrapper.HttpApiLocation { Host = "127.0.0.1", Port = (ushort)server.Port, User = StandInServer.AdminUser, Password = ClientFixture.Password };
                var stream = new HttpApiNetMedia.LiveStream(location, 1, false);
                var widths = new BlockingCollection<int>();
                stream.VideoSampleConverted += (s, e) => { widths.Add(e.Width); return System.Threading.Tasks.Task.FromResult(0); };
                for (var i = 0; i < 2; i++)
                {
                    stream.Start(HttpApiNetMedia.DecodeOptions.Default);
                    // The false given to LiveStream selects the sub stream, so each start must
                    // give frames of SubSize width.
                    Assert.Equal(StandInServer.SubSize.Width, ClientFixture.Next(widths));
                    stream.Stop();
                    // Leftover widths are removed without waiting, so the second pass needs a
                    // fresh frame after the restart.
                    while (widths.TryTake(out _)) { }
                }
            }
        }
    }
}
