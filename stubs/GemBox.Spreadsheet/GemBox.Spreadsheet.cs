// Stand-in for GemBox.Spreadsheet (a commercial library no registry here serves): only the members
// PelneLin calls (SetLicenseKey, MyReport, GenerateExcel), writing the .xlsx through ClosedXML.
// Units as the callers use them: font size in twentieths of a point, column width in 1/256 of a
// character, row height in twips; row and column indexes are 0-based.
using System;
using System.Collections.Generic;
using System.Data;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public static class SpreadsheetInfo
    {
        /// <summary>
        /// Any non-empty text is taken as the licence, because the key itself is never checked, and
        /// GemBox's free-mode limits on rows and sheets do not apply.
        /// </summary>
        internal static string LsLicenseKey;

        // Only a non-empty key sets the licence; nothing else does.
        public static void SetLicense(string key)
        {
            if (!string.IsNullOrEmpty(key))
                LsLicenseKey = key;
        }
    }

    public sealed class ExcelFile
    {
        private readonly XLWorkbook LoWorkbook = new XLWorkbook();

        public ExcelFile() { Worksheets = new ExcelWorksheetCollection(LoWorkbook); }

        public ExcelWorksheetCollection Worksheets { get; private set; }

        public void SaveXlsx(string path)
        {
            if (SpreadsheetInfo.LsLicenseKey == null)
                throw new InvalidOperationException("GemBox.Spreadsheet: no licence is set; call SpreadsheetInfo.SetLicense first.");
            LoWorkbook.SaveAs(path);
        }
    }

    /// <summary>
    /// Only Add is offered, whereas GemBox's collection can also be indexed, counted and
    /// enumerated.
    /// </summary>
    public sealed class ExcelWorksheetCollection
    {
        private readonly XLWorkbook LoWorkbook;

        internal ExcelWorksheetCollection(XLWorkbook workbook) { LoWorkbook = workbook; }

        // ClosedXML refuses (ArgumentException) a name the workbook already has.
        public ExcelWorksheet Add(string name) { return new ExcelWorksheet(LoWorkbook.Worksheets.Add(name)); }
    }

    public sealed class ExcelWorksheet
    {
        private readonly IXLWorksheet LoSheet;

        internal ExcelWorksheet(IXLWorksheet sheet)
        {
            LoSheet = sheet;
            Cells = new CellRange(sheet);
            Columns = new ExcelColumnCollection(sheet);
            Rows = new ExcelRowCollection(sheet);
        }

        public CellRange Cells { get; private set; }
        public ExcelColumnCollection Columns { get; private set; }
        public ExcelRowCollection Rows { get; private set; }

        // Column names in the first row (when columnHeaders), then the rows, typed; DBNull stays empty.
        public void InsertDataTable(DataTable table, string startCell, bool columnHeaders)
        {
            IXLCell LoStart = LoSheet.Cell(startCell);
            int LiRow = LoStart.Address.RowNumber, LiCol = LoStart.Address.ColumnNumber;
            if (columnHeaders)
            {
                for (int LiC = 0; LiC < table.Columns.Count; LiC++)
                    LoSheet.Cell(LiRow, LiCol + LiC).SetValue(table.Columns[LiC].ColumnName);
                LiRow++;
            }
            foreach (DataRow LdrRow in table.Rows)
            {
                for (int LiC = 0; LiC < table.Columns.Count; LiC++)
                    if (LdrRow[LiC] != DBNull.Value)
                        LoSheet.Cell(LiRow, LiCol + LiC).SetValue(LdrRow[LiC]);
                LiRow++;
            }
        }
    }

    public sealed class CellRange
    {
        private readonly IXLWorksheet LoSheet;

        internal CellRange(IXLWorksheet sheet) { LoSheet = sheet; }

        public ExcelCell this[int row, int column] { get { return new ExcelCell(LoSheet.Cell(row + 1, column + 1)); } }

        // 0-based row and column to a cell name: (0, 0) is "A1", (0, 27) is "AB1".
        public static string RowColumnToPosition(int row, int column)
        {
            return XLHelper.GetColumnLetterFromNumber(column + 1) + (row + 1);
        }
    }

    /// <summary>
    /// Style can only be assigned here, not read back or changed in place as GemBox's cell style
    /// can.
    /// </summary>
    public sealed class ExcelCell
    {
        private readonly IXLCell LoCell;

        internal ExcelCell(IXLCell cell) { LoCell = cell; }

        // The style's settings are copied onto the cell when assigned.
        public CellStyle Style { set { value.ApplyTo(LoCell.Style); } }
    }

    public sealed class ExcelColumnCollection
    {
        private readonly IXLWorksheet LoSheet;

        internal ExcelColumnCollection(IXLWorksheet sheet) { LoSheet = sheet; }

        public ExcelColumn this[int index] { get { return new ExcelColumn(LoSheet.Column(index + 1)); } }
        public ExcelColumn this[string letters] { get { return new ExcelColumn(LoSheet.Column(letters)); } }
    }

    public sealed class ExcelColumn
    {
        private readonly IXLColumn LoColumn;

        internal ExcelColumn(IXLColumn column) { LoColumn = column; }

        public void AutoFit() { LoColumn.AdjustToContents(); }

        public int Width
        {
            get { return (int)Math.Round(LoColumn.Width * 256); }
            set { LoColumn.Width = value / 256.0; }
        }

        // Settings made through this style reach the column at once.
        public CellStyle Style { get { return new CellStyle(LoColumn.Style); } }
    }

    public sealed class ExcelRowCollection
    {
        private readonly IXLWorksheet LoSheet;

        internal ExcelRowCollection(IXLWorksheet sheet) { LoSheet = sheet; }

        public ExcelRow this[int index] { get { return new ExcelRow(LoSheet.Row(index + 1)); } }
    }

    public sealed class ExcelRow
    {
        private readonly IXLRow LoRow;

        internal ExcelRow(IXLRow row) { LoRow = row; }

        public int Height
        {
            get { return (int)Math.Round(LoRow.Height * 20); }
            set { LoRow.Height = value / 20.0; }
        }
    }

    /// <summary>
    /// Only Left exists here, while GemBox has more alignments; any value added must also be a name
    /// in ClosedXML's XLAlignmentHorizontalValues, because CellStyle converts it with Enum.Parse.
    /// </summary>
    public enum HorizontalAlignmentStyle { Left }

    /// <summary>
    /// Only Center exists here, while GemBox also has Top, Bottom and others; the same Enum.Parse
    /// name rule applies.
    /// </summary>
    public enum VerticalAlignmentStyle { Center }

    [Flags]
    public enum MultipleBorders { Left = 1, Right = 2, Top = 4, Bottom = 8, Outside = Left | Right | Top | Bottom }

    /// <summary>
    /// Only Thin exists here, while GemBox has many line styles; SetBorders maps the name onto
    /// XLBorderStyleValues with Enum.Parse.
    /// </summary>
    public enum LineStyle { Thin }

    // A style is a list of settings; each is kept for cells it is assigned to later, and applied
    // at once to the column style it was taken from, if any.
    public sealed class CellStyle
    {
        private readonly List<Action<IXLStyle>> LoSettings = new List<Action<IXLStyle>>();
        private readonly IXLStyle LoTarget;

        public CellStyle() : this(null) { }

        internal CellStyle(IXLStyle target)
        {
            LoTarget = target;
            FillPattern = new ExcelFillPattern(this);
            Font = new ExcelFont(this);
            Borders = new ExcelBorders(this);
        }

        public ExcelFillPattern FillPattern { get; private set; }
        public ExcelFont Font { get; private set; }
        public ExcelBorders Borders { get; private set; }

        public HorizontalAlignmentStyle HorizontalAlignment
        {
            set { Set(s => s.Alignment.Horizontal = (XLAlignmentHorizontalValues)Enum.Parse(typeof(XLAlignmentHorizontalValues), value.ToString())); }
        }

        public VerticalAlignmentStyle VerticalAlignment
        {
            set { Set(s => s.Alignment.Vertical = (XLAlignmentVerticalValues)Enum.Parse(typeof(XLAlignmentVerticalValues), value.ToString())); }
        }

        internal void Set(Action<IXLStyle> setting)
        {
            LoSettings.Add(setting);
            if (LoTarget != null)
                setting(LoTarget);
        }

        internal void ApplyTo(IXLStyle style)
        {
            foreach (Action<IXLStyle> LoSetting in LoSettings)
                LoSetting(style);
        }
    }

    public sealed class ExcelFillPattern
    {
        private readonly CellStyle LoStyle;

        internal ExcelFillPattern(CellStyle style) { LoStyle = style; }

        public void SetSolid(System.Drawing.Color color)
        {
            LoStyle.Set(s => s.Fill.SetPatternType(XLFillPatternValues.Solid).Fill.SetBackgroundColor(XLColor.FromColor(color)));
        }
    }

    public sealed class ExcelFont
    {
        public const int BoldWeight = 700;

        private readonly CellStyle LoStyle;

        internal ExcelFont(CellStyle style) { LoStyle = style; }

        public System.Drawing.Color Color { set { LoStyle.Set(s => s.Font.FontColor = XLColor.FromColor(value)); } }

        // Bold from BoldWeight up.
        public int Weight { set { LoStyle.Set(s => s.Font.Bold = value >= BoldWeight); } }

        public string Name { set { LoStyle.Set(s => s.Font.FontName = value); } }

        // In twentieths of a point.
        public int Size { set { LoStyle.Set(s => s.Font.FontSize = value / 20.0); } }
    }

    public sealed class ExcelBorders
    {
        private readonly CellStyle LoStyle;

        internal ExcelBorders(CellStyle style) { LoStyle = style; }

        public void SetBorders(MultipleBorders borders, System.Drawing.Color color, LineStyle lineStyle)
        {
            XLBorderStyleValues LoLine = (XLBorderStyleValues)Enum.Parse(typeof(XLBorderStyleValues), lineStyle.ToString());
            XLColor LoColor = XLColor.FromColor(color);
            LoStyle.Set(s =>
            {
                if ((borders & MultipleBorders.Left) != 0) s.Border.SetLeftBorder(LoLine).Border.SetLeftBorderColor(LoColor);
                if ((borders & MultipleBorders.Right) != 0) s.Border.SetRightBorder(LoLine).Border.SetRightBorderColor(LoColor);
                if ((borders & MultipleBorders.Top) != 0) s.Border.SetTopBorder(LoLine).Border.SetTopBorderColor(LoColor);
                if ((borders & MultipleBorders.Bottom) != 0) s.Border.SetBottomBorder(LoLine).Border.SetBottomBorderColor(LoColor);
            });
        }
    }
}
