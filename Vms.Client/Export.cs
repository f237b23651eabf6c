/*
 * Runs one export session on a channel and reports its progress. StartAsync refuses to start while
 * an export thread exists and asks the channel to create a session. Only when an id comes back
 * does it start a dedicated thread. That thread polls the session status about every 500 ms and
 * hands each result to the callback dispatcher, which raises ExportStatusObtained. StopAsync
 * cancels the shared token and takes and clears the thread and id under _sync. It then waits for
 * the polling thread off the caller's thread and destroys the session on the channel. _sync guards
 * _exportThread and _id, which both the caller and the polling thread read.
 */
using HttpApiNetWrapper.EmbeddedHelpers;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using HttpApiNetWrapper;
using HttpApiNetWrapper.HttpApiObjects;

namespace Vms.Client
{
    public class Export: IExport
    {
        /// <summary>
        /// Null until the channel returns a session id, and null again after StopAsync; the polling
        /// thread reads it only under _sync.
        /// </summary>
        string _id;
        ExportDescription _exportDescription;
        /// <summary>
        /// Non-null from StartAsync until StopAsync clears it, which is what the already-running
        /// check tests.
        /// </summary>
        Thread _exportThread;
        /// <summary>
        /// Cancelling it ends the polling loop, and its WaitHandle also wakes the thread early from
        /// the pause between polls.
        /// </summary>
        readonly CancellationTokenSource _permanentCancel = new CancellationTokenSource();
        readonly Channel _channel;
        readonly CallbackDispatcher _dispatcher;
        private readonly object _sync = new object();
        private const int DelayMs = 500;
        private readonly ILog DefaultLog = new NullLog();

        internal Export(Channel channel, CallbackDispatcher disp)
        {
            _channel = channel;
            _dispatcher = disp;
        }

        public async Task<StartExportingResult> StartAsync(ExportDescription exportDescription)
        {
            _channel.ThreadCheck();

            string id;

            lock (_sync)
            {
                if (_exportThread != null)
                {
                    throw new InvalidOperationException("Export is already running");
                }

                // The thread is created here but started only after the server has returned a
                // session id.
                _exportThread = new Thread(ExportThreadProc) {Name = $"{this} - export thread"};
                _exportDescription = new ExportDescription(exportDescription);
            }

            // Awaited outside the lock because C# does not allow await inside a lock block.
            id = await _channel.CreateExportSessionAsync(_exportDescription);

            if (id != null)
            {
                lock (_sync)
                {
                    _id = id;
                }
                _exportThread.Start();
            }

            // Success means only that a session id came back.
            return new StartExportingResult {IsSuccess = id != null};
        }

        public async Task StopAsync()
        {
            Thread exportThread;

            _channel.ThreadCheck();

            // Cancelled before the thread is taken, so the loop sees the request and its WaitAny
            // returns at once.
            _permanentCancel.Cancel();

            string id;
            lock (_sync)
            {
                exportThread = _exportThread;
                _exportThread = null;
                id = _id;
                _id = null;
            }

            // An unstarted thread reports IsAlive as false, so Join is skipped when session
            // creation failed and the thread was never started.
            if (exportThread != null && exportThread.IsAlive)
            {
                // Join blocks, so it runs on a pool thread and the caller's thread stays free
                // while the loop finishes its current poll.
                await Task.Run(
                    () =>
                    {
                        exportThread.Join();
                    });
            }

            if (_channel != null)
            {
                // The id taken under the lock is passed as is, and may be null.
                await _channel.DestroyExportSessionAsync(id);
            }
        }

        public async Task<DownloadExportResult> DownloadAsync(string fileName, IProgress<float> progress)
        {
            return await _channel.DownloadExportAsync(_id, fileName, progress);
        }

        void ExportThreadProc(object o)
        {
            WaitHandle[] waitHandles = { _permanentCancel.Token.WaitHandle };

            while (!_permanentCancel.IsCancellationRequested)
            {
                try
                {
                    string id = null;

                    // The id is copied under the lock and then used outside it.
                    lock (_sync)
                    {
                        id = _id;
                    }

                    if (id != null)
                    {
                        var channel = _channel;
                        // Result blocks this thread until the status arrives and wraps failures in
                        // an AggregateException. The dispatcher passes the status to the lambda,
                        // which raises the event only when it is an ExportStatus.
                        _dispatcher.Dispatch(obj =>
                        {
                            var exportStatus = obj as ExportStatus;
                            if (exportStatus != null)
                            {
                                // Server times are millisecond offsets added to UnixTime.Epoch, so
                                // a StartTime of 1500 becomes Epoch plus 1.5 seconds.
                                _exportStatusObtained?.Invoke(
                                    this,
                                    new ExportStatusObtainedEventArgs
                                    {
                                        SessionId = exportStatus.SessionId,
                                        Progress = exportStatus.Progress,
                                        WorkStarted = exportStatus.WorkStarted,
                                        Generated = exportStatus.Generated,
                                        Expired = exportStatus.Expired,
                                        Downloading = exportStatus.Downloading,
                                        StartTime = UnixTime.Epoch.AddMilliseconds(exportStatus.StartTime),
                                        EndTime = UnixTime.Epoch.AddMilliseconds(exportStatus.EndTime),
                                        NextTime = UnixTime.Epoch.AddMilliseconds(exportStatus.NextTime),
                                        RequestedStartTime = UnixTime.Epoch.AddMilliseconds(exportStatus.RequestedStartTime),
                                        RequestedEndTime = UnixTime.Epoch.AddMilliseconds(exportStatus.RequestedEndTime),
                                        FileExtension = exportStatus.FileExtension,
                                        Title = exportStatus.Title
                                    });
                            }
                        }, channel.GetExportStatusAsync(id).Result);

                        // Returns after DelayMs or as soon as the token is cancelled.
                        WaitHandle.WaitAny(waitHandles, DelayMs);
                    }
                }
                catch (Exception exc)
                {
                    if (!(exc is OperationCanceledException))
                    {
                        // Unwraps up to two levels. An AggregateException holding X, which holds
                        // Y, logs Y; with one level it logs X. DefaultLog is a NullLog, so nothing
                        // is written.
                        var e = exc.InnerException?.InnerException ?? exc.InnerException ?? exc;
                        DefaultLog.Debug(e);
                    }
                }
            }
        }

        /// <summary>
        /// Private backing event, so the public add and remove accessors can run ThreadCheck before
        /// changing subscribers.
        /// </summary>
        private event EventHandler<ExportStatusObtainedEventArgs> _exportStatusObtained;
        public event EventHandler<ExportStatusObtainedEventArgs> ExportStatusObtained
        {
            add
            {
                _channel.ThreadCheck();
                _exportStatusObtained += value;
            }
            remove
            {
                _channel.ThreadCheck();
                _exportStatusObtained -= value;
            }
        }
    }
}
