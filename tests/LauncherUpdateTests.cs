/*
 * Tests the launcher's self-update: catalogs are authenticated against the public key and a cached
 * trusted catalog, a newer launcher is staged from a served TestSite, and Replace swaps an
 * installed EXE while checking versions and hashes. Catalogs are signed through Site.Sign, and the
 * launcher assembly itself is the published release.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BRITENEX
{
    public class LauncherUpdateTests
    {
        /// <summary>
        /// The launcher assembly's own file is both the EXE published as the release and the file
        /// that staged downloads are compared with.
        /// </summary>
        static readonly string Launcher = typeof(LauncherUpdate).Assembly.Location;

        static byte[] Signed(long sequence, long issuedAt, long expiresAt)
        {
            // Signs a minimal catalog with an empty server list. Only the sequence and the two
            // timestamps vary between cases.
            return Site.Sign(Encoding.UTF8.GetBytes("{\"schema\":1,\"sequence\":" + sequence + ",\"issuedAt\":" + issuedAt + ",\"expiresAt\":" + expiresAt + ",\"servers\":[]}"));
        }

        [Fact]
        public void CatalogsMustBeSignedCurrentAndNoOlderThanTheTrustedOne()
        {
            string key = UpdateTrust.PublicKey(), cache = Path.Combine(Path.GetTempPath(), "britenex-trusted-" + Guid.NewGuid().ToString("N") + ".json");
            long now = UpdateTrust.UnixTime();
            byte[] trusted = Signed(5, now - 60, now + 86400);
            // The catalog is authenticated and then remembered, so the cache holds sequence 5 for
            // every check below.
            UpdateTrust.Authenticate(trusted, key, cache);
            UpdateTrust.Remember(trusted, cache);
            try
            {
                // Authenticating the exact bytes that were remembered succeeds at the same
                // sequence.
                Assert.Equal(5, UpdateTrust.Authenticate(trusted, key, cache).sequence);
                CatalogEnvelope signed = Json.Parse<CatalogEnvelope>(Signed(6, now - 60, now + 86400)), other = Json.Parse<CatalogEnvelope>(Signed(7, now - 60, now + 86400));
                // The envelope pairs catalog 7's payload with catalog 6's signature, so the
                // signature no longer covers the payload.
                byte[] changed = Encoding.UTF8.GetBytes("{\"schema\":1,\"algorithm\":\"RSA-SHA256\",\"payload\":\"" + other.payload + "\",\"signature\":\"" + signed.signature + "\"}");
                // Refused, in order: mismatched signature; expired one second ago; issued eleven
                // minutes ahead; issued a minute ago but valid for 181 days; sequence 4, below the
                // trusted 5; sequence 5 again with a different issue time. Each must throw
                // InvalidDataException.
                foreach (byte[] refused in new[] { changed, Signed(6, now - 2 * 86400, now - 1), Signed(6, now + 11 * 60, now + 86400), Signed(6, now - 60, now - 60 + 181 * 86400), Signed(4, now - 60, now + 86400), Signed(5, now - 30, now + 86400) })
                    Assert.Throws<InvalidDataException>(() => UpdateTrust.Authenticate(refused, key, cache));
            }
            finally { File.Delete(cache); }
        }

        [Fact]
        public async Task UpdateTheLauncherDownloadsTheSignedExeAndReplacesAnOlderOne()
        {
            using (var site = new TestSite())
            using (var web = new WebTransport(site.Url))
            {
                site.Put("beta", "game/minecraft.jar", "beta");
                site.Put("industrial", "game/minecraft.jar", "industrial");
                site.Publish(Launcher);
                string folder = site.Combine("launcher"), cache = site.Combine("trusted-catalog.json");
                // The catalog's release has version Current, so it is not newer, and Prepare must
                // throw.
                await Assert.ThrowsAsync<InvalidDataException>(() => LauncherUpdate.Prepare(web, folder, UpdateTrust.PublicKey(), cache, LauncherUpdate.Current, null, CancellationToken.None));
                long done = 0;
                string staged = await LauncherUpdate.Prepare(web, folder, UpdateTrust.PublicKey(), cache, new Version(1, 2, 2, 0), n => done += n, CancellationToken.None);
                Assert.Equal(new FileInfo(Launcher).Length, done);
                Assert.Equal(Updater.Hash(Launcher), Updater.Hash(staged));

                // The helper reads the release from the catalog staged beside the new EXE.
                LauncherRelease release = UpdateTrust.Verify(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(staged), "catalog.signed.json")), UpdateTrust.PublicKey(), true).launcher;
                string old = site.Combine("BRITENEX-Launcher.exe");
                // The test assembly serves as the old installed EXE, so its hash differs from the
                // release's.
                File.Copy(typeof(LauncherUpdateTests).Assembly.Location, old);
                string oldHash = Updater.Hash(old);
                // Replace returns the path of a backup that holds the old bytes, and old now holds
                // the release.
                string backup = LauncherUpdate.Replace(staged, old, release, oldHash);
                Assert.Equal(release.sha256, Updater.Hash(old));
                Assert.Equal(oldHash, Updater.Hash(backup));
            }
        }

        [Fact]
        public void LauncherUpdatesOnlyMoveForwardToAnUnchangedExe()
        {
            // The three-, two- and one-part version strings must each throw InvalidDataException,
            // although each is above 1.0.0.0.
            foreach (string version in new[] { "1.2.4", "1.2", "2" })
                Assert.Throws<InvalidDataException>(() => LauncherUpdate.Newer(new LauncherRelease { version = version, sha256 = new string('a', 64), size = 4096 }, new Version(1, 0, 0, 0)));
            var release = new LauncherRelease { version = LauncherUpdate.Current.ToString(), sha256 = Updater.Hash(Launcher), size = new FileInfo(Launcher).Length };
            string folder = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string old = Path.Combine(folder, "old.exe"), same = Path.Combine(folder, "same.exe");
                File.Copy(typeof(LauncherUpdateTests).Assembly.Location, old);
                File.Copy(Launcher, same);
                // An expected old hash that does not match old.exe gives IOException, and the last
                // assert shows old.exe left unchanged.
                Assert.Throws<IOException>(() => LauncherUpdate.Replace(Launcher, old, release, new string('0', 64)));
                // same.exe already equals the release, so Replace must refuse with
                // InvalidDataException.
                Assert.Throws<InvalidDataException>(() => LauncherUpdate.Replace(Launcher, same, release, Updater.Hash(same)));
                Assert.Equal(Updater.Hash(typeof(LauncherUpdateTests).Assembly.Location), Updater.Hash(old));
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
