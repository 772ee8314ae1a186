/*
 * Installs or refreshes a modded Minecraft setup. It installs the loader version (or only resolves
 * it when Prism Launcher is used), then mods and shader packs from Modrinth and the client jar,
 * and writes the game and launcher settings. Run drives it in one fixed order and reports progress
 * from 4 to 100. Between runs, the only shared state is keepsake-installer.json in GameDir, which
 * lists the file names the last successful run put in place. That list decides which jars count as
 * the player's own and which old ones may be deleted. The static helpers at the end check whether
 * the game or the launcher is running and open the launcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher
{
    internal sealed class Setup
    {
        /// <summary>
        /// Key of the profile entry inside the launcher's profiles object; WriteProfile replaces
        /// the entry under this key on each run.
        /// </summary>
        public const string ProfileId = "sellavan";
        const string ManifestUrl = "https://modpack-site.example/client/manifest.json";

        readonly Manifest m;
        readonly Options options;
        readonly Action<string> log;
        readonly Action<int> progress;
        /// <summary>
        /// Copied from the manifest so ResolveLoader can fill in the loader when the manifest
        /// leaves it empty.
        /// </summary>
        string minecraft, loader;

        public Setup(Manifest manifest, Options options, Action<string> log, Action<int> progress)
        {
            m = manifest;
            this.options = options;
            minecraft = manifest.Minecraft;
            loader = manifest.Loader;
            // Every message goes to the log file first and then to the caller's callback.
            this.log = (msg) => { Log.Write(msg); log(msg); };
            this.progress = progress;
        }

        /// <summary>
        /// Holds the launcher's files (versions, launcher_profiles.json); SELLAVAN_DIR overrides
        /// the default %APPDATA%\.minecraft.
        /// </summary>
        public static string MinecraftDir
        {
            get
            {
                var test = Environment.GetEnvironmentVariable("SELLAVAN_DIR");
                return test ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft");
            }
        }
        /// <summary>
        /// Holds the game's own files (mods, config, shaderpacks, servers.dat, the state file);
        /// KEEPSAKE_GAME_DIR overrides the default %APPDATA%\.sellavan.
        /// </summary>
        public static string GameDir
        {
            get
            {
                var test = Environment.GetEnvironmentVariable("KEEPSAKE_GAME_DIR");
                return test ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".sellavan");
            }
        }

        /// <summary>
        /// The limit is 64 MiB of characters, so long version lists and large launcher profile
        /// files with embedded icons still deserialize.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public void Run()
        {
            progress(4);
            Directory.CreateDirectory(GameDir);
            Directory.CreateDirectory(MinecraftDir);

            // Read before anything changes, so the list reflects the last successful run, not this
            // one.
            var state = ReadState();
            var modsDir = Path.Combine(GameDir, "mods");
            Directory.CreateDirectory(modsDir);

            if (options.Repair)
            {
                // Deleting the managed files makes InstallFromModrinth find no file and download
                // each one again. The names stay in state.Managed, and the cleanup loop below
                // skips them because they no longer exist.
                foreach (var name in state.Managed) TryDelete(Path.Combine(modsDir, name));
                var shaderDir = Path.Combine(GameDir, "shaderpacks");
                foreach (var shader in m.Shaders.Values)
                    if (Directory.Exists(shaderDir))
                        foreach (var f in Directory.GetFiles(shaderDir, "*.zip"))
                            if (state.Managed.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)) TryDelete(f);
                log("Repairing: downloading everything again.");
            }

            string fabricId = null;
            // With Prism, fabricId stays null and WriteProfile is never reached.
            if (options.UsePrism)
            {
                // Prism Launcher sets up Minecraft and the loader itself, so
                // only the loader version is needed here.
                ResolveLoader();
            }
            else
            {
                fabricId = InstallFabric();
                // The join copy replaces fabricId, so the launcher profile points at the copy
                // instead of the plain loader version.
                if (options.JoinOnStart) fabricId = InstallJoinVersion(fabricId);
            }

            // Progress runs from 20 to 60 across the mod downloads, then 65, 82 and 100.
            progress(20);
            var installed = new List<string>();

            // Start with the mods, then the optional ones the player picked;
            // a slug that is already in the list is not added twice.
            var wanted = m.Mods.Where(spec => options.Sodium || !Manifest.SodiumMods.Contains(Slug(spec), StringComparer.OrdinalIgnoreCase)).ToList();
            var optional = new List<string>();
            if (options.Performance) optional.AddRange(m.PerfMods);
            if (options.QolMods) optional.AddRange(m.QolMods);
            var slugs = new HashSet<string>(wanted.Select(Slug), StringComparer.OrdinalIgnoreCase);
            // HashSet.Add returns false for a slug already seen, ignoring case, so an optional mod
            // that duplicates a main mod or an earlier optional one is dropped. ToList runs this
            // filter exactly once.
            optional = optional.Where(spec => slugs.Add(Slug(spec))).ToList();

            var ownJars = OwnJars(modsDir, state.Managed);
            // Example: 8 mods in total, after the 4th one progress is 20 + 4*40/8 = 40. The Max
            // keeps an empty list from dividing by zero.
            int done = 0, total = Math.Max(1, wanted.Count + optional.Count);
            foreach (var spec in wanted)
            {
                // A failure here is not caught, so Run stops before WriteState and the previous
                // state file stays as it was.
                installed.Add(InstallFromModrinth(spec, "fabric", modsDir));
                done++; progress(20 + done * 40 / Math.Max(1, total));
            }
            foreach (var spec in optional)
            {
                var slug = Slug(spec);
                // Only optional mods defer to a jar the player added themselves; the main mods are
                // always installed.
                if (ownJars.Any(f => SameMod(f, slug))) { log("Keeping your own " + slug + "."); }
                else
                {
                    try { installed.Add(InstallFromModrinth(spec, "fabric", modsDir)); }
                    catch (Exception ex) { log("Skipped " + slug + " this time: " + ex.Message); }
                }
                done++; progress(20 + done * 40 / Math.Max(1, total));
            }

            if (!options.Sodium) log("Sodium is off (and Iris, which needs it), so shaders are off too.");
            installed.Add(InstallClientMod(modsDir));
            progress(65);

            // Jars from the last install that were not installed this time are
            // removed; files we never put there are not touched.
            foreach (var name in state.Managed)
            {
                // Shader pack zips and other non-jar names in the list are never deleted here.
                if (!name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)) continue;
                if (installed.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                var path = Path.Combine(modsDir, name);
                if (!File.Exists(path)) continue;
                try
                {
                    File.Delete(path);
                    log("Removed old " + name);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The game is holding it open. Leave it; the next install
                    // removes it once it is closed. Keep it on the list so it
                    // gets this far again.
                    installed.Add(name);
                    log("Could not remove " + name + " yet (Minecraft is using it); it goes next time.");
                }
            }

            // Iris needs Sodium, and the shader pack needs Iris.
            string pack = null;
            if (options.Sodium)
            {
                string spec;
                // The null check matters because TryGetValue throws on a null key. An empty spec
                // for the chosen shader means no pack.
                if (m.Shaders.TryGetValue(options.Shader ?? "", out spec) && !string.IsNullOrEmpty(spec))
                {
                    pack = InstallFromModrinth(spec, "iris", Path.Combine(GameDir, "shaderpacks"));
                    installed.Add(pack);
                }
            }
            // Called even when pack is null, so a previous shader choice is switched off in the
            // config.
            WriteIrisConfig(pack);

            GameOptions.Apply(options, log);
            progress(82);

            if (options.AddServer) WriteServerList();
            if (options.UsePrism)
                Prism.WriteInstance(minecraft, loader, options.MemoryGb > 0 ? options.MemoryGb : AutoMemoryGb(), options.JoinOnStart ? m.ServerIp : null, log);
            else
                WriteProfile(fabricId);
            // Written last, so the list changes only after every earlier step has succeeded.
            WriteState(installed);
            progress(100);
            log(options.UsePrism ? "All set. SellaVan is ready in Prism Launcher." : "All set. SellaVan is ready in the Minecraft Launcher.");
        }

        static string Slug(string spec)
        {
            var at = spec.IndexOf('@');
            return at <= 0 ? spec : spec.Substring(0, at);
        }

        // Jars in the mods folder that the last install did not put there:
        // the player's own.
        static List<string> OwnJars(string modsDir, List<string> managed)
        {
            // Disabled jars count too, so a mod the player turned off is still seen as theirs and
            // not downloaded again. A missing or unreadable state file makes every jar look like
            // the player's own.
            return Directory.GetFiles(modsDir).Select(Path.GetFileName)
                .Where(f => (f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                            && !managed.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        static bool SameMod(string file, string slug)
        {
            // The key is lower-cased and keeps letters and digits only. Example:
            // "Sodium-Extra-0.5.jar" becomes "sodiumextra05jar" and slug "sodium-extra" becomes
            // "sodiumextra", which is a prefix, so they match.
            Func<string, string> key = x => new string(x.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            var f = key(file);
            var s = key(slug);
            // Slugs under four characters never match, so short names don't claim unrelated jars.
            return s.Length >= 4 && f.StartsWith(s);
        }

        static void TryDelete(string file)
        {
            // Only IOException is swallowed; any other exception reaches the caller.
            try { if (File.Exists(file)) File.Delete(file); } catch (IOException) { }
        }

        // Minecraft reads versions/<id>/<id>.json: GET the loader's profile
        // and write it where the client looks.
        string InstallFabric()
        {
            ResolveLoader();

            // The id used for the folder is read from the returned profile, not built from the
            // versions, and the text is saved unchanged without a BOM.
            var profile = Net.GetString("https://meta.fabricmc.net/v2/versions/loader/" + minecraft + "/" + loader + "/profile/json", 20000);
            var obj = json.Deserialize<Dictionary<string, object>>(profile);
            var id = Convert.ToString(obj["id"]);
            var dir = Path.Combine(MinecraftDir, "versions", id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, id + ".json"), profile, new UTF8Encoding(false));

            log("Fabric " + loader + " for Minecraft " + minecraft + " ready.");
            return id;
        }

        void ResolveLoader()
        {
            // Runs only once per Setup: after the first call the loader field is set.
            if (string.IsNullOrEmpty(loader))
            {
                var loaders = json.Deserialize<ArrayList>(Net.GetString("https://meta.fabricmc.net/v2/versions/loader/" + minecraft, 20000));
                // The service's order is kept: the first entry whose loader is marked stable wins.
                foreach (Dictionary<string, object> l in loaders)
                {
                    var inner = (Dictionary<string, object>)l["loader"];
                    if (Convert.ToBoolean(inner["stable"])) { loader = Convert.ToString(inner["version"]); break; }
                }
                if (string.IsNullOrEmpty(loader)) throw new InvalidOperationException("Fabric has no loader for Minecraft " + minecraft + " yet.");
            }
        }

        // A copy of the Fabric version whose game arguments join the server
        // as soon as the game starts.
        string InstallJoinVersion(string fabricId)
        {
            var sourcePath = Path.Combine(MinecraftDir, "versions", fabricId, fabricId + ".json");
            var obj = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(sourcePath));

            // Example: Minecraft "1.20.1" gives the version id "sellavan-1.20.1", a folder next to
            // the loader's own.
            var id = "sellavan-" + minecraft;
            obj["id"] = id;
            object argsObj;
            // A missing or malformed arguments object is replaced by an empty one, so the game
            // list can always be added.
            if (!obj.TryGetValue("arguments", out argsObj) || !(argsObj is Dictionary<string, object>))
            {
                argsObj = new Dictionary<string, object>();
                obj["arguments"] = argsObj;
            }
            var args = (Dictionary<string, object>)argsObj;
            object gameObj;
            // An existing game argument list is extended in place; otherwise a new list holds just
            // the two join arguments.
            var game = args.TryGetValue("game", out gameObj) && gameObj is ArrayList ? (ArrayList)gameObj : new ArrayList();
            game.Add("--quickPlayMultiplayer");
            game.Add(m.ServerIp);
            args["game"] = game;

            var dir = Path.Combine(MinecraftDir, "versions", id);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, id + ".json"), json.Serialize(obj), new UTF8Encoding(false));
            log("Play joins " + m.ServerIp + " directly.");
            return id;
        }

        // The pinned version, or else the first release that matches the
        // loader and the game version, and its primary file.
        string InstallFromModrinth(string spec, string loaderName, string dir)
        {
            string slug = spec, pin = null;
            var at = spec.IndexOf('@');
            if (at > 0) { slug = spec.Substring(0, at); pin = spec.Substring(at + 1); }

            // The loaders filter is a JSON array, URL-escaped. Shader packs ask for loader "iris"
            // and get no game-version filter, so any pack build can match.
            var url = "https://api.modrinth.com/v2/project/" + Uri.EscapeDataString(slug) + "/version"
                    + "?loaders=" + Uri.EscapeDataString("[\"" + loaderName + "\"]")
                       + (loaderName == "iris" ? "" : "&game_versions=" + Uri.EscapeDataString("[\"" + minecraft + "\"]"));
            var arr = json.Deserialize<ArrayList>(Net.GetString(url, 20000));
            if (arr == null || arr.Count == 0) throw new InvalidOperationException(slug + " has no build for Minecraft " + minecraft + " yet.");

            Dictionary<string, object> version = null;
            foreach (Dictionary<string, object> v in arr)
            {
                var number = Convert.ToString(v["version_number"]);
                // With a pin only an exact version_number match counts; without one, the first
                // build of type "release" wins.
                if (pin != null ? number == pin : Convert.ToString(v["version_type"]) == "release") { version = v; break; }
            }
            if (version == null && pin != null) throw new InvalidOperationException(slug + " " + pin + " is no longer on Modrinth.");
            // No release build at all, for example only betas: the first build listed is used.
            if (version == null) version = (Dictionary<string, object>)arr[0];

            // The first file is taken unless one is marked primary; if several are, the last of
            // them wins.
            Dictionary<string, object> file = null;
            foreach (Dictionary<string, object> f in (ArrayList)version["files"])
                if (file == null || Convert.ToBoolean(f["primary"])) file = f;

            // GetFileName drops any folder part, so the file always lands directly in dir.
            var name = Path.GetFileName(Convert.ToString(file["filename"]));
            var sha1 = Convert.ToString(((Dictionary<string, object>)file["hashes"])["sha1"]);
            var path = Path.Combine(dir, name);
            // A matching sha1 skips the download, and the name is still returned so it stays on
            // the managed list.
            if (File.Exists(path) && Net.Sha1(path).Equals(sha1, StringComparison.OrdinalIgnoreCase)) { log(slug + " is up to date."); return name; }

            log("Downloading " + name + "...");
            Net.Download(Convert.ToString(file["url"]), path, sha1);
            return name;
        }

        // The client mod goes in the mods folder like anything else.
        string InstallClientMod(string modsDir)
        {
            // With an empty version in the manifest the jar is named keepsake-client-latest.jar.
            var name = "keepsake-client-" + (m.ClientVersion.Length > 0 ? m.ClientVersion : "latest") + ".jar";
            var path = Path.Combine(modsDir, name);
            // With no sha1 in the manifest, any file already at this name is accepted as it is.
            if (File.Exists(path) && (m.ClientSha1.Length == 0 || Net.Sha1(path).Equals(m.ClientSha1, StringComparison.OrdinalIgnoreCase))) return name;
            try
            {
                log("Downloading the Keepsake Client " + m.ClientVersion + "...");
                Net.Download(m.ClientUrl, path, m.ClientSha1);
                return name;
            }
            catch (Exception ex)
            {
                // Offline, or the file is gone: fall back to the newest
                // earlier build, if there is one.
                string newest = Directory.GetFiles(modsDir, "keepsake-client-*.jar").OrderByDescending(f => File.GetLastWriteTimeUtc(f)).Select(Path.GetFileName).FirstOrDefault();
                // The fallback is the most recently written keepsake-client jar. If there is none,
                // the IOException stops Run before the state is saved.
                if (newest == null) throw new IOException("Could not download the Keepsake Client (" + ex.Message + "). Check your internet and press Play again.");
                log("Could not download the Keepsake Client " + m.ClientVersion + " (" + ex.Message + "); keeping " + newest + ".");
                // Returning the old name keeps that jar on the managed list, so the cleanup loop
                // does not delete it.
                return newest;
            }
        }

        // Iris reads its shader choice from here at game start.
        void WriteIrisConfig(string pack)
        {
            var dir = Path.Combine(GameDir, "config");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "iris.properties");
            var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            // Only these two keys are replaced; every other line the player or Iris wrote is kept
            // in its order.
            lines.RemoveAll(l => l.StartsWith("enableShaders=") || l.StartsWith("shaderPack="));
            lines.Add("enableShaders=" + (pack != null ? "true" : "false"));
            // With no pack, the file holds enableShaders=false and no shaderPack line.
            if (pack != null) lines.Add("shaderPack=" + pack);
            File.WriteAllLines(file, lines);
            log(pack != null ? "Shaders on (" + pack + ")." : "Shaders off.");
        }

        // The server goes in the server list only when there is no server
        // list yet; an existing one is left as it is.
        void WriteServerList()
        {
            var path = Path.Combine(GameDir, "servers.dat");
            if (File.Exists(path)) return;
            File.WriteAllBytes(path, Nbt.ServerList(m.ServerName, m.ServerIp));
            log("Added " + m.ServerIp + " to the server list.");
        }

        // launcher_profiles.json is Mojang's, so the profile is merged in and
        // every other profile they have is left exactly as they were. Our
        // backup sits next to it.
        void WriteProfile(string versionId)
        {
            var now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
            string icon;
            // The icon is the embedded resource icon-128.png, stored in the profile as a base64
            // data URI.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("icon-128.png"))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                icon = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }

            // Standard Edition and Microsoft Store Edition keep separate files.
            // The profile always goes into the first, and into the store one
            // when it exists.
            foreach (var name in new[] { "launcher_profiles.json", "launcher_profiles_microsoft_store.json" })
            {
                var path = Path.Combine(MinecraftDir, name);
                if (name != "launcher_profiles.json" && !File.Exists(path)) continue;

                // A missing file starts from an empty profiles and settings object with version 3;
                // a file holding just null becomes an empty object.
                var doc = File.Exists(path)
                    ? json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path))
                    : new Dictionary<string, object> { { "profiles", new Dictionary<string, object>() }, { "settings", new Dictionary<string, object>() }, { "version", 3 } };
                if (doc == null) doc = new Dictionary<string, object>();

                object profilesObj;
                if (!doc.TryGetValue("profiles", out profilesObj) || !(profilesObj is Dictionary<string, object>))
                {
                    profilesObj = new Dictionary<string, object>();
                    doc["profiles"] = profilesObj;
                }
                var profiles = (Dictionary<string, object>)profilesObj;

                object had;
                // The first creation time is kept from the existing entry; only lastUsed changes
                // on later runs.
                var created = profiles.TryGetValue(ProfileId, out had) && had is Dictionary<string, object> && ((Dictionary<string, object>)had).ContainsKey("created")
                    ? Convert.ToString(((Dictionary<string, object>)had)["created"]) : now;

                // The whole entry is replaced, so any change the player made to this one profile
                // is lost.
                profiles[ProfileId] = new Dictionary<string, object>
                {
                    { "name", "SellaVan" },
                    { "type", "custom" },
                    { "created", created },
                    { "lastUsed", now },
                    { "icon", icon },
                    { "lastVersionId", versionId },
                    { "gameDir", GameDir },
                    { "javaArgs", JavaArgs(options.MemoryGb) }
                };

                // The backup is overwritten each run, so it always holds the file as it was just
                // before this write.
                if (File.Exists(path)) File.Copy(path, path + ".keepsake-backup", true);
                File.WriteAllText(path, json.Serialize(doc), new UTF8Encoding(false));
            }
            log("Added the SellaVan profile to the Minecraft Launcher.");
        }

        // The Java arguments shared by the launcher profile and anything that
        // checks it.
        public static string JavaArgs(int chosenGb)
        {
            var gb = chosenGb > 0 ? chosenGb : AutoMemoryGb();
            // Example: 16 GB chosen gives "-Xmx16G" followed by the fixed G1 collector flags.
            return "-Xmx" + gb + "G -XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200";
        }

        // The memory of this machine, in whole gigabytes. The automatic
        // choice is a quarter of it, at least 3GB and at most 6GB.

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatus
        {
            /// <summary>
            /// Must hold the size of the struct before the call, as TotalMemoryGb sets it.
            /// </summary>
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        public static int TotalMemoryGb()
        {
            // The field order above matches the native memory status layout that
            // GlobalMemoryStatusEx fills in.
            var m = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            if (!GlobalMemoryStatusEx(ref m)) return 8; // could not ask: assume a typical machine
            // Bytes divided by 2^30 and rounded: 15.9 GiB becomes 16.
            return (int)Math.Round(m.TotalPhys / 1073741824.0);
        }

        /// <summary>
        /// Example: 16 GB gives 16/4 = 4; 8 GB gives 2, raised to 3; 32 GB gives 8, capped at 6.
        /// </summary>
        public static int AutoMemoryGb() { return Math.Max(3, Math.Min(6, TotalMemoryGb() / 4)); }

        public static List<string> ManagedFiles()
        {
            // A throwaway Setup with empty manifest and options is enough, because ReadState only
            // uses GameDir and the serializer.
            return new Setup(new Manifest(), new Options(), _ => { }, _ => { }).ReadState().Managed;
        }

        /// <summary>
        /// Bare file names, not paths, of the jars, the shader pack and the client jar from the
        /// last successful run.
        /// </summary>
        sealed class State { public List<string> Managed = new List<string>(); }

        State ReadState()
        {
            var state = new State();
            var path = Path.Combine(GameDir, "keepsake-installer.json");
            try
            {
                if (File.Exists(path))
                {
                    var obj = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                    object managed;
                    if (obj != null && obj.TryGetValue("managed", out managed) && managed is ArrayList)
                        state.Managed = ((ArrayList)managed).Cast<object>().Select(o => Convert.ToString(o)).ToList();
                }
            }
            catch (Exception) { }
            return state;
        }

        void WriteState(List<string> managed)
        {
            // The updated time uses the round-trip "o" format.
            var obj = new Dictionary<string, object>
            {
                { "managed", managed },
                { "installer", "0.6.0" },
                { "updated", DateTime.UtcNow.ToString("o") }
            };
            File.WriteAllText(Path.Combine(GameDir, "keepsake-installer.json"), json.Serialize(obj), new UTF8Encoding(false));
        }

        // True while the game is open: the game holds the client jar open, so
        // it cannot be opened here with no sharing.
        public static bool GameRunning()
        {
            var modsDir = Path.Combine(GameDir, "mods");
            if (!Directory.Exists(modsDir)) return false;
            // With no client jar, it reports false.
            foreach (var file in Directory.GetFiles(modsDir, "keepsake-client-*.jar"))
                if (HeldOpen(file)) return true;
            return false;
        }

        // An exclusive open fails with IOException while another process holds the file. An
        // access error does not count as held.
        public static bool HeldOpen(string file)
        {
            // Opening with FileShare.None fails while any other process has the file open.
            try { using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { }
            return false;
        }

        // True while the Minecraft Launcher is running.
        public static bool LauncherRunning()
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Reading a name or main module can fail for system processes; those are
                    // skipped, and each process object is disposed.
                    var name = p.ProcessName;
                    if (name.Equals("MinecraftLauncher", StringComparison.OrdinalIgnoreCase)) return true;
                    // A process named Minecraft counts only if its executable path contains
                    // "Minecraft Launcher", so the game itself does not count.
                    if (name.Equals("Minecraft", StringComparison.OrdinalIgnoreCase) && p.MainModule.FileName.IndexOf("Minecraft Launcher", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
                catch (Exception) { }
                finally { p.Dispose(); }
            }
            return false;
        }

        // Returns false when there is nothing useful to open, so the caller can
        // say so instead of doing nothing at all.
        public static bool OpenLauncher()
        {
            // The classic launcher lives under 32-bit Program Files.
            var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var classic = Path.Combine(x86, "Minecraft Launcher", "MinecraftLauncher.exe");
            // Tried first; the Store launcher is opened only when this executable is absent.
            if (File.Exists(classic)) { Process.Start(classic); return true; }

            // Either folder means the Store edition is installed; it is started through the
            // shell's apps folder, because it has no plain executable path to run.
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", "Microsoft.4297127D64EC6_8wekyb3d8bbwe"))
                || Directory.Exists(@"C:\XboxGames\Minecraft Launcher"))
            { Process.Start("explorer.exe", "shell:AppsFolder\\Microsoft.4297127D64EC6_8wekyb3d8bbwe!Minecraft"); return true; }
            return false;
        }
    }
}
