/*
 * Code-behind for the grid showing the log that compares values with the previous period, and for
 * exporting that grid to Excel. Column generation gives the table column a list template and
 * widens and wraps the label and context-description columns. On export the user picks a file and
 * the grid writes ExcelML to it. The per-cell handler flattens list cells into line-broken text
 * and tags number and date cells with style ids, which the style-initializing handler registers.
 * Export failures are logged and then shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Welverio.CB.XBRL_Converter.Common;
using Welverio.CB.XBRL_Converter.Log;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using TaxonomyReaderApp;

namespace Welverio.CB.XBRL_Converter.View {
    /// <summary>
    /// Логика взаимодействия для PeriodCompareLogControl.xaml
    /// </summary>
    public partial class PeriodCompareLogControl : UserControl {
        public PeriodCompareLogControl() {
            InitializeComponent();

        }

        #region GridView
        private void PeriodCompareGridView_AutoGeneratingColumn(object sender, GridViewAutoGeneratingColumnEventArgs e) {
            // Columns are recognized by their header text, so a change to a LogTableHeaderManager
            // header string changes which column gets the template or width.
            if (Equals(e.Column.Header.ToString(),LogTableHeaderManager.TableHeader)) {
                var template = (DataTemplate)Resources["ListCellTemplate"];
                e.Column.CellTemplate = template;
            }

            if (Equals(e.Column.Header.ToString(), LogTableHeaderManager.VariableLabelHeader)) {
                e.Column.Width = 400;
                e.Column.TextWrapping = TextWrapping.Wrap;
            }
            if (Equals(e.Column.Header.ToString(), LogTableHeaderManager.ContextDescriptionHeader))
            {
                e.Column.Width = 300;
                e.Column.TextWrapping = TextWrapping.Wrap;
            }
        }

        private void PeriodCompareGridView_ElementExporting(object sender, GridViewElementExportingEventArgs arg) {

            // Only data cells are changed; headers, footers and other export elements pass through
            // unchanged.
            if (arg.Element == ExportElement.Cell)
            {
                // A cell holding a list of tree items is flattened: names are joined with CRLF,
                // trailing whitespace is trimmed, and each CRLF becomes the XML line-feed entity.
                // For items A and B the value becomes A&#10;B, which Excel shows on two lines.
                var data = arg.Value as List<TaxonomyReaderApp.TreeViewItem>;

                if (data != null)
                {
                    var currentPropertyValue = String.Empty;
                    foreach (var item in data)
                    {
                        currentPropertyValue += item.Name + "\r\n";
                    }
                    // Encoding is turned off so the &#10; entity is written as is instead of being
                    // escaped.
                    arg.ShouldEncodeValue = false;
                    arg.Value = currentPropertyValue.TrimEnd().Replace("\r\n", "&#10;");
                }
                else
                {
                    // Assumes every cell context is a GridViewDataColumn; a different context
                    // throws here.
                    var column = arg.Context as GridViewDataColumn;
                    // Columns whose unique name starts with this prefix are checked only for
                    // numbers; every other column is checked only for dates.
                    if (column.UniqueName.StartsWith("Значение")){
                        double len;
                        // A null value, or text that does not parse as a number in the invariant
                        // culture, leaves the cell's export settings unchanged.
                        var result = arg.Value != null && double.TryParse(arg.Value.ToString(),
                            NumberStyles.Number,
                            CultureInfo.InvariantCulture,
                            out len);
                        if (result)
                        {
                            // Styles are set only when the export supplies ExcelML visual
                            // parameters.
                            var parameters = arg.VisualParameters as GridViewExcelMLVisualExportParameters;
                            if (parameters != null) {
                                // A dot in the text selects DoubleStyle (up to six decimals),
                                // otherwise NumericStyle (whole number). For example, 12.5 gets
                                // DoubleStyle and 1200 gets NumericStyle.
                                if (arg.Value.ToString().Contains(".")) {
                                    parameters.StyleId = "DoubleStyle";
                                    parameters.DataType = ExcelMLDataType.Number;
                                } else {
                                parameters.StyleId = "NumericStyle";
                                parameters.DataType = ExcelMLDataType.Number;
                            }
                            }
                    }
                    }
                    else {
                        DateTime dT;
                        // Free-text label and context-description cells are kept out of date
                        // detection, so their text is never given a date type.
                        var isInExceptionalColumns = new[] { LogTableHeaderManager.VariableLabelHeader, LogTableHeaderManager.ContextDescriptionHeader }
                            .Contains(column.UniqueName);
                        // DateTime.TryParse uses the current culture here, so which strings count
                        // as dates depends on the machine's regional settings.
                        if (!isInExceptionalColumns && arg.Value != null && DateTime.TryParse(arg.Value.ToString(), out dT))
                        {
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
        /// Each style is added only if its id is not present yet, so the list never holds duplicate
        /// ids. These ids must match the ones assigned in the exporting handler.
        /// </summary>
        private void PeriodCompareGridView_InitializingExcelMLStyles_1(object sender, ExcelMLStylesEventArgs e) {
            if (!e.Styles.Exists((s) => s.StyleId == "NumericStyle")) {
                var numStyle = new ExcelMLStyle("NumericStyle");
                numStyle.NumberFormat.Format = "0";
                e.Styles.Add(numStyle);
            }
            if (!e.Styles.Exists((s) => s.StyleId == "DoubleStyle")) {
                var numStyle = new ExcelMLStyle("DoubleStyle");
                numStyle.NumberFormat.Format = "0.######";
                e.Styles.Add(numStyle);
            }
            if (!e.Styles.Exists((s) => s.StyleId == "DateStyle")) {
                var dateStyle = new ExcelMLStyle("DateStyle");
                dateStyle.NumberFormat.Format = "Short Date";
                e.Styles.Add(dateStyle);
            }
        }
        #endregion
        #region ButtonMove

        private void RadButton_MoveClick(object sender, RoutedEventArgs e) {
            // Walks up the visual tree from the clicked button to its row; a button outside any
            // row selects nothing.
            var row = ((RadButton)sender).ParentOfType<GridViewRow>();
            if (row != null) {
                row.IsSelected = true;
            }
        }

        #endregion

        #region ExcelExport

        private void ExportToExcelButton_Click(object sender, RoutedEventArgs e) {
            
            
                // The filter formats to "Excel files (*.xls)|*.xls|All files (*.*)|*.*", with the
                // Excel entry preselected.
                var extension = "xls";
                var dialog = new SaveFileDialog {
                    DefaultExt = extension,
                    Filter = String.Format("{1} files (*.{0})|*.{0}|All files (*.*)|*.*", extension, "Excel"),
                    FilterIndex = 1
                };

                // ShowDialog returns a nullable bool; only an explicit true continues, and
                // cancelling does nothing.
                if (dialog.ShowDialog() == true) {
                radBusyIndicator.IsBusy = true;
                radBusyIndicator.BusyContent = "Выгрузка в эксель...";  
                    // The exception is kept so the message box opens only after the busy indicator
                    // has been cleared in finally.
                    Exception exception = null;
                    try {
                        using (var stream = dialog.OpenFile()) {
                            // Writes column headers and footers but no group footers; the using
                            // block closes the file even if Export throws.
                            PeriodCompareGridView.Export(
                                stream,
                                new GridViewExportOptions {
                                    Format = ExportFormat.ExcelML,
                                    ShowColumnHeaders = true,
                                    ShowColumnFooters = true,
                                    ShowGroupFooters = false
                                });
                        }
                    }
                    catch (Exception ex) {
                        Logger.Log.Error($"Ошибка при выгрузке журнала сравнения с предыдущим периодом: {ex.Message}");
                    // The error is not rethrown, so the handler always returns normally and
                    // reports the error through the message box below.
                    exception = ex;
                }
                finally {
                        radBusyIndicator.IsBusy = false;
                    }
                if (exception != null) {
                    MessageBox.Show(exception.Message, "Ошибка", MessageBoxButton.OK,MessageBoxImage.Error);
                }
                else {
                    MessageBox.Show("Выгрузка завершена", "Выгрузка");
                }
            }

        }

        #endregion

    }
}
