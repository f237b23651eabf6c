/*
 * Holds subtitle settings for an export: text format, font, size, three colours, style flags,
 * format, position and data source. One constructor sets defaults, and the other copies every
 * property from another instance. Since every property is a string or a value type, the copy
 * shares no mutable state with its source.
 */
namespace Vms.Client
{
    public class SubtitlesDescription
    {
        public SubtitlesDescription()
        {
            TextFormat = "$(ClientDateTime)";
            Font = "Verdana";
            FontSize = 16;
            BackgroundColor = 0;
            ForegroundColor = 0xFF000000;
            ShadowColor = 0xFFFFFFFF;
            isStrikeout = false;
            isBold = false;
            isItalic = false;
            isUnderline = false;

            // Defaults are Format None, Position Bottom and DataSource None. SubtitleFormat.None
            // is 1, not 0, so a zeroed SubtitleFormat would not equal it.
            Format = SubtitleFormat.None;
            Position = SubtitlePosition.Bottom;
            DataSource = SubtitleDataSource.None;
        }

        /// <summary>
        /// Throws NullReferenceException when description is null. Later edits to either instance
        /// leave the other unchanged.
        /// </summary>
        public SubtitlesDescription(SubtitlesDescription description)
        {
            TextFormat = description.TextFormat;
            Font = description.Font;
            FontSize = description.FontSize;
            BackgroundColor = description.BackgroundColor;
            ForegroundColor = description.ForegroundColor;
            ShadowColor = description.ShadowColor;
            isStrikeout = description.isStrikeout;
            isBold = description.isBold;
            isItalic = description.isItalic;
            isUnderline = description.isUnderline;

            Format = description.Format;
            Position = description.Position;
            DataSource = description.DataSource;
        }

        public string TextFormat { get; set; }
        public string Font { get; set; }
        public int FontSize { get; set; }
        public uint BackgroundColor { get; set; }
        public uint ForegroundColor { get; set; }
        public uint ShadowColor { get; set; }
        public bool isStrikeout { get; set; }
        public bool isBold { get; set; }
        public bool isItalic { get; set; }
        public bool isUnderline { get; set; }

        public SubtitleFormat Format { get; set; }
        public SubtitlePosition Position { get; set; }
        public SubtitleDataSource DataSource { get; set; }
    }
}
