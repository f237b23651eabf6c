/*
 * Hands out queued messages one at a time. Items put in _multipartMessages under
 * _multipartMessageSync, with _multipartMessagesReceivedEvent set, are taken by
 * WaitMultipartMessage, which sleeps on that event or on _requestFinishedEvent while the queue is
 * empty. ClearMultipartMessages empties the queue and disposes every item.
 */
using System.Collections.Generic;
using System.Threading;

namespace HttpApiNetWrapper.Functional
{ 
internal abstract class ContinuousHttpRequest2WithMessageQ<TItem> : ContinuousHttpRequest
        where TItem: class, System.IDisposable
    {
        protected readonly object _multipartMessageSync = new object();

        protected Queue<TItem> _multipartMessages = new Queue<TItem>();
        protected readonly AutoResetEvent _multipartMessagesReceivedEvent = new AutoResetEvent(false);

        protected ContinuousHttpRequest2WithMessageQ(Config cf)
            : base(cf)
        {
        }

        public TItem WaitMultipartMessage(int timeoutMs = Timeout.Infinite)
        {
            for (;;) {
                lock (_multipartMessageSync) {
                    if (0 < _multipartMessages.Count) {
                        return _multipartMessages.Dequeue();
                    }
                }

                // Any result but 0 from EnsureWait ends the wait with null; 0 sends the loop back
                // to check the queue.
                var result = this.EnsureWait(timeoutMs, _multipartMessagesReceivedEvent, _requestFinishedEvent);  
                if (0 != result) {
                    return default(TItem);
                }
            }
        }

        protected override void ClearMultipartMessages()
        {
            // Items are moved out under the lock and disposed after it is released, so Dispose
            // never runs while _multipartMessageSync is held.
            var list = new List<TItem>();
            lock (_multipartMessageSync) {
                while (0 < _multipartMessages.Count) {
                    list.Add(_multipartMessages.Dequeue());
                }
            }

            foreach (var item in list) {
                item.Dispose();
            }
        }
    }
}
