/*
 * Exposes a check_layout tool that collects layout problems in the active Office document and
 * returns them as JSON. Register wires the tool's handler to Inspect. Inspect hands Word and Excel
 * to their own inspectors and treats every other host as PowerPoint, walking the slides through
 * CheckSlide. CheckSlide reads each shape once into a Box, then runs per-shape checks and a
 * pairwise overlap pass. All messages go into one shared result list, which stops growing at
 * maxProblems; messages for rules in the disabled set are dropped as they are added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    // ПРОВЕРКА ВЁРСТКИ — то, что агент должен вызывать каждый раз, перед тем как объявить документ готовым.
    //
    // Находит четыре класса ошибок:
    //  1. Фигура торчит за край слайда или страницы — надпись, режущая её пополам, непечатаема.
    //  2. Текст одной фигуры лежит поверх текста другой.
    //  3. Непрозрачный блок поверх текста или картинки — закрывает их целиком.
    //  4. Заголовок не у верхнего края, текст не помещается в свою рамку, мелкий шрифт.
    //
    // Правила можно отключить через set_format_rules.
    public static class LayoutTools
    {
        // Поля слайда (для PowerPoint), в пунктах.
        const double MarginX = 30, MarginY = 24;

        /// <summary>
        /// Registers a single tool. The description and the reply's "standard" field are each
        /// chosen from hostName, so an unrecognised host gets the spreadsheet wording in the
        /// description but the slide wording in the reply.
        /// </summary>
        public static void Register(ToolRegistry reg, dynamic app, string hostName, HashSet<string> disabled)
        {
            string scope = hostName == "PowerPoint"
                ? "Проверяет ВЁРСТКУ слайдов: выход за границы, наложение надписей, непрозрачную фигуру поверх содержимого, заголовок не вверху, текст не помещается в блок, мелкий шрифт. Возвращает заодно рабочие координаты (поля, полоса заголовка, полоса содержимого)."
                : hostName == "Word"
                    ? "Проверяет оформление документа по ГОСТ Р 7.0.97-2025: поля страницы, размер и число гарнитур шрифта, межстрочный интервал, абзацный отступ, выравнивание по ширине, нумерацию страниц, таблицы и картинки шире полосы набора."
                    : "Проверяет лист: мелкий шрифт, визуально обрезанный соседней ячейкой текст, влезает ли таблица в ширину страницы при печати, повтор шапки, поля печати.";
            reg.Add(new ToolDef
            {
                Name = "check_layout",
                Description = scope + " Вызывай, когда закончил оформление, и исправляй всё, что вернулось. " +
                    "Каждое замечание помечено кодом правила в квадратных скобках: если правило противоречит просьбе " +
                    "пользователя — гаси его через set_format_rules, а не подчиняйся ему.",
                Parameters = ToolRegistry.Schema(("slide_index", "number", "PowerPoint: номер слайда (с 1). Без него проверяются все слайды.", false)),
                Handler = a =>
                {
                    // slide_index is optional; when it is absent the value is null and Inspect
                    // checks every slide.
                    var only = (int?)a["slide_index"];
                    // Caps the reply at 40 messages and requests the deep pass. Only the
                    // PowerPoint path reads the slide filter.
                    var problems = Inspect(app, hostName, disabled, 40, true, only);
                    var o = new JObject
                    {
                        ["standard"] = hostName == "Word" ? "ГОСТ Р 7.0.97-2025"
                            : hostName == "Excel" ? "читаемость листа и печатная форма"
                            : "правила вёрстки слайда",
                        ["problems"] = new JArray(problems.ToArray()),
                        ["verdict"] = problems.Count == 0 ? "Оформление в порядке." : "Исправь перечисленное."
                    };
                    // Echoes the muted rule codes so the agent can see which checks were skipped.
                    if (disabled.Count > 0) o["disabled_rules"] = new JArray(new List<string>(disabled).ToArray());
                    // The geometry hints are read from the live presentation; if any read fails,
                    // the reply is still returned without them.
                    if (hostName == "PowerPoint")
                        try
                        {
                            var pres = app.ActivePresentation;
                            o["slide_size"] = Num(pres.PageSetup.SlideWidth) + "×" + Num(pres.PageSetup.SlideHeight) + " пт";
                            // For a 960×540 slide this gives x 30…930 and y 24…516.
                            o["safe_zone"] = "x от " + Num(MarginX) + " до " + Num(pres.PageSetup.SlideWidth - MarginX) +
                                             ", y от " + Num(MarginY) + " до " + Num(pres.PageSetup.SlideHeight - MarginY);
                            // On a 540 pt slide the title band is 24…151 and the content band
                            // 162…516, which leaves a small gap between them.
                            o["title_band"] = "y от " + Num(MarginY) + " до " + Num(pres.PageSetup.SlideHeight * 0.28);
                            o["content_band"] = "y от " + Num(pres.PageSetup.SlideHeight * 0.30) + " до " + Num(pres.PageSetup.SlideHeight - MarginY);
                        }
                        catch { }
                    else if (hostName == "Word")
                        o["required"] = "поля 20/10/20/20 мм (лево/право/верх/низ), " +
                                        "шрифт 12–14 пт, интервал 1–1,5, отступ 1,25 см, по ширине";
                    return o;
                }
            });
        }

        // --- общая проверка -----------------------------------------------------

        public static List<string> Inspect(dynamic app, string hostName, ICollection<string> disabled, int maxProblems, bool deep, int? onlySlide = null)
        {
            // Word and Excel are delegated entirely. Any other host name, not only "PowerPoint",
            // falls through to the slide checks below.
            if (hostName == "Word") return WordLayout.Inspect(app, disabled, maxProblems, deep);
            if (hostName == "Excel") return ExcelLayout.Inspect(app, disabled, maxProblems, deep);
            var result = new List<string>();
            try
            {
                dynamic pres = app.ActivePresentation;
                // Slide size is read once and shared by the bounds checks of every slide.
                double sw = (double)pres.PageSetup.SlideWidth, sh = (double)pres.PageSetup.SlideHeight;
                int slides = pres.Slides.Count;
                // Slides are numbered from 1. The loop stops once the cap is reached, and the add
                // delegate in CheckSlide also enforces the cap within a slide.
                for (int i = 1; i <= slides && result.Count < maxProblems; i++)
                {
                    if (onlySlide.HasValue && i != onlySlide.Value) continue;
                    dynamic slide;
                    // A slide that cannot be fetched is skipped instead of aborting the whole
                    // check.
                    try { slide = pres.Slides(i); } catch { continue; }
                    CheckSlide(slide, i, sw, sh, result, maxProblems, disabled);
                }
            }
            catch (Exception ex) { Log.Write("check_layout: " + ex.Message); }
            // After an exception, the error is logged and whatever was collected before it is
            // returned.
            return result;
        }

        /// <summary>
        /// Snapshot of one shape's geometry and text properties in points, read once so the checks
        /// below never touch the shape again.
        /// </summary>
        class Box
        {
            public string Name; public double L, T, W, H;
            public bool HasText; public int TextLen; public double FontSize;
            /// <summary>
            /// Z is the ZOrderPosition, or 0 if unreadable. OpaqueFill means a visible fill with
            /// transparency below 0.15.
            /// </summary>
            public bool OpaqueFill; public int Z; public bool IsTitle;
            // Габарит ТЕКСТА (TextFrame.TextRange.BoundLeft/Width/Top/Height). Заполняется,
            // когда свойство читается: некоторые фигуры не отдают его — тогда проверки
            // вернутся к прямоугольнику фигуры (см. TextRect).
            public double TL = double.NaN, TT = double.NaN, TW, TH;
            public double R { get { return L + W; } }
            public double B { get { return T + H; } }
            /// <summary>
            /// Text bounds count only when both origins were read and both sizes are positive. TW
            /// and TH default to 0, so a failed read leaves this false.
            /// </summary>
            public bool HasTextBounds { get { return !double.IsNaN(TL) && !double.IsNaN(TT) && TW > 0 && TH > 0; } }
            /// <summary>
            /// NaN here makes the text-fit rule skip the shape.
            /// </summary>
            public double TextBottom { get { return HasTextBounds ? (TT + TH) : double.NaN; } }
            // Прямоугольник, по которому судим о наложении ТЕКСТА.
            public double[] TextRect() { return HasTextBounds ? new[] { TL, TT, TL + TW, TT + TH } : new[] { L, T, R, B }; }
        }

        /// <summary>
        /// Builds boxes for one slide, then applies the per-shape rules and the pairwise rules,
        /// appending tagged messages to the shared result.
        /// </summary>
        static void CheckSlide(dynamic slide, int index, double sw, double sh, List<string> result, int maxProblems, ICollection<string> disabled)
        {
            var boxes = new List<Box>();
            string title = null;
            // A value of -1 means true in these COM flags. The title is later recognised by this
            // name, so another shape with the same name would also count as the title.
            try { if ((int)slide.Shapes.HasTitle == -1) title = (string)slide.Shapes.Title.Name; } catch { }
            foreach (dynamic shape in slide.Shapes)
            {
                try
                {
                    // Shapes of type 9 are ignored entirely.
                    if ((int)shape.Type == 9 /*line*/) continue;
                    var box = new Box
                    {
                        Name = (string)shape.Name,
                        L = (double)shape.Left, T = (double)shape.Top,
                        W = (double)shape.Width, H = (double)shape.Height,
                        Z = SafeInt(delegate { return (int)shape.ZOrderPosition; }, 0)
                    };
                    // Shapes 1 pt or thinner in either direction are dropped and take part in no
                    // check.
                    if (box.W <= 1 || box.H <= 1) continue;
                    box.IsTitle = title != null && box.Name == title;

                    // Габарит ТЕКСТА — не фигуры. Рамка может быть больше текста,
                    // и судить о наложении по ней — ложные срабатывания.
                    try
                    {
                        // Both flags must be -1. A shape with an empty frame keeps HasText false
                        // and its NaN text bounds.
                        if ((int)shape.HasTextFrame == -1 && (int)shape.TextFrame.HasText == -1)
                        {
                            string txt = (string)shape.TextFrame.TextRange.Text;
                            // Whitespace-only text counts as no text, while TextLen keeps the raw
                            // length.
                            box.HasText = !string.IsNullOrWhiteSpace(txt);
                            box.TextLen = txt == null ? 0 : txt.Length;
                            // Font size falls back to 0, which the font-size rule treats as
                            // unknown and skips.
                            box.FontSize = SafeDouble(delegate { return (double)shape.TextFrame.TextRange.Font.Size; }, 0);
                            // Each bound is read separately with its own fallback, so one failing
                            // property does not lose the others.
                            box.TL = SafeDouble(delegate { return (double)shape.TextFrame.TextRange.BoundLeft; }, double.NaN);
                            box.TT = SafeDouble(delegate { return (double)shape.TextFrame.TextRange.BoundTop; }, double.NaN);
                            box.TW = SafeDouble(delegate { return (double)shape.TextFrame.TextRange.BoundWidth; }, 0);
                            box.TH = SafeDouble(delegate { return (double)shape.TextFrame.TextRange.BoundHeight; }, 0);
                        }
                    }
                    catch { }

                    try
                    {
                        // If Transparency cannot be read it is taken as 0, so a visible fill then
                        // counts as opaque.
                        box.OpaqueFill = (int)shape.Fill.Visible == -1 && SafeDouble(delegate { return (double)shape.Fill.Transparency; }, 0) < 0.15;
                    }
                    catch { }
                    // An exception anywhere above, for example when reading Name or Left, drops
                    // the shape from every check.
                    boxes.Add(box);
                }
                catch { }
            }

            // Single gate for every message: it enforces the cap and the disabled rules, and it
            // prefixes the slide number before tagging the text with the rule code.
            Action<string, string> add = delegate(string code, string s)
            {
                if (result.Count < maxProblems && !FormatRules.Off(disabled, code))
                    result.Add(FormatRules.Tag(code, "слайд " + index + ": " + s));
            };

            foreach (var b in boxes)
            {
                // Allows 1 pt of slack. On a 960-wide slide, R=961 passes and R=962 is flagged. A
                // shape flagged here skips the margin check, so it gets at most one of the two
                // messages.
                if (b.L < -1 || b.T < -1 || b.R > sw + 1 || b.B > sh + 1)
                    add(FormatRules.OutOfSlide, "«" + b.Name + "» выходит за границы слайда (" + Rect(b) + ", слайд " + Num(sw) + "×" + Num(sh) + "). " +
                        "Верни фигуру внутрь полей.");
                else if (b.HasText)
                {
                    // Поля слайда с допуском в 1 pt.
                    if (b.L < MarginX - 1 || b.T < MarginY - 1 || b.R > sw - MarginX + 1 || b.B > sh - MarginY + 1)
                        add(FormatRules.Margins, "«" + b.Name + "» с текстом залезает в поля слайда (" + Rect(b) + "). " +
                            "Держи содержимое в зоне x " + Num(MarginX) + "…" + Num(sw - MarginX) + ", y " + Num(MarginY) + "…" + Num(sh - MarginY) + ".");
                }
                // The trigger is 35% of the slide height, for example 189 pt on a 540 pt slide.
                // The suggested band, however, ends at 28%.
                if (b.IsTitle && b.T > sh * 0.35)
                    add(FormatRules.SlideTitle, "заголовок «" + b.Name + "» стоит на y=" + Num(b.T) + " — это середина слайда. " +
                        "Подними его в полосу y " + Num(MarginY) + "…" + Num(sh * 0.28) + ".");
                // Flags text that ends more than 4 pt below the shape's bottom edge. With a shape
                // bottom of 300, a text bottom of 305 is flagged and 304 is not.
                if (b.HasText && !double.IsNaN(b.TextBottom) && b.TextBottom > b.B + 4)
                    add(FormatRules.TextFit, "текст в «" + b.Name + "» не помещается: он кончается на y=" + Num(b.TextBottom) +
                        ", а фигура — на y=" + Num(b.B) + ". Уменьши текст, увеличь фигуру или разнеси на два слайда.");
                // Only sizes below 12 pt are flagged; 0 means the size could not be read.
                if (b.HasText && b.FontSize > 0 && b.FontSize < 12)
                    add(FormatRules.FontSize, "шрифт в «" + b.Name + "» — " + Num(b.FontSize) + " пт. На слайде минимум 14 пт (заголовок 28–40).");
            }

            // Перекрытие заливкой судим по рамкам фигур, наложение текста — по габариту
            // ТЕКСТА, когда он известен.
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                {
                    var a = boxes[i]; var b = boxes[j];
                    // The shape with the higher ZOrderPosition is treated as on top; on a tie, the
                    // earlier box in the list wins.
                    var top = a.Z >= b.Z ? a : b; var under = (top == a) ? b : a;
                    double intersection = Overlap(a.L, a.T, a.R, a.B, b.L, b.T, b.R, b.B);
                    // Share is measured against the smaller frame. A 100×100 shape and a 50×40
                    // shape that meet on 1800 pt² give 1800/2000 = 0.9.
                    double share = Share(intersection, a.W * a.H, b.W * b.H);
                    // Covering needs more than 85% overlap, an opaque top shape, and either text
                    // or an opaque fill underneath. An under shape with no text and no opaque fill
                    // is never reported.
                    if (share > 0.85 && top.OpaqueFill && (under.HasText || under.OpaqueFill))
                    {
                        add(FormatRules.Cover, "«" + top.Name + "» непрозрачной заливкой накрывает «" + under.Name + "» (" + Pct(share) + " площади). " +
                            "Убери фигуру, сделай её прозрачной или отправь назад: Shapes(\"" + top.Name + "\").ZOrder(1).");
                        // A covered pair is reported once, and its text overlap is not checked as
                        // well.
                        continue;
                    }
                    if (a.HasText && b.HasText)
                    {
                        // Uses the text bounds where they are known and the shape frame otherwise,
                        // so the two rectangles may come from different sources.
                        var ta = a.TextRect(); var tb = b.TextRect();
                        double ti = Overlap(ta[0], ta[1], ta[2], ta[3], tb[0], tb[1], tb[2], tb[3]);
                        double ts = Share(ti, (ta[2] - ta[0]) * (ta[3] - ta[1]), (tb[2] - tb[0]) * (tb[3] - tb[1]));
                        // The same smaller-area measure as covering, with a much lower 15%
                        // threshold.
                        if (ts > 0.15)
                            add(FormatRules.Overlap, "текст «" + a.Name + "» и текст «" + b.Name + "» накладываются друг на друга (" + Pct(ts) + "): " +
                                Rect(ta) + " и " + Rect(tb) + ". Разведи их по вертикали.");
                    }
                }
        }

        // --- геометрия ----------------------------------------------------------

        static double Overlap(double al, double at, double ar, double ab, double bl, double bt, double br, double bb)
        {
            // Width and height of the intersection. A zero or negative value in either means the
            // rectangles are apart or only touch, which gives an area of 0.
            double w = Math.Min(ar, br) - Math.Max(al, bl);
            double h = Math.Min(ab, bb) - Math.Max(at, bt);
            return (w > 0 && h > 0) ? w * h : 0;
        }

        /// <summary>
        /// Returns 0 when there is no intersection or the smaller area is zero, which avoids
        /// dividing by zero.
        /// </summary>
        static double Share(double intersection, double areaA, double areaB)
        {
            // Доля считается от МЕНЬШЕЙ фигуры: перекрыта маленькая фигура на 85% — это катастрофа, перекрыта большая — нет.
            double small = Math.Min(areaA, areaB);
            return (intersection > 0 && small > 0) ? intersection / small : 0;
        }

        static string Rect(Box b)
        {
            // Formats a box as its x range and y range.
            return "x " + Num(b.L) + "…" + Num(b.R) + ", y " + Num(b.T) + "…" + Num(b.B);
        }
        /// <summary>
        /// Same format for a left, top, right, bottom array.
        /// </summary>
        static string Rect(double[] r) { return "x " + Num(r[0]) + "…" + Num(r[2]) + ", y " + Num(r[1]) + "…" + Num(r[3]); }

        /// <summary>
        /// Rounds to whole points in the invariant culture. Math.Round defaults to banker's
        /// rounding, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        static string Num(double v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Turns a 0–1 share into a whole percentage, for example 0.9 into "90%".
        /// </summary>
        static string Pct(double share) { return Math.Round(share * 100).ToString() + "%"; }
        /// <summary>
        /// Wraps a single COM property read so that one failure yields the fallback instead of
        /// dropping the whole shape.
        /// </summary>
        static int SafeInt(Func<int> f, int fallback) { try { return f(); } catch { return fallback; } }
        static double SafeDouble(Func<double> f, double fallback) { try { return f(); } catch { return fallback; } }
    }
}
