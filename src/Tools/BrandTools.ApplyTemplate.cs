/*
 * Applies a letterhead template's page layout, first-section headers and footers, styles and
 * sometimes its body to an open Word document through late-bound COM. The template is opened as a
 * hidden temporary document; page setup, styles and body each sit in their own try, so a failure
 * there is logged and later stages still run, and the temporary document is closed without saving
 * at the end.
 */
using System;
using Newtonsoft.Json;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Apply a corporate letterhead template (page setup, headers/footers,
    /// styles) to Word documents through COM automation.
    /// </summary>
    public static partial class BrandTools
    {
        private static void ApplyTemplateTo(dynamic app, dynamic target, string templatePath)
        {
            // Opens a new, non-visible document based on the template so its settings can be read
            // without touching the template file.
            dynamic tmpl = app.Documents.Add(templatePath, false, 0, false);
            try
            {
                dynamic templateSetup = tmpl.PageSetup;
                dynamic targetSetup = target.PageSetup;
                // One try covers all nine properties, so the first failing assignment skips every
                // property after it.
                try
                {
                    targetSetup.Orientation = (int)templateSetup.Orientation;
                    targetSetup.PageWidth = (double)templateSetup.PageWidth;
                    targetSetup.PageHeight = (double)templateSetup.PageHeight;
                    targetSetup.TopMargin = (double)templateSetup.TopMargin;
                    targetSetup.BottomMargin = (double)templateSetup.BottomMargin;
                    targetSetup.LeftMargin = (double)templateSetup.LeftMargin;
                    targetSetup.RightMargin = (double)templateSetup.RightMargin;
                    targetSetup.DifferentFirstPageHeaderFooter = (int)templateSetup.DifferentFirstPageHeaderFooter;
                    targetSetup.OddAndEvenPagesHeaderFooter = (int)templateSetup.OddAndEvenPagesHeaderFooter;
                }
                catch (Exception ex) { Log.Write("ApplyTemplateTo.PageSetup: " + ex.Message); }
                // Word header and footer indexes 1 to 3 are primary, first page and even pages;
                // only section 1 of each document is used.
                for (int i = 1; i <= 3; i++)
                {
                    CopyStory(tmpl.Sections(1).Headers(i), target.Sections(1).Headers(i));
                    CopyStory(tmpl.Sections(1).Footers(i), target.Sections(1).Footers(i));
                }
                try
                {
                    // The template must be attached before UpdateStyles, which pulls the attached
                    // template's styles into the document.
                    target.AttachedTemplate = templatePath;
                    target.UpdateStyles();
                }
                catch (Exception ex) { Log.Write("ApplyTemplateTo.Styles: " + ex.Message); }
                SetLetterheadVariable(target, templatePath);
                // Only when the template actually ships body content
                // (more than 2 characters) copy it over; otherwise keep the document's own body.
                try
                {
                    if ((int)tmpl.Content.End > 2)
                    {
                        // This goes through the system clipboard, and Paste replaces the target's
                        // entire content.
                        tmpl.Content.Copy();
                        target.Content.Paste();
                    }
                }
                catch (Exception ex) { Log.Write("ApplyTemplateTo.Body: " + ex.Message); }
            }
            finally
            {
                // Zero closes without saving; errors are swallowed so cleanup never hides an
                // exception raised above.
                try { tmpl.Close(0); } catch { }
            }
        }
    }
}
