// Stand-in for the paid Aspose.Cells library, backed by NPOI: a sheet's cells, copying and searching them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Aspose.Cells;

public enum LookInType { Values }

public enum LookAtType { Contains }

public enum PasteType { DefaultExceptBorders }

public class FindOptions
{
    public LookInType LookInType { get; set; }
    public LookAtType LookAtType { get; set; }
}

public class CopyOptions
{
    public bool ReferToDestinationSheet { get; set; }
}

public class PasteOptions
{
    public PasteType PasteType { get; set; }
    public bool Transpose { get; set; }
}

public class Range
{
    public int RowCount { get; internal set; }
}

public class Cells : IEnumerable
{
    internal readonly ISheet Sheet;

    internal Cells(ISheet sheet) => Sheet = sheet;

    public Cell this[int row, int column] => new(Sheet, row, column);

    public int Count => All.Count();

    // Both are read in the tools' loop conditions: each row is searched from its end.
    public int MaxDataRow => RowList.Reverse().FirstOrDefault(r => LastDataColumn(r) >= 0)?.RowNum ?? -1;

    public int MaxDataColumn => RowList.Select(LastDataColumn).DefaultIfEmpty(-1).Max();

    public Range MaxDisplayRange => new() { RowCount = MaxDataRow + 1 };

    public RowCollection Rows => new(this);

    private IEnumerable<IRow> RowList => Enumerable.Range(0, Sheet.LastRowNum + 1).Select(Sheet.GetRow).Where(r => r != null);

    private IEnumerable<ICell> All => RowList.SelectMany(r => r.Cells);

    private IEnumerable<ICell> Data => All.Where(c => c.CellType != CellType.Blank);

    private static int LastDataColumn(IRow row)
    {
        for (var c = row.LastCellNum - 1; c >= 0; c--)
            if (row.GetCell(c) is { CellType: not CellType.Blank }) return c;
        return -1;
    }

    // A snapshot, so that the loop body may change or empty the cells it is given.
    public IEnumerator GetEnumerator() => All.Select(c => new Cell(Sheet, c.RowIndex, c.ColumnIndex)).ToList().GetEnumerator();

    public void Clear()
    {
        foreach (var row in RowList.ToList()) Sheet.RemoveRow(row);
    }

    // The next cell after previousCell, row by row, whose displayed value holds the text; null when there is none.
    public Cell Find(object what, Cell previousCell, FindOptions options) => Data
        .Select(c => new Cell(Sheet, c.RowIndex, c.ColumnIndex))
        .Where(c => previousCell == null || c.Row > previousCell.Row ||
                    c.Row == previousCell.Row && c.Column > previousCell.Column)
        .FirstOrDefault(c => c.StringValue.Contains(what.ToString(), StringComparison.OrdinalIgnoreCase));

    public void CopyRow(Cells source, int sourceRow, int destinationRow) =>
        CopyRows(source, sourceRow, destinationRow, 1, null, null);

    // Copies values, formulas and styles; a transposed copy puts source cell (r, c) at (destination + c, r - sourceRow).
    public void CopyRows(Cells source, int sourceRow, int destinationRow, int count, CopyOptions copyOptions,
        PasteOptions pasteOptions)
    {
        // Of pasteOptions only Transpose is read. PasteType is ignored, so borders come along with
        // the styles, unlike Aspose's DefaultExceptBorders, which leaves them out. copyOptions is
        // never read in this stub, while Aspose applies its settings to the copy.
        var transpose = pasteOptions?.Transpose == true;
        var styles = new Dictionary<short, ICellStyle>();
        for (var i = 0; i < count; i++)
        {
            var old = Sheet.GetRow(destinationRow + i);
            if (!transpose && old != null) Sheet.RemoveRow(old);
            foreach (var cell in source.Sheet.GetRow(sourceRow + i)?.Cells ?? new List<ICell>())
                CopyCell(cell, transpose
                    ? new Cell(Sheet, destinationRow + cell.ColumnIndex, i).Make()
                    : new Cell(Sheet, destinationRow + i, cell.ColumnIndex).Make(), styles);
        }
    }

    public void DeleteRow(int row)
    {
        if (Sheet.GetRow(row) is { } old) Sheet.RemoveRow(old);
        if (row < Sheet.LastRowNum) Sheet.ShiftRows(row + 1, Sheet.LastRowNum, -1);
    }

    public void DeleteColumn(int column)
    {
        foreach (var row in RowList)
            for (int c = column, last = row.LastCellNum; c < last; c++)
            {
                if (row.GetCell(c) is { } old) row.RemoveCell(old);
                if (row.GetCell(c + 1) is { } next) CopyCell(next, row.CreateCell(c), null);
            }
    }

    // Styles go along within one workbook or between two of one kind; between .xls and .xlsx only the number format.
    private static void CopyCell(ICell source, ICell target, Dictionary<short, ICellStyle> styles)
    {
        var type = source.CellType;
        if (type == CellType.Formula)
        {
            target.SetCellFormula(source.CellFormula);
            type = source.CachedFormulaResultType;
        }

        if (type == CellType.Numeric) target.SetCellValue(source.NumericCellValue);
        else if (type == CellType.String) target.SetCellValue(source.StringCellValue);
        else if (type == CellType.Boolean) target.SetCellValue(source.BooleanCellValue);
        else if (type == CellType.Error) target.SetCellErrorValue(source.ErrorCellValue);

        var book = target.Sheet.Workbook;
        if (book == source.Sheet.Workbook) target.CellStyle = source.CellStyle;
        else if (source.CellStyle.Index != 0)
        {
            if (!styles.TryGetValue(source.CellStyle.Index, out var style))
            {
                styles[source.CellStyle.Index] = style = book.CreateCellStyle();
                if (book.GetType() == source.Sheet.Workbook.GetType()) style.CloneStyleFrom(source.CellStyle);
                else style.DataFormat = book.CreateDataFormat().GetFormat(source.CellStyle.GetDataFormatString());
            }

            target.CellStyle = style;
        }
    }
}

public class RowCollection
{
    private readonly Cells cells;

    internal RowCollection(Cells cells) => this.cells = cells;

    public Row this[int index] => new(cells, index);
}

public class Row
{
    private readonly Cells cells;
    private readonly int index;

    internal Row(Cells cells, int index) => (this.cells, this.index) = (cells, index);

    public Cell GetCellOrNull(int column) => cells[index, column].Raw == null ? null : cells[index, column];
}

public class Cell
{
    private static readonly ConditionalWeakTable<IWorkbook, ICellStyle> DateStyles = new();
    private readonly ISheet sheet;
    internal readonly int Row, Column;

    internal Cell(ISheet sheet, int row, int column) => (this.sheet, Row, Column) = (sheet, row, column);

    internal ICell Raw => sheet.GetRow(Row)?.GetCell(Column);

    public string Name => new CellReference(Row, Column).FormatAsString();

    public bool IsFormula => Raw?.CellType == CellType.Formula;

    public string StringValue => Raw == null ? "" : new DataFormatter().FormatCellValue(Raw,
        IsFormula ? sheet.Workbook.GetCreationHelper().CreateFormulaEvaluator() : null);

    public object Value
    {
        get
        {
            var cell = Raw;
            switch (cell?.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell?.CellType)
            {
                case CellType.Numeric: return DateUtil.IsCellDateFormatted(cell) ? cell.DateCellValue : cell.NumericCellValue;
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                case CellType.Error: return FormulaError.ForInt(cell.ErrorCellValue).String;
                default: return null;
            }
        }
        set
        {
            Raw?.SetBlank();
            if (value == null) return;
            var cell = Make();
            if (value is string text) cell.SetCellValue(text);
            else if (value is bool flag) cell.SetCellValue(flag);
            else if (value is DateTime date)
            {
                cell.SetCellValue(date);
                if (!DateUtil.IsCellDateFormatted(cell))
                    cell.CellStyle = DateStyles.GetValue(sheet.Workbook, book =>
                    {
                        var style = book.CreateCellStyle();
                        style.DataFormat = 22; // built-in "m/d/yy h:mm"
                        return style;
                    });
            }
            else cell.SetCellValue(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }
    }

    public void PutValue(object value) => Value = value;

    public void SetStyle(Style style)
    {
        // The style passed in is ignored, and the cell gets the workbook's default style at index
        // 0 instead. Aspose applies the given style's settings. A cell that does not exist yet is
        // left as it is here.
        if (Raw != null) Raw.CellStyle = sheet.Workbook.GetCellStyleAt(0);
    }

    internal ICell Make()
    {
        var row = sheet.GetRow(Row) ?? sheet.CreateRow(Row);
        return row.GetCell(Column) ?? row.CreateCell(Column);
    }
}
