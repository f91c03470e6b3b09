using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BRITENEX
{
    public class UpdateTests
    {
        static async Task<int> Update(TestSite site, string root, CancellationToken token = default(CancellationToken))
        {
            Updater updater = site.Updater();
            Catalog catalog = await updater.GetCatalog(token);
            return await updater.Update(catalog.servers.Single(s => s.id == "industrial"), root, new Progress<UpdateProgress>(), token);
        }

        [Fact]
        public async Task PlayInstallsTheClientThenKeepsItUpToDate()
        {
            using (var site = new TestSite())
            {
                site.Put("beta", "game/minecraft.jar", "beta");
                site.Put("industrial", "game/minecraft.jar", "industrial 1");
                site.Put("industrial", "game/options.txt", "seed");
                site.Put("industrial", "game/mods/old.jar", "old mod");
                site.Publish();
                string root = site.Combine("clients", "industrial");
                Assert.Equal(3, await Update(site, root));
                Assert.Equal("old mod", File.ReadAllText(Path.Combine(root, "game", "mods", "old.jar")));
                Assert.Equal(0, await Update(site, root));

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
    }
}
