/*
 * Measures frame rate over a sliding window. Each Update after the first records the scaled tick
 * interval since the previous call, and GetFPS divides 1000 by the average of the stored
 * intervals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace HttpApiNetMedia {
internal class FpsCounter {
    private readonly Queue<long> _frame_times = new Queue<long>();
    private long _lastTicks;
    private readonly uint _window_size;
    private float _frame_times_sum;

    /// <summary>
    /// Update starts as RecordStart, which only records a baseline, so the first call adds no interval.
    /// </summary>
    public FpsCounter(uint window_size = 100) {
        Update = RecordStart;
        this._window_size = window_size;
    }

    public float GetFPS() {
        // For example, intervals summing to 3300 over 100 entries average 33, giving about 30.3;
        // with no interval yet this is 0/0 and returns NaN.
        return 1000f / (_frame_times_sum / _frame_times.Count);
    }

    public uint GetWindowSize() {
        return _window_size;
    }

    private static long GetTicks() {
        return Stopwatch.GetTimestamp();
    }

    public Action Update { get; private set; }

    private void RecordStart() {
        _lastTicks = GetTicks();
        Update = RecordInterval;
    }

    private void RecordInterval() {
        var tNow = GetTicks();
        // The tick difference is divided by 10000 and truncated, so 330000 ticks become 33.
        var wt = (tNow - _lastTicks) / 10000;
        _lastTicks = tNow;
        // Drops the oldest intervals so at most window_size remain after the enqueue, keeping the
        // sum equal to the queue total.
        while (_frame_times.Count >= _window_size)
            _frame_times_sum -= _frame_times.Dequeue();
        _frame_times_sum += wt;
        _frame_times.Enqueue(wt);
    }
}
}
