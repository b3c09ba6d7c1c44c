/*
 * Adds a bulleted text box to a slide through late-bound COM calls, styled with the body font and
 * dark colour taken from the given Style.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent.Tools
{
    public static partial class CrossAppTools
    {
        private static void AddBullets(object sl, JArray bullets, Style st)
        {
            try
            {
                dynamic tb = ((dynamic)sl).Shapes.AddTextbox(1, 60, 130, 840, 370);
                dynamic tf = tb.TextFrame;
                dynamic tr = tf.TextRange;
                tr.Text = string.Join("\r", bullets.ToObject<string[]>());   // каждый пункт — отдельный абзац
                tr.Font.Size = 20; tr.Font.Name = st.BodyFont; tr.Font.Color.RGB = st.Dark;
                dynamic pf = tr.ParagraphFormat;
                pf.SpaceAfter = 10; pf.Bullet.Visible = -1; pf.Bullet.Character = 8226; // маркер "•"
                // Word wrap on and auto-size off keep the box at its fixed 840 by 370 size however
                // many bullets are added.
                tf.WordWrap = -1; tf.AutoSize = 0;
            }
            catch
            {
            }
        }
    }
}
