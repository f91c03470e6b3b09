/*
 * Runs Updater end to end against a TestSite: first install and later updates, cancellation during
 * download, a corrupt stored object, recovery from an interrupted apply, tampered catalogs,
 * servers and manifests, and the manifest path rules. Installed publishes both worlds with three
 * industrial files. Update fetches a fresh catalog each time and updates the industrial client, so
 * republishing between calls is picked up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BRITENEX
{
    public class UpdateTests
    {
        /// <summary>
        /// Returns the number from Updater.Update; the asserts expect 3, then 0, then 1 across
        /// install and updates.
        /// </summary>
        static async Task<int> Update(TestSite site, string root, IProgress<UpdateProgress> progress = null, CancellationToken token = default(CancellationToken))
        {
            Updater updater = site.Updater();
            Catalog catalog = await updater.GetCatalog(token);
            return await updater.Update(catalog.servers.Single(s => s.id == "industrial"), root, progress ?? new Progress<UpdateProgress>(), token);
        }

        /// <summary>
        /// Industrial gets a jar, options.txt and a mod. The client root lies under
        /// clients/industrial and is not created here.
        /// </summary>
        static TestSite Installed(out string root)
        {
            var site = new TestSite();
            site.Put("beta", "game/minecraft.jar", "beta");
            site.Put("industrial", "game/minecraft.jar", "industrial 1");
            site.Put("industrial", "game/options.txt", "seed");
            site.Put("industrial", "game/mods/old.jar", "old mod");
            site.Publish();
            root = site.Combine("clients", "industrial");
            return site;
        }

        static void AssertVersionOne(string root)
        {
            Assert.Equal("industrial 1", File.ReadAllText(Path.Combine(root, "game", "minecraft.jar")));
            // The work folder must be gone after every finished, failed or recovered update.
            Assert.False(Directory.Exists(Path.Combine(root, ".britenex-work")));
        }

        [Fact]
        public async Task PlayInstallsTheClientThenKeepsItUpToDate()
        {
            string root;
            using (TestSite site = Installed(out root))
            {
                // The first run must install all three files, and a second run right after must
                // find nothing to do.
                Assert.Equal(3, await Update(site, root));
                Assert.Equal("old mod", File.ReadAllText(Path.Combine(root, "game", "mods", "old.jar")));
                Assert.Equal(0, await Update(site, root));

                // The player edits options.txt and adds a save; the site drops the mod and changes
                // the jar. The update must return 1, remove the mod, and keep both of the player's
                // files.
                File.WriteAllText(Path.Combine(root, "game", "options.txt"), "player's own");
                Directory.CreateDirectory(Path.Combine(root, "game", "saves"));
                File.WriteAllText(Path.Combine(root, "game", "saves", "level.dat"), "world");
                File.Delete(site.Combine("worlds", "industrial", "game", "mods", "old.jar"));
                site.Put("industrial", "game/minecraft.jar", "industrial 2");
                site.Publish();
                Assert.Equal(1, await Update(site, root));
                Assert.Equal("industrial 2", File.ReadAllText(Path.Combine(root, "game", "minecraft.jar")));
                Assert.False(File.Exists(Path.Combine(root, "game", "mods", "old.jar")));
                Assert.Equal("player's own", File.ReadAllText(Path.Combine(root, "game", "options.txt")));
                Assert.Equal("world", File.ReadAllText(Path.Combine(root, "game", "saves", "level.dat")));
            }
        }

        sealed class CancelOnDownload : IProgress<UpdateProgress>
        {
            public readonly CancellationTokenSource Source = new CancellationTokenSource();
            /// <summary>
            /// Report is called directly on this class, not through Progress&lt;T&gt;, so the
            /// cancel happens on the reporting thread at the moment the download starts.
            /// </summary>
            public void Report(UpdateProgress value) { if (value.Message == "Скачиваем обновление") Source.Cancel(); }
        }

        [Fact]
        public async Task CancelDuringTheDownloadLeavesTheClientAsItWas()
        {
            string root;
            using (TestSite site = Installed(out root))
            {
                await Update(site, root);
                // A jar of 1 << 20 = 1,048,576 characters replaces version one, so there is a real
                // download to cancel.
                site.Put("industrial", "game/minecraft.jar", new string('x', 1 << 20));
                site.Publish();
                var cancel = new CancelOnDownload();
                // ThrowsAny also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Update(site, root, cancel, cancel.Source.Token));
                AssertVersionOne(root);
            }
        }

        [Fact]
        public async Task CorruptObjectFailsTheUpdateAndRecoverRollsBackAnInterruptedApply()
        {
            string root;
            using (TestSite site = Installed(out root))
            {
                await Update(site, root);
                site.Put("industrial", "game/minecraft.jar", "industrial 2");
                site.Publish();
                // The stored object for "industrial 2" is overwritten with other content, so its
                // bytes no longer match the hash it is named by. The update must fail, name the
                // path and leave version one.
                File.WriteAllText(site.Combine("site", "launcher", "objects", Updater.Hash(Encoding.UTF8.GetBytes("industrial 2"))), "industrial X");
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => Update(site, root));
                Assert.Contains("game/minecraft.jar", error.Message);
                AssertVersionOne(root);

                // An apply interrupted after its journal: minecraft.jar replaced, new.jar added.
                string work = Path.Combine(root, ".britenex-work");
                Directory.CreateDirectory(Path.Combine(work, "backup", "game"));
                File.Move(Path.Combine(root, "game", "minecraft.jar"), Path.Combine(work, "backup", "game", "minecraft.jar"));
                File.WriteAllText(Path.Combine(root, "game", "minecraft.jar"), "industrial 2");
                File.WriteAllText(Path.Combine(root, "game", "new.jar"), "new");
                Json.Write(Path.Combine(work, "journal.json"), new Journal { moves = { new MoveEntry { path = "game/minecraft.jar", original = true }, new MoveEntry { path = "game/new.jar", original = false } } });
                // Recover must move the backup back, delete new.jar and remove the work folder.
                Updater.Recover(root);
                AssertVersionOne(root);
                Assert.False(File.Exists(Path.Combine(root, "game", "new.jar")));
            }
        }

        [Fact]
        public async Task OnlyTheSignedCatalogsServersAndManifestsAreAccepted()
        {
            string root;
            using (TestSite site = Installed(out root))
            {
                Updater updater = site.Updater();
                ServerInfo server = (await updater.GetCatalog(CancellationToken.None)).servers.Single(s => s.id == "industrial");
                var progress = new Progress<UpdateProgress>();
                // Every field but name is copied, so the entry no longer equals the catalog's and
                // must be refused.
                var unsigned = new ServerInfo { id = server.id, version = server.version, manifest = server.manifest, host = server.host, port = server.port };
                await Assert.ThrowsAsync<InvalidDataException>(() => updater.Update(unsigned, root, progress, CancellationToken.None));
                string version = server.version;
                server.version = "other";
                // A changed version is refused too; it is restored before the manifest test.
                await Assert.ThrowsAsync<InvalidDataException>(() => updater.Update(server, root, progress, CancellationToken.None));
                server.version = version;
                // Appending one space changes the manifest's bytes, so their hash no longer
                // matches the file name, and the error must mention "манифеста".
                File.AppendAllText(site.Combine("site", "launcher", "manifests", server.manifest + ".json"), " ");
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => updater.Update(server, root, progress, CancellationToken.None));
                Assert.Contains("манифеста", error.Message);

                string catalog = site.Combine("site", "launcher", "catalog.signed.json");
                string payload = Encoding.UTF8.GetString(Convert.FromBase64String(Json.Parse<CatalogEnvelope>(File.ReadAllBytes(catalog)).payload));
                // Three edits: a duplicate industrial id, another port, another host. Each is
                // re-signed properly but must still be refused with the same message.
                foreach (string changed in new[] { payload.Replace("\"id\":\"beta\"", "\"id\":\"industrial\""), payload.Replace("25565", "25567"), payload.Replace("play.game-server.example", "elsewhere.example") })
                {
                    Assert.NotEqual(payload, changed);
                    // Putting 1 in front of the sequence's digits raises it, for example 500 to
                    // 1500, so the catalog stays ahead of the trusted one and only the edited
                    // content decides the outcome.
                    File.WriteAllBytes(catalog, Site.Sign(Encoding.UTF8.GetBytes(changed.Replace("\"sequence\":", "\"sequence\":1"))));
                    var refused = await Assert.ThrowsAsync<InvalidDataException>(() => site.Updater().GetCatalog(CancellationToken.None));
                    Assert.Equal("Неподдерживаемый каталог серверов.", refused.Message);
                }
            }
        }

        static Manifest Manifest(params string[] paths)
        {
            // Every entry gets a hash of 64 'a' characters and size 1. Its mode comes from
            // Updater.Seed, so each entry is valid unless its path is not.
            return new Manifest { schema = 1, id = "beta", version = "1", files = paths.Select(p => new FileEntry { path = p, sha256 = new string('a', 64), size = 1, mode = Updater.Seed(p) ? "seed" : "managed" }).ToList() };
        }

        [Fact]
        public void ManifestsMayNotLeaveTheClientOrTouchPersonalFiles()
        {
            string root = Path.Combine(Path.GetTempPath(), "britenex-client");
            Updater.Validate(Manifest("game/minecraft.jar", "options.txt"), "beta", root);
            // Refused paths: one that climbs out through "..", a backslash, a drive-relative name,
            // the device name con, the work folder, and a save folder.
            foreach (string bad in new[] { "game/../../x.jar", "game\\x.jar", "c:x.jar", "game/con.txt", ".britenex-work/x", "saves/world/level.dat" })
                Assert.Throws<InvalidDataException>(() => Updater.Validate(Manifest("game/minecraft.jar", bad), "beta", root));
            // Two paths that differ only in letter case are refused.
            Assert.Throws<InvalidDataException>(() => Updater.Validate(Manifest("game/A.jar", "game/a.jar"), "beta", root));
            Manifest managedSeed = Manifest("options.txt");
            managedSeed.files[0].mode = "managed";
            // options.txt is a seed file, so marking it managed is refused.
            Assert.Throws<InvalidDataException>(() => Updater.Validate(managedSeed, "beta", root));
            // Nine files of 512 MiB each, 4608 MiB in all, must be refused.
            Manifest huge = Manifest(Enumerable.Range(0, 9).Select(i => "game/part" + i).ToArray());
            huge.files.ForEach(f => f.size = 512L * 1024 * 1024);
            Assert.Throws<InvalidDataException>(() => Updater.Validate(huge, "beta", root));
        }
    }
}
