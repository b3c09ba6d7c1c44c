/*
 * Turns the Word document that is open into a reusable .dotx letterhead template, exposed as the
 * rebuild_letterhead tool. Rebuild exports the first one or two pages to XPS, rasterizes them on
 * an STA thread and scans the PNGs for the header and footer bands. It then creates a new document
 * with the same page format and puts each page image behind the text as a full-page picture in a
 * header. Margins are widened to clear the detected bands before the template is saved and
 * registered. Afterwards the first page of the result is rendered again and compared with the
 * source page, giving a match score and a side-by-side image.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>Пересборка фирменного бланка в шаблон с подложкой-рендером.</summary>
    public static class LetterheadTools
    {
        /// <summary>
        /// Raster resolution for the page PNGs, in pixels per inch; FindBands thresholds and the
        /// pixel size in XpsToPngCore both depend on it.
        /// </summary>
        const int Dpi = 300;

        /// <summary>
        /// Adds the tool definition to the registry; the handler closes over the Word application
        /// object, so each call works on whichever document is active at that moment.
        /// </summary>
        public static void Register(ToolRegistry reg, dynamic app)
        {
            reg.Add(new ToolDef
            {
                Name = "rebuild_letterhead",
                Description = "Пересобирает ОТКРЫТЫЙ фирменный бланк Word в чистый шаблон (.dotx): Word рендерит "
                            + "страницы бланка, рендер становится подложкой нового шаблона (картинкой на весь лист "
                            + "позади текста), а поля рассчитываются так, чтобы текст не налезал на шапку и подвал. "
                            + "Используй ИМЕННО этот инструмент, когда пользователь даёт существующий бланк (чужой "
                            + "файл, старый бланк с таблицами) — save_as_template для таких файлов не годится: их "
                            + "внутренняя структура развалится при наполнении. Перед вызовом убедись, что в "
                            + "документе остались только постоянные элементы бланка (шапка, реквизиты, подвал): всё "
                            + "содержимое впечатается в подложку навсегда. После пересборки пользователю откроются "
                            + "сравнение «до/после» и новый документ из шаблона — попроси проверить.",
                Parameters = ToolRegistry.Schema(("file_name", "string", "Имя файла шаблона без расширения, латиницей (например letter)", true), ("template_name", "string", "Название бланка для пользователя, например «Фирменный бланк»", true), ("description", "string", "Краткое описание бланка", false), ("organization", "string", "От имени какой организации бланк (если юрлиц несколько)", false), ("force", "boolean", "Пересобрать, даже если в теле документа много текста (только после подтверждения пользователем)", false)),
                Handler = a => Rebuild(app, a),
            });
        }

        /// <summary>
        /// Runs the whole rebuild on the active document and returns a JSON summary: the saved
        /// path, the registry key, a visual match score and the header and footer heights in
        /// millimetres.
        /// </summary>
        internal static JToken Rebuild(dynamic app, JObject args)
        {
            var name = (string)args["file_name"];
            if (string.IsNullOrWhiteSpace(name)) throw new Exception("Не задано имя файла.");
            // Each character that is invalid in a file name becomes an underscore, so the name can
            // be used directly as the .dotx file name.
            foreach (var f in Path.GetInvalidFileNameChars())
                name = name.Replace(f, '_');
            var caption = (string)args["template_name"];
            var description = (string)args["description"] ?? "";
            // A missing force argument counts as false.
            bool force = args["force"] != null && (bool)args["force"];

            dynamic src = app.ActiveDocument;
            var original = "";
            try { original = (((string)src.Content.Text) ?? "").Trim(); } catch { }
            // The text check runs before any rendering, so a document that looks like a finished
            // letter is refused unless force is true; if reading the text fails, the length stays
            // 0 and the check passes.
            if (!force && original.Length > 700)
                throw new Exception("В теле документа " + original.Length + " символов текста — похоже, это готовое письмо, "
                    + "а не пустой бланк. Всё, что сейчас в документе, впечатается в бланк навсегда. Согласуй с пользователем: "
                    + "лишний текст надо удалить; если это постоянная часть бланка — повтори вызов с force=true.");

            var pages = 1;
            // If the page count cannot be read, it stays at 1 and only the first page is rendered.
            try { pages = (int)src.ComputeStatistics(2); } catch { }    // wdStatisticPages

            // 1. Рендер страниц бланка.
            var work = Path.Combine(Path.GetTempPath(), "TriWord", "letterhead_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // At most two pages are rendered: the first page and a second page that serves as the
            // pattern for continuation pages.
            string[] rendered = RenderPagesToPng(src, 1, Math.Min(2, pages), Path.Combine(work, "src"));
            if (rendered.Length == 0) throw new Exception("Не удалось отрендерить бланк.");

            // 2. Границы шапки/подвала по объединению обеих страниц.
            FindBands(rendered[0], out double hdr, out double ftr);
            // When two pages exist, the bands are combined: the deeper header and the higher
            // footer are kept, so the margins clear both pages.
            if (rendered.Length > 1)
            {
                FindBands(rendered[1], out double h2, out double f2);
                hdr = Math.Max(hdr, h2);
                ftr = Math.Min(ftr, f2);
            }
            // A header reaching past 45% of the page height, or a footer starting above 55%, is
            // treated as absent, so body content is not mistaken for a band.
            if (hdr > 0.45) hdr = 0;
            if (ftr < 0.55) ftr = 1;

            dynamic ps = src.PageSetup;
            double pw = (double)ps.PageWidth, ph = (double)ps.PageHeight;
            int orient = (int)ps.Orientation;
            double srcTop = (double)ps.TopMargin, srcBottom = (double)ps.BottomMargin;
            double srcLeft = (double)ps.LeftMargin, srcRight = (double)ps.RightMargin;

            // 3. Новый документ с тем же форматом страницы и подложкой-рендером.
            dynamic doc = app.Documents.Add();
            string path, compare;
            double similarity;
            try
            {
                dynamic nps = doc.PageSetup;
                nps.Orientation = orient;
                nps.PageWidth = pw;
                nps.PageHeight = ph;
                // The top margin is the largest of the source margin, the GOST top margin, and the
                // detected header band plus a 14 pt gap. Example: A4 height 841.9 pt with hdr 0.15
                // gives 126.3 + 14 = 140.3 pt, about 49.5 mm.
                nps.TopMargin = Math.Max(Math.Max(srcTop, Gost.Mm(Gost.MarginTopMm)), hdr * ph + 14);
                // The bottom margin follows the same rule from below: with ftr 0.9 on an 841.9 pt
                // page, the footer band is 84.2 pt and the text must stay 98.2 pt from the bottom
                // edge, unless a source or GOST margin is larger.
                nps.BottomMargin = Math.Max(Math.Max(srcBottom, Gost.Mm(Gost.MarginBottomMm)), (1 - ftr) * ph + 14);
                nps.LeftMargin = Math.Max(srcLeft, Gost.Mm(Gost.MarginLeftMm));
                nps.RightMargin = Math.Max(srcRight, Gost.Mm(Gost.MarginRightMm));
                // -1 is True in Word automation, which turns on a separate first-page header so
                // page 1 and the following pages can carry different backgrounds.
                nps.DifferentFirstPageHeaderFooter = -1;

                // Header index 2 is the first-page header and 1 is the primary header; with a
                // one-page source, only the first-page header gets a background.
                AddBackground(doc, 2, rendered[0], pw, ph);
                if (rendered.Length > 1) AddBackground(doc, 1, rendered[1], pw, ph);

                // Font styling is optional, so a failure here is only logged and the template is
                // still saved.
                try { ApplyProfileFonts(doc); }
                catch (Exception e) { Log.Write("rebuild_letterhead.fonts: " + e.Message); }

                // 4. Сохранение шаблона.
                var dir = Path.Combine(Brand.CacheDir, "templates");
                Directory.CreateDirectory(dir);
                path = Path.Combine(dir, name + ".dotx");
                BrandTools.SetLetterheadVariable(doc, path);
                doc.SaveAs2(path, 14);                                     // wdFormatXMLTemplate

                // The saved template is rendered again and page 1 is compared with the source's
                // page 1 to measure how faithful the background is.
                string[] rendered2 = RenderPagesToPng(doc, 1, 1, Path.Combine(work, "out"));
                similarity = Similarity(rendered[0], rendered2[0]);
                compare = SideBySide(rendered[0], rendered2[0], work);
            }
            finally
            {
                // 0 is wdDoNotSaveChanges. The template is already saved, or a step failed, and this
                // document is only closed, so a failed call leaves no unsaved document behind.
                try { doc.Close(0); } catch { }
            }

            // The template is registered only after the document is closed, and only if everything
            // in the try block succeeded, because an exception would have left the method before
            // this point.
            BrandLearnTools.RegisterTemplate("templates/" + name + ".dotx",
                string.IsNullOrWhiteSpace(caption) ? name : caption, "Word", description, (string)args["organization"]);

            // The comparison image is opened with the shell's default program; a failure here does
            // not stop the method.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(compare) { UseShellExecute = true }); } catch { }
            try { app.Documents.Add(path); } catch (Exception e) { Log.Error("rebuild_letterhead.open", e); }

            // The millimetre values convert points as pt / 72 * 25.4; for example, hdr 0.15 on an
            // 841.9 pt page gives 126.3 pt, which is 44.6 mm.
            return new JObject
            {
                ["saved_to"] = path,
                ["registered_as"] = "templates/" + name + ".dotx",
                ["visual_match_percent"] = similarity,
                ["header_zone_mm"] = Math.Round(hdr * ph / 72.0 * 25.4, 1),
                ["footer_zone_mm"] = Math.Round((1 - ftr) * ph / 72.0 * 25.4, 1),
                ["note"] = "Пользователю открыты сравнение «до/после» и новый документ из бланка. "
                         + "Попроси его проверить: если всё совпадает — предложи publish_brand; "
                         + "если что-то не так — пусть опишет, что именно.",
            };
        }

        // ---- делаем Word-шаблон из бланка: шрифты профиля + стили заголовков ----
        static void ApplyProfileFonts(dynamic doc)
        {
            // Font names are looked up under several alternative keys, and when the profile or its
            // fonts object is missing, an empty object is used so the lookups return null.
            var p = Brand.Profile;
            var fonts = p?["fonts"] as JObject ?? new JObject();
            var heading = FontStr(fonts, "heading", "headings", "major", "title");
            var body = FontStr(fonts, "body", "text", "minor", "normal");

            // Акцентный цвет — из профиля.
            int accent = -1;
            // Accent stays -1 if the profile has no primary color or the conversion throws, and
            // the colour assignments below are skipped.
            try
            {
                var col = (string)(p?["colors"] as JObject)?["primary"];
                if (!string.IsNullOrWhiteSpace(col)) accent = Common.HexToBgr(col);
            }
            catch { }

            // Обычный текст: шрифт тела, 12 пт, отступ первой строки, выравнивание по ширине.
            dynamic normal = doc.Styles(-1);                           // wdStyleNormal
            // Size 12 is applied even when the profile has no body font, so Normal still gets its
            // size.
            if (!string.IsNullOrWhiteSpace(body)) normal.Font.Name = body;
            normal.Font.Size = 12.0;
            try
            {
                normal.ParagraphFormat.FirstLineIndent = Gost.IndentPt;  // спокойный отступ абзаца, 12.5 мм
                normal.ParagraphFormat.Alignment = 3;            // wdAlignParagraphJustify
            }
            catch (Exception e) { Log.Write("ApplyProfileFonts.paragraph: " + e.Message); }

            // Заголовки: шрифт заголовков профиля, 16 и 13 пт, акцентный цвет.
            dynamic h1 = doc.Styles(-2);                               // wdStyleHeading1
            // FontStr returns either null or a non-blank name, so a null check is enough here.
            if (heading != null) h1.Font.Name = heading;
            h1.Font.Size = 16;
            if (accent >= 0) h1.Font.Color = accent;

            dynamic h2 = doc.Styles(-3);                               // wdStyleHeading2
            if (heading != null) h2.Font.Name = heading;
            h2.Font.Size = 13;
            if (accent >= 0) h2.Font.Color = accent;
        }

        /// <summary>
        /// Returns the first key whose value is a non-blank string, or null if none of the keys has
        /// one; missing keys are simply skipped.
        /// </summary>
        static string FontStr(JObject obj, params string[] keys)
        {
            foreach (var k in keys)
            {
                var v = (string)obj[k];
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            return null;
        }

        // ---- картинка рендера на весь лист в колонтитул первой секции ----
        static void AddBackground(dynamic doc, int headerIndex, string png, double pw, double ph)
        {
            // Inserts the page image at the start of the chosen header of section 1, so it repeats
            // on each page that header covers.
            dynamic range = doc.Sections(1).Headers(headerIndex).Range;
            range.Collapse(1);                                         // wdCollapseStart
            // The picture is linked false and saved with the document true, so the image data is
            // embedded in the template rather than tied to the temporary PNG.
            dynamic pic = range.InlineShapes.AddPicture(png, false, true, range);
            dynamic shp = pic.ConvertToShape();
            shp.WrapFormat.Type = 3;                                   // wdWrapNone
            shp.WrapFormat.AllowOverlap = -1;
            // Both positions are measured from the page edge, not the margins, so Left and Top at
            // 0 put the image at the sheet corner.
            shp.RelativeHorizontalPosition = 1;                        // wdRelativeHorizontalPositionPage
            shp.RelativeVerticalPosition = 1;
            // With the aspect ratio unlocked, Width and Height can be set to the exact page size
            // even if the render differs from it slightly after rounding.
            shp.LockAspectRatio = 0;
            shp.Left = 0.0;
            shp.Top = 0.0;
            shp.Width = pw;
            shp.Height = ph;
            // Sending the shape behind text keeps it as a background that body text flows over.
            shp.ZOrder(5);                                             // msoSendBehindText
            try { shp.Name = "TriWordLetterhead"; } catch { }
        }

        // ---- Word рендерит страницы во временный XPS и читает их WPF-ом ----
        static string[] RenderPagesToPng(dynamic doc, int from, int to, string outDir)
        {
            // Word writes the requested page range to a temporary XPS file; the third numeric
            // argument selects an export from page `from` to page `to`.
            Directory.CreateDirectory(outDir);
            var xps = Path.Combine(outDir, "render.xps");
            doc.ExportAsFixedFormat(xps, 18,                            // wdExportFormatXPS
                false, 0, 3, from, to, 0);
            // The XPS file is deleted even if rasterization fails; the PNGs stay in outDir.
            try { return XpsToPng(xps, outDir); }
            finally { try { File.Delete(xps); } catch { } }
        }

        /// <summary>
        /// Runs the WPF rasterization on a dedicated thread and rethrows its error, if any, with
        /// only the message kept.
        /// </summary>
        static string[] XpsToPng(string xpsPath, string outDir)
        {
            string[] result = null;
            Exception error = null;
            var th = new System.Threading.Thread(() =>
            {
                try { result = XpsToPngCore(xpsPath, outDir); }
                catch (Exception e) { error = e; }
            });
            // WPF visuals and bitmaps need a single-threaded apartment, which is why the work
            // leaves the calling thread.
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            // After two minutes the method throws and stops waiting; the background flag means the
            // thread cannot keep the process alive.
            if (!th.Join(TimeSpan.FromMinutes(2)))
                throw new Exception("Рендер бланка не уложился в 2 минуты.");
            if (error != null) throw new Exception("Не удалось растеризовать страницы бланка: " + error.Message);
            return result ?? new string[0];
        }

        /// <summary>
        /// Writes one PNG per XPS page, named page1.png, page2.png and so on, in page order.
        /// </summary>
        static string[] XpsToPngCore(string xpsPath, string outDir)
        {
            var files = new List<string>();
            using (var doc = new XpsDocument(xpsPath, System.IO.FileAccess.Read))
            {
                var seq = doc.GetFixedDocumentSequence();
                var pag = seq.DocumentPaginator;
                for (int i = 0; i < pag.PageCount; i++)
                {
                    using (var page = pag.GetPage(i))
                    {
                        // XPS page sizes are in WPF units of 1/96 inch; A4 is about 793.7 × 1122.5
                        // units.
                        double pw = page.Size.Width, ph = page.Size.Height;
                        var dv = new System.Windows.Media.DrawingVisual();
                        using (var ctx = dv.RenderOpen())
                        {
                            var rect = new System.Windows.Rect(0, 0, pw, ph);
                            // A white rectangle is painted first so transparent areas of the page
                            // become white and do not read as dark pixels in FindBands.
                            ctx.DrawRectangle(System.Windows.Media.Brushes.White, null, rect);
                            ctx.DrawRectangle(new System.Windows.Media.VisualBrush(page.Visual), null, rect);
                        }
                        // Scaling by Dpi/96 gives the pixel size; A4 at 300 DPI comes to 2480 ×
                        // 3508 pixels.
                        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                            (int)Math.Round(pw * Dpi / 96.0), (int)Math.Round(ph * Dpi / 96.0),
                            Dpi, Dpi, System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(dv);
                        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                        var p = Path.Combine(outDir, "page" + (i + 1) + ".png");
                        using (var fs = File.Create(p)) enc.Save(fs);
                        files.Add(p);
                    }
                }
            }
            return files.ToArray();
        }

        // ---- границы шапки/подвала: последняя «тёмная» строка перед чистым
        //      промежутком не короче minClear; смотрим только середину ширины
        //      страницы. ------------------------------------------------------
        static void FindBands(string pngPath, out double headerFrac, out double footerFrac)
        {
            headerFrac = 0;
            footerFrac = 1;
            using (var bmp = new Bitmap(pngPath))
            {
                int W = bmp.Width, H = bmp.Height;
                int x0 = (int)(W * 0.18), x1 = (int)(W * 0.82);
                // A gap must be at least 20 rows, or 1/60 of the height, to end a band; on a
                // 3508-pixel A4 render that is 58 rows, about 4.9 mm.
                int minClear = Math.Max(20, H / 60);
                // Holds one flag per pixel row, true when the row contains ink.
                var dark = new bool[H];
                var data = bmp.LockBits(new Rectangle(0, 0, W, H),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try
                {
                    var row = new byte[data.Stride];
                    for (int y = 0; y < H; y++)
                    {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, data.Stride);
                        int cnt = 0;
                        for (int x = x0; x < x1; x++)
                        {
                            // Pixels are read as 24-bit, three bytes each; the channel order does
                            // not matter because all three are averaged.
                            int p = x * 3;
                            int lum = (row[p] + row[p + 1] + row[p + 2]) / 3;
                            // A row counts as dark once 4 pixels in the middle 64% of the width
                            // fall below mean brightness 232, which keeps faint noise and the side
                            // edges from marking a row.
                            if (lum < 232)
                            {
                                cnt++;
                                if (cnt >= 4) { dark[y] = true; break; }
                            }
                        }
                    }
                }
                finally { bmp.UnlockBits(data); }

                // Сверху вниз: конец шапки — последняя тёмная строка перед промежутком.
                int lastDark = -1, clear = 0;
                // Only the top half is scanned; the count of clear rows starts only after the
                // first dark row, so white space above the header does not end the scan.
                for (int y = 0; y < H / 2; y++)
                {
                    if (dark[y]) { lastDark = y; clear = 0; }
                    else if (lastDark >= 0 && ++clear >= minClear) break;
                }
                // The header fraction points just below the last dark row; with no ink in the top
                // half it stays 0.
                if (lastDark >= 0) headerFrac = (lastDark + 1.0) / H;

                // Снизу вверх: начало подвала — последняя тёмная строка перед промежутком.
                lastDark = -1;
                clear = 0;
                // Mirrors the header scan from the bottom edge up to the middle, so the footer's
                // top edge is its last dark row when counted upward.
                for (int y = H - 1; y > H / 2; y--)
                {
                    if (dark[y]) { lastDark = y; clear = 0; }
                    else if (lastDark >= 0 && ++clear >= minClear) break;
                }
                // With no ink in the lower half, footerFrac stays 1, meaning there is no footer.
                if (lastDark >= 0) footerFrac = (double)lastDark / H;
            }
        }

        // ---- похожесть двух рендеров: уменьшение картинки + среднее расхождение ----
        static double Similarity(string a, string b)
        {
            // Both images are scaled down to the same 280 × 396 grid, so renders of different
            // sizes can be compared pixel by pixel.
            using (var ba = new Bitmap(a))
            using (var bb = new Bitmap(b))
            using (var sa = new Bitmap(ba, new Size(280, 396)))
            using (var sb = new Bitmap(bb, new Size(280, 396)))
            {
                double diff = 0;
                for (int y = 0; y < 396; y++)
                    for (int x = 0; x < 280; x++)
                    {
                        var pa = sa.GetPixel(x, y);
                        var pb = sb.GetPixel(x, y);
                        // Adds the absolute difference in mean channel brightness for each pixel,
                        // in the range 0 to 255.
                        diff += Math.Abs((pa.R + pa.G + pa.B) - (pb.R + pb.G + pb.B)) / 3.0;
                    }
                // The mean difference is turned into a percentage of 255 and subtracted from 100;
                // an average difference of 12.75 gives 95.0.
                return Math.Round(100 - diff / (280.0 * 396.0) / 255.0 * 100, 1);
            }
        }

        static string SideBySide(string a, string b, string outDir)
        {
            using (var left = new Bitmap(a))
            using (var right = new Bitmap(b))
            {
                // Each image is scaled to 1100 pixels tall with its width kept in proportion; 2480
                // × 3508 becomes 777 pixels wide.
                int wL = left.Width * 1100 / left.Height,  wR = right.Width * 1100 / right.Height;
                // The canvas adds 24-pixel margins on the left, between the images and on the
                // right, making 72, and is 64 + 1100 + 24 = 1188 pixels tall to leave room for the
                // captions.
                using (var dst = new Bitmap(wL + wR + 72, 1188))
                {
                    using (var g = Graphics.FromImage(dst))
                    using (var label = new Font("Segoe UI", 14, FontStyle.Bold))
                    {
                        g.Clear(Color.FromArgb(234, 234, 234));
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawString("Ваш бланк", label, Brushes.Black, 24, 12);
                        g.DrawString("Новый шаблон TriWord", label, Brushes.Black, wL + 48, 12);
                        g.DrawImage(left, 24, 64, wL, 1100);
                        g.DrawImage(right, wL + 48, 64, wR, 1100);
                        var p = Path.Combine(outDir, "comparison.png");
                        dst.Save(p, System.Drawing.Imaging.ImageFormat.Png);
                        return p;
                    }
                }
            }
        }
    }
}
