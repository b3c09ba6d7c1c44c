/*
 * Resets a selection to body text, taking font name and dark colour from the given Style.
 */
namespace DeepSeekAgent.Tools
{
    public static partial class CrossAppTools
    {
        // 正文格式复位：字体、字号、取消加粗、主题深色文字、段后间距
        private static void ResetBodyFont(dynamic sel, Style st)
        {
            sel.Font.Name = st.BodyFont;
            sel.Font.Size = 11;
            // Zero turns bold off on the dynamic selection.
            sel.Font.Bold = 0;
            sel.Font.Color = st.Dark;
            sel.ParagraphFormat.SpaceAfter = 6;
        }
    }
}
