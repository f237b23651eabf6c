using System.Threading;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// Holds the cancellation source of the running work; swapping in the next one cancels it.
    /// </summary>
    public class CancellationSwap
    {
        private CancellationTokenSource _current;

        public CancellationTokenSource SwapCancel(CancellationTokenSource next)
        {
            Interlocked.Exchange(ref _current, next)?.Cancel();
            return next;
        }
    }
}
