using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher
{
    // Which jar in the mods folder each mod the player added is. Entries whose
    // jar is gone, whether switched on or off, are dropped when loading.
    internal static class UserMods
    {
        static string File { get { return Path.Combine(Setup.GameDir, "user-mods.json"); } }

        public static Dictionary<string, string> Load()
        {
            try
            {
                if (System.IO.File.Exists(File))
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File));
                    // An entry stays while either the jar or its ".disabled" copy exists, so
                    // switching a mod off does not make the launcher forget it.
                    if (d != null) return d.Where(kv => System.IO.File.Exists(Path.Combine(ModStore.ModsDir, kv.Value)) || System.IO.File.Exists(Path.Combine(ModStore.ModsDir, kv.Value + ".disabled"))).ToDictionary(kv => kv.Key, kv => kv.Value);
                }
            }
            catch (Exception) { }
            // A missing file, an unreadable file or JSON that will not parse all give an empty map
            // rather than an error.
            return new Dictionary<string, string>();
        }

        public static void Save(Dictionary<string, string> d)
        {
            Directory.CreateDirectory(Setup.GameDir);
            System.IO.File.WriteAllText(File, new JavaScriptSerializer().Serialize(d));
        }
    }
}
