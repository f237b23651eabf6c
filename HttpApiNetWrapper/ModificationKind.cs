namespace HttpApiNetWrapper
{
    /// <summary>
    /// Sent as eventData
    /// </summary>
    public enum ModificationKind : int
    {
        /// <summary>
        /// The numbering starts at 1, so a default zero value is not a valid kind.
        /// </summary>
        Added   = 1,
        Updated = 2,
        Removed = 3

    } // ModificationKind
}
