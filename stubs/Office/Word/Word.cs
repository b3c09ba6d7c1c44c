// Part of the Office stand-in: a small in-memory Word object model with the members the add-in
// calls. A story (body, header, footer) is text with Word's paragraph marks ("\r") and a paragraph
// format behind every character; ranges are offsets into a story. A table sits in its story: each
// cell is a paragraph ending in the end-of-cell mark ("\r\a"), each row ends in its end-of-row mark.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace OfficeHost.Word
{
    /// <summary>
    /// Keeps each document part as a Story whose Formats list holds one ParaFormat per character.
    /// Font, ParagraphFormat and Style read and write the formats at paragraph marks, so formatting
    /// applies to whole paragraphs. A Range is a start and end offset into a Story, and edits go
    /// through Story.Replace, which shifts inline pictures and keeps a final mark. Table finds its
    /// cells by the identity of the ParaFormat objects at its marks, so its cells are still found
    /// after edits elsewhere in the story. Document ties the body, headers and footers, styles and
    /// variables together and writes them as JSON.
    /// </summary>
    public class ParaFormat
    {
        public object Style = "Обычный";
        public string FontName = "Times New Roman";
        public double FontSize = 12;
        public bool Bold;
        public int Color, Alignment, LineSpacingRule;
        public double FirstLineIndent, SpaceAfter, LineSpacing = 12;
        public ParaFormat Clone() { return (ParaFormat)MemberwiseClone(); }
    }

    public class Story
    {
        public string Text = "\r";
        public List<ParaFormat> Formats = new List<ParaFormat> { new ParaFormat() };
        /// <summary>Floating shapes anchored in the story, and inline pictures at their offsets.</summary>
        public readonly ShapeList Shapes = new ShapeList();
        public readonly List<InlineShape> Inline = new List<InlineShape>();
        public readonly List<Table> Tables = new List<Table>();

        /// <summary>New paragraph marks take the format of the paragraph they split: the mark at or after start.</summary>
        public void Replace(int start, int end, string text)
        {
            Inline.RemoveAll(p => p.Pos >= start && p.Pos < end);
            foreach (var p in Inline.Where(p => p.Pos >= end)) p.Pos += text.Length - (end - start);
            var fmt = Formats[Text.IndexOf('\r', Math.Min(start, Text.Length - 1))];
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            Formats.RemoveRange(start, end - start);
            Formats.InsertRange(start, text.Select(c => c == '\r' ? fmt.Clone() : fmt));
            if (Text.Length == 0 || !Text.EndsWith("\r")) { Text += "\r"; Formats.Add(fmt.Clone()); }
        }

        /// <summary>Where the paragraph after the mark at i starts: past a cell's or row's "\a" too.</summary>
        public int AfterMark(int i) { return i + 1 < Text.Length && Text[i + 1] == '\a' ? i + 2 : i + 1; }

        /// <summary>Paragraph ranges: each ends after its mark.</summary>
        public List<Range> Paragraphs()
        {
            var res = new List<Range>();
            int start = 0;
            for (int i = 0; i < Text.Length; i++)
                if (Text[i] == '\r') { res.Add(new Range(this, start, AfterMark(i))); start = AfterMark(i); }
            return res;
        }

        /// <summary>Paragraph formats of the paragraphs that [start, end) touches.</summary>
        public IEnumerable<ParaFormat> MarksIn(int start, int end)
        {
            for (int i = Text.IndexOf('\r', Math.Min(start, Text.Length - 1)); i >= 0; i = Text.IndexOf('\r', i + 1))
            {
                yield return Formats[i];
                if (AfterMark(i) >= Math.Max(end, start + 1)) yield break;
            }
        }
    }

    public class Style : ComObject
    {
        public string NameLocal { get; set; }
        public Font Font { get; }
        public ParagraphFormat ParagraphFormat { get; }
        /// <summary>The style's own values, behind both its font and its paragraph format.</summary>
        internal readonly ParaFormat Own = new ParaFormat();
        /// <summary>With the body, the style's font and paragraph format reach every paragraph of that style.</summary>
        public Style(string name, Story body = null) { NameLocal = name; Font = new Font(body, 0, 0, name, Own); ParagraphFormat = new ParagraphFormat(body, 0, 0, name, Own); }

        /// <summary>
        /// Numeric ids not listed here all map to the normal style, whereas Word returns the
        /// built-in style that each id names.
        /// </summary>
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
                case -49: return "Маркированный список";
                default: return "Обычный";
            }
        }
    }

    /// <summary>Formats kept at paragraph marks: of the paragraphs a range touches, or of one style (with the style's own).</summary>
    public abstract class MarkFormat : ComObject
    {
        readonly Story _story; readonly int _start, _end; readonly string _style;
        readonly ParaFormat _own;
        protected MarkFormat(Story story, int start, int end, string style, ParaFormat own) { _story = story; _start = start; _end = end; _style = style; _own = own ?? new ParaFormat(); }
        IEnumerable<ParaFormat> Targets
        {
            get
            {
                if (_story == null) return new[] { _own };
                if (_style != null) return new[] { _own }.Concat(_story.Paragraphs().Select(p => _story.Formats[p.End - 1]).Where(f => Equals(f.Style, _style)));
                return _story.MarksIn(_start, _end);
            }
        }
        protected T Get<T>(Func<ParaFormat, T> read) { return read(Targets.First()); }
        protected void Set(Action<ParaFormat> write) { foreach (var f in Targets.ToList()) write(f); }
        /// <summary>All of another format's values but its style name.</summary>
        internal void Take(ParaFormat from) { Set(f => { foreach (var x in typeof(ParaFormat).GetFields().Where(x => x.Name != "Style")) x.SetValue(f, x.GetValue(from)); }); }
    }

    /// <summary>
    /// Setting a property changes the format of every paragraph the range touches, whereas Word's
    /// Range.Font changes only the characters in the range.
    /// </summary>
    public class Font : MarkFormat
    {
        public Font(Story story, int start, int end, string style = null, ParaFormat own = null) : base(story, start, end, style, own) { }
        public string Name { get { return Get(f => f.FontName); } set { Set(f => f.FontName = value); } }
        public double Size { get { return Get(f => f.FontSize); } set { Set(f => f.FontSize = value); } }
        public int Bold { get { return Get(f => f.Bold) ? -1 : 0; } set { Set(f => f.Bold = value != 0); } }
        public int Color { get { return Get(f => f.Color); } set { Set(f => f.Color = value); } }
    }

    public class ParagraphFormat : MarkFormat
    {
        public ParagraphFormat(Story story, int start, int end, string style = null, ParaFormat own = null) : base(story, start, end, style, own) { }
        public int Alignment { get { return Get(f => f.Alignment); } set { Set(f => f.Alignment = value); } }
        public double FirstLineIndent { get { return Get(f => f.FirstLineIndent); } set { Set(f => f.FirstLineIndent = value); } }
        public double SpaceAfter { get { return Get(f => f.SpaceAfter); } set { Set(f => f.SpaceAfter = value); } }
        public double LineSpacing { get { return Get(f => f.LineSpacing); } set { Set(f => f.LineSpacing = value); } }
        public int LineSpacingRule { get { return Get(f => f.LineSpacingRule); } set { Set(f => f.LineSpacingRule = value); } }
    }

    /// <summary>
    /// Replacement is this same object and ClearFormatting does nothing, so find formatting and
    /// replacement formatting cannot be kept apart as they are in Word.
    /// </summary>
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
            // MatchWholeWord, MatchWildcards, MatchSoundsLike, MatchAllWordForms, Forward, Wrap
            // and Format are ignored, and the search always runs forward through the range as
            // plain text.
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
                // A match without replacement returns true but leaves the range where it was,
                // whereas Word moves the range onto the found text.
                if (mode == 0) return true;
                // Only ^p is translated, and only in the replacement text; Word also reads special
                // codes such as ^p in the find text.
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
            set
            {
                // Replacing a whole story also removes the shapes anchored in it.
                int end = Math.Min(End, Story.Text.Length);
                if (WholeStory) Story.Shapes.List.Clear();
                Story.Replace(Start, end, value ?? ""); End = Start + (value ?? "").Length;
            }
        }

        bool WholeStory { get { return Start == 0 && End >= Story.Text.Length; } }

        /// <summary>Set on an inline picture's range: Copy then puts the image on the clipboard.</summary>
        public InlineShape Picture;
        public InlineShapes InlineShapes { get { var l = new InlineShapes(Story, Start); l.List.AddRange(Story.Inline.Where(p => p.Pos >= Start && p.Pos <= End)); return l; } }
        /// <summary>
        /// Always empty here, while Word lists the fields inside the range.
        /// </summary>
        public ComList<object> Fields { get; } = new ComList<object>();

        /// <summary>The stand-in's clipboard: text with its formats and pictures; a whole story also takes its shapes.</summary>
        static Story _clip;
        /// <summary>
        /// Text and formats stay in the static _clip inside this process, whereas Word's Copy puts
        /// them on the system clipboard.
        /// </summary>
        public void Copy()
        {
            _clip = new Story { Text = Text, Formats = Story.Formats.Skip(Start).Take(End - Start).Select(f => f.Clone()).ToList() };
            if (Picture != null) { _clip.Inline.Add(Picture.CopyTo(_clip, 0)); Shape.CopyImage(Picture.ImagePath); }
            _clip.Inline.AddRange(Story.Inline.Where(p => p.Pos >= Start && p.Pos < End).Select(p => p.CopyTo(_clip, p.Pos - Start)));
            if (WholeStory) _clip.Shapes.List.AddRange(Story.Shapes.List);
        }
        public void Paste()
        {
            // With nothing copied yet, Paste returns without changing the range, whereas Word
            // pastes whatever the system clipboard holds.
            if (_clip == null) return;
            int start = Start, end = Math.Min(End, Story.Text.Length);
            Story.Replace(start, end, _clip.Text);
            for (int i = 0; i < _clip.Formats.Count && start + i < Story.Formats.Count; i++) Story.Formats[start + i] = _clip.Formats[i].Clone();
            Story.Inline.AddRange(_clip.Inline.Select(p => p.CopyTo(Story, p.Pos + start)));
            foreach (var sh in _clip.Shapes.List) Story.Shapes.Add(sh.Clone());
            End = start + _clip.Text.Length;
        }

        public void InsertAfter(string text) { Story.Replace(End, End, text ?? ""); End += (text ?? "").Length; }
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

        /// <summary>The floating shapes anchored in the range's story (the stand-in keeps no anchor offsets).</summary>
        public ShapeList ShapeRange { get { var l = new ShapeList(); l.List.AddRange(Story.Shapes.List); return l; } }
        public Font Font { get { return new Font(Story, Start, End); } }
        public ParagraphFormat ParagraphFormat { get { return new ParagraphFormat(Story, Start, End); } }
        public Find Find { get { return new Find(this); } }
        public ComList<Paragraph> Paragraphs
        { get { var l = new ComList<Paragraph>(); l.List.AddRange(Story.Paragraphs().Where(p => p.End > Start && p.Start < Math.Max(End, Start + 1)).Select(p => new Paragraph(p))); return l; } }
        /// <summary>The tables the range touches, in story order.</summary>
        public Tables Tables
        { get { var l = new Tables(); l.List.AddRange(Story.Tables.Select(t => new { t, r = t.Range }).Where(x => x.r != null && x.r.End > Start && x.r.Start < Math.Max(End, Start + 1)).OrderBy(x => x.r.Start).Select(x => x.t)); return l; } }
    }

    /// <summary>A picture in the text at offset Pos of its story.</summary>
    public class InlineShape : ComObject
    {
        public Story Story;
        public int Pos;
        public string ImagePath;
        double _width;
        /// <summary>An inserted picture keeps its proportions: a new width rescales the height too.</summary>
        public double Width { get { return _width; } set { if (_width > 0) Height *= value / _width; _width = value; } }
        public double Height { get; set; }
        public int Type { get { return 3; } }
        public Range Range { get { return new Range(Story, Pos, Pos) { Picture = this }; } }
        public InlineShape CopyTo(Story story, int pos) { var c = (InlineShape)MemberwiseClone(); c.Story = story; c.Pos = pos; return c; }
        public void Delete() { Story.Inline.Remove(this); }

        /// <summary>The picture leaves the text and floats in the story's shapes.</summary>
        public Shape ConvertToShape()
        {
            Delete();
            return Story.Shapes.Add(new Shape(13, "Рисунок " + (Story.Shapes.Count + 1), 0, 0, Width, Height) { ImagePath = ImagePath });
        }
    }

    public class InlineShapes : ComList<InlineShape>
    {
        readonly Story _story; readonly int _at;
        public InlineShapes(Story story, int at) { _story = story; _at = at; }
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null)
        {
            // The picture gets a position but no character in the story's text, whereas in Word an
            // inline picture takes up one character of the range; LinkToFile and SaveWithDocument
            // are ignored.
            var pic = Shape.Picture(FileName, 0, 0, -1, -1);
            var r = Range as Range;
            var p = new InlineShape { Story = r?.Story ?? _story, Pos = r?.Start ?? _at, ImagePath = FileName, Width = pic.Width, Height = pic.Height };
            p.Story.Inline.Add(p);
            return p;
        }
    }

    public class Paragraph : ComObject
    {
        public Range Range { get; }
        public Paragraph(Range range) { Range = range; }
        public object Style { get { return Range.Style; } set { Range.Style = value; } }
        public int Alignment { get { return Range.ParagraphFormat.Alignment; } set { Range.ParagraphFormat.Alignment = value; } }
        public double FirstLineIndent { get { return Range.ParagraphFormat.FirstLineIndent; } set { Range.ParagraphFormat.FirstLineIndent = value; } }
        public int LineSpacingRule { get { return Range.ParagraphFormat.LineSpacingRule; } set { Range.ParagraphFormat.LineSpacingRule = value; } }
        public double LineSpacing { get { return Range.ParagraphFormat.LineSpacing; } set { Range.ParagraphFormat.LineSpacing = value; } }
    }

    public class Cell : ComObject
    {
        public Range Range { get; }
        public Cell(Range range) { Range = range; }
    }

    public class Row : ComObject
    {
        public Range Range { get; }
        public Row(Range range) { Range = range; }
    }

    public class Borders : ComObject
    {
        public int InsideLineStyle { get; set; }
        public int OutsideLineStyle { get; set; }
    }

    /// <summary>A table in its story, known by the formats of its marks: rows × (columns + 1), each cell's then the row's.</summary>
    public class Table : ComObject
    {
        readonly Story _story; readonly int _cols; readonly ParaFormat[] _marks;
        /// <summary>Inserted at a paragraph's start; inside a paragraph, that paragraph is split there first.</summary>
        public Table(Story story, int at, int rows, int cols)
        {
            _story = story; _cols = cols;
            if (at > 0 && at < story.Text.Length && story.Text[at - 1] != '\r' && story.Text[at - 1] != '\a') { story.Replace(at, at, "\r"); at++; }
            string text = string.Concat(Enumerable.Repeat("\r\a", rows * (cols + 1)));
            story.Replace(at, at, text);
            _marks = Enumerable.Range(at, text.Length).Where(i => story.Text[i] == '\r').Select(i => story.Formats[i]).ToArray();
        }
        int Mark(int n) { for (int i = 0; i < _story.Text.Length; i++) if (_story.Text[i] == '\r' && _story.Formats[i] == _marks[n]) return i; return -1; }
        /// <summary>Where cell n's text starts: after the previous mark, or for the first cell after the paragraph before the table.</summary>
        int CellStart(int n)
        {
            if (n > 0) return Mark(n - 1) + 2;
            int m = Mark(0), before = m > 0 ? _story.Text.LastIndexOf('\r', m - 1) : -1;
            return before < 0 ? 0 : _story.AfterMark(before);
        }
        /// <summary>The whole table; null once its text is gone.</summary>
        public Range Range { get { return Mark(0) < 0 ? null : new Range(_story, CellStart(0), Mark(_marks.Length - 1) + 2); } }
        public Cell Cell(int Row, int Column)
        {
            int n = (Row - 1) * (_cols + 1) + Column - 1;
            return new Cell(new Range(_story, CellStart(n), Mark(n)));
        }
        public ComList<Row> Rows
        {
            get
            {
                var l = new ComList<Row>();
                for (int n = 0; n < _marks.Length; n += _cols + 1) l.List.Add(new Row(new Range(_story, CellStart(n), Mark(n + _cols) + 2)));
                return l;
            }
        }
        public Borders Borders { get; } = new Borders();
        /// <summary>
        /// Does nothing, whereas Word resizes the columns by the behaviour given.
        /// </summary>
        public void AutoFitBehavior(int Behavior) { }
        public string Describe()
        {
            return string.Join("\r\n", Enumerable.Range(1, _marks.Length / (_cols + 1))
                .Select(r => "| " + string.Join(" | ", Enumerable.Range(1, _cols).Select(c => Cell(r, c).Range.Text)) + " |"));
        }
    }

    public class Tables : ComList<Table>
    {
        public Table Add(object Range, int NumRows, int NumColumns)
        {
            // The table is inserted at the range's start and the range's text is kept, whereas
            // Word replaces a non-collapsed range with the table.
            var r = (Range)Range;
            var t = new Table(r.Story, r.Start, NumRows, NumColumns);
            r.Story.Tables.Add(t);
            return t;
        }
    }

    /// <summary>
    /// Add only records the alignment, whereas Word inserts a page number into the header or
    /// footer.
    /// </summary>
    public class PageNumbers : ComList<object> { public object Add(object PageNumberAlignment = null, object FirstPage = null) { List.Add(PageNumberAlignment); return PageNumberAlignment; } }

    public class Variable : ComObject
    {
        internal Variables Owner;
        public string Name { get; set; }
        public string Value { get; set; }
        public void Delete() { Owner.List.Remove(this); }
    }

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
            var v = new Variable { Name = Name, Value = Value?.ToString(), Owner = this };
            List.Add(v);
            return v;
        }
    }

    public class HeaderFooter : ComObject
    {
        public readonly Story Story = new Story();
        internal Section Section;
        public Range Range { get { return new Range(Story, 0, Story.Text.Length); } }
        /// <summary>As in Word, the shapes of every header and footer, not only this one's; its own are Range.ShapeRange.</summary>
        public ShapeList Shapes { get { var l = new ShapeList(); l.List.AddRange(Section.Headers.List.Concat(Section.Footers.List).SelectMany(p => p.Story.Shapes.List)); return l; } }
        public PageNumbers PageNumbers { get; } = new PageNumbers();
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
        public int Orientation { get; set; }
        public int DifferentFirstPageHeaderFooter { get; set; }
        public int OddAndEvenPagesHeaderFooter { get; set; }
    }

    public class Section : ComObject
    {
        /// <summary>Primary, first-page and even-page: Headers(1) and foreach both work.</summary>
        public ComList<HeaderFooter> Headers { get; } = Three();
        public ComList<HeaderFooter> Footers { get; } = Three();
        static ComList<HeaderFooter> Three() { var l = new ComList<HeaderFooter>(); for (int i = 0; i < 3; i++) l.List.Add(new HeaderFooter()); return l; }
        public PageSetup PageSetup { get; }
        public Section(PageSetup ps) { PageSetup = ps; foreach (var p in Headers.List.Concat(Footers.List)) p.Section = this; }
    }

    public class Document : ComObject
    {
        public readonly Story Body = new Story();
        public readonly Application App;
        public string Name { get; set; }
        public string Path { get; set; } = "";
        public string FullName { get { return Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name); } }
        public Tables Tables { get { return Content.Tables; } }
        public InlineShapes InlineShapes { get { return Content.InlineShapes; } }
        public ShapeList Shapes { get { return Body.Shapes; } }
        public object AttachedTemplate { get; set; } = "Normal.dotm";
        public Variables Variables { get; } = new Variables();
        public PageSetup PageSetup { get; } = new PageSetup();
        public ComList<Section> Sections { get; } = new ComList<Section>();

        public Document(Application app, string name)
        {
            App = app; Name = name;
            Sections.List.Add(new Section(PageSetup));
        }

        public Range Range(int Start = 0, int End = -1) { return new Range(Body, Start, End < 0 ? Body.Text.Length : End); }
        public Range Content { get { return Range(0, Body.Text.Length); } }
        public ComList<Paragraph> Paragraphs { get { return Content.Paragraphs; } }
        readonly Dictionary<string, Style> _styles = new Dictionary<string, Style>();
        public Style Styles(object id)
        {
            string name = Word.Style.BuiltInName(id);
            return _styles.TryGetValue(name, out var s) ? s : _styles[name] = new Style(name, Body);
        }
        public void Activate() { App.Activate(this); }
        public void Close(object SaveChanges = null) { App.Close(this); }
        /// <summary>The attached template's styles (the stand-in's own file) replace the document's.</summary>
        public void UpdateStyles()
        {
            // Reads only a JSON file written by this stub's SaveAs2, not a Word template, and only
            // the styles listed in that file change.
            if (!(AttachedTemplate is string file) || !System.IO.File.Exists(file)) return;
            foreach (var st in (JObject)JObject.Parse(System.IO.File.ReadAllText(file))["styles"]) Styles(st.Key).Font.Take(st.Value.ToObject<ParaFormat>());
        }
        /// <summary>Only 2, wdStatisticPages, is asked: about 1800 characters a page.</summary>
        public int ComputeStatistics(int Statistic) { return 1 + Body.Text.Length / 1800; }

        IEnumerable<Story> Parts { get { var sec = Sections.List[0]; return Enumerable.Range(0, 3).SelectMany(i => new[] { sec.Headers.List[i].Story, sec.Footers.List[i].Story }); } }

        static JObject Save(Story st)
        {
            return new JObject
            {
                ["text"] = st.Text, ["formats"] = JArray.FromObject(st.Formats),
                ["inline"] = new JArray(st.Inline.Select(p => new JArray(p.Pos, p.ImagePath, p.Width, p.Height))),
                ["shapes"] = new JArray(st.Shapes.List.Select(x => new JArray(x.Name, x.ImagePath, x.Left, x.Top, x.Width, x.Height)))
            };
        }

        static void Load(Story st, JToken o)
        {
            st.Text = (string)o["text"];
            st.Formats = o["formats"].ToObject<List<ParaFormat>>();
            foreach (var p in o["inline"]) st.Inline.Add(new InlineShape { Story = st, Pos = (int)p[0], ImagePath = (string)p[1], Width = (double)p[2], Height = (double)p[3] });
            foreach (var x in o["shapes"]) st.Shapes.Add(new Shape(13, (string)x[0], (double)x[2], (double)x[3], (double)x[4], (double)x[5]) { ImagePath = (string)x[1] });
        }

        /// <summary>SaveAs2: 8 writes HTML with the pictures in a folder beside it; any other format the stand-in's own file.</summary>
        public void SaveAs2(string FileName, object FileFormat = null)
        {
            // Any format other than 8 writes this stub's JSON rather than the format Word would
            // save in, and the HTML holds only paragraph text and pictures.
            if (Convert.ToInt32(FileFormat ?? 16) == 8)
            {
                string dir = System.IO.Path.ChangeExtension(FileName, null) + ".files";
                System.IO.Directory.CreateDirectory(dir);
                var html = new System.Text.StringBuilder("<html><body>");
                int n = 0;
                foreach (var p in Body.Paragraphs()) html.Append("<p>").Append(System.Net.WebUtility.HtmlEncode(p.Text.TrimEnd('\r'))).Append("</p>");
                foreach (var pic in Body.Inline.Select(x => x.ImagePath).Concat(Body.Shapes.List.Select(x => x.ImagePath)).Where(x => x != null))
                {
                    string name = "image" + (++n) + System.IO.Path.GetExtension(pic);
                    System.IO.File.Copy(pic, System.IO.Path.Combine(dir, name), true);
                    html.Append("<img src=\"").Append(System.IO.Path.GetFileName(dir)).Append('/').Append(name).Append("\">");
                }
                System.IO.File.WriteAllText(FileName, html.Append("</body></html>").ToString());
                return;
            }
            var o = new JObject
            {
                ["body"] = Save(Body), ["parts"] = new JArray(Parts.Select(Save)),
                ["page"] = new JObject(typeof(PageSetup).GetProperties().Select(p => new JProperty(p.Name, p.GetValue(PageSetup)))), ["variables"] = new JArray(Variables.List.Select(v => new JArray(v.Name, v.Value))),
                ["styles"] = JObject.FromObject(_styles.ToDictionary(x => x.Key, x => x.Value.Own))
            };
            System.IO.File.WriteAllText(FileName, o.ToString());
            if (Convert.ToInt32(FileFormat ?? 16) != 14) { Name = System.IO.Path.GetFileName(FileName); Path = System.IO.Path.GetDirectoryName(FileName); }
        }

        internal void Load(string file)
        {
            var o = JObject.Parse(System.IO.File.ReadAllText(file));
            Load(Body, o["body"]);
            foreach (var x in Parts.Zip(o["parts"], (st, j) => new { st, j })) Load(x.st, x.j);
            foreach (var p in typeof(PageSetup).GetProperties()) p.SetValue(PageSetup, o["page"][p.Name].ToObject(p.PropertyType));
            foreach (var v in o["variables"]) Variables.Add((string)v[0], (string)v[1]);
        }

        /// <summary>What the host window shows: paragraphs and tables, in place, as plain text.</summary>
        public string Describe()
        {
            var lines = Body.Paragraphs().Where(p => !p.Text.EndsWith("\a")).Select(p => new { p.Start, Text = p.Text.TrimEnd('\r') })
                .Concat(Tables.List.Select(t => new { t.Range.Start, Text = t.Describe() }));
            return string.Join("\r\n", lines.OrderBy(x => x.Start).Select(x => x.Text));
        }
    }

    /// <summary>The insertion point, at the end of the active document: typed text takes the selection's font.</summary>
    public class Selection : ComObject
    {
        readonly Document _doc;
        public Selection(Document doc) { _doc = doc; }
        public Font Font { get; } = new Font(null, 0, 0);
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat(null, 0, 0);
        int Pos { get { return _doc.Body.Text.Length - 1; } }
        public Range Range { get { return new Range(_doc.Body, Pos, Pos); } }
        /// <summary>
        /// Does nothing, since Pos is always just before the body's final mark, whereas Word's
        /// Selection follows the cursor and EndKey moves it.
        /// </summary>
        public void EndKey(object Unit = null, object Extend = null) { }
        public void TypeParagraph() { TypeText("\r"); }
        public void TypeText(string Text)
        {
            int at = Pos;
            _doc.Body.Replace(at, at, Text);
            var typed = new Range(_doc.Body, at, at + Text.Length).Font;
            typed.Name = Font.Name; typed.Size = Font.Size; typed.Bold = Font.Bold; typed.Color = Font.Color;
            new Range(_doc.Body, at, at + Text.Length).ParagraphFormat.SpaceAfter = ParagraphFormat.SpaceAfter;
        }
    }

    public class Documents : ComList<Document>
    {
        readonly Application _app;
        public Documents(Application app) { _app = app; }
        /// <summary>Add(path) opens a file the stand-in saved as a new document; Visible false keeps it out of the windows.</summary>
        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, object Visible = null)
        {
            // A Template path is read as this stub's JSON, and NewTemplate and DocumentType are
            // ignored, whereas Word builds the document from a real template.
            bool shown = Visible == null || (bool)ComObject.ConvertTo(Visible, typeof(bool));
            var doc = new Document(_app, "Документ" + (List.Count + 1));
            if (Template is string path) doc.Load(path);
            return _app.Open(doc, shown);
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

        internal Document Open(Document doc, bool shown = true) { return Open(Documents, doc, doc.Name, shown); }
        internal void Close(Document doc) { Close(Documents, doc); }
        public double CentimetersToPoints(double cm) { return cm * 28.3464567; }
        public override object NewContent() { return Documents.Add(); }
        public override string Describe(object content) { return ((Document)content).Describe(); }
    }
}
