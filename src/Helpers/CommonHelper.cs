using Aspose.Cells;

namespace LantaLin;

public static class CommonHelper
{
    // Maps a file extension (".xlsx") or an output format ("XLS") to the format the workbook is saved in.
    public static SaveFormat GetSaveFormat(string format)
    {
        foreach (var saveFormat in Enum.GetValues<SaveFormat>())
            if (saveFormat.ToString().Equals(format?.TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                return saveFormat;
        throw new ArgumentException($"Cannot save in the format '{format}': use xlsx, xls, csv or xlsb.");
    }
}
