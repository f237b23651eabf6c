using HttpApiNetWrapper.HttpApiObjects;

namespace HttpApiNetWrapper
{
    /// <summary>
    /// A recorded time range, in milliseconds since the Unix epoch.
    /// </summary>
    public class Boundary : IBoundary
    {
        public long From { get; set; }
        public long To { get; set; }

        public bool IsInRange(long time) => From <= time && time <= To;
    }
}
