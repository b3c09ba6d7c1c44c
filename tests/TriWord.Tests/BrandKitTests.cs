/*
 * Checks the brand kit end to end by calling agent tools exactly as the pane would, then reading
 * the resulting state of the Office objects. The constructor writes a 200×100 logo into the brand
 * cache folder and opens Word with a tool registry. Run executes one tool on the UI thread and
 * parses its JSON reply. MakeKit builds the shared starting point: a profile plus one letterhead
 * template. Dispose removes the saved profile and clears Brand's state, so no kit carries over
 * into the next test of the "office" collection.
 */
using System;
using System.IO;
using System.Linq;
using DeepSeekAgent;
using DeepSeekAgent.Tools;
using Newtonsoft.Json.Linq;
using OfficeHost;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The brand kit in the Word stand-in: profile, templates, the letterhead hooks, logo tools.</summary>
    [Collection("office")]
    public class BrandKitTests : IDisposable
    {
        readonly Session _s;
        OfficeHost.Word.Application _app;
        /// <summary>
        /// Open replaces this registry, so after a test opens Excel or PowerPoint every Run call
        /// goes to that host's tools.
        /// </summary>
        ToolRegistry _reg;

        public BrandKitTests(Session s)
        {
            _s = s;
            Directory.CreateDirectory(Brand.CacheDir);
            // The 2:1 ratio of this bitmap fixes the heights asserted later: a width of 60 gives
            // 30 and a width of 100 gives 50. Its 200 pixel width is what extract_logo reports.
            using (var bmp = new System.Drawing.Bitmap(200, 100)) bmp.Save(Path.Combine(Brand.CacheDir, "logo.png"));
            _app = (OfficeHost.Word.Application)Open("Word");
        }

        OfficeApp Open(string host)
        {
            var app = _s.NewApp<OfficeApp>(host);
            // The registry is bound to this particular application instance, so tools act on its
            // active document, workbook or presentation.
            _reg = ToolRegistry.ForHost(host, app);
            return app;
        }

        /// <summary>Other tests start without a kit.</summary>
        public void Dispose()
        {
            // File.Delete does not throw when the file is absent, so this also works after tests
            // that never saved a profile.
            File.Delete(Path.Combine(Brand.CacheDir, "brand.json"));
            Brand.ClearLocalChanges();
            Brand.InvalidateCache();
        }

        /// <summary>Tools run on the UI thread, as the pane runs them.</summary>
        JObject Run(string tool, object args) { return JObject.Parse(_s.OnUi(() => _reg.Execute(tool, JObject.FromObject(args).ToString()))); }

        /// <summary>
        /// The first header of section one is where MakeKit's code places the letterhead picture.
        /// </summary>
        OfficeHost.Word.HeaderFooter Header { get { return _app.ActiveDocument.Sections.Item(1).Headers.Item(1); } }

        /// <summary>A profile, then one Word template made from a document with a letterhead picture in its header.</summary>
        void MakeKit()
        {
            // The logo is named by file name only; it refers to the logo.png that the constructor
            // wrote into Brand.CacheDir.
            Run("save_brand_profile", new { profile = new { organization = "Ромашка", fonts = new { heading = "Georgia", body = "Verdana" }, logo = "logo.png" } });
            Assert.Equal("Ромашка", (string)Run("get_brand_profile", new { })["result"]["organization"]);
            // Forward slashes let the path go inside the quoted string of the script below without
            // backslash escapes.
            string logo = Brand.LogoPath.Replace("\\", "/");
            // The picture is inserted inline, then converted to a floating header shape named
            // TriWordLetterhead, and the top margin is set to 90. The template keeps both the
            // shape and the margin, and later checks expect both back.
            Run("run_office_code", new { code = "var r = app.ActiveDocument.Sections(1).Headers(1).Range;\nvar s = r.InlineShapes.AddPicture(\"" + logo + "\", false, true, r).ConvertToShape();\ns.Name = \"TriWordLetterhead\";\napp.ActiveDocument.PageSetup.TopMargin = 90;" });
            Assert.EndsWith(".dotx", (string)Run("save_as_template", new { file_name = "letter", template_name = "Письмо" })["result"]["saved_to"]);
            Assert.Equal("Письмо", (string)Run("list_templates", new { })["result"]["templates"][0]["name"]);
        }

        /// <summary>
        /// The new document becomes ActiveDocument, so Header and the tools then point at it.
        /// </summary>
        void NewDocument() { _s.OnUi(() => _app.Documents.Add()); }

        /// <summary>
        /// Counts the logo_* folders under both temp subfolders. Comparing the count before and
        /// after extract_logo shows that no export leaves a folder behind.
        /// </summary>
        static int TempExports()
        {
            int n = 0;
            foreach (string dir in new[] { "TriWord", "DeepSeekAgent" })
                if (Directory.Exists(Path.Combine(Path.GetTempPath(), dir))) n += Directory.GetDirectories(Path.Combine(Path.GetTempPath(), dir), "logo_*").Length;
            return n;
        }

        [Fact]
        public void LetterheadComesBackAndCanBeRemoved()
        {
            MakeKit();
            NewDocument();
            // In a blank document with exactly one template, the first insert_text applies that
            // template and reports its name under auto_letterhead.applied.
            Assert.Equal("Письмо", (string)Run("insert_text", new { text = "Письмо партнёру" })["auto_letterhead"]["applied"]);
            Assert.Equal("TriWordLetterhead", Header.Shapes.Item(1).Name);
            Assert.Equal(90, _app.ActiveDocument.PageSetup.TopMargin);

            // Code that deletes the letterhead and lowers the margin to 20 is undone after it
            // runs: the reply carries letterhead_restored with a margins note, and the shape and
            // the 90 margin are back.
            var restored = Run("run_office_code", new { code = "var h = app.ActiveDocument.Sections(1).Headers(1);\nh.Shapes(1).Delete();\napp.ActiveDocument.PageSetup.TopMargin = 20;" });
            Assert.NotNull(restored["letterhead_restored"]["margins_note"]);
            Assert.Equal(1, Header.Shapes.Count);
            Assert.Equal(90, _app.ActiveDocument.PageSetup.TopMargin);
            // Margins within one point of the letterhead's are left alone.
            Assert.Null(Run("run_office_code", new { code = "app.ActiveDocument.PageSetup.TopMargin = 89.5;" })["letterhead_restored"]);

            // Only the parts that hold a letterhead are cleared: both headers, not the footer checked between them.
            var footer = _app.ActiveDocument.Sections.Item(1).Footers.Item(1);
            _s.OnUi(() => footer.Range.Text = "Страница 1");
            // This name still begins with TriWordLetterhead, so removal also counts this second
            // header's shape.
            Run("run_office_code", new { code = "var r = app.ActiveDocument.Sections(1).Headers(2).Range;\nvar s = r.InlineShapes.AddPicture(\"" + Brand.LogoPath.Replace("\\", "/") + "\", false, true, r).ConvertToShape();\ns.Name = \"TriWordLetterhead 2\";" });
            Assert.Equal(2, (int)Run("remove_letterhead", new { })["result"]["removed_shapes"]);
            // The footer text survives with its closing paragraph mark, so removal did not touch
            // the footer.
            Assert.Equal("Страница 1\r", footer.Range.Text);
            // With the letterhead removed, nothing restores it when more text is inserted.
            Assert.Null(Run("insert_text", new { text = "Без бланка\n" })["letterhead_restored"]);
            Assert.Equal(0, Header.Shapes.Count);
        }

        [Fact]
        public void AutoLetterheadOnlyInBlankDocumentsWithOneTemplate()
        {
            MakeKit();
            // The document MakeKit worked in gets no letterhead; only a fresh document from
            // NewDocument is a candidate.
            Assert.Null(Run("insert_text", new { text = "Не пустой" })["auto_letterhead"]);
            NewDocument();
            // This document variable opts the document out, so auto_letterhead stays absent even
            // though the document is blank.
            _app.ActiveDocument.Variables.Add("TriWordNoLetterhead", "1");
            Assert.Null(Run("insert_text", new { text = "Отказ" })["auto_letterhead"]);
            Run("save_as_template", new { file_name = "second", template_name = "Второй" });
            NewDocument();
            // A second template makes the choice ambiguous, so the blank document is left plain.
            Assert.Null(Run("insert_text", new { text = "Два бланка" })["auto_letterhead"]);
            // Chosen by hand, a template goes into the blank document in place.
            NewDocument();
            Assert.Contains("текущий пустой", (string)Run("new_from_template", new { template_name = "Письмо" })["result"]["applied_to"]);
            Assert.Equal(1, Header.Shapes.Count);
        }

        [Fact]
        public void TemplateLogoStyleAndExtraction()
        {
            MakeKit();
            var doc = _app.ActiveDocument;
            // The active document is not blank, so the template opens in a new document, which
            // becomes active.
            Assert.Contains("новом окне", (string)Run("new_from_template", new { template_name = "Письмо" })["result"]["applied_to"]);
            Assert.NotSame(doc, _app.ActiveDocument);
            Assert.Equal(1, Header.Shapes.Count);
            Run("insert_logo", new { width = 60 });
            // Width 60 on the 200×100 logo gives a height of 60 × 100 / 200 = 30.
            Assert.Equal(30, _app.ActiveDocument.InlineShapes.Item(1).Height);
            Run("insert_text", new { text = "Текст письма" });
            Assert.Contains("стили заголовков и текста", Run("apply_brand", new { })["result"]["applied"].ToString());
            var style = Run("analyze_document_style", new { })["result"];
            // Only the inline logo counts as a body image; the letterhead in the header is not
            // counted.
            Assert.Equal(1, (int)style["images_in_body"]);
            Assert.Equal("Verdana", (string)style["styles"]["normal"]["font"]);
            Assert.Equal("Verdana", _app.ActiveDocument.Paragraphs.List.Find(p => p.Range.Text.StartsWith("Текст")).Range.Font.Name);
            int leftovers = TempExports();
            // The reported width is the picture's 200 pixels, not the 60 point display width.
            var logo = Run("extract_logo", new { prefer = "body", save_as = "logo-copy.png" })["result"];
            Assert.Equal(200, (int)logo["width_px"]);
            Assert.True(File.Exists((string)logo["saved_to"]));
            // From a document saved to disk the saved file is tried first; neither route leaves its temporary copy behind.
            _s.OnUi(() => _app.ActiveDocument.SaveAs2(Path.Combine(Session.Root, "letter.docx")));
            Assert.True(File.Exists((string)Run("extract_logo", new { save_as = "logo-file.png" })["result"]["saved_to"]));
            // Both the in-memory route and the saved-file route must leave the folder count
            // unchanged.
            Assert.Equal(leftovers, TempExports());
        }

        [Fact]
        public void ExcelBrandAndTemplate()
        {
            // Opening Excel redirects _reg to Excel's tools; the Word application stays open.
            var app = (OfficeHost.Excel.Application)Open("Excel");
            // bodySize 10 is what later appears as the size of the new workbook's Normal style.
            Run("save_brand_profile", new { profile = new { organization = "Ромашка", fonts = new { heading = "Georgia", body = "Verdana", bodySize = 10 }, logo = "logo.png" } });
            Run("insert_logo", new { width = 100 });
            // Width 100 on a 2:1 logo gives a height of 50.
            Assert.Equal(50, app.ActiveSheet.Shapes.Item(1).Height);
            Run("apply_brand", new { });
            Assert.Equal("Verdana", (string)Run("analyze_document_style", new { })["result"]["normal_style"]["font"]);
            Run("write_range", new { start_cell = "A1", values = new[] { new[] { "Бланк отчёта" } } });
            Assert.EndsWith(".xltx", (string)Run("save_as_template", new { file_name = "report", template_name = "Отчёт" })["result"]["saved_to"]);
            var first = app.ActiveWorkbook;
            Run("new_from_template", new { template_name = "Отчёт" });
            Assert.NotSame(first, app.ActiveWorkbook);
            Assert.Equal("Бланк отчёта", app.ActiveSheet.Range("A1").Value2);
            Assert.Equal(10, app.ActiveWorkbook.Normal.Font.Size);
            // The new workbook inherits the cell text, the Normal font size and the logo shape
            // from the template.
            Assert.Equal(50, app.ActiveSheet.Shapes.Item(1).Height);
        }

        [Fact]
        public void PowerPointBrandAndTemplate()
        {
            var app = (OfficeHost.PowerPoint.Application)Open("PowerPoint");
            Run("save_brand_profile", new { profile = new { organization = "Ромашка", colors = new { primary = "#112233", text = "#222222" }, fonts = new { heading = "Georgia", body = "Verdana" }, logo = "logo.png" } });
            Run("add_slide", new { title = "Обзор", bullets = new[] { "Пункт" } });
            Run("insert_logo", new { slide_index = 1 });
            // Type 13 is Office's shape type for a picture.
            Assert.Contains(app.ActivePresentation.Slides.Item(1).Shapes.List, s => s.Type == 13);
            Run("apply_brand", new { });
            // Applying the brand twice must not add a second master logo; the Assert.Single check
            // below depends on this.
            Run("apply_brand", new { });
            var master = app.ActivePresentation.SlideMaster;
            // Office stores RGB with red in the low byte, so #112233 becomes 0x332211. Colour
            // index 5 of the theme scheme is Accent 1.
            Assert.Equal(0x332211, master.Theme.ThemeColorScheme.Colors(5).RGB);
            Assert.Single(master.Shapes.List, s => s.Name == "DeepSeekBrandLogo");
            Assert.Equal("Georgia", app.ActivePresentation.Slides.Item(1).Shapes.Title.TextFrame.TextRange.Font.Name);
            Assert.Equal("Georgia", master.CustomLayouts.List.Single(l => l.Id == 1).Shapes.Title.TextFrame.TextRange.Font.Name);
            // The minor theme font carries the profile's body font.
            Assert.Equal("Verdana", (string)Run("analyze_document_style", new { })["result"]["theme_fonts"]["minor"]);
            Assert.EndsWith(".potx", (string)Run("save_as_template", new { file_name = "deck", template_name = "Доклад" })["result"]["saved_to"]);
            Run("new_from_template", new { template_name = "Доклад" });
            Assert.Equal("Georgia", app.ActivePresentation.SlideMaster.Theme.ThemeFontScheme.MajorFont.Item(1).Name);
            Assert.Single(app.ActivePresentation.SlideMaster.Shapes.List, s => s.Name == "DeepSeekBrandLogo");
        }
    }
}
