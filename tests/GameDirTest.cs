using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

// The launcher reads its folders from environment variables, which are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keepsake.Launcher.Tests
{
    // Each test gets a fresh game folder (KEEPSAKE_GAME_DIR) under a folder of its own.
    public abstract class GameDirTest : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "sellavan-tests", Guid.NewGuid().ToString("N"));

        protected GameDirTest()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("KEEPSAKE_GAME_DIR", Path.Combine(Root, "game"));
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("KEEPSAKE_GAME_DIR", null);
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        protected static string GameFile(params string[] parts)
        {
            return Path.Combine(Setup.GameDir, Path.Combine(parts));
        }

        // A Fabric mod jar: fabric.mod.json with the id, the version and any more fields, and
        // nested jars given as (path, bytes) pairs.
        public static byte[] Jar(string id, string version, string more = "", params Tuple<string, byte[]>[] nested)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                {
                    var meta = "{\"schemaVersion\":1,\"id\":\"" + id + "\",\"version\":\"" + version + "\"" + (more.Length > 0 ? "," + more : "") + "}";
                    using (var w = new StreamWriter(zip.CreateEntry("fabric.mod.json").Open(), new UTF8Encoding(false))) w.Write(meta);
                    foreach (var n in nested)
                        using (var s = zip.CreateEntry(n.Item1).Open()) s.Write(n.Item2, 0, n.Item2.Length);
                }
                return ms.ToArray();
            }
        }

        // Puts a mod jar into the game's mods folder.
        protected static void ModJar(string file, string id, string version, string more = "")
        {
            Directory.CreateDirectory(ModStore.ModsDir);
            File.WriteAllBytes(Path.Combine(ModStore.ModsDir, file), Jar(id, version, more));
        }
    }
}
