/*
 * Frame-rate counter that keeps several sliding windows at once. Each Update after the first
 * measures the whole milliseconds since the previous call and pushes that interval into every
 * window, trimming each window to its own size first. GetFPS and ToString read per-window
 * averages, so a short window and a long window can be compared over the same calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace HttpApiNetMedia {
internal class FpsCounterEx {
    private long _lastTicks;

    private readonly uint[] _window_sizes;
    private readonly Queue<long>[] _frame_times;
    private readonly float[] _frame_times_sum;
    private readonly uint _itemCount;

    private static long GetTicks() {
        return Stopwatch.GetTimestamp();
    }

    public Action Update { get; private set; }

    /// <summary>
    /// Called with no arguments, params gives an empty array rather than null, so the single
    /// 250-entry default applies only when null is passed explicitly.
    /// </summary>
    public FpsCounterEx(params int[] window) {
        Update = RecordStart;
        if (window == null) {
            _itemCount = 1;
            _window_sizes = new uint[1];
            _window_sizes[0] = 250;
        }
        else {
            _itemCount = (uint)window.Length;
            _window_sizes = new uint[_itemCount];
            for(int i = 0; i < _itemCount; i++) 
                _window_sizes[i] = (uint)window[i];
        }

        _frame_times = new Queue<long>[_itemCount];
        for(var i = 0; i < _itemCount; i++)
            _frame_times[i] = new Queue<long>();
        _frame_times_sum = new float[_itemCount];
    }

    /// <summary>
    /// A null index reads window 0.
    /// </summary>
    public float GetFPS(int? i = null) {
        if(i != null)
            return 1000f / (_frame_times_sum[i.Value] / _frame_times[i.Value].Count);
        return 1000f / (_frame_times_sum[0] / _frame_times[0].Count);
    }

    public uint GetWindowSize(int? i = null) {
        if(i != null)
            return _window_sizes[i.Value];
        return _window_sizes[0];
    }

    public override string ToString() {
        var list = new List<string>();
        for(int i = 0; i < _itemCount; i++) 
            list.Add($"{GetFPS(i):0.00}fps~{_window_sizes[i]}");
        return string.Join(", ", list);
    }

    private void RecordStart() {
        _lastTicks = GetTicks();
        Update = RecordInterval;
    }

    private void RecordInterval() {
        var tNow = GetTicks();
        // Multiplying before dividing by Stopwatch.Frequency keeps whole milliseconds; at
        // 10,000,000 ticks per second, 333,333 ticks give 33.
        var wt = (tNow - _lastTicks) * 1000 / Stopwatch.Frequency;
        _lastTicks = tNow;
        for(int i = 0; i < _itemCount; i++) {
            while (_frame_times[i].Count >= _window_sizes[i])
                _frame_times_sum[i] -= _frame_times[i].Dequeue();
            _frame_times_sum[i] += wt;
            _frame_times[i].Enqueue(wt);
        }
    }
}
}
