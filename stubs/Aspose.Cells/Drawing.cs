// Stand-in for the paid Aspose.Cells library, backed by NPOI: what a sheet holds beside its cells.
using System;
using System.Collections.Generic;
using System.IO;
using Aspose.Cells.Charts;
using Aspose.Cells.Drawing;
using Aspose.Cells.Rendering;
using Aspose.Cells.Tables;

namespace Aspose.Cells
{
    public partial class Worksheet
    {
        public CommentCollection Comments => new(this);
        public HyperlinkCollection Hyperlinks => new(this);
        public ScenarioCollection Scenarios => new(this);
        public ListObjectCollection ListObjects => new(this);
        public PictureCollection Pictures => new(this);
        public ChartCollection Charts => new(this);
        public ShapeCollection Shapes => new(this);
        public TextBoxCollection TextBoxes => new(this);
        public OleObjectCollection OleObjects => new(this);
        public byte[] BackgroundImage { set { } }

        public void ClearComments() => Comments.Clear();
    }

    public class CommentCollection
    {
        private readonly Worksheet ws;
        internal CommentCollection(Worksheet ws) => this.ws = ws;
        public void Clear() { }
    }

    public class HyperlinkCollection
    {
        private readonly Worksheet ws;
        internal HyperlinkCollection(Worksheet ws) => this.ws = ws;
        public void Clear() { }
    }

    public class ScenarioCollection
    {
        private readonly Worksheet ws;
        internal ScenarioCollection(Worksheet ws) => this.ws = ws;
        public void Clear() { }
    }
}

namespace Aspose.Cells.Tables
{
    public class ListObjectCollection
    {
        private readonly Worksheet ws;
        internal ListObjectCollection(Worksheet ws) => this.ws = ws;
        public void Clear() { }
    }
}

namespace Aspose.Cells.Rendering
{
    public enum ImageType { Png, Jpeg }
}

namespace Aspose.Cells.Charts
{
    public class Chart
    {
        public void ToImage(string path, ImageType type) { }
    }

    public class ChartCollection : List<Chart>
    {
        internal ChartCollection(Worksheet ws) { }
    }
}

namespace Aspose.Cells.Drawing
{
    public enum MsoPresetTextEffect { TextEffect1 }

    public enum FillType { Solid }

    public class Picture
    {
        public byte[] Data { get; internal set; }
    }

    public class PictureCollection : List<Picture>
    {
        internal PictureCollection(Worksheet ws) { }
    }

    public class SolidFill
    {
        public System.Drawing.Color Color { get; set; }
    }

    public class FillFormat
    {
        public double Transparency { get; set; }
        public FillType FillType { get; set; }
        public SolidFill SolidFill { get; } = new();
    }

    public class Shape
    {
        public FillFormat Fill { get; } = new();
        public void ToImage(Stream stream, ImageType type) { }
    }

    public class ShapeCollection
    {
        internal ShapeCollection(Worksheet ws) { }
        public void Clear() { }
        public Shape AddTextEffect(MsoPresetTextEffect effect, string text, string fontName, int size, bool bold,
            bool italic, int upperLeftRow, int top, int upperLeftColumn, int left, int height, int width) => new();
        public void Remove(Shape shape) { }
    }

    public class TextBoxCollection
    {
        internal TextBoxCollection(Worksheet ws) { }
        public void Clear() { }
    }

    public class OleObjectCollection
    {
        internal OleObjectCollection(Worksheet ws) { }
        public void Clear() { }
    }
}
