// Part of the Office stand-in: what Excel sheets and PowerPoint slides share — shapes (text boxes,
// placeholders, tables, pictures, charts) with their text, fill and line, and charts whose series
// come from their data range. Tri-state members are ints (-1 true, 0 false) as PowerPoint gives them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace OfficeHost
{
    public class RgbColor : ComObject { public int RGB { get; set; } }

    public class FillFormat : ComObject
    {
        public int Visible { get; set; }
        public double Transparency { get; set; }
        public RgbColor ForeColor { get; } = new RgbColor();
    }

    public class TextFont : ComObject
    {
        public string Name { get; set; } = "Calibri";
        public double Size { get; set; } = 18;
        public int Bold { get; set; }
        public RgbColor Color { get; } = new RgbColor();
    }

    public class Bullet : ComObject { public int Visible { get; set; } public int Character { get; set; } = 8226; }

    public class TextParagraphFormat : ComObject
    {
        public double SpaceAfter { get; set; }
        public int Alignment { get; set; } = 1;
        public Bullet Bullet { get; } = new Bullet();
    }

    public class TextRange : ComObject, PP.TextRange
    {
        readonly Shape _shape;
        public TextRange(Shape shape) { _shape = shape; }
        public string Text { get; set; } = "";
        public TextFont Font { get; } = new TextFont();
        public TextParagraphFormat ParagraphFormat { get; } = new TextParagraphFormat();

        /// <summary>Lines the text takes in the shape: a character is about half the font size wide.</summary>
        public int Lines
        {
            // Here Lines is an estimated count of lines, based on the shape width and on half the
            // font size per character, whereas PowerPoint's TextRange.Lines(Start, Length) is a
            // method that returns a TextRange of those lines.
            get
            {
                double perLine = Math.Max(1, (_shape.Width - 14.4) / (Font.Size * 0.5));
                return Text.Split('\r', '\n', '\v').Sum(p => _shape.TextFrame.WordWrap == 0 ? 1 : Math.Max(1, (int)Math.Ceiling(p.Length / perLine)));
            }
        }
        /// <summary>
        /// In this stub the bounds come from fixed insets and character counts, whereas PowerPoint
        /// reports the bounds of the text as it is actually laid out with the font's metrics and
        /// the frame's margins.
        /// </summary>
        public double BoundLeft { get { return _shape.Left + 7.2; } }
        public double BoundTop { get { return _shape.Top + 3.6; } }
        public double BoundWidth
        {
            get
            {
                double longest = Text.Split('\r', '\n', '\v').Max(p => p.Length) * Font.Size * 0.5;
                return _shape.TextFrame.WordWrap == 0 ? longest : Math.Min(longest, _shape.Width - 14.4);
            }
        }
        public double BoundHeight { get { return Text.Length == 0 ? 0 : Lines * Font.Size * 1.2; } }
    }

    public class TextFrame : ComObject, PP.TextFrame
    {
        public TextFrame(Shape shape) { TextRange = new TextRange(shape); }
        public TextRange TextRange { get; }
        public int HasText { get { return TextRange.Text.Length > 0 ? -1 : 0; } }
        public int WordWrap { get; set; } = -1;
        /// <summary>1 = the shape's height follows its text (text boxes).</summary>
        public int AutoSize { get; set; }
        MsoTriState PP.TextFrame.HasText { get { return (MsoTriState)HasText; } }
        PP.TextRange PP.TextFrame.TextRange { get { return TextRange; } }
    }

    public class PlaceholderFormat : ComObject { public int Type { get; set; } }

    public class TableCell : ComObject { public Shape Shape { get; } = new Shape(1, "", 0, 0, 100, 30); }

    public class Table : ComObject
    {
        public readonly TableCell[][] Cells;
        public Table(int rows, int cols) { Cells = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => new TableCell()).ToArray()).ToArray(); }
        public TableCell Cell(int Row, int Column) { return Cells[Row - 1][Column - 1]; }
    }

    /// <summary>A chart; its series read the first column as categories and the first row as names.</summary>
    public class Chart : ComObject, PP.Chart
    {
        public int ChartType { get; set; }
        public int HasTitle { get; set; }
        public TitleText ChartTitle { get; } = new TitleText();
        public class TitleText : ComObject { public string Text { get; set; } = ""; }
        public Excel.Range Source;
        public ChartDataRef ChartData { get; }

        public Chart(int type, bool ownData = false)
        {
            ChartType = type;
            if (!ownData) return;
            // PowerPoint's chart starts with sample data in a table of its own workbook.
            var wb = new Excel.Workbook(null, "Диаграмма в Microsoft PowerPoint");
            var ws = wb.ActiveSheet;
            var grid = new object[,] { { "", "Ряд 1", "Ряд 2", "Ряд 3" }, { "Категория 1", 4.3, 2.4, 2.0 }, { "Категория 2", 2.5, 4.4, 2.0 }, { "Категория 3", 3.5, 1.8, 3.0 }, { "Категория 4", 4.5, 2.8, 5.0 } };
            var range = ws.Range("A1:D5");
            range.Value2 = grid;
            ws.ListObjects.Add(1, range);
            ChartData = new ChartDataRef(wb);
        }

        public class ChartDataRef : ComObject
        {
            public ChartDataRef(Excel.Workbook wb) { Workbook = wb; }
            public Excel.Workbook Workbook { get; }
            /// <summary>
            /// Activate does nothing in this stub, whereas in PowerPoint it opens the chart's data
            /// workbook in Excel.
            /// </summary>
            public void Activate() { }
        }

        Excel.Range Data { get { return Source ?? ChartData?.Workbook.Worksheets.List[0].ListObjects.List[0].Range; } }

        /// <summary>SetSourceData(range) or SetSourceData("Лист!$A$1:$C$4") against the chart's own data.</summary>
        public void SetSourceData(object Source, object PlotBy = null)
        {
            if (Source is Excel.Range r) { this.Source = r; return; }
            string s = Source.ToString();
            int bang = s.LastIndexOf('!');
            var wb = ChartData?.Workbook ?? throw new ArgumentException("Неверный источник данных: " + s);
            this.Source = wb.Worksheets.Item(s.Substring(0, Math.Max(0, bang)).Trim('\'')).Range(s.Substring(bang + 1));
        }

        /// <summary>
        /// Called without an index, this stub returns the first series, whereas PowerPoint's
        /// Chart.SeriesCollection() returns the collection of all series.
        /// </summary>
        public object SeriesCollection(object Index = null)
        {
            var d = Data;
            int col = d.C1 + Convert.ToInt32(Index ?? 1);
            if (col > d.C2) throw new ArgumentException("Нет такого ряда.");
            var rows = Enumerable.Range(d.R1 + 1, d.R2 - d.R1).ToList();
            return new Series
            {
                Name = Convert.ToString(d.Sheet.ValueAt(d.R1, col)),
                XValues = rows.Select(r => d.Sheet.ValueAt(r, d.C1)).ToArray(),
                Values = rows.Select(r => d.Sheet.ValueAt(r, col)).ToArray()
            };
        }
    }

    public class Series : ComObject, PP.Series
    {
        public string Name { get; set; }
        public object XValues { get; set; }
        public object Values { get; set; }
    }

    /// <summary>Shapes of a sheet, slide, master, layout or Word story: the list order is the z-order.</summary>
    public class ShapeList : ComList<Shape>
    {
        internal Shape Add(Shape s) { s.Owner = List; List.Add(s); return s; }
        public Shape AddPicture(string FileName, object LinkToFile, object SaveWithDocument, object Left, object Top, object Width = null, object Height = null)
        {
            return Add(Shape.Picture(FileName, Left, Top, Width, Height));
        }
        /// <summary>PowerPoint's charts bring their own data workbook; Excel's take a range of the sheet.</summary>
        protected Shape AddChart(object type, object left, object top, object width, object height, bool ownData)
        {
            return Add(new Shape(3, "Диаграмма " + (List.Count + 1), left, top, width, height) { Chart = new Chart(Convert.ToInt32(type ?? 51), ownData) });
        }
    }

    /// <summary>A shape. Type: 1 autoshape, 3 chart, 13 picture, 14 placeholder, 17 text box, 19 table.</summary>
    public class Shape : ComObject, PP.Shape
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public double Left { get; set; }
        public double Top { get; set; }
        double _height;
        public double Width { get; set; }
        /// <summary>A text box that follows its text is as high as the text.</summary>
        public double Height
        {
            get { return TextFrame.AutoSize == 1 && TextFrame.HasText == -1 ? TextFrame.TextRange.BoundHeight + 7.2 : _height; }
            set { _height = value; }
        }
        public TextFrame TextFrame { get; }
        public int HasTextFrame { get { return Type == 3 || Type == 13 || Type == 19 ? 0 : -1; } }
        public FillFormat Fill { get; } = new FillFormat();
        public FillFormat Line { get; } = new FillFormat { Visible = -1 };
        public Chart Chart { get; set; }
        public int HasChart { get { return Chart != null ? -1 : 0; } }
        public Table Table { get; set; }
        public string ImagePath { get; set; }
        public class Wrap : ComObject { public int Type { get; set; } public int AllowOverlap { get; set; } }
        public Wrap WrapFormat { get; } = new Wrap();
        public int RelativeHorizontalPosition { get; set; }
        public int RelativeVerticalPosition { get; set; }
        public int LockAspectRatio { get; set; } = -1;
        public Shape Clone() { return (Shape)MemberwiseClone(); }
        public PlaceholderFormat Placeholder;
        public PlaceholderFormat PlaceholderFormat { get { return Placeholder ?? throw new InvalidOperationException("Фигура не является заполнителем."); } }
        /// <summary>The list the shape stands in: its order is the z-order.</summary>
        public List<Shape> Owner;
        public int ZOrderPosition { get { return Owner == null ? 1 : Owner.IndexOf(this) + 1; } }

        public Shape(int type, string name, object left, object top, object width, object height)
        {
            Type = type; Name = name; TextFrame = new TextFrame(this);
            Left = Convert.ToDouble(left ?? 0); Top = Convert.ToDouble(top ?? 0); Width = Convert.ToDouble(width ?? 100); _height = Convert.ToDouble(height ?? 100);
        }

        /// <summary>A picture from a file; a width or height of -1 keeps the image's proportions.</summary>
        public static Shape Picture(string file, object left, object top, object width, object height)
        {
            using (var img = Image.FromFile(file))
            {
                double w = Convert.ToDouble(width ?? -1), h = Convert.ToDouble(height ?? -1);
                if (w < 0 && h < 0) { w = img.Width * 0.75; h = img.Height * 0.75; }
                else if (h < 0) h = w * img.Height / img.Width;
                else if (w < 0) w = h * img.Width / img.Height;
                return new Shape(13, "Рисунок " + System.IO.Path.GetFileNameWithoutExtension(file), left, top, w, h) { ImagePath = file };
            }
        }

        /// <summary>ZOrder(0) to the front, 1 to the back.</summary>
        public void ZOrder(int ZOrderCmd)
        {
            // In this stub any command other than 1 brings the shape to the front, whereas in
            // PowerPoint msoBringForward (2) and msoSendBackward (3) move it by only one step.
            if (Owner == null) return;
            Owner.Remove(this);
            if (ZOrderCmd == 1) Owner.Insert(0, this); else Owner.Add(this);
        }
        public void Delete() { Owner?.Remove(this); }

        /// <summary>A picture's Copy puts its image on the clipboard.</summary>
        public void Copy()
        {
            // In this stub copying a shape that is not a picture throws, whereas PowerPoint's
            // Shape.Copy puts any shape on the clipboard.
            if (ImagePath == null) throw new InvalidOperationException("Копируется только рисунок.");
            CopyImage(ImagePath);
        }
        public static void CopyImage(string path) { using (var img = Image.FromFile(path)) System.Windows.Forms.Clipboard.SetImage(new Bitmap(img)); }

        MsoTriState PP.Shape.HasTextFrame { get { return (MsoTriState)HasTextFrame; } }
        PP.TextFrame PP.Shape.TextFrame { get { return TextFrame; } }
        MsoTriState PP.Shape.HasChart { get { return (MsoTriState)HasChart; } }
        PP.Chart PP.Shape.Chart { get { return Chart; } }
    }
}
