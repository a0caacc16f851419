// Stand-in for Telerik Document Processing (SpreadsheetStreaming): the cell formats that
// ExportToExcelController builds. Plain types only, no WPF, so they load under Mono.
namespace Telerik.Documents.SpreadsheetStreaming
{
    public enum SpreadDocumentFormat
    {
        Xlsx
    }

    public enum SpreadBorderStyle
    {
        Thin
    }

    public enum SpreadHorizontalAlignment
    {
        Left,
        Center,
        Right
    }

    public enum SpreadVerticalAlignment
    {
        Top
    }

    /// <summary>
    /// An RGB colour.
    /// </summary>
    public struct SpreadColor
    {
        public SpreadColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        internal byte R { get; }

        internal byte G { get; }

        internal byte B { get; }

        /// <summary>
        /// The colour as an opaque ARGB hex string, e.g. "FFC0C0C0".
        /// </summary>
        internal string ToArgbHex()
        {
            return "FF" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        }
    }

    public class SpreadThemableColor
    {
        public SpreadThemableColor(SpreadColor color)
        {
            Color = color;
        }

        internal SpreadColor Color { get; }
    }

    public class SpreadBorder
    {
        public SpreadBorder(SpreadBorderStyle style, SpreadThemableColor color)
        {
            Style = style;
            Color = color;
        }

        internal SpreadBorderStyle Style { get; }

        internal SpreadThemableColor Color { get; }
    }

    public class SpreadPatternFill
    {
        private SpreadPatternFill(SpreadColor color)
        {
            Color = color;
        }

        internal SpreadColor Color { get; }

        public static SpreadPatternFill CreateSolidFill(SpreadColor color)
        {
            return new SpreadPatternFill(color);
        }
    }

    /// <summary>
    /// How a cell looks; unset members leave the workbook's default.
    /// </summary>
    public class SpreadCellFormat
    {
        public SpreadBorder TopBorder { get; set; }

        public SpreadBorder BottomBorder { get; set; }

        public SpreadBorder LeftBorder { get; set; }

        public SpreadBorder RightBorder { get; set; }

        public SpreadPatternFill Fill { get; set; }

        public bool IsBold { get; set; }

        public SpreadHorizontalAlignment? HorizontalAlignment { get; set; }

        public SpreadVerticalAlignment? VerticalAlignment { get; set; }

        public bool WrapText { get; set; }

        /// <summary>
        /// An Excel number format code, e.g. "@" for text.
        /// </summary>
        public string NumberFormat { get; set; }
    }
}
