/*
 * Copies a source story's range into a destination story through the clipboard and, when only the
 * source had a letterhead, names the largest pasted shape; any exception is logged rather than
 * thrown.
 */
using System;

namespace DeepSeekAgent.Tools
{
    public static partial class BrandTools
    {
        private static void CopyStory(dynamic src, dynamic dst)
        {
            try
            {
                // Empty source stories are skipped, so the clipboard and destination stay
                // untouched.
                if (!StoryHasContent(src)) return;
                src.Range.Copy();
                dst.Range.Paste();
                if (PartHasLetterhead(src) && !PartHasLetterhead(dst))
                {
                    dynamic shape = null;
                    double maxArea = 0;
                    // Picks the shape with the largest width times height; shapes whose size
                    // cannot be read count as zero area.
                    foreach (dynamic s in dst.Range.ShapeRange)
                    {
                        double area = 0;
                        try { area = (double)s.Width * (double)s.Height; } catch { }
                        if (area > maxArea) { maxArea = area; shape = s; }
                    }
                    if (shape != null) { try { shape.Name = "TriWordLetterhead"; } catch { } }
                }
            }
            catch (Exception ex) { Log.Write("CopyStory: " + ex.Message); }
        }
    }
}
