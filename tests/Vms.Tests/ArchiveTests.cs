using System;
using System.Collections.Concurrent;
using System.Linq;
using Vms.Client;
using Vms.Common;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    public class ArchiveTests
    {
        /// <summary>
        /// Turns the server's Unix-millisecond archive times into UTC DateTimes, so they can be
        /// compared with the times the client reports.
        /// </summary>
        static DateTime Utc(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

        /// <summary>
        /// Takes count frames in arrival order, waiting for each through ClientFixture.Next.
        /// </summary>
        static Frame[] Take(BlockingCollection<Frame> frames, int count)
            => Enumerable.Range(0, count).Select(_ => ClientFixture.Next(frames)).ToArray();

        /// <summary>
        /// Discards frames up to and including the first one that matches, so the next Take starts
        /// after it.
        /// </summary>
        static void SkipUntil(BlockingCollection<Frame> frames, Func<Frame, bool> match)
        {
            while (!match(ClientFixture.Next(frames))) { }
        }

        [Fact]
        public void BoundariesAreTheRecordedSpan()
        {
            using (var f = new VideoFixture())
            {
                var ranges = f.Ui.RunAsync(() => f.Client.Channels[1].GetArchiveBoundariesAsync(ArchiveStreamType.Main));
                var range = Assert.Single(ranges);
                Assert.Equal(Utc(f.Server.ArchiveFrom), range.From);
                Assert.Equal(Utc(f.Server.ArchiveTo), range.To);
            }
        }

        [Fact]
        public void BoundariesOfAChannelTheServerNoLongerHasAreNone()
        {
            // Uses a server and a monitor directly. Port 0 lets the listener pick a free port,
            // which is then read back from server.Port.
            using (var server = new StandInServer(System.Net.IPAddress.Loopback, 0, ClientFixture.Password))
            using (var factory = new HttpApiNetWrapper.Factory())
            {
                var updated = new BlockingCollection<int>();
                var monitor = ClientFixture.StartMonitor(factory, server.Port, updated, new BlockingCollection<HttpApiNetWrapper.ServerMonitor.DisconnectedEventArgs>());
                // Waits for the first update before listing channels; main server 101 serves
                // channels 1 and 2.
                ClientFixture.Next(updated);
                var archive = monitor.FindChannelByDescriptor(monitor.GetChannels()[2]).Archives[HttpApiNetWrapper.HttpApiObjects.Streams.Primary].Single();
                Assert.Equal(server.ArchiveTo, archive.GetBoundariesAsync().Result.To);
                // The archive object was obtained before the removal; after it, the same object's
                // boundary query gives null instead of the old range.
                server.RemoveChannel(2);
                Assert.Null(archive.GetBoundariesAsync().Result);
                monitor.Disconnect();
            }
        }

        [Fact]
        public void ReadingARequestThatGotNoResponseFails()
        {
            // The request is built over a fresh HttpClient and was never sent. Reading it must
            // fail within 5 seconds with an InvalidOperationException, which is the inner
            // exception of the task's AggregateException.
            var request = new HttpApiNetWrapper.Functional.MultipartRequest2(new System.Net.Http.HttpClient());
            var read = System.Threading.Tasks.Task.Run(() => request.GetAtLeastOneMessageAsync(System.Threading.CancellationToken.None));
            Assert.True(((IAsyncResult)read).AsyncWaitHandle.WaitOne(5000), "the read goes on");
            Assert.IsType<InvalidOperationException>(read.Exception.InnerException);
        }

        [Fact]
        public void ArchivePlaysForwardFasterAndBackward()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var states = new BlockingCollection<VideoSourceStateUpdatedEventArgs>();
                var source = f.Source(1, frames, states);
                var start = Utc(f.Server.ArchiveFrom + 60000);

                f.Ui.Run(() => source.StartArchive(start));
                var forward = Take(frames, 1);
                // The clock starts after the first frame, so startup delay is not counted.
                var shown = DateTime.UtcNow;
                forward = forward.Concat(Take(frames, 25)).ToArray();
                // Archive time covered divided by real time; for example, 25 frame gaps covering
                // 1000 archive ms shown over 950 real ms give about 1.05. It must stay under 1.12.
                var pace = (forward.Last().Time - forward[0].Time).TotalMilliseconds / (DateTime.UtcNow - shown).TotalMilliseconds;
                Assert.True(pace < 1.12, $"archive ms per real ms at speed 1: {pace}");
                Assert.True(forward[0].Time > start && forward[0].Time < start.AddSeconds(1));
                Assert.True(forward.Zip(forward.Skip(1), (a, b) => b.Time > a.Time).All(x => x));
                Frame.AssertNear(StandInServer.ChannelColor(1), forward[0].At(5, 5));
                // Waits for a Record state update that carries boundaries; its end must be
                // ArchiveTo.
                var state = f.NextWhere(states, e => e.Type == SourceType.Record && e.Boundaries.Any());
                Assert.Equal(Utc(f.Server.ArchiveTo), state.Boundaries.Single().To);

                f.Ui.Run(() => source.StartArchive(start, 4));
                // Frames from the speed-1 play may still arrive after the switch. The first frame
                // at or before start plus one frame interval marks the new play.
                SkipUntil(frames, x => x.Time <= start.AddMilliseconds(StandInServer.ArchiveFrameMs));
                var began = DateTime.UtcNow;
                var fast = Take(frames, 40);
                var rate = (fast.Last().Time - fast.First().Time).TotalMilliseconds / (DateTime.UtcNow - began).TotalMilliseconds;
                // At speed 4 only more than twice real time is required, which leaves room for
                // delivery delay.
                Assert.True(rate > 2, $"archive ms per real ms: {rate}");

                f.Ui.Run(() => source.StartArchive(start, -1));
                // The first frame earlier than start shows that backward play has begun; the next
                // 12 must have strictly falling times.
                SkipUntil(frames, x => x.Time < start);
                var backward = Take(frames, 12);
                Assert.True(backward.Zip(backward.Skip(1), (a, b) => b.Time < a.Time).All(x => x));
            }
        }

        [Fact]
        public void PauseStepsAndResume()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var source = f.Source(1, frames);
                f.Ui.Run(() => source.StartArchive(Utc(f.Server.ArchiveFrom + 60000)));
                Take(frames, 3);

                f.Ui.Run(() => source.Pause());
                // Frames already buffered are drained; after that, nothing may arrive for 500 ms.
                VideoFixture.Drain(frames);
                Assert.False(frames.TryTake(out _, 500));

                // Each NextFrame yields exactly one frame, and two steps are ArchiveFrameMs apart.
                f.Ui.Run(() => source.NextFrame());
                var next = ClientFixture.Next(frames);
                Assert.False(frames.TryTake(out _, 500));
                f.Ui.Run(() => source.NextFrame());
                var after = ClientFixture.Next(frames);
                Assert.Equal(StandInServer.ArchiveFrameMs, (after.Time - next.Time).TotalMilliseconds);

                // After two forward steps, PreviousFrame goes back one frame, to the time of next.
                f.Ui.Run(() => source.PreviousFrame());
                var previous = ClientFixture.Next(frames);
                Assert.Equal(next.Time, previous.Time);

                f.Ui.Run(() => source.Resume());
                Take(frames, 5);
                VideoFixture.AssertStops(f, source, frames);
            }
        }

        [Fact]
        public void PlayingIntoTheEndOfTheRecordingStopsAsking()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var source = f.Source(2, frames);
                f.Ui.Run(() => source.StartArchive(Utc(f.Server.ArchiveTo - 1000)));
                // Channel 2 starts one second before the end and plays until the frame exactly at
                // ArchiveTo. Over the following 2 seconds, at most 2 more archive requests are
                // allowed.
                SkipUntil(frames, x => x.Time == Utc(f.Server.ArchiveTo));
                var asked = f.Server.ArchiveRequests;
                System.Threading.Thread.Sleep(2000);
                Assert.InRange(f.Server.ArchiveRequests - asked, 0, 2);

                // A session the server forgot is answered with an error status and no error code.
                f.Ui.Run(() => source.StartArchive(Utc(f.Server.ArchiveFrom)));
                ClientFixture.Next(frames);
                // The first 2-second sleep lets the client notice the lost session. The second
                // window counts requests, which must stay at 0 to 2.
                f.Server.DropSessions();
                System.Threading.Thread.Sleep(2000);
                asked = f.Server.ArchiveRequests;
                System.Threading.Thread.Sleep(2000);
                Assert.InRange(f.Server.ArchiveRequests - asked, 0, 2);
            }
        }

        [Fact]
        public void AFrameThatDoesNotDecodeIsNotShown()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var source = f.Source(2, frames);
                var start = f.Server.ArchiveFrom + 60000;
                // Marks the third frame from start, start plus two frame intervals, as
                // undecodable.
                f.Server.UndecodableFrameTime = start + 2 * StandInServer.ArchiveFrameMs;
                f.Ui.Run(() => source.StartArchive(Utc(start)));
                // None of the six frames shown has that time, and playback carries on past it.
                var shown = Take(frames, 6);
                Assert.DoesNotContain(Utc(f.Server.UndecodableFrameTime), shown.Select(x => x.Time));
                Assert.True(shown.Last().Time > Utc(f.Server.UndecodableFrameTime));
            }
        }

        [Fact]
        public void StartTimesOutsideTheSpan()
        {
            using (var f = new VideoFixture())
            {
                var frames = new BlockingCollection<Frame>();
                var source = f.Source(2, frames);
                // A start 60 seconds after the end gives no frame within a second and exactly one
                // archive request.
                f.Ui.Run(() => source.StartArchive(Utc(f.Server.ArchiveTo + 60000)));
                Assert.False(frames.TryTake(out _, 1000));
                Assert.Equal(1, f.Server.ArchiveRequests);
                // A start one hour before the recording begins gives its first frame at
                // ArchiveFrom.
                f.Ui.Run(() => source.StartArchive(Utc(f.Server.ArchiveFrom - 3600000)));
                Assert.Equal(Utc(f.Server.ArchiveFrom), ClientFixture.Next(frames).Time);
            }
        }
    }
}
