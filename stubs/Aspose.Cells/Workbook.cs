// Stand-in for the paid Aspose.Cells library, backed by NPOI: the workbook, its worksheets, loading and saving.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells;

public enum SaveFormat { Xlsx, Xls, Csv, Xlsb }

public class LoadOptions
{
    public string Password { get; set; }
}

public class WorkbookSettings
{
    public string Password { get; set; }
}

// The default cell style: a cell given it loses its formatting.
public class Style { }

public class Workbook
{
    internal readonly IWorkbook Book;

    private Workbook(IWorkbook book)
    {
        Book = book;
        Worksheets = new WorksheetCollection(this);
    }

    public Workbook() : this(new XSSFWorkbook()) => Worksheets.Add("Sheet1");

    public Workbook(string path) : this(path, new LoadOptions()) { }

    public Workbook(string path, LoadOptions options) : this(Path.GetExtension(path).Equals(".csv",
        StringComparison.OrdinalIgnoreCase) ? ReadCsv(path) : Open(path, options.Password)) { }

    public WorksheetCollection Worksheets { get; }

    public WorkbookSettings Settings { get; } = new();

    public Style CreateStyle() => new();

    // Appends the other workbook's sheets; a name already taken gets a number.
    public void Combine(Workbook other)
    {
        foreach (var ws in other.Worksheets)
        {
            var name = ws.Name;
            for (var n = 2; Book.GetSheet(name) != null; n++) name = $"{ws.Name} ({n})";
            Worksheets.Add(name).Copy(ws);
        }
    }

    public void Save(string path, SaveOptions options) =>
        Save(path, options.SaveFormat, (int)((XlsbSaveOptions)options).CompressionType);

    public void Save(string path, SaveFormat format) => Save(path, format, 0);

    private void Save(string path, SaveFormat format, int compressionLevel)
    {
        // Aspose can save an .xls file with a password; this stub throws for .xls as well as for
        // .csv.
        if (Settings.Password != null && format is SaveFormat.Xls or SaveFormat.Csv)
            throw new NotSupportedException($"Cannot save a password in a {format} file: only xlsx and xlsb files hold one.");
        if (format == SaveFormat.Csv)
        {
            File.WriteAllText(path, WriteCsv(Worksheets[0].Cells));
            return;
        }

        var book = Book;
        if ((format == SaveFormat.Xls) != (Book is HSSFWorkbook))
        {
            // NPOI cannot copy sheets between its .xls and .xlsx classes: copy cell by cell.
            var target = new Workbook(format == SaveFormat.Xls ? new HSSFWorkbook() : new XSSFWorkbook());
            foreach (var ws in Worksheets) target.Worksheets.Add(ws.Name).Copy(ws);
            book = target.Book;
        }

        // An Xlsb save writes the same Office Open XML package as Xlsx here, because it goes
        // through NPOI's XSSF workbook. Aspose writes the binary .xlsb format.
        using var stream = new MemoryStream();
        book.Write(stream, true);
        var bytes = compressionLevel > 0 ? Deflate(stream.ToArray(), compressionLevel) : stream.ToArray();
        File.WriteAllBytes(path, Settings.Password == null ? bytes : AgileEncryption.Encrypt(bytes, Settings.Password));
    }

    // The same package with its entries deflated at the level given (1 to 9).
    private static byte[] Deflate(byte[] package, int level)
    {
        using var output = new MemoryStream();
        using (var zip = new ZipOutputStream(output) { UseZip64 = UseZip64.Off })
        {
            zip.SetLevel(level);
            foreach (var entry in new ZipArchive(new MemoryStream(package)).Entries)
            {
                zip.PutNextEntry(new ZipEntry(entry.FullName));
                entry.Open().CopyTo(zip);
            }
        }

        return output.ToArray();
    }

    private static IWorkbook Open(string path, string password) =>
        password == null
            ? WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(path)))
            : WorkbookFactory.Create(new MemoryStream(File.ReadAllBytes(path)), password, false);

    private static IWorkbook ReadCsv(string path)
    {
        var book = new XSSFWorkbook();
        var cells = new Cells(book.CreateSheet("Sheet1"));
        var text = File.ReadAllText(path);
        var field = new StringBuilder();
        int row = 0, column = 0;
        var quoted = false;
        for (var i = 0; i <= text.Length; i++)
        {
            var ch = i < text.Length ? text[i] : '\n';
            if (quoted && ch == '"' && i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
            else if (ch == '"') quoted = !quoted;
            else if (quoted || ch != ',' && ch != '\n' && ch != '\r') field.Append(ch);
            else if (ch != '\r')
            {
                var value = field.ToString();
                if (value != "")
                    cells[row, column].PutValue(double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                        out var number) ? number : value);
                field.Clear();
                if (ch == ',') column++;
                else (row, column) = (row + 1, 0);
            }
        }

        return book;
    }

    private static string WriteCsv(Cells cells)
    {
        var csv = new StringBuilder();
        for (var r = 0; r <= cells.MaxDataRow; r++)
            csv.AppendLine(string.Join(",", Enumerable.Range(0, cells.MaxDataColumn + 1).Select(c =>
            {
                var value = cells[r, c].StringValue;
                return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : $"\"{value.Replace("\"", "\"\"")}\"";
            })));
        return csv.ToString();
    }
}

public class WorksheetCollection : IEnumerable<Worksheet>
{
    private readonly Workbook workbook;
    private readonly List<Worksheet> sheets = new();

    internal WorksheetCollection(Workbook workbook)
    {
        this.workbook = workbook;
        foreach (var sheet in workbook.Book) sheets.Add(new Worksheet(sheet));
    }

    public Worksheet this[int index] => sheets[index];

    public int Count => sheets.Count;

    public Worksheet Add(string name)
    {
        sheets.Add(new Worksheet(workbook.Book.CreateSheet(name)));
        return sheets[^1];
    }

    public void RemoveAt(int index)
    {
        workbook.Book.RemoveSheetAt(index);
        sheets.RemoveAt(index);
    }

    public void Clear()
    {
        while (Count > 0) RemoveAt(0);
    }

    public IEnumerator<Worksheet> GetEnumerator() => sheets.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Worksheet
{
    internal readonly ISheet Sheet;

    internal Worksheet(ISheet sheet)
    {
        Sheet = sheet;
        Cells = new Cells(sheet);
    }

    public string Name => Sheet.SheetName;

    public int Index => Sheet.Workbook.GetSheetIndex(Sheet);

    public Cells Cells { get; }

    // Replaces this sheet's cells with the other sheet's, which may be in another workbook.
    public void Copy(Worksheet source)
    {
        // Only cell values, formulas and styles are copied here. Aspose's Copy also brings the
        // source sheet's pictures, shapes and other sheet settings.
        Cells.Clear();
        Cells.CopyRows(source.Cells, 0, 0, source.Sheet.LastRowNum + 1, null, null);
    }
}
