/*
 * Turns report data from CSV templates (units, contexts, values, footnotes) or from an XBRL
 * instance into staged CsvValues records, checks them against the taxonomy tree and the package's
 * reporting periods, and then writes the accepted values into the tree's FactValue objects. CSV
 * loading depends on call order. Units come first, so _lDicUnit can remap unit IDs. Contexts come
 * next and fill _lCsvContext. Values resolve both and fill _lCsvValues, and footnotes come last
 * because they cross-check the staged values. An XBRL instance reaches the same staging list
 * through HandleUnits and HandleFacts, and LoadValueNew then runs the second pass for either
 * source. Period decisions are cached in _lCheckDate, durations to auto-create are queued in
 * _PeriodToAdd, and row problems go through MessageInLog, which raises TypeError while the CSV
 * loaders watch a shared CancellationTokenSource.
 */
using log4net;
using CommonServiceLocator;
using Microsoft.VisualBasic.FileIO;
using Welverio.CB.XBRL_Converter.Log;
using Welverio.CB.XBRL_Converter.Services;
using Welverio.CB.XBRL_Converter.ViewModel;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using TaxonomyReader;
using TaxonomyReaderApp;
using System.Collections.ObjectModel;
using Diwen.Xbrl;

namespace Welverio.CB.XBRL_Converter.Model
{
    /// <summary>
    /// The Load* methods hand results to each other through instance fields (unit remap, context
    /// table, staged values, period caches), so a whole load sequence has to run on one instance.
    /// </summary>
    public class ParseCSV
    {
        /// <summary>
        /// Signature for AddPastPeriod; handlers receive each ContextPeriod that CheckDate or
        /// LoadValueNew adds to the package.
        /// </summary>
        public delegate void AddPastPeriodHandler(ContextPeriod context);
        /// <summary>
        /// Target package. It supplies units, the current and additional reporting periods,
        /// ContextPeriods and the footnote link, and receives the new periods and footnotes.
        /// </summary>
        private PackageModel _package;
        private TreeViewTaxonomyBuilder _builder;
        /// <summary>
        /// UI-facing log rows. It may be null, in which case MessageInLog writes only to the text
        /// log.
        /// </summary>
        private ObservableCollection<LogLoadCsv> _LstLogLoadCsv;
        private ObservableCollection<CsvValuesSource> _lstValueCsv;
        
        /// <summary>
        /// Maps a unit ID from the source (CSV Unit ID or XBRL unit id) to the ID of the package
        /// unit with the same measure, but only when the two IDs differ. Value loading looks here
        /// first and falls back to the source ID unchanged.
        /// </summary>
        Dictionary<string, string> _lDicUnit = new Dictionary<string, string>();
        /// <summary>
        /// Parsed contexts keyed by Context ID. Values and footnotes can resolve only contexts
        /// present here, so LoadContextFromCSV must run before them.
        /// </summary>
        Dictionary<string, CsvContext> _lCsvContext = new Dictionary<string, CsvContext>();
        /// <summary>
        /// First-pass output. LoadValueFromCSV and HandleFacts append to it, LoadFootNoteFromCSV
        /// searches it, and LoadValueNew consumes it.
        /// </summary>
        List<CsvValues> _lCsvValues = new List<CsvValues>();
        Dictionary<string, CsvValues> _lCsvValues_EndDate = new Dictionary<string, CsvValues>();
        /// <summary>
        /// Each character of the delimiterCSVValue app setting becomes a separate field delimiter.
        /// The setting must exist, because its value is split into characters when the type is
        /// initialized.
        /// </summary>
        private static char[] delimiterCSV = ConfigurationManager.AppSettings["delimiterCSVValue"].ToCharArray();
        /// <summary>
        /// Cache of period checks, where true means accepted. TestDateFromValue keys it by the
        /// culture's short date string (instant) or "start-end" (duration). CheckDate adds an "s"
        /// or "e" prefix to a date, so its entries do not collide with those keys.
        /// </summary>
        private Dictionary<string, bool> _lCheckDate = new Dictionary<string, bool>();

        /// <summary>
        /// Durations accepted under auto-create that match no existing period, keyed like
        /// _lCheckDate's duration keys. LoadValueNew turns each entry into a new ContextPeriod.
        /// </summary>
        Dictionary<string, Period> _PeriodToAdd = new Dictionary<string, Period>();
        #region Определение
        /// <summary>
        /// Describes one expected template column. Every listed column must appear in the header,
        /// and Required additionally demands a non-empty cell in each data row.
        /// </summary>
        private class FieldCsv
        {
            public string Name { get; set; }
            public Boolean Required { get; set; }
        }
        /// <summary>
        /// The loaders index Content and Unit ID directly, so both columns must exist in the file.
        /// </summary>
        FieldCsv[] needFieldUnit = { new FieldCsv { Name = "Unit ID", Required = true },
         new FieldCsv { Name = "Content", Required = true}} ;
        /// <summary>
        /// Segment and Scenario are optional only as cell values. LoadContextFromCSV still indexes
        /// both columns, so the header must contain them.
        /// </summary>
        FieldCsv[] needFieldContext = { new FieldCsv { Name = "Context ID", Required = true }, 
                                        new FieldCsv { Name = "Period", Required = true},
                                        new FieldCsv { Name = "Identifier", Required = true},
                                        new FieldCsv { Name = "Scheme", Required = true},
                                        new FieldCsv { Name = "Segment", Required = false},
                                        new FieldCsv { Name = "Scenario", Required = false}};
        /// <summary>
        /// LoadValueFromCSV reads every column in this list by name, including the optional ones,
        /// so a missing header column throws inside its row loop.
        /// </summary>
        FieldCsv[] needFieldValue = { new FieldCsv { Name = "Element Label", Required = false }, 
                                        new FieldCsv { Name = "Element URI", Required = true},
                                        new FieldCsv { Name = "Element Name", Required = true},
                                        new FieldCsv { Name = "Value", Required = false},
                                        new FieldCsv { Name = "Nil", Required = false},
                                        new FieldCsv { Name = "Context", Required = true},
                                        new FieldCsv { Name = "Unit", Required = false},
                                        new FieldCsv { Name = "Tuple", Required = false},
                                        new FieldCsv { Name = "Precision", Required = false},
                                        new FieldCsv { Name = "Decimals", Required = false},
                                        new FieldCsv { Name = "Lang", Required = false}};
        /// <summary>
        /// TestNeedField checks this whole list against the footnote header before any row is read,
        /// so optional columns must also be present.
        /// </summary>
        FieldCsv[] needFieldFootNotes = { new FieldCsv { Name = "Footnote No.", Required = false },
                                        new FieldCsv { Name = "Content", Required = true},
                                        new FieldCsv { Name = "Language", Required = true},
                                        new FieldCsv { Name = "ExtendedLinkRole", Required = true},
                                        new FieldCsv { Name = "LocatorRole", Required = true},
                                        new FieldCsv { Name = "Element URI", Required = true},
                                        new FieldCsv { Name = "Element Name", Required = true},
                                        new FieldCsv { Name = "Value", Required = false},
                                        new FieldCsv { Name = "Context", Required = true},
                                        new FieldCsv { Name = "Unit", Required = false},
                                        new FieldCsv { Name = "Tuple", Required = false}};
        #endregion Определение

        #region Constructor
        /// <summary>
        /// Only stores references. Nothing is read from the package or the builder until a Load*
        /// method runs.
        /// </summary>
        public ParseCSV(PackageModel __package, TreeViewTaxonomyBuilder __builder, ObservableCollection<LogLoadCsv> __LstLogLoadCsv, ObservableCollection<CsvValuesSource> __lstValueCsv) {
            _package = __package;
            Builder = __builder;
            _LstLogLoadCsv = __LstLogLoadCsv;
            _lstValueCsv = __lstValueCsv;
        }
        #endregion Constructor
        #region Property
        /// <summary>
        /// Builds a fresh array of one-character strings for TextFieldParser.SetDelimiters, and the
        /// HashSet drops repeats. For example, a setting of ";;," yields two delimiters, ";" and
        /// ",".
        /// </summary>
        public static string[] DelimiterCSV { get { var results = new HashSet<string>(); foreach (var d in delimiterCSV) { results.Add(d.ToString()); } return results.ToArray(); } }
        public TreeViewTaxonomyBuilder Builder
        {
            get { return _builder; }
            set { _builder = value; }
        }
        public List<CsvValues> LCsvValues
        {
            get { return _lCsvValues; }
            set { _lCsvValues = value; }
        }
        public Dictionary<string, CsvValues> LCsvValues_EndDate
        {
            get { return _lCsvValues_EndDate; }
            set { _lCsvValues_EndDate = value; }
        }

        #endregion Property

        #region Method
        /// <summary>
        /// Checks every column name of needField against the header and logs each missing one with
        /// row number 0, rather than stopping at the first. Any miss sets TypeError to CancelError
        /// and cancels the token, so the later loaders stop.
        /// </summary>
        private bool TestNeedField(FieldCsv[] needField, Dictionary<string, int> header, string Values_Context_Unit, CancellationTokenSource token) {
            bool IsOk = true;
            foreach (var need in needField) {
                if (!header.Keys.Contains(need.Name)) {
                    MessageInLog(0, Values_Context_Unit, string.Format (@"В шаблоне «{0}.csv» отсутствует поле «{1}»",Values_Context_Unit, need.Name), TypeErrorLoad.CancelError);
                    IsOk = false;
                }
            }
            if (!IsOk) {
                TypeError = TypeErrorLoad.CancelError;
                token.Cancel();
            }
           
            return IsOk;
        }
        /// <summary>
        /// Worst severity seen during the load. MessageInLog raises it but keeps CancelError or
        /// CancelUser once either is set. LoadAllFromXbrl and LoadValueNew assign Problem directly.
        /// </summary>
        public TypeErrorLoad TypeError { get; set; }
        /// <summary>
        /// Structural pre-check of the three main templates: it verifies header columns and row
        /// widths, and looks for duplicate keys in Unit and Context. Value has no key column, so
        /// only its shape is checked. Each file is checked even if an earlier one cancelled the
        /// token.
        /// </summary>
        public void Test_Csv_1Etap(string unitCsv, string contextCsv, string valueCsv, CancellationTokenSource token) {
            TestNumOfFieldsAndDblKey(unitCsv, "Unit", needFieldUnit, "Unit ID", token);
            TestNumOfFieldsAndDblKey(contextCsv, "Context", needFieldContext, "Context ID", token);
            TestNumOfFieldsAndDblKey(valueCsv, "Value", needFieldValue, null, token);
        }
        /// <summary>
        /// The header becomes the first row and data rows are numbered from 2, matching what a
        /// spreadsheet shows. Bad widths and repeated keys are logged as CancelError, but rows keep
        /// being read so every problem is reported. A parse exception is logged with row -1 and
        /// does not cancel the token here.
        /// </summary>
        private void TestNumOfFieldsAndDblKey(string pathCsv, string nameShub, FieldCsv[] needField, string keyName, CancellationTokenSource token) {
            try {
                var header = new Dictionary<string, int>();
                HashSet<string> listExistKey = new HashSet<string>();
                string nmspTaxonomy = _builder.Taxonomy.NameSpacesAll;
                // Templates are decoded with code page 1251 (Windows Cyrillic), so files saved as
                // UTF-8 are read with the wrong characters.
                using (var parser = new TextFieldParser(pathCsv, Encoding.GetEncoding(1251))) {
                    // Read in the fields for the current line

                    parser.CommentTokens = new string[] { "#" };
                    // Lines starting with "#" are skipped as comments, and any character from the
                    // app setting separates fields.
                    parser.SetDelimiters(DelimiterCSV);
                    // Quoted fields may contain delimiters and line breaks. Whitespace is kept
                    // verbatim, so " 5" and "5" are different values and keys.
                    parser.HasFieldsEnclosedInQuotes = true;
                    parser.TrimWhiteSpace = false;

                    // The first non-comment record is the header. An empty file gives no header,
                    // and the failure ends in the catch block.
                    string[] fields = parser.ReadFields();
                    var position = 0;
                    foreach (string item in fields) {
                        // Maps each column name to its index. A repeated column name makes
                        // Dictionary.Add throw, which ends in the catch block.
                        header.Add(item, position++);
                    }
                    if (!TestNeedField(needField, header, nameShub, token)) return;
                   
                    // Process the rest of the file
                    position = 1;
                    // Every data row must have exactly this many fields. For example, with a
                    // five-column header, a row of four fields is logged and skipped.
                    int kolLinQhead = header.Count;
                    while (!parser.EndOfData) {
                        position += 1;
                       
                        fields = parser.ReadFields();
                        // A short or long row is not key-checked. Indexing it by header position
                        // could fail or pick the wrong column.
                        if (fields.Count() != kolLinQhead) {
                            MessageInLog(position, nameShub, string.Format("Количество значений не соответствует количеству колонок в заголовке в строке «{0}» в файле {1}.csv", position, nameShub), TypeErrorLoad.CancelError);
                            continue;
                        }

                        if (!fields.Any()) {
                            continue;
                        }
                        // A null keyName (the Value template) means only the width check applies.
                        if (string.IsNullOrEmpty (keyName) )continue;
                        // The first row with a given key wins, and each later row repeating it is
                        // logged with its own row number.
                        if (listExistKey.Contains(fields[header[keyName]])) {
                            MessageInLog(position, nameShub, string.Format(@"Дублирование {0}=«{1}» по строкам «{2}» в файле {3}.csv ", keyName, fields[header[keyName]], position, nameShub), TypeErrorLoad.CancelError);
                            continue;
                        }
                        listExistKey.Add(fields[header[keyName]]);
                    }
                }
            }
            catch (Exception ex) {
                // Row -1 marks a failure of the whole file rather than of a single row.
                MessageInLog(-1, nameShub, string.Format("Ошибка разбора {0} ", pathCsv), TypeErrorLoad.CancelError);
                Logger.Log.Error(string.Format("Ошибка разбора {0} ", pathCsv), ex);
            }
        }
        /// <summary>
        /// For each unit row, finds a unit with the same measure (Content), first among the
        /// package's own units and then among all known units. A unit found only in the second list
        /// is added to the package. When the matched unit's ID differs from the CSV Unit ID, the
        /// pair is recorded in _lDicUnit. For example, CSV "U1" whose measure matches package unit
        /// "M" gives _lDicUnit["U1"] = "M", and a Value row with Unit "U1" then resolves to "M".
        /// </summary>
        public void LoadUnitsFromCSV(string path, CancellationTokenSource token) {
            try {
                var header = new Dictionary<string, int>();
                string nmspTaxonomy = _builder.Taxonomy.NameSpacesAll;
                // Only required columns are checked for empty cells. Both unit columns are
                // required.
                var needField = needFieldUnit.Where(f => f.Required);
                using (var parser = new TextFieldParser(path, Encoding.GetEncoding(1251))) {
                    // Read in the fields for the current line

                    parser.CommentTokens = new string[] { "#" };
                    parser.SetDelimiters(DelimiterCSV);
                    parser.HasFieldsEnclosedInQuotes = true;
                    parser.TrimWhiteSpace = false;

                    string[] fields = parser.ReadFields();
                    var position = 0;
                    foreach (string item in fields) {
                        header.Add(item, position++);
                    }
                    position = 1;

                    while (!parser.EndOfData) {
                        position += 1;
                        // Cancellation, whether from an earlier check or from the user, ends the
                        // load quietly between rows.
                        if (token.Token.IsCancellationRequested) {
                            return;
                        }
                        fields = parser.ReadFields();

                        if (!fields.Any()) {
                            continue;
                        }
                        bool hasAnyProblem = false;
                        foreach (var need in needField) {
                            // header[need.Name] throws when the column is missing from the file.
                            // That is why the Test_Csv_1Etap header check comes first.
                            if (string.IsNullOrEmpty(fields[header[need.Name]])) {
                                MessageInLog(position, "Unit", string.Format("Пропущен обязательный атрибут «{0}» в файле {1} по строке «{2}»", need.Name, "Unit", position), TypeErrorLoad.Problem);
                                hasAnyProblem = true;
                            }
                        }

                        if (hasAnyProblem) {//проверка на отсутствие атрибутов , если не заполнено , то переходим к следующему
                            continue;
                        }
                        // A deferred query. It is evaluated again by Any and by First against the
                        // current package units.
                        var _units = _package.Units.Where((f) => { return f.Measure == fields[header["Content"]]; });
                        if (!_units.Any()) {
                            // Fallback to the full unit list when the package does not yet use a
                            // unit with this measure.
                            var _unitExist = _package.ListUnits.ListUnitsAll.Where((f) => { return f.Measure == fields[header["Content"]]; });
                            if (_unitExist.Any()) {
                                var unitExist = _unitExist.First();
                                // Dispatcher.Invoke runs synchronously on the application's UI
                                // thread, so the unit is already in the package when the ID
                                // comparison below runs.
                                Application.Current.Dispatcher.Invoke((Action)(() => {
                                    _package.ListUnits.UnitsGo(unitExist, true, false);
                                }));
                                // Only differing IDs are recorded. An identical ID needs no remap
                                // because lookups fall back to the CSV ID itself.
                                if (unitExist.Id != fields[header["Unit ID"]]) {
                                    _lDicUnit.Add(fields[header["Unit ID"]], unitExist.Id);
                                }
                            }
                            else {
                                // An unknown measure is logged as CancelError but does not stop
                                // the loop, so the remaining units are still examined.
                                MessageInLog(position, "Unit", string.Format("Не найден юнит с {0}={1}  и {2}={3}", "Unit ID", fields[header["Unit ID"]], "Content", fields[header["Content"]]), TypeErrorLoad.CancelError);
                            }
                        }
                        else if (_units.First().Id != fields[header["Unit ID"]]) {
                            // Dictionary.Add throws if this Unit ID is already mapped, which ends
                            // in the catch block and cancels the load.
                            _lDicUnit.Add(fields[header["Unit ID"]], _units.First().Id);
                        }
                    }
                }
            }
            catch (Exception ex) {
                MessageInLog(-1, "Unit", "Ошибка разбора CSV", TypeErrorLoad.CancelError);
                Logger.Log.Error("Ошибка разбора CSV", ex);
                // Any unexpected failure cancels the shared token, so loaders that run later stop
                // at their first cancellation check.
                token.Cancel ();
            }
        }
        /// <summary>
        /// Clears both period caches because a new context set starts a new evaluation of periods.
        /// _lCsvContext is not cleared, so contexts from an earlier call stay and their IDs count
        /// as duplicates.
        /// </summary>
        public void LoadContextFromCSV(string path, CancellationTokenSource token, bool _IsAutoCreatePeriods=false) {
            _lCheckDate.Clear();
            _PeriodToAdd.Clear();
            try {
                var header = new Dictionary<string, int>();
                string nmspTaxonomy = _builder.Taxonomy.NameSpacesAll;
                // Required here are Context ID, Period, Identifier and Scheme. Segment and
                // Scenario may be empty.
                var needField = needFieldContext.Where(f => f.Required);
                using (var parser = new TextFieldParser(path, Encoding.GetEncoding(1251))) {
                    // Read in the fields for the current line

                    parser.CommentTokens = new string[] { "#" };
                    parser.SetDelimiters(DelimiterCSV);
                    parser.HasFieldsEnclosedInQuotes = true;
                    parser.TrimWhiteSpace = false;

                    string[] fields = parser.ReadFields();
                    var position = 0;
                    foreach (string item in fields) {
                        header.Add(item, position++);
                    }
                    position = 1;

                    while (!parser.EndOfData) {
                        position += 1;
                        if (token.Token.IsCancellationRequested) {
                            return;
                        }
                        fields = parser.ReadFields();

                        if (!fields.Any()) {
                            continue;
                        }
                        bool hasAnyProblem = false;
                        foreach (var need in needField) {
                            if (string.IsNullOrEmpty(fields[header[need.Name]])) {
                                MessageInLog(position, "Context", string.Format("Пропущен обязательный атрибут «{0}» в файле {1} по строке «{2}»", need.Name, "Context", position), TypeErrorLoad.Problem);
                                hasAnyProblem = true;
                            }
                        }

                        if (hasAnyProblem) {//проверка на отсутствие атрибутов , если не заполнено , то переходим к следующему
                            continue;
                        }
                        // The first row with a Context ID wins. A later duplicate is logged as
                        // CancelError and skipped, so it never overwrites the stored context.
                        if (_lCsvContext.Keys.Contains(fields[header["Context ID"]])) {
                            MessageInLog(position, "Context", string.Format (@"Дублирование ContextID=«{0}» по строкам «{1}» в файле Context.csv ", fields[header["Context ID"]], position), TypeErrorLoad.CancelError);
                            continue;
                        }
                        // Only the raw strings are stored here. Later code reads Date1, Date2,
                        // ScenarioCl and SegmentObj from this object, and its constructor receives
                        // the taxonomy's namespaces.
                        CsvContext csvСont = new CsvContext(nmspTaxonomy)
                        {
                            Context_ID = fields[header["Context ID"]],
                            Identifier = fields[header["Identifier"]],
                            Period = fields[header["Period"]],
                            Scenario = fields[header["Scenario"]],
                            Scheme = fields[header["Scheme"]],
                            Segment = fields[header["Segment"]],
                        };
                        // Keyed by the same Context ID that Value and FootNotes rows refer to in
                        // their Context column.
                        _lCsvContext.Add(fields[header["Context ID"]], csvСont);

                    }
                }
            }
            catch (Exception ex) {
                MessageInLog(-1, "Context", "Ошибка разбора CSV", TypeErrorLoad.CancelError);
                Logger.Log.Error("Ошибка разбора CSV", ex);
                token.Cancel();
            }
        }
        /// <summary>
        /// Builds the dimension part of a fact key and puts it in front of metric (prefix_name).
        /// Scenario members come first, then segment members. Within each, explicit members come
        /// before typed ones, each sorted by namespace and name, so member order in the source does
        /// not change the key. An unknown contextId returns metric unchanged. HandleFacts builds
        /// keys the same way, so CSV and XBRL loads yield identical keys for the same fact.
        /// </summary>
        private string GetKeyValue(string metric, string contextId) {
            string _result = metric;
            var _context = _lCsvContext.Keys.Contains(contextId) ? _lCsvContext[contextId] : null;
            if (_context != null) {
                string strAx = "";

                // ScenarioCl and SegmentObj are each optional. A context with neither returns the
                // bare metric.
                if (_context.ScenarioCl != null) {
                    // Explicit member segment: dimension prefix, name, member prefix, name, joined
                    // by the TreeViewItem delimiters and closed by
                    // DELIMITER_BETWEEN_AXISES_WITH_MEMBERS. That closing delimiter later lets
                    // CreateFactValue detect a dimensional key.
                    foreach (var ax in (from r in _context.ScenarioCl.ExplicitMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value.Namespace, r.Value.Name select r)) {
                        strAx += string.Format("{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{2}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS
                            , _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, _builder.GetPrefixByFullNmsp(ax.Value.Namespace), ax.Value.Name);
                    }
                    // Typed member segment: dimension name, dimension prefix, typed value, then
                    // domain name. The order differs from explicit members and must stay identical
                    // to HandleFacts.
                    foreach (var ax in (from r in _context.ScenarioCl.TypedMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value select r)) {
                        strAx += string.Format("{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{2}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS, _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, ax.Value, ax.Domain.Name);
                    }
                }

                if (_context.SegmentObj != null) {
                    foreach (var ax in (from r in _context.SegmentObj.ExplicitMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value.Namespace, r.Value.Name select r)) {
                        strAx += string.Format("{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{2}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS
                            , _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, _builder.GetPrefixByFullNmsp(ax.Value.Namespace), ax.Value.Name);
                    }
                    foreach (var ax in (from r in _context.SegmentObj.TypedMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value select r)) {
                        strAx += string.Format("{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{2}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS, _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, ax.Value, ax.Domain.Name);
                    }
                }

                // Dimensions go before the metric. For example, with no dimensions the key is
                // "p_X", and with one explicit member it is that member's segment followed by
                // "p_X".
                _result = strAx + _result;
            }

            return _result;
        }
        /// <summary>
        /// Every reported problem goes to the text log and, if a collection was supplied, to the UI
        /// list. TypeError is then overwritten with errLoad unless it already holds CancelError or
        /// CancelUser. A later Problem therefore cannot hide an earlier cancel, while a CancelError
        /// replaces an earlier Problem.
        /// </summary>
        private void MessageInLog(int NumStr, string type, string comment, TypeErrorLoad errLoad) {
            Loger.AddLogEntry(String.Format(@"Строка: {0}; Тип: {1} ;  {2}  ", NumStr, type, comment));
            if (_LstLogLoadCsv != null)
                _LstLogLoadCsv.Add(new LogLoadCsv() { Comment = comment, Values_Context_Unit = type, NumberString = NumStr.ToString() });
            if (TypeError != TypeErrorLoad.CancelError && TypeError != TypeErrorLoad.CancelUser)
                TypeError = errLoad;
        }
        /// <summary>
        /// Counts line breaks inside the fields of one parsed record. Quoted fields can span
        /// physical lines, and the caller uses the count to keep row numbers aligned with the file.
        /// </summary>
        private Int32 CountString(String[] str) {
            int _RezCount = 0;
            foreach (var s in str) {
                // Only "\n" is counted, so a CRLF break counts once and a bare CR not at all.
                _RezCount += new Regex("\n").Matches(s).Count;
            }
            return _RezCount;
        }
        /// <returns>количество загруженых значений</returns>
        public Int32 LoadValueFromCSV(string path, CancellationTokenSource token, bool _IsAutoCreatePeriods=false) {
            // Line number of the record being processed. It is declared outside the try so the
            // catch block can report where parsing failed.
            Int32 position = 0;
            // Returned count of rows that had a non-empty Value, including rows later rejected.
            // Cancellation returns -1 instead.
            Int32 _RezLoadValue = 0;
            try {
                var header = new Dictionary<string, int>();
              
                var needField = needFieldValue.Where(f => f.Required);
                using (var parser = new TextFieldParser(path, Encoding.GetEncoding(1251))) {
                    // Read in the fields for the current line

                    parser.CommentTokens = new string[] { "#" };
                    parser.SetDelimiters(DelimiterCSV);
                    parser.HasFieldsEnclosedInQuotes = true;
                    parser.TrimWhiteSpace = false;

                    // The header row maps column names to indexes, just as in the other loaders.
                    // Duplicate names throw into the catch.
                    string[] fields = parser.ReadFields();
                    position = 0;
                    foreach (string item in fields) {
                        header.Add(item, position++);
                    }
                    position = 1;
                    // Physical lines taken by the previous record. Adding it before each read
                    // gives the current record's starting line.
                    Int32 kolLines = 1;
                    while (!parser.EndOfData) {
                        position += kolLines;

                        if (token.Token.IsCancellationRequested) {
                            return -1;
                        }
                        // Cancellation is checked before each read, so a load stops between
                        // records, never mid-record.
                        fields = parser.ReadFields();
                        kolLines = 1 + CountString(fields);
                        if (!fields.Any()) {
                            continue;
                        }
                        // Rows without a value are neither counted nor validated, so the template
                        // may list elements that carry no data.
                        if (string.IsNullOrEmpty(fields[header["Value"]])) {
                            continue;
                        }
                        // Counted before any validation, so the result is the number of data rows
                        // attempted, not loaded.
                        ++_RezLoadValue;
                        bool hasAnyProblem = false;
                        // Checks Element URI, Element Name and Context for empty cells. All
                        // problems in one row are logged before it is skipped.
                        foreach (var need in needField) {
                            if (string.IsNullOrEmpty(fields[header[need.Name]])) {
                                MessageInLog(position, "Value", string.Format("Пропущен обязательный атрибут «{0}» в файле {1} по строке «{2}»", need.Name, "Value", position), TypeErrorLoad.Problem);
                                hasAnyProblem = true;
                            }
                        }
                        if (hasAnyProblem) { //проверка на отсутствие атрибутов , если не заполнено , то переходим к следующему
                            continue;
                        }


                        // Looks up the concept by namespace URI and name. A miss means the element
                        // is not declared in the loaded taxonomy.
                        var _node = _builder.GetElement(fields[header["Element URI"]], fields[header["Element Name"]], out XsdBO xsdOut);
                        if (_node == null) {
                            MessageInLog(position, "Value",
                                string.Format(" Элемент по строке «{0}» в файле Values.csv с такими наименованием и пространством имен не описан в таксономии", position), TypeErrorLoad.Problem);
                            continue;
                        }
                        //проверка на типы
                        bool ProblemWithType = false;
                        // Only these basic XBRL item types are validated by
                        // IXsdTypeConverterService. Other types pass this step, and enumerations
                        // are checked later in LoadValueNew.
                        switch (_node.Type) {
                            case XsdType.StringItemType:
                            case XsdType.IntegerItemType:
                            case XsdType.DecimalItemType:
                            case XsdType.SharesItemType:
                            case XsdType.BooleanItemType:
                            case XsdType.DateItemType:
                            case XsdType.DateTimeItemType:
                            case XsdType.MonetaryItemType:
                                ProblemWithType = !ServiceLocator.Current.GetInstance<IXsdTypeConverterService>().TryValidate(_node.Type, fields[header["Value"]]); //проверка на вхождения в типЫ
                                break;
                        }
                        
                        if (ProblemWithType) {
                            MessageInLog(position, "Value",
                                string.Format("Указанное значение показателя по строке «{0}» в файле Values.csv не соответствует типу, указанному для данного элемента в таксономии", position), TypeErrorLoad.Problem);
                            continue;
                        }

                        if (string.IsNullOrEmpty(fields[header["Value"]])) {
                           continue;
                        }
                        // A Context value must have been loaded by LoadContextFromCSV. Otherwise
                        // the row is rejected as a Problem.
                        if (!_lCsvContext.Keys.Contains(fields[header["Context"]])) {
                            MessageInLog(position, "Value", string.Format (@"Соответствующий contextID={0} в файле {1} по строке «{2}» в файле Values.csv не найден", fields[header["Context"]], "Context.csv", position), TypeErrorLoad.Problem);
                            continue;
                        }
                        CsvContext _cont = _lCsvContext[fields[header["Context"]]];

                        // Builds the dimension-qualified key without a date, e.g. "prefix_Name"
                        // for an undimensioned context. This becomes KeyPathWithoutDate and the
                        // base of Key.
                        string _path = GetKeyValue(_builder.GetPrefixByFullNmsp(fields[header["Element URI"]]) + "_" + fields[header["Element Name"]], fields[header["Context"]]); 
                      
                        Unit _unit = null;
                        // An empty Unit cell leaves _unit null, which LoadValueNew treats as no
                        // unit to validate or set.
                        if (!String.IsNullOrEmpty(fields[header["Unit"]])) {
                            // Applies the unit remap from LoadUnitsFromCSV. For example, Unit "U1"
                            // mapped to "M" resolves to package unit "M", while an unmapped ID is
                            // used as written.
                            var untId = _lDicUnit.Keys.Contains(fields[header["Unit"]]) ? _lDicUnit[fields[header["Unit"]]] : fields[header["Unit"]];
                            var _unitE = _package.Units.Where(f => f.Id == untId);
                            if (_unitE.Any()) {
                                _unit = _unitE.First();
                            }
                            else {
                                MessageInLog(position, "Value", string.Format("Соответствующий {0}={1} в файле {2} по строке «{3}»  в файле {4} не найден", "UnitID", fields[header["Unit"]], "Unit.csv", position, "Values.csv"), TypeErrorLoad.Problem);
                                continue;
                            }
                        }
                        
                        // Rejects values whose dates fit no reporting period. Under auto-create,
                        // earlier periods are accepted and may be queued for creation.
                        if (!TestDateFromValue(_cont,_IsAutoCreatePeriods)) {
                            // Dates are rendered day.month.year. A duration shows its start and
                            // end joined by "_".
                            string DateStr = _cont.Date2 != null ? _cont.Date1?.ToString("dd.MM.yyyy") + "_" + _cont.Date2?.ToString("dd.MM.yyyy") : _cont.Date1?.ToString("dd.MM.yyyy");
                            MessageInLog(position, "Value", string.Format("Не соответствует отчетным периодам\r\nпоказатель: {0} ({1})   ; Значение= {2} ", _node.Name, DateStr, fields[header["Value"]]), TypeErrorLoad.Problem);
                            continue;
                        }
                        // A throwaway instance only gives the Fact a context to hang on, so the
                        // builder can test where the fact fits in the tree.
                        var objXbrl = new Instance();

                        Context context;
                        // Scenario takes precedence. The segment is used only when the context has
                        // no scenario, wrapped in an Entity with empty identifier and scheme.
                        if (_cont.ScenarioCl != null) {
                            context = new Context(_cont.ScenarioCl);
                        }
                        else if (_cont.SegmentObj != null) {
                            context = new Context(new Entity("",""),_cont.SegmentObj);
                        }
                        else {
                            context = new Context();
                        }
                        objXbrl.Contexts.Add(context);

                        // Fact built from the row's element name, value, namespace URI and that
                        // namespace's prefix, so the builder can match it like a fact read from
                        // XBRL.
                        Fact fact = new Fact(context, fields[header["Element Name"]], null, "", "", fields[header["Value"]], fields[header["Element URI"]], _builder.GetPrefixByFullNmsp(fields[header["Element URI"]]));
                        var _TypedNodeId = new List<string>();
                        // Records whether the dimensions were in scenario or segment.
                        // CreateFactValue copies this onto dimensional facts.
                        ContextElement _contextElem = context.Scenario != null ? ContextElement.Scenario : ContextElement.Segment;
                        var IsAddMemberTyped = false;
                        var hasAdditionalAnalytics = false;
                        bool _existForBegin, _existForEnd , _existForPeriod;
                        // The builder reports whether the fact has a position as a start-of-period
                        // value, an end-of-period value or a duration value, plus two flags that
                        // explain a failure.
                        _builder.CheckExistanceInTreeForAll(fact, _TypedNodeId, false, out _existForBegin, out _existForEnd, out _existForPeriod, out _, ref IsAddMemberTyped, out hasAdditionalAnalytics);
                        // No position at all. The message picks the most specific reason: segment
                        // and scenario both given, then a default member given, otherwise
                        // dimensions not defined for this concept.
                        if (!(_existForBegin | _existForEnd | _existForPeriod)) { 
                            if (hasAdditionalAnalytics) {
                                MessageInLog(position, "Value", string.Format("Неверный контекст {0} для показателя {1}:\r\nуказаны и segment и scenario. ", fields[header["Context"]], fields[header["Element Name"]]), TypeErrorLoad.Problem);
                            }
                            else if (IsAddMemberTyped) {
                                MessageInLog(position, "Value", string.Format("Неверный контекст {0} для показателя {1}: элемент измерения\r\nпо умолчанию (default member) не должен быть указан. ", fields[header["Context"]], fields[header["Element Name"]]), TypeErrorLoad.Problem);
                            }
                            else {
                                MessageInLog(position, "Value", string.Format("Аналитический разрез  в файле «Context.csv» не определен в таксономии для соответствующего концепта.\r\nElement Name={0}, Element URI={1},Value={2}  ", fields[header["Element Name"]], fields[header["Element URI"]], fields[header["Value"]]), TypeErrorLoad.Problem);
                            }
                            continue;
                        }

                        // Staged record carrying everything the second pass needs: raw columns,
                        // resolved context and unit, placement flags, the CSV line number for
                        // messages, and the undated key.
                        CsvValues vals = new CsvValues(this)
                        {
                            Element_Name = fields[header["Element Name"]],
                            Element_Label = fields[header["Element Label"]],
                            Element_URI = fields[header["Element URI"]],
                            Context = fields[header["Context"]],
                            Decimals = fields[header["Decimals"]],
                            Lang = fields[header["Lang"]],
                            Nil = fields[header["Nil"]],
                            Precision = fields[header["Precision"]],
                            Tuple = fields[header["Tuple"]],
                            Unit = fields[header["Unit"]],
                            Value = fields[header["Value"]],
                            CsvContext = _cont,
                            ScenarioObj = _cont.ScenarioCl,
                            SegmentObj = _cont.SegmentObj,
                            IsMemberTyped = (_cont != null && (_cont.ScenarioCl?.TypedMembers != null && _cont.ScenarioCl.TypedMembers.Any() || _cont.SegmentObj?.TypedMembers != null && _cont.SegmentObj.TypedMembers.Any())),
                            UnitObj = _unit,
                            NumberString = position,
                            KeyPathWithoutDate = _path,
                            TypedNodeId = _TypedNodeId,
                            ContextElement = _contextElem,
                            ExistForBegin = _existForBegin,
                            ExistForEnd = _existForEnd,
                            ExistForPeriod = _existForPeriod,
                        };
                        // A context with two dates becomes a duration and one date becomes an
                        // instant.
                        vals.Period = _cont.Date2 != null ? new Period(_cont.Date1.Value, _cont.Date2.Value) : new Period(_cont.Date1.Value);

                        // Instants get ":" plus the date in ddMMyyyy, durations nothing. This
                        // matches the KeyPath format used by CreateFactValue, so LoadValueNew can
                        // compare them directly.
                        vals.Key = _path + GetDatePackageForKey(vals.Period);

                        _lCsvValues.Add(vals);

                        // Under auto-create, instant dates are checked right away so that a
                        // missing year-to-date period can be created through CheckDate.
                        if (_IsAutoCreatePeriods  && _cont.Date2==null ) {
                            CheckDate(_cont.Date1.Value, _existForBegin, _existForEnd);
                        }
                    }
                }
            }
            catch (Exception ex) {
                MessageInLog(position, "Value","Ошибка разбора CSV", TypeErrorLoad.CancelError);
                Logger.Log.Error("Ошибка разбора CSV", ex);
                token.Cancel();
            }
            return _RezLoadValue;
        }
            
        /// <summary>
        /// Attaches footnotes to values already staged by LoadValueFromCSV. Each row finds or
        /// creates a FootNote, makes sure the matched value has a locator, and adds an arc from
        /// that locator to the footnote. Contexts and values must be loaded first, and cancellation
        /// is not checked in this loop.
        /// </summary>
        public void LoadFootNoteFromCSV(string path,FootNoteLink fnl, CancellationTokenSource token) {
            try {
                var header = new Dictionary<string, int>();
                string nmspTaxonomy = _builder.Taxonomy.NameSpacesAll;
                var needField = needFieldFootNotes.Where(f => f.Required);
                using (var parser = new TextFieldParser(path, Encoding.GetEncoding(1251))) {
                    // Read in the fields for the current line

                    parser.CommentTokens = new string[] { "#" };
                    parser.SetDelimiters(DelimiterCSV);
                    parser.HasFieldsEnclosedInQuotes = true;
                    parser.TrimWhiteSpace = false;

                    string[] fields = parser.ReadFields();
                    var position = 0;
                    foreach (string item in fields) {
                        header.Add(item, position++); 
                    }
                    // Local map from "Footnote No." to the generated label. It lets later rows of
                    // this file that share a number reuse the footnote created by the first such
                    // row.
                    Dictionary<string, string> fnText = new Dictionary<string, string>();
                    // Checks the full footnote column list. A missing column cancels the token and
                    // ends this method before any row is read.
                    if (!TestNeedField(needFieldFootNotes, header, "FootNotes", token)) return;
                    position = 1;
                    while (!parser.EndOfData) {
                        position += 1;
                        fields = parser.ReadFields();
                        
                        if (!fields.Any()) {
                            continue;
                        }
                        bool hasAnyProblem = false;
                        foreach (var need in needField) {
                            if (string.IsNullOrEmpty(fields[header[need.Name]])) {
                                MessageInLog(position, "FootNotes", string.Format("Пропущен обязательный атрибут «{0}» в файле {1} по строке «{2}»", need.Name, "FootNotes", position), TypeErrorLoad.Problem);
                                hasAnyProblem = true;
                            }
                        }

                        if (hasAnyProblem) {//проверка на отсутствие атрибутов , если не заполнено , то переходим к следующему
                            continue;
                        }
                        FootNote fn = null;
                        //первоначальная сверка по тексту сноски
                        if (fnl != null && fnl.FootNotes != null) {
                            // A footnote whose text matches an existing one in the link is reused,
                            // whatever its number in the file.
                            fn = fnl.FootNotes.FirstOrDefault(f => f.Value == fields[header["Content"]]);
                        }
                        
                        // Not found by text. The first row with a given number creates the
                        // footnote with a random label, and later rows with that number find it
                        // again by label.
                        if (fn == null) {        
                            // An empty Footnote No. is also a valid key, so all unnumbered new
                            // footnotes in the file share one entry.
                            if (!fnText.Keys.Contains(fields[header["Footnote No."]])) {
                                fnText.Add(fields[header["Footnote No."]], "footnote_" + Guid.NewGuid().ToString());
                                fn = new FootNote() {
                                    FootNoteLink = fnl,
                                    Label = fnText[fields[header["Footnote No."]]],
                                    Value = fields[header["Content"]]
                                };
                                // Footnotes are added on the UI thread. The locators and arcs
                                // below are added on the calling thread.
                                Application.Current.Dispatcher.Invoke((Action)(() => {
                                    fnl.FootNotes.Add(fn);
                                }));
                            }
                            else {
                                var _fn = fnl.FootNotes.Where(f => f.Label == fnText[fields[header["Footnote No."]]]);
                                if (_fn.Any()) {
                                    fn = _fn.First();
                                }
                            }
                        }

                        // The Context column must name a context loaded by LoadContextFromCSV.
                        var _context = _lCsvContext.Keys.Contains(fields[header["Context"]]) ? _lCsvContext[fields[header["Context"]]] : null;
                        if (_context == null) {
                            MessageInLog(position, "FootNotes", string.Format(@"Контекст (context)={0} по строке «{1}» не определен в остальных шаблонах", fields[header["Context"]], position), TypeErrorLoad.Problem);
                            continue;
                        }

                        //перекрестная сверка
                        var csvValue = _lCsvValues.FirstOrDefault(f => f.Element_URI == fields[header["Element URI"]]
                                                  && f.Element_Name == fields[header["Element Name"]]
                                                  && f.Context == fields[header["Context"]]);
                        // The staged value is looked up by Element URI, Element Name and Context.
                        // When several match, the first staged one gets the footnote.
                        if (csvValue == null) {
                            MessageInLog(position, "FootNotes", ("Комбинация Element Name, Element URI, Context и Unit не определена в Values.csv"), TypeErrorLoad.Problem);
                            continue;
                        }

                        if (csvValue != null) {
                            // One locator per staged value, created on first use, so several
                            // footnotes on the same value share it.
                            if (csvValue.Locator == null) {
                                csvValue.Locator = new Loc()
                                {
                                    FootNoteLink = fnl,
                                    Id = "id_footnote_elem_" + Guid.NewGuid().ToString(),
                                    Label = "label_" + Guid.NewGuid().ToString()
                                };
                                fnl.Locators.Add(csvValue.Locator);
                            }
                        
                            // The arc links the value's locator label to the footnote label.
                            // Duplicate arcs from repeated rows are not filtered here.
                            var favM = new FootNoteArc()
                            {
                                FootNoteLink = fnl,
                                Loc_label = csvValue.Locator.Label,
                                Footnote_label = fn.Label

                            };
                            fnl.FootNoteArcs.Add(favM);
                        }

                    }
                }
            }
            catch (Exception ex) {
                MessageInLog(-1, "FootNote", "Ошибка разбора CSV", TypeErrorLoad.CancelError);
                Logger.Log.Error("Ошибка разбора CSV", ex);
            }
        }

        /// <summary>
        /// Merges footnotes, arcs and locators from a source link into a receiver link. It returns
        /// true when something was added or adopted. A null source changes nothing and returns
        /// false. A null receiver lets the package adopt the source link whole.
        /// </summary>
        public Boolean LoadFootNoteLink(FootNoteLink _footNoteLinkSource ,FootNoteLink _footNoteLinkReceiver, Boolean _isReLoadValue) {
            bool _returnValue = false;
            if (_footNoteLinkSource == null ) {
                return _returnValue;
            }
            if (_footNoteLinkReceiver == null) {
                _package.FootNoteLink = _footNoteLinkSource;
                return true;
            }
            // Footnotes are matched by label. When _isReLoadValue is set, an existing footnote's
            // text is overwritten, but that alone does not make the result true.
            foreach (var fn in _footNoteLinkSource.FootNotes) {
                FootNote footNote = _footNoteLinkReceiver.FootNotes.FirstOrDefault(f => f.Label==fn.Label);
                
                if (footNote == null ) {
                    _footNoteLinkReceiver.FootNotes.Add(fn);
                    _returnValue = true;
                }
                else if (_isReLoadValue == true) {
                    footNote.Value = fn.Value;
                }
            }
            // An arc counts as present when both its footnote label and its locator label match.
            foreach (var arc in _footNoteLinkSource.FootNoteArcs) {
                if (_footNoteLinkReceiver.FootNoteArcs.FirstOrDefault(f => f.Footnote_label==arc.Footnote_label
                                                        && f.Loc_label==arc.Loc_label) == null) { 
                    _footNoteLinkReceiver.FootNoteArcs.Add(arc);
                    _returnValue = true;
                }
            }
            // A locator counts as present only when both its label and its Id match.
            foreach (var loc in _footNoteLinkSource.Locators) {
                if (_footNoteLinkReceiver.Locators.FirstOrDefault(f => f.Label==loc.Label && f.Id==loc.Id) == null) { 
                    _footNoteLinkReceiver.Locators.Add(loc);
                    _returnValue = true;
                }
            }
            return _returnValue;
        }
        /// <summary>
        /// Gives a fresh random label to each incoming footnote whose label already exists in the
        /// current link with different text. This keeps later label-based merges from joining two
        /// different notes. Same label with same text is left as is, so those footnotes merge.
        /// </summary>
        private void CheckLabelFootNotes(FootNoteLink _fnl_Current , FootNoteLink _fnl) {
            if (_fnl_Current == null || _fnl == null) 
                return;
            if (_fnl.FootNotes == null || _fnl_Current.FootNotes==null)
                return;
            foreach (var fn in _fnl.FootNotes) {
                FootNote footNote = _fnl_Current.FootNotes.FirstOrDefault(f => f.Label == fn.Label);
                if (footNote == null) {
                    continue;
                }
                else {
                    // Only the incoming footnote's label changes. The current link is not
                    // modified.
                    if (footNote.Value != fn.Value) {
                        fn.Label = "footnote_" + Guid.NewGuid().ToString();
                    }
                }
            }
        
        }
        /// <summary>
        /// Loads an XBRL instance into the package. For the application's own file (isOurXbrl), the
        /// instance becomes the package's instance and only units are handled. For a foreign file,
        /// footnote labels are reconciled and facts are staged through HandleFacts for
        /// LoadValueNew. Failures are shown in a message box, and the method returns false with
        /// TypeError set to Problem.
        /// </summary>
        public Boolean LoadAllFromXbrl(string path, MainViewModel _mainViewModel, bool isOurXbrl,  CancellationToken token,ref Instance objXbrl,ref Int32 allLoadValue, bool _IsAutoCreatePeriods=false) {
            bool LoadFromXbrlOk = true;
            // Clears the period caches so checks from a previous load do not decide this file's
            // facts.
            _lCheckDate.Clear();
            _PeriodToAdd.Clear();
            try {
                // Parses the file with the Diwen.Xbrl library. A malformed file throws here and
                // lands in the catch.
                objXbrl = Instance.FromFile(path, false);

                if (isOurXbrl) {
                    _package.XBRLInstance = objXbrl;
                }

                // Total fact count reported back to the caller. LoadValueNew later adds to it for
                // each value it does not load.
                allLoadValue = objXbrl.Facts.Count();
                if (_package.FootNoteLink != null) {
                    _mainViewModel.ListFootNotes = _package.FootNoteLink.FootNotes;
                }

                // Units are remapped before facts, so HandleFacts can translate fact unit IDs
                // through _lDicUnit.
                HandleUnits(objXbrl);

                // The application's own instance needs no fact staging, so the method returns
                // here.
                if (isOurXbrl) {
                    return true;
                }
                // Runs before HandleFacts, so fact locators already point at footnotes whose
                // labels cannot collide with existing ones.
                CheckLabelFootNotes(_package.FootNoteLink, objXbrl.FootNoteLinkObj);
                HandleFacts(isOurXbrl, objXbrl.Facts, token, _IsAutoCreatePeriods);
            }
            catch (Exception ex) {
                LoadFromXbrlOk = false;
                TypeError = TypeErrorLoad.Problem;
                // The inner exception's message is preferred because it usually holds the actual
                // parse cause.
                string message = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                MessageBox.Show(String.Format(@"Ошибка загрузки XBRL. {0}.", message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Loger.AddLogEntry(@"Ошибка загрузки XBRL   " + ex.ToString());
            }
            return LoadFromXbrlOk;
        }

        /// <summary>
        /// Remaps XBRL units to package units by measure, as LoadUnitsFromCSV does for CSV. It uses
        /// the 1-based unit position as the row number in messages, and an unknown measure is only
        /// a Problem here.
        /// </summary>
        public void HandleUnits( Instance objXbrl) {
            //Обработка список юнитов из xbrl файло  (менять id внутри xbrl при неодинаковых)
            var i = 1;
            foreach (var _unit in objXbrl.Units) {
                // First looks among units already in the package, then among all known units.
                var _units = _package.Units.Where((f) => { return f.Measure == _unit.Measure; });
                if (!_units.Any()) {
                    var _unitE = _package.ListUnits.ListUnitsAll.Where((f) => { return f.Measure == _unit.Measure; });
                    if (_unitE.Any()) {
                        var unitE = _unitE.First();
                        // Adds the unit synchronously on the UI thread, so later facts find it in
                        // _package.Units.
                        Application.Current.Dispatcher.Invoke((Action)(() => {
                            _package.ListUnits.UnitsGo(unitE, true, false);
                        }));
                        // A mapping is stored only when the instance's unit id differs from the
                        // package unit's ID.
                        if (unitE.Id != _unit.Id) {
                            _lDicUnit.Add(_unit.Id, unitE.Id);
                        }
                    }
                    else {
                        MessageInLog(i, "xbrl", string.Format("Не найден юнит с {0}={1}  и {2}={3}", "Unit ID", _unit.Id, "Content", _unit.Measure), TypeErrorLoad.Problem);
                    }
                }
                else if (_units.First().Id != _unit.Id) {
                    // A unit id already in _lDicUnit makes Add throw. HandleUnits has no catch of
                    // its own, so the exception reaches the caller.
                    _lDicUnit.Add(_unit.Id, _units.First().Id);
                }
                i += 1;
            }
        }

        /// <summary>
        /// Decides, under auto-create, whether an instant date needs a new period. The date is
        /// accepted if it is the day before a period's start (with begin placement) or a period's
        /// end (with end placement), checking the current, additional and listed periods. Otherwise
        /// a period from January 1 of that year to the date is added and AddPastPeriod is raised.
        /// Exceptions are only logged.
        /// </summary>
        public void CheckDate(DateTime InstantDate, bool _existForBegin, bool _existForEnd) {
            try {
                string InstantDateStr = "";
                // DateTime.MinValue marks a missing instant and is ignored.
                if (InstantDate == DateTime.MinValue) return;
                // The cache key depends on the current culture's short date format. The same
                // format must be used for every key in one run.
                InstantDateStr = InstantDate.ToShortDateString();

                bool _resultExist = false;
                 
                // The cache is consulted only for the placement this call asks about. A date
                // cached under "e" does not short-circuit a begin-only call.
                if (_existForBegin && _lCheckDate.TryGetValue("s"+InstantDateStr,out _resultExist)) {
                     
                    if (_resultExist) {
                     
                        return;
                    }
                }
                if (_existForEnd && _lCheckDate.TryGetValue("e"+InstantDateStr, out _resultExist)) {
                  
                   
                    if (_resultExist) {
                     
                        return;
                    }
                }

                bool IsFind = false;
                // Opening-balance rule: an instant on the day before the period start belongs to
                // that period. For example, with the current period starting on day S, a
                // begin-placed instant on day S-1 is accepted.
                if (_existForBegin) {
                    if (InstantDate == _package.CurrentContextPeriod.StartDate.AddDays(-1)
                         || (_package.IsAdditionalPeriodNeeded && InstantDate == _package.CurrentAdditionalContextPeriod.StartDate.AddDays(-1))) {
                        _lCheckDate.Add("s"+InstantDateStr, true);
                        
                        IsFind = true;
                    }
                }
                // Closing-balance rule: an instant equal to the period end belongs to it. Checked
                // only if the begin rule did not match.
                if (!IsFind && _existForEnd) {
                    if (InstantDate == _package.CurrentContextPeriod.EndDate || ( _package.IsAdditionalPeriodNeeded && InstantDate == _package.CurrentAdditionalContextPeriod.EndDate)) {
                        _lCheckDate.Add("e"+InstantDateStr, true);
                        
                        IsFind = true;
                    }
                }
                if (!IsFind) {
                    // Listed periods are checked in order, and the first match of either rule ends
                    // the search.
                    foreach (var r in _package.ContextPeriods) {
                        if (InstantDate == r.StartDate.AddDays(-1) && _existForBegin) {
                            _lCheckDate.Add("s"+InstantDateStr, true);
                            
                            IsFind = true;
                            break;
                        }
                        if (InstantDate == r.EndDate&&_existForEnd) {
                            _lCheckDate.Add("e"+InstantDateStr, true);
                            
                            IsFind = true;
                            break;
                        }
                    }
                }
                // For an unmatched date the candidate period runs from January 1 of the instant's
                // year to the instant itself, i.e. a year-to-date period.
                DateTime _StartDate = new DateTime(InstantDate.Year, 1, 1);
                // The Any check keeps repeated calls for the same date from adding a second period
                // when the cache could not answer, for example for a begin-only call.
                if (!IsFind && !_package.ContextPeriods.Any(p => p.StartDate == _StartDate && p.EndDate == InstantDate)) {
                    // Gets a unique name, e.g. "Y-01-01-Y-MM-DD" with "_1", "_2" appended if
                    // taken.
                    string _name = GetNamePeriod(_StartDate, InstantDate);
                    ContextPeriod context = new ContextPeriod() { StartDate = _StartDate, EndDate = InstantDate, Name = _name };
                    _package.ContextPeriods.Add(context);
                    OnAddPastPeriod(context);

                    // Caches the new date under "e", so later end-placed calls for the same
                    // instant return at the cache check.
                    _lCheckDate.Add("e"+InstantDateStr, true);
                }
            }
            catch (Exception) {
                Loger.AddLogEntry(@"Ошибка CheckDate " + InstantDate.ToString());
            }
        }

        /// <summary>
        /// Stages the facts of a loaded XBRL instance. For each fact it builds the same
        /// dimension-qualified key as GetKeyValue, resolves the unit, checks the period (foreign
        /// files only) and asks the builder where the fact fits. Placeable facts go into
        /// _lCsvValues with date-suffixed keys, and the rest are logged with a reason. Cancellation
        /// ends the loop between facts.
        /// </summary>
        public void HandleFacts(bool isOurXbrl, IList<Fact> objXbrlFacts, CancellationToken token, bool _IsAutoCreatePeriods=false) {
            Int32 ii = 0;
            Int32 jum = 0;
            foreach (var f in objXbrlFacts) {
                if (token.IsCancellationRequested) {
                    return;
                }
                ii += 1;
                // Progress is written to the text log every 1000 facts.
                if (ii % 1000 == 0) {
                    Loger.AddLogEntry(string.Format(@"Загрузил {0} из {1}", ii, objXbrlFacts.Count()));
                }
                // Undimensioned key "prefix_Name". The dimension segments are put in front of it
                // below.
                string key = _builder.GetPrefixByFullNmsp(f.Metric.Namespace) + "_" + f.ElementName;
                string str = "";
                var cont = f.Context;
                if (cont == null || f == null || f.Metric == null) {
                    Loger.AddLogEntry(string.Format(@"был Null cont ={0} || _fact ={1} || _fact.Metric={2}", cont, f, f.Metric));
                    continue;
                }
               

                #region Получения ключьа для словаря
                // The ordering and format here must stay in step with GetKeyValue, or XBRL and CSV
                // loads would produce different keys for the same fact.
                if (cont.Scenario != null) {
                    foreach (var ax in (from r in cont.Scenario.ExplicitMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value.Namespace, r.Value.Name select r).ToList()) {
                        str += string.Format("{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{2}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS
                            , _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, _builder.GetPrefixByFullNmsp(ax.Value.Namespace), ax.Value.Name);
                    }
                    foreach (var ax in (from r in cont.Scenario.TypedMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value select r).ToList()) {
                        str += string.Format("{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{2}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS, _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, ax.Value, ax.Domain.Name);
                    }
                }

                // The segment sits inside the entity, unlike the scenario, which hangs off the
                // context directly.
                if (cont.Entity.Segment != null) {
                    foreach (var ax in (from r in cont.Entity.Segment.ExplicitMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value.Namespace, r.Value.Name select r).ToList()) {
                        str += string.Format("{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{2}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS
                            , _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, _builder.GetPrefixByFullNmsp(ax.Value.Namespace), ax.Value.Name);
                    }
                    foreach (var ax in (from r in cont.Entity.Segment.TypedMembers orderby r.Dimension.Namespace, r.Dimension.Name, r.Value select r).ToList()) {
                        str += string.Format("{1}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{0}" + TreeViewItem.DELIMITER_BETWEEN_NMSP_AND_NAME + "{2}" + TreeViewItem.DELIMITER_BETWEEN_AXIS_AND_MEMBER + "{3}" + TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS, _builder.GetPrefixByFullNmsp(ax.Dimension.Namespace), ax.Dimension.Name, ax.Value, ax.Domain.Name);
                    }
                }
                key = str + key;
                #endregion Получения ключьа для словаря
                #region Отбор по словарю и создание

             

                string _path = key;
                Unit _unit = null;
                if (f.Unit != null) {
                    // Same unit remap as CSV values. A fact whose unit is not in the package keeps
                    // UnitObj null without a message.
                    var untId = _lDicUnit.Keys.Contains(f.Unit.Id) ? _lDicUnit[f.Unit.Id] : f.Unit.Id;
                    var _unitE = _package.Units.Where(u => u.Id == untId);
                    if (_unitE.Any()) {
                        _unit = _unitE.First();
                    }
                }
                // The XBRL fact's own locator is carried along so LoadValueNew can copy its
                // footnotes through SetFootNotes.
                CsvValues vals = new CsvValues(this)
                {
                    Element_Name = f.ElementName,
                    Decimals = f.Decimals,
                    Value = f.Value,
                    KeyPathWithoutDate = _path,
                    Element_URI = f.Metric.Namespace,
                    IsMemberTyped = (cont != null && (cont.Scenario != null && cont.Scenario.TypedMembers != null && cont.Scenario.TypedMembers.Any() || cont.Entity.Segment != null && cont.Entity.Segment.TypedMembers != null && cont.Entity.Segment.TypedMembers.Any())),
                    UnitObj = _unit,
                    ScenarioObj=cont.Scenario,
                    SegmentObj=cont.Entity.Segment,
                    Locator = f.Locator,
                    Period = cont.Period,

                    NumberString = ii,
                };
                if (cont == null) {
                    MessageInLog(ii, "xbrl", string.Format(@"Нет контекста. Ключ:""{0}""; Значение:""{1}"" ", key, f.Value), TypeErrorLoad.Problem);
                    continue;
                }
                

                // The application's own files skip the period check. Foreign facts must match a
                // reporting period, or fall in an earlier period when auto-create is on.
                if (isOurXbrl==false &&  TestDateFromValue(cont.Period,_IsAutoCreatePeriods)==false) {
                    string PeriodStr = f.Context.Period.Instant != DateTime.MinValue ? f.Context.Period.Instant.ToString("dd.MM.yyyy") : f.Context.Period.StartDate.ToString("dd.MM.yyyy") + "_" + f.Context.Period.EndDate.ToString("dd.MM.yyyy");
                    MessageInLog(ii, "xbrl", string.Format("Не соответствует отчетным периодам\r\nпоказатель: {0} ({1}); Значение= {2} ", f.Metric, PeriodStr, f.Value), TypeErrorLoad.Problem);
                    continue;
                }
                
                var _TypedNodeId = new List<string>();
               
                var IsAddMemberTyped = false;
                bool hasAdditionalAnalytics = false;
                bool _ExistForBegin, _ExistForEnd, _existForPeriod, canCreate;
                // isOurXbrl is passed through so the builder can apply its own rules for the
                // application's files, and canCreate tells the two failure messages apart.
                _builder.CheckExistanceInTreeForAll(f, _TypedNodeId, isOurXbrl, out _ExistForBegin, out _ExistForEnd, out _existForPeriod, out canCreate, ref IsAddMemberTyped,out hasAdditionalAnalytics);
                 
                // Only placeable facts get their date suffix and placement flags. The rest are
                // never added to the staging list.
                if (_ExistForBegin ||_ExistForEnd | _existForPeriod) {
                    key = key + GetDatePackageForKey(cont.Period);
                    vals.Key = key;
                    vals.TypedNodeId = _TypedNodeId;
                    vals.ContextElement = cont.Scenario != null ? ContextElement.Scenario : ContextElement.Segment;
                    vals.ExistForBegin = _ExistForBegin;
                    vals.ExistForEnd = _ExistForEnd;
                    vals.ExistForPeriod = _existForPeriod;
                    _lCsvValues.Add(vals);
                    jum += 1;
                }else if (hasAdditionalAnalytics) {
                    MessageInLog(ii, "Value", string.Format("Неверный контекст {0} для показателя {1}:\r\nуказаны и segment и scenario. ", f.Context.Id, f.Metric.Name), TypeErrorLoad.Problem);
                }else if (IsAddMemberTyped) {
                    MessageInLog(ii, "Value", string.Format("Неверный контекст {0} для показателя {1}: элемент измерения\r\nпо умолчанию (default member) не должен быть указан. ",f.Context.Id, f.Metric.Name), TypeErrorLoad.Problem);
                }
               
                else if (!canCreate) {
                    // The concept is known but is placed in neither presentation nor definition
                    // for the current entry point. The message shows the fact's and the package's
                    // dates to help find the mismatch.
                    MessageInLog(ii, "xbrl", string.Format(@"Показатель не объявлен ни в Presentation, ни в Definition для текущей точки входа. Ключ:""{0}""; Значение:""{1}"" 
Даты: Period.StartDate={2} Period.EndDate={3}  Period.Instant={6} _package.StartDate={4}  _package.EndDate={5} ",
                                key, f.Value
                                , cont.Period.StartDate != DateTime.MinValue ? cont.Period.StartDate.ToString("dd.MM.yyyy") : ""
                                , cont.Period.EndDate != DateTime.MinValue ? cont.Period.EndDate.ToString("dd.MM.yyyy") : ""
                                , _package.CurrentContextPeriod.StartDate != DateTime.MinValue ? _package.CurrentContextPeriod.StartDate.ToString("dd.MM.yyyy") : ""
                                , _package.CurrentContextPeriod.EndDate != DateTime.MinValue ? _package.CurrentContextPeriod.EndDate.ToString("dd.MM.yyyy") : ""
                                , cont.Period.Instant != DateTime.MinValue ? cont.Period.Instant.ToString("dd.MM.yyyy") : ""), TypeErrorLoad.Problem);
                }
                else {
                    // Fallback message: no matching concept position exists in the current
                    // taxonomy.
                    MessageInLog(ii, "xbrl", string.Format(@"Не существует показателя в текущей таксономии. Ключ:""{0}""; Значение:""{1}"" 
Даты: Period.StartDate={2} Period.EndDate={3}  Period.Instant={6} _package.StartDate={4}  _package.EndDate={5} ",
                                key, f.Value
                                , cont.Period.StartDate != DateTime.MinValue ? cont.Period.StartDate.ToString("dd.MM.yyyy") : ""
                                , cont.Period.EndDate != DateTime.MinValue ? cont.Period.EndDate.ToString("dd.MM.yyyy") : ""
                                , _package.CurrentContextPeriod.StartDate != DateTime.MinValue ? _package.CurrentContextPeriod.StartDate.ToString("dd.MM.yyyy") : ""
                                , _package.CurrentContextPeriod.EndDate != DateTime.MinValue ? _package.CurrentContextPeriod.EndDate.ToString("dd.MM.yyyy") : ""
                                , cont.Period.Instant != DateTime.MinValue ? cont.Period.Instant.ToString("dd.MM.yyyy") : ""), TypeErrorLoad.Problem);
                }
                #endregion Отбор по словарю
                
            }
        }
        /// <summary>
        /// Date suffix for a fact key. An instant gives ":" plus ddMMyyyy. Durations give an empty
        /// string whether or not they match the current period, so a duration's Key equals its
        /// KeyPathWithoutDate.
        /// </summary>
        private string GetDatePackageForKey(Period p) {
          


              // DateTime.MinValue in Instant marks a duration Period.
              if (p.Instant!= DateTime.MinValue) {
                  return @":" + p.Instant.ToString("ddMMyyyy");
              }

            if (p.StartDate == _package.CurrentContextPeriod.StartDate) {
                if (p.EndDate == _package.CurrentContextPeriod.EndDate) {
                    return "";
                }
            }
            return "";
        }
        /// <summary>
        /// Decides whether a CSV context's dates fit a reporting period. An instant fits on the day
        /// before a period's start or on its end, and a duration fits only if both ends match
        /// exactly. The current period is checked first, then the additional one, then
        /// ContextPeriods. Results go into _lCheckDate. Under auto-create, dates after the current
        /// period's end are rejected, and other unmatched dates are accepted without being cached.
        /// </summary>
        private bool TestDateFromValue(CsvContext cont, bool _IsAutoCreatePeriods=false) {
            string keyPeriod = "";
            
            // Both overloads build the key the same way, so a CSV context and an XBRL period with
            // the same dates share one cache entry.
            if (cont.Date2 == null) {
                
                keyPeriod = cont.Date1.Value.ToShortDateString();
            }
            else {
                keyPeriod = cont.Date1.Value.ToShortDateString() + "-" + cont.Date2.Value.ToShortDateString();
            } 
            bool resultBool;
            
            // Repeated contexts with the same dates are decided once. This also fixes the answer
            // for the rest of the load, until a cache clear.
            if (_lCheckDate.TryGetValue(keyPeriod, out resultBool)) {
                return resultBool;
            }
                
            //проверка периода
            if (cont.Date2 == null)
            {
                // Example: current period from S to E. Instants on S-1 or on E are accepted.
                if (cont.Date1 == _package.CurrentContextPeriod.StartDate.AddDays(-1)
                     || cont.Date1 == _package.CurrentContextPeriod.EndDate)  {
                    _lCheckDate.Add(keyPeriod, true);
                    return true;
                }
                // The additional period applies only when the package needs it, with the same two
                // instant rules.
                if (_package.IsAdditionalPeriodNeeded)
                if (cont.Date1 == _package.CurrentAdditionalContextPeriod.StartDate.AddDays(-1)
                     || cont.Date1 == _package.CurrentAdditionalContextPeriod.EndDate) {
                    _lCheckDate.Add(keyPeriod, true);
                    return true;
                }
            }
            else if (cont.Date1 == _package.CurrentContextPeriod.StartDate && cont.Date2 == _package.CurrentContextPeriod.EndDate)
            {
                _lCheckDate.Add(keyPeriod, true);
                return true;
            }
            // Durations must match the additional period's start and end exactly.
            if (_package.IsAdditionalPeriodNeeded&& cont.Date2 != null)
            if (cont.Date1 == _package.CurrentAdditionalContextPeriod.StartDate && cont.Date2 == _package.CurrentAdditionalContextPeriod.EndDate) {
                _lCheckDate.Add(keyPeriod, true);
                return true;
            }
            // Earlier or other listed reporting periods follow the same rules as the current one.
            foreach (var r in _package.ContextPeriods) {
                if (cont.Date2 == null) {
                    if (cont.Date1 == r.StartDate.AddDays(-1)
                         || cont.Date1 == r.EndDate) {
                        _lCheckDate.Add(keyPeriod, true);
                        return true;
                    }
                }
                else if (cont.Date1 == r.StartDate && cont.Date2 == r.EndDate)
                {
                    _lCheckDate.Add(keyPeriod, true);
                    return true;
                }
            }
            // Auto-create accepts any date not after the current period's end. Such results are
            // not cached, so they are decided again each time.
            if (_IsAutoCreatePeriods) {
                // Anything ending after the current period's end cannot become an earlier period
                // and is rejected.
                if (cont.Date2 != null && cont.Date2 > _package.CurrentContextPeriod.EndDate
                        || cont.Date2 == null && cont.Date1 > _package.CurrentContextPeriod.EndDate)
                    return false;

                // Only durations are queued here, keyed by their "start-end" string. Instants get
                // their year-to-date period through CheckDate instead.
                if (cont.Date2 != null) {
                    Period per = new Period(cont.Date1.Value, cont.Date2.Value);
                    if (!_PeriodToAdd.ContainsKey(keyPeriod))
                        _PeriodToAdd.Add(keyPeriod, per);
                }
                return true;
            }
            // Without auto-create, a mismatch is cached as false, so later values with these dates
            // are rejected without rechecking.
            _lCheckDate.Add(keyPeriod, false);
            return false;
        }
        /// <summary>
        /// Same rules as the CsvContext overload, applied to an XBRL period where Instant is
        /// MinValue for durations.
        /// </summary>
        private bool TestDateFromValue(Period p, bool _IsAutoCreatePeriods = false) {

            string keyPeriod = "";
            // Keys match the CsvContext overload's format, so both share cache entries.
            if (p.Instant != DateTime.MinValue) {
                keyPeriod = p.Instant.ToShortDateString();
            }
            else {
                keyPeriod = p.StartDate.ToShortDateString() + "-" + p.EndDate.ToShortDateString();
            }
            bool resultBool;
            // Returns a cached decision from an earlier fact with the same dates.
            if (_lCheckDate.TryGetValue(keyPeriod, out resultBool)) {
                return resultBool;
            }
                
            //проверка периода
            if (p.Instant == _package.CurrentContextPeriod.StartDate.AddDays(-1)
                || p.Instant == _package.CurrentContextPeriod.EndDate
                || (_package.IsAdditionalPeriodNeeded && p.Instant == _package.CurrentAdditionalContextPeriod.StartDate.AddDays(-1))
                || (_package.IsAdditionalPeriodNeeded && p.Instant == _package.CurrentAdditionalContextPeriod.EndDate)
                || (p.StartDate == _package.CurrentContextPeriod.StartDate && p.EndDate == _package.CurrentContextPeriod.EndDate)
                || (_package.IsAdditionalPeriodNeeded && p.StartDate == _package.CurrentAdditionalContextPeriod.StartDate && p.EndDate == _package.CurrentAdditionalContextPeriod.EndDate)) {
                // Accepted against the current or additional period, using the opening-day-before,
                // closing-day and exact-duration rules together.
                _lCheckDate.Add(keyPeriod, true);
                return true;
            }
            // Listed periods use the same three rules, and the first match is cached as accepted.
            foreach (var r in _package.ContextPeriods) {
                if ((p.Instant == r.StartDate.AddDays(-1) 
                    || p.Instant == r.EndDate) 
                    || (p.StartDate == r.StartDate && p.EndDate == r.EndDate)) {
                    _lCheckDate.Add(keyPeriod, true);
                    return true;
                }
            }
            // Auto-create accepts earlier dates without caching them. Only durations are queued
            // for LoadValueNew to create.
            if (_IsAutoCreatePeriods) {
                // For durations the end date decides. For instants, EndDate is MinValue and the
                // instant itself decides.
                if (p.EndDate != DateTime.MinValue && p.EndDate > _package.CurrentContextPeriod.EndDate
                        || p.EndDate == DateTime.MinValue && p.Instant > _package.CurrentContextPeriod.EndDate)
                    return false;
               
                // Duplicates are dropped because the first queued Period for a key is kept.
                if (p.Instant == DateTime.MinValue)
                { 
                    Period perN;
                    if (!_PeriodToAdd.TryGetValue(keyPeriod, out perN)) {
                        
                        _PeriodToAdd.Add(keyPeriod, p);
                    }
                }

                return true;
            }
            // Without auto-create the rejection is cached.
            _lCheckDate.Add(keyPeriod, false);
            return false;
        }

        /// <summary>
        /// Получение имени для периода
        /// </summary>
        private string GetNamePeriod(DateTime StartDate, DateTime EndDate) {
            // The base name is start and end in yyyy-MM-dd joined by "-". While GetContextByName
            // finds that name, "_1", "_2" and so on are appended. For example, if the base name
            // and "_1" exist, the result ends in "_2".
            string _Rez = StartDate.ToString("yyyy-MM-dd") + '-' + EndDate.ToString("yyyy-MM-dd");

            int i = 0;
            while (true) {
                if (_package.GetContextByName(_Rez) == null) {
                    break;
                }
                i += 1;
                _Rez = StartDate.ToString("yyyy-MM-dd") + '-' + EndDate.ToString("yyyy-MM-dd") + '_' + i.ToString();

            }
            return _Rez;
        }

        /// <summary>
        /// Поиск по AxisMemberId TreeViewItem рекурсивно
        /// </summary>
        public TreeViewItem FindTreeViewItem(ObservableCollection<TreeViewItem> _tree, string key) {
            // Depth-first search that returns the first node whose AxisMemberId equals key. It
            // does not descend into nodes whose first child is an empty temporary item, so
            // unexpanded branches are not searched.
            foreach (var r in _tree) {
                if (r.AxisMemberId == key) { return r; }
                if (r.Children != null && r.Children.Any() && !r.Children[0].IsEmptyTemporaryItem) {
                    var fnd = FindTreeViewItem(r.Children, key);
                    if (fnd != null) { return fnd; }
                }
            }
            return null;
        }
        /// <summary>
        /// Проверка, является ли дата днем перед началом одного из отчетных периодов
        /// </summary>
        private bool IsStartDate(DateTime d) {
            // True when d is the day before some listed period starts, which is the
            // opening-balance date of that period.
            foreach (var r in _package.ContextPeriods) {
                if (r.StartDate.AddDays(-1) == d) return true;
            }
            return false;
        }
        
        /// <summary>
        /// Creates and registers a FactValue for a tree position that had none for this key. With
        /// _date, the KeyPath gets ":ddMMyyyy", matching GetDatePackageForKey, and an instant fact
        /// gets ReportDate. Begin facts get the standard period-start label role. If the element is
        /// missing, an unregistered FactValue is returned with IsCreate set.
        /// </summary>
        private FactValue CreateFactValue( CsvValues v, DateTime? _date,bool isForBegin) {
            FactValue _newFact = new FactValue() { IsCreate = true };
            if (_date.HasValue) {
                // The same suffix format as GetDatePackageForKey keeps v.Key == fact.KeyPath
                // working in LoadValueNew.
                _newFact.KeyPath = v.KeyPathWithoutDate + @":" + _date.Value.ToString("ddMMyyyy");
            }
            else {
                _newFact.KeyPath = v.KeyPathWithoutDate;
            }
            _newFact.KeyPathWithoutDate = v.KeyPathWithoutDate;
            _newFact.TypedNodeId = v.TypedNodeId;
           
            ElementBO _newElementBO = _builder.GetElement(v.Element_URI, v.Element_Name, out XsdBO xsdOut);

            if (_newElementBO == null) {

                MessageInLog(-1, "xbrl", string.Format(@"Не найден элемент со свойствами: prefix={0} ; ElementName={1} ; FulNmsp={2}   ", _builder.GetPrefixByFullNmsp(v.Element_URI), v.Element_Name, v.Element_URI), TypeErrorLoad.Problem);
                return _newFact;
            }

            // Copies name and attribute data from the taxonomy element. PeriodType and ElType must
            // be set before the checks below.
            _builder.SetFactNameAttributes(_newElementBO, _newFact);//Внесение информации об элементе в таксономии
            _builder.SetFactAttributes(_newElementBO, _newFact);
            
            if (_newFact.PeriodType == XsdPeriodType.instant) {
                _newFact.ReportDate = _date;
            }
            if (isForBegin) {
                // Standard XBRL role for period-start labels, used for the opening-balance copy of
                // an instant concept.
                _newFact.PreferredLabelRole = "http://www.xbrl.org/2003/role/periodStartLabel";
            } 
            // Every dimension segment ends with DELIMITER_BETWEEN_AXISES_WITH_MEMBERS, so more
            // than one part means the key has dimensions. For example, "p_X" gives one part and a
            // key with one member segment gives two.
            if (_newFact.KeyPath.Split(TreeViewItem.DELIMITER_BETWEEN_AXISES_WITH_MEMBERS).Count() > 1) {
                _newFact.IsLineItem = true;
                _newFact.ContextElement = v.ContextElement;
            }
            if (_newFact.ElType == XsdType.CustomType) {
                _builder.TryToFindNumericOrNonNumericType(_newFact);
            }
            // Registered under its full KeyPath. Dictionary.Add throws if that key is already
            // present.
            _builder.Facts.Add(_newFact.KeyPath, _newFact);
            _builder.CheckIfFactValueObjectExist(_newFact);
            // Prepares a past-period value slot for each listed period, so PastValues[name] can be
            // indexed in LoadValueNew.
            foreach (var r in _package.ContextPeriods) {
                _builder.AddFactValueObjectForPastPeriod(r, _newFact);
            }
            return _newFact;
        }
        /// <summary>
        /// Decides whether a value's footnotes are copied. On reload they always are, and the
        /// value's existing arcs are replaced. Otherwise they are copied only when the target value
        /// was empty before this load.
        /// </summary>
        private void SetFootNotes(FootNoteLink _fnl, Loc _locator, ValueClass _value, bool _isReLoadValue, bool flNotSetValue) {
            if (_isReLoadValue == false) {
                if (flNotSetValue == true) {
                    SetFootNotes(_fnl, _locator, _value, false);
                }
            }
            else {
                SetFootNotes(_fnl, _locator, _value, true);
            }
          
        }
        /// <summary>
        /// Copies footnotes attached to a source locator (from an XBRL fact) into the package's
        /// footnote link and links them to the target value. The package link is created on first
        /// need, and footnotes are matched by text. The value gets its own locator, created once,
        /// and an arc is added only if the same locator-footnote pair is not already linked. A null
        /// locator means the value has no footnotes.
        /// </summary>
        private void SetFootNotes(FootNoteLink _fnl,Loc _locator,ValueClass _value,bool deleteLink ) {
            if (_locator == null)
                return;
            if (_package.FootNoteLink==null) {
                // Creates the link on the UI thread. Create is called right after, before any
                // footnote or locator is added.
                Application.Current.Dispatcher.Invoke((Action)(() => {
                    _package.FootNoteLink = new FootNoteLink();
                    _package.FootNoteLink.Create();
                }));
               
            }
            foreach (var fn in _locator.FootNotes) {
                
                // Matching by text reuses the package's footnote when the same note text already
                // exists, even under a different label.
                FootNote fn_l =_package.FootNoteLink.FootNotes.FirstOrDefault(f =>f.Value==fn.Value);
                if (fn_l == null) {
                    fn_l = new FootNote() { 
                        FootNoteLink = _package.FootNoteLink,
                        Label = fn.Label,
                        Value = fn.Value
                    };
                    Application.Current.Dispatcher.Invoke((Action)(() => {
                        _package.FootNoteLink.FootNotes.Add(fn_l);
                    }));
                }
                if (_value.LocObj == null) {
                    _value.LocObj = new Loc()
                    {
                        FootNoteLink = _package.FootNoteLink,
                        Id = "id_footnote_elem_" + Guid.NewGuid().ToString(),
                        Label = "label_" + Guid.NewGuid().ToString()
                    };
                    _package.FootNoteLink.Locators.Add(_value.LocObj);
                }

                // On reload, arcs from this value's locator are removed before the arc for the
                // current footnote is checked and added.
                if (deleteLink) {
                    foreach (var need in _package.FootNoteLink.FootNoteArcs.Where(f=>f.Loc_label==_value.LocObj.Label).ToList()) {
                        _package.FootNoteLink.FootNoteArcs.Remove(need);
                    }
                }
                // Duplicate check on the arc's LocObj and FootNoteObj labels.
                if (_package.FootNoteLink.FootNoteArcs.FirstOrDefault(f => f.LocObj.Label == _value.LocObj.Label && f.FootNoteObj.Label == fn_l.Label) == null) {
                    _package.FootNoteLink.FootNoteArcs.Add(new FootNoteArc() { 
                        FootNoteLink = _package.FootNoteLink,
                        Loc_label = _value.LocObj?.Label,
                        Footnote_label = fn_l.Label
                    });
                }
            }
        }
        /// <summary>
        /// Second pass over the staged values. For each one it finds or creates the tree's
        /// FactValues for the same undated key and picks the target period: current (Value),
        /// additional (AdditionalValue) or a listed earlier period (PastValues). It validates unit,
        /// type, pattern and precision, then writes the value. Values are overwritten only on
        /// reload, otherwise only empty targets are filled. Each value that loads nowhere adds one
        /// to allLoadValue.
        /// </summary>
        public void LoadValueNew(Boolean _isReLoadValue, CancellationToken token, ref Int32 allLoadValue,FootNoteLink _fnl,bool _IsAutoCreatePeriods=false) {
            int count;
            int countInc = 0;

            // Periods queued by TestDateFromValue under auto-create are created first, so the
            // past-period matching below can find them.
            if (_IsAutoCreatePeriods) {
                foreach (var p in _PeriodToAdd) {
                    var per = p.Value;
                   string keyPeriod = per.StartDate.ToShortDateString() + "-" + per.EndDate.ToShortDateString();
                    string _name = GetNamePeriod(per.StartDate, per.EndDate);
                    ContextPeriod context = new ContextPeriod() { StartDate = per.StartDate, EndDate = per.EndDate, Name = _name };
                    _package.ContextPeriods.Add(context);
                    OnAddPastPeriod(context);
                    _lCheckDate.Add(keyPeriod, true);
                }
            }
            // The cache is cleared before the pass, so CheckDate calls below decide dates against
            // the updated period list.
            _lCheckDate.Clear();
            count = 0;
            countInc = 0;
            // Opening and closing dates of the additional period. MinValue when it is not needed,
            // so no instant matches them.
            DateTime _BeginPast = (_package.IsAdditionalPeriodNeeded) ? _package.CurrentAdditionalContextPeriod.StartDate.AddDays(-1) : DateTime.MinValue;
            DateTime _EndPast = (_package.IsAdditionalPeriodNeeded) ? _package.CurrentAdditionalContextPeriod.EndDate : DateTime.MinValue;
            // Opening-balance date of the current period: the day before its start, where
            // begin-placed instants are stored.
            DateTime startDateForPeriod = _package.CurrentContextPeriod.StartDate.AddDays(-1);
            DateTime endDateForPeriod = _package.CurrentContextPeriod.EndDate;
            foreach (CsvValues v in LCsvValues) {
                if (token.IsCancellationRequested) {
                    return;
                }

                count++;
                if (count % 1000 == 0) {
                    Loger.AddLogEntry(string.Format("Второй прогон.Загрузил {0} из {1}", count, LCsvValues.Count));
                }

                // Facts are gathered by undated key, so a concept's begin, end and duration facts
                // that share dimensions are collected together.
                string _path = v.KeyPathWithoutDate;
                List<FactValue> facts = null;
                facts = new List<FactValue>();
                //берем первоначального кандидата с одинаковым ключем
                var _tr = _builder.Facts;
                 
                 
                    // Linear scan of all builder facts for each staged value, so the cost grows
                    // with values times facts.
                    foreach (var r in _tr) {
                        if (string.Equals(r.Value.KeyPathWithoutDate, _path,StringComparison.Ordinal)) {
                            facts.Add(r.Value);
                        }
                    }
                

                if (count % 1000 == 0) {
                    Loger.AddLogEntry(string.Format("Второй прогон. закончил поиск " ));
                }

                bool _ExistForBegin = v.ExistForBegin;
                bool _ExistForEnd = v.ExistForEnd;
                bool _existForPeriod = false;
                // With auto-create, each instant may add a year-to-date period before placement is
                // decided.
                if (_IsAutoCreatePeriods && v.Period.Instant != DateTime.MinValue) {
                    CheckDate(v.Period.Instant, _ExistForBegin, _ExistForEnd);
                }
                bool _CreateFor_lineItemBegin = false;
                bool _CreateFor_lineItemEnd = false;
                
                // Here _existForPeriod marks an instant value that can take a begin or end
                // position. Durations go to the else branch.
                if (v.Period.Instant != DateTime.MinValue && (v.ExistForBegin || v.ExistForEnd)) {
                    _existForPeriod = true;
                    // By operator precedence, an instant on the opening date needs the begin flag,
                    // while an instant on the current closing date qualifies without any flag.
                    if (_ExistForBegin && v.Period.Instant == startDateForPeriod
                        ||v.Period.Instant ==endDateForPeriod) {
                        _CreateFor_lineItemBegin = true;
                    }
                    else {
                        _CreateFor_lineItemBegin = false;
                    }
                    
                    if (_package.IsAdditionalPeriodNeeded) {
                        if (_ExistForBegin && v.Period.Instant == _BeginPast 
                                            || v.Period.Instant == _EndPast) {
                            _CreateFor_lineItemEnd = true;
                        }
                        else {
                            _CreateFor_lineItemEnd = false;
                        }
                    }
                }
                else {//проверка периода
                    // A duration belongs to the current period only when both ends match it
                    // exactly.
                    if (v.ExistForPeriod) {
                        if (v.Period.StartDate == _package.CurrentContextPeriod.StartDate 
                            && v.Period.EndDate == endDateForPeriod) {
                            _CreateFor_lineItemBegin = true;
                        }
                        else {
                            _CreateFor_lineItemBegin = false;
                        }
                        if (_package.IsAdditionalPeriodNeeded) {
                            // The same exact-match rule for the additional period.
                            if (v.Period.StartDate == _package.CurrentAdditionalContextPeriod.StartDate 
                                && v.Period.EndDate == _EndPast) {
                                _CreateFor_lineItemEnd = true;
                            }
                            else {
                                _CreateFor_lineItemEnd = false;
                            }
                        }
                    }
                }
               

                //действия по поиску разреза по откр членам или сценарию
                FactValue factValToBegin = null;
                // Targets for an instant are the begin-dated and end-dated facts. A duration has a
                // single undated target.
                FactValue factValToEnd = null;
                if (_existForPeriod) {
                    if (_ExistForBegin == false && _ExistForEnd == false) {
                        MessageInLog(count, "Step 2", string.Format("Показатель с типом периода instant в таксономии не найден:\r\nКлюч значения: {0} ; Дата {2} ;  Значение : {1}", v.Key, v.Value, v.Period.Instant.ToString("dd.MM.yyyy")), TypeErrorLoad.Problem);
                        allLoadValue += 1;
                        continue;
                    }
               
                    if (_ExistForBegin) {
                        // Reuses an existing fact dated on the opening day, otherwise creates one
                        // and adds it to the local list.
                        factValToBegin = facts.FirstOrDefault(f => f.ReportDate == startDateForPeriod);
                        if (factValToBegin == null) {
                            factValToBegin = CreateFactValue( v, startDateForPeriod,true);
                            facts.Add(factValToBegin);
                        }
                      
                    }
                    if (_ExistForEnd) {
                        // Same for the closing day, with no period-start label role.
                        factValToEnd = facts.FirstOrDefault(f => f.ReportDate == endDateForPeriod);
                        if (factValToEnd == null) {
                            factValToEnd = CreateFactValue( v, endDateForPeriod,false);
                            facts.Add(factValToEnd);
                        }
                     
                    }
                   
                }
                else if (v.ExistForPeriod) {
                    // A duration reuses the first fact found for the key, whatever its date, or
                    // creates an undated one.
                    if (facts.Any()) {
                        factValToBegin = facts.First();
                    }
                    else {
                        factValToBegin = CreateFactValue( v, null,false);
                        facts.Add(factValToBegin);
                    }

                }
                List<FactValue> _ListLineItem = new List<FactValue>();
                if (factValToBegin != null) {
                    _ListLineItem.Add(factValToBegin);
                }
                if (factValToEnd != null) {
                    _ListLineItem.Add(factValToEnd);
                }
               
                // Counts the targets still possible. Each target rejected below decrements it, and
                // zero means the value loaded nowhere.
                var _inc = _ListLineItem.Count;
                //конец обработки

                bool wasEdited = false;

                bool _hasInDictionary = false;
                if (_ListLineItem.Count != 0) {

                    //Если валидации по типу и ед. измерения
                    if (v.UnitObj != null) {
                        // Unit rules by element type. Integer and monetary reject xbrli:pure and
                        // xbrli:shares. Decimal requires pure, shares requires shares, and any
                        // other type requires one of the two. For example, a decimal element with
                        // a currency measure is rejected. Only the first target's type is checked,
                        // since all targets share one concept.
                        if ((_ListLineItem[0].ElType == XsdType.IntegerItemType || _ListLineItem[0].ElType == XsdType.MonetaryItemType) && (v.UnitObj.Measure == "xbrli:pure" || v.UnitObj.Measure == "xbrli:shares")
                            || _ListLineItem[0].ElType == XsdType.DecimalItemType && v.UnitObj.Measure != "xbrli:pure"
                            || _ListLineItem[0].ElType == XsdType.SharesItemType && v.UnitObj.Measure != "xbrli:shares"
                            || (_ListLineItem[0].ElType != XsdType.IntegerItemType && _ListLineItem[0].ElType != XsdType.MonetaryItemType && _ListLineItem[0].ElType != XsdType.DecimalItemType && _ListLineItem[0].ElType != XsdType.SharesItemType && (v.UnitObj.Measure != "xbrli:pure" && v.UnitObj.Measure != "xbrli:shares"))) {
                            MessageInLog(v.NumberString, "Value", string.Format("Единица измерения не соответствует типу данных {0}\r\nпоказатель: {1}; Единица измерения= {2} ", _ListLineItem[0].ElType, v.Element_Name, v.UnitObj.Measure), TypeErrorLoad.Problem);
                            allLoadValue += 1;
                            continue;
                        }
                    }
                    //проверка на вхождения в типЫ
                    bool _hasTypeValidationMistakes = false;
                    // Same basic-type validation as in the first pass, now on the type the tree
                    // fact carries.
                    switch (_ListLineItem[0].ElType) {
                        case XsdType.StringItemType:
                        case XsdType.IntegerItemType:
                        case XsdType.DecimalItemType:
                        case XsdType.SharesItemType:
                        case XsdType.BooleanItemType:
                        case XsdType.DateItemType:
                        case XsdType.DateTimeItemType:
                        case XsdType.MonetaryItemType:
                            _hasTypeValidationMistakes = !ServiceLocator.Current.GetInstance<IXsdTypeConverterService>().TryValidate(_ListLineItem[0].ElType, v.Value);  
                            break;
                    }
                    if (_hasTypeValidationMistakes) {
                        MessageInLog(v.NumberString, "Value", string.Format("Не соответствует типу данных {0}\r\nпоказатель: {1}; Значение= {2} ", _ListLineItem[0].ElType, v.Element_Name, v.Value), TypeErrorLoad.Problem);
                        allLoadValue += 1;
                        continue;
                    }

                    // Taxonomy pattern facets are applied as .NET regular expressions to the raw
                    // value.
                    if (!String.IsNullOrEmpty(_ListLineItem[0].Pattern) && !Regex.IsMatch(v.Value, _ListLineItem[0].Pattern)) {
                        MessageInLog(v.NumberString, "Value", string.Format("Значение не соответствует шаблону показателя {0}\r\nпоказатель: {1}; Значение= {2} ", _ListLineItem[0].Pattern, v.Element_Name, v.Value), TypeErrorLoad.Problem);
                        allLoadValue += 1;
                        continue;
                    }

                    // Any non-blank Precision cell rejects the value. Decimals is the only
                    // accepted accuracy attribute.
                    if (!string.IsNullOrWhiteSpace(v.Precision)) {
                        MessageInLog(v.NumberString, "Value", string.Format("Показатель имеет недопустимый атрибут - точность. \r\nПоказатель: {0}; Значение= {1} ", v.Element_Name, v.Value), TypeErrorLoad.Problem);
                        allLoadValue += 1;
                        continue;
                    }
                    // Each target fact decides on its own whether this value belongs to it. The
                    // three branches below are tried in order, and each either writes or skips.
                    foreach (var fact in _ListLineItem) {
                        bool _FromBegin = fact.ReportDate == startDateForPeriod;
                        bool _FromEnd = fact.ReportDate == endDateForPeriod;
                        bool _FromDefaultMember = fact.ReportDate == null;

#region  Перечисления 
                        // An enumeration value must be one of the allowed keys. Null is tested as
                        // "". A miss is remembered so the period-mismatch message below is not
                        // also logged.
                        if (fact.ElType == XsdType.EnumerationItemType && fact.EnumItems != null) {
                            if (!fact.EnumItems.Keys.Contains(v.Value??"")) {
                                _hasInDictionary = true;
                                MessageInLog(count, "xbrl", string.Format("У значения типа ПЕРЕЧИСЛЕНИЕ отсутствует такое значение в списке возможных. \r\nКлюч значения: {0} ;  Значение : {1}", fact.KeyPath, v.Value), TypeErrorLoad.Problem);
                                _inc--;
                                continue;
                            }
                        }
#endregion 
                        bool _Exist = false;
                        // Current-period target. Only the fact whose KeyPath equals the value's
                        // Key takes it. For an instant on the closing date, the begin fact's key
                        // carries the opening date and is skipped.
                        if (_CreateFor_lineItemBegin) {
                            if (v.Key == fact.KeyPath) {
                                // A value counts as empty when it is null or renders as "". Only
                                // empty values are filled unless _isReLoadValue is set.
                                bool _isNullValue = (fact.Value.Value == null || fact.Value.Value.ToString() == "");

                                if (_isReLoadValue || !_isReLoadValue && _isNullValue) {
                                    fact.Value.Value = v.Value;
                                    SetFootNotes(_fnl, v.Locator, fact.Value, _isReLoadValue, _isNullValue);
                                  
                                    wasEdited = true;
                                    _Exist = true;
                                }
                                // A matched target goes to the unit step even when the value was
                                // not written. _Exist then stays false, so format and unit follow
                                // the rules there.
                                goto Set_Unit;
                            }
                            _inc--;
                            continue;
                        }
                        // Additional-period target. An opening date goes to the begin fact, a
                        // closing date to the end fact, and an exact duration to the undated fact.
                        if (_CreateFor_lineItemEnd) {
                            
                            if (v.Period.Instant == _BeginPast & _FromBegin
                                || v.Period.Instant == _EndPast & _FromEnd
                                || (v.Period.StartDate== _package.CurrentAdditionalContextPeriod.StartDate && v.Period.EndDate== _EndPast) & _FromDefaultMember
                                
                                ) {
                                bool _isNullValue = (fact.AdditionalValue.Value == null || fact.AdditionalValue.Value.ToString() == "");

                                if (_isReLoadValue || !_isReLoadValue && _isNullValue) {
                                    fact.AdditionalValue.Value = v.Value;
                                    SetFootNotes(_fnl, v.Locator, fact.AdditionalValue, _isReLoadValue, _isNullValue);
                                     
                                    wasEdited = true;
                                    _Exist = true;
                                }
                                goto Set_Unit;
                            }
                            _inc--;
                            continue;
                        }

                        // Neither current nor additional: the first listed period matching by date
                        // and fact kind takes the value, under PastValues by that period's name.
                        if (!_CreateFor_lineItemEnd && !_CreateFor_lineItemBegin) {
                            if (_package.ContextPeriods.Count > 0) {
                                bool find = false;
                                foreach (var r in _package.ContextPeriods) {
                                    if (_ExistForBegin && v.Period.Instant == r.StartDate.AddDays(-1) && _FromBegin
                                        || v.Period.Instant == r.EndDate && _FromEnd
                                        || (v.Period.StartDate == r.StartDate && v.Period.EndDate == r.EndDate) && _FromDefaultMember 
                                        ) {

                                        // PastValues is indexed by period name. CreateFactValue
                                        // prepares an entry per listed period through
                                        // AddFactValueObjectForPastPeriod.
                                        bool _isNullValue = (fact.PastValues[r.Name].Value == null || fact.PastValues[r.Name].Value.ToString() == "");

                                        if (_isReLoadValue || !_isReLoadValue && _isNullValue)
                                        {
                                            fact.PastValues[r.Name].Value = v.Value;
                                            fact.PastValues[r.Name].ElType = fact.ElType;
                                            find = true;
                                            wasEdited = true;
                                            SetFootNotes(_fnl, v.Locator, fact.PastValues[r.Name], _isReLoadValue, _isNullValue);
                                            _Exist = true;
                                            break;
                                        }
                                        // A matched but already filled past value still counts as
                                        // found, so this target is not decremented.
                                        find = true;
                                        break;
                                    }
                                }
                                if (find) {
                                    goto Set_Unit;
                                }
                            }
                            _inc--;
                            continue;
                        }
                        // Shared tail for matched targets. Enumeration facts skip format and unit
                        // because their schema has no such attribute.
                        Set_Unit:
                        if (fact.ElType != XsdType.EnumerationItemType) {//для всего кроме Перечисления  ( для Перечисления attribute отсутствует in xsd-schema   FormatForVisual)
                            // A whole-number Decimals sets the fact's display rounding, e.g. "2"
                            // gives FormatType Разрядность with FormatValue 2. Non-numeric text is
                            // ignored.
                            if (!string.IsNullOrWhiteSpace(v.Decimals) && int.TryParse(v.Decimals, out int _decimals)) {
                                if (_Exist || fact.IsCreate || !fact.IsCreate && _isReLoadValue && (_CreateFor_lineItemBegin | _CreateFor_lineItemEnd)) {
                                    fact.FormatType = FormatTypeEnum.Разрядность;
                                    fact.FormatValue = _decimals;
                                }

                            }
                            // Unit and format are changed only when the value was written, the
                            // fact is new, or on reload for current or additional period targets.
                            // Filled past-period values keep their unit.
                            if (_Exist || fact.IsCreate || !fact.IsCreate && _isReLoadValue && (_CreateFor_lineItemBegin | _CreateFor_lineItemEnd)) {
                                fact.SetUnit(v.UnitObj);
                            }
                        }
                        // IsCreate is cleared so a later value for the same fact treats it as
                        // existing.
                        v.IsFindNode = true;

                        countInc += 1;
                        fact.IsCreate = false;


                    }
                    // Every target was rejected. The value counts as not loaded and gets a
                    // period-mismatch message, unless an enumeration message already explained it.
                    if (_inc == 0) {
                        
                        allLoadValue += 1;
                        if (!_hasInDictionary) {
                            string _datePeriod = (v.Period.Instant == DateTime.MinValue) ? (v.Period.StartDate.ToString("dd.MM.yyyy") + "_" + v.Period.EndDate.ToString("dd.MM.yyyy")) : v.Period.Instant.ToString("dd.MM.yyyy");
                            MessageInLog(v.NumberString, "Value", string.Format("Не соответствует отчетным периодам\r\nпоказатель: {0} ({1})   ; Значение= {2} ", v.Element_Name, _datePeriod, v.Value), TypeErrorLoad.Problem);
                        }

                    }
                    else if (!wasEdited) {
                        // Some target matched but none was written because it was already filled.
                        // The message appears only outside reload, while the value is counted and
                        // TypeError set to Problem in both modes.
                        if (!_isReLoadValue) {
                            MessageInLog(v.NumberString, "Value", string.Format("Не загрузилось значение для показателя, т.к. значение уже заполнено в отчете. \r\nПоказатель: {0}   ; Значение= {1} ", v.Element_Name, v.Value), TypeErrorLoad.Problem);
                        }
                        allLoadValue += 1;
                        TypeError = TypeErrorLoad.Problem;
                    }
                   // Typed dimension values become domains of opened dimensions only after a value
                   // was written.
                   if (wasEdited &&v.IsMemberTyped) {
                        AddTypedDomainsToOpenedDimensions(v);
                   }
                 
                   }
            }
        }
        /// <summary>
        /// Добавляет домен открытого измерения, если его еще нет.
        /// </summary>
        /// <param name="v"></param>
        private void AddTypedDomainsToOpenedDimensions(CsvValues v) {
            // Registers each typed member value of a loaded value as a domain of its opened
            // dimension, so it appears as a selectable member. A domain with the same display name
            // is added only once.
            TypedMemberCollection typedMembers = null;

            if (v.ScenarioObj != null && v.ScenarioObj.TypedMembers != null && v.ScenarioObj.TypedMembers.Any()) {
                typedMembers = v.ScenarioObj.TypedMembers;
            }
            // When both scenario and segment have typed members, the segment's list is used.
            if (v.SegmentObj != null && v.SegmentObj.TypedMembers != null && v.SegmentObj.TypedMembers.Any()) {
                typedMembers = v.SegmentObj.TypedMembers;
            }

            if (typedMembers != null) {
                foreach (var td in typedMembers) {
                    var tdn = _builder.GetPrefixByFullNmsp(td.Dimension.Namespace) + "_" + td.Dimension.Name;

                    //поиск нужного анализатора
                    var ddCount = _package.OpenedDimensions.Count;
                    // Opened dimensions are matched by the end of their Href, either "#" plus the
                    // name with ":" turned into "_", or the prefix_name form.
                    var ddName = "#" + td.Dimension.Name.Replace(":", "_");
                    HycDimension dd = null;
                    for (int i = 0; i < ddCount; i++) {
                        var d = _package.OpenedDimensions[i];
                        if (d.Href.EndsWith(ddName) || d.Href.EndsWith(tdn)) {
                            dd = d;
                            break;
                        }
                    }

                    //добавление домена, если нет
                    if (dd.Domains == null) {
                        // The domain list is created on first use.
                        dd.Domains = new List<HycDomain>();
                    }
                    // Domains are compared by display name, so repeated typed values add one
                    // domain.
                    if (dd.Domains.FirstOrDefault(d=>d.DisplayName == td.Value) == null) {
                        dd.Domains.Add(new HycDomain { DisplayName = td.Value, IsTyped = true });
                    }
                }
            }
        }

        /// <summary>
        /// Поиск узлов дерева для открытых осей (IsNodeForTypedMembers), у которых есть ветка без заполненных значений; найденные показатели записываются в factValues.
        /// </summary>
        /// <param name="_package"></param>
        /// <param name="_tree"></param>
        /// <param name="factValues"></param>
        public static void FindTreeItemForTypedMemberWithoutValue(PackageModel _package, ObservableCollection<TreeViewItem> _tree, List<FactValue> factValues) {
            // Walks the whole tree. For every node flagged for typed members it collects, through
            // TestIfNodeHasEmptyBranches, a representative fact from branches with no value in any
            // period. It also keeps recursing into every node's children, so nested typed nodes
            // are found too.
            foreach (var r in _tree) {
                if (r.IsNodeForTypedMembers) {
                    TestIfNodeHasEmptyBranches(_package, r.Children, factValues);
                }
                if (r.Children != null && r.Children.Any()) {
                    FindTreeItemForTypedMemberWithoutValue(_package, r.Children, factValues);
                }
            }
        }

        /// <summary>
        /// For the siblings in _tree, the first line item stops the loop. If its parent's subtree
        /// has no filled value, the first non-abstract fact under that line item is added to
        /// factValues. Non-line-item siblings met before it are searched recursively. The return
        /// value is always true.
        /// </summary>
        private static bool TestIfNodeHasEmptyBranches(PackageModel _package, ObservableCollection<TreeViewItem> _tree, List<FactValue> factValues) {
            foreach (var r in _tree) {
                if (r.IsLineItem) {
                    if (CheckIfHasFilledFact(_package, r.Parent)) {
                        break;
                    } else {
                        var _fctValue = GetFirstNonAbstractLineItem(r);
                        if (_fctValue == null) {
                            break;
                        }
                        factValues.Add(_fctValue);
                        break;
                    }
                    
                }
                if (r.Children != null && r.Children.Any()) {
                    TestIfNodeHasEmptyBranches(_package, r.Children, factValues);
                }
            }
            return true;
        }

        /// <summary>
        /// Depth-first: returns the node's own fact if it is concrete, otherwise the first concrete
        /// fact among its descendants, or null if all are abstract.
        /// </summary>
        private static FactValue GetFirstNonAbstractLineItem(TreeViewItem r) {
            if (!r.IsAbstract) {
                return r.Fact;
            }
            else {
                foreach (var node in r.Children) {
                    var child =  GetFirstNonAbstractLineItem(node);
                    if (child != null) {
                        return child;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// True if any non-abstract descendant holds a non-empty value for the current period, the
        /// additional period (when needed) or any listed earlier period. Abstract nodes are only
        /// descended into.
        /// </summary>
        private static bool CheckIfHasFilledFact(PackageModel _package, TreeViewItem node) {
            foreach (var child in node.Children) {
                if (!child.IsAbstract) {
                    if (child.Fact.Value.Value != null && child.Fact.Value.Value.ToString() != ""
                            ||(_package.IsAdditionalPeriodNeeded && child.Fact.AdditionalValue.Value!= null && child.Fact.AdditionalValue.Value.ToString() != "")
                            ||_package.ContextPeriods.Count>0 && IfPastPeriodsHaveAnyValue(child, _package)){
                        return true;
                    }
                }
                if (CheckIfHasFilledFact(_package, child)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Looks up each listed period's PastValues entry by name and reports true at the first one
        /// that is non-null and renders as non-empty.
        /// </summary>
        private static bool IfPastPeriodsHaveAnyValue  (TreeViewItem child,PackageModel _package) {
            foreach (var place in _package.ContextPeriods) {
                var Value = child.Fact.PastValues[place.Name];
                if (Value != null && Value.ToString() != "") { return true; }
            }
            return false;
        }

        #region Event
        /// <summary>
        /// Raised for each ContextPeriod this class adds to the package, on the UI thread.
        /// </summary>
        public event AddPastPeriodHandler AddPastPeriod;
        /// <summary>
        /// Handlers run synchronously through Dispatcher.Invoke, so the caller waits until the UI
        /// has processed the new period. Nothing happens when there are no subscribers.
        /// </summary>
        private void OnAddPastPeriod(ContextPeriod context)
        {
            if (AddPastPeriod != null)
            {

                Application.Current.Dispatcher.Invoke((Action)(() =>
                {
                    AddPastPeriod(context);
                }));

            }
        }
        #endregion Event
        #endregion Method
    }
}
