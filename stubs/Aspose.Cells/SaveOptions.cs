// Stand-in for the paid Aspose.Cells library: save options. No served package writes the binary XLSB parts, so
// an "xlsb" file here is the workbook's Open XML package, its entries deflated at the level asked.
namespace Aspose.Cells;

public enum OoxmlCompressionType { Level1 = 1, Level2, Level3, Level4, Level5, Level6, Level7, Level8, Level9 }

public abstract class SaveOptions
{
    public abstract SaveFormat SaveFormat { get; }
}

public class XlsbSaveOptions : SaveOptions
{
    public override SaveFormat SaveFormat => SaveFormat.Xlsb;
    public OoxmlCompressionType CompressionType { get; set; }
}
