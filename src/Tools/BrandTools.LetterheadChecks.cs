using System;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows;  // PresentationCore for WPF rendering
using System.Windows.Controls;
using WpfMedia = System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// Branded document workbench.
    /// </summary>
    public static partial class BrandTools
    {
        #region helpers

        private static bool PartHasLetterhead(dynamic part)
        {
            try
            {
                // The part's own shapes: HeaderFooter.Shapes holds those of every header and footer.
                foreach (dynamic s in part.Range.ShapeRange)
                    if (((string)(s.Name ?? "")).StartsWith("TriWordLetterhead")) return true;
            } catch { }
            return false;
        }

        private static bool IsBlank(dynamic doc)
        {
            try
            {
                // An empty document's main story ends at 1 (just the final paragraph mark), so
                // anything past 2 counts as typed content.
                if ((int)doc.Content.End > 2) return false;
                if ((int)doc.InlineShapes.Count > 0 || (int)doc.Shapes.Count > 0) return false;
                dynamic sec = doc.Sections(1);
                // Header and footer indexes 1 to 3 cover the primary, first-page and even-page
                // variants; only the first section is checked.
                for (int s = 1; s <= 3; s++)
                {
                    if (StoryBlocksAuto(sec.Headers(s))) return false;
                    if (StoryBlocksAuto(sec.Footers(s))) return false;
                }
                return true;
            } catch { return false; }
        }

        /// <summary>Does THIS particular header/footer part have real content?</summary>
        private static bool StoryBlocksAuto(dynamic part)
        {
            try
            {
                dynamic r = part.Range;
                if ((int)r.InlineShapes.Count > 0) return true;
                // Shapes is read in its own try so a failure there still lets the text check run.
                try { if ((int)part.Range.ShapeRange.Count > 0) return true; } catch { }
                // Up to 20 characters of text are tolerated, so short automatic text such as a
                // page number does not count as content.
                if (((string)(r.Text ?? "")).Trim().Length > 20) return true;
            } catch { }
            return false;
        }
        #endregion
    }
}
