// Part of the Office stand-in: a small in-memory Excel object model with the members the add-in
// calls. A sheet is a dictionary of cells; a range is a rectangle of a sheet (or its rows or
// columns); formulas are computed on read by Formula.Eval. SaveAs writes the stand-in's own JSON
// file and Workbooks.Add(path) opens it again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OfficeHost.Excel
{
    /// <summary>
    /// A sheet keeps only the cells that were written or formatted, in a dictionary keyed by row
    /// and column. A Range holds just its corners and a mode, and reads or writes that dictionary
    /// directly. Formulas run through Formula.Eval on every read; Excel instead recalculates them
    /// and caches the results.
    /// </summary>
    public class Cell
    {
        public object Value;
        public string Formula;
        public bool Bold, Italic;
        public double? Size;
        public string FontName;
        public int Color, Border = -4142, HAlign = 1, Fill = 16777215;
        public string NumberFormat = "General";
    }

    public class Worksheet : ComObject, Microsoft.Office.Interop.Excel.Worksheet
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        public readonly Workbook Book;
        public readonly Dictionary<(int, int), Cell> Grid = new Dictionary<(int, int), Cell>();
        public readonly Dictionary<int, double> Widths = new Dictionary<int, double>();
        string _name;
        public Worksheet(Workbook book, string name) { Book = book; _name = name; }

        public string Name
        {
            get { return _name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value) || value.Length > 31 || value.IndexOfAny("\\/?*[]:".ToCharArray()) >= 0
                    || Book.Worksheets.List.Any(w => w != this && string.Equals(w.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new COMException("Недопустимое или уже занятое имя листа: " + value);
                _name = value;
            }
        }

        public Cell At(int r, int c) { Grid.TryGetValue((r, c), out var cell); return cell; }
        public Cell Make(int r, int c) { if (!Grid.TryGetValue((r, c), out var cell)) Grid[(r, c)] = cell = new Cell(); return cell; }
        public double ColumnWidth(int c) { return Widths.TryGetValue(c, out var w) ? w : 8.43; }

        public Range UsedRange
        {
            get
            {
                if (Grid.Count == 0) return new Range(this, 1, 1, 1, 1);
                return new Range(this, Grid.Keys.Min(k => k.Item1), Grid.Keys.Min(k => k.Item2), Grid.Keys.Max(k => k.Item1), Grid.Keys.Max(k => k.Item2));
            }
        }
        Microsoft.Office.Interop.Excel.Range Microsoft.Office.Interop.Excel.Worksheet.UsedRange { get { return UsedRange; } }

        /// <summary>Range("A1:B2"), Range("B3"), Range(cell, cell).</summary>
        public Range Range(object Cell1, object Cell2 = null)
        {
            var a = Cell1 as Range ?? Parse(Cell1?.ToString());
            if (Cell2 == null) return a;
            var b = Cell2 as Range ?? Parse(Cell2.ToString());
            return new Range(this, Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
        }

        Range Parse(string address)
        {
            // Only cell or rectangle addresses parse here. Whole rows or columns such as A:A,
            // comma unions, sheet-qualified addresses and defined names all throw, though Excel
            // accepts them.
            var m = Regex.Match(address ?? "", @"^\s*\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?\s*$");
            if (!m.Success) throw new COMException("Исключение из HRESULT: 0x800A03EC (неверный адрес «" + address + "»)");
            int r1 = int.Parse(m.Groups[2].Value), c1 = ColumnNumber(m.Groups[1].Value);
            int r2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value) : r1, c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1;
            if (r1 < 1 || r2 < 1 || Math.Max(r1, r2) > MaxRows || Math.Max(c1, c2) > MaxCols) throw new COMException("Исключение из HRESULT: 0x800A03EC");
            return new Range(this, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
        }

        public static int ColumnNumber(string letters) { return letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1); }
        public static string ColumnLetters(int col) { string s = ""; for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s; return s; }

        public Range Cells { get { return new Range(this, 1, 1, MaxRows, MaxCols); } }
        public Range Columns { get { return new Range(this, 1, 1, MaxRows, MaxCols, 2); } }
        public void Activate() { Book.ActiveSheet = this; }
        public ListObjects ListObjects { get; } = new ListObjects();
        public Shapes Shapes { get; } = new Shapes();
        public SheetPageSetup PageSetup { get; } = new SheetPageSetup();

        /// <summary>The value a cell shows: a formula's result, or its constant.</summary>
        public object ValueAt(int r, int c, int depth = 0)
        {
            var cell = At(r, c);
            if (cell?.Formula == null) return cell?.Value;
            // Any chain of formulas deeper than 50, whether it loops or not, gives this error
            // here. Excel computes long chains and reports a loop as a circular reference.
            return depth > 50 ? "#ССЫЛКА!" : Excel.Formula.Eval(this, cell.Formula.Substring(1), depth + 1);
        }

        public string Describe()
        {
            var u = UsedRange;
            var lines = new List<string> { "[" + Name + "]" };
            for (int r = u.R1; r <= u.R2; r++)
                lines.Add(string.Join("\t", Enumerable.Range(u.C1, u.C2 - u.C1 + 1).Select(c => Convert.ToString(ValueAt(r, c), CultureInfo.InvariantCulture))));
            return string.Join("\r\n", lines);
        }
    }

    public class SheetPageSetup : ComObject
    {
        public int Orientation { get; set; } = 1;
        public double LeftMargin { get; set; } = 50.4;
        public double RightMargin { get; set; } = 50.4;
        public object Zoom { get; set; } = 100;
        public object FitToPagesWide { get; set; } = 1;
        public string PrintTitleRows { get; set; } = "";
    }

    /// <summary>A rectangle of a sheet. Mode 1 and 2 are its Rows and Columns: Count and Item count those.</summary>
    public class Range : ComObject, Microsoft.Office.Interop.Excel.Range
    {
        public readonly Worksheet Sheet;
        public readonly int R1, C1, R2, C2, Mode;
        public Range(Worksheet sheet, int r1, int c1, int r2, int c2, int mode = 0) { Sheet = sheet; R1 = r1; C1 = c1; R2 = r2; C2 = c2; Mode = mode; }

        IEnumerable<(int r, int c)> Each()
        {
            // Whole-sheet ranges only reach the cells that exist.
            if ((long)(R2 - R1 + 1) * (C2 - C1 + 1) > 100000)
                return Sheet.Grid.Keys.Where(k => k.Item1 >= R1 && k.Item1 <= R2 && k.Item2 >= C1 && k.Item2 <= C2).ToList();
            return from r in Enumerable.Range(R1, R2 - R1 + 1) from c in Enumerable.Range(C1, C2 - C1 + 1) select (r, c);
        }
        /// <summary>
        /// Ranges of more than 100000 cells format only the cells already present. Cells written
        /// later in a formatted column therefore keep the defaults, unlike Excel.
        /// </summary>
        internal void Set(Action<Cell> change) { foreach (var k in Each()) change(Sheet.Make(k.r, k.c)); }
        /// <summary>The top-left cell, or an empty one: what Excel reads for the whole range.</summary>
        internal Cell First { get { return Sheet.At(R1, C1) ?? new Cell(); } }

        public string Address(object RowAbsolute = null, object ColumnAbsolute = null)
        {
            string rd = RowAbsolute == null || (bool)ConvertTo(RowAbsolute, typeof(bool)) ? "$" : "";
            string cd = ColumnAbsolute == null || (bool)ConvertTo(ColumnAbsolute, typeof(bool)) ? "$" : "";
            string a = cd + Worksheet.ColumnLetters(C1) + rd + R1;
            return R1 == R2 && C1 == C2 ? a : a + ":" + cd + Worksheet.ColumnLetters(C2) + rd + R2;
        }
        public int Row { get { return R1; } }
        public int Column { get { return C1; } }
        public int Count { get { return Mode == 1 ? R2 - R1 + 1 : Mode == 2 ? C2 - C1 + 1 : (R2 - R1 + 1) * (C2 - C1 + 1); } }
        public Range Rows { get { return new Range(Sheet, R1, C1, R2, C2, 1); } }
        public Range Columns { get { return new Range(Sheet, R1, C1, R2, C2, 2); } }
        Microsoft.Office.Interop.Excel.Range Microsoft.Office.Interop.Excel.Range.Rows { get { return Rows; } }
        Microsoft.Office.Interop.Excel.Range Microsoft.Office.Interop.Excel.Range.Columns { get { return Columns; } }

        /// <summary>Item(n) is the n-th row, column or cell (by mode); Item(r, c) a cell relative to the range.</summary>
        public Range Item(object RowIndex, object ColumnIndex = null)
        {
            int i = Convert.ToInt32(RowIndex);
            if (ColumnIndex != null) { int r = R1 + i - 1, c = C1 + Convert.ToInt32(ColumnIndex) - 1; return new Range(Sheet, r, c, r, c); }
            if (Mode == 2) return new Range(Sheet, R1, C1 + i - 1, R2, C1 + i - 1);
            if (Mode == 1) return new Range(Sheet, R1 + i - 1, C1, R1 + i - 1, C2);
            int w = C2 - C1 + 1, rr = R1 + (i - 1) / w, cc = C1 + (i - 1) % w;
            return new Range(Sheet, rr, cc, rr, cc);
        }
        public Range Resize(object RowSize = null, object ColumnSize = null)
        {
            int rows = RowSize == null ? R2 - R1 + 1 : Convert.ToInt32(RowSize), cols = ColumnSize == null ? C2 - C1 + 1 : Convert.ToInt32(ColumnSize);
            if (rows < 1 || cols < 1) throw new COMException("Исключение из HRESULT: 0x800A03EC");
            return new Range(Sheet, R1, C1, R1 + rows - 1, C1 + cols - 1);
        }

        static double Points(double chars) { return Math.Round(chars * 5.25 + 3.75, 2); }
        public double Left { get { return Enumerable.Range(1, C1 - 1).Sum(c => Points(Sheet.ColumnWidth(c))); } }
        /// <summary>
        /// Every row counts as 15 points and widths use one fixed formula, whatever the fonts or
        /// row heights. Width also stops after 1001 columns, while Excel measures the real sheet.
        /// </summary>
        public double Top { get { return (R1 - 1) * 15.0; } }
        public double Width { get { return Enumerable.Range(C1, Math.Min(C2, C1 + 1000) - C1 + 1).Sum(c => Points(Sheet.ColumnWidth(c))); } }
        public double ColumnWidth
        {
            // Gives the first column's width even when the widths differ; Excel returns null then.
            get { return Sheet.ColumnWidth(C1); }
            set { for (int c = C1; c <= C2; c++) Sheet.Widths[c] = value; }
        }

        object Grid(Func<int, int, object> read)
        {
            if (R1 == R2 && C1 == C2) return read(R1, C1);
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
            for (int r = R1; r <= R2; r++) for (int c = C1; c <= C2; c++) arr[r - R1 + 1, c - C1 + 1] = read(r, c);
            return arr;
        }

        void Write(object value)
        {
            var arr = value as Array;
            // A one-dimensional array goes whole into every cell, instead of spreading along a row
            // as in Excel.
            if (arr == null || arr.Rank != 2) { Set(cell => Put(cell, value)); return; }
            int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
            for (int r = R1; r <= R2; r++)
                for (int c = C1; c <= C2; c++)
                {
                    int i = r - R1 + r0, j = c - C1 + c0;
                    Put(Sheet.Make(r, c), i <= arr.GetUpperBound(0) && j <= arr.GetUpperBound(1) ? arr.GetValue(i, j) : "#Н/Д");
                }
        }

        static void Put(Cell cell, object v)
        {
            if (v is string s && s.StartsWith("=") && s.Length > 1) { cell.Formula = s; cell.Value = null; return; }
            cell.Formula = null;
            // Numeric text stays a string, and dates stay DateTime values even in Value2; Excel
            // stores both as numbers.
            cell.Value = v is string t && t.Length == 0 ? null : v is int || v is long || v is float || v is decimal ? Convert.ToDouble(v) : v;
        }

        public object Value2 { get { return Grid((r, c) => Sheet.ValueAt(r, c)); } set { Write(value); } }
        public object Value { get { return Value2; } set { Write(value); } }
        public object Formula
        {
            get { return Grid((r, c) => { var cell = Sheet.At(r, c); return cell?.Formula ?? Convert.ToString(cell?.Value, CultureInfo.InvariantCulture); }); }
            set { Write(value); }
        }

        public RangeFont Font { get { return new RangeFont(this); } }
        public Interior Interior { get { return new Interior(this); } }
        public Borders Borders { get { return new Borders(this); } }
        public string NumberFormat { get { return First.NumberFormat; } set { Set(c => c.NumberFormat = value); } }
        public int HorizontalAlignment { get { return First.HAlign; } set { Set(c => c.HAlign = value); } }

        /// <summary>Columns.AutoFit: each column as wide as its longest shown value.</summary>
        public void AutoFit()
        {
            // Any range is fitted by column only, and columns without cells keep their width.
            // Widths come from character counts, not from measured text as in Excel.
            var used = Sheet.Grid.Keys.Where(k => k.Item2 >= C1 && k.Item2 <= C2 && k.Item1 >= R1 && k.Item1 <= R2).ToList();
            foreach (var col in used.GroupBy(k => k.Item2))
                Sheet.Widths[col.Key] = Math.Max(1, col.Max(k =>
                {
                    var cell = Sheet.At(k.Item1, k.Item2);
                    double len = Convert.ToString(Sheet.ValueAt(k.Item1, k.Item2), CultureInfo.InvariantCulture)?.Length ?? 0;
                    return len * (cell.Size ?? Sheet.Book.NormalFontSize) / 11 * (cell.Bold ? 1.1 : 1) + 1;
                }));
        }

        /// <summary>Sort(Key1, Order1, Key2, Type, Order2, Key3, Order3, Header): rows by Key1's column; 2 = descending, Header 1 = the first row stays.
        /// Relative row references in a moved row's formulas move with it.</summary>
        public void Sort(object Key1, object Order1 = null, object Key2 = null, object Type = null, object Order2 = null,
            object Key3 = null, object Order3 = null, object Header = null)
        {
            // Only Key1, Order1 and Header are used; the other keys, the other orders and Type are
            // ignored.
            int key = ((Range)Key1).C1;
            if (key < C1 || key > C2) throw new COMException("Ключ сортировки вне диапазона.");
            bool desc = Order1 != null && Convert.ToInt32(Order1) == 2;
            int first = Header != null && Convert.ToInt32(Header) == 1 ? R1 + 1 : R1;
            var rows = Enumerable.Range(first, Math.Max(0, R2 - first + 1))
                .Select(r => Enumerable.Range(C1, C2 - C1 + 1).Select(c => Sheet.At(r, c)).ToArray()).ToList();
            // A formula in the key column sorts like a blank, to the end, whereas Excel sorts it
            // by its result.
            Func<Cell[], object> k = row => { var cell = row[key - C1]; return cell?.Formula != null ? null : cell?.Value; };
            var filled = rows.Where(r => k(r) != null).ToList();
            filled.Sort((a, b) => { int x = CompareValues(k(a), k(b)); return desc ? -x : x; });
            filled.AddRange(rows.Where(r => k(r) == null));
            for (int i = 0; i < filled.Count; i++)
                for (int c = C1; c <= C2; c++)
                {
                    var cell = filled[i][c - C1];
                    if (cell == null) { Sheet.Grid.Remove((first + i, c)); continue; }
                    if (cell.Formula != null) cell.Formula = OfficeHost.Excel.Formula.ShiftRows(cell.Formula, i - rows.IndexOf(filled[i]));
                    Sheet.Grid[(first + i, c)] = cell;
                }
        }

        /// <summary>Numbers before text, text without case.</summary>
        static int CompareValues(object a, object b)
        {
            bool na = a is double, nb = b is double;
            if (na && nb) return ((double)a).CompareTo((double)b);
            if (na != nb) return na ? -1 : 1;
            return string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public class RangeFont : ComObject
    {
        readonly Range _r;
        public RangeFont(Range r) { _r = r; }
        /// <summary>
        /// Only the first 1000 rows and 100 columns are checked, so differing sizes beyond them
        /// still read as one size.
        /// </summary>
        IEnumerable<Cell> Cells { get { return Enumerable.Range(_r.R1, Math.Min(_r.R2 - _r.R1 + 1, 1000)).SelectMany(r => Enumerable.Range(_r.C1, Math.Min(_r.C2 - _r.C1 + 1, 100)).Select(c => _r.Sheet.At(r, c) ?? new Cell())); } }
        /// <summary>Null when the range mixes sizes, as in Excel.</summary>
        public object Size
        {
            get { var sizes = Cells.Select(c => c.Size ?? _r.Sheet.Book.NormalFontSize).Distinct().ToList(); return sizes.Count == 1 ? (object)sizes[0] : null; }
            set { _r.Set(c => c.Size = Convert.ToDouble(value)); }
        }
        /// <summary>
        /// A mixed range reads its top-left cell here; Excel returns null for a mixed Bold, Italic,
        /// Color or Name.
        /// </summary>
        public bool Bold { get { return _r.First.Bold; } set { _r.Set(c => c.Bold = value); } }
        public bool Italic { get { return _r.First.Italic; } set { _r.Set(c => c.Italic = value); } }
        public int Color { get { return _r.First.Color; } set { _r.Set(c => c.Color = value); } }
        public string Name { get { return _r.First.FontName ?? _r.Sheet.Book.Normal.Font.Name; } set { _r.Set(c => c.FontName = value); } }
    }

    public class Interior : ComObject
    {
        readonly Range _r;
        public Interior(Range r) { _r = r; }
        public int Color { get { return _r.First.Fill; } set { _r.Set(c => c.Fill = value); } }
    }

    public class Borders : ComObject
    {
        readonly Range _r;
        public Borders(Range r) { _r = r; }
        public int LineStyle { get { return _r.First.Border; } set { _r.Set(c => c.Border = value); } }
        /// <summary>
        /// Range.Borders builds a new object on each read, so a Weight set here is lost at the next
        /// read and never reaches the cells, unlike Excel.
        /// </summary>
        public int Weight { get; set; } = 2;
    }

    public class ListObject : ComObject
    {
        public string Name { get; set; }
        public string TableStyle { get; set; } = "TableStyleMedium2";
        public Range Range { get; private set; }
        public ListObject(string name, Range range) { Name = name; Range = range; }
        public void Resize(Range Range) { this.Range = Range; }
    }

    public class ListObjects : ComList<ListObject>
    {
        public ListObject Add(object SourceType = null, object Source = null, object LinkSource = null, object XlListObjectHasHeaders = null)
        {
            var t = new ListObject("Таблица" + (List.Count + 1), (Range)Source);
            List.Add(t);
            return t;
        }
    }

    /// <summary>Shapes of a sheet: charts and pictures.</summary>
    public class Shapes : ShapeList
    {
        public Shape AddChart2(object Style = null, object XlChartType = null, object Left = null, object Top = null, object Width = null, object Height = null)
        {
            return AddChart(XlChartType, Left, Top, Width, Height, false);
        }
    }

    public class NamedStyle : ComObject
    {
        public class StyleFont : ComObject { public string Name { get; set; } = "Calibri"; public double Size { get; set; } = 11; }
        public string Name { get; }
        public StyleFont Font { get; } = new StyleFont();
        public NamedStyle(string name) { Name = name; }
    }

    public class Sheets : ComList<Worksheet>
    {
        readonly Workbook _book;
        public Sheets(Workbook book) { _book = book; }
        public override Worksheet Item(object index)
        {
            if (index is string name) return List.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new COMException("Нет листа «" + name + "».");
            return base.Item(index);
        }
        /// <summary>Add(Before, After): a new sheet before Before, after After, or before the active one.</summary>
        public Worksheet Add(object Before = null, object After = null)
        {
            int at = After is Worksheet a ? List.IndexOf(a) + 1 : List.IndexOf(Before as Worksheet ?? _book.ActiveSheet);
            int n = List.Count + 1;
            while (List.Any(w => w.Name == "Лист" + n)) n++;
            var ws = new Worksheet(_book, "Лист" + n);
            List.Insert(Math.Max(0, at), ws);
            _book.ActiveSheet = ws;
            return ws;
        }
    }

    public class Workbook : ComObject
    {
        readonly Application _app;
        readonly Dictionary<string, NamedStyle> _styles = new Dictionary<string, NamedStyle>(StringComparer.OrdinalIgnoreCase) { ["Normal"] = new NamedStyle("Normal") };
        public string Name { get; set; }
        public Sheets Worksheets { get; }
        public Worksheet ActiveSheet { get; set; }
        public Workbook(Application app, string name)
        {
            _app = app; Name = name; Worksheets = new Sheets(this);
            Worksheets.List.Add(ActiveSheet = new Worksheet(this, "Лист1"));
        }

        public NamedStyle Normal { get { return _styles["Normal"]; } }
        public double NormalFontSize { get { return Normal.Font.Size; } }
        public NamedStyle Styles(string name) { return _styles.TryGetValue(name, out var s) ? s : throw new COMException("Нет стиля «" + name + "»."); }
        /// <summary>
        /// SaveChanges is ignored: nothing is saved or asked.
        /// </summary>
        public void Close(object SaveChanges = null) { _app?.Close(this); }

        /// <summary>The stand-in's own file: sheets, cells, column widths and pictures as JSON.</summary>
        public void SaveAs(string Filename, object FileFormat = null)
        {
            var o = new JObject
            {
                ["normal"] = new JArray(Normal.Font.Name, Normal.Font.Size),
                ["sheets"] = new JArray(Worksheets.List.Select(ws => new JObject
                {
                    ["name"] = ws.Name,
                    ["widths"] = JObject.FromObject(ws.Widths.ToDictionary(w => w.Key.ToString(), w => w.Value)),
                    ["cells"] = new JArray(ws.Grid.Select(g => new JObject { ["r"] = g.Key.Item1, ["c"] = g.Key.Item2, ["cell"] = JObject.FromObject(g.Value) })),
                    ["pictures"] = new JArray(ws.Shapes.List.Where(x => x.ImagePath != null).Select(x => new JArray(x.Name, x.ImagePath, x.Left, x.Top, x.Width, x.Height)))
                }))
            };
            // JSON is written whatever FileFormat or extension is given, and tables and page setup
            // are not kept.
            File.WriteAllText(Filename, o.ToString());
            if (FileFormat == null || Convert.ToInt32(FileFormat) != 54) Name = Path.GetFileName(Filename);
        }

        internal void Load(string path)
        {
            var o = JObject.Parse(File.ReadAllText(path));
            Normal.Font.Name = (string)o["normal"][0]; Normal.Font.Size = (double)o["normal"][1];
            Worksheets.List.Clear();
            foreach (JObject s in o["sheets"])
            {
                var ws = new Worksheet(this, (string)s["name"]);
                foreach (var w in (JObject)s["widths"]) ws.Widths[int.Parse(w.Key)] = (double)w.Value;
                foreach (JObject c in s["cells"]) ws.Grid[((int)c["r"], (int)c["c"])] = c["cell"].ToObject<Cell>();
                foreach (var x in s["pictures"]) ws.Shapes.Add(new Shape(13, (string)x[0], (double)x[2], (double)x[3], (double)x[4], (double)x[5]) { ImagePath = (string)x[1] });
                Worksheets.List.Add(ws);
            }
            ActiveSheet = Worksheets.List[0];
        }

        public string Describe() { return string.Join("\r\n\r\n", Worksheets.List.Select(ws => ws.Describe())); }
    }

    public class Workbooks : ComList<Workbook>
    {
        readonly Application _app;
        public Workbooks(Application app) { _app = app; }
        /// <summary>Add() a new book; Add(path) a new book from a file the stand-in saved.</summary>
        public Workbook Add(object Template = null)
        {
            var wb = new Workbook(_app, "Книга" + (List.Count + 1));
            if (Template is string path) wb.Load(path);
            return _app.Open(wb);
        }
    }

    [ProgId("Excel.Application")]
    public class Application : OfficeApp
    {
        public override string Name { get { return "Microsoft Excel"; } }
        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get { return (Workbook)ActiveContent; } }
        public Worksheet ActiveSheet { get { return ActiveWorkbook?.ActiveSheet; } }
        public string StandardFont { get; set; } = "Calibri";
        public Application() { Workbooks = new Workbooks(this); }

        internal Workbook Open(Workbook wb) { return Open(Workbooks, wb, wb.Name); }
        internal void Close(Workbook wb) { Close(Workbooks, wb); }
        public override object NewContent() { return Workbooks.Add(); }
        public override string Describe(object content) { return ((Workbook)content).Describe(); }
    }
}
