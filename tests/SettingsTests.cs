/*
 * Tests the saved launcher settings and the game files they drive. Options must survive Save and
 * Load, and a malformed settings file is read only up to its bad value. GameOptions.Apply edits
 * options.txt and the client config in place, and Nbt.ServerList must produce an exact byte
 * sequence. Files written by one call in a test are read by the next call in that same test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Keepsake.Launcher.Tests
{
    public class SettingsTests : GameDirTest
    {
        [Fact]
        public void SettingsSavedAreReadBack()
        {
            // False booleans and an empty SlotAccounts entry are included so the checks below
            // prove that Save and Load keep them instead of dropping them.
            var o = new Options
            {
                Shader = "bsl", MemoryGb = 6, CloseAfterLaunch = false, AddServer = false, JoinOnStart = false,
                LaunchWith = "prism", PrismAccount = "Steve", Music = false, MusicVolume = 0.5,
                MusicStations = new List<string> { "lofi", "gaming" }, Performance = true, Sodium = false,
                QolMods = false, MusicInGame = false, Repair = true,
                SlotAccounts = new List<string> { "Steve", "" },
                SavedVideo = new Dictionary<string, string> { { "renderDistance", "12" } }
            };
            o.Save();

            var back = Options.Load();
            Assert.Equal("bsl", back.Shader);
            Assert.Equal(6, back.MemoryGb);
            Assert.False(back.CloseAfterLaunch);
            Assert.False(back.AddServer);
            Assert.False(back.JoinOnStart);
            Assert.Equal("prism", back.LaunchWith);
            Assert.Equal("Steve", back.PrismAccount);
            Assert.False(back.Music);
            Assert.Equal(0.5, back.MusicVolume);
            Assert.Equal(new[] { "lofi", "gaming" }, back.MusicStations);
            Assert.True(back.Performance);
            Assert.False(back.Sodium);
            Assert.False(back.QolMods);
            Assert.False(back.MusicInGame);
            Assert.Equal(new[] { "Steve", "" }, back.SlotAccounts);
            Assert.Equal("12", back.SavedVideo["renderDistance"]);
            // Repair is for one run only.
            Assert.False(back.Repair);
        }

        [Fact]
        public void BrokenSettingsKeepTheValuesReadBeforeTheBadOne()
        {
            Directory.CreateDirectory(Setup.GameDir);
            // memoryGb holds text where a number is expected, with shader before it and addServer
            // after it.
            File.WriteAllText(GameFile("launcher-settings.json"), "{\"shader\":\"bsl\",\"memoryGb\":\"lots\",\"addServer\":false}");
            var o = Options.Load();
            Assert.Equal("bsl", o.Shader);
            Assert.Equal(0, o.MemoryGb);
            // addServer comes after the bad value, so the file's false is never read and the
            // loaded value stays true, just as MemoryGb is left at 0.
            Assert.True(o.AddServer);
        }

        [Fact]
        public void PerformanceModeOnThenOffGivesThePlayersVideoSettingsBack()
        {
            Directory.CreateDirectory(Setup.GameDir);
            // Each value covers a different case: renderDistance 12 is above the 8 it gets cut to,
            // simulationDistance 5 stays, fov is left alone, and entityShadows is absent, so it
            // has to be added.
            var before = new[] { "fov:0.5", "renderDistance:12", "simulationDistance:5", "particles:0", "renderClouds:\"true\"" };
            File.WriteAllLines(GameFile("options.txt"), before);
            var log = new List<string>();
            var o = new Options { Performance = true };

            GameOptions.Apply(o, log.Add);
            var on = File.ReadAllLines(GameFile("options.txt"));
            Assert.Contains("renderDistance:8", on);
            Assert.Contains("simulationDistance:5", on); // already tighter than 6
            Assert.Contains("particles:1", on);
            Assert.Contains("renderClouds:\"false\"", on);
            Assert.Contains("entityShadows:false", on);
            Assert.Contains("fov:0.5", on);
            // What it changed is remembered in the saved settings.
            Assert.Equal("12", Options.Load().SavedVideo["renderDistance"]);

            // Turning performance off must restore the remembered values and take out the lines
            // that were added, such as entityShadows.
            o.Performance = false;
            GameOptions.Apply(o, log.Add);
            // Both sides are sorted first, so only the content of the lines counts, not where
            // Apply placed each one.
            Assert.Equal(before.OrderBy(l => l), File.ReadAllLines(GameFile("options.txt")).OrderBy(l => l));
            Assert.Empty(Options.Load().SavedVideo);
            // The two Apply calls together must log exactly two lines.
            Assert.Equal(2, log.Count);
        }

        [Fact]
        public void InGameMusicSwitchChangesOnlyItsField()
        {
            var config = GameFile("config", "keepsakeclient.json");
            // Music on with no file writes nothing.
            GameOptions.Apply(new Options { MusicInGame = true }, _ => { });
            Assert.False(File.Exists(config));

            // With the switch off and no file present, Apply creates the file holding musicOn
            // false.
            GameOptions.Apply(new Options { MusicInGame = false }, _ => { });
            Assert.Contains("\"musicOn\": false", File.ReadAllText(config));

            File.WriteAllText(config, "{\"hud\": true}");
            GameOptions.Apply(new Options { MusicInGame = false }, _ => { });
            // musicOn is inserted right after the opening brace with a newline and two spaces, and
            // the rest of the text stays exactly as it was.
            Assert.Equal("{\n  \"musicOn\": false,\"hud\": true}", File.ReadAllText(config));

            GameOptions.Apply(new Options { MusicInGame = true }, _ => { });
            Assert.Equal("{\n  \"musicOn\": true,\"hud\": true}", File.ReadAllText(config));
        }

        [Fact]
        public void ServerListIsOneEntryOfUncompressedNbt()
        {
            // The whole array is compared, so any change in the order, lengths or text encoding of
            // the output fails the test. The non-ASCII server name covers how multi-byte text is
            // written.
            var expected = new List<byte> { 10, 0, 0, 9, 0, 7 };
            expected.AddRange(System.Text.Encoding.ASCII.GetBytes("servers"));
            expected.AddRange(new byte[] { 10, 0, 0, 0, 1, 8, 0, 4 });
            expected.AddRange(System.Text.Encoding.ASCII.GetBytes("name"));
            expected.AddRange(new byte[] { 0, 3, (byte)'S', 0xC3, 0xA9 });
            expected.AddRange(new byte[] { 8, 0, 2, (byte)'i', (byte)'p', 0, 1, (byte)'x' });
            expected.AddRange(new byte[] { 1, 0, 6 });
            expected.AddRange(System.Text.Encoding.ASCII.GetBytes("hidden"));
            expected.AddRange(new byte[] { 0, 0, 0 });
            Assert.Equal(expected.ToArray(), Nbt.ServerList("Sé", "x"));
        }
    }
}
