using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Keepsake.Launcher.Stubs;

namespace Keepsake.Launcher.Tests
{
    // A test that reaches the web, Prism Launcher and cmd through their stand-ins in stubs/, with
    // the Minecraft folder (SELLAVAN_DIR) and Prism's folders (under Mono, XDG_CONFIG_HOME for
    // roaming AppData and XDG_DATA_HOME for local AppData) in the test's own folder.
    public abstract class StandInTest : GameDirTest
    {
        static readonly string PathBefore = Environment.GetEnvironmentVariable("PATH");
        protected readonly WebStandIn Web = new WebStandIn();

        protected StandInTest()
        {
            Environment.SetEnvironmentVariable("SELLAVAN_DIR", Path.Combine(Root, "minecraft"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "localappdata"));
            Environment.SetEnvironmentVariable("PATH", Stubs() + Path.PathSeparator + PathBefore);
            Web.LoaderVersions["26.3"] = new List<KeyValuePair<string, bool>>
            {
                new KeyValuePair<string, bool>("0.19.0-beta.1", false), new KeyValuePair<string, bool>("0.18.2", true)
            };
        }

        public override void Dispose()
        {
            Web.Dispose();
            foreach (var name in new[] { "SELLAVAN_DIR", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "KEEPSAKE_MANIFEST" })
                Environment.SetEnvironmentVariable(name, null);
            Environment.SetEnvironmentVariable("PATH", PathBefore);
            base.Dispose();
        }

        protected static string Stubs([CallerFilePath] string here = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here), "..", "stubs"));
        }

        // A Modrinth project whose versions, in the order given, each hold one Fabric jar for
        // Minecraft 26.3 named <slug>-<version>.jar, with the slug as its mod id.
        protected WebStandIn.Project Mod(string slug, params string[] versions)
        {
            var project = new WebStandIn.Project { Id = "id-" + slug, Slug = slug, Title = slug, Description = "The " + slug + " mod." };
            foreach (var v in versions) project.Versions.Add(Build(slug, v, Jar(slug, v)));
            Web.Projects.Add(project);
            return project;
        }

        protected static WebStandIn.Version Build(string slug, string version, byte[] jar)
        {
            return new WebStandIn.Version
            {
                Number = version, GameVersions = new List<string> { "26.3" },
                Files = new List<WebStandIn.ModFile> { new WebStandIn.ModFile { Name = slug + "-" + version + ".jar", Bytes = jar } }
            };
        }

        protected void Manifest(string json)
        {
            Web.Site["/client/manifest.json"] = Encoding.UTF8.GetBytes(json);
        }

        protected static string[] ModFiles()
        {
            return Directory.GetFiles(ModStore.ModsDir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }
    }
}
