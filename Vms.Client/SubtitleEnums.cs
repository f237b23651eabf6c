namespace Vms.Client
{
    /// <summary>
    /// Describes format of adding subtitles to archive
    /// </summary>
    public enum SubtitleFormat
    {
        /// <summary>
        /// Numbering starts at 1, so the zero value is not a named member.
        /// </summary>
        None = 1,
        Hard = 2,
        Soft = 3,
        HardAndSoft = 4
    }

    /// <summary>
    /// Determines source of the text to display on subtitles
    /// </summary>
    public enum SubtitleDataSource
    {
        /// <summary>
        /// None is 0, so a default value means no data source.
        /// </summary>
        None = 0,
        Generic = 1
    }

    /// <summary>
    /// Describes the position of the subtitles on the screen
    /// </summary>
    public enum SubtitlePosition
    {
        /// <summary>
        /// Default position set by SubtitlesDescription is Bottom.
        /// </summary>
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Top,
        Bottom
    }
}
