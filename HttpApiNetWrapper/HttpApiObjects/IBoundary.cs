namespace HttpApiNetWrapper.HttpApiObjects
{
    /// <summary>
    /// A time range whose From and To use the same UTCH unit.
    /// </summary>
    public interface IBoundary
    {
        /// <summary>
        /// UTCH
        /// </summary>
        long From { get; }

        /// <summary>
        /// UTCH
        /// </summary>
        long To { get; }

    }
}
