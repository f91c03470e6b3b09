using System;
using System.IO;
using Xunit;

namespace BRITENEX
{
    public class GameTests
    {
        [Fact]
        public void PlayLinksTheStatsFolderToPermanentStorage()
        {
            string temp = Path.Combine(Path.GetTempPath(), "britenex-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                string folder = Path.Combine(temp, "launcher"), root = Path.Combine(temp, "industrial");
                string stats = Path.Combine(root, PlayerStats.Relative("industrial"));
                Directory.CreateDirectory(stats);
                File.WriteAllText(Path.Combine(stats, "stats.dat"), "42 blocks");
                using (PlayerStats.Open(folder, "industrial", root)) { }
                Assert.True(PlayerStats.IsLinked(stats, folder, "industrial"));
                Assert.Equal("42 blocks", File.ReadAllText(Path.Combine(PlayerStats.Storage(folder, "industrial"), "stats.dat")));
                using (PlayerStats.Open(folder, "industrial", root)) { }
                Assert.True(PlayerStats.IsLinked(stats, folder, "industrial"));
                Assert.Equal("42 blocks", File.ReadAllText(Path.Combine(stats, "stats.dat")));
            }
            finally { Directory.Delete(temp, true); }
        }
    }
}
