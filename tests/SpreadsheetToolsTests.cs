/*
 * Tests each tool on small workbooks that Make writes from a compact text spec and that Dump reads
 * back in the same notation with displayed values. Because the two notations match, each expected
 * string reads as the sheet's grid: sheets separated by spaces, rows by ';', cells by ','. The
 * tests cover search, parse, rotate, reverse, replace, clear, style clearing, repair, convert,
 * merge, split, protect and unlock, compress, and the message a tool returns for a null output
 * path.
 */
using DefaultNamespace;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace SpreadsheetMcp.Tests;

public class SpreadsheetToolsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly SpreadsheetTools tools = new();

    public void Dispose() => Directory.Delete(dir, true);

    // Writes a workbook from "Sheet=a,1;b,2" specs: ';' parts rows, ',' cells, '=' a formula, a number stays a number.
    private string Make(string file, params string[] sheets)
    {
        var path = Path.Combine(dir, file);
        IWorkbook book = file.EndsWith(".xls") ? new HSSFWorkbook() : new XSSFWorkbook();
        foreach (var spec in sheets)
        {
            // Only the first '=' splits off the sheet name, so a formula cell keeps its own. For
            // example, "One=a,1;,=B1*2" gives sheet One with row 0 "a" and 1, and row 1 with an
            // empty A2 and =B1*2 in B2.
            var parts = spec.Split('=', 2);
            var sheet = book.CreateSheet(parts[0]);
            var rows = parts[1].Split(';');
            for (var r = 0; r < rows.Length; r++)
            {
                var values = rows[r].Split(',');
                for (var c = 0; c < values.Length; c++)
                    if (values[c].StartsWith('=')) (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellFormula(values[c][1..]);
                    else if (double.TryParse(values[c], out var n)) (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(n);
                    else if (values[c] != "") (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(values[c]);
            }
        }

        // Stores each formula's result in the file, so a reader that does not evaluate still sees
        // a value.
        book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
        using var stream = File.Create(path);
        book.Write(stream);
        return path;
    }

    // The sheets of a saved file as "Sheet=a,1;b,2", the values as displayed.
    internal static string Dump(string path, string password = null)
    {
        // With a password, WorkbookFactory decrypts the file; without one, an encrypted file fails
        // to open, which the protect tests rely on.
        using var book = password == null ? WorkbookFactory.Create(File.OpenRead(path)) : WorkbookFactory.Create(path, password);
        var format = new DataFormatter();
        var evaluator = book.GetCreationHelper().CreateFormulaEvaluator();
        // A missing row becomes an empty entry and trailing empty cells are trimmed. So A1 "x"
        // with row 2 missing and A3 "y" dumps as "Data=x;;y". An empty row's negative LastCellNum
        // is clamped to 0.
        return string.Join(" ", Enumerable.Range(0, book.NumberOfSheets).Select(book.GetSheetAt).Select(sheet =>
            sheet.SheetName + "=" + string.Join(";", Enumerable.Range(0, sheet.LastRowNum + 1).Select(r =>
                string.Join(",", Enumerable.Range(0, Math.Max((int)(sheet.GetRow(r)?.LastCellNum ?? 0), 0))
                    .Select(c => format.FormatCellValue(sheet.GetRow(r).GetCell(c), evaluator)))
                    .TrimEnd(',')))));
    }

    [Fact]
    public void Search_ListsEveryMatchingCellSheetBySheet()
    {
        var a = Make("a.xlsx", "One=apple pie,x;Pear,APPLE", "Two=none");
        var b = Make("b.xls", "Data=crab apple");

        var one = tools.SearchSpreadsheetFile(new[] { a }, "apple");
        // Spacer lines of " " are dropped and "===" separator lines are shortened, so only the
        // listed lines are compared. The match ignores case (B2 "APPLE"), and Two is listed even
        // though nothing in it matched.
        Assert.Equal("Searched Text: apple|===|Sheet name: One|Cell Name: A1|Cell Value: apple pie|Cell Name: B2|" +
                     "Cell Value: APPLE|===|Sheet name: Two|===",
            string.Join("|", one.Split('\n').Where(l => l != " ").Select(l => l.StartsWith("===") ? "===" : l)));

        var two = tools.SearchSpreadsheetFile(new[] { a, b }, "crab");
        // With several inputs, each file's result starts with a "File:" line.
        Assert.Contains($"File: {b}\nSearched Text: crab", two);
        Assert.Contains("Sheet name: Data\n \nCell Name: A1\nCell Value: crab apple", two);
        // A null search text returns a message instead of throwing.
        Assert.Equal("Cannot search for null text.", tools.SearchSpreadsheetFile(new[] { a }, null));
    }

    [Fact]
    public void Parse_WritesEveryValueOfEverySheetToText()
    {
        var path = Make("p.xlsx", "One=a,1;,=B1*2", "Two=z");

        Assert.Equal("Successfully parsed the spreadsheet file.", tools.ParseSpreadsheetFile(new[] { path }, dir + "/out"));

        var text = File.ReadAllText(Directory.GetFiles(dir + "/out/p", "*.txt").Single());
        // The text holds B2's computed value 2, not its formula.
        Assert.Equal("Worksheet: One\na\n  1\n  2\n\nWorksheet: Two\nz\n\n", text.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("270", "Data=3,6;2,5;1,4")]
    [InlineData("90", "Data=4,1;5,2;6,3")]
    [InlineData("column", "Data=3,2,1;6,5,4")]
    [InlineData("row", "Data=4,5,6;1,2,3")]
    [InlineData("row_to_column", "Data=1,4;2,5;3,6")]
    public void Rotate_GivesTheLayoutOfEachType(string type, string expected)
    {
        // Starting from 1,2,3;4,5,6: "270" moves the top-right cell to the top left, "90" turns
        // the other way, "column" mirrors left to right, "row" swaps the rows, and "row_to_column"
        // transposes.
        tools.RotateSpreadsheetFile(new[] { Make("r.xlsx", "Data=1,2,3;4,5,6") }, dir, type);

        Assert.Equal(expected, Dump(dir + "/r_rotated.xlsx"));
    }

    [Theory]
    [InlineData("rows", "Data=4,5,6;1,2,3")]
    [InlineData("columns", "Data=3,2,1;6,5,4")]
    [InlineData("both", "Data=6,5,4;3,2,1 Two=b,a")]
    public void Reverse_ReversesRowsColumnsOrBoth(string type, string expected)
    {
        tools.ReverseSpreadsheetFile(new[] { Make("v.xls", "Data=1,2,3;4,5,6", "Two=a,b") }, dir, type);

        // StartsWith checks only the first sheet for rows and columns; the "both" row also shows
        // that Two is reversed.
        Assert.StartsWith(expected, Dump(dir + "/v_reversed.xls"));
    }

    [Theory]
    [InlineData(false, false, "pear pie,pear,pear,pear pie")]
    [InlineData(true, false, "Apple pie,Apple,pear,pear pie")]
    [InlineData(false, true, "Apple pie,pear,pear,apple pie")]
    [InlineData(true, true, "Apple pie,Apple,pear,apple pie")]
    public void Replace_HonoursCaseAndWholeCell(bool caseSensitive, bool wholeCell, string expected)
    {
        // Row 2 checks that a number and a formula keep their cell types after the replacement.
        // With case sensitivity and whole-cell matching both on, only the cell exactly equal to
        // "apple" changes.
        var path = Make("t.xlsx", "Data=Apple pie,Apple,apple,apple pie;1,=A2+1");

        tools.ReplaceTextInSpreadsheetFile("apple", "pear", caseSensitive, wholeCell, new[] { path }, dir);

        Assert.Equal("Data=" + expected + ";1,2", Dump(dir + "/t_replaced.xlsx"));
        using var book = new XSSFWorkbook(File.OpenRead(dir + "/t_replaced.xlsx"));
        Assert.Equal(new[] { CellType.Numeric, CellType.Formula }, book.GetSheetAt(0).GetRow(1).Cells.Select(c => c.CellType));
    }

    [Theory]
    [InlineData("all", "Data=")]
    [InlineData("cells", "Data=")]
    [InlineData("formulas", "Data=a,,1;b,,2;a;;x")]
    [InlineData("duplicate", "Data=b,,2;a,,1;;x")]
    [InlineData("duplicate-rows", "Data=b,,2;a,,1;;x")]
    [InlineData("blank", "Data=a,1;b,2;a,1;x")]
    [InlineData("blank-rows", "Data=a,,1;b,,2;a,,1;x")]
    [InlineData("blank-columns", "Data=a,1;b,2;a,1;;x")]
    public void Clear_RemovesOnlyWhatIsAsked(string what, string expected)
    {
        // Column B and row 3 are empty, and =0+1 displays 1. For "duplicate", the row showing a,,1
        // that comes first goes and the rows below move up, giving b,,2;a,,1;;x.
        var path = Make("c.xlsx", "Data=a,,1;b,,2;a,,=0+1;;x");

        tools.ClearSpreadsheetFile(new[] { path }, dir, new List<string> { what });

        Assert.Equal(expected, Dump(dir + "/c_cleared.xlsx"));
    }

    [Fact]
    public void ClearStyles_PutsCellsBackToTheDefaultStyle()
    {
        var book = new HSSFWorkbook();
        var cell = book.CreateSheet("Data").CreateRow(0).CreateCell(0);
        cell.SetCellValue(45000);
        cell.CellStyle = book.CreateCellStyle();
        // Format 14 is a built-in date format, so 45000 displays as a date until styles are
        // cleared and it shows as General.
        cell.CellStyle.DataFormat = 14;
        using (var stream = File.Create(dir + "/s.xls")) book.Write(stream);
        Assert.Equal("Data=3/15/23", Dump(dir + "/s.xls"));

        tools.ClearSpreadsheetFile(new[] { dir + "/s.xls" }, dir, new List<string> { "styles" });

        Assert.Equal("Data=45000", Dump(dir + "/s_cleared.xls"));
    }

    [Fact]
    public void Repair_WritesTheWorkbookAgain()
    {
        var path = Make("r.xls", "One=a,1", "Two=b,=One!B1*3");

        Assert.Equal("Successfully repaired the spreadsheet file.", tools.RepairSpreadsheetFile(new[] { path }, dir + "/out"));

        // The cross-sheet formula One!B1*3 still gives 3 in the rewritten file.
        Assert.Equal("One=a,1 Two=b,3", Dump(dir + "/out/r_repaired.xls"));
    }

    [Fact]
    public void Convert_KeepsTheValuesBetweenFormats()
    {
        var xlsx = Make("a.xlsx", "Data=x,1.5;\"q\",=B1*2");
        File.WriteAllText(dir + "/c.csv", "n,t\n1,\"a,b\"\n");

        // The format is accepted in any case and with or without a leading dot: "XLS", "csv" and
        // ".xlsx".
        tools.ConvertSpreadsheetFile(new[] { xlsx }, dir + "/xls", "XLS");
        tools.ConvertSpreadsheetFile(new[] { xlsx, dir + "/c.csv" }, dir + "/csv", "csv");
        tools.ConvertSpreadsheetFile(new[] { dir + "/xls/a.xls", dir + "/c.csv" }, dir + "/xlsx", ".xlsx");

        Assert.Equal("Data=x,1.5;\"q\",3", Dump(dir + "/xls/a.xls"));
        // The cell holding "q" with its quotes is written with each quote doubled inside a quoted
        // field; a field containing a comma, "a,b", stays one cell.
        Assert.Equal("x,1.5\n\"\"\"q\"\"\",3\n", File.ReadAllText(dir + "/csv/a.csv"));
        Assert.Equal("n,t\n1,\"a,b\"\n", File.ReadAllText(dir + "/csv/c.csv"));
        Assert.Equal("Data=x,1.5;\"q\",3", Dump(dir + "/xlsx/a.xlsx"));
        // A CSV input becomes a single sheet named Sheet1.
        Assert.Equal("Sheet1=n,t;1,a,b", Dump(dir + "/xlsx/c.xlsx"));
        // Called directly, a tool's exception is not wrapped, so the ArgumentException from
        // GetSaveFormat arrives as is.
        var error = Assert.Throws<ArgumentException>(() => tools.ConvertSpreadsheetFile(new[] { xlsx }, dir, "pdf"));
        Assert.Contains("'pdf'", error.Message);
    }

    [Fact]
    public void Merge_PutsEverySheetIntoOneWorkbook()
    {
        var a = Make("a.xlsx", "Sheet1=a", "Other=o");
        var b = Make("b.xls", "Sheet1=b");

        tools.MergeSpreadsheetFile(new[] { a, b }, dir + "/m.xlsx", "xlsx");

        // Sheets follow file order, then sheet order, and a repeated name gets " (2)".
        Assert.Equal("Sheet1=a Other=o Sheet1 (2)=b", Dump(dir + "/m.xlsx"));
        Assert.Equal("Cannot merge files because of the paths are empty",
            tools.MergeSpreadsheetFile(Array.Empty<string>(), dir + "/m.xlsx", "xlsx"));
    }

    [Fact]
    public void Split_WritesOneFilePerSheet()
    {
        var a = Make("a.xls", "One=1,2", "Two=x");

        // Each sheet goes into a folder named after its input and is renamed Sheet1 there. The
        // format asked for, xls, applies to .xlsx inputs too.
        tools.SplitSpreadsheetFile(new[] { a, Make("b.xlsx", "B=b") }, dir + "/out", "xls");

        Assert.Equal("Sheet1=1,2", Dump(dir + "/out/a/One.xls"));
        Assert.Equal("Sheet1=x", Dump(dir + "/out/a/Two.xls"));
        Assert.Equal("Sheet1=b", Dump(dir + "/out/b/B.xls"));
    }

    [Fact]
    public void Protect_TheOutputOpensOnlyWithThePassword()
    {
        var a = Make("a.xlsx", "Data=x,1");
        var b = Make("b.xlsx", "One=y", "Two=2");

        Assert.Equal("Successfully protect spreadsheet file.", tools.ProtectSpreadsheetFile(new[] { a }, dir + "/one", "pw"));
        tools.ProtectSpreadsheetFile(new[] { a, b }, dir + "/two", "pw");

        Assert.ThrowsAny<Exception>(() => Dump(dir + "/one/a_protected.xlsx"));
        Assert.Equal("Data=x,1", Dump(dir + "/one/a_protected.xlsx", "pw"));
        Assert.Equal("One=y Two=2", Dump(dir + "/two/b_protected.xlsx", "pw"));
        // .xls input is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => tools.ProtectSpreadsheetFile(new[] { Make("c.xls", "D=1") }, dir, "pw"));
    }

    [Fact]
    public void Unlock_NeedsTheRightPassword()
    {
        tools.ProtectSpreadsheetFile(new[] { Make("a.xlsx", "Data=x,1") }, dir, "secret");
        var locked = dir + "/a_protected.xlsx";

        Assert.Equal("Successfully unlock spreadsheet file.", tools.UnlockSpreadsheetFile(new[] { locked }, dir + "/out", "secret"));

        // The output name adds "_unlocked" to the input's name.
        Assert.Equal("Data=x,1", Dump(dir + "/out/a_protected_unlocked.xlsx"));
        // A wrong password throws, and the message mentions the password.
        Assert.Contains("password", Assert.ThrowsAny<Exception>(
            () => tools.UnlockSpreadsheetFile(new[] { locked }, dir + "/bad", "wrong")).Message, StringComparison.OrdinalIgnoreCase);
        // A null password returns a message instead of throwing.
        Assert.Equal("Cannot unlock spreadsheet file because the password is null.",
            tools.UnlockSpreadsheetFile(new[] { locked }, dir, null));
    }

    [Fact]
    public void Compress_SavesAtTheLevelAskedAndOpensAgain()
    {
        // 400 repetitive rows make the gap between compression levels show in the file size.
        var big = Make("big.xlsx", "Data=" + string.Join(";", Enumerable.Range(0, 400).Select(i => $"row {i} of the sheet,{i}")));
        var small = Make("small.xls", "Data=a,1");

        tools.CompressSpreadsheetFile(new[] { big }, dir + "/1", 1);
        tools.CompressSpreadsheetFile(new[] { big, small }, dir + "/9", 9);

        // The .xlsb output is a deflated Open XML package, so WorkbookFactory opens it and Dump
        // matches the source.
        Assert.True(new FileInfo(dir + "/1/big_compressed.xlsb").Length > new FileInfo(dir + "/9/big_compressed.xlsb").Length);
        Assert.Equal(Dump(big), Dump(dir + "/1/big_compressed.xlsb"));
        Assert.Equal(Dump(big), Dump(dir + "/9/big_compressed.xlsb"));
        Assert.Equal("Data=a,1", Dump(dir + "/9/small_compressed.xlsb"));
    }

    [Fact]
    public void NullOutputPath_AnswersWithTheToolsMessage()
    {
        var path = Make("n.xlsx", "Data=1");

        // Each tool answers a null output path with a message of its own rather than an exception.
        Assert.Equal("Cannot rotate the spreadsheet files because the output paths are null.",
            tools.RotateSpreadsheetFile(new[] { path }, null, "90"));
        Assert.Equal("Cannot clear the spreadsheet files because the output paths are null.",
            tools.ClearSpreadsheetFile(new[] { path }, null, new List<string> { "all" }));
    }
}
