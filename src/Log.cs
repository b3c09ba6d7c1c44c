using System;
using System.IO;
using System.Text;

namespace DeepSeekAgent
{
    /// <summary>
    /// Журнал надстройки: строки с отметкой времени в файле под LocalApplicationData\TriWord.
    /// Потокобезопасен, никогда не бросает исключений и не читает Config (его вызывает сам Config).
    /// </summary>
    public static class Log
    {
        static readonly object _lock = new object();

        public static string LogPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TriWord", "triword.log");
            }
        }

        public static void Write(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" +
                    System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + message + Environment.NewLine;
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                    File.AppendAllText(LogPath, line, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public static void Error(string where, Exception ex)
        {
            Write("ОШИБКА " + where + ": " + ex);
        }
    }
}
