using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DeepSeekAgent
{
    /// <summary>
    /// Client-side auto-update.
    ///
    /// Flow: at most once per <see cref="CheckEvery"/> we fetch a manifest, and
    /// if the server carries a newer version it becomes <see cref="Pending"/>.
    /// The installer is then downloaded, its SHA-256 verified against the
    /// manifest, and it is started silently.
    /// </summary>
    public static class Updater
    {
        /// <summary>Anti-hammer window. Every launch checks at most this often.</summary>
        static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

        /// <summary>Update available but not yet installed, if any.</summary>
        public static UpdateInfo Pending { get; private set; }

        static string StateDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TriWord");

        static string CachePath => Path.Combine(StateDir, "update-check.json");
        static string DownloadDir => Path.Combine(StateDir, "update");

        /// <summary>
        /// Where to look. An explicit <c>update_url</c> wins; otherwise it is
        /// derived from the API root.
        /// </summary>
        public static string ManifestUrl(Config cfg)
        {
            if (!string.IsNullOrWhiteSpace(cfg.UpdateUrl)) return cfg.UpdateUrl.Trim();

            string api = cfg.ApiRoot;
            // With neither update_url nor an API root this returns empty, and CheckAsync then
            // returns null without any request.
            return string.IsNullOrWhiteSpace(api) ? "" : api + "/update/manifest.json";
        }

        /// <summary>
        /// Look for a newer version. Answers from the cache for
        /// <see cref="CheckEvery"/> unless <paramref name="force"/> is set.
        /// Returns the update if one is available, otherwise <c>null</c>.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(Config cfg, bool force, CancellationToken ct)
        {
            // With auto-update off, Pending is left as it was.
            if (!cfg.AutoUpdate) return null;

            try
            {
                // With force the cache is skipped entirely. Otherwise a cached manifest younger
                // than CheckEvery is used without any network call.
                JObject manifest = force ? null : ReadCache();

                if (manifest == null)
                {
                    string url = ManifestUrl(cfg);
                    if (string.IsNullOrEmpty(url)) return null;

                    string probe = "?v=" + Uri.EscapeDataString(Licensing.ClientVersion)
                                 + "&edition=" + Config.Edition;

                    var resp = await DeepSeekClient.Http.GetAsync(url + probe, ct).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        Log.Write("Проверка обновления: " + (int)resp.StatusCode + " от " + url);
                        return null;
                    }

                    byte[] raw = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    manifest = JObject.Parse(System.Text.Encoding.UTF8.GetString(raw));
                    WriteCache(manifest);
                }

                string offered = (string)manifest["version"] ?? "";
                // An empty or non-numeric offered version parses to all zeros, so it never counts
                // as newer than an installed version with a nonzero part.
                if (Compare(offered, Licensing.ClientVersion) <= 0)
                {
                    // Pending is cleared here so that an update already installed stops being
                    // offered.
                    Pending = null;
                    return null;
                }

                var info = new UpdateInfo
                {
                    Version  = offered,
                    Url      = (string)manifest["url"] ?? "",
                    Sha256   = ((string)manifest["sha256"] ?? "").Trim().ToLowerInvariant(),
                    Size     = (long?)manifest["size"] ?? 0,
                    Notes    = (string)manifest["notes"] ?? "",
                    Released = (string)manifest["released"] ?? ""
                };

                if (info.Url.Length == 0 || info.Sha256.Length == 0)
                {
                    Log.Write("Манифест обновления без url или sha256 — игнорируем");
                    return null;
                }

                Log.Write("Доступно обновление " + info.Version + " (установлена " + Licensing.ClientVersion + ")");
                Pending = info;
                return info;
            }
            catch (Exception ex)
            {
                // An unreachable update server must never break the product.
                Log.Write("Проверка обновления не удалась: " + ex.GetType().Name + " " + ex.Message);
                // This also swallows cancellation and JSON parse errors, so callers only ever see
                // null, never an exception.
                return null;
            }
        }

        /// <summary>
        /// Download the installer to the per-user data folder, verify its
        /// SHA-256, and return the local path. Reports integer percent via
        /// <paramref name="onProgress"/> (may be null).
        /// </summary>
        public static async Task<string> DownloadAsync(UpdateInfo info, Action<int> onProgress, CancellationToken ct)
        {
            Directory.CreateDirectory(DownloadDir);

            string baseDir = Path.GetFullPath(DownloadDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(DownloadDir, "TriWord-Setup-" + info.Version + ".exe"));
            string targetDir = (Path.GetDirectoryName(target) ?? "")
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // The version comes from the manifest and is part of the file name, so a version
            // containing separators or ".." could resolve outside DownloadDir. Only a target whose
            // parent is exactly DownloadDir (case-insensitive, trailing separators trimmed) is
            // accepted.
            if (!string.Equals(targetDir, baseDir, StringComparison.OrdinalIgnoreCase))
            {
                Log.Write("Недопустимая версия в манифесте обновления: " + info.Version);
                throw new InvalidOperationException(
                    "Недопустимая версия в манифесте обновления. Установка отменена.");
            }

            // A previous download that verifies is reused rather than refetched.
            if (File.Exists(target) && Sha256(target) == info.Sha256)
            {
                Log.Write("Установщик " + info.Version + " уже скачан");
                return target;
            }

            // The download goes to a ".part" file first, so the target name only ever holds a file
            // that passed the hash check below.
            string tmp = target + ".part";

            using (var resp = await DeepSeekClient.Http
                       .GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct)
                       .ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();

                // Content-Length wins; the manifest size is the fallback. When both are 0, no
                // progress is reported at all.
                long total = resp.Content.Headers.ContentLength ?? info.Size;
                using (var input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    long done = 0;
                    int last = -1;
                    int read;

                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        done += read;

                        if (total > 0)
                        {
                            // The multiplication is done in long, so large files do not overflow.
                            // For example, 40960 of 81920 bytes gives 50.
                            int pct = (int)(done * 100 / total);
                            // A callback fires only when the whole percent changes, not on every
                            // 80 KB chunk.
                            if (pct != last)
                            {
                                last = pct;
                                onProgress?.Invoke(pct);
                            }
                        }
                    }
                }
            }

            string got = Sha256(tmp);
            // Both sides are lowercase hex without dashes: Sha256 produces that form, and the
            // manifest value was trimmed and lowercased when UpdateInfo was built.
            if (got != info.Sha256)
            {
                try { File.Delete(tmp); } catch { }
                Log.Write("Хеш обновления не совпал: ждали " + info.Sha256 + ", получили " + got);
                throw new InvalidOperationException(
                    "Файл обновления повреждён или подменён (не совпала контрольная сумма). Установка отменена.");
            }

            // File.Move throws if the destination exists, so a stale unverified target is removed
            // first; if that delete fails, Move throws.
            if (File.Exists(target)) { try { File.Delete(target); } catch { } }
            File.Move(tmp, target);

            Log.Write("Установщик скачан и проверен: " + target);
            return target;
        }

        /// <summary>
        /// Launch the verified installer. If a plain start fails, retry with
        /// <c>runas</c> to get the UAC prompt; on Cancel we hand back
        /// <c>LaunchResult.NeedsAdmin</c>.
        /// </summary>
        public static LaunchResult Launch(string exePath)
        {
            string workDir = "";
            // The fallback to an empty string keeps setupLog and WorkingDirectory usable when the
            // directory cannot be taken from exePath.
            try { workDir = Path.GetDirectoryName(exePath) ?? ""; } catch { }

            // The installer log sits beside the installer, or in the temp folder when the
            // directory could not be determined.
            string setupLog = Path.Combine(
                workDir.Length > 0 ? workDir : Path.GetTempPath(),
                "setup.log");

            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = "/SILENT /UPDATE /NORESTART /LOG=\"" + setupLog + "\"",
                WorkingDirectory = workDir,
                UseShellExecute = true
            };

            // First attempt: a plain start. If the profile already allows it,
            // no prompt appears at all.
            try
            {
                Process.Start(psi);
                Log.Write("Установщик обновления запущен: " + exePath);
                return LaunchResult.Started;
            }
            catch (System.ComponentModel.Win32Exception wx) when (wx.NativeErrorCode == 1223)
            {
                Log.Write("Запрос прав администратора отклонён");
                return LaunchResult.NeedsAdmin;
            }
            catch (Exception firstEx)
            {
                // First attempt died for some other reason. Say what we saw —
                // a missing file and a bad working directory look identical
                // from the exception alone, so the log has to carry the facts.
                string cwd;
                // Reading the current directory can itself throw, so it is guarded to keep this
                // diagnostic from masking the first exception.
                try { cwd = System.Environment.CurrentDirectory; }
                catch (Exception e) { cwd = "недоступен: " + e.Message; }

                Log.Write("Обычный запуск не удался (" + firstEx.Message
                          + "); файл есть: " + File.Exists(exePath)
                          + ", рабочий каталог процесса: '" + cwd
                          + "'. Пробуем с runas");
            }

            // UAC path. This is the exact verb Explorer uses for "Run as
            // administrator", so the prompt is identical to a right-click run.
            var elevated = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = psi.Arguments,
                WorkingDirectory = workDir,
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                Process.Start(elevated);
                Log.Write("Установщик обновления запущен с runas: " + exePath);
                return LaunchResult.Started;
            }
            catch (System.ComponentModel.Win32Exception wx) when (wx.NativeErrorCode == 1223)
            {
                // The user dismissed the elevation prompt. Not a failure:
                // nothing was changed, the installed version still stands.
                Log.Write("Запрос прав администратора отклонён");
                return LaunchResult.NeedsAdmin;
            }
            catch (Exception ex)
            {
                Log.Error("Updater.Launch", ex);
                return LaunchResult.Failed;
            }
        }

        /// <summary>Directory the downloaded installer lives in.</summary>
        public static string DownloadFolder => DownloadDir;

        /// <summary>
        /// Returns 64 lowercase hex characters, the same form as the normalised manifest hash.
        /// </summary>
        static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Numeric comparison of dotted versions, so 2.12.0 > 2.9.0 — a plain
        /// string compare gets that wrong. Non-numeric trailing parts ignored.
        /// </summary>
        public static int Compare(string a, string b)
        {
            int[] pa = Parts(a), pb = Parts(b);
            // Missing trailing parts count as 0, so "2.1" equals "2.1.0". Example: "2.12.0"
            // against "2.9" compares 12 with 9 and returns 1.
            int len = Math.Max(pa.Length, pb.Length);

            for (int i = 0; i < len; i++)
            {
                int x = i < pa.Length ? pa[i] : 0;
                int y = i < pb.Length ? pb[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        static int[] Parts(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return new int[0];
            var segs = version.Trim().Split('.');
            var nums = new int[segs.Length];
            for (int i = 0; i < segs.Length; i++)
                nums[i] = int.TryParse(new string(TakeDigits(segs[i])), out int n) ? n : 0;
            return nums;
        }

        static char[] TakeDigits(string s)
        {
            var digits = new List<char>();
            foreach (char c in s) { if (!char.IsDigit(c)) break; digits.Add(c); }
            return digits.ToArray();
        }

        static JObject ReadCache()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                var state = JObject.Parse(File.ReadAllText(CachePath));
                var at = (DateTime?)state["checked_at"];
                // A missing or unreadable timestamp, or one older than CheckEvery, makes the cache
                // count as absent and forces a fresh fetch.
                if (at == null || DateTime.UtcNow - at.Value > CheckEvery) return null;
                return state["manifest"] as JObject;
            }
            catch { return null; }
        }

        static void WriteCache(JObject manifest)
        {
            try
            {
                Directory.CreateDirectory(StateDir);
                var state = new JObject
                {
                    ["checked_at"] = DateTime.UtcNow,
                    ["manifest"] = manifest
                };
                File.WriteAllText(CachePath, state.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch (Exception ex)
            {
                // A failed write is only logged. The check still succeeds, and the next launch
                // simply fetches again.
                Log.Write("Кэш проверки обновления: " + ex.Message);
            }
        }
    }
}
