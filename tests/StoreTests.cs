/*
 * Tests the calls the Mods page makes through ModStore: a recommended list, search, installs with
 * dependencies and refusals, and updates. Each test registers projects on Web and uses ModJar to
 * place jars where installed state matters. ModFiles then shows what is in the mods folder.
 * manifest starts fresh, and one test adds a blocked project id to it. Store builds a new ModStore
 * on that manifest at each call.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Keepsake.Launcher.Tests
{
    // The Mods page's calls to Modrinth, through ModStore as the page makes them.
    public class StoreTests : StandInTest
    {
        readonly Manifest manifest = new Manifest();

        ModStore Store() { return new ModStore(manifest); }

        [Fact]
        public void RecommendedListComesInTheOrderAsked()
        {
            // Download counts are set so the test can check that the count is carried over from
            // the project.
            Mod("appleskin", "3.0.0").Downloads = 10;
            Mod("modmenu", "17.0.0").Downloads = 20;
            // The unknown slug is dropped and AppleSkin matches appleskin regardless of case. The
            // result follows the order asked for, not the download counts.
            var list = Store().Projects(new[] { "modmenu", "not-on-modrinth", "AppleSkin" });
            Assert.Equal(new[] { "modmenu", "appleskin" }, list.Select(p => p.Slug));
            Assert.Equal("id-modmenu", list[0].Id);
            Assert.Equal(20, list[0].Downloads);
        }

        [Fact]
        public void SearchFindsFabricModsForThisMinecraftMostDownloadedFirst()
        {
            Mod("appleskin", "3.0.0").Downloads = 10;
            Mod("skinlayers", "1.0").Downloads = 500;
            Mod("modmenu", "17.0.0").Downloads = 20;
            // oldskin matches the query but has only a 1.20.1 build.
            Mod("oldskin", "1.0").Versions[0].GameVersions[0] = "1.20.1";

            // skin matches skinlayers at 500 downloads and appleskin at 10, listed in that order.
            // oldskin is left out because of its game version.
            Assert.Equal(new[] { "skinlayers", "appleskin" }, Store().Search("skin", 30).Select(p => p.Slug));
            // An empty query with a limit of 2 returns skinlayers at 500 and modmenu at 20, and
            // drops appleskin at 10.
            Assert.Equal(new[] { "skinlayers", "modmenu" }, Store().Search("", 2).Select(p => p.Slug));
        }

        [Fact]
        public void InstallBringsItsRequiredDependencyOnce()
        {
            Mod("cloth-config", "15.0.1");
            var shulker = Mod("shulkerboxtooltip", "5.0.0");
            // Both mods require cloth-config by its project id, not by its slug.
            shulker.Versions[0].Dependencies.Add(new System.Collections.Generic.KeyValuePair<string, string>("id-cloth-config", "required"));
            var controlling = Mod("controlling", "12.0.0");
            controlling.Versions[0].Dependencies.Add(new System.Collections.Generic.KeyValuePair<string, string>("id-cloth-config", "required"));

            var result = Store().Install("shulkerboxtooltip", _ => { });
            Assert.True(result.Ok, string.Join(" ", result.Problems));
            // Installed is sorted in descending order only to get a fixed order to compare
            // against.
            Assert.Equal(new[] { "shulkerboxtooltip-5.0.0.jar", "cloth-config-15.0.1.jar" }, result.Installed.OrderByDescending(f => f));

            // cloth-config is there now, found by its file's sha1.
            result = Store().Install("id-controlling", _ => { });
            Assert.Equal(new[] { "controlling-12.0.0.jar" }, result.Installed);
            // After both installs the folder holds a single cloth-config jar, and the staging
            // folder is gone.
            Assert.Equal(new[] { "cloth-config-15.0.1.jar", "controlling-12.0.0.jar", "shulkerboxtooltip-5.0.0.jar" }, ModFiles());
            Assert.False(Directory.Exists(GameFile("mod-staging")));
        }

        [Fact]
        public void RefusedInstallsLeaveTheModsFolderAsItWas()
        {
            // sodium 0.9.2 is already installed, which gives fast-render's breaks rule something
            // to clash with.
            ModJar("sodium-0.9.2.jar", "sodium", "0.9.2");
            Mod("freecam", "1.0");
            Mod("quiet-camera", "1.0").Id = "Cam3raID";
            // quiet-camera is blocked through the manifest by its project id, which differs from
            // its slug.
            manifest.BlockedMods["Cam3raID"] = "Not on this server.";
            var hud = Mod("better-hud");
            // better-hud's only build carries a jar whose mod id, hud-xray-addon, differs from the
            // project slug.
            hud.Versions.Add(Build("better-hud", "2.0", Jar("hud-xray-addon", "2.0")));
            var breaker = Mod("fast-render");
            breaker.Versions.Add(Build("fast-render", "1.0", Jar("fastrender", "1.0", "\"breaks\":{\"sodium\":\"*\"}")));
            var missing = Mod("needs-lib");
            missing.Versions.Add(Build("needs-lib", "1.0", Jar("needslib", "1.0", "\"depends\":{\"somelib\":\">=2\"}")));

            // freecam is refused by the default block list, and the expected reason is read from a
            // fresh Manifest instead of being written out.
            Assert.Equal(new Manifest().BlockReason("freecam"), Assert.Single(Store().Install("freecam", _ => { }).Problems));
            Assert.Equal("Not on this server.", Assert.Single(Store().Install("quiet-camera", _ => { }).Problems));
            Assert.Equal("X-ray and seed cracking are not allowed on SellaVan.", Assert.Single(Store().Install("better-hud", _ => { }).Problems));
            Assert.Equal("fastrender does not work with sodium 0.9.2.", Assert.Single(Store().Install("fast-render", _ => { }).Problems));
            Assert.Equal("needslib needs somelib >=2, which is not installed.", Assert.Single(Store().Install("needs-lib", _ => { }).Problems));
            // ghost is not registered in this test, so no Fabric version exists for it.
            Assert.Equal("ghost has no Fabric version for Minecraft 26.3.", Assert.Single(Store().Install("ghost", _ => { }).Problems));

            // After all six refusals the folder still holds only the sodium jar.
            Assert.Equal(new[] { "sodium-0.9.2.jar" }, ModFiles());
            Assert.False(Directory.Exists(GameFile("mod-staging")));
        }

        [Fact]
        public void UpdateFoundByFindUpdatesReplacesTheOldJar()
        {
            var appleskin = Mod("appleskin", "3.0.0");
            ModJar("appleskin-3.0.0.jar", "appleskin", "3.0.0");
            ModJar("modmenu-17.0.0.jar", "modmenu", "17.0.0");
            Mod("modmenu", "17.0.0", "17.1.0");
            appleskin.Versions.Add(Build("appleskin", "3.1.0", Jar("appleskin", "3.1.0")));
            var store = Store();
            // modmenu-17.0.0.jar is passed in as managed, so only appleskin counts as the player's
            // own jar.
            var list = store.ListInstalled(new[] { "modmenu-17.0.0.jar" });

            // Both projects have newer builds, appleskin 3.1.0 and modmenu 17.1.0.
            store.FindUpdates(list);
            var mine = list.Single(m => m.Id == "appleskin");
            Assert.Equal("appleskin-3.1.0.jar", mine.UpdateFile);
            Assert.Equal("id-appleskin", mine.ProjectId);
            // Managed jars are the launcher's to update.
            Assert.Null(list.Single(m => m.Id == "modmenu").UpdateUrl);

            // Update replaces the 3.0.0 jar with 3.1.0.
            var result = store.Update(mine, _ => { });
            Assert.True(result.Ok, string.Join(" ", result.Problems));
            Assert.Equal(new[] { "appleskin-3.1.0.jar", "modmenu-17.0.0.jar" }, ModFiles());
            // A fresh listing with nothing marked as managed reads the new version from the jar
            // that is now in the folder.
            Assert.Equal("3.1.0", store.ListInstalled(new string[0]).Single(m => m.Id == "appleskin").Version);
        }
    }
}
