/*
 * Applies an organisation's brand profile to whatever document is active in a running Office host,
 * reached through late-bound COM calls. Colours and fonts are read from the profile with
 * fallbacks, then one branch per host name changes theme, styles, placeholders and existing text,
 * and may insert a logo. Each step sits in its own try block, so a failed step is logged and
 * skipped while later steps still run. Every step that succeeds adds a short label to a list, and
 * that list is returned together with the profile's organisation name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class BrandTools
    {
        /// <summary>
        /// Missing "colors" or "fonts" sections become empty objects, so every lookup below falls
        /// through to its default rather than failing.
        /// </summary>
        static JToken ApplyBrand(object app, string hostName, JObject profile, bool addLogo)
        {
            JObject colors = profile["colors"] as JObject ?? new JObject();
            JObject fonts = profile["fonts"] as JObject ?? new JObject();
            // Str is given several alternative keys and returns null when it finds none, which
            // lets ?? supply a default; a missing accent reuses the primary colour.
            string primaryHex = Str(colors, "primary") ?? "#1F3864";
            string accentHex = Str(colors, "accent") ?? primaryHex;
            string textHex = Str(colors, "text") ?? "#222222";
            string fontH = Str(fonts, "heading", "headings", "major", "title") ?? "Calibri Light";
            string fontB = Str(fonts, "body", "text", "minor", "normal") ?? "Calibri";
            // Office colour properties take an integer with red in the lowest byte, so the hex
            // strings are converted once here and reused by every host branch.
            int primary = Common.HexToBgr(primaryHex), accent = Common.HexToBgr(accentHex), textColor = Common.HexToBgr(textHex);
            string logo = Brand.LogoPath;
            JArray report = new JArray();

            switch (hostName)
            {
                case "PowerPoint":
                {
                    // The presentation and master are read outside any try, so a failure here is
                    // not caught and reaches the caller.
                    dynamic pres = ((dynamic)app).ActivePresentation;
                    dynamic master = pres.SlideMaster;

                    try
                    {
                        dynamic scheme = master.Theme.ThemeColorScheme;
                        // Theme slots 3 and 5 both receive the primary colour and slot 6 receives
                        // the accent; this changes every element on the master that refers to
                        // these slots.
                        scheme.Colors(3).RGB = primary;
                        scheme.Colors(5).RGB = primary;
                        scheme.Colors(6).RGB = accent;
                        report.Add("цвета темы");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("apply_brand colors: " + ex.Message);
                    }

                    try
                    {
                        dynamic fontScheme = master.Theme.ThemeFontScheme;
                        // Index 1 of the major and minor font collections is set, so headings and
                        // body text that follow the theme pick up the brand fonts.
                        fontScheme.MajorFont(1).Name = fontH;
                        fontScheme.MinorFont(1).Name = fontB;
                        report.Add("шрифты темы");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("apply_brand fonts: " + ex.Message);
                    }

                    try
                    {
                        // One try wraps the whole loop, so a single placeholder without a text
                        // frame stops the remaining ones and leaves this step out of the report.
                        foreach (dynamic shape in master.Shapes.Placeholders)
                        {
                            // Placeholder types 1 and 3 (title, centred title) are the title kinds
                            // and get the heading font and primary colour; every other placeholder
                            // gets the body font and text colour.
                            int type = (int)shape.PlaceholderFormat.Type;
                            dynamic font = shape.TextFrame.TextRange.Font;
                            if (type == 1 || type == 3)
                            {
                                font.Name = fontH;
                                font.Color.RGB = primary;
                                // -1 is Office's true value; only master titles are made bold, and
                                // the layout loop below leaves the bold setting alone.
                                font.Bold = -1;
                            }
                            else
                            {
                                font.Name = fontB;
                                font.Color.RGB = textColor;
                            }
                        }
                        report.Add("плейсхолдеры мастера");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("apply_brand master placeholders: " + ex.Message);
                    }

                    try
                    {
                        foreach (dynamic layout in master.CustomLayouts)
                        {
                            foreach (dynamic shape in layout.Shapes.Placeholders)
                            {
                                // Unlike the master loop, each layout placeholder has its own
                                // empty catch, so a failing one is skipped silently and the layout
                                // step is still reported.
                                try
                                {
                                    int type = (int)shape.PlaceholderFormat.Type;
                                    dynamic font = shape.TextFrame.TextRange.Font;
                                    if (type == 1 || type == 3)
                                    {
                                        font.Name = fontH;
                                        font.Color.RGB = primary;
                                    }
                                    else
                                    {
                                        font.Name = fontB;
                                        font.Color.RGB = textColor;
                                    }
                                }
                                catch { }
                            }
                        }
                        report.Add("макеты слайдов");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("apply_brand layouts: " + ex.Message);
                    }

                    // When no logo path is configured the logo step is skipped without any report
                    // entry or log line.
                    if (addLogo && logo != null)
                    {
                        try
                        {
                            // The logo is found by shape name, so calling this again does not
                            // stack a second copy on the master.
                            bool hasLogo = false;
                            foreach (dynamic shape in master.Shapes)
                            {
                                try
                                {
                                    if ((string)shape.Name == "DeepSeekBrandLogo")
                                    {
                                        hasLogo = true;
                                        break;
                                    }
                                }
                                catch { }
                            }
                            if (!hasLogo)
                            {
                                double width = 110d;
                                // The logo is 110 points wide and ends 24 points from the right
                                // edge; on a 960-point slide its left edge is at 960 - 110 - 24 =
                                // 826.
                                double left = (double)pres.PageSetup.SlideWidth - width - 24d;
                                dynamic picture = master.Shapes.AddPicture(logo, 0, -1, left, 18f, (float)width, -1f);
                                // Naming the picture is what lets the search above find it on the
                                // next run.
                                picture.Name = "DeepSeekBrandLogo";
                                report.Add("логотип на мастере");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("apply_brand logo: " + ex.Message);
                        }
                    }

                    // Existing slides are also changed directly, because text formatted on the
                    // slide itself does not follow the master.
                    int count = 0;
                    foreach (dynamic slide in pres.Slides)
                    {
                        try
                        {
                            string titleName = null;
                            try
                            {
                                // Reading Shapes.Title throws when a slide has no title
                                // placeholder, which leaves titleName null so that only the
                                // placeholder type can mark a title.
                                titleName = (string)slide.Shapes.Title.Name;
                            }
                            catch { }

                            foreach (dynamic shape in slide.Shapes)
                            {
                                try
                                {
                                    // HasTextFrame and HasText report -1 for true, so shapes
                                    // without text, such as pictures or empty boxes, are left
                                    // unchanged.
                                    if ((int)shape.HasTextFrame != -1) continue;
                                    if ((int)shape.TextFrame.HasText != -1) continue;

                                    bool isTitle = false;
                                    try
                                    {
                                        int type = (int)shape.PlaceholderFormat.Type;
                                        isTitle = type == 1 || type == 3;
                                    }
                                    catch { }

                                    if (!isTitle && titleName != null)
                                    {
                                        try
                                        {
                                            // A shape whose placeholder type can't be read still
                                            // counts as the title if its name matches the slide's
                                            // title shape.
                                            isTitle = (string)shape.Name == titleName;
                                        }
                                        catch { }
                                    }

                                    dynamic font = shape.TextFrame.TextRange.Font;
                                    font.Name = isTitle ? fontH : fontB;
                                    font.Color.RGB = isTitle ? primary : textColor;
                                }
                                catch { }
                            }
                            // Shape failures are swallowed inside the loop, so the count includes
                            // every slide whose shapes could be enumerated, even if none of them
                            // changed.
                            count++;
                        }
                        catch { }
                    }
                    report.Add("слайдов приведено: " + count);
                    break;
                }
                case "Word":
                {
                    dynamic doc = ((dynamic)app).ActiveDocument;
                    // Sizes come from the fonts section under several accepted keys, with 16 and
                    // 11 points used when none are present.
                    double headingSize = Num(fonts, 16d, "headingSize", "headingsSize");
                    double bodySize = Num(fonts, 11d, "bodySize", "textSize");

                    try
                    {
                        // -2, -3 and -1 are Word's built-in style identifiers, used here instead
                        // of style names that change with the interface language.
                        dynamic heading1 = doc.Styles(-2);
                        heading1.Font.Name = fontH;
                        heading1.Font.Size = headingSize;
                        heading1.Font.Bold = -1;
                        heading1.Font.Color = primary;

                        dynamic heading2 = doc.Styles(-3);
                        heading2.Font.Name = fontH;
                        // Level two is four points smaller but never below 12: a 16-point heading
                        // gives 12, a 20-point heading gives 16, and 14 gives 10, which is raised
                        // to 12.
                        heading2.Font.Size = Math.Max(12d, headingSize - 4d);
                        heading2.Font.Bold = -1;
                        heading2.Font.Color = primary;

                        dynamic normal = doc.Styles(-1);
                        normal.Font.Name = fontB;
                        normal.Font.Size = bodySize;
                        report.Add("стили заголовков и текста");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("apply_brand word styles: " + ex.Message);
                    }

                    if (addLogo && logo != null)
                    {
                        try
                        {
                            dynamic header = doc.Sections(1).Headers(1);
                            // A logo goes into the first section's header only when that header
                            // has no inline pictures yet, so repeated runs do not add copies.
                            if ((int)header.Range.InlineShapes.Count == 0)
                            {
                                dynamic range = header.Range;
                                // Collapsing the range to its start places the picture before the
                                // existing header text instead of replacing that text.
                                range.Collapse(1);
                                // The picture is embedded rather than linked, so the document does
                                // not depend on the logo file staying in place.
                                doc.InlineShapes.AddPicture(logo, false, true, range);
                                report.Add("логотип в колонтитуле");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write("apply_brand word logo: " + ex.Message);
                        }
                    }
                    break;
                }
                case "Excel":
                {
                    dynamic workbook = ((dynamic)app).ActiveWorkbook;
                    try
                    {
                        // Changing the Normal style affects every cell that still uses it; cells
                        // with their own formatting are not changed, and no logo is added in
                        // Excel.
                        dynamic normalStyle = workbook.Styles("Normal");
                        normalStyle.Font.Name = fontB;
                        normalStyle.Font.Size = Num(fonts, 11d, "bodySize", "textSize");
                        report.Add("базовый шрифт книги");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("apply_brand excel: " + ex.Message);
                    }
                    break;
                }
                default:
                    // Any other host name changes nothing and returns an empty applied list.
                    break;
            }
            // The labels name only the steps that succeeded, and a profile without an organisation
            // gives an empty string rather than null.
            return new JObject
            {
                ["applied"] = report,
                ["organization"] = (string)profile["organization"] ?? ""
            };
        }
    }
}
