/*
 * Runs the update, brand and publishing jobs through Updater, Brand, Config and the tool registry
 * against the Session's Portal server. Each case is set up by writing the server's files under
 * PortalData. The update test first calls the library directly, then goes through the page, where
 * the banner and install messages arrive over the bridge. The brand test shows how marked local
 * changes decide whether a refresh takes the server's profile.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using DeepSeekAgent;
using DeepSeekAgent.Tools;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TriWord.Tests
{
    /// <summary>The jobs that talk to the server, through the add-in's own classes, against the Portal stand-in.</summary>
    [Collection("office")]
    public class PortalTests
    {
        readonly Session _s;
        public PortalTests(Session s) { _s = s; }

        /// <summary>
        /// SHA-256 as lowercase hex without dashes, the form the manifest carries.
        /// </summary>
        static string Sha(byte[] b) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Writes update/manifest.json pointing at setup.exe on the test server, with the given
        /// version and hash; size is fixed at the test file's 300000 bytes.
        /// </summary>
        void Manifest(string version, string sha)
        {
            Directory.CreateDirectory(Path.Combine(_s.PortalData, "update"));
            File.WriteAllText(Path.Combine(_s.PortalData, "update", "manifest.json"), new JObject
            { ["version"] = version, ["url"] = _s.ApiRoot + "/update/setup.exe", ["sha256"] = sha, ["size"] = 300000 }.ToString());
        }

        [Fact]
        public void UpdateIsOfferedDownloadedAndCheckedAgainstItsHash()
        {
            byte[] setup = new byte[300000];
            // A fixed seed gives the same 300000 bytes on every run.
            new Random(1).NextBytes(setup);
            Directory.CreateDirectory(Path.Combine(_s.PortalData, "update"));
            File.WriteAllBytes(Path.Combine(_s.PortalData, "update", "setup.exe"), setup);

            Manifest(Licensing.ClientVersion, Sha(setup));
            // A manifest at the running version offers nothing, so CheckAsync returns null.
            Assert.Null(Updater.CheckAsync(Config.Load(), true, CancellationToken.None).Result);

            // A higher version with an all-zero hash is offered, but its download must fail the
            // hash check.
            Manifest("99.0", new string('0', 64));
            var info = Updater.CheckAsync(Config.Load(), true, CancellationToken.None).Result;
            Assert.NotNull(info);
            var ex = Assert.ThrowsAny<Exception>(() => Updater.DownloadAsync(info, null, CancellationToken.None).GetAwaiter().GetResult());
            Assert.Contains("повреждён", ex.Message);

            // Same version with the real hash, so this download completes.
            Manifest(info.Version, Sha(setup));
            info = Updater.CheckAsync(Config.Load(), true, CancellationToken.None).Result;
            int last = -1;
            // The progress callback gets percentages, and the last call must be 100.
            string path = Updater.DownloadAsync(info, p => last = p, CancellationToken.None).Result;
            Assert.Equal(100, last);
            Assert.Equal(setup, File.ReadAllBytes(path));
            // Versions compare part by part as numbers: 12 > 9, though "2.12.0" sorts before
            // "2.9.0" as text.
            Assert.True(Updater.Compare("2.12.0", "2.9.0") > 0);

            // The page: the banner on ready, the install with its progress (downloaded anew).
            File.Delete(path);
            var page = new Bridge(_s.Start("Word"));
            page.Post(new JObject { ["type"] = "ready" });
            // On ready the page is told of version 99.0, which the manifest still holds.
            Assert.Equal("99.0", (string)page.WaitFor("update_available")["version"]);
            // Any update_state other than downloading or launching ends the install.
            bool ended(JObject m) => (string)m["type"] == "update_state" && (string)m["state"] != "downloading" && (string)m["state"] != "launching";
            page.Post(new JObject { ["type"] = "update_install" });
            // The file was deleted, so the install downloads it again, and its final state carries
            // the same path.
            Assert.Equal(path, (string)page.WaitFor(ended)["path"]);
            // Pressed again after the failed launch: the same download, not "busy".
            page.Post(new JObject { ["type"] = "update_install" });
            Assert.Equal(path, (string)page.WaitFor(ended)["path"]);
        }

        [Fact]
        public void BrandSyncAndPublish()
        {
            string kit = Path.Combine(_s.PortalData, "brand");
            Directory.CreateDirectory(kit);
            // The server's kit holds brand.json with an organisation and one rule, plus a file
            // whose name has a space and a #.
            File.WriteAllText(Path.Combine(kit, "brand.json"), new JObject { ["organization"] = "ООО Ромашка", ["rules"] = new JArray(new JObject { ["text"] = "Кегль 12" }) }.ToString());
            File.WriteAllText(Path.Combine(kit, "note #1.txt"), "заметка");
            // With no local changes marked, Sync copies the server's kit into Brand.CacheDir.
            Brand.ClearLocalChanges();
            Brand.Sync(Config.Load(), true);
            Assert.Equal("ООО Ромашка", (string)Brand.Profile["organization"]);
            Assert.Equal("заметка", File.ReadAllText(Path.Combine(Brand.CacheDir, "note #1.txt")));
            // The kit's rules reach the Word system prompt.
            Assert.Contains("Кегль 12", Prompt.Build("Word", Config.Load()));

            // publish_brand runs here without an application, so null is passed.
            var reg = ToolRegistry.ForHost("Word", null);
            // Without an admin token the error asks for one, and a wrong token gets 403 from the
            // server.
            Assert.Contains("админский токен", (string)JObject.Parse(reg.Execute("publish_brand", "{}"))["error"]);
            Config.PatchUser("adminToken", "wrong");
            Assert.Contains("403", (string)JObject.Parse(reg.Execute("publish_brand", "{}"))["error"]);
            Config.PatchUser("adminToken", Session.AdminToken);
            File.WriteAllText(Path.Combine(Brand.CacheDir, "rules #2.txt"), "правило");
            // A file added to the cache is uploaded, listed among the published names and written
            // into the kit on the server.
            Assert.Contains("rules #2.txt", JObject.Parse(reg.Execute("publish_brand", "{}"))["result"]["published"].ToString());
            Assert.Equal("правило", File.ReadAllText(Path.Combine(kit, "rules #2.txt")));

            // Another organisation name on the server: local unpublished changes keep theirs.
            File.WriteAllText(Path.Combine(kit, "brand.json"), new JObject { ["organization"] = "ООО Лютик" }.ToString());
            // Marked local changes keep the cached organisation on refresh; once they are cleared,
            // the server's new name comes through.
            Brand.MarkLocalChanges();
            Assert.Equal("ООО Ромашка", (string)JObject.Parse(reg.Execute("refresh_brand", "{}"))["result"]["organization"]);
            Brand.ClearLocalChanges();
            Assert.Equal("ООО Лютик", (string)JObject.Parse(reg.Execute("refresh_brand", "{}"))["result"]["organization"]);
        }
    }
}
