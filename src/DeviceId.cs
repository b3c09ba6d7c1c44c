/*
 * Produces the device identifier that DeepSeekClient sends in the X-Device-Id header, and caches
 * it for the process. Current locks and calls Compute on the first read only. Compute takes the
 * registry MachineGuid, or a fallback key when that is missing. It appends "|" and the machine
 * name, hashes the result with SHA-256 and returns 64 lowercase hex characters. The fallback key
 * is a random GUID stored in a device.id file, so it stays the same across runs.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeepSeekAgent
{
    public static class DeviceId
    {
        static readonly object _lock = new object();
        static string _cached;

        /// <summary>
        /// Стабильный идентификатор этого Windows-устройства — для учёта
        /// числа устройств по лицензии. Строится как SHA-256 от
        /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid плюс имя компьютера.
        /// Если MachineGuid прочитать не удалось — запасной ключ в файле
        /// TriWord\device.id под %ProgramData% или %AppData%.
        /// </summary>
        public static string Current
        {
            get
            {
                lock (_lock)
                {
                    // The lock makes concurrent first reads compute once; every later read returns
                    // the same cached string.
                    if (_cached != null) return _cached;
                    _cached = Compute();
                    return _cached;
                }
            }
        }

        static string Compute()
        {
            string key = MachineGuid() ?? FallbackMachineKey();
            string salt = "";
            try { salt = Environment.MachineName ?? ""; } catch { }
            using (var sha = SHA256.Create())
            {
                // For example, key "abc" and machine name "PC1" hash the string "abc|PC1"; the 32
                // hash bytes become 64 hex characters.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(key + "|" + salt));
                var sb = new StringBuilder(64);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static string MachineGuid()
        {
            try
            {
                // The Registry64 view reads the 64-bit hive even from a 32-bit process, which
                // would otherwise be redirected to WOW6432Node.
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string g = key?.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(g)) return g.Trim();
                }
            }
            catch (Exception ex) { Log.Error("DeviceId.MachineGuid", ex); }
            // Null sends Compute to FallbackMachineKey.
            return null;
        }

        static string FallbackMachineKey()
        {
            // The machine-wide ProgramData folder is tried first, then per-user AppData; any
            // exception moves on to the next folder.
            foreach (var folder in new[] {
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.ApplicationData })
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(folder), "TriWord");
                    string file = Path.Combine(dir, "device.id");
                    if (File.Exists(file))
                    {
                        string existing = File.ReadAllText(file).Trim();
                        // Content shorter than 16 characters after trimming is replaced. A
                        // generated GUID in "N" format has 32 hex digits, so it passes this check
                        // on later runs.
                        if (existing.Length >= 16) return existing;
                    }
                    Directory.CreateDirectory(dir);
                    string gen = Guid.NewGuid().ToString("N");
                    File.WriteAllText(file, gen);
                    Log.Write("DeviceId: MachineGuid недоступен, создан запасной в " + file);
                    return gen;
                }
                catch (Exception ex) { Log.Error("DeviceId.Fallback " + folder, ex); }
            }
            // Reached only when both folders fail, so the hashed string becomes the machine name
            // twice, joined by "|".
            return Environment.MachineName ?? "unknown-device";
        }
    }
}
