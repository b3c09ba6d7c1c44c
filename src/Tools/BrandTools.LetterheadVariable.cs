using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class BrandTools
    {
        // Store the letterhead template path and the page margins as document variables
        internal static void SetLetterheadVariable(dynamic doc, string templatePath)
        {
            // The template path is written outside the try, so it is stored even when reading the
            // margins fails.
            SetVariable(doc, "TriWordLetterhead", templatePath);
            // Record the page margins (top;bottom;left;right) as a document variable
            try
            {
                dynamic ps = doc.PageSetup;
                // Invariant culture keeps the decimal point fixed regardless of locale, so a
                // margin of 72.5 points is stored as "72.5" in "72.5;72;90;90" rather than "72,5",
                // keeping the semicolon split unambiguous.
                string m = string.Join(";", new[] {
                    ((double)ps.TopMargin).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ((double)ps.BottomMargin).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ((double)ps.LeftMargin).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ((double)ps.RightMargin).ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                SetVariable(doc, "TriWordMargins", m);
            }
            catch (Exception ex) { Log.Write("SetLetterheadVariable.margins: " + ex.Message); }
        }

        // Safe SetVariable - creates or updates a document variable
        static void SetVariable(dynamic doc, string name, string value)
        {
            try
            {
                // Word's Add throws when the name already exists, so a failed Add falls through to
                // updating the existing variable's Value. If the update also fails, the error is
                // swallowed silently.
                doc.Variables.Add(name, value);
            }
            catch
            {
                // Variable already exists - update it
                try { doc.Variables(name).Value = value; } catch { }
            }
        }
    }
}
