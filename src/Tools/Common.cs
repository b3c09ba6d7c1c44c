/*
 * Helpers shared by tools: a colour conversion that hands off to ExcelTools.HexToBgr, and
 * ResolveImage, which downloads a URL through the shared DeepSeekClient.Http client into a new
 * temporary folder and returns the local file path.
 */
using System;
using System.IO;

namespace DeepSeekAgent.Tools
{
    /// <summary>Общие помощники инструментов.</summary>
    public static class Common
    {
        /// <summary>"#RRGGBB" → цвет Office (BGR).</summary>
        public static int HexToBgr(string hex) { return ExcelTools.HexToBgr(hex); }

        /// <summary>Скачивает ссылку во временную папку через общий HttpClient и возвращает локальный путь.</summary>
        public static string ResolveImage(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) throw new Exception("Не задана ссылка.");
            var uri = new Uri(url.Trim());
            // The download blocks the calling thread until the whole response arrives; a
            // non-success status throws before anything is written.
            using (var resp = DeepSeekClient.Http.GetAsync(uri).GetAwaiter().GetResult())
            {
                resp.EnsureSuccessStatusCode();
                string name = Path.GetFileName(uri.LocalPath);
                if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) name = "download";
                // A new GUID folder for each download keeps files with the same name from
                // overwriting each other.
                string dir = Path.Combine(Path.GetTempPath(), "TriWord", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, name);
                File.WriteAllBytes(path, resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                Log.Write("download_file: " + url + " → " + path);
                return path;
            }
        }
    }
}
