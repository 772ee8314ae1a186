using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Keepsake.Launcher.Tests
{
    // The manifest and the downloads from the pack's site.
    public class ManifestTests : StandInTest
    {
        readonly List<string> log = new List<string>();

        [Fact]
        public void ManifestFromTheSiteReplacesTheBuiltInSettings()
        {
            Manifest("{\"minecraft\": \"26.4\", \"loader\": \"0.18.3\", \"server\": {\"name\": \"Test\", \"ip\": \"play.test.example\"},"
                + " \"mods\": [\"fabric-api\", \"\", \"sodium\"], \"qolMods\": [\"appleskin\"], \"perfMods\": \"none\", \"recommendedMods\": [\"modmenu\"],"
                + " \"shaders\": {\"bsl\": \"bsl-shaders\"}, \"client\": {\"url\": \"https://mcserver.example/client/c.jar\"},"
                + " \"links\": {\"store\": \"https://mcserver.example/shop\", \"prism\": \"https://mcserver.example/prism\"},"
                + " \"blockedMods\": {\"Wurst\": \"Reworded.\", \"minimap-*\": \"No minimaps.\"}, \"music\": {\"stations\": \"https://mcserver.example/m.json\"},"
                + " \"installerVersion\": \"0.7\", \"installerUrl\": \"https://mcserver.example/get\","
                + " \"news\": [{\"title\": \"Season 2\", \"date\": \"December 2026\", \"body\": \"New map.\"}, {\"body\": \"no title\"}]}");

            var m = Launcher.Manifest.Load(log.Add);

            Assert.True(m.FromServer);
            Assert.Empty(log);
            Assert.Equal("26.4", m.Minecraft);
            Assert.Equal("0.18.3", m.Loader);
            Assert.Equal("Test", m.ServerName);
            Assert.Equal("play.test.example", m.ServerIp);
            Assert.Equal(new[] { "fabric-api", "sodium" }, m.Mods);
            Assert.Equal(new[] { "appleskin" }, m.QolMods);
            Assert.Equal(new Manifest().PerfMods, m.PerfMods);
            Assert.Equal(new[] { "modmenu" }, m.RecommendedMods);
            Assert.Equal("bsl-shaders", Assert.Single(m.Shaders).Value);
            Assert.Equal("https://mcserver.example/client/c.jar", m.ClientUrl);
            Assert.Equal("", m.ClientSha1);
            Assert.Equal("", m.ClientVersion);
            Assert.Equal("https://mcserver.example/shop", m.StoreUrl);
            Assert.Equal(new Manifest().DiscordUrl, m.DiscordUrl);
            Assert.Equal("https://mcserver.example/prism", m.PrismUrl);
            Assert.Equal("https://mcserver.example/m.json", m.MusicUrl);
            Assert.Equal("Reworded.", m.BlockReason("wurst"));
            Assert.Equal("No minimaps.", m.BlockReason("minimap-plus"));
            Assert.NotNull(m.BlockReason("meteor-client"));
            Assert.True(m.InstallerOutdated);
            Assert.Equal("https://mcserver.example/get", m.InstallerUrl);
            Assert.Equal("Season 2", Assert.Single(m.News).Title);
        }

        [Fact]
        public void NoManifestKeepsTheBuiltInSettings()
        {
            var m = Launcher.Manifest.Load(log.Add);
            Assert.False(m.FromServer);
            Assert.Equal(new Manifest().Minecraft, m.Minecraft);
            Assert.Equal(new[] { "Using the launcher's built-in settings." }, log);

            // No answer at all: the site's address is refused.
            Web.Dispose();
            m = Launcher.Manifest.Load(log.Add);
            Assert.False(m.FromServer);
            Assert.Equal(new Manifest().Mods, m.Mods);
            Assert.Equal("mcserver.example could not be reached; using the launcher's built-in settings.", log.Last());
        }

        [Fact]
        public void DownloadIsCheckedAgainstItsSha1()
        {
            var data = Jar("keepsakeclient", "1.0");
            Web.Site["/client/c.jar"] = data;
            var target = Path.Combine(Root, "c.jar");
            File.WriteAllText(target, "old");

            var error = Assert.Throws<IOException>(() => Net.Download("https://mcserver.example/client/c.jar", target, "0000000000000000000000000000000000000000"));
            Assert.Contains("checksum mismatch", error.Message);
            Assert.False(File.Exists(target + ".part"));
            Assert.Equal("old", File.ReadAllText(target));

            Net.Download("https://mcserver.example/client/c.jar", target, Net.Sha1(data).ToUpperInvariant());
            Assert.Equal(data, File.ReadAllBytes(target));
        }
    }
}
