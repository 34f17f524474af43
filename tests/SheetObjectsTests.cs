/*
 * Builds one .xlsx or .xls file per test, holding one object of each kind its format allows, runs
 * a tool on it and reopens the output with NPOI to count what is left. Count turns the first sheet
 * into one string of counts. A test edits only the counts its tool should change, then compares
 * the whole string, so removing some other kind as well also fails the test. Other tests cover
 * picture extraction, chart images written per sheet, and watermark backgrounds. Each instance
 * works in its own temporary directory, which Dispose deletes.
 */
using DefaultNamespace;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.Text.RegularExpressions;
using Xunit;

namespace SpreadsheetMcp.Tests;

// Files that hold comments, hyperlinks, tables, scenarios, pictures, charts, shapes, text boxes and OLE objects.
public class SheetObjectsTests : IDisposable
{
    /// <summary>
    /// A 2x2 opaque red PNG. Parse_WritesEachPictureOut compares the extracted files with these
    /// bytes, so a picture must come out unchanged.
    /// </summary>
    private static readonly byte[] Png = PngOf(new Rgba32(255, 0, 0));
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly SpreadsheetTools tools = new();

    /// <summary>
    /// Deletes recursively, including the "out", "one" and "two" folders the tools write into.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    private static byte[] PngOf(Rgba32 colour)
    {
        using var image = new Image<Rgba32>(2, 2, colour);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    // A sheet "Data" with the value "v" in A1 and one object of each kind that its format holds.
    private string Make(string file, string sheets = "Data")
    {
        // The extension picks the format: ".xls" gives the binary HSSF workbook, anything else
        // gives XSSF.
        IWorkbook book = file.EndsWith(".xls") ? new HSSFWorkbook() : new XSSFWorkbook();
        foreach (var name in sheets.Split(','))
        {
            var sheet = book.CreateSheet(name);
            var cell = sheet.CreateRow(0).CreateCell(0);
            cell.SetCellValue("v");
            var drawing = sheet.CreateDrawingPatriarch();
            // In .xls the comment is itself a drawing shape, an HSSFComment. Count and the tools'
            // shape filters leave it out, so comments are counted only through GetCellComments.
            cell.CellComment = drawing.CreateCellComment(drawing.CreateAnchor(0, 0, 0, 0, 1, 1, 3, 4));
            cell.CellComment.String = book.GetCreationHelper().CreateRichTextString("note");
            var link = book.GetCreationHelper().CreateHyperlink(HyperlinkType.Url);
            link.Address = "https://example.com/";
            sheet.GetRow(0).CreateCell(1).Hyperlink = link;
            drawing.CreatePicture(drawing.CreateAnchor(0, 0, 0, 0, 5, 5, 6, 6), book.AddPicture(Png, PictureType.PNG));
            // .xls gets a text box, a simple shape and an OLE object, but no chart, table or
            // scenario. The continue skips the XSSF-only part.
            if (drawing is HSSFPatriarch patriarch)
            {
                patriarch.CreateTextbox(new HSSFClientAnchor(0, 0, 0, 0, 1, 8, 2, 9));
                patriarch.CreateSimpleShape(new HSSFClientAnchor(0, 0, 0, 0, 3, 8, 4, 9));
                // The OLE object carries its own PNG preview. The picture filters add "and not
                // HSSFObjectData" so that this preview is not counted as a picture.
                patriarch.CreateObjectData(new HSSFClientAnchor(0, 0, 0, 0, 5, 8, 6, 9),
                    ((HSSFWorkbook)book).AddOlePackage(new byte[] { 1, 2, 3 }, "a.bin", "a.bin", "a.bin"),
                    book.AddPicture(Png, PictureType.PNG));
                continue;
            }

            var x = (XSSFDrawing)drawing;
            // txBox is set by hand because Count and the TextBoxes clear both recognise an .xlsx
            // text box only by that flag.
            x.CreateTextbox(new XSSFClientAnchor(0, 0, 0, 0, 1, 8, 2, 9)).GetCTShape().nvSpPr.cNvSpPr.txBox = true;
            x.CreateSimpleShape(new XSSFClientAnchor(0, 0, 0, 0, 3, 8, 4, 9));
            // The chart adds a graphic frame to the drawing, so an .xlsx sheet has four shapes:
            // picture, text box, simple shape and frame. Clearing any one of these kinds leaves
            // shapes=3.
            x.CreateChart(new XSSFClientAnchor(0, 0, 0, 0, 5, 10, 9, 20));
            var table = ((XSSFSheet)sheet).CreateTable();
            table.SetCellReferences(new AreaReference("D1:E2", book.SpreadsheetVersion));
            var ct = ((XSSFSheet)sheet).GetCTWorksheet();
            // The scenario and the OLE entry are written straight into the sheet XML. The OLE
            // entry has no drawing shape, so it shows only in ct.oleObjects and never in shapes.
            ct.scenarios = new CT_Scenarios { scenario = new() { new CT_Scenario { name = "s", count = 1 } } };
            ct.oleObjects = new CT_OleObjects { oleObject = new() { new CT_OleObject { progId = "Package", shapeId = 1025 } } };
        }

        var path = Path.Combine(dir, file);
        using var stream = File.Create(path);
        book.Write(stream);
        return path;
    }

    // How many of each kind the first sheet of a saved file holds, and its A1.
    private static string Count(string path)
    {
        using var book = WorkbookFactory.Create(File.OpenRead(path));
        var sheet = book.GetSheetAt(0);
        // Both NPOI drawing types are gathered as plain objects. A sheet without a drawing gives
        // an empty list.
        var shapes = sheet is XSSFSheet x
            ? x.GetDrawingPatriarch()?.GetShapes().Cast<object>().ToList() ?? new()
            : ((HSSFPatriarch)sheet.DrawingPatriarch)?.GetShapes().Cast<object>().ToList() ?? new();
        var ct = (sheet as XSSFSheet)?.GetCTWorksheet();
        // For .xls, tables, scenarios and charts come out empty after "=" because the XSSF lookups
        // give null. ole falls back to counting HSSFObjectData shapes whenever the sheet XML has
        // no oleObjects element.
        return $"{sheet.GetRow(0).GetCell(0)} comments={sheet.GetCellComments().Count} " +
               $"hyperlinks={sheet.GetHyperlinkList().Count} tables={(sheet as XSSFSheet)?.GetTables().Count} " +
               $"scenarios={ct?.scenarios?.scenario.Count} ole={ct?.oleObjects?.oleObject.Count ?? shapes.Count(s => s is HSSFObjectData)} " +
               $"charts={(sheet as XSSFSheet)?.GetDrawingPatriarch()?.GetCharts().Count} " +
               $"pictures={shapes.Count(s => s is XSSFPicture || s is HSSFPicture and not HSSFObjectData)} " +
               $"textboxes={shapes.Count(s => s is XSSFSimpleShape t && t.GetCTShape().nvSpPr.cNvSpPr.txBox || s is HSSFTextbox and not HSSFComment)} " +
               $"shapes={shapes.Count(s => s is not HSSFComment)}";
    }

    /// <summary>
    /// Each row gives the new value of every count that should change. "scenarios=" means the
    /// element is gone entirely, not just emptied.
    /// </summary>
    [Theory]
    [InlineData("a.xlsx", "charts", "charts=0 shapes=3")]
    [InlineData("a.xlsx", "shapes", "charts=0 pictures=0 textboxes=0 shapes=0")]
    [InlineData("a.xlsx", "tables", "tables=0")]
    [InlineData("a.xlsx", "hyperlinks", "hyperlinks=0")]
    [InlineData("a.xlsx", "pictures", "pictures=0 shapes=3")]
    [InlineData("a.xlsx", "comments", "comments=0")]
    [InlineData("a.xlsx", "oleObjects", "ole=0")]
    [InlineData("a.xlsx", "textboxes", "textboxes=0 shapes=3")]
    [InlineData("a.xlsx", "scenarios", "scenarios=")]
    [InlineData("b.xls", "shapes", "ole=0 pictures=0 textboxes=0 shapes=0")]
    [InlineData("b.xls", "hyperlinks", "hyperlinks=0")]
    [InlineData("b.xls", "pictures", "pictures=0 shapes=3")]
    [InlineData("b.xls", "comments", "comments=0")]
    [InlineData("b.xls", "oleObjects", "ole=0 shapes=3")]
    [InlineData("b.xls", "textboxes", "textboxes=0 shapes=3")]
    public void Clear_RemovesOnlyItsOwnKind(string file, string what, string changes)
    {
        var path = Make(file);
        var expected = Count(path);
        // For example, the xlsx "charts" row turns "charts=1 … shapes=4" into "charts=0 …
        // shapes=3". Because \d* also matches an empty count, a field left empty can be rewritten
        // too.
        foreach (var change in changes.Split(' ')) expected = Regex.Replace(expected, change.Split('=')[0] + "=\\d*", change);

        tools.ClearSpreadsheetFile(new[] { path }, dir + "/out", new List<string> { what });

        // The output name puts "_cleared" after the first character, which equals the base name
        // only for the one-letter names used here.
        Assert.Equal(expected, Count(Path.Combine(dir, "out", file.Insert(1, "_cleared"))));
    }

    [Fact]
    public void RemoveComments_KeepsTheValues()
    {
        var a = Make("a.xlsx");
        var b = Make("b.xls");

        // A single input and two inputs are written into separate folders; the comments must go
        // while A1 and the hyperlink stay.
        tools.RemoveCommentsSpreadsheetFile(new[] { a }, dir + "/one");
        tools.RemoveCommentsSpreadsheetFile(new[] { a, b }, dir + "/two");

        Assert.StartsWith("v comments=0 hyperlinks=1", Count(dir + "/one/a_removed_comments.xlsx"));
        Assert.StartsWith("v comments=0 hyperlinks=1", Count(dir + "/two/a_removed_comments.xlsx"));
        Assert.StartsWith("v comments=0 hyperlinks=1", Count(dir + "/two/b_removed_comments.xls"));
    }

    [Fact]
    public void Parse_WritesEachPictureOut()
    {
        // Each input gets a folder named after its file. Single() requires exactly one PNG there,
        // so the .xls OLE preview must not also be written out as a picture.
        tools.ParseSpreadsheetFile(new[] { Make("a.xlsx"), Make("b.xls") }, dir + "/out");

        Assert.Equal(Png, File.ReadAllBytes(Directory.GetFiles(dir + "/out/a", "*.png").Single()));
        Assert.Equal(Png, File.ReadAllBytes(Directory.GetFiles(dir + "/out/b", "*.png").Single()));
        Assert.Contains("v", File.ReadAllText(Directory.GetFiles(dir + "/out/b", "*.txt").Single()));
    }

    [Fact]
    public void ExtractCharts_WritesAnImagePerChartInAFolderPerSheet()
    {
        var a = Make("a.xlsx", "One,Two");

        // With one input, sheet folders go straight into the output folder; with several, each
        // file gets its own folder first. Charts are numbered from 1 within each sheet.
        tools.ExtractChartsAsImages(new[] { a }, dir + "/one");
        tools.ExtractChartsAsImages(new[] { a, Make("c.xlsx") }, dir + "/two");

        Assert.Equal(new[] { "one/One/1.jpg", "one/Two/1.jpg", "two/a/One/1.jpg", "two/a/Two/1.jpg", "two/c/Data/1.jpg" },
            Directory.GetFiles(dir, "*.jpg", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f)).Order());
        // Checks the file's content, not just its name, for a JPEG.
        Assert.Equal("JPEG", Image.DetectFormat(dir + "/one/One/1.jpg").Name);
    }

    [Theory]
    [InlineData("#00FF00", 0, 255, 0)]
    [InlineData(null, 0, 0, 255)]
    public async Task Watermark_GivesEverySheetABackgroundInItsColour(string colour, byte r, byte g, byte b)
    {
        // A null colour must give blue, as the second InlineData row shows.
        await tools.WatermarkSpreadsheetFile(new[] { Make("a.xlsx", "One,Two") }, dir, colour, "DRAFT");

        using var book = new XSSFWorkbook(File.OpenRead(dir + "/a_watermarked.xlsx"));
        foreach (XSSFSheet sheet in book)
        {
            // Reads the picture back through the relation id that BackgroundImage stores on the
            // sheet.
            var picture = (XSSFPictureData)sheet.GetRelationById(sheet.GetCTWorksheet().picture.id);
            using var image = Image.Load<Rgba32>(picture.Data);
            // Checked on every sheet, not only the first; alpha 25 out of 255 means the watermark
            // is mostly transparent.
            Assert.Equal(new Rgba32(r, g, b, 25), image[0, 0]);
        }
    }

    [Fact]
    public Task Watermark_RefusesAColourItCannotRead() =>
        Assert.ThrowsAsync<ArgumentException>(() => tools.WatermarkSpreadsheetFile(new[] { Make("a.xlsx") }, dir, "notacolour", "DRAFT"));
}
