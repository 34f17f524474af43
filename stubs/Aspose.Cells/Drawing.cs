// Stand-in for the paid Aspose.Cells library, backed by NPOI: what a sheet holds beside its cells.
// A .csv workbook holds none of these; .xls has no tables, scenarios, charts or background picture here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Aspose.Cells.Charts;
using Aspose.Cells.Drawing;
using Aspose.Cells.Tables;
using NPOI;
using NPOI.DDF;
using NPOI.HSSF.Record;
using NPOI.HSSF.UserModel;
using NPOI.OpenXmlFormats.Spreadsheet;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Aspose.Cells
{
    public partial class Worksheet
    {
        public SheetObjects Comments => new(() =>
        {
            foreach (var address in Sheet.GetCellComments().Keys)
                new Cell(Sheet, address.Row, address.Column).Make().RemoveCellComment();
        });

        public SheetObjects Hyperlinks => new(() =>
        {
            foreach (var link in Sheet.GetHyperlinkList())
                new Cell(Sheet, link.FirstRow, link.FirstColumn).Make().RemoveHyperlink();
        });

        public SheetObjects Scenarios => new(() =>
        {
            if (Sheet is XSSFSheet sheet) sheet.GetCTWorksheet().scenarios = null;
        });

        public ListObjectCollection ListObjects => new(() =>
        {
            if (Sheet is not XSSFSheet sheet) return;
            foreach (var table in sheet.GetTables()) RemoveRelation(sheet, table);
            sheet.GetCTWorksheet().tableParts = null;
        });

        public PictureCollection Pictures => new(this);

        public ChartCollection Charts => new(this);

        public ShapeCollection Shapes => new(this);

        public SheetObjects TextBoxes => new(() => RemoveShapes(s =>
            s is XSSFSimpleShape x && x.GetCTShape().nvSpPr.cNvSpPr.txBox || s is HSSFTextbox and not HSSFComment));

        public SheetObjects OleObjects => new(() =>
        {
            if (Sheet is XSSFSheet sheet) sheet.GetCTWorksheet().oleObjects = null;
            RemoveShapes(s => s is HSSFObjectData);
        });

        // Saved as the sheet's background picture (.xlsx).
        public byte[] BackgroundImage
        {
            set
            {
                if (Sheet is not XSSFSheet sheet) return;
                var book = (XSSFWorkbook)sheet.Workbook;
                var picture = (XSSFPictureData)book.GetAllPictures()[book.AddPicture(value, PictureType.PNG)];
                sheet.GetCTWorksheet().picture = new CT_SheetBackgroundPicture
                    { id = sheet.AddRelation(null, XSSFRelation.IMAGES, picture).Relationship.Id };
            }
        }

        public void ClearComments() => Comments.Clear();

        // The sheet's drawing objects: NPOI's XSSFShape or HSSFShape.
        internal IEnumerable<object> DrawingObjects() => Sheet switch
        {
            XSSFSheet sheet => sheet.GetDrawingPatriarch()?.GetShapes() ?? new List<XSSFShape>(),
            _ => (Sheet.DrawingPatriarch as HSSFPatriarch)?.GetShapes() ?? new List<HSSFShape>()
        };

        internal void RemoveShapes(Func<object, bool> match)
        {
            foreach (var shape in DrawingObjects().Where(match).ToList())
                if (shape is XSSFShape x) ((XSSFSheet)Sheet).GetDrawingPatriarch().GetCTDrawing().CellAnchors.Remove(x.cellanchor);
                else
                {
                    var patriarch = (HSSFPatriarch)Sheet.DrawingPatriarch;
                    try { patriarch.RemoveShape((HSSFShape)shape); }
                    // NPOI takes an OLE object's drawing records out, then refuses to drop its object record: drop it here.
                    catch (InvalidOperationException) when (shape is HSSFObjectData)
                    {
                        var records = (EscherContainerRecord)Call(shape, typeof(HSSFShape), "GetEscherContainer");
                        ((EscherAggregate)Call(patriarch, typeof(HSSFPatriarch), "GetBoundAggregate"))
                            .RemoveShapeToObjRecord(records.GetChildById(EscherClientDataRecord.RECORD_ID));
                    }
                }
        }

        private static object Call(object target, Type type, string method, params object[] arguments) => type
            .GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .First(m => m.Name == method && m.GetParameters().Length == arguments.Length).Invoke(target, arguments);

        // NPOI keeps the removal of a part's relation to itself: the part then leaves the saved package.
        internal static void RemoveRelation(POIXMLDocumentPart parent, POIXMLDocumentPart child) =>
            Call(parent, typeof(POIXMLDocumentPart), "RemoveRelation", child);
    }

    // Comments, hyperlinks, scenarios, text boxes and OLE objects: what the tools do with them is clear them.
    public class SheetObjects
    {
        private readonly Action clear;

        internal SheetObjects(Action clear) => this.clear = clear;

        public void Clear() => clear();
    }
}

// Tables: the namespace that the tools' usings name.
namespace Aspose.Cells.Tables
{
    public class ListObjectCollection : SheetObjects
    {
        internal ListObjectCollection(Action clear) : base(clear) { }
    }
}

namespace Aspose.Cells.Drawing
{
    public class Picture
    {
        public byte[] Data { get; internal set; }
    }

    public class PictureCollection : IEnumerable<Picture>
    {
        private readonly Worksheet worksheet;

        internal PictureCollection(Worksheet worksheet) => this.worksheet = worksheet;

        public IEnumerator<Picture> GetEnumerator() => worksheet.DrawingObjects().Where(IsPicture)
            .Select(p => new Picture { Data = ((IPicture)p).PictureData.Data }).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Clear() => worksheet.RemoveShapes(IsPicture);

        private static bool IsPicture(object shape) => shape is XSSFPicture || shape is HSSFPicture and not HSSFObjectData;
    }

    public class ShapeCollection
    {
        private readonly Worksheet worksheet;

        internal ShapeCollection(Worksheet worksheet) => this.worksheet = worksheet;

        // Every drawing object: pictures, charts, shapes, text boxes; cell comments are not among them.
        public void Clear()
        {
            worksheet.Charts.Clear();
            worksheet.RemoveShapes(s => s is not HSSFComment);
        }

        // The text effect is only rendered (Shape.ToImage), not placed on the sheet: Remove has nothing to take away.
        public Shape AddTextEffect(MsoPresetTextEffect effect, string text, string fontName, int size, bool isBold,
            bool isItalic, int upperLeftRow, int top, int upperLeftColumn, int left, int height, int width) =>
            new(height, width);

        public void Remove(Shape shape) { }
    }
}

namespace Aspose.Cells.Charts
{
    public class ChartCollection : IEnumerable<Chart>
    {
        private readonly Worksheet worksheet;

        internal ChartCollection(Worksheet worksheet) => this.worksheet = worksheet;

        private XSSFDrawing Drawing => (worksheet.Sheet as XSSFSheet)?.GetDrawingPatriarch();

        public IEnumerator<Chart> GetEnumerator() =>
            (Drawing?.GetCharts() ?? new List<XSSFChart>()).Select(_ => new Chart()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // NPOI's own RemoveChart fails: drop each chart's part and the frames that show them.
        public void Clear()
        {
            foreach (var chart in Drawing?.GetCharts() ?? new List<XSSFChart>()) Worksheet.RemoveRelation(Drawing, chart);
            worksheet.RemoveShapes(s => s is XSSFGraphicFrame);
        }
    }
}
