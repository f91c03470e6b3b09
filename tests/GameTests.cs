/*
 * Tests the game-launch side against fixed expectations. The cases cover linking a client's stats
 * folder into the launcher's storage, preparing the bootstrap jar, the start command for each of
 * the two worlds, Windows-style argument quoting, refusal of bad start arguments, and how
 * GameExitState classifies an exit. Each test that touches disk works in a fresh GUID-named temp
 * folder and deletes it in finally, even when an assert fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BRITENEX
{
    public class GameTests
    {
        [Fact]
        public void PlayLinksTheStatsFolderToPermanentStorage()
        {
            // The GUID gives each run its own folder, so concurrent or repeated runs never share
            // files.
            string temp = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                string folder = Path.Combine(temp, "launcher"), root = Path.Combine(temp, "industrial");
                string stats = Path.Combine(root, PlayerStats.Relative("industrial"));
                Directory.CreateDirectory(stats);
                File.WriteAllText(Path.Combine(stats, "stats.dat"), "42 blocks");
                // Opening and disposing at once is enough: after the first Open, the stats folder
                // must count as linked and its file must be readable through the Storage folder.
                using (PlayerStats.Open(folder, "industrial", root)) { }
                Assert.True(PlayerStats.IsLinked(stats, folder, "industrial"));
                Assert.Equal("42 blocks", File.ReadAllText(Path.Combine(PlayerStats.Storage(folder, "industrial"), "stats.dat")));
                // A second Open on a folder that is already linked must keep the link and leave
                // the content readable at the client's own path.
                using (PlayerStats.Open(folder, "industrial", root)) { }
                Assert.True(PlayerStats.IsLinked(stats, folder, "industrial"));
                Assert.Equal("42 blocks", File.ReadAllText(Path.Combine(stats, "stats.dat")));
            }
            finally { Directory.Delete(temp, true); }
        }

        [Fact]
        public void StartTheGameThroughTheBootstrapWithEachClientsJava()
        {
            string temp = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N")), root = Path.Combine(temp, "beta");
            try
            {
                // Prepare must name the jar after its own hash and return the same path when
                // called again for the same folder.
                string bootstrap = GameBootstrap.Prepare(temp);
                Assert.Equal(Updater.Hash(bootstrap) + ".jar", Path.GetFileName(bootstrap));
                // The write time is moved back and then checked after the second Prepare, which
                // proves the existing jar was reused and not rewritten.
                File.SetLastWriteTimeUtc(bootstrap, new DateTime(2020, 1, 1));
                Assert.Equal(bootstrap, GameBootstrap.Prepare(temp));
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(bootstrap));

                // The beta case expects the runtime-x64 javaw, the client root as working
                // directory, memory options first, a class path that starts with the bootstrap
                // jar, and the bootstrap class, nickname and "-" as the last arguments.
                ProcessStartInfo beta = Game.StartInfo("beta", root, "Steve_01", 1024, bootstrap);
                Assert.Equal(Path.Combine(root, @"runtime-x64\bin\javaw.exe"), beta.FileName);
                Assert.Equal(root, beta.WorkingDirectory);
                Assert.StartsWith("\"-Xms256M\" \"-Xmx1024M\"", beta.Arguments);
                Assert.Contains("\"-cp\" \"" + bootstrap + ";" + Path.Combine(root, @"mods\"), beta.Arguments);
                Assert.EndsWith("\"britenex.launcher.ClientBootstrap\" \"Steve_01\" \"-\"", beta.Arguments);
                // For beta, APPDATA and USERPROFILE both point into root/data. The industrial case
                // only checks that APPDATA is not redirected there.
                Assert.Equal(Path.Combine(root, "data"), beta.EnvironmentVariables["APPDATA"]);
                Assert.Equal(Path.Combine(root, "data"), beta.EnvironmentVariables["USERPROFILE"]);

                ProcessStartInfo industrial = Game.StartInfo("industrial", root, "Steve_01", 4096, bootstrap);
                Assert.Equal(Path.Combine(root, @"java7\bin\javaw.exe"), industrial.FileName);
                Assert.Equal(Path.Combine(root, "game"), industrial.WorkingDirectory);
                Assert.Contains("\"-Xmx4096M\"", industrial.Arguments);
                Assert.Contains("\"-XX:MaxPermSize=256M\"", industrial.Arguments);
                // The class path uses ';' as its separator, with the bootstrap jar first and the
                // world's own jar or mods folder after it.
                Assert.Contains("\"-cp\" \"" + bootstrap + ";" + Path.Combine(root, @"game\minecraft-forge.jar"), industrial.Arguments);
                Assert.EndsWith("\"britenex.launcher.ClientBootstrap\" \"Steve_01\" \"-\"", industrial.Arguments);
                Assert.NotEqual(Path.Combine(root, "data"), industrial.EnvironmentVariables["APPDATA"]);
            }
            finally { Directory.Delete(temp, true); }
        }

        [Fact]
        public void QuoteFollowsTheWindowsCommandLineRules()
        {
            // Cases: a path with a space is wrapped in quotes; inner quotes get a backslash; a
            // backslash before a quote is doubled and the quote escaped, so a\"b becomes "a\\\"b";
            // a trailing backslash is doubled so it cannot escape the closing quote.
            Assert.Equal("\"C:\\Program Files\\x\"", Game.Quote(@"C:\Program Files\x"));
            Assert.Equal("\"say \\\"hi\\\"\"", Game.Quote("say \"hi\""));
            Assert.Equal("\"a\\\\\\\"b\"", Game.Quote("a\\\"b"));
            Assert.Equal("\"C:\\dir\\\\\"", Game.Quote(@"C:\dir\"));
        }

        [Fact]
        public void StartInfoRefusesUnknownWorldsBadNicknamesAndMemoryOutOfRange()
        {
            // Refused: an id other than beta and industrial, a nickname containing '-', and memory
            // of 511 or 8193, one step beyond 512 and 8192. These use the overload without a
            // bootstrap path.
            Assert.Throws<ArgumentException>(() => Game.StartInfo("alpha", "/tmp/client", "Steve", 2048));
            Assert.Throws<ArgumentException>(() => Game.StartInfo("beta", "/tmp/client", "Steve-01", 2048));
            foreach (int memory in new[] { 511, 8193 })
                Assert.Throws<ArgumentException>(() => Game.StartInfo("beta", "/tmp/client", "Steve", memory));
        }

        [Fact]
        public void ExitIsExpectedOnlyWhenTheWindowClosedWithoutFatalSigns()
        {
            // Exit code 0 with false as the second argument is expected on its own. Code 1 becomes
            // expected only after the window-closing line is observed. Even then, code 2, or code
            // 0 with true as the second argument, is unexpected.
            Assert.True(new GameExitState().Expected(0, false));
            var closed = new GameExitState();
            Assert.False(closed.Expected(1, false));
            closed.Observe("2026-12-14 12:00:00 [INFO] Someone is closing me! ");
            Assert.True(closed.Expected(1, false));
            Assert.False(closed.Expected(2, false));
            Assert.False(closed.Expected(0, true));
            // Each marker is seen once: a crash report header, the crash message, the JVM fatal
            // error banner, and an exception on the game's main thread. Each must make even exit
            // code 0 unexpected.
            foreach (string fatal in new[] { "---- Minecraft Crash Report ----", "Minecraft has crashed!", "# A fatal error has been detected by the Java Runtime Environment:", "Exception in thread \"Minecraft main thread\" java.lang.NullPointerException" })
            {
                var state = new GameExitState();
                state.Observe(fatal);
                Assert.False(state.Expected(0, false));
            }

            string root = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "game", "crash-reports"));
                File.WriteAllText(Path.Combine(root, "game", "crash-reports", "crash-old.txt"), "old");
                // CrashReports returns a map keyed by file path. Comparing two snapshots picks out
                // the reports written between them.
                var before = GameExitState.CrashReports(root, "industrial");
                File.WriteAllText(Path.Combine(root, "game", "crash-reports", "crash-new.txt"), "new");
                File.WriteAllText(Path.Combine(root, "hs_err_pid42.log"), "jvm");
                var after = GameExitState.CrashReports(root, "industrial");
                // The old report is present in both snapshots and drops out. For industrial, the
                // new file in game/crash-reports and the JVM log in the root must both be found.
                Assert.Equal(new[] { "crash-new.txt", "hs_err_pid42.log" }, after.Keys.Where(k => !before.ContainsKey(k)).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
