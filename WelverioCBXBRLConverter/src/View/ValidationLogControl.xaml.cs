using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.Log;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace Welverio.CB.XBRL_Converter.View {
    public partial class ValidationLogControl {
        // Example of output to excel with cells types. The string cells are formatted as string by default.
        // If you need non-string data in such cells, please pass appropriate format or DataType to the VisualParameters property.
        private readonly string[] _dateColumn = { LogTableHeaderManager.DateHeader, "Дата (период)" };
        /// <summary>
        /// Cells in these columns are written as Excel numbers when their text parses as an
        /// invariant-culture number.
        /// </summary>
        private readonly string[] _doubleColumn = { LogTableHeaderManager.ValueHeader, LogTableHeaderManager.CalculatedValueHeader };

        public ValidationLogControl() {
            InitializeComponent();
        }

        private void ExportRequiredToExcelButton_Click(object sender, RoutedEventArgs e) {
            ExportToExcel(RequiredGridView);
        }

        private void ExportErrorsToExcelButton_Click(object sender, RoutedEventArgs e) {
            ExportToExcel(ErrorGridView);
        }

        private void ExportWarningToExcelButton_Click(object sender, RoutedEventArgs e) {
            ExportToExcel(WarningGridView);
        }

        private void ExportСalculationToExcelButton_Click(object sender, RoutedEventArgs e) {
            ExportToExcel(СalculationGridView);
        }

        /// <summary>
        /// Called for every exported element, but it changes only cells. Cells not handled below
        /// keep the default string type.
        /// </summary>
        private void ElementExportingHandler(object sender, GridViewElementExportingEventArgs arg) {
            if (arg.Element == ExportElement.Cell) {
                // A list of tree items becomes one multi-line cell, and the method returns before
                // the column checks run.
                if (arg.Value is List<TaxonomyReaderApp.TreeViewItem>) {
                    var treeViewItems = (List<TaxonomyReaderApp.TreeViewItem>) arg.Value;
                    // Appends each Name followed by CRLF, so items named A and B give
                    // "A\r\nB\r\n".
                    string s = treeViewItems.Aggregate("", (current, item) => current + (item.Name + "\r\n"));
                    // Encoding is turned off so the &#10; entities built below are written as they
                    // are instead of being escaped.
                    arg.ShouldEncodeValue = false;
                    // TrimEnd with an empty array trims whitespace, so the trailing line break
                    // goes before the breaks become entities, e.g. "A\r\nB\r\n" becomes "A&#10;B".
                    arg.Value = s.TrimEnd(new Char[0]).Replace("\r\n", "&#10;");
                    return;
                }
                var column = arg.Context as GridViewDataColumn;
                // Formatting with the invariant culture gives a dot decimal separator, e.g. 1234.5
                // becomes "1234.5", which matches the invariant parse and the "." test below. A
                // null value becomes an empty string, which fails to parse and stays text.
                string value = Convert.ToString(arg.Value, CultureInfo.InvariantCulture);

                if (column != null) {
                    if (_doubleColumn.Contains(column.UniqueName)) {
                        double result;
                        if (value != null && double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out result)) {
                            var parameters = arg.VisualParameters as GridViewExcelMLVisualExportParameters;
                            if (parameters != null) {
                                // The dot picks the format: "12.5" gets DoubleStyle and "12" gets
                                // NumericStyle. Both are typed as Number.
                                if (value.Contains(".")) {
                                    parameters.StyleId = "DoubleStyle";
                                    parameters.DataType = ExcelMLDataType.Number;
                                }
                                else {
                                    parameters.StyleId = "NumericStyle";
                                    parameters.DataType = ExcelMLDataType.Number;
                                }
                            }
                        }
                    }
                    else if (_dateColumn.Contains(column.UniqueName)) {
                        DateTime date;
                        // Values that do not parse as dates are left as text cells with no date
                        // style.
                        if (DateTime.TryParse(value, out date)) {
                            var parameters = arg.VisualParameters as GridViewExcelMLVisualExportParameters;
                            if (parameters != null) {
                                parameters.StyleId = "DateStyle";
                                parameters.DataType = ExcelMLDataType.DateTime;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the export builds its style table. Each style is added only if no style with
        /// that id exists yet, so the ids stay unique.
        /// </summary>
        private void GridView_InitializingExcelMLStyles(object sender, ExcelMLStylesEventArgs e) {
            // Style added for numeric format
            if (!e.Styles.Exists(s => s.StyleId == "NumericStyle")) {
                var style = new ExcelMLStyle("NumericStyle");
                style.NumberFormat.Format = "0";
                e.Styles.Add(style);
            }
            if (!e.Styles.Exists(s => s.StyleId == "DoubleStyle")) {
                var style = new ExcelMLStyle("DoubleStyle");
                // Shows up to six decimals and drops trailing zeros, e.g. 3.5 is shown as "3.5"
                // and 2.1234567 as "2.123457".
                style.NumberFormat.Format = "0.######";
                e.Styles.Add(style);
            }
            // Style added for DateFormat
            if (!e.Styles.Exists(s => s.StyleId == "DateStyle")) {
                var style = new ExcelMLStyle("DateStyle");
                // "Short Date" is one of Excel's named number formats.
                style.NumberFormat.Format = "Short Date";
                e.Styles.Add(style);
            }
        }

        /// <summary>
        /// Selects the grid row that contains the clicked button. ParentOfType returns null when
        /// the button is not inside a row, and then nothing is selected.
        /// </summary>
        private void RadButton_Click(object sender, RoutedEventArgs e) {
            var row = ((RadButton)sender).ParentOfType<GridViewRow>();
            if (row != null)
            {
                row.IsSelected = true;
            }
        }

        private void СalculationGridView_AutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e)
        { 
            if (e.Column.Header.ToString() == LogTableHeaderManager.TableHeader)
            {
                var dataTemplate = (DataTemplate)Resources["ListCellTemplate"];
                e.Column.CellTemplate = dataTemplate;
            }

            if (e.Column.Header.ToString() == LogTableHeaderManager.VariableLabelHeader)
            {
                e.Column.Width = 400;
                e.Column.TextWrapping = TextWrapping.Wrap;
            }

            if (e.Column.Header.ToString() == LogTableHeaderManager.FormulaHeader)
            {
                e.Column.Width = 400;
                e.Column.TextWrapping = TextWrapping.Wrap;
            }

            if (e.Column.Header.ToString() == LogTableHeaderManager.ContextDescriptionHeader)
            {
                e.Column.Width = 300;
                e.Column.TextWrapping = TextWrapping.Wrap;
            }

            
        }

     

        /// <summary>
        /// Runs on the calling thread, and returns any failure through the out parameter instead of
        /// throwing.
        /// </summary>
        private void ExportGridToStream(System.IO.Stream stream, RadGridView grid, out Exception internalException) {
            // Set first so the caller sees null when the export succeeds.
            internalException = null;
            // Column headers and footers are written, but group footers are not.
            try {
                //NOTE: We use Export from GridViewDataControl that is base of RadGridView and RadPivotGrid.
                grid.Export(
                    stream,
                    new GridViewExportOptions {
                        Format = ExportFormat.ExcelML,
                        ShowColumnHeaders = true,
                        ShowColumnFooters = true,
                        ShowGroupFooters = false,
                    }
                    );
            }
            catch (Exception ex) {
                internalException = ex;
            }
        }

        private void ExportToExcel(RadGridView grid) {
            const string newExtension = "xls";
            // The filter becomes "Excel files (*.xls)|*.xls|All files (*.*)|*.*", and the Excel
            // entry is selected first.
            var dialog = new SaveFileDialog {
                DefaultExt = newExtension,
                Filter = String.Format("{1} files (*.{0})|*.{0}|All files (*.*)|*.*", newExtension, "Excel"),
                FilterIndex = 1
            };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog gives false
            // and no export runs.
            if (dialog.ShowDialog() == true) {
                Exception internalException = null;
                // show busy indiciator
                RadBusyIndicator indicator = GetCurrentBusyIndicator();
                if (indicator!=null) {
                    indicator.IsBusy = true;
                    indicator.BusyContent = "Выгрузка в эксель...";
                }

                try {
                    using (Stream stream = dialog.OpenFile()) {
                        // The handlers are attached only around this export, so they style only
                        // file output. They are removed afterwards so that a later export does not
                        // add a second subscription.
                        grid.ElementExporting += ElementExportingHandler;
                        grid.InitializingExcelMLStyles += GridView_InitializingExcelMLStyles;

                        ExportGridToStream(stream, grid, out internalException);

                        // These lines are skipped if the export throws out of the using block, but
                        // ExportGridToStream catches its own errors, so that path is limited to
                        // OpenFile failing.
                        grid.ElementExporting -= ElementExportingHandler;
                        grid.InitializingExcelMLStyles -= GridView_InitializingExcelMLStyles;
                    }
                }
                catch (Exception ex) {
                    internalException = ex;
                }
                finally
                 {
                    // The busy state is cleared on every path, whether the export succeeded or
                    // failed.
                    if (indicator != null) indicator.IsBusy = false;
                 }
                // parse error if any
                if (internalException != null) {
                    Logger.Log.Error("Ошибка при выгрузке журнала валидации: " + internalException.Message);
                    MessageBox.Show(internalException.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else {
                    MessageBox.Show("Выгрузка завершена", "Выгрузка");
                }

            }
        }

        
        /// <summary>
        /// Casts the selected item of ValidationPaneGroup to a TabItem and returns its content as a
        /// busy indicator, or null when the content is some other element.
        /// </summary>
        private RadBusyIndicator GetCurrentBusyIndicator()
        {
            return ((TabItem)ValidationPaneGroup.SelectedItem).Content as RadBusyIndicator;
        }
    }
}
