/*
 * Reports whether a dynamically accessed document part has non-blank text, inline shapes or a
 * shape range, and treats any failed property access as empty.
 */
using System;
using System.Windows.Forms;

namespace DeepSeekAgent.Tools
{
    public static partial class BrandTools
    {
        private static bool StoryHasContent(dynamic part)
        {
            try
            {
                dynamic r = part.Range;
                if (!string.IsNullOrWhiteSpace((string)r.Text)) return true;
                if ((int)r.InlineShapes.Count > 0) return true;
                try { if ((int)part.Range.ShapeRange.Count > 0) return true; } catch { }
            }
            catch { }
            // Reached when every check finds nothing or a lookup throws.
            return false;
        }
    }
}
