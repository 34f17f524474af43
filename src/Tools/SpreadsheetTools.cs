/*
 * Exposes spreadsheet operations as MCP server tools through Aspose.Cells: removing comments,
 * rotating, reversing, searching, parsing to text and images, replacing text, clearing content,
 * extracting charts, re-saving, compressing, locking, unlocking, watermarking, converting, merging
 * and splitting workbooks. Most public tools share one shape: they reject a null output folder,
 * create that folder if needed, handle a single input in an early-returning branch, and otherwise
 * loop over every input path, loading each file into a Workbook, changing it in memory through a
 * private helper and saving a new file. Output names are built from the input's base name plus a
 * suffix. The result of each tool is a plain status string, not an exception, for the checks it
 * makes itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Aspose.Cells;
using Aspose.Cells.Charts;
using Aspose.Cells.Drawing;
using Aspose.Cells.Rendering;
using Aspose.Cells.Tables;
using ModelContextProtocol.Server;
using LantaLin;

namespace DefaultNamespace;

/// <summary>
/// Holds no fields, so each tool call works only on the workbooks it loads itself and nothing
/// carries over between calls.
/// </summary>
internal class SpreadsheetTools
{
    /// <summary>
    /// Loads each input, clears the comments on every worksheet and saves a copy beside the others
    /// in outputPath. For an input "Report.XLSX" the copy is "Report_removed_comments.xlsx",
    /// because the extension is lowercased before it is reused both for the name and for choosing
    /// the save format. With an empty inputPaths array neither branch does any work, yet the plural
    /// success message is still returned.
    /// </summary>
    [McpServerTool]
    [Description("Remove comments from the spreadsheet files.")]
    public string RemoveCommentsSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output file")]
        string outputPath)
    {
        // Only outputPath is checked here; the input paths go straight to the Workbook
        // constructor, which is where a missing or unreadable file surfaces.
        if (outputPath == null) return "Cannot remove comments from the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            // The lowercased extension picks the save format through CommonHelper.GetSaveFormat,
            // so the copy keeps the same format as its input.
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_removed_comments";
            var savePath = Path.Combine(outputPath, fileName + ext);

            // ClearComments runs on the loaded workbook in memory; the input file on disk is never
            // written to.
            foreach (var worksheet in workbook.Worksheets) worksheet.ClearComments();

            workbook.Save(savePath, saveFormat);
            return "Successfully removed comments from the spreadsheet file.";
        }

        foreach (var filePath in inputPaths)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath) + "_removed_comments";
            var savePath = Path.Combine(outputPath, fileName + ext);

            foreach (var worksheet in workbook.Worksheets) worksheet.ClearComments();

            workbook.Save(savePath, saveFormat);
        }

        return "Successfully removed comments from the spreadsheet files.";
    }

    /// <summary>
    /// Rewrites the cell values of every non-empty worksheet in place, using the first sheet of a
    /// new scratch workbook as a buffer. Each sheet's rows are first copied into the buffer,
    /// transposed for "270", "90" and "row_to_column" and left as they are for "row" and "column".
    /// The sheet is then cleared and refilled from the buffer in the order the switch picks. Only
    /// values are written back through PutValue, so formulas and formatting from the source are not
    /// restored. A rotateType outside the five cases leaves the sheet cleared, since the switch
    /// writes nothing back.
    /// </summary>
    private void RotateOperation(ref Workbook workbook, string rotateType)
    {
        var newWorkbook = new Workbook();
        var pasteOptions = new PasteOptions();
        var copyOptions = new CopyOptions();

        var cells = newWorkbook.Worksheets[0].Cells;
        // ReferToDestinationSheet and DefaultExceptBorders control how the copied rows land in the
        // buffer; borders are left out of the buffer copy.
        copyOptions.ReferToDestinationSheet = true;
        pasteOptions.PasteType = PasteType.DefaultExceptBorders;
        // Transpose turns rows into columns during the copy. For a 2x3 sheet with rows [a b c] and
        // [d e f] the buffer becomes the 3x2 block [a d], [b e], [c f], which the rotation cases
        // below read from.
        pasteOptions.Transpose = !rotateType.Equals("row") && !rotateType.Equals("column");

        foreach (var ws in workbook.Worksheets)
            if (ws.Cells.Count != 0)
            {
                // MaxDisplayRange.RowCount sets how many rows are copied from row 0, so the whole
                // displayed range is moved into the buffer before the sheet is cleared.
                cells.CopyRows(ws.Cells, 0, 0, ws.Cells.MaxDisplayRange.RowCount, copyOptions, pasteOptions);
                // The sheet is cleared before refilling so that no cell outside the rearranged
                // block keeps its old value, since a transposed block can be narrower or taller
                // than the original.
                ws.Cells.Clear();

                // r is the destination row; it moves on by one per buffer row in the cases that
                // fill rows in a different order from the source.
                var r = 0;
                switch (rotateType)
                {
                    // Reads the transposed buffer from its last row up. With the 3x2 buffer [a d],
                    // [b e], [c f] the sheet gets [c f], [b e], [a d], the original turned a
                    // quarter counter-clockwise.
                    case "270":
                        // Rotate 270 degrees
                        for (var i = cells.MaxDataRow; i >= 0; i--)
                        {
                            for (var j = 0; j <= cells.MaxDataColumn; j++)
                                ws.Cells[r, j].PutValue(cells[i, j].Value);
                            r++;
                        }

                        break;
                    // Keeps the buffer's row order but reverses each row. With the 3x2 buffer the
                    // sheet gets [d a], [e b], [f c], the original turned a quarter clockwise.
                    case "90":
                        // Rotate 90 degrees
                        for (var i = 0; i <= cells.MaxDataRow; i++)
                        {
                            // c restarts at 0 for each row so the rightmost buffer column lands in
                            // column 0.
                            var c = 0;
                            for (var j = cells.MaxDataColumn; j >= 0; j--)
                                ws.Cells[i, c++].PutValue(cells[i, j].Value);
                        }

                        break;
                    // No transpose here; each row keeps its place and its cells are written right
                    // to left, so [a b c] becomes [c b a].
                    case "column":
                        // Mirror Column
                        for (var i = 0; i <= cells.MaxDataRow; i++)
                        {
                            var c = 0;
                            for (var j = cells.MaxDataColumn; j >= 0; j--)
                                ws.Cells[r, c++].PutValue(cells[i, j].Value);
                            r++;
                        }

                        break;
                    // No transpose; rows are written from the last one up, so [a b c] over [d e f]
                    // becomes [d e f] over [a b c], with columns unchanged.
                    case "row":
                        // Mirror Row
                        for (var i = cells.MaxDataRow; i >= 0; i--)
                        {
                            for (var j = 0; j <= cells.MaxDataColumn; j++)
                                ws.Cells[r, j].PutValue(cells[i, j].Value);
                            r++;
                        }

                        break;
                    // The buffer already holds the transposed block, so copying each buffer cell
                    // to the same row and column leaves the sheet holding the plain transpose of
                    // the original.
                    case "row_to_column":
                        // Row to Column
                        for (var i = 0; i <= cells.MaxDataRow; i++)
                        {
                            for (var j = 0; j <= cells.MaxDataColumn; j++)
                                ws.Cells[r, j].PutValue(cells[r, j].Value);
                            r++;
                        }

                        break;
                }

                // Emptying the buffer is what lets the next worksheet reuse it; without this,
                // MaxDataRow and MaxDataColumn would still cover the previous sheet's larger
                // block.
                cells.Clear();
            }
    }

    /// <summary>
    /// Applies RotateOperation to each input and saves it with the suffix "_rotated". rotateType is
    /// passed through unchecked, so its exact spelling decides which case the helper runs.
    /// </summary>
    [McpServerTool]
    [Description("Rotate the spreadsheet files.")]
    public string RotateSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output file")] string outputPath,
        [Description("The type of rotate operation to perform: 270, 90, column, row, row_to_column")]
        string rotateType)
    {
        if (
            outputPath == null) return "Cannot rotate the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            // The rotation happens in memory before the save path is built; the loaded workbook
            // object is the one saved afterwards.
            RotateOperation(ref workbook, rotateType);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_rotated";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
            return "Successfully rotated the spreadsheet file.";
        }

        foreach (var filePath in inputPaths)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(filePath);
            RotateOperation(ref workbook, rotateType);
            var fileName = Path.GetFileNameWithoutExtension(filePath) + "_rotated";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
        }

        return "Successfully rotated the spreadsheet files.";
    }



    /// <summary>
    /// A target other than the three named strings matches no branch and leaves the workbook as
    /// loaded. For "both", columns are reversed before rows, and the two steps touch different
    /// axes, so the end result is the same as in the other order.
    /// </summary>
    private void ReverseOperation(ref Workbook workbook, string target = "both")
    {
        /* Reverse operation reverses the order of the columns and rows in a workbook. The target can be
           "columns", "rows", or "both" to reverse the order of the columns, rows, or both, respectively.
           */
        if (target == "both")
        {
            ReverseColumnOperation(ref workbook);
            ReverseRowOperation(ref workbook);
        }
        else if (target == "columns") ReverseColumnOperation(ref workbook);
        else if (target == "rows") ReverseRowOperation(ref workbook);
    }

    /// <summary>
    /// Reverses row order on every sheet by copying each row into a temporary sheet at its mirrored
    /// position and then copying the rows back. With maxRow 2, row 0 goes to 2, row 1 stays at 1
    /// and row 2 goes to 0. CopyRow moves whole rows, so formatting and formulas travel with their
    /// values here, unlike in the column helper below.
    /// </summary>
    private void ReverseRowOperation(ref Workbook workbook)
    {
        // count is captured before the loop, so the temporary sheets added inside it are never
        // treated as sheets to reverse.
        var count = workbook.Worksheets.Count;
        for (var i = 0; i < count; i++)
        {
            var ws = workbook.Worksheets[i];
            // For an empty sheet MaxDataRow is -1, so both copy loops are skipped and only the
            // temporary sheet is added and removed.
            var maxRow = ws.Cells.MaxDataRow;
            
            // The temporary sheet is added to the same workbook so that CopyRow can move rows
            // between two Cells collections of one workbook.
            var newWs = workbook.Worksheets.Add("Temp");
            
            for( var j = 0; j <= maxRow; j++)
            {
                var srcRow = j;
                var destRow = maxRow - j;
                newWs.Cells.CopyRow(ws.Cells, srcRow, destRow);
            }
            
            // The original sheet is cleared before the copy back, so rows that were empty in the
            // reversed layout do not keep stale content.
            ws.Cells.Clear();
            
            for( var j = 0; j <= maxRow; j++)
                ws.Cells.CopyRow(newWs.Cells, j, j);
            // Removing the temporary sheet by its own Index keeps the workbook's sheet list as it
            // was before the call.
            workbook.Worksheets.RemoveAt(newWs.Index);
        }
    }

    /// <summary>
    /// Mirrors each row's values left to right in place by swapping pairs from the outside in. With
    /// maxCol 4 the loop runs col 0 to 2 and swaps 0 with 4 and 1 with 3, and col 2 swaps with
    /// itself; with maxCol 3 it swaps 0 with 3 and 1 with 2. Only Value is exchanged, so styles
    /// stay in their original columns.
    /// </summary>
    private void ReverseColumnOperation(ref Workbook workbook)
    {
        foreach (var ws in workbook.Worksheets)
        {
            var cells = ws.Cells;
            // The bounds are read once per sheet; the swaps do not add cells past them, so they
            // stay valid for the whole loop.
            var maxRow = cells.MaxDataRow;
            var maxCol = cells.MaxDataColumn;

            for (var row = 0; row <= maxRow; row++)
                for (var col = 0; col <= maxCol / 2; col++)
                {
                    var swapCol = maxCol - col;

                    var cell1 = cells[row, col];
                    var cell2 = cells[row, swapCol];

                    // temp holds the left value so it is not lost when cell1 is overwritten by the
                    // right one.
                    var temp = cell1.Value;
                    cell1.Value = cell2.Value;
                    cell2.Value = temp;
                }
        }
    }

    /// <summary>
    /// Applies ReverseOperation with the caller's reverseType and saves each result with the suffix
    /// "_reversed". Unrecognised types still produce a saved copy, unchanged.
    /// </summary>
    [McpServerTool]
    [Description("Reverse the spreadsheet files.")]
    public string ReverseSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output file")] string outputPath,
        [Description("The type of reverse operation to perform: rows, columns, both")] string reverseType)
    {
        if (
            outputPath == null) return "Cannot reverse the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            ReverseOperation(ref workbook, reverseType);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_reversed";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
            return "Successfully reversed the spreadsheet file.";
        }

        foreach (var filePath in inputPaths)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(filePath);
            ReverseOperation(ref workbook, reverseType);
            var fileName = Path.GetFileNameWithoutExtension(filePath) + "_reversed";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
        }

        return "Successfully reversed the spreadsheet files.";
    }

    /// <summary>
    /// Builds a text report of every cell whose value contains the text, grouped by worksheet. The
    /// list starts with the searched text, then one separator line, then for each sheet a blank
    /// line, the sheet name, each match as name and value, and a closing separator. Sheets with no
    /// match still show their name between separators.
    /// </summary>
    private List<string> SearchForText(Workbook workbook, string text)
    {
        var output = new List<string>();
        /* Search for the text in all worksheets and output the name and the value of each cell that
           contains it. */
        output.Add("Searched Text: " + text);
        // added makes the opening separator appear once, before the first sheet only; later sheets
        // are set apart by the separator each one closes with.
        var added = false;

        foreach (var ws in workbook.Worksheets)
        {
            if (!added)
            {
                output.Add("===========================================");
                added = true;
            }

            output.Add(" ");
            output.Add("Sheet name: " + ws.Name);

            // LookInType.Values matches on displayed values rather than on formula text, and
            // LookAtType.Contains accepts any cell whose value includes the text, not only exact
            // matches.
            var findOptions = new FindOptions
            {
                LookInType = LookInType.Values,
                LookAtType = LookAtType.Contains
            };

            Cell foundCell = null;

            // Passing the previous hit back into Find continues the search after that cell; the
            // loop ends when Find returns null. Starting from null begins at the top of the sheet.
            while ((foundCell = ws.Cells.Find(text, foundCell, findOptions)) != null)
            {
                output.Add(" ");
                output.Add("Cell Name: " + foundCell.Name);
                output.Add("Cell Value: " + foundCell.StringValue);
            }

            output.Add(" ");
            output.Add("===========================================");
        }

        return output;
    }

    /// <summary>
    /// Returns the search report as one newline-joined string instead of writing a file, so no
    /// output folder is needed. With several inputs each file's report is preceded by a "File:"
    /// line so matches can be traced to their workbook.
    /// </summary>
    [McpServerTool]
    [Description("Search the spreadsheet files.")]
    public string SearchSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The text to search for")] string searchText)
    {
        if (
            searchText == null) return "Cannot search for null text.";

        // A single input gets the report with no "File:" header, which is the only difference from
        // the loop below.
        if (inputPaths.Length == 1)
        {
            var workbook = new Workbook(inputPaths[0]);
            var searchedText = SearchForText(workbook, searchText);
            return string.Join("\n", searchedText);
        }
        else
        {
            var searchedText = new List<string>();

            foreach (var filePath in inputPaths)
            {
                var workbook = new Workbook(filePath);
                searchedText.Add("File: " + filePath);
                searchedText.AddRange(SearchForText(workbook, searchText));
            }

            return string.Join("\n", searchedText);
        }
    }

    /// <summary>
    /// Writes each picture's raw bytes to a file named with a new GUID and a ".png" extension. The
    /// bytes are written as stored, with no conversion, and the random names keep pictures from
    /// overwriting one another.
    /// </summary>
    private void ExtractAllImages(string folderDir, Workbook workbook)
    {
        foreach (var worksheet in workbook.Worksheets)
        foreach (var picture in worksheet.Pictures)
            File.WriteAllBytes(Path.Combine(folderDir, Guid.NewGuid() + ".png"), picture.Data);
    }

    /// <summary>
    /// Flattens a workbook into plain text: a header line per worksheet, then one line per
    /// non-empty cell in row-major order, indented two spaces per column index, so a value in
    /// column 3 starts after six spaces. An empty sheet produces only its header and a blank line
    /// because MaxDataRow is -1. outFormat and outOptions are not read by this code.
    /// </summary>
    internal static Stream ConvertToText(
        Workbook workbook,
        string outFormat,
        IDictionary<string, string> outOptions)
    {
        var sb = new StringBuilder();

        foreach (var ws in workbook.Worksheets)
        {
            sb.AppendLine($"Worksheet: {ws.Name}");

            var cells = ws.Cells;
            int maxRow = cells.MaxDataRow, maxCol = cells.MaxDataColumn;

            for (var r = 0; r <= maxRow; r++)
            for (var c = 0; c <= maxCol; c++)
            {
                var cell = cells[r, c];
                // Cells without a value are skipped, so gaps in a row leave no blank lines and the
                // column is shown only by the indent.
                if (cell?.Value == null) continue;

                var indent = new string(' ', c * 2); // simple indentation
                sb.AppendLine($"{indent}{cell.Value}");
            }

            sb.AppendLine();
        }

        // The text is encoded as UTF-8 into a new MemoryStream; Position is set to 0 so the caller
        // can read it straight away.
        return new MemoryStream(Encoding.UTF8.GetBytes(sb.ToString()))
            { Position = 0 };
    }

    /// <summary>
    /// For each input, creates a folder named after the file's base name inside outputPath and
    /// writes into it the sheet text from ConvertToText and every picture from ExtractAllImages.
    /// Both kinds of file get GUID names, so running the tool twice on the same input adds new
    /// files beside the old ones instead of replacing them.
    /// </summary>
    [McpServerTool]
    [Description("Parse the spreadsheet files.")]
    public string ParseSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output file")]
        string outputPath)
    {
        if (
            outputPath == null) return "Cannot clear the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        // The text file extension is fixed to "txt" and also passed on to ConvertToText.
        var outFormat = "txt";

        if (inputPaths.Length == 1)
        {
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            // Two inputs with the same base name in different folders map to the same subfolder;
            // the GUID file names keep their outputs from clashing.
            var directory = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(inputPaths[0]));
            Directory.CreateDirectory(directory);
            var dataStream = ConvertToText(workbook, outFormat, new Dictionary<string, string>());
            ExtractAllImages(directory, workbook);

            using (var fs = File.Create(Path.Combine(directory, Guid.NewGuid() + "." + outFormat)))
            {
                // Seeking to the start before CopyTo makes the whole text reach the file, whatever
                // position the stream was left at.
                dataStream.Seek(0, SeekOrigin.Begin);
                dataStream.CopyTo(fs);
            }

            return "Successfully parsed the spreadsheet file.";
        }

        foreach (var filePath in inputPaths)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(filePath);
            var directory = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(filePath));
            Directory.CreateDirectory(directory);
            var dataStream = ConvertToText(workbook, outFormat, new Dictionary<string, string>());

            ExtractAllImages(directory, workbook);

            using (var fs = File.Create(Path.Combine(directory, Guid.NewGuid() + "." + outFormat)))
            {
                dataStream.Seek(0, SeekOrigin.Begin);
                dataStream.CopyTo(fs);
            }
        }

        return "Successfully parsed the spreadsheet files.";
    }

    /// <summary>
    /// Replaces text in every cell of every sheet, with nullable flags that fall back to false. In
    /// partial mode every occurrence inside a cell's string is replaced: "Total TOTAL" with find
    /// "total" and with "Sum" becomes "Sum Sum" when case is ignored, and stays as it is when case
    /// matters. In whole-cell mode the cell is overwritten with the replacement only when its
    /// entire string equals find. Either way a changed cell receives a string, so a number such as
    /// 1234 with find "23" and with "x" becomes the text "1x4".
    /// </summary>
    private void ReplaceCellsInWorksheet(string replace, string with, Workbook workbook, bool? isCaseSensitive,
        bool? isMatchEntireCellContents)
    {
        // Defaulting null to false makes the later comparisons against false act as plain boolean
        // tests.
        if (isCaseSensitive == null) isCaseSensitive = false;
        if (isMatchEntireCellContents == null) isMatchEntireCellContents = false;

        if (isMatchEntireCellContents == false)
        {
            foreach (var worksheet in workbook.Worksheets)
                foreach (Cell cell in worksheet.Cells)
                    if (cell.Value != null)
                    {
                        if (isCaseSensitive == false)
                        {
                            var value = cell.Value.ToString();
                            // The Contains check stands before Replace so that cells without a
                            // match keep their original value type instead of being rewritten as a
                            // string.
                            if (value.Contains(replace, StringComparison.CurrentCultureIgnoreCase))
                                cell.Value = value.Replace(replace, with, StringComparison.CurrentCultureIgnoreCase);
                        }
                        else
                        {
                            var value = cell.Value.ToString();
                            if (value.Contains(replace)) cell.Value = value.Replace(replace, with);
                        }
                    }
        }
        else
        {
            foreach (var worksheet in workbook.Worksheets)
            foreach (Cell cell in worksheet.Cells)
            {
                // Value is read once and reused, because it decides both the null skip and the
                // comparison.
                var value = cell.Value;
                if (value != null)
                {
                    if (isCaseSensitive == false)
                    {
                        // The ignore-case comparison uses the current culture, so the result can
                        // depend on the culture the process runs under.
                        if (value.ToString().Equals(replace, StringComparison.CurrentCultureIgnoreCase))
                            cell.Value = with;
                    }
                    else if (value.ToString().Equals(replace)) cell.Value = with;
                }
            }
        }
    }

    /// <summary>
    /// Runs ReplaceCellsInWorksheet over each input with the two flags and saves each result with
    /// the suffix "_replaced". find and with are passed on unchecked.
    /// </summary>
    [McpServerTool]
    [Description("Replace text in the spreadsheet files.")]
    public string ReplaceTextInSpreadsheetFile(
        [Description("The text to find")] string find,
        [Description("The text to replace with")]
        string with,
        [Description("Is find case sensitive?")]
        bool isCaseSensitive,
        [Description("Is match entire cell contents?")]
        bool isMatchEntireCellContents,
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path of the folder containing the files")]
        string outputPath)
    {
        if (
            outputPath == null) return "Cannot replace text in the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            ReplaceCellsInWorksheet(find, with, workbook, isCaseSensitive, isMatchEntireCellContents);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_replaced";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
            return "Successfully replaced text in the spreadsheet file.";
        }

        foreach (var filePath in inputPaths)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(filePath);
            ReplaceCellsInWorksheet(find, with, workbook, isCaseSensitive, isMatchEntireCellContents);
            var fileName = Path.GetFileNameWithoutExtension(filePath) + "_replaced";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
        }

        return "Successfully replaced text in the spreadsheet files.";
    }

    /// <summary>
    /// A plain list membership test, so keys must match exactly, including case: "Charts" does not
    /// select "charts".
    /// </summary>
    private bool IsToBeRemoved(List<string> toBeRemoved, string key)
    {
        return toBeRemoved.Contains(key);
    }

    /// <summary>
    /// Applies each requested removal to every worksheet in a fixed order, checking every key for
    /// each sheet. Because "all" and "cells" run first, the later cell-based steps such as
    /// duplicates and blanks see an empty sheet when either is listed. Keys not listed in the
    /// checks below are ignored.
    /// </summary>
    private void RemoveSpecificCells(ref Workbook workbook, List<string> toBeRemoved)
    {
        foreach (var worksheet in workbook.Worksheets)
        {
            if (IsToBeRemoved(toBeRemoved, "all"))
                worksheet.Cells.Clear();

            if (IsToBeRemoved(toBeRemoved, "charts"))
                worksheet.Charts.Clear();

            if (IsToBeRemoved(toBeRemoved, "shapes"))
                worksheet.Shapes.Clear();

            if (IsToBeRemoved(toBeRemoved, "cells"))
                worksheet.Cells.Clear();

            if (IsToBeRemoved(toBeRemoved, "tables"))
                worksheet.ListObjects.Clear();

            if (IsToBeRemoved(toBeRemoved, "hyperlinks"))
                worksheet.Hyperlinks.Clear();

            if (IsToBeRemoved(toBeRemoved, "styles"))
                foreach (Cell cell in worksheet.Cells)
                {
                    // A new default style is created per cell and assigned, which resets that
                    // cell's formatting.
                    var style = workbook.CreateStyle();
                    cell.SetStyle(style);
                }

            // Putting a null string clears the whole cell, so the formula and its result both go.
            if (IsToBeRemoved(toBeRemoved, "formulas"))
                foreach (Cell cell in worksheet.Cells)
                    if (cell.IsFormula)
                        cell.PutValue((string)null);

            if (IsToBeRemoved(toBeRemoved, "pictures"))
                worksheet.Pictures.Clear();

            // Removes rows whose text matches a row below them, keeping the last occurrence. Rows
            // are scanned from the bottom up, so deleting one does not shift the rows still to be
            // visited. For rows "a", "b", "a" the bottom "a" is kept first, then "b", and the top
            // "a" is deleted, leaving "b", "a".
            if (IsToBeRemoved(toBeRemoved, "duplicate"))
            {
                var c = worksheet.Cells;
                var seen = new HashSet<string>();

                for (var row = c.MaxDataRow; row >= 0; row--) // duplicated rows
                {
                    var r = c.Rows[row];
                    // The key joins each cell's displayed string with "|" after it, so a row with
                    // "1" and "2" gives "1|2|". Missing cells add an empty field, which keeps
                    // positions aligned across rows.
                    var key = "";
                    for (var col = 0; col <= c.MaxDataColumn; col++)
                    {
                        var cell = r.GetCellOrNull(col);
                        key += (cell != null ? cell.StringValue : "") + "|";
                    }

                    if (seen.Contains(key))
                        c.DeleteRow(row);
                    else
                        seen.Add(key);
                }
            }

            // Runs the same duplicate-row removal as "duplicate"; if both keys are given the
            // second pass finds nothing left to remove.
            if (IsToBeRemoved(toBeRemoved, "duplicate-rows"))
            {
                var c = worksheet.Cells;
                var seen = new HashSet<string>();

                for (var row = c.MaxDataRow; row >= 0; row--) // duplicated rows
                {
                    var r = c.Rows[row];
                    var key = "";
                    for (var col = 0; col <= c.MaxDataColumn; col++)
                    {
                        var cell = r.GetCellOrNull(col);
                        key += (cell != null ? cell.StringValue : "") + "|";
                    }

                    if (seen.Contains(key))
                        c.DeleteRow(row);
                    else
                        seen.Add(key);
                }
            }

            // Deletes every row, then every column, in which all cells are missing, null or
            // whitespace-only. Rows go first, so the column pass measures height with MaxDataRow
            // after those deletions. Both passes run from the end backwards so deletions do not
            // shift the indices still to be checked.
            if (IsToBeRemoved(toBeRemoved, "blank"))
            {
                var c = worksheet.Cells;

                for (var row = c.MaxDataRow; row >= 0; row--)
                {
                    var allBlank = true;
                    for (var col = 0; col <= c.MaxDataColumn; col++)
                    {
                        var cell = c[row, col];
                        // A cell holding only spaces counts as blank, because StringValue is
                        // trimmed before it is compared with the empty string.
                        if (cell?.Value != null && cell.StringValue.Trim() != "")
                        {
                            allBlank = false;
                            break;
                        }
                    }

                    if (allBlank)
                        c.DeleteRow(row);
                }

                for (var col = c.MaxDataColumn; col >= 0; col--)
                {
                    var allBlank = true;
                    for (var row = 0; row <= c.MaxDataRow; row++)
                    {
                        var cell = c[row, col];
                        if (cell?.Value != null && cell.StringValue.Trim() != "")
                        {
                            allBlank = false;
                            break;
                        }
                    }

                    if (allBlank)
                        c.DeleteColumn(col);
                }
            }

            // Row-only version of the "blank" pass, using the same rule for what counts as a blank
            // cell.
            if (IsToBeRemoved(toBeRemoved, "blank-rows"))
            {
                var c = worksheet.Cells;
                for (var row = c.MaxDataRow; row >= 0; row--)
                {
                    // detect blank rows
                    var allBlank = true;
                    for (var col = 0; col <= c.MaxDataColumn; col++)
                    {
                        var cell = c[row, col];
                        if (cell?.Value != null && cell.StringValue.Trim() != "")
                        {
                            allBlank = false;
                            break;
                        }
                    }

                    if (allBlank)
                        c.DeleteRow(row);
                }
            }

            // Column-only version of the "blank" pass. A column counts as blank only if every row
            // up to MaxDataRow is blank in it.
            if (IsToBeRemoved(toBeRemoved, "blank-columns"))
            {
                var c = worksheet.Cells;
                for (var col = c.MaxDataColumn; col >= 0; col--)
                {
                    // detect blank columns
                    var allBlank = true;
                    for (var row = 0; row <= c.MaxDataRow; row++)
                    {
                        var cell = c[row, col];
                        if (cell?.Value != null && cell.StringValue.Trim() != "")
                        {
                            allBlank = false;
                            break;
                        }
                    }

                    if (allBlank)
                        c.DeleteColumn(col);
                }
            }

            if (IsToBeRemoved(toBeRemoved, "comments"))
                worksheet.Comments.Clear();

            if (IsToBeRemoved(toBeRemoved, "oleObjects"))
                worksheet.OleObjects.Clear();

            if (IsToBeRemoved(toBeRemoved, "textboxes"))
                worksheet.TextBoxes.Clear();

            if (IsToBeRemoved(toBeRemoved, "scenarios"))
                worksheet.Scenarios.Clear();
        }
    }

    /// <summary>
    /// Runs RemoveSpecificCells with the caller's list and saves each result with the suffix
    /// "_cleared". The list's order does not matter, because the helper always works through the
    /// keys in its own fixed order.
    /// </summary>
    [McpServerTool]
    [Description("Clear the spreadsheet files.")]
    public string ClearSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output file")] string outputPath,
        [Description(
            "A list of cell types to be removed such as: all, charts, shapes, cells, tables, hyperlinks, styles, formulas, pictures, duplicate, duplicate-rows, blank, blank-rows, blank-columns, comments, oleObjects, textboxes, scenarios ")]
        List<string> toBeRemoved)
    {
        if (
            outputPath == null) return "Cannot clear the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            RemoveSpecificCells(ref workbook, toBeRemoved);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_cleared";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
            return "Successfully cleared the spreadsheet file.";
        }

        foreach (var filePath in inputPaths)
        {
            var ext = Path.GetExtension(filePath).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(filePath);
            RemoveSpecificCells(ref workbook, toBeRemoved);
            var fileName = Path.GetFileNameWithoutExtension(filePath) + "_cleared";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
        }

        return "Successfully cleared the spreadsheet files.";
    }


    /// <summary>
    /// Keeps a file or folder name from leading outside the given folder. Both paths are made
    /// absolute and the result must start with the base path plus a trailing separator, so folder
    /// "out" with name "../x" resolves outside and throws. The trailing separator stops a sibling
    /// such as "out2" from passing as "out". An empty folder is treated as the current directory,
    /// and on success the combined, not absolute, path is returned.
    /// </summary>
    private static string CombineWithinFolder(string folder, string name)
    {
        var combined = Path.Combine(folder, name);
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
        var fullPath = Path.GetFullPath(combined);
        var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        // The comparison is ordinal, so case differences count as a mismatch even on file systems
        // that ignore case.
        if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidOperationException("Worksheet name '" + name + "' does not resolve to a location inside the output folder.");
        return combined;
    }

    /// <summary>
    /// Renders every chart to a JPEG, one subfolder per worksheet named after the sheet. Files are
    /// numbered from 1 in the order of each sheet's Charts collection, so the second chart of
    /// "Sales" is "Sales/2.jpg". Sheet names go through CombineWithinFolder because they come from
    /// the workbook.
    /// </summary>
    private void ExtractAllChartImages(Workbook workbook, string folderPath)
    {
        foreach (var ws in workbook.Worksheets)
        {
            // Create a subfolder named after the worksheet.
            var wsFolder = CombineWithinFolder(folderPath, ws.Name);
            // The sheet folder is created even when the sheet has no charts.
            Directory.CreateDirectory(wsFolder);

            var index = 1;
            foreach (var chart in ws.Charts)
            {
                var chartImagePath = Path.Combine(wsFolder, $"{index}.jpg");
                chart.ToImage(chartImagePath, ImageType.Jpeg);
                index++;
            }
        }
    }

    /// <summary>
    /// With one input the sheet folders are written straight into outputPath; with several, each
    /// file gets its own subfolder by base name first, so sheets with the same name in different
    /// files do not collide. Unlike the other tools, outputPath is not checked for null here, and
    /// only an empty input array gets the failure message.
    /// </summary>
    [McpServerTool]
    [Description("Extract charts as images from the spreadsheet files.")]
    public string ExtractChartsAsImages(
        [Description("The paths to the input spreadsheet file")]
        string[] inputPaths,
        [Description("The path to the output folder")]
        string outputPath)
    {
        if (
            inputPaths.Length != 0)
        {
            if (inputPaths.Length == 1)
            {
                var workbook = new Workbook(inputPaths[0]);
                Directory.CreateDirectory(outputPath);
                ExtractAllChartImages(workbook, outputPath);
            }
            else
            {
                foreach (var filePath in inputPaths)
                {
                    var workbook = new Workbook(filePath);
                    var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                    var folderPath = Path.Combine(outputPath, fileNameWithoutExt);
                    Directory.CreateDirectory(folderPath);

                    ExtractAllChartImages(workbook, folderPath);
                }
            }

            return "Successfully extracted charts as images from the spreadsheet files.";
        }

        return "Cannot extract charts as images because the input paths are invalid.";
    }


    /// <summary>
    /// Loads and saves each file again with the suffix "_repaired", with no change in between;
    /// whatever repair happens comes from Aspose.Cells parsing the file and writing it back. The
    /// same success message is returned for one input or many.
    /// </summary>
    [McpServerTool]
    [Description("Repair the spreadsheet files.")]
    public string RepairSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path of the folder containing the files")] string outputPath)
    {
        if (
            outputPath == null) return "Cannot repair the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var ext = Path.GetExtension(inputPaths[0]).ToLower();
            var saveFormat = CommonHelper.GetSaveFormat(ext);

            var workbook = new Workbook(inputPaths[0]);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_repaired";
            var savePath = Path.Combine(outputPath, fileName + ext);

            workbook.Save(savePath, saveFormat);
        }
        else
        {
            foreach (var filePath in inputPaths)
            {
                var ext = Path.GetExtension(filePath).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                var workbook = new Workbook(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath) + "_repaired";
                var savePath = Path.Combine(outputPath, fileName + ext);

                workbook.Save(savePath, saveFormat);
            }
        }

        return "Successfully repaired the spreadsheet file.";
    }

    /// <summary>
    /// Saves every input as XLSB with the requested compression, whatever its original format. The
    /// integer level is cast straight to OoxmlCompressionType with no range check, so how a level
    /// maps depends on that enum's numeric values. The extension is the save options' format name
    /// lowercased, giving "Name_compressed.xlsb".
    /// </summary>
    [McpServerTool]
    [Description("Compress the spreadsheet files.")]
    public string CompressSpreadsheetFile(
        [Description("The path to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the folder containing the compressed files")]
        string outputPath, [Description("The compression level from 1 to 9")] int compressionLevel)
    {
        if (outputPath == null) return "Cannot compress the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            // New save options are made for each workbook, so one save's settings never carry into
            // the next.
            var saveOptions = new XlsbSaveOptions
                { CompressionType = (OoxmlCompressionType)compressionLevel };
            var workbook = new Workbook(inputPaths[0]);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_compressed";
            var savePath = Path.Combine(outputPath, fileName);
            var saveFormat = saveOptions.SaveFormat.ToString().ToLower();
            workbook.Save(savePath + "." + saveFormat, saveOptions);
        }
        else
        {
            foreach (var filePath in inputPaths)
            {
                var saveOptions = new XlsbSaveOptions
                    { CompressionType = (OoxmlCompressionType)compressionLevel };

                var workbook = new Workbook(filePath);
                var fileName = Path.GetFileNameWithoutExtension(filePath) + "_compressed";
                var savePath = Path.Combine(outputPath, fileName);
                var saveFormat = saveOptions.SaveFormat.ToString().ToLower();
                workbook.Save(savePath + "." + saveFormat, saveOptions);
            }
        }

        return "Successfully compress the spreadsheet files.";
    }


    /// <summary>
    /// Opens each input with the given password and saves a copy with no file password. The same
    /// password is used for every input, so the files must share it. A null password is refused
    /// before any file is read.
    /// </summary>
    [McpServerTool]
    [Description("Unlock the protected spreadsheet files.")]
    public string UnlockSpreadsheetFile(
        [Description("The path to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output folder containing the unlocked files")]
        string outputPath,
        [Description("The password of the input spreadsheet file")]
        string password)
    {
        if (
            outputPath == null) return "Cannot compress the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (password != null)
        {
            if (inputPaths.Length == 1)
            {
                var ext = Path.GetExtension(inputPaths[0]).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                // The password has to be supplied at load time; the encrypted file cannot be read
                // without it.
                var workbook = new Workbook(
                    inputPaths[0], new LoadOptions { Password = password });
                // Clearing Settings.Password before Save writes the copy with no open password.
                workbook.Settings.Password = null;

                var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_unlocked";
                var savePath = Path.Combine(outputPath, fileName + ext);

                workbook.Save(savePath, saveFormat);
                return "Successfully unlock spreadsheet file.";
            }

            foreach (var filePath in inputPaths)
            {
                var ext = Path.GetExtension(filePath).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                var workbook = new Workbook(
                    filePath, new LoadOptions { Password = password });
                workbook.Settings.Password = null;

                var fileName = Path.GetFileNameWithoutExtension(filePath) + "_unlocked";
                var savePath = Path.Combine(outputPath, fileName + ext);

                workbook.Save(savePath, saveFormat);
            }

            return "Successfully unlock spreadsheet files.";
        }

        return "Cannot unlock spreadsheet file because the password is null.";
    }

    /// <summary>
    /// Loads each input normally, sets one password on every workbook and saves copies with the
    /// suffix "_protected". A null password is refused before any file is read.
    /// </summary>
    [McpServerTool]
    [Description("Protect the spreadsheet files with a password, set password to the spreadsheet files")]
    public string ProtectSpreadsheetFile(
        [Description("The path to the input spreadsheet file")] string[] inputPaths,
        [Description("The path to the output file")] string outputPath,
        [Description("The password of the input spreadsheet file")]
        string password)
    {
        if (
            outputPath == null) return "Cannot compress the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (password != null)
        {
            if (inputPaths.Length == 1)
            {
                var ext = Path.GetExtension(inputPaths[0]).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                var workbook = new Workbook(inputPaths[0]);
                // Setting Settings.Password before Save makes the saved copy require this password
                // to open.
                workbook.Settings.Password = password;

                var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_protected";
                var savePath = Path.Combine(outputPath, fileName + ext);

                workbook.Save(savePath, saveFormat);
                return "Successfully protect spreadsheet file.";
            }

            foreach (var filePath in inputPaths)
            {
                var ext = Path.GetExtension(filePath).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                var workbook = new Workbook(filePath);
                workbook.Settings.Password = password;
                var fileName = Path.GetFileNameWithoutExtension(filePath) + "_protected";
                var savePath = Path.Combine(outputPath, fileName + ext);

                workbook.Save(savePath, saveFormat);
            }

            return "Successfully protect spreadsheet files.";
        }

        return "Cannot protect spreadsheet file because the password is null.";
    }

    /// <summary>
    /// Turns the text into a background image on each worksheet: a large WordArt text shape is
    /// added, given a nearly transparent solid fill, rendered to PNG, then removed again. The order
    /// matters, because the shape must still exist when it is rendered and must be removed
    /// afterwards so it does not also remain as a shape.
    /// </summary>
    public async Task AddWatermarkToSpreadsheet(Workbook workbook, string watermarkText, string watermarkColorHex)
    {
        foreach (var worksheet in workbook.Worksheets)
        {
            // Add a TextBox shape to the worksheet.
            var textbox = worksheet.Shapes.AddTextEffect(
                MsoPresetTextEffect.TextEffect1, watermarkText, "Arial Black", 50, true, true, 0, 0, 0, 0, 130,
                800);

            // Set text box rotation and color.
            var txtBoxFill = textbox.Fill;
            // A transparency of 0.9 leaves the text at about a tenth of full strength, so cell
            // content stays readable over it.
            txtBoxFill.Transparency = 0.9;
            txtBoxFill.FillType = FillType.Solid;

            // A null hex string falls back to blue; any other string is parsed by
            // ColorTranslator.FromHtml, which accepts forms such as "#FF0000" and throws on text
            // it cannot read.
            var useDefaultColor = false;
            if (watermarkColorHex == null)
                useDefaultColor = true;
            else
                txtBoxFill.SolidFill.Color = ColorTranslator.FromHtml(watermarkColorHex);

            if (useDefaultColor)
                txtBoxFill.SolidFill.Color = Color.Blue;

            // The PNG bytes are passed on as the sheet's BackgroundImage inside the using block,
            // while the stream is still open.
            await using (var stream = new MemoryStream())
            {
                // Output the textbox shape as an image.
                textbox.ToImage(stream, ImageType.Png);

                // Remove the textbox shape
                worksheet.Shapes.Remove(textbox);

                // Set the worksheet background.
                worksheet.BackgroundImage = stream.GetBuffer();
            }
        }
    }

    /// <summary>
    /// Adds the watermark to each input and saves it with the suffix "_watermarked". With several
    /// inputs the result lists every path handled, one per line. A null watermark text is refused
    /// before any file is read, while a null colour is allowed and means blue.
    /// </summary>
    [McpServerTool]
    [Description("Add a watermark to the spreadsheet files.")]
    public async Task<string> WatermarkSpreadsheetFile(
        [Description("The path to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the folder containing the output files")]
        string outputPath,
        [Description("The color of watermark text must be converted to HEX")]
        string watermarkColorHex,
        [Description("The watermark text")] string watermarkText)
    {
        if (
            outputPath == null) return "Cannot compress the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (watermarkText != null)
        {
            if (inputPaths.Length == 1)
            {
                var ext = Path.GetExtension(inputPaths[0]).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                var workbook = new Workbook(inputPaths[0]);
                if (workbook != null)
                {
                    // The watermark call is awaited before saving, so the background images are in
                    // place when the workbook is written.
                    await AddWatermarkToSpreadsheet(workbook, watermarkText, watermarkColorHex);
                    var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]) + "_watermarked";
                    var savePath = Path.Combine(outputPath, fileName + ext);

                    workbook.Save(savePath, saveFormat);
                    return "Successfully added watermark to spreadsheet file.";
                }

                return "Cannot added watermark to spreadsheet file because of cannot create a workbook.";
            }

            var result = "Added watermark to the following files:";

            foreach (var filePath in inputPaths)
            {
                result += "\n" + filePath;

                var ext = Path.GetExtension(filePath).ToLower();
                var saveFormat = CommonHelper.GetSaveFormat(ext);

                var workbook = new Workbook(filePath);
                if (workbook != null)
                {
                    await AddWatermarkToSpreadsheet(workbook, watermarkText, watermarkColorHex);

                    var fileName = Path.GetFileNameWithoutExtension(filePath) + "_watermarked";
                    var savePath = Path.Combine(outputPath, fileName + ext);

                    workbook.Save(savePath, saveFormat);
                }
                else
                {
                    result += "\nCannot add watermark to " + filePath + " because of cannot create a workbook.";
                }
            }

            return result;
        }

        return "Cannot added watermark to spreadsheet file because of the watermark text is null.";
    }

    /// <summary>
    /// Converts each input to the format named by outputFormat and saves it under its base name
    /// with an extension from the save format's name lowercased, so "Data.xlsx" with a format
    /// mapped to Csv becomes "Data.csv". No suffix is added, so converting to the input's own
    /// format in its own folder targets the same file name.
    /// </summary>
    [McpServerTool]
    [Description("Convert the spreadsheet files to a different file format.")]
    public string ConvertSpreadsheetFile(
        [Description("The path to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the folder containing the output files")]
        string outputPath,
        [Description("The format of the output file")]
        string outputFormat)
    {
        if (
            outputPath == null) return "Cannot compress the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var saveFormat = CommonHelper.GetSaveFormat(outputFormat);

            var workbook = new Workbook(inputPaths[0]);
            var fileName = Path.GetFileNameWithoutExtension(inputPaths[0]);
            var saveFormatStr = saveFormat.ToString().ToLower();
            var savePath = Path.Combine(outputPath, fileName + "." + saveFormatStr);

            workbook.Save(savePath, saveFormat);
            return "Successfully converted the spreadsheet file.";
        }

        var result = "Converted the following files:";
        // The format is resolved once, before the loop, since it is the same for every input.
        var saveFormat2 = CommonHelper.GetSaveFormat(outputFormat);

        foreach (var filePath in inputPaths)
        {
            result += "\n" + filePath;

            var workbook = new Workbook(filePath);
            var fileName = Path.GetFileNameWithoutExtension(filePath);
            var saveFormatStr = saveFormat2.ToString().ToLower();
            var savePath = Path.Combine(outputPath, fileName + "." + saveFormatStr);

            workbook.Save(savePath, saveFormat2);
        }

        return result;
    }


    /// <summary>
    /// Appends the sheets of every input, in array order, into one new workbook and saves it at
    /// outputPath. outputPath is the full output file name here, not a folder, and its extension is
    /// not checked against outputFormat.
    /// </summary>
    [McpServerTool]
    [Description("Merge multiple spreadsheet files to a single spreadsheet file.")]
    public string MergeSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output file")] string outputPath,
        [Description("The format of the output file")]
        string outputFormat)
    {
        if (inputPaths.Length != 0)
        {
            var result = "Merging the following files:";
            var saveFormat = CommonHelper.GetSaveFormat(outputFormat);
            var workbook = new Workbook();
            // A new Workbook starts with one default sheet; clearing it keeps the merged file to
            // the sheets from the inputs.
            workbook.Worksheets.Clear();

            foreach (var filePath in inputPaths)
            {
                result += "\n" + filePath;
                var source = new Workbook(filePath);
                // Combine appends the source's sheets after those already merged, so the sheet
                // order follows inputPaths.
                workbook.Combine(source);
            }

            result += "\nSaving merged file to: " + outputPath;
            result += "\nOutput format: " + saveFormat;
            workbook.Save(outputPath, saveFormat);

            return result;
        }

        return "Cannot merge files because of the paths are empty";
    }

    /// <summary>
    /// Writes every worksheet of each input as its own file in a folder named after the input's
    /// base name, named after the sheet with an extension from the save format's name lowercased.
    /// For sheet "Q1" and a format mapped to Xlsx the file is "Q1.xlsx". The result lists each
    /// saved path.
    /// </summary>
    [McpServerTool]
    [Description("Split the spreadsheet files into multiple files.")]
    public string SplitSpreadsheetFile(
        [Description("The paths to the input spreadsheet files")] string[] inputPaths,
        [Description("The path to the output directory")]
        string outputPath,
        [Description("The format of the output files")]
        string outputFormat)
    {
        if (
            outputPath == null) return "Cannot compress the spreadsheet files because the output paths are null.";

        if (!Directory.Exists(outputPath))
            Directory.CreateDirectory(outputPath);

        if (inputPaths.Length == 1)
        {
            var result = "Splitting the following file: " + inputPaths[0];
            var saveFormat = CommonHelper.GetSaveFormat(outputFormat);

            var workbook = new Workbook(inputPaths[0]);
            var directory = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(inputPaths[0]));
            Directory.CreateDirectory(directory);

            foreach (var worksheet in workbook.Worksheets)
            {
                var newWorkbook = new Workbook();
                // Copying into the new workbook's default first sheet gives each output exactly
                // one sheet, holding a copy of the source sheet.
                newWorkbook.Worksheets[0].Copy(worksheet);
                // Sheet names come from the file being split, so the path goes through
                // CombineWithinFolder, which throws if a name resolves outside the input's folder.
                var sheetPath = CombineWithinFolder(directory, worksheet.Name + "." + saveFormat.ToString().ToLower());
                newWorkbook.Save(sheetPath,
                    saveFormat);

                result += "\nSaved sheet '" + worksheet.Name + "' to: " +
                          sheetPath;
            }

            return result;
        }
        else
        {
            var result = "Splitting the following files:";

            var saveFormat = CommonHelper.GetSaveFormat(outputFormat);
            foreach (var filePath in inputPaths)
            {
                result += "\n" + filePath;

                var workbook = new Workbook(filePath);
                var directory = Path.Combine(outputPath, Path.GetFileNameWithoutExtension(filePath));
                Directory.CreateDirectory(directory);

                foreach (var worksheet in workbook.Worksheets)
                {
                    var newWorkbook = new Workbook();
                    newWorkbook.Worksheets[0].Copy(worksheet);
                    // Same per-sheet check as in the single-input branch, applied within each
                    // input's own folder.
                    var sheetPath = CombineWithinFolder(directory, worksheet.Name + "." + saveFormat.ToString().ToLower());
                    newWorkbook.Save(sheetPath,
                        saveFormat);
                    result += "\nSaved sheet '" + worksheet.Name + "' to: " + sheetPath;
                }
            }

            return result;
        }
    }
}
