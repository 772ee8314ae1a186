/*
 * Reads Fabric mod metadata out of jars, including jars nested inside them, and checks the mods
 * for duplicates, missing or mismatched dependencies and declared conflicts, using Fabric-style
 * version predicates and comparisons. It also applies pack-owned game settings: performance mode
 * edits options.txt and records the player's replaced values in Options.SavedVideo so they can be
 * restored, and the music switch edits one JSON field in the client mod's config. Finally it sets
 * up Prism Launcher instances whose game folders are junctions into Setup.GameDir, reads Prism's
 * accounts, finds busy slots and launches a slot. WriteInstance must run before PrepareSlot,
 * because extra slots copy slot 1's instance.cfg and mmc-pack.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher {
    // Reads Fabric mods and checks their dependencies and conflicts.
    internal static class FabricMods
    {
        /// <summary>
        /// One entry from a fabric.mod.json; a single jar can yield several, the outer mod and each
        /// nested one, and all of them carry the outer jar's file name.
        /// </summary>
        public sealed class Mod
        {
            public string Id;
            public string Name;
            public string Version;
            public string File;
            public bool Nested;
            /// <summary>
            /// Extra ids this mod also answers to when Check resolves dependencies.
            /// </summary>
            public List<string> Provides = new List<string>();
            /// <summary>
            /// Depends and Breaks map a mod id to a predicate, which is a string or an ArrayList of
            /// alternatives; when filled by Obj the keys ignore case.
            /// </summary>
            public Dictionary<string, object> Depends = new Dictionary<string, object>();
            public Dictionary<string, object> Breaks = new Dictionary<string, object>();
        }

        /// <summary>
        /// File is the jar being blamed, Other is the conflicting jar for a break (null otherwise),
        /// and Message is the text shown.
        /// </summary>
        public sealed class Problem { public string File, Other, Message; }

        // What the game and loader provide, which nothing should be blamed for.
        public static Dictionary<string, string> Builtins(string minecraft, string loader)
        {
            // Case-insensitive, so Check finds "Minecraft" or "minecraft" alike; an empty loader
            // falls back to a fixed version, and java and mixinextras are always reported at fixed
            // versions.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "minecraft", minecraft },
                { "fabricloader", string.IsNullOrEmpty(loader) ? "0.20.1" : loader },
                { "java", "25" },
                { "mixinextras", "0.5.5" }
            };
        }

        public static List<Mod> ReadJar(string path)
        {
            // Errors from opening the zip propagate; ReadFolder is the caller that catches them.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(path)) { return Read(zip, Path.GetFileName(path), false); }
        }

        /// <summary>
        /// Returns an empty list when the archive has no fabric.mod.json at its root, otherwise the
        /// outer mod first and then every nested mod, found recursively to any depth.
        /// </summary>
        private static List<Mod> Read(System.IO.Compression.ZipArchive zip, string file, bool nested)
        {
            var found = new List<Mod>();
            var entry = zip.GetEntry("fabric.mod.json");
            if (entry == null) return found;
            Dictionary<string, object> meta;
            using (var reader = new StreamReader(entry.Open()))
                meta = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
            var mod = new Mod
            {
                Id = Str(meta, "id"), Name = Str(meta, "name"), Version = Str(meta, "version"),
                File = file, Nested = nested, Depends = Obj(meta, "depends"), Breaks = Obj(meta, "breaks")
            };
            // Name falls back to Id, which Str makes "" when absent.
            if (string.IsNullOrEmpty(mod.Name)) mod.Name = mod.Id;
            object provides;
            // Provides is only read when it is a JSON array; any other shape leaves the empty
            // list.
            if (meta.TryGetValue("provides", out provides) && provides is System.Collections.ArrayList)
                mod.Provides = ((System.Collections.ArrayList)provides).Cast<object>().Select(o => Convert.ToString(o)).ToList();
            found.Add(mod);
            object jars;
            if (meta.TryGetValue("jars", out jars) && jars is System.Collections.ArrayList)
            {
                // Entries that are not JSON objects are skipped, and so is any path in "file" that
                // has no entry in this archive.
                foreach (var nestedMeta in ((System.Collections.ArrayList)jars).OfType<Dictionary<string, object>>())
                {
                    var side = zip.GetEntry(Str(nestedMeta, "file"));
                    if (side == null) continue;
                    using (var stream = side.Open())
                    using (var copy = new MemoryStream())
                    {
                        // ZipArchive in read mode needs a seekable stream, which an entry stream
                        // is not, so the inner jar is buffered in memory and rewound to its start.
                        stream.CopyTo(copy); copy.Position = 0;
                        // A nested file that is not a valid zip throws InvalidDataException and is
                        // skipped without a problem being reported.
                        try { using (var inner = new System.IO.Compression.ZipArchive(copy, System.IO.Compression.ZipArchiveMode.Read)) found.AddRange(Read(inner, file, true)); }
                        catch (InvalidDataException) { }
                    }
                }
            }
            return found;
        }

        // Every jar in the mods folder, skipping any that is not one.
        public static List<Mod> ReadFolder(string dir, List<Problem> problems)
        {
            // A missing folder yields no mods and no problems; only *.jar files directly in the
            // folder are scanned.
            var found = new List<Mod>();
            if (!Directory.Exists(dir)) return found;
            foreach (var jar in Directory.GetFiles(dir, "*.jar"))
            {
                try
                {
                    var mods = ReadJar(jar);
                    // problems may be null, in which case unreadable or non-Fabric jars are
                    // skipped silently.
                    if (mods.Count == 0 && problems != null)
                        problems.Add(new Problem { File = Path.GetFileName(jar), Message = Path.GetFileName(jar) + " is not a Fabric mod (Forge/NeoForge mods do not work here)." });
                    found.AddRange(mods);
                }
                catch (Exception ex)
                {
                    // One bad jar is reported and the scan goes on with the rest.
                    if (problems != null) problems.Add(new Problem { File = Path.GetFileName(jar), Message = Path.GetFileName(jar) + " could not be read (" + ex.Message + ")." });
                }
            }
            return found;
        }

        /// <summary>
        /// First builds a map from each id to the copy that counts, then checks only top-level mods
        /// against that map and the builtins.
        /// </summary>
        public static List<Problem> Check(List<Mod> mods, Dictionary<string, string> builtins)
        {
            var problems = new List<Problem>();
            var have = new Dictionary<string, Mod>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in mods)
            {
                // Mods with no id, as Str leaves them when "id" is missing, take no part in the
                // check.
                if (string.IsNullOrEmpty(mod.Id)) continue;
                Mod other;
                // Only two top-level jars with the same id and different file names are reported;
                // nested copies never count as duplicates.
                if (!mod.Nested && have.TryGetValue(mod.Id, out other) && !other.Nested && other.File != mod.File)
                    problems.Add(new Problem { File = mod.File, Message = mod.Name + " is installed twice (" + other.File + " and " + mod.File + ")." });
                // A top-level copy beats a nested one, and between two of the same kind the higher
                // version wins. Example: nested foo 2.0 seen first, then top-level foo 1.0, leaves
                // 1.0; top-level 1.0 first, then nested 2.0, also leaves 1.0.
                if (!have.ContainsKey(mod.Id) || (have[mod.Id].Nested && !mod.Nested) || (have[mod.Id].Nested == mod.Nested && Compare(mod.Version, have[mod.Id].Version) > 0))
                    have[mod.Id] = mod;
                // A provided id only fills an empty slot; a mod with that real id seen later can
                // still replace it under the rule above.
                foreach (var p in mod.Provides) if (!have.ContainsKey(p)) have[p] = mod;
            }
            // Builtins take priority over installed mods; null means the id is neither built in
            // nor installed.
            Func<string, string> version = id =>
            {
                string builtin; if (builtins.TryGetValue(id, out builtin)) return builtin;
                Mod m; return have.TryGetValue(id, out m) ? m.Version : null;
            };
            // Nested mods are checked against but never checked themselves, so their own depends
            // and breaks are not enforced.
            foreach (var mod in mods.Where(x => !x.Nested))
            {
                foreach (var dep in mod.Depends)
                {
                    var haveNow = version(dep.Key);
                    // A dependency that is absent and one present at a version outside the
                    // predicate produce different messages.
                    if (haveNow == null) problems.Add(new Problem { File = mod.File, Message = mod.Name + " needs " + dep.Key + " " + Describe(dep.Value) + ", which is not installed." });
                    else if (!Matches(haveNow, dep.Value)) problems.Add(new Problem { File = mod.File, Message = mod.Name + " needs " + dep.Key + " " + Describe(dep.Value) + " but " + haveNow + " is installed." });
                }
                foreach (var b in mod.Breaks)
                {
                    var haveNow = version(b.Key);
                    // A break is reported only when the target exists, its version is inside the
                    // predicate, and it is not the mod itself.
                    if (haveNow == null || !Matches(haveNow, b.Value) || string.Equals(b.Key, mod.Id, StringComparison.OrdinalIgnoreCase)) continue;
                    // A target that is only a builtin has no jar, so Other stays null.
                    Mod other; var otherFile = have.TryGetValue(b.Key, out other) ? other.File : null;
                    problems.Add(new Problem { File = mod.File, Other = otherFile, Message = mod.Name + " does not work with " + b.Key + " " + haveNow + "." });
                }
            }
            return problems;
        }

        /// <summary>
        /// An array predicate reads as its alternatives joined by " or ", a string as itself.
        /// </summary>
        private static string Describe(object predicate)
        {
            var list = predicate as System.Collections.ArrayList;
            return list == null ? Convert.ToString(predicate) : string.Join(" or ", list.Cast<object>().Select<object, string>(Convert.ToString));
        }

        // Whether a version is in a Fabric predicate such as ">=0.16.14 <1.0.0" or "~1.2".
        public static bool Matches(string version, object predicate)
        {
            var list = predicate as System.Collections.ArrayList;
            // An array means any alternative may match, and an empty array matches every version.
            if (list != null) return list.Count == 0 || list.Cast<object>().Any(p => Matches(version, p));
            var text = Convert.ToString(predicate).Trim();
            if (text.Length == 0) return true;
            // Space-separated terms must all hold: 0.17.0 passes ">=0.16.14 <1.0.0", while 1.0.0
            // fails the second term.
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(p => One(version, p));
        }

        /// <summary>
        /// Tests one term; the operator list is scanned in order so "&gt;=" and "&lt;=" are taken
        /// before "&gt;", "&lt;" and "=".
        /// </summary>
        private static bool One(string version, string p)
        {
            if (p == "*") return true;
            var op = "";
            foreach (var candidate in new[] { ">=", "<=", ">", "<", "=", "^", "~" })
                if (p.StartsWith(candidate)) { op = candidate; p = p.Substring(candidate.Length); break; }
            // Wildcards only apply without an operator. For "1.20.x" the prefix parts are [1, 20];
            // "1.20.4" matches, "1.21" does not, and missing version parts count as 0.
            if (op == "" && (p.Contains(".x") || p.Contains(".X") || p.Contains(".*")))
            {
                var prefix = p.Split(new[] { ".x", ".X", ".*" }, StringSplitOptions.None)[0];
                var pre = Parts(prefix);
                var ver = Parts(version);
                for (var i = 0; i < pre.Length; i++) if ((i < ver.Length ? ver[i] : 0) != pre[i]) return false;
                return true;
            }
            // The comparison uses the term with its operator removed.
            var cmp = Compare(version, p);
            switch (op)
            {
                case ">=": return cmp >= 0;
                case "<=": return cmp <= 0;
                case ">": return cmp > 0;
                case "<": return cmp < 0;
                // Caret requires the same first part and a version not lower: ^1.2.0 accepts 1.5.0
                // but not 2.0.0 or 1.1.0; only the first part is checked even when it is 0.
                case "^":
                {
                    var parts = Parts(p); var have = Parts(version);
                    return (have.Length > 0 ? have[0] : 0) == (parts.Length > 0 ? parts[0] : 0) && cmp >= 0;
                }
                // Tilde also fixes the second part: ~1.2 accepts 1.2.9 but not 1.3.0.
                case "~":
                {
                    var parts = Parts(p); var have = Parts(version);
                    return (have.Length > 0 ? have[0] : 0) == (parts.Length > 0 ? parts[0] : 0)
                        && (have.Length > 1 ? have[1] : 0) == (parts.Length > 1 ? parts[1] : 0) && cmp >= 0;
                }
                // No operator, or "=", means equal under Compare, so "1.0" equals "1.0.0" and
                // build metadata after "+" is ignored.
                default: return cmp == 0;
            }
        }

        /// <summary>
        /// Each dot segment of the core is read by its leading digits, any other segment or an
        /// overflowing number becoming 0: "1.20.4-beta+build" gives [1, 20, 4] and "rc1" gives [0].
        /// </summary>
        private static long[] Parts(string v)
        {
            var core = Core(v);
            var values = new List<long>();
            foreach (var p in core.Split('.'))
            {
                long n;
                values.Add(long.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0);
            }
            return values.ToArray();
        }
        /// <summary>
        /// Drops build metadata after the first "+", then any pre-release tag after the first "-".
        /// </summary>
        private static string Core(string v) { v = (v ?? "").Trim(); var b = v.IndexOf('+'); if (b >= 0) v = v.Substring(0, b); var d = v.IndexOf('-'); return d < 0 ? v : v.Substring(0, d); }
        /// <summary>
        /// The pre-release tag, without build metadata, or "" when there is none.
        /// </summary>
        private static string Pre(string v) { v = (v ?? "").Trim(); var b = v.IndexOf('+'); if (b >= 0) v = v.Substring(0, b); var d = v.IndexOf('-'); return d < 0 ? "" : v.Substring(d + 1); }

        /// <summary>
        /// Numeric parts are compared first, padding the shorter with zeros; only on a tie does the
        /// pre-release tag decide.
        /// </summary>
        public static int Compare(string a, string b)
        {
            var x = Parts(a);
            var y = Parts(b);
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var p = i < x.Length ? x[i] : 0;
                var q = i < y.Length ? y[i] : 0;
                if (p != q) return p < q ? -1 : 1;
            }
            var pa = Pre(a);
            var pb = Pre(b);
            if (pa.Length == 0 || pb.Length == 0)
                return pa.Length == pb.Length ? 0 : (pa.Length == 0 ? 1 : -1);
            var si = pa.Split('.');
            var sj = pb.Split('.');
            for (var i = 0; i < Math.Max(si.Length, sj.Length); i++)
            {
                // When one tag is a prefix of the other, the shorter one is lower: "beta" is below
                // "beta.1".
                if (i >= si.Length) return -1;
                if (i >= sj.Length) return 1;
                long l1, l2;
                // Two numeric identifiers compare as numbers, otherwise ordinally: "beta.2" is
                // below "beta.11", and "alpha" is below "beta".
                var cmp = long.TryParse(si[i], out l1) && long.TryParse(sj[i], out l2) ? l1.CompareTo(l2) : string.CompareOrdinal(si[i], sj[i]);
                if (cmp != 0) return Math.Sign(cmp);
            }
            return 0;
        }

        /// <summary>
        /// Missing or null values become "", never null.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object v;
            // The copy ignores case in its keys; a missing or non-object value gives an empty map,
            // so no dependency or break is checked.
            return d.TryGetValue(k, out v) && v is Dictionary<string, object>
                ? new Dictionary<string, object>((Dictionary<string, object>)v, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, object>();
        }
    }

    // Game options that belong to the pack rather than to the player.
    //
    // Performance mode forces video settings the world is drawn with and
    // undoes only what it changed, so the player's own settings survive it.
    //
    // The in-game music switch is one field in the client mod's configuration file.
    internal static class GameOptions
    {
        // Video lines performance mode tightens. The third column says when a player's own lower ("max") or higher ("min") value is kept.
        private static readonly string[][] Light =
        {
            new[] { "renderDistance", "8", "max" },
            new[] { "simulationDistance", "6", "max" },
            new[] { "entityShadows", "false", "" },
            new[] { "biomeBlendRadius", "0", "" },
            new[] { "particles", "1", "min" },
            new[] { "renderClouds", "\"false\"", "" },
            new[] { "graphicsPreset", "\"custom\"", "" },
        };

        /// <summary>
        /// Each part is caught on its own, so a failure in the video settings still lets the music
        /// setting apply; failures are only logged.
        /// </summary>
        public static void Apply(Options options, Action<string> log)
        {
            try { Video(options, log); }
            catch (Exception ex) { log("Could not change the video settings: " + ex.Message); }
            try { InGameMusic(options.MusicInGame); }
            catch (Exception ex) { log("Could not change the in-game music setting: " + ex.Message); }
        }

        /// <summary>
        /// A non-empty SavedVideo is what marks performance mode as currently applied, so nothing
        /// is done when that already matches the wanted state.
        /// </summary>
        private static void Video(Options options, Action<string> log)
        {
            var path = Path.Combine(Setup.GameDir, "options.txt");
            var wanted = options.Performance;
            var on = options.SavedVideo.Count > 0;
            if (wanted == on) return;

            var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            // Keys match by the "key:" prefix of a line; the first such line wins.
            Func<string, int> find = key => lines.FindIndex(l => l.StartsWith(key + ":"));

            if (wanted)
            {
                // Remember each value once, so turning performance mode off
                // does what the player had rather than what this build forces.
                foreach (var line in Light)
                {
                    var i = find(line[0]);
                    // The value is everything after the colon, or null when the key is missing.
                    var current = i >= 0 ? lines[i].Substring(line[0].Length + 1) : null;
                    var value = line[1];
                    int have, want;
                    // Numeric values the player already has at or past the target are kept:
                    // renderDistance 6 stays under "max" 8, while 12 is saved and set to 8;
                    // particles 2 stays under "min" 1. Lines with an empty third column, or
                    // non-numeric values, are always replaced.
                    var already = current != null && int.TryParse(current, out have) && int.TryParse(value, out want)
                                  && ((line[2] == "max" && have <= want) || (line[2] == "min" && have >= want));
                    if (already) continue;
                    // A key missing from the file is saved as "", so turning the mode off deletes
                    // the line again.
                    options.SavedVideo[line[0]] = current ?? "";
                    Set(lines, line[0], value);
                }
                // The "=" marker keeps SavedVideo non-empty, so the mode counts as on even when
                // every value was already kept, and restoring skips it.
                if (options.SavedVideo.Count == 0) options.SavedVideo["renderDistance"] = "=";
                log("Performance mode: render distance 8, fewer particles, no clouds or entity shadows.");
            }
            else
            {
                // Restoring removes lines saved as "", skips the "=" marker and writes back every
                // other saved value.
                foreach (var kv in options.SavedVideo)
                {
                    if (kv.Value == "=")
                        continue;
                    if (kv.Value.Length == 0)
                        lines.RemoveAll(l => l.StartsWith(kv.Key + ":"));
                    else Set(lines, kv.Key, kv.Value);
                }
                options.SavedVideo.Clear();
                log("Performance mode off: your own video settings are back.");
            }

            // Options are saved after options.txt is written, so the stored SavedVideo follows the
            // file's new state on the next start.
            Directory.CreateDirectory(Setup.GameDir);
            File.WriteAllLines(path, lines);
            options.Save();
        }

        /// <summary>
        /// Replaces the first line for the key or appends a new one at the end.
        /// </summary>
        private static void Set(List<string> lines, string key, string value)
        {
            var i = lines.FindIndex(l => l.StartsWith(key + ":"));
            if (i >= 0) lines[i] = key + ":" + value;
            else lines.Add(key + ":" + value);
        }

        // The setting lives in KeepsakeClient's own configuration file. Rewriting
        // that file by hand means understanding its format, so the one field is
        // changed in place and the rest of the file is left exactly as it was.
        private static void InGameMusic(bool on)
        {
            var dir = Path.Combine(Setup.GameDir, "config");
            var path = Path.Combine(dir, "keepsakeclient.json");
            var text = File.Exists(path) ? File.ReadAllText(path) : "";
            // Only a literal true or false value is recognised; any other value for musicOn is not
            // matched.
            var pattern = new System.Text.RegularExpressions.Regex("\"musicOn\"\\s*:\\s*(true|false)");
            var word = on ? "true" : "false";
            string updated;
            // Only the first occurrence is replaced, leaving the rest of the text untouched.
            if (pattern.IsMatch(text))
                updated = pattern.Replace(text, "\"musicOn\": " + word, 1);
            else if (text.Trim().Length == 0)
            {
                // With no file content, turning music on writes nothing; only turning it off
                // creates the file.
                if (on) return;
                updated = "{\n  \"musicOn\": false\n}\n";
            }
            else
            {
                // Otherwise the field is inserted right after the first "{", and text with no "{"
                // is left as it is.
                var i = text.IndexOf('{');
                if (i < 0) return;
                var rest = text.Substring(i + 1);
                // A comma follows only when the object had other members: "{}" becomes an object
                // holding just musicOn.
                updated = text.Substring(0, i + 1) + "\n  \"musicOn\": " + word + (rest.TrimStart().StartsWith("}") ? "" : ",") + rest;
            }
            // Unchanged text is not rewritten, so the file and its timestamp stay as they were.
            if (updated == text)
                return;
            Directory.CreateDirectory(dir);
            // UTF-8 without a byte order mark.
            File.WriteAllText(path, updated, new UTF8Encoding(false));
        }
    }

    // Prism Launcher, the other way to start the game. SellaVan gets its own
    // instances there, one a game window ("slot"): slot 1 is the profile id,
    // slots 2 to 4 add their number. Every instance plays out of the game
    // folder, through directory junctions, so all windows share the mods and
    // settings this launcher keeps up to date.
    internal static class Prism
    {
        const int Slots = 4;

        public static string Exe
        {
            // Prism's program file under the local application data folder; Installed only checks
            // that this file exists.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PrismLauncher", "prismlauncher.exe"); }
        }

        public static bool Installed { get { return File.Exists(Exe); } }

        static string Dir
        {
            // Prism's data folder in roaming application data, holding its instances and
            // accounts.json.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrismLauncher"); }
        }

        /// <summary>
        /// Slot 1 uses the profile id itself and slot 3 uses the id followed by "-3".
        /// </summary>
        static string InstanceId(int slot) { return slot == 1 ? Setup.ProfileId : Setup.ProfileId + "-" + slot; }
        static string InstanceDir(int slot) { return Path.Combine(Dir, "instances", InstanceId(slot)); }
        static string GameFolder(int slot) { return Path.Combine(InstanceDir(slot), ".minecraft"); }

        /// <summary>
        /// Builds slot 1 only; instance.cfg is read and written back in place, and memory is given
        /// in megabytes, so 4 GB becomes MaxMemAlloc=4096.
        /// </summary>
        public static void WriteInstance(string minecraft, string loader, int memoryGb, string joinServer, Action<string> log)
        {
            var dir = InstanceDir(1);
            Directory.CreateDirectory(dir);
            var cfg = Path.Combine(dir, "instance.cfg");
            // A null value removes the line, so no old server address is left behind.
            Config(cfg, cfg, new Dictionary<string, string>
            {
                { "InstanceType", "OneSix" }, { "name", "SellaVan" },
                { "OverrideMemory", "true" }, { "MaxMemAlloc", (memoryGb * 1024).ToString() },
                { "JoinServerOnLaunch", joinServer != null ? "true" : "false" }, { "JoinServerOnLaunchAddress", joinServer }
            });
            var pack = new Dictionary<string, object>
            {
                { "components", new[]
                    {
                        new Dictionary<string, object> { { "uid", "net.minecraft" }, { "version", minecraft } },
                        new Dictionary<string, object> { { "uid", "net.fabricmc.fabric-loader" }, { "version", loader } }
                    } },
                { "formatVersion", 1 }
            };
            // mmc-pack.json pins the Minecraft and Fabric loader versions Prism loads for the
            // instance.
            File.WriteAllText(Path.Combine(dir, "mmc-pack.json"), new JavaScriptSerializer().Serialize(pack), new UTF8Encoding(false));
            // An existing .minecraft folder is left alone, since Junction only links where nothing
            // exists yet.
            Junction(GameFolder(1), Setup.GameDir);
            log("Prism Launcher instance ready: Minecraft " + minecraft + ", Fabric " + loader + ", " + memoryGb + " GB.");
        }

        // Writes the given keys under [General] and keeps every other line as
        // Prism left it.
        static void Config(string from, string to, Dictionary<string, string> values)
        {
            var lines = File.Exists(from) ? File.ReadAllLines(from).ToList() : new List<string>();
            // Lines for the given keys are removed wherever they are in the file, even outside
            // [General], before the new ones go in.
            lines.RemoveAll(l => values.Keys.Any(k => l.StartsWith(k + "=")));
            var at = lines.IndexOf("[General]");
            // Without a [General] header one is put at the top, and the new keys always follow
            // directly after the header.
            if (at < 0) lines.Insert(at = 0, "[General]");
            lines.InsertRange(at + 1, values.Where(kv => kv.Value != null).Select(kv => kv.Key + "=" + kv.Value));
            File.WriteAllLines(to, lines);
        }

        // A directory junction, made by cmd the way Windows makes them, and
        // only when nothing is there yet.
        static void Junction(string link, string target)
        {
            // The target is created first so the junction points at a real folder; a non-zero exit
            // from mklink raises IOException.
            if (Directory.Exists(link) || File.Exists(link)) return;
            Directory.CreateDirectory(target);
            var start = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c mklink /J \"" + link + "\" \"" + target + "\"") { UseShellExecute = false, CreateNoWindow = true };
            using (var p = System.Diagnostics.Process.Start(start))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("Could not link " + link + " to " + target + ".");
            }
        }

        // The profile names of Prism's accounts, in its order; latest is the
        // active one, else the last listed.
        public static List<string> Accounts(out string latest)
        {
            // Any failure, such as a missing file, bad JSON or no "accounts" array, yields an
            // empty list and a null latest.
            latest = null;
            var names = new List<string>();
            try
            {
                var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Dir, "accounts.json")));
                foreach (var account in ((System.Collections.ArrayList)doc["accounts"]).OfType<Dictionary<string, object>>())
                {
                    object profile, name, active;
                    // Accounts without a profile object or profile name are left out.
                    if (!account.TryGetValue("profile", out profile) || !(profile is Dictionary<string, object>)
                        || !((Dictionary<string, object>)profile).TryGetValue("name", out name) || name == null) continue;
                    names.Add(Convert.ToString(name));
                    // When several accounts are marked active, the last one listed wins.
                    if (account.TryGetValue("active", out active) && Convert.ToBoolean(active)) latest = names.Last();
                }
            }
            catch (Exception) { latest = null; return new List<string>(); }
            if (latest == null) latest = names.LastOrDefault();
            return names;
        }

        // A slot is open while its game holds logs/latest.log open, so the
        // file cannot be opened here with no sharing.
        public static List<int> RunningSlots()
        {
            // Every slot from 1 to 4 is checked, and one whose log file does not exist counts as
            // free.
            var open = new List<int>();
            for (var slot = 1; slot <= Slots; slot++)
            {
                var file = Path.Combine(GameFolder(slot), "logs", "latest.log");
                if (File.Exists(file) && Setup.HeldOpen(file)) open.Add(slot);
            }
            return open;
        }

        public static int FreeSlot()
        {
            var open = RunningSlots();
            // The lowest free slot, or -1 when all four are busy.
            for (var slot = 1; slot <= Slots; slot++) if (!open.Contains(slot)) return slot;
            return -1;
        }

        // Slots 2 to 4 copy slot 1's instance and get a game folder of their
        // own: the mods, configs and shaders are the game folder's, options
        // and the server list are copies, and the logs are their own.
        public static void PrepareSlot(int slot, Action<string> log)
        {
            // Needs WriteInstance to have run, since File.Copy throws when slot 1's mmc-pack.json
            // is missing; slot 1 needs no preparation.
            if (slot == 1) return;
            var dir = InstanceDir(slot);
            var game = GameFolder(slot);
            Directory.CreateDirectory(game);
            // Slot 1's settings carry over except the name, which gets the slot number.
            Config(Path.Combine(InstanceDir(1), "instance.cfg"), Path.Combine(dir, "instance.cfg"), new Dictionary<string, string> { { "name", "SellaVan " + slot } });
            File.Copy(Path.Combine(InstanceDir(1), "mmc-pack.json"), Path.Combine(dir, "mmc-pack.json"), true);
            // Shared folders are junctions, and ones that already exist are kept as they are.
            foreach (var shared in new[] { "mods", "config", "shaderpacks" })
                Junction(Path.Combine(game, shared), Path.Combine(Setup.GameDir, shared));
            foreach (var copy in new[] { "options.txt", "servers.dat" })
                if (File.Exists(Path.Combine(Setup.GameDir, copy))) File.Copy(Path.Combine(Setup.GameDir, copy), Path.Combine(game, copy), true);
            log("Prism Launcher game window " + slot + " ready.");
        }

        public static void Launch(string account, int slot = 1)
        {
            // With no account the --profile option is left out; the account name is passed in
            // quotes.
            var args = "--launch " + InstanceId(slot) + (string.IsNullOrEmpty(account) ? "" : " --profile \"" + account + "\"");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe, args) { UseShellExecute = false });
        }
    }
}
