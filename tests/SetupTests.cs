/*
 * Tests the install run behind Play by driving Setup against the projects, client jar and manifest
 * held by Web. The checks cover what lands in the Minecraft folder, the game folder and the mods
 * folder. The constructor registers every project and publishes a default pack, and a test calls
 * Pack again to change that pack between runs. Run loads the manifest from the server and runs
 * Setup once, so calling it twice shows how a later run follows the pack's changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Keepsake.Launcher.Tests
{
    // The install run that Play starts, through the Minecraft Launcher.
    public class SetupTests : StandInTest
    {
        /// <summary>
        /// Client is built once and shared, so the sha1 that Pack writes into the manifest always
        /// matches the bytes served at the client URL.
        /// </summary>
        static readonly byte[] Client = Jar("keepsakeclient", "1.0");
        /// <summary>
        /// Collects every message from Manifest.Load and Setup, and the tests search it for exact
        /// lines.
        /// </summary>
        readonly List<string> log = new List<string>();

        public SetupTests()
        {
            Mod("fabric-api", "0.140.0");
            Mod("sodium", "0.9.1", "0.9.2", "0.9.3");
            Mod("lithium", "0.20.0");
            Mod("appleskin", "3.0.0");
            Mod("modmenu", "17.0.0");
            Mod("ferrite-core", "8.0.0");
            var ghost = Mod("ghost", "1.0");
            // ghost's only build is for 1.21.1, which leaves it with no build for 26.3.
            ghost.Versions[0].GameVersions[0] = "1.21.1";
            var shader = Mod("complementary-reimagined");
            // The shader's only version is an iris zip for 1.21.1, not 26.3. Even so, the first
            // test expects this zip in shaderpacks.
            shader.Versions.Add(new Stubs.WebStandIn.Version
            {
                Number = "r5.6", Loaders = new List<string> { "iris" }, GameVersions = new List<string> { "1.21.1" },
                Files = new List<Stubs.WebStandIn.ModFile> { new Stubs.WebStandIn.ModFile { Name = "ComplementaryReimagined_r5.6.zip", Bytes = new byte[] { 80, 75, 5, 6 } } }
            });
            Web.Site["/client/keepsake-client-1.0.jar"] = Client;
            Pack("\"fabric-api\", \"sodium@0.9.2\", \"lithium\"", "\"appleskin\", \"modmenu\"");
        }

        void Pack(string mods, string qol)
        {
            // The client entry carries the sha1 of Client. ferrite-core, the only perfMods entry,
            // is missing from the expected mod files under Run's default options.
            Manifest("{\"minecraft\": \"26.3\", \"server\": {\"name\": \"SellaVan\", \"ip\": \"play.test.example\"},"
                + " \"mods\": [" + mods + "], \"qolMods\": [" + qol + "], \"perfMods\": [\"ferrite-core\"],"
                + " \"shaders\": {\"complementary\": \"complementary-reimagined\"},"
                + " \"client\": {\"url\": \"https://mcserver.example/client/keepsake-client-1.0.jar\", \"sha1\": \"" + Net.Sha1(Client) + "\", \"version\": \"1.0\"}}");
        }

        void Run(Options options = null)
        {
            var manifest = Launcher.Manifest.Load(log.Add);
            Assert.True(manifest.FromServer);
            // Without options, a run uses the complementary shader and 4 GB, which the profile
            // check later reads back as -Xmx4G.
            new Setup(manifest, options ?? new Options { Shader = "complementary", MemoryGb = 4 }, log.Add, _ => { }).Run();
        }

        static Dictionary<string, object> ReadJson(string path)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        static string MinecraftFile(params string[] parts)
        {
            return Path.Combine(Setup.MinecraftDir, Path.Combine(parts));
        }

        [Fact]
        public void PlayThroughTheMinecraftLauncherInstallsThePackThenFollowsItsChanges()
        {
            Directory.CreateDirectory(Setup.MinecraftDir);
            // The player's own profile and settings are placed here to check that they survive the
            // merge and are backed up word for word.
            var theirs = "{\"profiles\": {\"mine\": {\"name\": \"Mine\", \"type\": \"custom\"}}, \"settings\": {\"keepLauncherOpen\": true}, \"version\": 3}";
            File.WriteAllText(MinecraftFile("launcher_profiles.json"), theirs);

            Run();

            // The 26.3 loader list set in StandInTest marks 0.19.0-beta.1 false and 0.18.2 true,
            // and the folder expected here is the one for 0.18.2.
            Assert.True(File.Exists(MinecraftFile("versions", "fabric-loader-0.18.2-26.3", "fabric-loader-0.18.2-26.3.json")));
            var join = ReadJson(MinecraftFile("versions", "sellavan-26.3", "sellavan-26.3.json"));
            Assert.Equal("sellavan-26.3", join["id"]);
            Assert.Equal(new object[] { "--quickPlayMultiplayer", "play.test.example" }, ((ArrayList)((Dictionary<string, object>)join["arguments"])["game"]).ToArray());
            // ModFiles is sorted by name. It holds the pinned sodium, both qolMods entries and the
            // client jar.
            Assert.Equal(new[] { "appleskin-3.0.0.jar", "fabric-api-0.140.0.jar", "keepsake-client-1.0.jar", "lithium-0.20.0.jar", "modmenu-17.0.0.jar", "sodium-0.9.2.jar" }, ModFiles());
            Assert.True(File.Exists(GameFile("shaderpacks", "ComplementaryReimagined_r5.6.zip")));
            Assert.Equal(new[] { "enableShaders=true", "shaderPack=ComplementaryReimagined_r5.6.zip" }, File.ReadAllLines(GameFile("config", "iris.properties")));
            Assert.Equal(Nbt.ServerList("SellaVan", "play.test.example"), File.ReadAllBytes(GameFile("servers.dat")));

            var profiles = (Dictionary<string, object>)ReadJson(MinecraftFile("launcher_profiles.json"))["profiles"];
            Assert.Equal("Mine", ((Dictionary<string, object>)profiles["mine"])["name"]);
            var ours = (Dictionary<string, object>)profiles["sellavan"];
            Assert.Equal("sellavan-26.3", ours["lastVersionId"]);
            Assert.Equal(Setup.GameDir, ours["gameDir"]);
            Assert.StartsWith("-Xmx4G ", (string)ours["javaArgs"]);
            Assert.StartsWith("data:image/png;base64,iVBOR", (string)ours["icon"]);
            // The backup must hold launcher_profiles.json exactly as it was before the first run.
            Assert.Equal(theirs, File.ReadAllText(MinecraftFile("launcher_profiles.json.keepsake-backup")));
            var managed = ((ArrayList)ReadJson(GameFile("keepsake-installer.json"))["managed"]).Cast<string>();
            // The managed list is every installed jar plus the shader zip, and its order is
            // ignored.
            Assert.Equal(ModFiles().Concat(new[] { "ComplementaryReimagined_r5.6.zip" }).OrderBy(f => f), managed.OrderBy(f => f));

            // The pack drops lithium; the player's own jar stays.
            File.WriteAllBytes(Path.Combine(ModStore.ModsDir, "my-own.jar"), Jar("myown", "1.0"));
            // Publishing the pack again without lithium makes the second run delete that jar.
            // my-own.jar stays because it was never in the managed list.
            Pack("\"fabric-api\", \"sodium@0.9.2\"", "\"appleskin\", \"modmenu\"");
            Run();
            Assert.Equal(new[] { "appleskin-3.0.0.jar", "fabric-api-0.140.0.jar", "keepsake-client-1.0.jar", "modmenu-17.0.0.jar", "my-own.jar", "sodium-0.9.2.jar" }, ModFiles());
            Assert.Contains("Removed old lithium-0.20.0.jar", log);
            Assert.Contains("sodium is up to date.", log);
        }

        [Fact]
        public void RepairDownloadsTheManagedJarsAgain()
        {
            Run();
            File.WriteAllBytes(Path.Combine(ModStore.ModsDir, "my-own.jar"), Jar("myown", "1.0"));
            // The log is cleared so the download lines checked below come only from the repair
            // run.
            log.Clear();

            Run(new Options { Shader = "complementary", MemoryGb = 4, Repair = true });

            Assert.Contains("Repairing: downloading everything again.", log);
            foreach (var jar in new[] { "fabric-api-0.140.0.jar", "sodium-0.9.2.jar", "lithium-0.20.0.jar", "appleskin-3.0.0.jar", "modmenu-17.0.0.jar" })
                Assert.Contains("Downloading " + jar + "...", log);
            Assert.Contains("Downloading ComplementaryReimagined_r5.6.zip...", log);
            Assert.Contains("Downloading the Keepsake Client 1.0...", log);
            // Repair downloads again only the jars it manages, so the player's own jar is still
            // there.
            Assert.Contains("my-own.jar", ModFiles());
        }

        [Fact]
        public void ARequiredModWithNoBuildStopsTheRunAndAnOptionalOneIsSkipped()
        {
            Pack("\"fabric-api\", \"ghost\"", "\"appleskin\"");
            // A required mod with no 26.3 build throws before keepsake-installer.json is written,
            // so the failed run records no managed list.
            var error = Assert.Throws<InvalidOperationException>(() => Run());
            Assert.Equal("ghost has no build for Minecraft 26.3 yet.", error.Message);
            Assert.False(File.Exists(GameFile("keepsake-installer.json")));

            // The same mod listed under qolMods is only skipped and logged, and the other optional
            // mod still installs.
            Pack("\"fabric-api\"", "\"ghost\", \"appleskin\"");
            Run();
            Assert.Contains("Skipped ghost this time: ghost has no build for Minecraft 26.3 yet.", log);
            Assert.Contains("appleskin-3.0.0.jar", ModFiles());
        }

        [Fact]
        public void TheClientJarOutOfReachFallsBackToAnEarlierBuildOrStopsTheRun()
        {
            Web.Site.Remove("/client/keepsake-client-1.0.jar");
            // With no earlier client jar in the mods folder, failing to download the client stops
            // the run.
            var error = Assert.Throws<IOException>(() => Run());
            Assert.StartsWith("Could not download the Keepsake Client (", error.Message);

            // An earlier client build in the mods folder lets the next run log the failure, keep
            // that jar and record it as managed.
            File.WriteAllBytes(Path.Combine(ModStore.ModsDir, "keepsake-client-0.9.jar"), Jar("keepsakeclient", "0.9"));
            Run();
            Assert.Contains(log, l => l.StartsWith("Could not download the Keepsake Client 1.0 (") && l.EndsWith("keeping keepsake-client-0.9.jar."));
            Assert.Contains("keepsake-client-0.9.jar", ((ArrayList)ReadJson(GameFile("keepsake-installer.json"))["managed"]).Cast<string>());
        }
    }
}
