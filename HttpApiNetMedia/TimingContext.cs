/*
 * Tracks remote and local times relative to start points, which are taken from the incoming values
 * while unset (zero or less). The start points reset when remote time goes backwards, when local
 * time fails to advance, or when remote elapsed time runs ahead of local.
 */
namespace HttpApiNetMedia {
internal class TimingContext {
    private long _startRemoteTime;
    private long _relativeRemoteTime;

    private long _startLocalTime;
    private long _relativeLocalTime;

    public void UpdateTime(long remoteTime, long localTime) {
        if (0 >= _startRemoteTime) {
            _startRemoteTime = remoteTime;
        }

        _relativeRemoteTime = remoteTime - _startRemoteTime;
        if (0 > _relativeRemoteTime) {
            // clock reset
            _startRemoteTime = remoteTime;
            _relativeRemoteTime = 0;
        }

        if (0 >= _startLocalTime) {
            _startLocalTime = localTime;
        }

        _relativeLocalTime = localTime - _startLocalTime;
        if (0 >= _relativeLocalTime) {
            _startLocalTime = localTime;
            _relativeLocalTime = 0;
        }

        // For example, with starts of 1000 remote and 5000 local, the values 1040 and 5030 give 40
        // > 30, so both starts move to the current values.
        if (_relativeRemoteTime > _relativeLocalTime) {
            _startRemoteTime = remoteTime;
            _startLocalTime = localTime;
        }
    }
}
}
