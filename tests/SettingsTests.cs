/*
 * Tests Settings persistence and ClientFolders.Copy. The constructor points XDG_DATA_HOME at a
 * GUID temp folder, and Dispose restores the variable and deletes the folder. xUnit builds a new
 * instance for each fact, so every test gets its own settings folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace BRITENEX
{
    public sealed class SettingsTests : IDisposable
    {
        readonly string temp = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The original value may be null; setting null in Dispose removes the variable again.
        /// </summary>
        readonly string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        // Settings.Folder follows the user's data folder, here a temporary one.
        public SettingsTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }

        [Fact]
        public void SavedSettingsLoadAgain()
        {
            // The round trip covers every field that is set, including a false boolean that must
            // not come back as a default.
            new Settings { Nickname = "Steve_01", Server = "beta", InstallRoot = Path.Combine(temp, "clients"), MemoryMB = 3072, MinimizeOnLaunch = false }.Save();
            Settings loaded = Settings.Load();
            Assert.StartsWith(temp, Settings.Folder);
            Assert.Equal(new object[] { "Steve_01", "beta", Path.Combine(temp, "clients"), 3072, false }, new object[] { loaded.Nickname, loaded.Server, loaded.InstallRoot, loaded.MemoryMB, loaded.MinimizeOnLaunch });
        }

        [Fact]
        public void LoadFallsBackToDefaultsForARelativeRootAndClampsMemory()
        {
            // With a relative install root, Load must return the defaults instead: an empty
            // nickname, the default root and 2048 MB, not the saved 3072.
            new Settings { Nickname = "Steve_01", InstallRoot = "clients", MemoryMB = 3072 }.Save();
            Settings loaded = Settings.Load();
            Assert.Equal("", loaded.Nickname);
            Assert.Equal(new Settings().InstallRoot, loaded.InstallRoot);
            Assert.Equal(2048, loaded.MemoryMB);
            // Saved memory is clamped on load: 16000 becomes 8192 and 100 becomes 512.
            new Settings { MemoryMB = 16000 }.Save();
            Assert.Equal(8192, Settings.Load().MemoryMB);
            new Settings { MemoryMB = 100 }.Save();
            Assert.Equal(512, Settings.Load().MemoryMB);
        }

        /// <summary>
        /// Writes a text file at clients/&lt;id&gt;/&lt;relative&gt;, creating its folders, and
        /// returns the full path.
        /// </summary>
        string Client(string id, string relative, string content)
        {
            string file = Path.Combine(temp, "clients", id, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void MovingTheClientsFolderCopiesBothClientsIntact()
        {
            Client("beta", "game/minecraft.jar", "beta");
            Client("beta", "data/.minecraft/saves/World/level.dat", "beta world");
            Client("industrial", "game/minecraft.jar", "industrial");
            string source = Path.Combine(temp, "clients"), target = Path.Combine(temp, "moved");
            ClientFolders.Copy(source, target);
            // Files named .britenex-lock are left out. The other three must exist in target at the
            // same relative path with the same text.
            string[] files = Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != ".britenex-lock").ToArray();
            Assert.Equal(3, files.Length);
            foreach (string file in files)
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(target + file.Substring(source.Length)));
        }

        [Fact]
        public void CopyRefusesOverlappingFoldersAndExistingClientsAndLeavesNoWorkFolder()
        {
            Client("beta", "game/minecraft.jar", "beta");
            string link = Client("industrial", "game/minecraft.jar", "industrial") + ".link";
            string source = Path.Combine(temp, "clients"), target = Path.Combine(temp, "moved");
            // Refused targets: the source itself, a folder inside it, and the folder that contains
            // it.
            foreach (string overlapping in new[] { source, Path.Combine(source, "beta", "copy"), temp })
                Assert.Throws<IOException>(() => ClientFolders.Copy(source, overlapping));
            // An existing client folder in target refuses the copy; it is removed so the next case
            // reaches the link.
            Directory.CreateDirectory(Path.Combine(target, "industrial"));
            Assert.Throws<IOException>(() => ClientFolders.Copy(source, target));
            Directory.Delete(Path.Combine(target, "industrial"));
            // A link inside the second client fails the copy after the first one is done.
            Process.Start("ln", "-s minecraft.jar " + link).WaitForExit();
            Assert.Throws<IOException>(() => ClientFolders.Copy(source, target));
            // After the failure, target must be empty, so beta's finished copy is gone too.
            Assert.Empty(Directory.GetFileSystemEntries(target));
        }
    }
}
