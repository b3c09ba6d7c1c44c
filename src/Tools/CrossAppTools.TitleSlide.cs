/*
 * Fills in and styles a PowerPoint title slide through late-bound calls: the title, then a
 * subtitle or the joined bullets, then an accent bar and an optional logo, each in its own try
 * block so one failed step doesn't stop the rest.
 */
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    /// <summary>
    /// 跨应用自动化工具（需要安装完整的 Office 软件）
    /// </summary>
    public static partial class CrossAppTools
    {
        /// <summary>
        /// 设置标题页样式：标题、副标题、强调色条和 Logo
        /// </summary>
        private static void StyleTitleSlide(object sl, JObject s, Style st)
        {
            dynamic slide = sl;

            // 标题
            try
            {
                dynamic title = slide.Shapes.Title.TextFrame.TextRange;
                // A missing or null title writes an empty string, which clears the placeholder.
                title.Text = (string)s["title"] ?? "";
                title.Font.Name = st.HeadFont;
                title.Font.Size = 40;
                title.Font.Color.RGB = st.Dark;
            }
            catch
            {
            }

            // 副标题（无副标题时使用要点列表）
            try
            {
                string subtitle = (string)s["subtitle"];
                // Bullets are used only when "subtitle" is absent or null; an empty subtitle skips
                // both.
                if (subtitle == null)
                {
                    JArray bullets = s["bullets"] as JArray;
                    if (bullets != null && bullets.Count > 0)
                    {
                        // PowerPoint splits paragraphs on "\r", so ["A","B"] gives two lines.
                        subtitle = string.Join("\r", bullets.ToObject<string[]>());
                    }
                }
                if (!string.IsNullOrWhiteSpace(subtitle))
                {
                    dynamic body = slide.Shapes.Placeholders(2).TextFrame.TextRange;
                    body.Text = subtitle;
                    body.Font.Name = st.BodyFont;
                    body.Font.Size = 20;
                    body.Font.Color.RGB = st.Muted;
                }
            }
            catch
            {
            }

            // 强调色条
            try
            {
                // Places a 200 by 5 point bar at left 60, top 330.
                dynamic bar = slide.Shapes.AddShape(1, 60, 330, 200, 5);
                bar.Fill.ForeColor.RGB = st.Accent;
                bar.Line.Visible = 0;
            }
            catch
            {
            }

            // Logo
            try
            {
                if (!string.IsNullOrWhiteSpace(st.LogoPath))
                {
                    // Embeds the image rather than linking it, as a 60-point square at left 840,
                    // top 460.
                    slide.Shapes.AddPicture(st.LogoPath, 0, -1, 840, 460, 60, 60);
                }
            }
            catch
            {
            }
        }
    }
}
