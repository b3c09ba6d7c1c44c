// Part of the Office stand-in: a small in-memory Word object model with the members the add-in
// calls. A story (body, header, footer, table cell) is text with Word's paragraph marks ("\r") and
// a paragraph format behind every character; ranges are offsets into a story.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace OfficeHost.Word
{
    public class ParaFormat
    {
        public object Style = "Обычный";
        public string FontName = "Times New Roman";
        public double FontSize = 12;
        public bool Bold;
        public ParaFormat Clone() { return (ParaFormat)MemberwiseClone(); }
    }

    public class Story
    {
        public string Text = "\r";
        public List<ParaFormat> Formats = new List<ParaFormat> { new ParaFormat() };
        public event Action Changed;

        public void Replace(int start, int end, string text)
        {
            var fmt = Formats[Math.Min(start, Formats.Count - 1)];
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            Formats.RemoveRange(start, end - start);
            Formats.InsertRange(start, text.Select(c => c == '\r' ? fmt.Clone() : fmt));
            if (Text.Length == 0 || !Text.EndsWith("\r")) { Text += "\r"; Formats.Add(fmt.Clone()); }
            Changed?.Invoke();
        }

        /// <summary>Paragraph ranges: each ends after its mark.</summary>
        public List<Range> Paragraphs()
        {
            var res = new List<Range>();
            int start = 0;
            for (int i = 0; i < Text.Length; i++)
                if (Text[i] == '\r') { res.Add(new Range(this, start, i + 1)); start = i + 1; }
            return res;
        }

        /// <summary>Paragraph formats of the paragraphs that [start, end) touches.</summary>
        public IEnumerable<ParaFormat> MarksIn(int start, int end)
        {
            for (int i = Text.IndexOf('\r', Math.Min(start, Text.Length - 1)); i >= 0; i = Text.IndexOf('\r', i + 1))
            {
                yield return Formats[i];
                if (i >= Math.Max(end, start + 1) - 1) yield break;
            }
        }
    }

    public class Style : ComObject
    {
        public string NameLocal { get; set; }
        public Font Font { get; }
        public Style(string name) { NameLocal = name; Font = new Font(null, 0, 0); }

        public static string BuiltInName(object id)
        {
            if (!(id is int) && !(id is long)) return id?.ToString();
            switch (Convert.ToInt32(id))
            {
                case -2: return "Заголовок 1";
                case -3: return "Заголовок 2";
                case -4: return "Заголовок 3";
                case -63: return "Название";
                case -75: return "Подзаголовок";
                case -181: return "Цитата";
                case -12: return "Маркированный список";
                default: return "Обычный";
            }
        }
    }

    public class Font : ComObject
    {
        readonly Story _story; readonly int _start, _end;
        ParaFormat _own = new ParaFormat();
        public Font(Story story, int start, int end) { _story = story; _start = start; _end = end; }
        IEnumerable<ParaFormat> Targets { get { return _story == null ? new[] { _own } : _story.MarksIn(_start, _end); } }
        public string Name { get { return Targets.First().FontName; } set { foreach (var f in Targets) f.FontName = value; } }
        public double Size { get { return Targets.First().FontSize; } set { foreach (var f in Targets) f.FontSize = value; } }
        public bool Bold { get { return Targets.First().Bold; } set { foreach (var f in Targets) f.Bold = value; } }
        public int Color { get; set; }
    }

    public class ParagraphFormat : ComObject
    {
        public int Alignment { get; set; }
        public double FirstLineIndent { get; set; }
        public double SpaceAfter { get; set; }
        public double LineSpacing { get; set; } = 12;
    }

    public class Find : ComObject
    {
        readonly Range _range;
        public Find(Range range) { _range = range; }
        public Find Replacement { get { return this; } }
        public void ClearFormatting() { }

        /// <summary>Execute(FindText, MatchCase, …, ReplaceWith, Replace): 2 = wdReplaceAll, 1 = one.</summary>
        public bool Execute(object FindText = null, object MatchCase = null, object MatchWholeWord = null, object MatchWildcards = null,
            object MatchSoundsLike = null, object MatchAllWordForms = null, object Forward = null, object Wrap = null,
            object Format = null, object ReplaceWith = null, object Replace = null)
        {
            string find = FindText?.ToString() ?? "";
            if (find.Length == 0) return false;
            var cmp = ComObject.ConvertTo(MatchCase ?? false, typeof(bool)) is true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            int mode = Replace == null ? 0 : Convert.ToInt32(Replace);
            bool found = false;
            int pos = _range.Start;
            for (;;)
            {
                int at = _range.Story.Text.IndexOf(find, pos, Math.Max(0, _range.End - pos), cmp);
                if (at < 0) return found;
                found = true;
                if (mode == 0) return true;
                string with = (ReplaceWith?.ToString() ?? "").Replace("^p", "\r");
                _range.Story.Replace(at, at + find.Length, with);
                _range.End += with.Length - find.Length;
                pos = at + with.Length;
                if (mode == 1) return true;
            }
        }
    }

    public class Range : ComObject
    {
        public readonly Story Story;
        public int Start { get; set; }
        public int End { get; set; }
        public Range(Story story, int start, int end) { Story = story; Start = start; End = end; }

        public string Text
        {
            get { return Story.Text.Substring(Start, Math.Min(End, Story.Text.Length) - Start); }
            set { int end = Math.Min(End, Story.Text.Length); Story.Replace(Start, end, value ?? ""); End = Start + (value ?? "").Length; }
        }

        public void InsertAfter(string text) { Story.Replace(End, End, text ?? ""); End += (text ?? "").Length; }
        public void InsertBefore(string text) { Story.Replace(Start, Start, text ?? ""); End += (text ?? "").Length; }
        public void Delete() { Text = ""; }
        public void Collapse(object Direction = null)
        {
            if (Convert.ToInt32(Direction ?? 1) == 0) Start = End; else End = Start;
        }

        public object Style
        {
            get { return new Style(Word.Style.BuiltInName(Story.MarksIn(Start, End).First().Style)); }
            set { string name = Word.Style.BuiltInName(value is Style s ? s.NameLocal : value); foreach (var f in Story.MarksIn(Start, End)) f.Style = name; }
        }

        public Font Font { get { return new Font(Story, Start, End); } }
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
        public Find Find { get { return new Find(this); } }
        public ComList<Paragraph> Paragraphs
        { get { var l = new ComList<Paragraph>(); l.List.AddRange(Story.Paragraphs().Where(p => p.End > Start && p.Start < Math.Max(End, Start + 1)).Select(p => new Paragraph(p))); return l; } }
    }

    public class Paragraph : ComObject
    {
        public Range Range { get; }
        public Paragraph(Range range) { Range = range; }
        public object Style { get { return Range.Style; } set { Range.Style = value; } }
    }

    public class Cell : ComObject
    {
        public Range Range { get; }
        public Cell(Story s) { Range = new Range(s, 0, s.Text.Length); }
    }

    public class Row : ComObject
    {
        readonly Table _t; readonly int _r;
        public Row(Table t, int r) { _t = t; _r = r; }
        public Range Range { get { return new RowRange(_t, _r); } }
    }

    /// <summary>A table row as one range: its font reaches every cell of the row.</summary>
    public class RowRange : Range
    {
        readonly Table _t; readonly int _r;
        public RowRange(Table t, int r) : base(t.Cells[r - 1][0], 0, 0) { _t = t; _r = r; }
        public new RowFont Font { get { return new RowFont(_t.Cells[_r - 1]); } }
    }

    public class RowFont : ComObject
    {
        readonly Story[] _cells;
        public RowFont(Story[] cells) { _cells = cells; }
        public bool Bold { get { return _cells[0].Formats[0].Bold; } set { foreach (var c in _cells) foreach (var f in c.Formats) f.Bold = value; } }
    }

    public class Borders : ComObject
    {
        public int InsideLineStyle { get; set; }
        public int OutsideLineStyle { get; set; }
    }

    public class Table : ComObject
    {
        public readonly Story[][] Cells;
        public Table(int rows, int cols)
        {
            Cells = Enumerable.Range(0, rows).Select(r => Enumerable.Range(0, cols).Select(c => new Story()).ToArray()).ToArray();
        }
        public Cell Cell(int Row, int Column) { return new Cell(Cells[Row - 1][Column - 1]); }
        public ComList<Row> Rows { get { var l = new ComList<Row>(); for (int r = 1; r <= Cells.Length; r++) l.List.Add(new Row(this, r)); return l; } }
        public Borders Borders { get; } = new Borders();
        public void AutoFitBehavior(int Behavior) { }
    }

    public class Tables : ComList<Table>
    {
        readonly Document _doc;
        public Tables(Document doc) { _doc = doc; }
        public Table Add(object Range, int NumRows, int NumColumns)
        {
            var t = new Table(NumRows, NumColumns);
            List.Add(t);
            _doc.Touch();
            return t;
        }
    }

    public class Variable : ComObject { public string Name { get; set; } public string Value { get; set; } }

    public class Variables : ComList<Variable>
    {
        public override Variable Item(object index)
        {
            if (index is string name)
                return List.FirstOrDefault(v => v.Name == name) ?? throw new COMException("Объект удалён.");
            return base.Item(index);
        }
        public Variable Add(string Name, object Value = null)
        {
            if (List.Any(v => v.Name == Name)) throw new COMException("Имя переменной уже существует.");
            var v = new Variable { Name = Name, Value = Value?.ToString() };
            List.Add(v);
            return v;
        }
    }

    public class HeaderFooter : ComObject
    {
        public readonly Story Story = new Story();
        public Range Range { get { return new Range(Story, 0, Story.Text.Length); } }
        public ComList<object> Shapes { get; } = new ComList<object>();
        public bool Exists { get; set; } = true;
    }

    public class PageSetup : ComObject
    {
        public double TopMargin { get; set; } = 56.7;
        public double BottomMargin { get; set; } = 56.7;
        public double LeftMargin { get; set; } = 85.05;
        public double RightMargin { get; set; } = 42.5;
        public double PageWidth { get; set; } = 595.3;
        public double PageHeight { get; set; } = 841.9;
        public double HeaderDistance { get; set; } = 35.4;
        public double FooterDistance { get; set; } = 35.4;
        public int Orientation { get; set; }
        public bool DifferentFirstPageHeaderFooter { get; set; }
        public bool OddAndEvenPagesHeaderFooter { get; set; }
    }

    public class Section : ComObject
    {
        readonly HeaderFooter[] _headers = { new HeaderFooter(), new HeaderFooter(), new HeaderFooter() };
        readonly HeaderFooter[] _footers = { new HeaderFooter(), new HeaderFooter(), new HeaderFooter() };
        public HeaderFooter Headers(int index) { return _headers[index - 1]; }
        public HeaderFooter Footers(int index) { return _footers[index - 1]; }
        public PageSetup PageSetup { get; }
        public Section(PageSetup ps) { PageSetup = ps; }
    }

    public class Document : ComObject
    {
        public readonly Story Body = new Story();
        public readonly Application App;
        public string Name { get; set; }
        public string Path { get; set; } = "";
        public string FullName { get { return Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name); } }
        public Tables Tables { get; }
        public ComList<object> InlineShapes { get; } = new ComList<object>();
        public ComList<object> Shapes { get; } = new ComList<object>();
        public Variables Variables { get; } = new Variables();
        public PageSetup PageSetup { get; } = new PageSetup();
        public ComList<Section> Sections { get; } = new ComList<Section>();
        public event Action Changed;

        public Document(Application app, string name)
        {
            App = app; Name = name; Tables = new Tables(this);
            Sections.List.Add(new Section(PageSetup));
            Body.Changed += Touch;
        }

        public void Touch() { Changed?.Invoke(); }
        public Range Range(int Start = 0, int End = -1) { return new Range(Body, Start, End < 0 ? Body.Text.Length : End); }
        public Range Content { get { return Range(0, Body.Text.Length); } }
        public ComList<Paragraph> Paragraphs { get { return Content.Paragraphs; } }
        public Style Styles(object id) { return new Style(Word.Style.BuiltInName(id)); }
        public void Activate() { App.Activate(this); }
        public void Close(object SaveChanges = null) { App.Close(this); }
        public void UpdateStyles() { }

        /// <summary>What the host window shows: paragraphs and tables as plain text.</summary>
        public string Describe()
        {
            var lines = Body.Paragraphs().Select(p => p.Text.TrimEnd('\r')).ToList();
            foreach (var t in Tables.List)
                lines.Add(string.Join("\r\n", t.Cells.Select(r => "| " + string.Join(" | ", r.Select(c => c.Text.TrimEnd('\r'))) + " |")));
            return string.Join("\r\n", lines);
        }
    }

    /// <summary>The insertion point, at the end of the active document: typed text takes the selection's font.</summary>
    public class Selection : ComObject
    {
        readonly Document _doc;
        public Selection(Document doc) { _doc = doc; }
        public Font Font { get; } = new Font(null, 0, 0);
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
        int Pos { get { return _doc.Body.Text.Length - 1; } }
        public Range Range { get { return new Range(_doc.Body, Pos, Pos); } }
        public void EndKey(object Unit = null, object Extend = null) { }
        public void TypeParagraph() { TypeText("\r"); }
        public void TypeText(string Text)
        {
            int at = Pos;
            _doc.Body.Replace(at, at, Text);
            var typed = new Range(_doc.Body, at, at + Text.Length).Font;
            typed.Name = Font.Name; typed.Size = Font.Size; typed.Bold = Font.Bold; typed.Color = Font.Color;
        }
    }

    public class Documents : ComList<Document>
    {
        readonly Application _app;
        public Documents(Application app) { _app = app; }
        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            return _app.NewDocument("Документ" + (List.Count + 1));
        }
    }

    [ProgId("Word.Application")]
    public class Application : OfficeApp
    {
        public override string Name { get { return "Microsoft Word"; } }
        public Documents Documents { get; }
        public Document ActiveDocument { get { return (Document)ActiveContent; } }
        public Selection Selection { get { return _selections.TryGetValue(ActiveDocument, out var s) ? s : _selections[ActiveDocument] = new Selection(ActiveDocument); } }
        readonly Dictionary<Document, Selection> _selections = new Dictionary<Document, Selection>();
        public Application() { Documents = new Documents(this); }

        public Document NewDocument(string name)
        {
            var doc = new Document(this, name);
            Documents.List.Add(doc);
            doc.Changed += () => OnContentChanged(doc);
            OpenWindow(doc, name);
            return doc;
        }
        internal void Close(Document doc) { Documents.List.Remove(doc); CloseWindowOf(doc); }
        public double CentimetersToPoints(double cm) { return cm * 28.3464567; }
        public override object NewContent() { return NewDocument("Документ" + (Documents.Count + 1)); }
        public override string Describe(object content) { return ((Document)content).Describe(); }
    }
}
