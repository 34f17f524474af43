// Plain stand-in for the paid Aspose.Cells library's renderer: no chart or shape renderer is rebuilt.
// A chart becomes a blank white image; a shape, an image of its size filled with its colour at its transparency.
using System.IO;
using Aspose.Cells.Rendering;
using SixLabors.ImageSharp;
using Color = System.Drawing.Color;
using SixLabors.ImageSharp.PixelFormats;

namespace Aspose.Cells.Rendering
{
    public enum ImageType { Png, Jpeg }

    internal static class Renderer
    {
        internal static void Fill(Stream stream, ImageType type, int width, int height, Color color, double transparency)
        {
            using var image = new Image<Rgba32>(width, height,
                new Rgba32(color.R, color.G, color.B, (byte)(255 * (1 - transparency))));
            if (type == ImageType.Png) image.SaveAsPng(stream);
            else image.SaveAsJpeg(stream);
        }
    }
}

namespace Aspose.Cells.Charts
{
    public class Chart
    {
        public void ToImage(string path, ImageType type)
        {
            using var stream = File.Create(path);
            Renderer.Fill(stream, type, 600, 400, Color.White, 0);
        }
    }
}

namespace Aspose.Cells.Drawing
{
    public enum MsoPresetTextEffect { TextEffect1 }

    public enum FillType { Solid }

    public class SolidFill
    {
        public Color Color { get; set; }
    }

    public class FillFormat
    {
        public double Transparency { get; set; }
        public FillType FillType { get; set; }
        public SolidFill SolidFill { get; } = new();
    }

    public class Shape
    {
        private readonly int height, width;

        internal Shape(int height, int width) => (this.height, this.width) = (height, width);

        public FillFormat Fill { get; } = new();

        public void ToImage(Stream stream, ImageType type) =>
            Renderer.Fill(stream, type, width, height, Fill.SolidFill.Color, Fill.Transparency);
    }
}
