using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Keepsake.Launcher.Tests
{
    // Playing through Prism Launcher, with its stand-in at Prism.Exe and cmd's on the PATH.
    public class PrismTests : StandInTest
    {
        readonly List<string> log = new List<string>();

        public PrismTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Prism.Exe));
            File.Copy(Path.Combine(Stubs(), "prismlauncher.exe"), Prism.Exe);
        }

        static string Instance(string id, params string[] parts)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "PrismLauncher", "instances", id, Path.Combine(parts));
        }

        // The stand-in's record of the command lines it was started with; Launch doesn't wait.
        static string[] Launched(int count)
        {
            var record = Path.Combine(Path.GetDirectoryName(Prism.Exe), "launched.txt");
            for (var wait = Stopwatch.StartNew(); wait.ElapsedMilliseconds < 10000; Thread.Sleep(50))
                if (File.Exists(record) && File.ReadAllLines(record).Length >= count) break;
            return File.ReadAllLines(record);
        }

        [Fact]
        public void PlayThroughPrismWritesItsInstanceAndLaunchesIt()
        {
            Mod("fabric-api", "0.140.0");
            Web.Site["/client/keepsake-client-1.0.jar"] = Jar("keepsakeclient", "1.0");
            Manifest("{\"minecraft\": \"26.3\", \"server\": {\"ip\": \"play.test.example\"}, \"mods\": [\"fabric-api\"], \"qolMods\": [],"
                + " \"client\": {\"url\": \"https://mcserver.example/client/keepsake-client-1.0.jar\", \"version\": \"1.0\"}}");
            Directory.CreateDirectory(Instance("sellavan"));
            File.WriteAllLines(Instance("sellavan", "instance.cfg"), new[] { "[General]", "name=Old name", "lastLaunchTime=1765000000", "MaxMemAlloc=2048" });
            var options = new Options { LaunchWith = "prism", MemoryGb = 4 };
            Assert.True(options.UsePrism);

            new Setup(Launcher.Manifest.Load(log.Add), options, log.Add, _ => { }).Run();

            Assert.Equal(new[] { "[General]", "InstanceType=OneSix", "name=SellaVan", "OverrideMemory=true", "MaxMemAlloc=4096",
                "JoinServerOnLaunch=true", "JoinServerOnLaunchAddress=play.test.example", "lastLaunchTime=1765000000" },
                File.ReadAllLines(Instance("sellavan", "instance.cfg")));
            Assert.Equal("{\"components\":[{\"uid\":\"net.minecraft\",\"version\":\"26.3\"},{\"uid\":\"net.fabricmc.fabric-loader\",\"version\":\"0.18.2\"}],\"formatVersion\":1}",
                File.ReadAllText(Instance("sellavan", "mmc-pack.json")));
            // The instance's game folder is the game folder.
            Assert.True(File.Exists(Instance("sellavan", ".minecraft", "mods", "fabric-api-0.140.0.jar")));
            Assert.True(File.Exists(Instance("sellavan", ".minecraft", "servers.dat")));
            Assert.False(File.Exists(Path.Combine(Setup.MinecraftDir, "launcher_profiles.json")));
            Assert.False(Directory.Exists(Path.Combine(Setup.MinecraftDir, "versions")));
            Assert.Equal("All set. SellaVan is ready in Prism Launcher.", log.Last());

            Prism.Launch(null);
            Assert.Equal(new[] { "--launch sellavan" }, Launched(1));
        }

        [Fact]
        public void AnotherGameWindowGetsTheNextFreeSlotAndTheActiveAccount()
        {
            Prism.WriteInstance("26.3", "0.18.2", 4, null, log.Add);
            Directory.CreateDirectory(GameFile("logs"));
            File.WriteAllText(GameFile("options.txt"), "renderDistance:12\n");
            File.WriteAllBytes(GameFile("servers.dat"), Nbt.ServerList("SellaVan", "play.test.example"));
            ModJar("sodium.jar", "sodium", "0.9.2");
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            File.WriteAllText(Path.Combine(appData, "PrismLauncher", "accounts.json"), "{\"accounts\": [{\"profile\": {\"name\": \"Steve\"}, \"type\": \"MSA\"},"
                + " {\"active\": true, \"profile\": {\"name\": \"Alex\"}, \"type\": \"MSA\"}, {\"profile\": {\"name\": \"Sam\"}, \"type\": \"MSA\"}], \"formatVersion\": 3}");
            Assert.Equal(1, Prism.FreeSlot());

            using (new FileStream(GameFile("logs", "latest.log"), FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                Assert.Equal(new[] { 1 }, Prism.RunningSlots());
                Assert.Equal(2, Prism.FreeSlot());

                Prism.PrepareSlot(2, log.Add);
                string latest;
                Assert.Equal(new[] { "Steve", "Alex", "Sam" }, Prism.Accounts(out latest));
                Assert.Equal("Alex", latest);
                Prism.Launch(latest, 2);
                Assert.Equal(new[] { "--launch sellavan-2 --profile Alex" }, Launched(1));

                var cfg = File.ReadAllLines(Instance("sellavan-2", "instance.cfg"));
                Assert.Contains("name=SellaVan 2", cfg);
                Assert.Contains("MaxMemAlloc=4096", cfg);
                Assert.DoesNotContain("name=SellaVan", cfg);
                Assert.Equal(File.ReadAllText(Instance("sellavan", "mmc-pack.json")), File.ReadAllText(Instance("sellavan-2", "mmc-pack.json")));
                Assert.True(File.Exists(Instance("sellavan-2", ".minecraft", "mods", "sodium.jar")));
                Assert.Equal("renderDistance:12\n", File.ReadAllText(Instance("sellavan-2", ".minecraft", "options.txt")));
                Assert.True(File.Exists(Instance("sellavan-2", ".minecraft", "servers.dat")));
                // Its logs are its own: the copied settings are not the game folder's files.
                Assert.False(Directory.Exists(Instance("sellavan-2", ".minecraft", "logs")));
                File.WriteAllText(Instance("sellavan-2", ".minecraft", "options.txt"), "renderDistance:4\n");
                Assert.Equal("renderDistance:12\n", File.ReadAllText(GameFile("options.txt")));

                Directory.CreateDirectory(Instance("sellavan-2", ".minecraft", "logs"));
                using (new FileStream(Instance("sellavan-2", ".minecraft", "logs", "latest.log"), FileMode.Create, FileAccess.Write, FileShare.Read))
                    Assert.Equal(3, Prism.FreeSlot());
            }
            Assert.Empty(Prism.RunningSlots());
        }

        [Fact]
        public void AccountsWithoutAnActiveOneOrWithoutAFile()
        {
            string latest;
            Assert.Empty(Prism.Accounts(out latest));
            Assert.Null(latest);

            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrismLauncher", "accounts.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{\"accounts\": [{\"profile\": {\"name\": \"Steve\"}}, {\"profile\": {\"name\": \"Alex\"}}]}");
            Assert.Equal(new[] { "Steve", "Alex" }, Prism.Accounts(out latest));
            Assert.Equal("Alex", latest);

            File.WriteAllText(file, "{\"accounts\": [{\"profile\": {\"name\": \"Ste");
            Assert.Empty(Prism.Accounts(out latest));
            Assert.Null(latest);
        }
    }
}
