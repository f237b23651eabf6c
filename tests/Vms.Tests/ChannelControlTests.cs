/*
 * Checks the client's channel controls against the state the StandInServer records: PTZ capability
 * flags, PTZ moves, presets and tours, bookmarks, and exports. Each test opens a VideoFixture and
 * touches channels only inside f.Ui.Run or RunAsync, so the client is always used on its UI
 * thread. The test then compares what the client returned, or what f.Server saw, with the expected
 * values. Channel 1 is expected to have every PTZ capability and channel 2 none, and the PTZ test
 * relies on that for its failing zoom.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vms.Client;
using Vms.Common;
using VmsServer;
using Xunit;

namespace Vms.Tests
{
    public class ChannelControlTests
    {
        /// <summary>
        /// Keeps every reported progress value in order. Report can be called off the test thread,
        /// so additions are serialized by locking the list.
        /// </summary>
        class Recorder : IProgress<float>
        {
            public readonly List<float> Values = new List<float>();
            public void Report(float value) { lock (Values) Values.Add(value); }
        }

        [Fact]
        public void PtzFlagsAreTheChannelsCapabilities()
        {
            using (var f = new VideoFixture())
            {
                // Puts all twelve capability flags into one array, so both channels are checked
                // against the same list. A capability left out here is not covered.
                Func<IChannel, bool[]> flags = c => new[] { c.CanPanTilt, c.CanZoom, c.CanFocus, c.CanAutoFocus, c.CanIris, c.CanAutoIris, c.CanOverwritePreset,
                    c.CanAddPreset, c.CanRemovePreset, c.CanActivatePreset, c.CanManagePTZTours, c.CanControlPTZTours };
                // Assert.All with Assert.True requires every flag of channel 1 to be set. The next
                // line requires every flag of channel 2 to be clear.
                Assert.All(f.Ui.Run(() => flags(f.Client.Channels[1])), Assert.True);
                Assert.All(f.Ui.Run(() => flags(f.Client.Channels[2])), Assert.False);
            }
        }

        [Fact]
        public void PtzMovesPresetsAndToursReachTheServer()
        {
            using (var f = new VideoFixture())
            {
                var ptz = f.Server.Ptz(1);
                // Runs one channel method on the UI thread and blocks until its task ends.
                // RunAsync rethrows a failure, so the server state read after each call reflects a
                // completed request.
                Action<Func<IChannel, System.Threading.Tasks.Task>> call = a => f.Ui.RunAsync(async () => { await a(f.Client.Channels[1]); return 0; });

                // RotateAsync sets pan and tilt together. Each single-axis call after it is
                // expected to zero the other axis, so (0.5, -0.25) becomes (-1, 0) and then (0,
                // 0.75).
                call(c => c.RotateAsync(0.5f, -0.25f));
                Assert.Equal((0.5f, -0.25f), (ptz.Pan, ptz.Tilt));
                call(c => c.PanAsync(-1));
                Assert.Equal((-1f, 0f), (ptz.Pan, ptz.Tilt));
                call(c => c.TiltAsync(0.75f));
                Assert.Equal((0f, 0.75f), (ptz.Pan, ptz.Tilt));
                // Zoom, focus and iris are held separately by the server, so all three are checked
                // together after the three calls.
                call(c => c.ZoomAsync(0.3f));
                call(c => c.FocusAsync(-0.6f));
                call(c => c.IrisAsync(0.9f));
                Assert.Equal((0.3f, -0.6f, 0.9f), (ptz.Zoom, ptz.Focus, ptz.Iris));
                call(c => c.AutoFocusAsync());
                call(c => c.AutoIrisAsync());
                Assert.True(ptz.AutoFocus && ptz.AutoIris);

                // Presets are listed in server order. PtzPresets[1] is therefore "Yard", and
                // activating it is expected to record preset 2 on the server.
                Assert.Equal(new[] { "Gate", "Yard" }, f.Ui.Run(() => f.Client.Channels[1].PtzPresets.Select(p => p.Title).ToArray()));
                call(c => c.PtzPresets[1].ActivateAsync());
                Assert.Equal(2, ptz.Preset);
                call(c => c.PtzTours[0].ActivateAsync());
                Assert.Equal(1, ptz.Tour);
                // Deactivating clears the server's tour back to null after tour index 0 had set it
                // to 1.
                call(c => c.DeactivatePTZTourAsync());
                Assert.Null(ptz.Tour);

                // Channel 2 has no PTZ capability, so zooming it must fail. RunAsync rethrows that
                // failure on the test thread.
                Assert.ThrowsAny<Exception>(() => f.Ui.RunAsync(async () => { await f.Client.Channels[2].ZoomAsync(1); return 0; }));
            }
        }

        [Fact]
        public void BookmarksAreListedByOrderLimitAndRange()
        {
            using (var f = new VideoFixture())
            {
                var t = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
                // Three bookmarks one minute apart, each with its own severity, so both order and
                // field mapping can be checked.
                var made = new[] { ("old", BookmarkSeverity.Low, t), ("mid", BookmarkSeverity.High, t.AddMinutes(1)), ("new", BookmarkSeverity.Critical, t.AddMinutes(2)) };
                foreach (var (title, severity, time) in made)
                    f.Ui.RunAsync(async () => { await f.Client.Channels[1].CreateBookmarkAsync(title, severity, time); return 0; });
                // A bookmark on channel 2 at the same time shows that listing channel 1 filters by
                // channel.
                f.Ui.RunAsync(async () => { await f.Client.Channels[2].CreateBookmarkAsync("other", BookmarkSeverity.Info, t); return 0; });

                Func<DateTime, DateTime, BookmarkOrder, int, IBookmark[]> list = (from, to, order, limit) =>
                    f.Ui.RunAsync(async () => (await f.Client.Channels[1].GetBookmarksAsync(from, to, order, limit)).ToArray());
                // A limit of 0 returns all three bookmarks in the two-hour window.
                var older = list(t.AddHours(-1), t.AddHours(1), BookmarkOrder.OlderFirst, 0);
                Assert.Equal(new[] { "old", "mid", "new" }, older.Select(b => b.Title));
                Assert.Equal(new[] { BookmarkSeverity.Low, BookmarkSeverity.High, BookmarkSeverity.Critical }, older.Select(b => b.Severity).ToArray());
                Assert.Equal(t.AddMinutes(1), older[1].From);
                Assert.Equal(new[] { "new", "mid", "old" }, list(t.AddHours(-1), t.AddHours(1), BookmarkOrder.NewerFirst, 0).Select(b => b.Title));
                // NewerFirst with limit 2 keeps the two newest, "new" and "mid".
                Assert.Equal(new[] { "new", "mid" }, list(t.AddHours(-1), t.AddHours(1), BookmarkOrder.NewerFirst, 2).Select(b => b.Title));
                // A range starting at t + 30 s leaves out "old", which sits at t.
                Assert.Equal(new[] { "mid", "new" }, list(t.AddSeconds(30), t.AddHours(1), BookmarkOrder.OlderFirst, 0).Select(b => b.Title));
            }
        }

        [Fact]
        public void ExportIsGeneratedAndDownloaded()
        {
            using (var f = new VideoFixture())
            {
                var statuses = new BlockingCollection<ExportStatusObtainedEventArgs>();
                // The export starts one second (1000 ms) into the server's archive, converted from
                // Unix milliseconds to a UTC DateTime.
                var from = DateTimeOffset.FromUnixTimeMilliseconds(f.Server.ArchiveFrom + 1000).UtcDateTime;
                var export = f.Ui.Run(() => f.Client.Channels[1].CreateExport());
                // The handler runs on the UI thread and hands statuses to the test thread through
                // the blocking collection.
                f.Ui.Run(() => export.ExportStatusObtained += (s, e) => statuses.Add(e));
                var started = f.Ui.RunAsync(() => export.StartAsync(new ExportDescription { From = from, To = from.AddSeconds(2) }));
                Assert.True(started.IsSuccess);

                // The first status must report work started but not generated yet.
                var first = ClientFixture.Next(statuses);
                Assert.True(first.WorkStarted && !first.Generated);
                // Intermediate progress statuses are skipped until one reports Generated.
                var generated = f.NextWhere(statuses, e => e.Generated);
                Assert.Equal(100, generated.Progress);
                Assert.Equal(from, generated.RequestedStartTime);

                var file = Path.GetTempFileName();
                var progress = new Recorder();
                var result = f.Ui.RunAsync(() => export.DownloadAsync(file, progress));
                Assert.True(result.IsSuccess);
                // The file must equal the server's export bytes for ArchiveFrom + 1000 to
                // ArchiveFrom + 3000 ms, the same two seconds as From to To.
                Assert.Equal(f.Server.ExportFile(1, f.Server.ArchiveFrom + 1000, f.Server.ArchiveFrom + 3000), File.ReadAllBytes(file));
                Assert.Equal(100, progress.Values.Last());
                // Zip pairs each value with the next one, so this requires the reported progress
                // never to go down.
                Assert.True(progress.Values.Zip(progress.Values.Skip(1), (a, b) => b >= a).All(x => x));
                File.Delete(file);

                f.Ui.RunAsync(async () => { await export.StopAsync(); return 0; });
                // After StopAsync, downloading the same export is expected to fail.
                Assert.False(f.Ui.RunAsync(() => export.DownloadAsync(file, null)).IsSuccess);
            }
        }

        [Fact]
        public void StoppingAnExportNeverStartedDoesNoHarm()
        {
            using (var f = new VideoFixture())
            {
                var export = f.Ui.Run(() => f.Client.Channels[1].CreateExport());
                // Stopping an export that was never started must complete without throwing,
                // because RunAsync would rethrow any error.
                f.Ui.RunAsync(async () => { await export.StopAsync(); return 0; });
                // A fresh export for a range one to two days ahead of now is expected to be
                // refused.
                var refused = f.Ui.RunAsync(() => f.Client.Channels[1].CreateExport().StartAsync(new ExportDescription { From = DateTime.UtcNow.AddDays(1), To = DateTime.UtcNow.AddDays(2) }));
                Assert.False(refused.IsSuccess);
            }
        }
    }
}
