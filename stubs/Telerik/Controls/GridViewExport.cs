// Stand-in for Telerik UI for WPF: the grid export. It writes the grid's visible columns and
// shown rows as ExcelML (Excel 2003 XML) or CSV, raising ElementExporting for each header and
// cell and, for ExcelML, InitializingExcelMLStyles for the styles the cells may name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Telerik.Windows.Controls.GridView;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Only ExcelML and Csv exist in this stub; Telerik's ExportFormat also has Html and Text.
    /// </summary>
    public enum ExportFormat
    {
        ExcelML,
        Csv
    }

    public enum ExportElement
    {
        HeaderCell,
        Cell
    }

    public enum ExcelMLDataType
    {
        String,
        Number,
        DateTime
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }

        public bool ShowColumnHeaders { get; set; }

        /// <summary>
        /// The stand-in's columns have no footers, so nothing is written for them.
        /// </summary>
        public bool ShowColumnFooters { get; set; }

        /// <summary>
        /// The stand-in's grids do not group, so nothing is written for group footers.
        /// </summary>
        public bool ShowGroupFooters { get; set; }
    }

    /// <summary>
    /// How an ExcelML cell is written: its type and the style it refers to.
    /// </summary>
    public class GridViewExcelMLVisualExportParameters
    {
        public string StyleId { get; set; }

        public ExcelMLDataType DataType { get; set; }
    }

    /// <summary>
    /// One header or cell about to be written. A handler may replace Value; with
    /// ShouldEncodeValue false the value's text is written as it is, unescaped.
    /// </summary>
    public class GridViewElementExportingEventArgs : EventArgs
    {
        internal GridViewElementExportingEventArgs(ExportElement element, object context, object value, object visualParameters)
        {
            Element = element;
            Context = context;
            Value = value;
            VisualParameters = visualParameters;
        }

        public ExportElement Element { get; }

        /// <summary>
        /// The column of the header or cell.
        /// </summary>
        public object Context { get; }

        public object Value { get; set; }

        public bool ShouldEncodeValue { get; set; } = true;

        /// <summary>
        /// A GridViewExcelMLVisualExportParameters for ExcelML, null for CSV.
        /// </summary>
        public object VisualParameters { get; }
    }

    internal static class GridViewExporter
    {
        private const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";

        public static void Export(GridViewDataControl grid, Stream stream, GridViewExportOptions options)
        {
            var columns = grid.Columns.Where(column => column.IsVisible).ToList();
            var items = grid.RowsHost.Items.Cast<object>().ToList();
            if (options.Format == ExportFormat.Csv)
            {
                WriteCsv(grid, stream, options, columns, items);
            }
            else
            {
                WriteExcelML(grid, stream, options, columns, items);
            }
        }

        private static void WriteCsv(GridViewDataControl grid, Stream stream, GridViewExportOptions options,
            List<GridViewColumn> columns, List<object> items)
        {
            var separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            using (var writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true))
            {
                if (options.ShowColumnHeaders)
                {
                    writer.Write(string.Join(separator, columns.Select(column =>
                        CsvField(grid, ExportElement.HeaderCell, column, column.Header, separator))));
                    writer.Write("\r\n");
                }
                foreach (var item in items)
                {
                    writer.Write(string.Join(separator, columns.Select(column =>
                        CsvField(grid, ExportElement.Cell, column, column.GetCellValue(item), separator))));
                    writer.Write("\r\n");
                }
            }
        }

        private static string CsvField(GridViewDataControl grid, ExportElement element, GridViewColumn column, object value, string separator)
        {
            var args = new GridViewElementExportingEventArgs(element, column, value, null);
            grid.OnElementExporting(args);
            var text = Convert.ToString(args.Value, CultureInfo.CurrentCulture) ?? string.Empty;
            if (args.ShouldEncodeValue && (text.Contains(separator) || text.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0))
            {
                text = "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            return text;
        }

        private static void WriteExcelML(GridViewDataControl grid, Stream stream, GridViewExportOptions options,
            List<GridViewColumn> columns, List<object> items)
        {
            var styles = new ExcelMLStylesEventArgs();
            grid.OnInitializingExcelMLStyles(styles);
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false };
            using (var writer = XmlWriter.Create(stream, settings))
            {
                writer.WriteStartDocument();
                writer.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                writer.WriteStartElement("Workbook", SpreadsheetNamespace);
                writer.WriteAttributeString("xmlns", "ss", null, SpreadsheetNamespace);
                writer.WriteStartElement("Styles", SpreadsheetNamespace);
                foreach (var style in styles.Styles)
                {
                    writer.WriteStartElement("Style", SpreadsheetNamespace);
                    writer.WriteAttributeString("ID", SpreadsheetNamespace, style.StyleId);
                    if (style.NumberFormat.Format != null)
                    {
                        writer.WriteStartElement("NumberFormat", SpreadsheetNamespace);
                        writer.WriteAttributeString("Format", SpreadsheetNamespace, style.NumberFormat.Format);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteStartElement("Worksheet", SpreadsheetNamespace);
                writer.WriteAttributeString("Name", SpreadsheetNamespace, "Sheet1");
                writer.WriteStartElement("Table", SpreadsheetNamespace);
                if (options.ShowColumnHeaders)
                {
                    writer.WriteStartElement("Row", SpreadsheetNamespace);
                    foreach (var column in columns)
                    {
                        WriteExcelMLCell(grid, writer, ExportElement.HeaderCell, column, column.Header);
                    }
                    writer.WriteEndElement();
                }
                foreach (var item in items)
                {
                    writer.WriteStartElement("Row", SpreadsheetNamespace);
                    foreach (var column in columns)
                    {
                        WriteExcelMLCell(grid, writer, ExportElement.Cell, column, column.GetCellValue(item));
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes a cell as its parameters say; a Number or DateTime value that does not read as
        /// one is written as a String.
        /// </summary>
        private static void WriteExcelMLCell(GridViewDataControl grid, XmlWriter writer, ExportElement element, GridViewColumn column, object value)
        {
            var parameters = new GridViewExcelMLVisualExportParameters { DataType = ExcelMLDataType.String };
            var args = new GridViewElementExportingEventArgs(element, column, value, parameters);
            grid.OnElementExporting(args);
            var type = "String";
            var text = Convert.ToString(args.Value, CultureInfo.CurrentCulture) ?? string.Empty;
            if (parameters.DataType == ExcelMLDataType.Number
                && double.TryParse(Convert.ToString(args.Value, CultureInfo.InvariantCulture), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
            {
                type = "Number";
                text = number.ToString("R", CultureInfo.InvariantCulture);
            }
            else if (parameters.DataType == ExcelMLDataType.DateTime && TryReadDate(args.Value, text, out var date))
            {
                type = "DateTime";
                text = date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            writer.WriteStartElement("Cell", SpreadsheetNamespace);
            if (parameters.StyleId != null)
            {
                writer.WriteAttributeString("StyleID", SpreadsheetNamespace, parameters.StyleId);
            }
            writer.WriteStartElement("Data", SpreadsheetNamespace);
            writer.WriteAttributeString("Type", SpreadsheetNamespace, type);
            if (args.ShouldEncodeValue)
            {
                writer.WriteString(text);
            }
            else
            {
                writer.WriteRaw(text);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private static bool TryReadDate(object value, string text, out DateTime date)
        {
            if (value is DateTime dateValue)
            {
                date = dateValue;
                return true;
            }
            return DateTime.TryParse(text, out date);
        }
    }
}
