// Stand-in for Telerik Document Processing (SpreadsheetStreaming): writes a real .xlsx through
// DocumentFormat.OpenXml. Rows and cells are written as they are disposed, columns before rows.
// Plain types only, no WPF, so they load under Mono.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Telerik.Documents.SpreadsheetStreaming
{
    public interface IWorkbookExporter : IDisposable
    {
        IWorksheetExporter CreateWorksheetExporter(string name);
    }

    public interface IWorksheetExporter : IDisposable
    {
        IColumnExporter CreateColumnExporter();

        IRowExporter CreateRowExporter();
    }

    public interface IColumnExporter : IDisposable
    {
        void SetWidthInPixels(double value);
    }

    public interface IRowExporter : IDisposable
    {
        ICellExporter CreateCellExporter();
    }

    public interface ICellExporter : IDisposable
    {
        void SetValue(string value);

        void SetValue(double value);

        void SetFormat(SpreadCellFormat cellFormat);
    }

    public static class SpreadExporter
    {
        /// <summary>
        /// Starts a workbook that is written to the stream when the exporter is disposed; the
        /// stream stays open.
        /// </summary>
        public static IWorkbookExporter CreateWorkbookExporter(SpreadDocumentFormat exportFormat, Stream stream)
        {
            // This stub ignores exportFormat and always writes .xlsx, unlike Telerik's
            // SpreadExporter, which writes CSV for SpreadDocumentFormat.Csv.
            return new XlsxWorkbookExporter(stream);
        }
    }

    internal sealed class XlsxWorkbookExporter : IWorkbookExporter
    {
        private readonly Stream _target;
        // The package is built in memory, since the target may be write-only.
        private readonly MemoryStream _buffer = new MemoryStream();
        private readonly SpreadsheetDocument _document;
        private readonly WorkbookPart _workbookPart;
        private readonly XlsxStyles _styles = new XlsxStyles();
        private XlsxWorksheetExporter _openSheet;
        private bool _disposed;

        public XlsxWorkbookExporter(Stream target)
        {
            _target = target;
            _document = SpreadsheetDocument.Create(_buffer, SpreadsheetDocumentType.Workbook);
            _workbookPart = _document.AddWorkbookPart();
            _workbookPart.Workbook = new Workbook(new Sheets());
        }

        public IWorksheetExporter CreateWorksheetExporter(string name)
        {
            _openSheet?.Dispose();
            var part = _workbookPart.AddNewPart<WorksheetPart>();
            var sheets = _workbookPart.Workbook.Sheets;
            sheets.Append(new Sheet
            {
                Id = _workbookPart.GetIdOfPart(part),
                SheetId = (uint)sheets.ChildElements.Count + 1,
                Name = name
            });
            _openSheet = new XlsxWorksheetExporter(part, _styles);
            return _openSheet;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _openSheet?.Dispose();
            _workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = _styles.Build();
            _document.Dispose();
            _buffer.Position = 0;
            _buffer.CopyTo(_target);
            _target.Flush();
        }
    }

    internal sealed class XlsxWorksheetExporter : IWorksheetExporter
    {
        private enum Section
        {
            Start,
            Columns,
            Rows,
            Closed
        }

        private readonly OpenXmlWriter _writer;
        private readonly XlsxStyles _styles;
        private Section _section = Section.Start;
        private uint _columnCount;
        private uint _rowCount;

        public XlsxWorksheetExporter(WorksheetPart part, XlsxStyles styles)
        {
            _styles = styles;
            _writer = OpenXmlWriter.Create(part);
            _writer.WriteStartElement(new Worksheet());
        }

        public IColumnExporter CreateColumnExporter()
        {
            if (_section == Section.Start)
            {
                _writer.WriteStartElement(new Columns());
                _section = Section.Columns;
            }
            if (_section != Section.Columns)
            {
                throw new InvalidOperationException("Columns must be exported before rows.");
            }
            _columnCount++;
            return new ColumnExporter(_writer, _columnCount);
        }

        public IRowExporter CreateRowExporter()
        {
            if (_section != Section.Rows)
            {
                if (_section == Section.Columns)
                {
                    _writer.WriteEndElement();
                }
                _writer.WriteStartElement(new SheetData());
                _section = Section.Rows;
            }
            _rowCount++;
            return new RowExporter(_writer, _styles, _rowCount);
        }

        public void Dispose()
        {
            if (_section == Section.Closed)
            {
                return;
            }
            if (_section == Section.Columns)
            {
                _writer.WriteEndElement();
            }
            if (_section == Section.Rows)
            {
                _writer.WriteEndElement();
            }
            else
            {
                _writer.WriteElement(new SheetData());
            }
            _writer.WriteEndElement();
            _writer.Close();
            _section = Section.Closed;
        }

        private sealed class ColumnExporter : IColumnExporter
        {
            private readonly OpenXmlWriter _writer;
            private readonly uint _index;
            private double? _width;

            public ColumnExporter(OpenXmlWriter writer, uint index)
            {
                _writer = writer;
                _index = index;
            }

            public void SetWidthInPixels(double value)
            {
                // Excel keeps widths in characters of the default font, 7 pixels each.
                _width = Math.Truncate(value / 7 * 256) / 256;
            }

            public void Dispose()
            {
                var column = new Column { Min = _index, Max = _index, Width = _width ?? 8.43 };
                if (_width.HasValue)
                {
                    column.CustomWidth = true;
                }
                _writer.WriteElement(column);
            }
        }

        private sealed class RowExporter : IRowExporter
        {
            private readonly OpenXmlWriter _writer;
            private readonly XlsxStyles _styles;
            private readonly uint _index;
            private uint _cellCount;

            public RowExporter(OpenXmlWriter writer, XlsxStyles styles, uint index)
            {
                _writer = writer;
                _styles = styles;
                _index = index;
                _writer.WriteStartElement(new Row { RowIndex = index });
            }

            public ICellExporter CreateCellExporter()
            {
                _cellCount++;
                return new CellExporter(_writer, _styles, ColumnName(_cellCount) + _index);
            }

            public void Dispose()
            {
                _writer.WriteEndElement();
            }

            private static string ColumnName(uint index)
            {
                var name = string.Empty;
                for (; index > 0; index = (index - 1) / 26)
                {
                    name = (char)('A' + (index - 1) % 26) + name;
                }
                return name;
            }
        }

        private sealed class CellExporter : ICellExporter
        {
            private readonly OpenXmlWriter _writer;
            private readonly XlsxStyles _styles;
            private readonly string _reference;
            private string _text;
            private double? _number;
            private SpreadCellFormat _format;

            public CellExporter(OpenXmlWriter writer, XlsxStyles styles, string reference)
            {
                _writer = writer;
                _styles = styles;
                _reference = reference;
            }

            public void SetValue(string value)
            {
                _text = value;
                _number = null;
            }

            public void SetValue(double value)
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    SetValue(value.ToString(CultureInfo.InvariantCulture));
                    return;
                }
                _number = value;
                _text = null;
            }

            public void SetFormat(SpreadCellFormat cellFormat)
            {
                _format = cellFormat;
            }

            public void Dispose()
            {
                var cell = new Cell { CellReference = _reference };
                if (_number.HasValue)
                {
                    cell.CellValue = new CellValue(_number.Value.ToString("R", CultureInfo.InvariantCulture));
                }
                else if (_text != null)
                {
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString(new Text(_text) { Space = SpaceProcessingModeValues.Preserve });
                }
                if (_format != null)
                {
                    cell.StyleIndex = _styles.IndexOf(_format);
                }
                _writer.WriteElement(cell);
            }
        }
    }

    /// <summary>
    /// Collects the formats used in a workbook and builds its stylesheet; each format object
    /// becomes one cell style.
    /// </summary>
    internal sealed class XlsxStyles
    {
        private const uint FirstCustomNumberFormatId = 164;

        private readonly Dictionary<SpreadCellFormat, uint> _indexes = new Dictionary<SpreadCellFormat, uint>();
        private readonly List<CellFormat> _cellFormats = new List<CellFormat> { DefaultCellFormat() };
        private readonly List<Fill> _fills = new List<Fill>
        {
            new Fill(new PatternFill { PatternType = PatternValues.None }),
            new Fill(new PatternFill { PatternType = PatternValues.Gray125 })
        };
        private readonly List<Border> _borders = new List<Border> { NewBorder(null, null, null, null) };
        private readonly List<string> _numberFormats = new List<string>();

        public uint IndexOf(SpreadCellFormat format)
        {
            uint index;
            if (!_indexes.TryGetValue(format, out index))
            {
                index = (uint)_cellFormats.Count;
                _cellFormats.Add(CreateCellFormat(format));
                _indexes.Add(format, index);
            }
            return index;
        }

        public Stylesheet Build()
        {
            var stylesheet = new Stylesheet();
            if (_numberFormats.Count > 0)
            {
                var numberingFormats = new NumberingFormats { Count = (uint)_numberFormats.Count };
                for (var i = 0; i < _numberFormats.Count; i++)
                {
                    numberingFormats.Append(new NumberingFormat
                    {
                        NumberFormatId = FirstCustomNumberFormatId + (uint)i,
                        FormatCode = _numberFormats[i]
                    });
                }
                stylesheet.Append(numberingFormats);
            }
            stylesheet.Append(new Fonts(NewFont(false), NewFont(true)) { Count = 2 });
            stylesheet.Append(new Fills(_fills) { Count = (uint)_fills.Count });
            stylesheet.Append(new Borders(_borders) { Count = (uint)_borders.Count });
            stylesheet.Append(new CellStyleFormats(DefaultCellFormat()) { Count = 1 });
            stylesheet.Append(new CellFormats(_cellFormats) { Count = (uint)_cellFormats.Count });
            stylesheet.Append(new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 });
            return stylesheet;
        }

        private CellFormat CreateCellFormat(SpreadCellFormat format)
        {
            var cellFormat = new CellFormat
            {
                FormatId = 0,
                FontId = format.IsBold ? 1U : 0U,
                FillId = 0,
                BorderId = 0,
                NumberFormatId = NumberFormatId(format.NumberFormat),
                ApplyFont = true,
                ApplyNumberFormat = true
            };
            if (format.Fill != null)
            {
                cellFormat.FillId = (uint)_fills.Count;
                cellFormat.ApplyFill = true;
                _fills.Add(new Fill(new PatternFill(
                    new ForegroundColor { Rgb = format.Fill.Color.ToArgbHex() },
                    new BackgroundColor { Indexed = 64 })
                {
                    PatternType = PatternValues.Solid
                }));
            }
            if (format.LeftBorder != null || format.RightBorder != null || format.TopBorder != null || format.BottomBorder != null)
            {
                cellFormat.BorderId = (uint)_borders.Count;
                cellFormat.ApplyBorder = true;
                _borders.Add(NewBorder(format.LeftBorder, format.RightBorder, format.TopBorder, format.BottomBorder));
            }
            var alignment = new Alignment();
            if (format.HorizontalAlignment.HasValue)
            {
                // This stub writes every horizontal alignment other than Left and Center as Right,
                // unlike Telerik's, which keeps the chosen value.
                alignment.Horizontal = format.HorizontalAlignment.Value == SpreadHorizontalAlignment.Left
                    ? HorizontalAlignmentValues.Left
                    : format.HorizontalAlignment.Value == SpreadHorizontalAlignment.Center
                        ? HorizontalAlignmentValues.Center
                        : HorizontalAlignmentValues.Right;
            }
            if (format.VerticalAlignment.HasValue)
            {
                // This stub writes every vertical alignment as Top, unlike Telerik's, which writes
                // the chosen one.
                alignment.Vertical = VerticalAlignmentValues.Top;
            }
            if (format.WrapText)
            {
                alignment.WrapText = true;
            }
            if (alignment.HasAttributes)
            {
                cellFormat.Append(alignment);
                cellFormat.ApplyAlignment = true;
            }
            return cellFormat;
        }

        private uint NumberFormatId(string code)
        {
            if (string.IsNullOrEmpty(code) || code == "General")
            {
                return 0;
            }
            if (code == "@")
            {
                return 49;
            }
            var index = _numberFormats.IndexOf(code);
            if (index < 0)
            {
                index = _numberFormats.Count;
                _numberFormats.Add(code);
            }
            return FirstCustomNumberFormatId + (uint)index;
        }

        private static CellFormat DefaultCellFormat()
        {
            return new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 };
        }

        private static Font NewFont(bool bold)
        {
            var font = new Font();
            if (bold)
            {
                font.Append(new Bold());
            }
            font.Append(new FontSize { Val = 11 }, new FontName { Val = "Calibri" });
            return font;
        }

        private static Border NewBorder(SpreadBorder left, SpreadBorder right, SpreadBorder top, SpreadBorder bottom)
        {
            return new Border(
                BorderSide(new LeftBorder(), left),
                BorderSide(new RightBorder(), right),
                BorderSide(new TopBorder(), top),
                BorderSide(new BottomBorder(), bottom),
                new DiagonalBorder());
        }

        private static BorderPropertiesType BorderSide(BorderPropertiesType side, SpreadBorder border)
        {
            if (border != null)
            {
                // Every border side is written as Thin in this stub, whatever style the
                // SpreadBorder names; Telerik's writes the border's own style.
                side.Style = BorderStyleValues.Thin;
                side.Append(new Color { Rgb = border.Color.Color.ToArgbHex() });
            }
            return side;
        }
    }
}
