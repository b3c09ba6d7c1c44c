// Part of the Office stand-in: a small in-memory PowerPoint object model with the members the
// add-in calls — slides of 960×540 points with the placeholders of their layout, a slide master
// with its theme, notes pages. SaveAs writes the stand-in's own JSON file and
// Presentations.Open reads it again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace OfficeHost.PowerPoint
{
    /// <summary>
    /// Models a presentation in memory. Presentations creates Presentation objects and hands them
    /// to Application.Open. Each Slide is built from its layout's placeholders by
    /// Master.AddPlaceholders and then styled from the master. Shapes adds placeholders, text
    /// boxes, rectangles, tables and charts. SaveAs writes the theme colours, theme font names,
    /// master shapes and slides as JSON, and Load and ApplyTemplate read that JSON back, so only
    /// files this stub wrote can be opened.
    /// </summary>
    public class Shapes : ShapeList
    {
        /// <summary>A title placeholder: the slide title (1) or the centred title of a title slide (3).</summary>
        public static bool IsTitle(Shape s) { return s.Placeholder != null && (s.Placeholder.Type == 1 || s.Placeholder.Type == 3); }

        public Shape Placeholder(int type, double l, double t, double w, double h)
        {
            string name = type == 1 || type == 3 ? "Заголовок " : type == 4 ? "Подзаголовок " : "Объект ";
            return Add(new Shape(14, name + (List.Count + 1), l, t, w, h) { Placeholder = new PlaceholderFormat { Type = type } });
        }

        public ComList<Shape> Placeholders { get { var l = new ComList<Shape>(); l.List.AddRange(List.Where(s => s.Placeholder != null)); return l; } }
        public Shape Title { get { return List.FirstOrDefault(IsTitle) ?? throw new COMException("На слайде нет заголовка."); } }
        public int HasTitle { get { return List.Any(IsTitle) ? -1 : 0; } }

        public Shape AddTextbox(int Orientation, double Left, double Top, double Width, double Height)
        {
            var s = new Shape(17, "TextBox " + (List.Count + 1), Left, Top, Width, Height);
            s.TextFrame.AutoSize = 1;
            return Add(s);
        }
        public Shape AddShape(int Type, double Left, double Top, double Width, double Height)
        {
            // The Type argument is ignored and every shape comes out as a filled rectangle,
            // whereas PowerPoint's AddShape draws the autoshape type it is asked for.
            var s = new Shape(1, "Прямоугольник " + (List.Count + 1), Left, Top, Width, Height);
            s.Fill.Visible = -1;
            s.Fill.ForeColor.RGB = 0xC47244;
            return Add(s);
        }
        public Shape AddTable(int NumRows, int NumColumns, object Left = null, object Top = null, object Width = null, object Height = null)
        {
            return Add(new Shape(19, "Таблица " + (List.Count + 1), Left, Top, Width, Height) { Table = new Table(NumRows, NumColumns) });
        }
        public Shape AddChart2(object Style = null, object Type = null, object Left = null, object Top = null, object Width = null, object Height = null)
        {
            return AddChart(Type, Left, Top, Width, Height, true);
        }
    }

    public class NotesPage : ComObject { public Shapes Shapes { get; } = new Shapes(); }

    public class Slide : ComObject
    {
        readonly Presentation _pres;
        public int Layout { get; set; }
        public Shapes Shapes { get; } = new Shapes();
        public NotesPage NotesPage { get; } = new NotesPage();
        public Slide(Presentation pres, int layout)
        {
            _pres = pres; Layout = layout;
            Master.AddPlaceholders(Shapes, layout);
            pres.SlideMaster.Style(Shapes);
            NotesPage.Shapes.Placeholder(2, 48, 384, 432, 324);
        }
        public int SlideIndex { get { return _pres.Slides.List.IndexOf(this) + 1; } }
        /// <summary>
        /// Does nothing, unlike PowerPoint, which selects the slide in the active view.
        /// </summary>
        public void Select() { }
        public void Delete() { _pres.Slides.List.Remove(this); }
    }

    public class Slides : ComList<Slide>
    {
        readonly Presentation _pres;
        public Slides(Presentation pres) { _pres = pres; }
        public override Slide Item(object index)
        {
            // Only numeric indexes work, since a slide name makes Convert.ToInt32 throw, while
            // PowerPoint's Slides.Item also accepts a slide's name.
            int i = Convert.ToInt32(index);
            if (i < 1 || i > List.Count) throw new COMException("Slides.Item: целое " + i + " вне допустимого диапазона 1–" + List.Count + ".");
            return List[i - 1];
        }
        public Slide Add(int Index, int Layout)
        {
            if (Index < 1 || Index > List.Count + 1) throw new COMException("Slides.Add: индекс " + Index + " вне диапазона.");
            var s = new Slide(_pres, Layout);
            List.Insert(Index - 1, s);
            return s;
        }
    }

    public class ThemeColorScheme : ComObject
    {
        public readonly RgbColor[] Slots = new[] { 0xFFFFFF, 0x000000, 0xE1E7EE, 0x1F3864, 0xC47244, 0x317DED, 0xA5A5A5, 0x00C0FF, 0xC4725B, 0x47AD70, 0xC1630E, 0x7F3D95 }
            .Select(c => new RgbColor { RGB = c }).ToArray();
        public RgbColor Colors(int Index) { return Slots[Index - 1]; }
    }

    public class ThemeFonts : ComObject
    {
        public readonly TextFont Font = new TextFont();
        /// <summary>
        /// Index is ignored and one font serves every script, whereas PowerPoint keeps a separate
        /// theme font for each script.
        /// </summary>
        public TextFont Item(int Index) { return Font; }
    }

    public class ThemeFontScheme : ComObject
    {
        public ThemeFonts MajorFont { get; } = new ThemeFonts();
        public ThemeFonts MinorFont { get; } = new ThemeFonts();
    }

    public class Theme : ComObject
    {
        public ThemeColorScheme ThemeColorScheme { get; } = new ThemeColorScheme();
        public ThemeFontScheme ThemeFontScheme { get; } = new ThemeFontScheme();
    }

    public class CustomLayout : ComObject
    {
        public int Id;
        public Shapes Shapes { get; } = new Shapes();
    }

    /// <summary>The slide master: theme, its own placeholders and shapes, and one layout per layout id.</summary>
    public class Master : ComObject
    {
        public Theme Theme { get; } = new Theme();
        public Shapes Shapes { get; } = new Shapes();
        public ComList<CustomLayout> CustomLayouts { get; } = new ComList<CustomLayout>();

        public Master()
        {
            AddPlaceholders(Shapes, 2);
            foreach (int id in new[] { 1, 2, 3, 11, 12 })
            {
                var l = new CustomLayout { Id = id };
                AddPlaceholders(l.Shapes, id);
                CustomLayouts.List.Add(l);
            }
        }

        /// <summary>The placeholders of a layout: 1 title, 2 title and text, 3 two columns, 11 title only, 12 blank.</summary>
        public static void AddPlaceholders(Shapes shapes, int layout)
        {
            if (layout == 12) return;
            if (layout == 1) { shapes.Placeholder(3, 120, 88, 720, 188); shapes.Placeholder(4, 120, 283, 720, 130); return; }
            shapes.Placeholder(1, 66, 29, 828, 105);
            if (layout == 11) return;
            if (layout == 3) { shapes.Placeholder(2, 66, 144, 408, 344); shapes.Placeholder(2, 486, 144, 408, 344); return; }
            shapes.Placeholder(2, 66, 144, 828, 344);
        }

        /// <summary>New shapes take the master's text style for their placeholder kind.</summary>
        public void Style(Shapes shapes)
        {
            foreach (var s in shapes.List.Where(x => x.Placeholder != null))
            {
                var from = Shapes.List.FirstOrDefault(m => m.Placeholder != null && Shapes.IsTitle(m) == Shapes.IsTitle(s));
                if (from == null) continue;
                s.TextFrame.TextRange.Font.Name = from.TextFrame.TextRange.Font.Name;
                s.TextFrame.TextRange.Font.Color.RGB = from.TextFrame.TextRange.Font.Color.RGB;
            }
        }
    }

    public class SlideSize : ComObject
    {
        public double SlideWidth { get; set; } = 960;
        public double SlideHeight { get; set; } = 540;
    }

    public class Presentation : ComObject
    {
        readonly Application _app;
        public string Name { get; set; }
        public Slides Slides { get; }
        public SlideSize PageSetup { get; } = new SlideSize();
        public Master SlideMaster { get; private set; } = new Master();
        public Presentation(Application app, string name) { _app = app; Name = name; Slides = new Slides(this); }

        public void Close() { _app.Close(this); }

        /// <summary>Takes the master (theme, fonts, master shapes) of a presentation file the stand-in saved.</summary>
        public void ApplyTemplate(string FileName)
        {
            // Only a JSON file written by this stub's SaveAs can be read; PowerPoint applies real
            // template and presentation files.
            var from = new Presentation(_app, "");
            from.Load(FileName);
            SlideMaster = from.SlideMaster;
            foreach (var s in Slides.List) SlideMaster.Style(s.Shapes);
        }

        static JObject Save(Shape s)
        {
            var f = s.TextFrame.TextRange.Font;
            return new JObject
            {
                ["type"] = s.Type, ["name"] = s.Name, ["ph"] = s.Placeholder?.Type, ["image"] = s.ImagePath,
                ["box"] = new JArray(s.Left, s.Top, s.Width, s.Height), ["text"] = s.TextFrame.TextRange.Text,
                ["font"] = new JArray(f.Name, f.Size, f.Bold, f.Color.RGB), ["fill"] = new JArray(s.Fill.Visible, s.Fill.ForeColor.RGB),
                ["table"] = s.Table == null ? null : new JArray(s.Table.Cells.Select(r => new JArray(r.Select(c => c.Shape.TextFrame.TextRange.Text))))
            };
        }

        static void Load(Shapes shapes, JToken list)
        {
            shapes.List.Clear();
            foreach (JObject o in list)
            {
                var b = o["box"];
                var s = shapes.Add(new Shape((int)o["type"], (string)o["name"], (double)b[0], (double)b[1], (double)b[2], (double)b[3]) { ImagePath = (string)o["image"] });
                if (o["ph"].Type != JTokenType.Null) s.Placeholder = new PlaceholderFormat { Type = (int)o["ph"] };
                s.TextFrame.TextRange.Text = (string)o["text"];
                var f = s.TextFrame.TextRange.Font;
                f.Name = (string)o["font"][0]; f.Size = (double)o["font"][1]; f.Bold = (int)o["font"][2]; f.Color.RGB = (int)o["font"][3];
                s.Fill.Visible = (int)o["fill"][0]; s.Fill.ForeColor.RGB = (int)o["fill"][1];
                if (o["table"].Type == JTokenType.Array)
                {
                    var rows = (JArray)o["table"];
                    s.Table = new Table(rows.Count, ((JArray)rows[0]).Count);
                    for (int r = 0; r < rows.Count; r++) for (int c = 0; c < ((JArray)rows[r]).Count; c++) s.Table.Cells[r][c].Shape.TextFrame.TextRange.Text = (string)rows[r][c];
                }
            }
        }

        /// <summary>SaveAs(path, format, embed): the stand-in's own file, master and slides.</summary>
        public void SaveAs(string FileName, object FileFormat = null, object EmbedTrueTypeFonts = null)
        {
            // FileFormat and EmbedTrueTypeFonts are ignored, and the output is always this stub's
            // JSON rather than the format PowerPoint would write.
            var t = SlideMaster.Theme;
            var o = new JObject
            {
                ["colors"] = new JArray(t.ThemeColorScheme.Slots.Select(c => c.RGB)),
                ["fonts"] = new JArray(t.ThemeFontScheme.MajorFont.Font.Name, t.ThemeFontScheme.MinorFont.Font.Name),
                ["master"] = new JArray(SlideMaster.Shapes.List.Select(Save)),
                ["slides"] = new JArray(Slides.List.Select(s => new JObject { ["layout"] = s.Layout, ["shapes"] = new JArray(s.Shapes.List.Select(Save)) }))
            };
            File.WriteAllText(FileName, o.ToString());
        }

        internal void Load(string path)
        {
            var o = JObject.Parse(File.ReadAllText(path));
            var t = SlideMaster.Theme;
            for (int i = 0; i < t.ThemeColorScheme.Slots.Length; i++) t.ThemeColorScheme.Slots[i].RGB = (int)o["colors"][i];
            t.ThemeFontScheme.MajorFont.Font.Name = (string)o["fonts"][0];
            t.ThemeFontScheme.MinorFont.Font.Name = (string)o["fonts"][1];
            Load(SlideMaster.Shapes, o["master"]);
            Slides.List.Clear();
            foreach (JObject s in o["slides"])
            {
                var slide = new Slide(this, (int)s["layout"]);
                Load(slide.Shapes, s["shapes"]);
                Slides.List.Add(slide);
            }
        }

        public string Describe()
        {
            return string.Join("\r\n", Slides.List.Select(s => "— слайд " + s.SlideIndex + "\r\n" + string.Join("\r\n", s.Shapes.List.Select(sh =>
                sh.Table != null ? string.Join("\r\n", sh.Table.Cells.Select(r => "| " + string.Join(" | ", r.Select(c => c.Shape.TextFrame.TextRange.Text)) + " |"))
                : sh.Chart != null ? "[диаграмма]" : sh.ImagePath != null ? "[рисунок]" : sh.TextFrame.TextRange.Text.Replace("\r", "\r\n")))));
        }
    }

    public class Presentations : ComList<Presentation>
    {
        readonly Application _app;
        public Presentations(Application app) { _app = app; }
        /// <summary>
        /// WithWindow is ignored, while PowerPoint opens the presentation without a window when it
        /// is false.
        /// </summary>
        public Presentation Add(object WithWindow = null) { return _app.Open(new Presentation(_app, "Презентация" + (List.Count + 1))); }

        /// <summary>Open(path, ReadOnly, Untitled, WithWindow): a file the stand-in saved; untitled takes a new name.</summary>
        public Presentation Open(string FileName, object ReadOnly = null, object Untitled = null, object WithWindow = null)
        {
            // ReadOnly and WithWindow are ignored, and the file must be JSON written by this
            // stub's SaveAs.
            bool untitled = Untitled != null && Convert.ToInt32(Untitled) != 0;
            var p = new Presentation(_app, untitled ? "Презентация" + (List.Count + 1) : Path.GetFileName(FileName));
            p.Load(FileName);
            return _app.Open(p);
        }
    }

    [ProgId("PowerPoint.Application")]
    public class Application : OfficeApp
    {
        public override string Name { get { return "Microsoft PowerPoint"; } }
        public Presentations Presentations { get; }
        public Presentation ActivePresentation { get { return (Presentation)ActiveContent; } }
        public Application() { Presentations = new Presentations(this); }

        internal Presentation Open(Presentation p) { return Open(Presentations, p, p.Name); }
        internal void Close(Presentation p) { Close(Presentations, p); }
        public override object NewContent() { return Presentations.Add(); }
        public override string Describe(object content) { return ((Presentation)content).Describe(); }
    }
}
