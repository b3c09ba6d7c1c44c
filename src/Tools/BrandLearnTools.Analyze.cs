/*
 * Reads the active Office document through late-bound COM and returns a JSON summary of its
 * formatting. For Word it gathers a body text sample, built-in style fonts, page margins, the
 * first section's header and footer, paragraph text colours and an image count. For PowerPoint it
 * gathers theme colours, theme fonts and slide size, and for Excel the Normal style font and the
 * application's standard font. Most probes sit in their own try/catch, so a failed probe only
 * drops its key, and any other host name yields an empty object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace DeepSeekAgent.Tools
{
    public static partial class BrandLearnTools
    {
        /// <summary>
        /// Reads of ActiveDocument, ActivePresentation with its Name and Slides, and ActiveWorkbook
        /// with its Name have no try/catch, so a failure there propagates to the caller instead of
        /// leaving a key out.
        /// </summary>
        private static JToken Analyze(dynamic app, string hostName)
        {
            var info = new JObject();

            if (hostName == "Word")
            {
                dynamic doc = app.ActiveDocument;

                // Body text sample
                try
                {
                    // Subtracting 1 from Content.End leaves out the final paragraph mark, and the
                    // sample is capped at 1200 characters; a 500-character document gives the
                    // range 0..499, while an empty one gives end 0 and no body_start key.
                    int end = Math.Min((int)doc.Content.End - 1, 1200);
                    if (end > 0) info["body_start"] = Clean((string)doc.Range(0, end).Text);
                }
                catch { }

                // Key styles
                var styles = new JObject();
                // The negative numbers are Word's built-in style identifiers for Normal, Heading 1
                // and Heading 2, so the lookup does not depend on the localized style names.
                foreach (var kv in new[] { new KeyValuePair<string, int>("normal", -1),
                                            new KeyValuePair<string, int>("heading1", -2),
                                            new KeyValuePair<string, int>("heading2", -3) })
                {
                    try
                    {
                        dynamic s = doc.Styles(kv.Value);
                        var si = new JObject();
                        si["font"] = (string)s.Font.Name;
                        si["size"] = (double)s.Font.Size;
                        // Word reports bold as -1 for true, so any nonzero value is treated as
                        // bold.
                        si["bold"] = (int)s.Font.Bold != 0;
                        si["color"] = BgrToHex((int)s.Font.Color);
                        styles[kv.Key] = si;
                    }
                    catch { }
                }
                info["styles"] = styles;

                // Page setup
                try
                {
                    dynamic ps = doc.PageSetup;
                    var page = new JObject();
                    // Margins are in points, rounded to one decimal place.
                    page["topMargin"]    = Math.Round((double)ps.TopMargin, 1);
                    page["bottomMargin"] = Math.Round((double)ps.BottomMargin, 1);
                    page["leftMargin"]   = Math.Round((double)ps.LeftMargin, 1);
                    page["rightMargin"]  = Math.Round((double)ps.RightMargin, 1);
                    // Value 1 is Word's landscape constant, and every other value is reported as
                    // portrait.
                    page["orientation"]  = ((int)ps.Orientation == 1) ? "landscape" : "portrait";
                    info["page"] = page;
                }
                catch { }

                // Header & footer
                try
                {
                    // Index 1 is the primary header and footer of the first section only, so
                    // first-page or even-page variants and later sections are not read.
                    dynamic hdr = doc.Sections(1).Headers(1);
                    dynamic ftr = doc.Sections(1).Footers(1);
                    var hd = new JObject();
                    hd["text"]   = Clean((string)hdr.Range.Text);
                    hd["images"] = (int)hdr.Range.InlineShapes.Count;
                    info["header"] = hd;
                    var fd = new JObject();
                    fd["text"]   = Clean((string)ftr.Range.Text);
                    fd["images"] = (int)ftr.Range.InlineShapes.Count;
                    info["footer"] = fd;
                }
                catch { }

                // Top text colours
                var textColors = new JArray();
                try
                {
                    int pc = 0;
                    foreach (dynamic para in doc.Paragraphs)
                    {
                        // Only the first 40 paragraphs are scanned, because the pre-increment
                        // breaks on the 41st iteration before anything is read.
                        if (++pc > 40) break;
                        int color = (int)para.Range.Font.Color;
                        // Black (0) is skipped, and so are negative values such as Word's
                        // automatic colour.
                        if (color != 0 && color >= 0)
                        {
                            string hex = BgrToHex(color);
                            // Duplicates are detected by searching the array's serialized text for
                            // the hex string, so each colour appears once, in first-seen order.
                            if (!textColors.ToString().Contains(hex))
                                textColors.Add(hex);
                        }
                    }
                }
                catch { }
                info["text_colors"] = textColors;

                // Images count
                info["images_in_body"] = SafeCount(() => (int)doc.InlineShapes.Count)
                                       + SafeCount(() => (int)doc.Shapes.Count);
            }
            else if (hostName == "PowerPoint")
            {
                dynamic pres = app.ActivePresentation;
                info["presentation"] = (string)pres.Name;
                info["slide_count"]  = (int)pres.Slides.Count;

                // Theme colors
                try
                {
                    dynamic master = pres.SlideMaster;
                    dynamic colors = master.Theme.ThemeColorScheme;
                    var tc = new JObject();
                    // The order follows the theme colour scheme's 1-based indices, which is why
                    // the loop reads i + 1; a failed index only leaves out that name.
                    string[] names = { "dark1","light1","dark2","light2","accent1","accent2","accent3","accent4","accent5","accent6" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        try
                        {
                            int rgb = (int)colors.Colors(i + 1).RGB;
                            tc[names[i]] = BgrToHex(rgb);
                        }
                        catch { }
                    }
                    info["theme_colors"] = tc;
                }
                catch { }

                // Theme fonts
                try
                {
                    dynamic master = pres.SlideMaster;
                    dynamic fonts  = master.Theme.ThemeFontScheme;
                    var tf = new JObject();
                    // Index 1 selects the Latin-script font of each theme font set.
                    tf["major"] = (string)fonts.MajorFont(1).Name;
                    tf["minor"] = (string)fonts.MinorFont(1).Name;
                    info["theme_fonts"] = tf;
                }
                catch { }

                // Slide size
                try
                {
                    var sz = new JObject();
                    dynamic ps = pres.PageSetup;
                    // Slide dimensions are in points, rounded to whole numbers.
                    sz["width"]  = Math.Round((double)ps.SlideWidth, 0);
                    sz["height"] = Math.Round((double)ps.SlideHeight, 0);
                    info["slide_size"] = sz;
                }
                catch { }
            }
            else if (hostName == "Excel")
            {
                dynamic wb = app.ActiveWorkbook;
                info["workbook"] = (string)wb.Name;

                try
                {
                    dynamic normal = wb.Styles("Normal");
                    var ns = new JObject();
                    ns["font"] = (string)normal.Font.Name;
                    ns["size"] = (double)normal.Font.Size;
                    info["normal_style"] = ns;
                }
                catch { }

                // Standard font
                try
                {
                    // The value comes from the Excel application's StandardFont setting, not from
                    // the workbook, even though the key is named theme_font.
                    info["theme_font"] = (string)app.StandardFont;
                }
                catch { }
            }

            return info;
        }
    }
}
