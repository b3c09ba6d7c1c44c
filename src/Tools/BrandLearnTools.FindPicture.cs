/*
 * Locates a picture already placed in the active Office document so it can be adjusted, branching
 * on the host name. Each branch follows a fixed search order and returns the first matching shape
 * object. An unknown host, no match or any thrown error gives null, and thrown errors are logged.
 */
using System;
using System.Drawing.Imaging;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// AI 自学习工具 - 让 AI 调用、调整已插入的 Logo 图片
    /// </summary>
    public static partial class BrandLearnTools
    {
        /// <summary>查找 Logo 图片（页眉 / 正文 / 母版 / 工作表）</summary>
        private static dynamic FindPicture(dynamic app, string hostName, string prefer)
        {
            try
            {
                switch (hostName)
                {
                    case "Word":
                        var doc = app.ActiveDocument;
                        // Unless the caller prefers "body", the first section's first header is
                        // tried before the body, with inline pictures checked before floating
                        // ones.
                        if (prefer != "body")
                        {
                            var headerRange = doc.Sections(1).Headers(1).Range;
                            if ((int)headerRange.InlineShapes.Count > 0)
                                return headerRange.InlineShapes(1);
                            // 尝试 Shapes（浮动图片）
                            try
                            {
                                // Errors while enumerating header shapes are swallowed so the
                                // search still moves on to the body.
                                foreach (var s in doc.Sections(1).Headers(1).Shapes)
                                    if ((int)s.Type == 13 || (int)s.Type == 11) return s;
                            }
                            catch { }
                        }
                        if ((int)doc.InlineShapes.Count > 0) return doc.InlineShapes(1);
                        foreach (var sh in doc.Shapes)
                            if ((int)sh.Type == 13 || (int)sh.Type == 11) return sh;
                        // This header check can only succeed when prefer is "body", because
                        // otherwise the same header inline shapes were already checked above.
                        var fallbackRange = doc.Sections(1).Headers(1).Range;
                        if ((int)fallbackRange.InlineShapes.Count > 0)
                            return fallbackRange.InlineShapes(1);
                        break;
                    case "PowerPoint":
                        var pres = app.ActivePresentation;
                        // Slides are scanned in order before the slide master, so a picture on any
                        // slide is returned before one on the master. Only type 13 matches here,
                        // not 11.
                        foreach (dynamic slide in pres.Slides)
                            foreach (var sp in slide.Shapes)
                                if ((int)sp.Type == 13) return sp;
                        try
                        {
                            foreach (var shape in pres.SlideMaster.Shapes)
                                if ((int)shape.Type == 13) return shape;
                        }
                        catch { }
                        break;
                    case "Excel":
                        var ws = app.ActiveSheet;
                        // Only the active worksheet is searched.
                        foreach (var sh in ws.Shapes)
                            if ((int)sh.Type == 13) return sh;
                        break;
                }
            }
            catch (Exception ex)
            {
                // After logging, control falls through to the null return.
                Log.Error("FindPicture", ex);
            }
            return null;
        }
    }
}
