/*
 * Holds the launcher user's choices with their defaults and persists them as one flat JSON object.
 * Load starts from a fresh instance and overrides each field whose camelCase key is present in the
 * file. Save writes the persisted fields back under the same keys, so a new setting needs a
 * matching entry in both methods. Errors in either direction are swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher {
    // The launcher's own settings, kept in launcher-settings.json in the
    // game folder.
    internal sealed class Options {
        // Which graphics shader to keep installed.
        public string    Shader         = "off";

        /// <summary>
        /// Zero unless the settings file supplies a value.
        /// </summary>
        public int       MemoryGb;
        public bool      CloseAfterLaunch = true;
        public bool      AddServer        = true;

        // Which game to start once everything is ready.
        public string    LaunchWith       = "minecraft";
        /// <summary>
        /// Null until set. Save writes null, and Load turns a JSON null back into null rather than
        /// an empty string.
        /// </summary>
        public string    PrismAccount;
        public bool      JoinOnStart      = true;

        // The background music that plays in the launcher window.
        public bool      Music            = true;
        /// <summary>
        /// Taken from the file as given, with no clamping to a range.
        /// </summary>
        public double    MusicVolume      = 0.25;
        public System.Collections.Generic.List<string> MusicStations
             = new System.Collections.Generic.List<string> { "lofi" };

        // Whether the performance mods are installed.
        public bool      Performance;

        /// <summary>
        /// Not read from or written to the settings file, so it is false at every start.
        /// </summary>
        public bool      Repair;

        // Whether the quality-of-life mods are installed. On by default.
        public bool      QolMods     = true;

        // Play music in the game itself. On by default.
        public bool      MusicInGame = true;

        // Whether Sodium is installed.
        public bool      Sodium           = true;

        // Start the game through Prism Launcher when it is chosen and installed.
        public bool      UsePrism {
            // Both conditions must hold. The comparison is exact and case-sensitive, so 'Prism' in
            // the file does not count.
            get { return LaunchWith == "prism" && Prism.Installed; }
        }

        /// <summary>
        /// Null entries in the file load as empty strings, so each entry keeps its position in the
        /// list.
        /// </summary>
        public System.Collections.Generic.List<string> SlotAccounts = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Values are converted to strings on load, so a number saved here comes back in its text
        /// form.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> SavedVideo =
              new System.Collections.Generic.Dictionary<string, string>();

        static string File {
            get { return Path.Combine(Setup.GameDir, "launcher-settings.json"); }
        }

        public static Options Load() {
            var o = new Options();
            try {
                // With no file present, every field keeps its default.
                if (System.IO.File.Exists(File)) {
                    var json = new JavaScriptSerializer();
                    var d = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(System.IO.File.ReadAllText(File));
                    object v;
                    if (d.TryGetValue("shader", out v))                  o.Shader        = Convert.ToString(v);
                    // Convert throws on values it cannot handle, such as "yes" for a boolean. The
                    // catch below then returns the instance with the fields read before that key
                    // already set and the rest at their defaults.
                    if (d.TryGetValue("memoryGb", out v))                o.MemoryGb      = Convert.ToInt32(v);
                    if (d.TryGetValue("closeAfterLaunch", out v))        o.CloseAfterLaunch = Convert.ToBoolean(v);
                    if (d.TryGetValue("addServer", out v))               o.AddServer        = Convert.ToBoolean(v);
                    if (d.TryGetValue("joinOnStart", out v))             o.JoinOnStart      = Convert.ToBoolean(v);
                    if (d.TryGetValue("launchWith", out v))              o.LaunchWith       = Convert.ToString(v);
                    if (d.TryGetValue("prismAccount", out v))            o.PrismAccount     = v == null ? null : Convert.ToString(v);
                    if (d.TryGetValue("music", out v))                   o.Music            = Convert.ToBoolean(v);
                    if (d.TryGetValue("musicVolume", out v))             o.MusicVolume      = Convert.ToDouble(v);
                    // The type check skips an array key holding the wrong kind of value instead of
                    // failing the whole load.
                    if (d.TryGetValue("musicStations", out v) && v is System.Collections.ArrayList)
                        o.MusicStations = ((System.Collections.ArrayList) v).Cast<object>().Select(x => Convert.ToString(x)).ToList();
                    if (d.TryGetValue("performance", out v)) o.Performance = Convert.ToBoolean(v);
                    if (d.TryGetValue("sodium", out v))                  o.Sodium        = Convert.ToBoolean(v);
                    if (d.TryGetValue("qolMods", out v))                 o.QolMods       = Convert.ToBoolean(v);
                    if (d.TryGetValue("musicInGame", out v))             o.MusicInGame   = Convert.ToBoolean(v);
                    if (d.TryGetValue("savedVideo", out v) && v is System.Collections.Generic.Dictionary<string, object>)
                        o.SavedVideo = ((System.Collections.Generic.Dictionary<string, object>) v)
                            .ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value));
                    if (d.TryGetValue("slotAccounts", out v) && v is System.Collections.ArrayList)
                        o.SlotAccounts = ((System.Collections.ArrayList) v)
                            .Cast<object>().Select(x => x == null ? "" : Convert.ToString(x)).ToList();
                }
            } catch (Exception) { /* a broken settings file is not worth failing over */ }
            return o;
        }

        public void Save() {
            try {
                // The folder is created first so that the write also works on a fresh install.
                Directory.CreateDirectory(Setup.GameDir);
                var d = new System.Collections.Generic.Dictionary<string, object> {
                    { "shader", Shader }, { "memoryGb", MemoryGb },
                    { "closeAfterLaunch", CloseAfterLaunch }, { "addServer", AddServer },
                    { "joinOnStart", JoinOnStart }, { "launchWith", LaunchWith },
                    { "prismAccount", PrismAccount },
                    { "music", Music }, { "musicVolume", MusicVolume }, { "musicStations", MusicStations },
                    { "performance", Performance }, { "sodium", Sodium },
                    { "qolMods", QolMods }, { "musicInGame", MusicInGame }, { "savedVideo", SavedVideo },
                    { "slotAccounts", SlotAccounts }
                };
                // The whole file is rewritten from the current values on every save.
                System.IO.File.WriteAllText(File, new JavaScriptSerializer().Serialize(d));
            } catch (Exception) { /* not worth failing over */ }
        }
    }
}
