/*
 * Plain data holders for the Excel export: a row pairing a fact with its hierarchy labels, the
 * settings that bound an export, the outcome of one export step, and the open Telerik streaming
 * objects with the cell formats used to write a workbook. None of these types holds logic; they
 * only carry values between the code that fills them and the code that reads them.
 */
using Welverio.CB.XBRL_Converter.Model;
using Welverio.CB.XBRL_Converter.Xbrl_Handle;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Telerik.Documents.SpreadsheetStreaming;

namespace Welverio.CB.XBRL_Converter.Export {
    public class ExportToExcelRow {
        public int Index { get; set; }
        public FactValue Fact { get; set; }
        /// <summary>
        /// Created with each row and never replaced, so callers add labels to it rather than assign
        /// it; the integer keys are chosen by the code that fills it.
        /// </summary>
        public readonly Dictionary<int, string> HierarchyLevels = new Dictionary<int, string>();
    }

    public class ExportToExcelSettings {
        public string ExportFolder { get; set; }
        public int RowsMaxCount { get; set; }
        public int HierarchyLevelsMaxCount { get; set; }
        public ContextPeriod CurrentContextPeriod { get; set; }
        public ContextPeriod CurrentAdditionalContextPeriod { get; set; }
        public ObservableCollection<ContextPeriod> OtherContextPeriods { get; set; }
        public int ExportRoleNameMaxLength { get; set; }
        public bool UseFormat { get; set; }
        public ReplaceForbiddenCharacters OnReplaceForbiddenCharacters { get; set; }
    }

    public class ExportProcessResult {
        public ExportProcessResultType Result { get; set; }
        public string Message { get; set; }
        public int RowIndex { get; set; }
        public string ExportKey { get; set; }
    }

    public class SpreadsheetStreamingSettings {
        public FileStream FileStream { get; set; }
        public IWorkbookExporter WorkbookExporter { get; set; }
        public IWorksheetExporter WorksheetExporter { get; set; }
        public SpreadCellFormat HeaderRowCellFormat { get; set; }
        public SpreadCellFormat TableRowNumberCellFormat { get; set; }
        public SpreadCellFormat TableRowTextCellFormat { get; set; }
        public SpreadCellFormat TableRowValueFactCellFormat { get; set; }
    }
}
