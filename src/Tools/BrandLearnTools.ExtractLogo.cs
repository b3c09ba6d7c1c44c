using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;

namespace DeepSeekAgent.Tools
{
    /// <summary>Логотип из открытого документа (буфер обмена + сохранение в кэш)</summary>
    public static partial class BrandLearnTools
    {
        static JToken ExtractLogo(dynamic app, string hostName, string prefer, string saveAs = null)
        {
            string logoFile = SafeLogoName(saveAs);

        // 1-й приоритет: вытащить файл картинки прямо из пакета .docx (исходное качество,
        // без перерисовки), если документ был сохранён на диск в формате Word. The package only
        // knows its largest picture, so a caller's preference (header or body) skips this step.
            if (prefer == null)
            try
            {
                JToken fromPackage = ExtractFromPackage(app, hostName, logoFile);
                if (fromPackage != null) return fromPackage;
            }
            catch (Exception ex) { Log.Write("ExtractLogo.package: " + ex.Message); }

        // ── 2-й приоритет: картинка из документа → буфер → PNG ──────────
        dynamic sh = FindPicture(app, hostName, prefer);
        if (sh == null)
            throw new Exception("В документе не найдено ни одной картинки для логотипа.");

        bool copied = false;
        // A Word InlineShape is copied through its Range; shapes without a Range fall through to
        // Copy on the shape itself.
        try { sh.Range.Copy(); copied = true; } catch { }                  // Word: InlineShape
        if (!copied) { try { sh.Copy(); copied = true; } catch (Exception ex) { Log.Error("ExtractLogo.Copy", ex); } }
        if (!copied)
            throw new Exception("Не удалось скопировать картинку из документа.");

        // Буфер обмена может отдать картинку не сразу — повторяем несколько раз с паузой.
        Thread.Sleep(400);
        System.Drawing.Image img = null;
        for (int i = 0; i < 4 && img == null; i++)
        {
            // GetImage can throw while another process holds the clipboard, so an exception counts
            // as a miss and the loop retries.
            try { img = Clipboard.GetImage(); } catch { }
            if (img == null) Thread.Sleep(350);
        }

        // 3-й приоритет: если буфер не сработал — как у вордлиста, через временный HTML.
        if (img == null)
            img = ExtractViaTempHtml(app, hostName);

        if (img == null)
            throw new Exception("Не удалось получить картинку ни через буфер обмена, ни через временный экспорт.");

        Directory.CreateDirectory(Brand.CacheDir);
        string path = Path.Combine(Brand.CacheDir, logoFile);
        // The image is disposed right after saving, so the FromFile below opens the written file
        // without sharing a live Image object.
        using (img)
            img.Save(path, ImageFormat.Png);
        // Отмечаем локальные изменения бренда.
        Brand.MarkLocalChanges();

        var fi = new FileInfo(path);
        // Dimensions are read back from the saved file, so the reported size is that of the
        // written PNG rather than the clipboard image.
        using (var saved = System.Drawing.Image.FromFile(path))
            return new JObject {
                ["saved_to"] = path,
                ["width_px"] = saved.Width, ["height_px"] = saved.Height,
                ["size_bytes"] = fi.Length,
                ["note"] = "Пропиши \"logo\": \"" + logoFile + "\" в brand.json."
            };
        }

        /// <summary>Имя файла для логотипа: всегда с расширением .png
        /// (исходное расширение и путь отбрасываются, недопустимые символы заменяются на «_»).</summary>
        static string SafeLogoName(string saveAs)
        {
            if (string.IsNullOrWhiteSpace(saveAs)) return "logo.png";
            string name = Path.GetFileNameWithoutExtension(saveAs.Trim()); // убираем расширение и путь
            // Invalid characters are replaced only after the path and extension are stripped. For
            // example, "C:\\x\\my:logo.jpg" becomes "my_logo.png".
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // A name that ends up empty, such as for input ".png", falls back to "logo".
            return (name.Length == 0 ? "logo" : name) + ".png";
        }

        /// <summary>Достаёт файл картинки напрямую из пакета открытого .docx (исходное качество,
        /// без перерисовки). Возвращает null, если документ не сохранён на диск или название
        /// хоста/формат не подходит — тогда вызывающий код падает в обычный путь (буфер/HTML).</summary>
        static JToken ExtractFromPackage(dynamic app, string hostName, string logoFile)
        {
            if (hostName != "Word") return null; // у Excel/PowerPoint пакет устроен иначе

            dynamic doc = app.ActiveDocument;
            string fullPath = null;
            try
            {
                string p = (string)doc.Path;
                if (!string.IsNullOrEmpty(p)) fullPath = Path.Combine(p, (string)doc.Name);
            }
            catch { }

            // An unsaved document has an empty Path, so there is nothing on disk to read and the
            // clipboard route takes over.
            if (fullPath == null || !File.Exists(fullPath)) return null;

            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            // Only Open XML extensions are zip packages; .doc and other formats fall back.
            if (ext != ".docx" && ext != ".docm" && ext != ".dotx" && ext != ".dotm") return null; // нет пакета

            string tmpRoot = Path.Combine(Path.GetTempPath(), "TriWord",
                "logo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpRoot);
            try
            {
                string tmpCopy = Path.Combine(tmpRoot, "doc.zip");
                // The package is read from a copy in a fresh temp folder, so the file Word holds open
                // is never opened directly, and concurrent calls never share paths.
                File.Copy(fullPath, tmpCopy, true);

                string bestPath = null; long bestArea = 0; int bestW = 0, bestH = 0; int found = 0;
                using (var zip = System.IO.Compression.ZipFile.OpenRead(tmpCopy))
                {
                    foreach (var entry in zip.Entries)
                    {
                        string fn = entry.FullName.ToLowerInvariant();
                        if (!fn.StartsWith("word/media/")) continue;
                        string ce = Path.GetExtension(fn);
                        if (ce != ".png" && ce != ".jpg" && ce != ".jpeg" && ce != ".gif" && ce != ".bmp") continue;
                        found++;
                        // Output names come from a counter, not the entry name, so media entries whose
                        // names differ only in letter case cannot overwrite each other.
                        string outPath = Path.Combine(tmpRoot, "m" + found + ce);
                        entry.ExtractToFile(outPath, true);
                        try
                        {
                            // Entries that System.Drawing cannot decode are skipped silently and still
                            // count in "found".
                            using (var im = System.Drawing.Image.FromFile(outPath))
                            {
                                // Width and height are multiplied as long so that large images cannot
                                // overflow int. The largest area wins, and on a tie the entry met
                                // first in the archive stays.
                                long area = (long)im.Width * im.Height;
                                if (area > bestArea) { bestArea = area; bestPath = outPath; bestW = im.Width; bestH = im.Height; }
                            }
                        }
                        catch { }
                    }
                }

                if (bestPath == null) return null; // картинок в пакете нет

                Directory.CreateDirectory(Brand.CacheDir);
                string path = Path.Combine(Brand.CacheDir, logoFile);
                using (var im = System.Drawing.Image.FromFile(bestPath))
                    im.Save(path, ImageFormat.Png);
                Brand.MarkLocalChanges();

                return new JObject {
                    ["saved_to"] = path,
                    ["width_px"] = bestW, ["height_px"] = bestH,
                    ["images_in_file"] = found,
                    ["source"] = "картинка взята из самого файла документа, исходное качество",
                    ["note"] = "Пропиши \"logo\": \"" + logoFile + "\" в brand.json." +
                        (found > 1 ? " В файле картинок несколько — взята самая большая; уточни у пользователя, что это именно логотип." : "")
                };
            }
            // The temp copy and the media taken from it go whatever the outcome; the logo is
            // already saved in the cache.
            finally { try { Directory.Delete(tmpRoot, true); } catch { } }
        }

        /// <summary>Резервный способ получить картинку (только Word): вставка буфера в новый
        /// документ, экспорт его во временный HTML и загрузка первого найденного файла картинки.</summary>
        static System.Drawing.Image ExtractViaTempHtml(dynamic app, string hostName)
        {
            if (hostName != "Word") return null;

            string tmpRoot = Path.Combine(Path.GetTempPath(), "DeepSeekAgent", "logo_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmpRoot);
                string tmpHtml = Path.Combine(tmpRoot, "tmp.html");
                dynamic document = app.Documents.Add();
                try
                {
                    document.Content.Paste();
                    // Format 8 writes the HTML plus its pictures into a folder next to tmp.html.
                    // The search below scans subfolders to find them.
                    document.SaveAs2(tmpHtml, 8 /* wdFormatHTML */);
                }
                finally
                {
                    // The document is closed without saving (0) even when paste or export fails,
                    // so no extra window is left open.
                    try { document.Close(0); } catch { }
                }
                foreach (string pat in new[] { "*.png", "*.jpg", "*.jpeg", "*.gif" })
                {
                    string[] files = Directory.GetFiles(tmpRoot, pat, SearchOption.AllDirectories);
                    // Patterns are tried in order, so a PNG is preferred over a JPEG or GIF.
                    // The picture is copied into memory, so its file is not locked and the
                    // temporary export can be removed.
                    if (files.Length > 0) using (var file = System.Drawing.Image.FromFile(files[0])) return new Bitmap(file);
                }
            }
            catch (Exception ex) { Log.Error("ExtractViaTempHtml", ex); }
            finally { try { Directory.Delete(tmpRoot, true); } catch { } }
            return null;
        }
    }
}
