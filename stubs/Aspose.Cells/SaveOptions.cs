// Stand-in for the paid Aspose.Cells library, backed by NPOI: save options.
namespace Aspose.Cells;

public enum OoxmlCompressionType { Level1 = 1, Level9 = 9 }

public abstract class SaveOptions
{
    public abstract SaveFormat SaveFormat { get; }
}

public class XlsbSaveOptions : SaveOptions
{
    public override SaveFormat SaveFormat => SaveFormat.Xlsb;
    public OoxmlCompressionType CompressionType { get; set; }
}
