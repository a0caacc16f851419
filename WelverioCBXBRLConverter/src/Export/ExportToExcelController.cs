/*
 * Streams rows of report facts into .xlsx files through Telerik's streaming spreadsheet exporter.
 * When a row index passes the configured row limit, the output moves on to a new, numbered file.
 * The constructor fixes the column layout: a row-number column, one column per hierarchy level,
 * one per reporting period, then scale label, scale value and unit columns. Callers run
 * BeginExport, then ProcessExport for each row with the current key, then EndExport and Dispose.
 * These methods share the open writer in CurrentExportSettings, the current file name in
 * CurrentExportKey, finished file names in ExportedKeys and the _inProgress flag.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Diwen.Xbrl;
using Welverio.CB.XBRL_Converter.Helpers;
using Welverio.CB.XBRL_Converter.Log;
using Telerik.Documents.SpreadsheetStreaming;

namespace Welverio.CB.XBRL_Converter.Export
{
    /// <summary>
    /// Контролёр выгрузки в MS Excel
    /// </summary>
    public class ExportToExcelController : IDisposable
    {
        /// <summary>
        /// Максимальная длинна имени формируемого файла выгузки
        /// </summary>
        public static int FIXED_LENGTH_OF_PART_EXPORTED_FILE_NAME = 14;

        /// <summary>
        /// Значение по умолчанию для максимальной длинны имени формируемого файла выгрузки
        /// </summary>
        private const int EXPORT_ROLE_NAME_DEF_LENGTH = 20;

        /// <summary>
        /// Формат формируемого файла выгузки
        /// </summary>
        private const string EXPORT_FILE_EXTENSION = "xlsx";

        /// <summary>
        /// Формат представления даты
        /// </summary>
        private const string DATE_STRING_FORMAT = "dd.MM.yyyy";

        /// <summary>
        /// Формат представления даты и времени
        /// </summary>
        private const string DATE_TIME_STRING_FORMAT = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// Сообщение отмены выгрузки
        /// </summary>
        private const string CANCEL_EXPORT_MESSAGE = "Выгрузка отменена.";

        /// <summary>
        /// Ошибка выгрузки
        /// </summary>
        private const string ERROR_START_EXPORT_IN_PROGRESS = "Процедура выгрузки уже определена и готова к запуску по заданному файлу {0}.";

        /// <summary>
        /// Returned by ProcessExport once EndExport has cleared the in-progress flag, so rows sent
        /// after the end are refused rather than written.
        /// </summary>
        private const string ERROR_PROCESS_EXPORT_NOT_IN_PROGRESS = "Процедура выгрузки не определена и не готова к запуску.";

        /// <summary>
        /// Ошибка при создании файла выгрузки
        /// </summary>
        private const string ERROR_CREATE_EXPORT_FILE = "Не удалось создать файл для выгрузки.";

        /// <summary>
        /// Reported when the workbook or worksheet exporter, or the cell formats, cannot be built
        /// over a file stream that was already opened.
        /// </summary>
        private const string ERROR_CREATE_EXPORT_SETTINGS = "Не удалось настроить файл для выгрузки.";
        /// <summary>
        /// Reported by BeginExport for any exception thrown while naming the file, checking the
        /// folder or writing the columns and header row.
        /// </summary>
        private const string ERROR_BEGIN_EXPORT = "В процессе подготовки начала выгрузки произошла ошибка.";
        /// <summary>
        /// Used instead of the generic file error when opening the file throws
        /// UnauthorizedAccessException; the message names the export folder.
        /// </summary>
        private const string ERROR_WRIGHT_ASSECC_EXPORT_FOLDER = "Отсутствует доступ на запись к папке выгрузки";

        /// <summary>
        /// Внешний обработчик замены запрещённых знаков в имени формируемого файла выгрузки
        /// </summary>
        public ReplaceForbiddenCharacters OnReplaceForbiddenCharacters { get; private set; }

        /// <summary>
        /// Путь к папке выгрузки
        /// </summary>
        public string ExportFolderPath { get; private set; }

        /// <summary>
        /// Текущий ключ выгрузки
        /// </summary>
        public string CurrentExportKey { get; private set; }

        /// <summary>
        /// Список ключей выгрузки
        /// </summary>
        public List<string> ExportedKeys { get; private set; }

        /// <summary>
        /// Текущие параметры выгрузки в MS Excel
        /// </summary>
        protected SpreadsheetStreamingSettings CurrentExportSettings { get; private set; }

        /// <summary>
        /// Parsing styles for numeric facts. Signs, a decimal point, exponents, currency symbols
        /// and surrounding spaces are accepted, but group separators are not, so "1,234" does not
        /// parse and is written as text.
        /// </summary>
        private readonly System.Globalization.NumberStyles _numberStyles = System.Globalization.NumberStyles.AllowLeadingWhite |
                                                                           System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign |
                                                                           System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent |
                                                                           System.Globalization.NumberStyles.AllowCurrencySymbol;

        /// <summary>
        /// The invariant culture makes '.' the only decimal separator, so "1234.5" parses to 1234.5
        /// whatever the machine's regional settings are.
        /// </summary>
        private readonly System.Globalization.CultureInfo _cultureInfo = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Данные текущего отчётного периода
        /// </summary>
        protected Model.ContextPeriod CurrentContextPeriod { get; set; }

        /// <summary>
        /// Данные текущего дополнительного отчётного периода
        /// </summary>
        protected Model.ContextPeriod CurrentAdditionalContextPeriod { get; set; }

        /// <summary>
        /// Список данных других отчётных периодов
        /// </summary>
        protected System.Collections.ObjectModel.ObservableCollection<Model.ContextPeriod> OtherContextPeriods { get; set; }

        /// <summary>
        /// Максимальное количество колонок для выгрузки
        /// </summary>
        private int _columnsMaxCount;

        /// <summary>
        /// Количество колонок с данными за отчётные периоды
        /// </summary>
        private int _periodColumsCount;

        /// <summary>
        /// Максимальное количество строк для выгрузки
        /// </summary>
        private int _rowsMaxCount;

        /// <summary>
        /// Количество символов в имени родителльской категории в отчёте для выгрузки
        /// </summary>
        private int _exportRoleNameMaxLength;

        /// <summary>
        /// Максимальный уровень иерархии для выгрузки
        /// </summary>
        private int _hierarchyLevelsMaxCount;

        /// <summary>
        /// Выгрузка в процессе выполнения
        /// </summary>
        protected bool _inProgress;

        /// <summary>
        /// Признак использования формата рабочих книг и листов
        /// </summary>
        private bool _useFormat = true;

        /// <summary>
        /// Конструктор контроллера выгрузки данных в MS Excel
        /// </summary>
        /// <param name="settings">Настройки выгрузки данных в MS Excel</param>
        public ExportToExcelController(ExportToExcelSettings settings)
        {
            // Only the settings object and a non-blank export folder are required; every other
            // setting is copied as given, null periods included.
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            if (string.IsNullOrWhiteSpace(settings.ExportFolder))
            {
                throw new ArgumentNullException("ExportFolder");
            }

            // The handler may be null, in which case BeginExport uses the export name unchanged.
            this.OnReplaceForbiddenCharacters = settings.OnReplaceForbiddenCharacters;
            this.ExportFolderPath = settings.ExportFolder;
            this._rowsMaxCount = settings.RowsMaxCount;
            this._hierarchyLevelsMaxCount = settings.HierarchyLevelsMaxCount;
            // Starts empty and gains one entry each time ProcessExport moves on to a new file; the
            // naming methods count its entries to pick the "_n" suffix.
            this.ExportedKeys = new List<string>();
            this.CurrentContextPeriod = settings.CurrentContextPeriod;
            this.CurrentAdditionalContextPeriod = settings.CurrentAdditionalContextPeriod;
            this.OtherContextPeriods = settings.OtherContextPeriods;
            this._exportRoleNameMaxLength = settings.ExportRoleNameMaxLength;
            this._useFormat = settings.UseFormat;

            // The column counts depend on the hierarchy depth and period fields assigned above, so
            // this call must stay after them.
            this.SetClassProperties();
        }

        /// <summary>
        /// Получение из конфигурации максимальной длинны имени отчета для выполнения выгрузки в MS Excel
        /// </summary>
        /// <returns>Максимальную длинну имени отчета для выполнения выгрузки</returns>
        public static int GetExportRoleNameMaxLength()
        {
            int result;

            try
            {
                // A missing key gives the default of 20. A value that Convert.ToInt32 cannot parse
                // throws FormatException and ends in the catch below, which also gives 20.
                result = ConfigurationManager.AppSettings.AllKeys.Contains("ExportRoleNameMaxLength")
                    ? Convert.ToInt32(ConfigurationManager.AppSettings["ExportRoleNameMaxLength"].ToString())
                    : EXPORT_ROLE_NAME_DEF_LENGTH;

                // Values outside 1..245 fall back to the default: "0" and "300" both give 20,
                // while "40" is kept as 40.
                if (result <= 0 || result > 245)
                {
                    result = EXPORT_ROLE_NAME_DEF_LENGTH;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the caller still receives a positive length within
                // range.
                Logger.Log.Error(string.Format("Ошибка при получении значения максимальной длинны имени отчета для выполнения выгрузки в MS Excel. {0}", ex.Message));
                result = EXPORT_ROLE_NAME_DEF_LENGTH;
            }

            return result;
        }

        /// <summary>
        /// Получение форматирования шапки таблицы для выгрузки
        /// </summary>
        /// <returns>Формат для выгрузки создаваемых данных</returns>
        public static SpreadCellFormat GetHeaderRowCellFormat()
        {
            // The four cell formats share a thin black border on every side and NumberFormat "@",
            // Excel's text format. They differ only in fill, boldness, alignment and wrapping.
            var border = new SpreadBorder(SpreadBorderStyle.Thin, new SpreadThemableColor(new SpreadColor(0, 0, 0)));

            // Header cells are grey, bold, centred and wrapped, so long period names break onto
            // several lines instead of widening the column.
            return new SpreadCellFormat
            {
                TopBorder = border,
                BottomBorder = border,
                LeftBorder = border,
                RightBorder = border,
                Fill = SpreadPatternFill.CreateSolidFill(new SpreadColor(192, 192, 192)),
                IsBold = true,
                HorizontalAlignment = SpreadHorizontalAlignment.Center,
                VerticalAlignment = SpreadVerticalAlignment.Top,
                WrapText = true,
                NumberFormat = "@"
            };
        }

        /// <summary>
        /// Получение форматирования строки с номером для выгрузки
        /// </summary>
        /// <returns>Формат для выгрузки создаваемых данных</returns>
        public static SpreadCellFormat GetTableRowNumberCellFormat()
        {
            // Right-aligned, white and not wrapped. The formatted row writer also uses this format
            // for the scale value column.
            var border = new SpreadBorder(SpreadBorderStyle.Thin, new SpreadThemableColor(new SpreadColor(0, 0, 0)));

            return new SpreadCellFormat
            {
                TopBorder = border,
                BottomBorder = border,
                LeftBorder = border,
                RightBorder = border,
                Fill = SpreadPatternFill.CreateSolidFill(new SpreadColor(255, 255, 255)),
                IsBold = false,
                HorizontalAlignment = SpreadHorizontalAlignment.Right,
                VerticalAlignment = SpreadVerticalAlignment.Top,
                WrapText = false,
                NumberFormat = "@"
            };
        }

        /// <summary>
        /// Получение форматирования строки текста для выгрузки
        /// </summary>
        /// <returns>Формат для выгрузки создаваемых данных</returns>
        public static SpreadCellFormat GetTableRowTextCellFormat()
        {
            // Left-aligned and wrapped. It is used for hierarchy names, the scale label and the
            // unit, where text can be long.
            var border = new SpreadBorder(SpreadBorderStyle.Thin, new SpreadThemableColor(new SpreadColor(0, 0, 0)));

            return new SpreadCellFormat
            {
                TopBorder = border,
                BottomBorder = border,
                LeftBorder = border,
                RightBorder = border,
                Fill = SpreadPatternFill.CreateSolidFill(new SpreadColor(255, 255, 255)),
                IsBold = false,
                HorizontalAlignment = SpreadHorizontalAlignment.Left,
                VerticalAlignment = SpreadVerticalAlignment.Top,
                WrapText = true,
                NumberFormat = "@"
            };
        }

        /// <summary>
        /// Получение форматирования строки с фактом для выгрузки
        /// </summary>
        /// <returns>Формат для выгрузки создаваемых данных</returns>
        public static SpreadCellFormat GetTableRowValueFactCellFormat()
        {
            // Centred and wrapped. Numeric facts still receive a double value from SetCellValue
            // even though this format is text.
            var border = new SpreadBorder(SpreadBorderStyle.Thin, new SpreadThemableColor(new SpreadColor(0, 0, 0)));

            return new SpreadCellFormat
            {
                TopBorder = border,
                BottomBorder = border,
                LeftBorder = border,
                RightBorder = border,
                Fill = SpreadPatternFill.CreateSolidFill(new SpreadColor(255, 255, 255)),
                IsBold = false,
                HorizontalAlignment = SpreadHorizontalAlignment.Center,
                VerticalAlignment = SpreadVerticalAlignment.Top,
                WrapText = true,
                NumberFormat = "@"
            };
        }

        /// <summary>
        /// Запуск процесса выгрузки данных в MS Excel
        /// </summary>
        /// <param name="exportName">Имя создаваемого файла</param>
        /// <param name="token">Токен для управления состоянием выгрузки</param>
        /// <returns>Результат начала в MS Excel</returns>
        public ExportProcessResult BeginExport(string exportName, CancellationToken token)
        {
            // A blank name is rejected with an exception before any state changes, so _inProgress
            // stays false.
            if (string.IsNullOrWhiteSpace(exportName))
            {
                throw new ArgumentNullException("exportName");
            }

            var result = new ExportProcessResult { Result = ExportProcessResultType.Ok };

            // A cancelled token returns Cancel without touching the flag, the key or the open
            // writer.
            if (token.IsCancellationRequested)
            {
                result.Result = ExportProcessResultType.Cancel;
                result.Message = CANCEL_EXPORT_MESSAGE;
                return result;
            }

            // Only one export may be open at a time. A second BeginExport before EndExport returns
            // Error naming the file already in use.
            if (_inProgress)
            {
                result.Result = ExportProcessResultType.Error;
                result.Message = string.Format(ERROR_START_EXPORT_IN_PROGRESS, this.CurrentExportKey);
                return result;
            }

            // The flag is set before any step that can fail and is not cleared on the error
            // returns below. After a failed start, EndExport must still be called before the next
            // BeginExport.
            _inProgress = true;

            try
            {
                if (this.OnReplaceForbiddenCharacters != null)
                {
                    // The handler receives the name and string.Empty as its second argument, and
                    // its result feeds the file-name generator.
                    exportName = OnReplaceForbiddenCharacters.Invoke(exportName, string.Empty);
                }
                // Gives a truncated, deduplicated name with its extension: "Balance" becomes
                // "Balance.xlsx", or "Balance(1).xlsx" if that file already exists in the export
                // folder.
                var fileName = ExportFileNameGenerator(exportName);

                // The folder is checked before the key is recorded, so an exception here leaves
                // CurrentExportKey at its previous value.
                DirectoryOperations.CheckExistsDirectory(this.ExportFolderPath, true);
                
                // The key is the bare file name. The returned result does not carry it, so callers
                // read it from CurrentExportKey, and ProcessExport requires this exact value.
                this.CurrentExportKey = fileName;

                // Disposes any writer left over from an earlier export before a new file is
                // opened.
                this.DisposeCurrentExportSettings();

                string message;
                // On failure, the message built by GenerateNewSettings is handed back unchanged,
                // with Error as the result.
                if (!this.GenerateNewSettings(fileName, this.CombineFileFullPath(fileName), out message))
                {
                    result.Result = ExportProcessResultType.Error;
                    result.Message = message;
                    
                    return result;
                }

                // Columns are defined before the header row, and both come before any data row.
                // The formatted branch adds widths per column group and cell styles; the plain one
                // uses equal widths and no styles.
                if (this._useFormat)
                {
                    this.GenerateColumnsFormat();
                    this.GenerateHeaderRowWithFormat();
                }
                else
                {
                    this.GenerateColumns();
                    this.GenerateHeaderRow();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The caller receives a generic message that
                // carries the export name instead.
                Logger.Log.Error(string.Format("{0} erportName: {1} Ошибка: {2}", ERROR_BEGIN_EXPORT, exportName, ex.Message));

                result.Result = ExportProcessResultType.Error;
                result.Message = string.Format("{0} Выгрузка для {1}", ERROR_BEGIN_EXPORT, exportName);
            }

            return result;
        }

        /// <summary>
        /// Формирование новых параметров выгрузки данных в MS Excel
        /// </summary>
        /// <param name="fileName">Имя создаваемого файла для выгрузки</param>
        /// <param name="fileNameFullPath">Полный путь создаваемого файла для выгрузки</param>
        /// <param name="message">Соообщение о результате формирования параметров выгрузки в MS Excel</param>
        /// <returns>Индикатор успешности формирования параметров выгрузки в MS Excel</returns>
        private bool GenerateNewSettings(string fileName, string fileNameFullPath, out string message)
        {
            // The out message stays empty when every step succeeds.
            message = string.Empty;

            var exportSettings = new SpreadsheetStreamingSettings();

            try
            {
                // File.OpenWrite opens or creates the file without truncating it. The name
                // reaching here has already been chosen by ModifyExistFileName so that it does not
                // match a file in the folder.
                exportSettings.FileStream = File.OpenWrite(fileNameFullPath);
            }
            catch (UnauthorizedAccessException unauthEx)
            {
                // Access denial gets its own message, which names the folder rather than the full
                // file path.
                Logger.Log.Error(string.Format("{0} fileNameFullPath: {1} Ошибка {2}", ERROR_CREATE_EXPORT_FILE, fileNameFullPath, unauthEx.Message));
                message = string.Format("{0} {1}", ERROR_WRIGHT_ASSECC_EXPORT_FOLDER, this.ExportFolderPath);

                return false;
            }
            catch (Exception ex)
            {
                // Any other failure to open, such as an invalid path, reports the full file path.
                Logger.Log.Error(string.Format("{0} fileNameFullPath: {1} Ошибка {2}", ERROR_CREATE_EXPORT_FILE, fileNameFullPath, ex.Message));
                message = string.Format("{0} {1}", ERROR_CREATE_EXPORT_FILE, fileNameFullPath);

                return false;
            }

            try
            {
                // The workbook exporter writes into the stream just opened and holds a single
                // worksheet. Every row of this file goes to that sheet.
                exportSettings.WorkbookExporter = SpreadExporter.CreateWorkbookExporter(SpreadDocumentFormat.Xlsx, exportSettings.FileStream);
                exportSettings.WorksheetExporter = exportSettings.WorkbookExporter.CreateWorksheetExporter("Лист 1");
                // Fresh format objects are built for each file, so every split file gets its own
                // copies.
                exportSettings.HeaderRowCellFormat = GetHeaderRowCellFormat();
                exportSettings.TableRowNumberCellFormat = GetTableRowNumberCellFormat();
                exportSettings.TableRowTextCellFormat = GetTableRowTextCellFormat();
                exportSettings.TableRowValueFactCellFormat = GetTableRowValueFactCellFormat();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(string.Format("{0}. Папка для выгрузки {1} Ошибка {2}", ERROR_CREATE_EXPORT_SETTINGS, fileNameFullPath, ex.Message));
                message = string.Format("{0}. Папка для выгрузки {1}", ERROR_CREATE_EXPORT_SETTINGS, fileNameFullPath);

                return false;
            }

            // The settings become current only when every step has succeeded. On any false return,
            // CurrentExportSettings keeps whatever it held before.
            this.CurrentExportSettings = exportSettings;

            return true;
        }

        /// <summary>
        /// Определение полного пути файла выгрузки
        /// </summary>
        /// <param name="fileName">Имя файла, который необходимо выгрузить</param>
        /// <returns>Полный путь файла выгрузки</returns>
        private string CombineFileFullPath(string fileName)
        {
            // Joins with a literal backslash: folder "Export" and "Bal.xlsx" give
            // "Export\Bal.xlsx".
            return string.Format("{0}\\{1}", this.ExportFolderPath, fileName);
        }

        /// <summary>
        /// Определение формата колонок MS Excel для выгрузки
        /// </summary>
        private void GenerateColumnsFormat()
        {
            var exportSettings = this.CurrentExportSettings;

            // Widths follow the same index ranges as the row writers. With 3 hierarchy levels and
            // 4 periods (11 columns), index 0 gets 55px, 1–3 get 400px, 4–7 get 150px and 8–10 get
            // 100px.
            for (var i = 0; i < this._columnsMaxCount; i++)
            {
                var width = 0;

                if (i == 0) // номер строки
                {
                    width = 55;
                }
                else if (i > 0 && i <= this._hierarchyLevelsMaxCount) // иерархия
                {
                    width = 400;
                }
                else if (i > this._hierarchyLevelsMaxCount && i < this._columnsMaxCount - 3) // период
                {
                    width = 150;
                }
                else // остальные столбцы
                {
                    width = 100;
                }

                // Each column exporter describes the next sheet column in turn and is disposed at
                // once, so the loop index matches the sheet column.
                using (var columnExporter = exportSettings.WorksheetExporter.CreateColumnExporter())
                {
                    columnExporter.SetWidthInPixels(width);
                }
            }
        }

        /// <summary>
        /// Определение колонок MS Excel для выгрузки
        /// </summary>
        private void GenerateColumns()
        {
            var exportSettings = this.CurrentExportSettings;

            // Without formatting, every column gets the same 50px width, in the same count as the
            // formatted layout.
            for (var i = 0; i < this._columnsMaxCount; i++)
            {
                using (var columnExporter = exportSettings.WorksheetExporter.CreateColumnExporter())
                {
                    columnExporter.SetWidthInPixels(50);
                }
            }
        }

        /// <summary>
        /// Генерация формата строк MS Excel для выгрузки
        /// </summary>
        /// <param name="exportedRow">Строка для выгрузки</param>
        private void GenerateRowWithFormat(ExportToExcelRow exportedRow)
        {
            // Writes one data row whose cells line up with the header. There are exactly
            // _columnsMaxCount cells when the number of past values on the fact equals the number
            // of other periods.
            var exportSettings = this.CurrentExportSettings;

            // Fact fields are read up front, so a row whose Fact is null throws here, and
            // ProcessExport turns that into an Error result.
            var formatType = exportedRow.Fact.FormatType;
            var formatValue = exportedRow.Fact.FormatValue;
            var unit = exportedRow.Fact.Unit;
            var pastValues = exportedRow.Fact.PastValues;


            // Disposing the row exporter at the end of the using block ends the row. Each cell
            // exporter is likewise disposed before the next one is created, which keeps cells in
            // column order.
            using (var rowExporter = exportSettings.WorksheetExporter.CreateRowExporter())
            {
                for (var i = 0; i < this._columnsMaxCount; i++)
                {
                    if (i == 0) // номер строки
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            // Index is the row's position within the current file; after a split,
                            // ProcessExport resets it to 1.
                            cell.SetValue(exportedRow.Index);
                            cell.SetFormat(exportSettings.TableRowNumberCellFormat);
                        }
                    }
                    else if (i > 0 && i <= this._hierarchyLevelsMaxCount) // иерархия
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            // HierarchyLevels is keyed by column index starting at 1. Missing
                            // levels give blank cells so that the following columns keep their
                            // place.
                            if (exportedRow.HierarchyLevels.ContainsKey(i))
                            {
                                cell.SetValue(exportedRow.HierarchyLevels[i]);
                            }
                            else
                            {
                                cell.SetValue(string.Empty);
                            }

                            cell.SetFormat(exportSettings.TableRowTextCellFormat);
                        }
                    }
                    else if (i > this._hierarchyLevelsMaxCount && i < this._columnsMaxCount - 3) // период
                    {
                        // The whole period block is written in one pass of the outer loop,
                        // advancing i once per cell. Trace with 4 periods entering at i=4: current
                        // value (i=5), additional value (i=6), two past values (i=7, i=8). The
                        // decrement below then gives 7, and the outer i++ lands on 8, the first
                        // trailing column.
                        for (var j = 0; j < this._periodColumsCount; j++)
                        {
                            if (j == 0) // период 
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    // Null Value objects and blank or whitespace values give an
                                    // empty cell and never reach SetCellValue.
                                    var currentValue = exportedRow.Fact.Value?.Value;

                                    if (string.IsNullOrWhiteSpace(currentValue?.ToString()))
                                    {
                                        cell.SetValue(string.Empty);
                                    }
                                    else
                                    {
                                        this.SetCellValue(cell, currentValue, exportedRow.Fact.Value.ElType,
                                            exportedRow.Fact.EnumItems);
                                    }

                                    cell.SetFormat(exportSettings.TableRowValueFactCellFormat);
                                }

                                // Moves i past the cell just written so that the block's final
                                // decrement balances out.
                                i++;
                            }
                            else if (j == 1 && this.CurrentAdditionalContextPeriod != null) // дополнительный период
                            {
                                // Written only when an additional period was configured. Otherwise
                                // j=1 falls through to the past-values branch, and past values
                                // start in the second period column.
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    var currentValue = exportedRow.Fact.AdditionalValue?.Value;

                                    if (string.IsNullOrWhiteSpace(currentValue?.ToString()))
                                    {
                                        cell.SetValue(string.Empty);
                                    }
                                    else
                                    {
                                        this.SetCellValue(cell, currentValue, exportedRow.Fact.AdditionalValue.ElType,
                                            exportedRow.Fact.EnumItems);
                                    }

                                    cell.SetFormat(exportSettings.TableRowValueFactCellFormat);
                                }

                                i++;
                            }
                            else // прошлые периоды
                            {
                                // All past values are written in one go, and j advances with them,
                                // so the for loop ends after this branch. The count of PastValues,
                                // not of OtherContextPeriods, decides how many cells appear.
                                foreach (var pastValue in pastValues)
                                {
                                    using (var cell = rowExporter.CreateCellExporter())
                                    {
                                        var currentValue = pastValue.Value?.Value;

                                        if (string.IsNullOrWhiteSpace(currentValue?.ToString()))
                                        {
                                            cell.SetValue(string.Empty);
                                        }
                                        else
                                        {
                                            // Past values are looked up in the same EnumItems map
                                            // as the current value.
                                            this.SetCellValue(cell, currentValue, pastValue.Value.ElType, exportedRow.Fact.EnumItems);
                                        }

                                        cell.SetFormat(exportSettings.TableRowValueFactCellFormat);
                                    }

                                    j++;
                                    i++;
                                }
                            }
                        }

                        // Undoes the last increment so that the outer loop's own i++ moves onto
                        // the first trailing column instead of skipping it.
                        i--;
                    }
                    else
                    {
                        // The last three columns have fixed positions counted from the end: scale
                        // label, scale value, then unit.
                        if (i == this._columnsMaxCount - 3) // разрядность
                        {
                            var exportedFormatType = string.Empty;
                            // The label is written only when the fact has a format type. The
                            // type's own value is never written, only the fixed text also used in
                            // the header.
                            if (formatType.HasValue)
                            {
                                exportedFormatType = "Разрядность";
                            }
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue(exportedFormatType);
                                cell.SetFormat(exportSettings.TableRowTextCellFormat);
                            }
                        }
                        else if (i == this._columnsMaxCount - 2) // collFormatValue
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                // The value needs both a format type and a format value; if either
                                // is missing, the cell is empty.
                                if (formatType.HasValue && formatValue.HasValue)
                                {
                                    cell.SetValue(formatValue.Value);
                                }
                                else
                                {
                                    cell.SetValue(string.Empty);
                                }

                                cell.SetFormat(exportSettings.TableRowNumberCellFormat);
                            }
                        }
                        else if (i == this._columnsMaxCount - 1) // единица измерения
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                if (unit != null)
                                {
                                    // The unit's Id is written upper-cased; a fact without a unit
                                    // gets an empty cell.
                                    cell.SetValue(unit.Id.ToUpper());
                                }
                                else
                                {
                                    cell.SetValue(string.Empty);
                                }

                                cell.SetFormat(exportSettings.TableRowTextCellFormat);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Генерация строк MS Excel для выгрузки
        /// </summary>
        /// <param name="exportedRow">Строка для выгрузки</param>
        private void GenerateRow(ExportToExcelRow exportedRow)
        {
            // Same layout and column walk as GenerateRowWithFormat, but the cells get no formats.
            // Any change to the column order must be made in both row writers and in both header
            // writers.
            var exportSettings = this.CurrentExportSettings;

            var formatType = exportedRow.Fact.FormatType;
            var formatValue = exportedRow.Fact.FormatValue;
            var unit = exportedRow.Fact.Unit;
            var pastValues = exportedRow.Fact.PastValues;

            using (var rowExporter = exportSettings.WorksheetExporter.CreateRowExporter())
            {
                for (var i = 0; i < this._columnsMaxCount; i++)
                {
                    if (i == 0) // номер строки
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            // Index is the row's position within the current file, reset to 1 by
                            // ProcessExport when a new file starts.
                            cell.SetValue(exportedRow.Index);
                        }
                    }
                    else if (i > 0 && i <= this._hierarchyLevelsMaxCount) // иерархия
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            // HierarchyLevels is keyed by column index from 1, and gaps stay blank
                            // so later columns keep their place.
                            if (exportedRow.HierarchyLevels.ContainsKey(i))
                            {
                                cell.SetValue(exportedRow.HierarchyLevels[i]);
                            }
                            else
                            {
                                cell.SetValue(string.Empty);
                            }
                        }
                    }
                    else if (i > this._hierarchyLevelsMaxCount && i < this._columnsMaxCount - 3) // период
                    {
                        // The period block advances i once per cell written and ends with a
                        // decrement, so the outer i++ lands on the first trailing column.
                        for (var j = 0; j < this._periodColumsCount; j++)
                        {
                            if (j == 0) // период 
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    var currentValue = exportedRow.Fact.Value?.Value;

                                    if (string.IsNullOrWhiteSpace(currentValue?.ToString()))
                                    {
                                        cell.SetValue(string.Empty);
                                    }
                                    else
                                    {
                                        this.SetCellValue(cell, currentValue, exportedRow.Fact.Value.ElType,
                                            exportedRow.Fact.EnumItems);
                                    }
                                }

                                i++;
                            }
                            else if (j == 1 && this.CurrentAdditionalContextPeriod != null) // дополнительный период
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    var currentValue = exportedRow.Fact.AdditionalValue?.Value;

                                    if (string.IsNullOrWhiteSpace(currentValue?.ToString()))
                                    {
                                        cell.SetValue(string.Empty);
                                    }
                                    else
                                    {
                                        this.SetCellValue(cell, currentValue, exportedRow.Fact.AdditionalValue.ElType,
                                            exportedRow.Fact.EnumItems);
                                    }
                                }

                                i++;
                            }
                            else // прошлые периоды
                            {
                                // The cell count here follows PastValues. It must match the number
                                // of other periods in the header for the trailing columns to line
                                // up.
                                foreach (var pastValue in pastValues)
                                {
                                    using (var cell = rowExporter.CreateCellExporter())
                                    {
                                        var currentValue = pastValue.Value?.Value;

                                        if (string.IsNullOrWhiteSpace(currentValue?.ToString()))
                                        {
                                            cell.SetValue(string.Empty);
                                        }
                                        else
                                        {
                                            this.SetCellValue(cell, currentValue, pastValue.Value.ElType, exportedRow.Fact.EnumItems);
                                        }
                                    }

                                    j++;
                                    i++;
                                }
                            }
                        }

                        // Undoes the last increment so that the outer loop's i++ reaches the first
                        // trailing column.
                        i--;
                    }
                    else
                    {
                        // The final three columns, counted from the end, hold the scale label, the
                        // scale value and the unit.
                        if (i == this._columnsMaxCount - 3) // разрядность
                        {
                            var exportedFormatType = string.Empty;
                            if (formatType.HasValue)
                            {
                                exportedFormatType = "Разрядность";
                            }
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue(exportedFormatType);
                            }
                        }
                        else if (i == this._columnsMaxCount - 2) // collFormatValue
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                // The scale value appears only when both the format type and the
                                // format value are present.
                                if (formatType.HasValue && formatValue.HasValue)
                                {
                                    cell.SetValue(formatValue.Value);
                                }
                                else
                                {
                                    cell.SetValue(string.Empty);
                                }
                            }
                        }
                        else if (i == this._columnsMaxCount - 1) // единица измерения
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                if (unit != null)
                                {
                                    cell.SetValue(unit.Id.ToUpper());
                                }
                                else
                                {
                                    cell.SetValue(string.Empty);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Генерация заголовка с форматом таблицы MS Excel для выгрузки
        /// </summary>
        private void GenerateHeaderRowWithFormat()
        {
            // Writes the single header row, using the same index walk as the data rows, so header
            // and data cells line up column for column.
            var exportSettings = this.CurrentExportSettings;

            using (var rowExporter = exportSettings.WorksheetExporter.CreateRowExporter())
            {
                for (var i = 0; i < this._columnsMaxCount; i++)
                {
                    if (i == 0)
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            cell.SetValue("№ п/п");
                            cell.SetFormat(exportSettings.HeaderRowCellFormat);
                        }
                    }
                    else if (i > 0 && i <= this._hierarchyLevelsMaxCount)
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            // Hierarchy headers are numbered from 1, matching the keys used in
                            // HierarchyLevels.
                            cell.SetValue($"Уровень иерархии {i}");
                            cell.SetFormat(exportSettings.HeaderRowCellFormat);
                        }
                    }
                    else if (i > this._hierarchyLevelsMaxCount && i < this._columnsMaxCount - 3)
                    {
                        for (var j = 0; j < this._periodColumsCount; j++)
                        {
                            if (j == 0)
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    // The current period's heading is its start and end dates as
                                    // dd.MM.yyyy joined by " - ". CurrentContextPeriod must be
                                    // non-null when the header is written.
                                    cell.SetValue(this.CurrentContextPeriod.StartDate.ToString(DATE_STRING_FORMAT) + " - " + this.CurrentContextPeriod.EndDate.ToString(DATE_STRING_FORMAT));
                                    cell.SetFormat(exportSettings.HeaderRowCellFormat);
                                }

                                i++;
                            }
                            else if (j == 1 && this.CurrentAdditionalContextPeriod != null)
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    // Written only when an additional period exists, mirroring the
                                    // data rows.
                                    cell.SetValue(this.CurrentAdditionalContextPeriod.StartDate.ToString(DATE_STRING_FORMAT) + " - " + this.CurrentAdditionalContextPeriod.EndDate.ToString(DATE_STRING_FORMAT));
                                    cell.SetFormat(exportSettings.HeaderRowCellFormat);
                                }

                                i++;
                            }
                            else
                            {
                                // Other periods are titled by Name and enumerated here live, while
                                // the column count was fixed from the same collection at
                                // construction. The collection must not change in between.
                                foreach (var otherContextPeriod in this.OtherContextPeriods)
                                {
                                    using (var cell = rowExporter.CreateCellExporter())
                                    {
                                        cell.SetValue(otherContextPeriod.Name);
                                        cell.SetFormat(exportSettings.HeaderRowCellFormat);
                                    }

                                    j++;
                                    i++;
                                }
                            }
                        }

                        // Balances the last increment so that the outer loop's i++ lands on the
                        // first trailing column.
                        i--;
                    }
                    else
                    {
                        // The trailing headers are fixed texts for the scale label, the scale
                        // value and the unit.
                        if (i == this._columnsMaxCount - 3)
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue("Разрядность");
                                cell.SetFormat(exportSettings.HeaderRowCellFormat);
                            }
                        }
                        else if (i == this._columnsMaxCount - 2)
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue("Величина атрибута Разрядности");
                                cell.SetFormat(exportSettings.HeaderRowCellFormat);
                            }
                        }
                        else if (i == this._columnsMaxCount - 1)
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue("Единица измерения");
                                cell.SetFormat(exportSettings.HeaderRowCellFormat);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Генерация заголовка таблицы MS Excel для выгрузки
        /// </summary>
        private void GenerateHeaderRow()
        {
            // Unformatted twin of GenerateHeaderRowWithFormat, with identical titles and the same
            // column walk.
            var exportSettings = this.CurrentExportSettings;

            using (var rowExporter = exportSettings.WorksheetExporter.CreateRowExporter())
            {
                for (var i = 0; i < this._columnsMaxCount; i++)
                {
                    if (i == 0)
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            cell.SetValue("№ п/п");
                        }
                    }
                    else if (i > 0 && i <= this._hierarchyLevelsMaxCount)
                    {
                        using (var cell = rowExporter.CreateCellExporter())
                        {
                            cell.SetValue($"Уровень иерархии {i}");
                        }
                    }
                    else if (i > this._hierarchyLevelsMaxCount && i < this._columnsMaxCount - 3)
                    {
                        for (var j = 0; j < this._periodColumsCount; j++)
                        {
                            if (j == 0)
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    // Same date-range heading as the formatted header, which again
                                    // needs a non-null CurrentContextPeriod.
                                    cell.SetValue(this.CurrentContextPeriod.StartDate.ToString(DATE_STRING_FORMAT) + " - " + this.CurrentContextPeriod.EndDate.ToString(DATE_STRING_FORMAT));
                                }

                                i++;
                            }
                            else if (j == 1 && this.CurrentAdditionalContextPeriod != null)
                            {
                                using (var cell = rowExporter.CreateCellExporter())
                                {
                                    cell.SetValue(this.CurrentAdditionalContextPeriod.StartDate.ToString(DATE_STRING_FORMAT) + " - " + this.CurrentAdditionalContextPeriod.EndDate.ToString(DATE_STRING_FORMAT));
                                }

                                i++;
                            }
                            else
                            {
                                // Other period titles are read from the collection again; its size
                                // must match the count taken at construction.
                                foreach (var otherContextPeriod in this.OtherContextPeriods)
                                {
                                    using (var cell = rowExporter.CreateCellExporter())
                                    {
                                        cell.SetValue(otherContextPeriod.Name);
                                    }

                                    j++;
                                    i++;
                                }
                            }
                        }

                        // Balances the last increment in the period block before the outer i++.
                        i--;
                    }
                    else
                    {
                        if (i == this._columnsMaxCount - 3)
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue("Разрядность");
                            }
                        }
                        else if (i == this._columnsMaxCount - 2)
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue("Величина атрибута Разрядности");
                            }
                        }
                        else if (i == this._columnsMaxCount - 1)
                        {
                            using (var cell = rowExporter.CreateCellExporter())
                            {
                                cell.SetValue("Единица измерения");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Определение значений ячейки в зависимости от типа исходных данных
        /// </summary>
        /// <param name="cell">Адрес ячейки</param>
        /// <param name="value">Исходное значение</param>
        /// <param name="elType">Тип исходного значения</param>
        /// <param name="enumItems">Список значений для типового значения</param>
        private void SetCellValue(ICellExporter cell, object value, TaxonomyReader.XsdType elType, Dictionary<string, string> enumItems)
        {
            // Picks the cell content by XSD type. Dates and date-times become fixed-format text,
            // numeric types become a double when they parse, strings and enumerations become
            // mapped text, and anything else falls back to ToString.
            switch (elType)
            {
                case TaxonomyReader.XsdType.Date:
                case TaxonomyReader.XsdType.DateItemType:
                {
                    // Convert.ToDateTime parses strings with the current culture. A value that is
                    // not a date throws, and ProcessExport reports Error for the row.
                    cell.SetValue(Convert.ToDateTime(value).ToString(DATE_STRING_FORMAT));
                    break;
                }
                case TaxonomyReader.XsdType.DateTime:
                case TaxonomyReader.XsdType.DateTimeItemType:
                {
                    // Date-times keep seconds, e.g. dd.MM.yyyy HH:mm:ss; parsing follows the same
                    // current-culture rule as plain dates.
                    cell.SetValue(Convert.ToDateTime(value).ToString(DATE_TIME_STRING_FORMAT));
                    break;
                }
                case TaxonomyReader.XsdType.Double:
                case TaxonomyReader.XsdType.Int:
                case TaxonomyReader.XsdType.Integer:
                case TaxonomyReader.XsdType.Decimal:
                case TaxonomyReader.XsdType.Long:
                case TaxonomyReader.XsdType.Float:
                case TaxonomyReader.XsdType.MonetaryItemType:
                case TaxonomyReader.XsdType.DecimalItemType:
                case TaxonomyReader.XsdType.SharesItemType:
                case TaxonomyReader.XsdType.IntegerItemType:
                {
                    var stringValue = value.ToString();
                    double dValue;

                    // With the invariant culture and the styles above, "1234.5" and "-1.2E3"
                    // become numbers (1234.5 and -1200). "1 234,5" and "1,234" fail and are
                    // written as their original text.
                    if (double.TryParse(value.ToString(), _numberStyles, _cultureInfo, out dValue))
                    {
                        cell.SetValue(dValue);
                    }
                    else
                    {
                        cell.SetValue(stringValue);
                    }

                    break;
                }
                case TaxonomyReader.XsdType.String:
                case TaxonomyReader.XsdType.EnumerationItemType:
                {
                    var stringValue = value.ToString();

                    // String values are mapped through the enum map. A value that has no key
                    // in enumItems, or a null map, is written as its original text.
                    var enumVal = enumItems != null && enumItems.ContainsKey(stringValue)
                        ? enumItems[stringValue]
                        : stringValue;

                    cell.SetValue(enumVal);
                    break;
                }
                case TaxonomyReader.XsdType.Boolean:
                case TaxonomyReader.XsdType.BooleanItemType:
                {
                    // Booleans are written as text, e.g. "True" for a bool true, not as Excel
                    // boolean cells.
                    cell.SetValue(Convert.ToString(value));
                    break;
                }
                default:
                {
                    // Types not listed above are written as plain text.
                    cell.SetValue(value.ToString());
                    break;
                }
            }
        }

        /// <summary>
        /// Проверка существования файла по его имени
        /// </summary>
        /// <param name="fileName">Имя файла</param>
        /// <returns>Если true - файл уже существует, иначе - false</returns>
        private bool CheckExistFile(string fileName)
        {
            // Looks only in the export folder, using the same path join as file creation.
            return File.Exists(this.CombineFileFullPath(fileName));
        }

        /// <summary>
        /// Обработка выгрузки строки в MS Excel
        /// </summary>
        /// <param name="exportKey">Ключ процесса выгрузки</param>
        /// <param name="row">Строка таблицы для выфгрузки</param>
        ///  <param name="token">Токен для управления процессом выгрузки</param>
        /// <returns>Результат обработки строки в MS Excel</returns>
        public ExportProcessResult ProcessExport(string exportKey, ExportToExcelRow row, CancellationToken token)
        {
            // Argument checks throw instead of returning a result. The key must equal
            // CurrentExportKey exactly, with case-sensitive ordinal comparison.
            if (string.IsNullOrWhiteSpace(exportKey))
            {
                throw new ArgumentNullException("exportKey");
            }

            if (!this.CurrentExportKey.Equals(exportKey))
            {
                throw new ArgumentException("Неверное значение текущего ключа для выгрузки", exportKey);
            }

            if (row == null)
            {
                throw new ArgumentNullException("row");
            }

            var result = new ExportProcessResult { Result = ExportProcessResultType.Ok };

            // A cancelled token returns Cancel before anything is written and leaves the current
            // file open.
            if (token.IsCancellationRequested)
            {
                result.Result = ExportProcessResultType.Cancel;
                result.Message = CANCEL_EXPORT_MESSAGE;
                return result;
            }

            // Rows arriving after EndExport get NotInProgress and are not written.
            if (!this._inProgress)
            {
                result.Result = ExportProcessResultType.NotInProgress;
                result.Message = ERROR_PROCESS_EXPORT_NOT_IN_PROGRESS;

                return result;
            }

            try
            {
                // The split test is strictly greater than: with a limit of 1000, row 1000 stays in
                // the current file and row 1001 opens the next file as its row 1.
                if (row.Index > this._rowsMaxCount)
                {
                    // The finished name is recorded before the new one is generated, because the
                    // generator counts ExportedKeys to choose the next "_n" suffix.
                    this.ExportedKeys.Add(this.CurrentExportKey);
                    // Trace: first file "Bal_Sheet.xlsx" gives "Bal_Sheet_2.xlsx". At the next
                    // split ExportedKeys holds two names, the "_2" is stripped, and the count of
                    // keys containing "Bal_Sheet" (2) plus one gives "Bal_Sheet_3.xlsx".
                    var newExportKey = exportKey = this.CurrentExportKey = ExportFileNameNewVersionGenerator(exportKey);

                    // The row object itself is renumbered, and the result carries index 1 and the
                    // new key. The caller must send later rows with that key and with indices
                    // counting on from 1.
                    row.Index = 1;

                    result.RowIndex = 1;
                    result.Result = ExportProcessResultType.RowIndexChanged;
                    result.ExportKey = newExportKey;

                    // Disposing the old exporters and stream before opening the next file finishes
                    // and closes the file that reached the limit.
                    this.DisposeCurrentExportSettings();

                    string message;
                    if (!this.GenerateNewSettings(this.CurrentExportKey, this.CombineFileFullPath(this.CurrentExportKey), out message))
                    {
                        result.Result = ExportProcessResultType.Error;
                        result.Message = message;

                        return result;
                    }

                    // Each new file repeats the column definitions and header row before the
                    // carried-over row is written.
                    if (this._useFormat)
                    {
                        this.GenerateColumnsFormat();
                        this.GenerateHeaderRowWithFormat();
                    }
                    else
                    {
                        this.GenerateColumns();
                        this.GenerateHeaderRow();
                    }
                }
                else
                {
                    result.Result = ExportProcessResultType.Ok;
                }

                // The row, renumbered or not, is written to whichever file is current at this
                // point.
                if (this._useFormat)
                {
                    this.GenerateRowWithFormat(row);
                }
                else
                {
                    this.GenerateRow(row);
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised while writing, including a failed split, come back as Error
                // with only the exception message, and nothing is logged here.
                result.Result = ExportProcessResultType.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Окончание выгрузки данных в MS Excel
        /// </summary>
        public void EndExport()
        {
            // Only clears the flag. The current file's exporters and stream stay open until
            // Dispose or the next BeginExport disposes them, so Dispose must be called for the
            // last file to be closed.
            _inProgress = false;
        }

        /// <summary>
        /// Формирование имени файла выгрузки для данного лейбла
        /// </summary>
        /// <param name="lable">Лейбл отчёта</param>
        /// <returns>Имя файла отчёта для выгрузки с учётом условия не дублирования имён</returns>
        private string ExportFileNameGenerator(string lable)
        {
            // The label is truncated to the configured length. Then "_n" is added when earlier
            // keys contain it, ".xlsx" is added, and the name is checked against files already on
            // disk.
            if (string.IsNullOrWhiteSpace(lable))
            {
                throw new ArgumentNullException("lable");
            }

            var sb = new StringBuilder();

            // With the default length of 20, a 30-character label keeps its first 20 characters.
            if (lable.Length > this._exportRoleNameMaxLength)
            {
                sb.Append(lable.Substring(0, this._exportRoleNameMaxLength));
            }
            else
            {
                sb.Append(lable);
            }

            // предупреждение, если имя уже существует в выгрузке
            int currentExportKeyDoubleCount = this.ExportedKeys.Count(f => f.Contains(sb.ToString()));
            // The match is by substring, so any earlier key that contains the truncated name
            // counts. Keys "Bal.xlsx" and "Balance.xlsx" both count for "Bal", giving "Bal_3".
            if (currentExportKeyDoubleCount > 0)
            {
                currentExportKeyDoubleCount++;
                sb.Append(string.Format("_{0}", currentExportKeyDoubleCount));
            }

            sb.Append($".{EXPORT_FILE_EXTENSION}");
            // The "_n" suffix comes from ExportedKeys, then the disk check may still add "(n)"
            // after it, e.g. "Bal_2(1).xlsx".
            return this.ModifyExistFileName(sb.ToString());
        }

        /// <summary>
        /// Генерация имени нового файла для файла выгрузки
        /// </summary>
        /// <param name="fileName">Имя файла, который необходимо выгрузить</param>
        /// <returns>Имя нового файла выгрузки</returns>
        private string ExportFileNameNewVersionGenerator(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException("fileName");
            }

            // The extension is stripped, and the "_n" of a numbered file (the first file has none)
            // before the name is regenerated. For example, "Bal_Sheet.xlsx" becomes "Bal_Sheet"
            // and "Bal_Sheet_2.xlsx" too, which is then re-suffixed from the count of exported keys.
            var name = this.ExcludeStringItemAterEndSplitter(fileName, '.');
            // While only one key is recorded, the name is kept whole, so an underscore that
            // belongs to the report name survives the first split.
            return ExportFileNameGenerator(this.ExportedKeys.Count > 1 ? this.ExcludeStringItemAterEndSplitter(name, '_') : name);
        }

        /// <summary>
        /// Исключение подстроки, следующей за заданной подстройкой
        /// </summary>
        /// <param name="str">Строковая переменная, со строкой из которой нужно исключить подстроку</param>
        /// <param name="splitter">Символ-разделитель</param>
        /// <returns>Строку без исключения требуемой подстроки</returns>
        private string ExcludeStringItemAterEndSplitter(string str, char splitter)
        {
            // Drops the text after the last splitter, and the splitter itself. "a.b.xlsx" with '.'
            // gives "a.b", and "Bal_Sheet_2" with '_' gives "Bal_Sheet"; a string without the
            // splitter is returned unchanged.
            var split = str.Split(splitter);
            if (split.Length > 1)
            {
                var result = new StringBuilder();
                for (int i = 0; i < split.Length - 1; i++)
                {
                    // The splitter is put back only between kept parts, never before the first
                    // one.
                    if (result.Length == 0)
                    {
                        result.Append(split[i]);
                    }
                    else
                    {
                        result.AppendFormat("{0}{1}", splitter, split[i]);
                    }
                }

                return result.ToString();
            }
            else
            {
                return str;
            }
        }

        /// <summary>
        /// Модификация имени файла, уже существующего
        /// </summary>
        /// <param name="fileName">Проверяемое имя файла</param>
        /// <returns>Имя файла</returns>
        protected string ModifyExistFileName(string fileName)
        {
            var tempFileName = fileName;
            var fileNumber = 0;
            // если это уже существует в выгрузке, то файл будет следующего (сгенерированного) поколения.
            var fileNameWithotFileExtension = ExcludeStringItemAterEndSplitter(tempFileName, '.');

            // Probes the folder until a free name is found: if "Bal.xlsx" and "Bal(1).xlsx" exist,
            // the result is "Bal(2).xlsx". Numbering always starts again from the name without its
            // extension.
            while (this.CheckExistFile(tempFileName))
            {
                fileNumber++;
                tempFileName = $"{fileNameWithotFileExtension}({fileNumber}).{EXPORT_FILE_EXTENSION}";
            }

            return tempFileName;
        }

        /// <summary>
        /// Освобождение связи со всеми объектами библиотеки
        /// </summary>
        public void Dispose()
        {
            // Clears the recorded keys, so suffix counting starts over, and then disposes the
            // current writer.
            if (this.ExportedKeys != null)
            {
                this.ExportedKeys.Clear();
            }
            
            this.DisposeCurrentExportSettings();
        }

        /// <summary>
        /// Освобождение студфн от текущих параметров выгрузки в MS Excel
        /// </summary>
        private void DisposeCurrentExportSettings()
        {
            // Disposes from the inside out: the worksheet before the workbook that holds it, and
            // both before the stream they write to, so the workbook can finish writing while the
            // stream is still open. CurrentExportSettings itself stays assigned.
            if (this.CurrentExportSettings != null)
            {
                if (this.CurrentExportSettings.WorksheetExporter != null)
                {
                    this.CurrentExportSettings.WorksheetExporter.Dispose();
                }

                if (this.CurrentExportSettings.WorkbookExporter != null)
                {
                    this.CurrentExportSettings.WorkbookExporter.Dispose();
                }

                if (this.CurrentExportSettings.FileStream != null)
                {
                    this.CurrentExportSettings.FileStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Заполнение необходимых свойств при инициализации объекта
        /// </summary>
        private void SetClassProperties()
        {
            // Counts the configured periods: the current one, the additional one and each other
            // period, skipping any that are null.
            var periodCount = 0;

            if (this.CurrentContextPeriod != null)
            {
                periodCount++;
            }

            if (this.CurrentAdditionalContextPeriod != null)
            {
                periodCount++;
            }

            if (this.OtherContextPeriods != null)
            {
                // OtherContextPeriods is counted only once, here; the header writers enumerate it
                // again later.
                foreach (var unused in this.OtherContextPeriods)
                {
                    periodCount++;
                }
            }

            this._periodColumsCount = periodCount;
            // Adds four for the row-number column and the three trailing columns. Three hierarchy
            // levels and 4 periods give 11 columns, with index 8 as the first trailing column.
            this._columnsMaxCount = this._hierarchyLevelsMaxCount + this._periodColumsCount + 4;
        }
    }
}
