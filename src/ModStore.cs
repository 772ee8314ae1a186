using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher
{
    // Searching, installing, updating and switching off mods from Modrinth.
    // Everything asked of Modrinth is filtered to Fabric builds for the
    // manifest's Minecraft version, so what comes back runs here. A project
    // or mod id the manifest blocks is reported rather than installed.
    sealed class ModStore
    {
        public sealed class Project
        {
            public string Id, Slug, Title, Author, Description, IconUrl;
            public long Downloads;
        }
        public sealed class Installed
        {
            public string File, Id, Name, Version, ProjectId;
            public bool Disabled, Managed;
            // What Modrinth says will replace it.
            public string UpdateUrl, UpdateFile, UpdateSha1;
        }
        public sealed class Result
        {
            public bool Ok;
            public List<string> Installed = new List<string>();
            public List<string> Problems = new List<string>();
        }

        const string Api = "https://api.modrinth.com/v2/";
        readonly Manifest m;
        /// <summary>
        /// The serializer's default cap of 2,097,152 characters would make large search or version
        /// answers throw. This raises it to 33,554,432.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// Cache for ProjectOf. File names are compared ignoring case, as Windows treats them, and
        /// answers last as long as this instance.
        /// </summary>
        readonly Dictionary<string, string> projectByFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ModStore(Manifest manifest) { m = manifest; }

        public static string ModsDir { get { return Path.Combine(Setup.GameDir, "mods"); } }

        // Why a project or mod may not be installed, or null when it may.
        public string Blocked(string slugOrId)
        {
            return m.BlockReason(slugOrId);
        }

        // The reason for the first blocked mod id inside a jar, or null when none is.
        string BlockedInside(string jar)
        {
            return FabricMods.ReadJar(jar).Select(x => Blocked(x.Id)).FirstOrDefault(r => r != null);
        }

        public List<Project> Search(string query, int limit)
        {
            // Each inner list is one condition that any of its entries may satisfy, and every list
            // must hold. So either client side value passes, but only Fabric mods for this
            // Minecraft do.
            string facets = "[[\"categories:fabric\"],[\"versions:" + m.Minecraft + "\"],[\"project_type:mod\"],"
                          + "[\"client_side:required\",\"client_side:optional\"]]";
            // A blank or null query ranks by downloads, so an empty search shows the most popular
            // mods first.
            string url = Api + "search?limit=" + limit + "&index=" + (string.IsNullOrEmpty(query) ? "downloads" : "relevance")
                       + "&query=" + Uri.EscapeDataString(query ?? "") + "&facets=" + Uri.EscapeDataString(facets);
            var res = json.Deserialize<Dictionary<string, object>>(Net.GetString(url, 15000));
            return ((System.Collections.ArrayList)res["hits"]).OfType<Dictionary<string, object>>().Select(h => new Project
            {
                Id = S(h, "project_id"), Slug = S(h, "slug"), Title = S(h, "title"), Author = S(h, "author"),
                Description = S(h, "description"), IconUrl = S(h, "icon_url"),
                Downloads = Convert.ToInt64(h.ContainsKey("downloads") ? h["downloads"] : 0)
            }).ToList();
        }

        // Looks the given slugs up in one call and returns the projects in the
        // order asked; slugs Modrinth does not know are skipped.
        public List<Project> Projects(IEnumerable<string> slugs)
        {
            var ids = slugs.ToList();
            if (ids.Count == 0) return new List<Project>();
            // Builds a JSON array of strings, e.g. ["sodium","lithium"].
            string arr = "[" + string.Join(",", ids.Select(s => "\"" + s + "\"")) + "]";
            var projects = json.Deserialize<System.Collections.ArrayList>(Net.GetString(Api + "projects?ids=" + Uri.EscapeDataString(arr), 15000));
            // Answers are matched back to the request by slug, ignoring case.
            var bySlug = projects.OfType<Dictionary<string, object>>().ToDictionary(p => S(p, "slug"), p => p, StringComparer.OrdinalIgnoreCase);
            var result = new List<Project>();
            foreach (string id in ids)
            {
                if (!bySlug.TryGetValue(id, out var h)) continue;
                result.Add(new Project { Id = S(h, "id"), Slug = S(h, "slug"), Title = S(h, "title"), Description = S(h, "description"),
                    IconUrl = S(h, "icon_url"), Downloads = Convert.ToInt64(h.ContainsKey("downloads") ? h["downloads"] : 0) });
            }
            return result;
        }

        // Everything actually sitting in the folder, with its mod id read from
        // the jar where it has one; Managed set on the names in the server's
        // list of jars, which are listed after the player's own.
        public List<Installed> ListInstalled(System.Collections.Generic.ICollection<string> managedFiles)
        {
            var result = new List<Installed>();
            // No mods folder yet gives an empty list, not an error.
            if (!Directory.Exists(ModsDir)) return result;
            foreach (string path in Directory.GetFiles(ModsDir, "*.jar").Concat(Directory.GetFiles(ModsDir, "*.jar.disabled")))
            {
                string file = Path.GetFileName(path);
                var it = new Installed
                {
                    File = file, Name = file, Disabled = file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)
                };
                it.Managed = managedFiles.Contains(file, StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Only the first mod a jar declares names the entry. A jar that cannot be read
                    // keeps its file name as Name and has a null Id.
                    var mod = FabricMods.ReadJar(path).FirstOrDefault();
                    if (mod != null) { it.Id = mod.Id; it.Name = mod.Name; it.Version = mod.Version; }
                }
                catch (Exception) { }
                result.Add(it);
            }
            // False sorts before true, which puts the player's own jars first.
            return result.OrderBy(i => i.Managed).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Which of what is installed has a newer Fabric build on Modrinth for
        // this Minecraft: one batched call, keyed by the sha1 of each file,
        // which is how Modrinth names a file exactly rather than by its
        // (guessable) name. Managed and switched-off jars are left out of the
        // asking. UpdateUrl is left empty where the file already is the newest.
        public void FindUpdates(List<Installed> mods)
        {
            var bySha = new Dictionary<string, Installed>(StringComparer.OrdinalIgnoreCase);
            // Two files with identical content share one hash, and only the last of them is kept
            // and asked about.
            foreach (var mod in mods.Where(x => !x.Managed && !x.Disabled))
                bySha[Net.Sha1(Path.Combine(ModsDir, mod.File))] = mod;
            // Nothing to ask about means no request is sent.
            if (bySha.Count == 0) return;
            string body = json.Serialize(new Dictionary<string, object>
            {
                { "hashes", bySha.Keys.ToList() }, { "algorithm", "sha1" },
                { "loaders", new[] { "fabric" } }, { "game_versions", new[] { m.Minecraft } }
            });
            var answer = json.Deserialize<Dictionary<string, object>>(Post(Api + "version_files/update", body));
            foreach (var kv in answer)
            {
                // Hashes Modrinth does not know, or answers that are not objects, are skipped.
                if (!(kv.Value is Dictionary<string, object> newest) || !bySha.TryGetValue(kv.Key, out Installed mod)) continue;
                var file = PrimaryFile(newest);
                string sha1 = S((Dictionary<string, object>)file["hashes"], "sha1");
                mod.ProjectId = S(newest, "project_id");
                // A matching sha1 means the file already is the newest build. ProjectId is still
                // recorded.
                if (!sha1.Equals(kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    mod.UpdateUrl = S(file, "url");
                    // Only the name part is kept, so the download lands inside the staging folder.
                    mod.UpdateFile = Path.GetFileName(S(file, "filename"));
                    mod.UpdateSha1 = sha1;
                }
            }
        }

        // Downloads a project and the projects it requires into a staging
        // folder, checks them together with what is installed, and only then
        // moves the jars into the mods folder.
        public Result Install(string projectIdOrSlug, Action<string> log)
        {
            var result = new Result();
            string staging = Path.Combine(Setup.GameDir, "mod-staging");
            // Leftovers from an earlier run are cleared first. Otherwise they would be checked and
            // moved along with this install.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            try
            {
                var queue = new Queue<string>();
                queue.Enqueue(projectIdOrSlug);
                // Stops a project reached twice, or a cycle of dependencies, from being fetched
                // again.
                var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Read once, before anything is downloaded. Switched-off jars are included here,
                // so they count for the incompatibility and already-installed tests.
                var onDisk = FabricMods.ReadFolder(ModsDir, null);
                while (queue.Count > 0)
                {
                    string project = queue.Dequeue();
                    if (!done.Add(project)) continue;
                    string refusal = Blocked(project);
                    // Any refusal ends the whole install. Nothing has reached the mods folder yet,
                    // and the finally block clears staging.
                    if (refusal != null) { result.Problems.Add(refusal); return result; }
                    var version = NewestVersion(project);
                    if (version == null) { result.Problems.Add(project + " has no Fabric version for Minecraft " + m.Minecraft + "."); return result; }
                    // What was asked for, and what it turned out to be asked
                    // for as, so an id never slips past what it is listed under.
                    refusal = Blocked(project) ?? Blocked(S(version, "project_id"));
                    if (refusal != null) { result.Problems.Add(refusal); return result; }
                    var file = PrimaryFile(version);
                    string name = Path.GetFileName(S(file, "filename"));
                    log("Downloading " + name + "...");
                    string dest = Path.Combine(staging, name);
                    Net.Download(S(file, "url"), dest, S((Dictionary<string, object>)file["hashes"], "sha1"));
                    // A permitted project can still ship a blocked mod id, so every mod inside the
                    // downloaded jar is checked.
                    refusal = BlockedInside(dest);
                    if (refusal != null) { result.Problems.Add(refusal); return result; }
                    foreach (var dep in ((System.Collections.ArrayList)version["dependencies"]).OfType<Dictionary<string, object>>())
                    {
                        string type = S(dep, "dependency_type");
                        string depProject = S(dep, "project_id");
                        // ProjectOf costs one request per jar the first time, and a jar whose
                        // project cannot be found never matches.
                        if (type == "incompatible" && onDisk.Any(p => !p.Nested && ProjectOf(p.File) == depProject))
                        { result.Problems.Add(S(version, "name") + " says it does not work with a mod you have installed."); return result; }
                        // A dependency given without a project id is not queued.
                        if (type == "required" && depProject.Length > 0 && !AlreadyHave(depProject, onDisk))
                            queue.Enqueue(depProject);
                    }
                }
                var after = FabricMods.ReadFolder(ModsDir, null);
                after.RemoveAll(x => x.File.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)); // switched-off jars are not loaded
                after.AddRange(FabricMods.ReadFolder(staging, null));
                // Installed and staged mods are checked as one set, so conflicts between new and
                // existing ones are caught before anything moves.
                var problems = FabricMods.Check(after, FabricMods.Builtins(m.Minecraft, m.Loader));
                if (problems.Count > 0) { result.Problems.AddRange(problems.Select(p => p.Message).Distinct()); return result; }
                Directory.CreateDirectory(ModsDir);
                foreach (string jar in Directory.GetFiles(staging, "*.jar"))
                {
                    string dest = Path.Combine(ModsDir, Path.GetFileName(jar));
                    // File.Move will not overwrite on .NET Framework, so a same-named jar is
                    // removed first.
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(jar, dest);
                    result.Installed.Add(Path.GetFileName(jar));
                }
                result.Ok = true;
                return result;
            }
            finally { try { Directory.Delete(staging, true); } catch (IOException) { } }
        }

        // Take the jar Modrinth says replaces this one, check it the way
        // Install checks an addition, and only then remove the old file. The
        // old jar is taken out of the folder the check reads rather than added
        // to it, because two builds of the same mod together is exactly the
        // kind of pair Check reports.
        public Result Update(Installed mod, Action<string> log)
        {
            var result = new Result();
            string staging = Path.Combine(Setup.GameDir, "mod-staging");
            Directory.CreateDirectory(staging);
            try
            {
                // Expects UpdateUrl, UpdateFile and UpdateSha1 to have been filled in by
                // FindUpdates.
                string dest = Path.Combine(staging, mod.UpdateFile);
                log("Downloading " + mod.UpdateFile + "...");
                Net.Download(mod.UpdateUrl, dest, mod.UpdateSha1);
                // As in Install, a new build can ship a blocked mod id, so every mod inside it is
                // checked.
                string refused = BlockedInside(dest);
                if (refused != null) { result.Problems.Add(refused); return result; }
                var after = FabricMods.ReadFolder(ModsDir, null);
                after.RemoveAll(x => x.File.Equals(mod.File, StringComparison.OrdinalIgnoreCase));
                after.AddRange(FabricMods.ReadFolder(staging, null));
                var problems = FabricMods.Check(after, FabricMods.Builtins(m.Minecraft, m.Loader));
                if (problems.Count > 0) { result.Problems.AddRange(problems.Select(p => p.Message).Distinct()); return result; }
                // The old jar is deleted before the move, which also frees its name when the new
                // build has the same file name.
                File.Delete(Path.Combine(ModsDir, mod.File));
                File.Move(dest, Path.Combine(ModsDir, mod.UpdateFile));
                result.Installed.Add(mod.UpdateFile);
                result.Ok = true;
                return result;
            }
            finally { try { Directory.Delete(staging, true); } catch (IOException) { } }
        }

        // Switched off rather than removed: the jar stays where it is, under a
        // name the loader does not treat as a mod.
        public static void SetDisabled(string file, bool disabled)
        {
            string path = Path.Combine(ModsDir, file);
            // Example: switching "a.jar" off gives "a.jar.disabled", and switching it back on
            // gives "a.jar". A file already in the wanted state maps to its own path.
            string target = disabled
                ? (file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? path : path + ".disabled")
                : (file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) ? path.Substring(0, path.Length - ".disabled".Length) : path);
            // A missing file is left alone.
            if (target != path && File.Exists(path)) File.Move(path, target);
        }

        public static void Remove(string file)
        {
            string path = Path.Combine(ModsDir, file);
            // A missing file is ignored.
            if (File.Exists(path)) File.Delete(path);
        }

        // Everything in the folder checked together. A jar whose mod id is
        // blocked is switched off rather than deleted, so it can be put back;
        // the problems found reading the folder and checking what is left are
        // returned.
        public List<FabricMods.Problem> PreLaunchCheck(Action<string> log)
        {
            var problems = new List<FabricMods.Problem>();
            var all = FabricMods.ReadFolder(ModsDir, problems);
            // A copy is iterated because the list is changed inside the loop. Only top-level jars
            // are renamed.
            foreach (var jar in all.Where(x => !x.Nested).ToList())
            {
                string refused = Blocked(jar.Id);
                if (refused != null)
                {
                    SetDisabled(jar.File, true);
                    log("Switched off " + jar.File + ": " + refused);
                    // Removes the jar together with everything nested in it, so Check does not see
                    // them.
                    all.RemoveAll(x => x.File == jar.File);
                }
            }
            problems.AddRange(FabricMods.Check(all, FabricMods.Builtins(m.Minecraft, m.Loader)));
            return problems;
        }

        // The newest version of a project that this Minecraft and Fabric run,
        // a release where there is one, or null.
        Dictionary<string, object> NewestVersion(string project)
        {
            string url = Api + "project/" + Uri.EscapeDataString(project) + "/version?loaders=" + Uri.EscapeDataString("[\"fabric\"]")
                       + "&game_versions=" + Uri.EscapeDataString("[\"" + m.Minecraft + "\"]");
            System.Collections.ArrayList versions;
            // A failed request, such as an unknown project, becomes null, and Install reports that
            // as no Fabric version.
            try { versions = json.Deserialize<System.Collections.ArrayList>(Net.GetString(url, 15000)); }
            catch (System.Net.WebException) { return null; }
            var all = versions.OfType<Dictionary<string, object>>().ToList();
            // Relies on the order Modrinth returns. The first release is used, and otherwise the
            // first build of any type.
            return all.FirstOrDefault(v => S(v, "version_type") == "release") ?? all.FirstOrDefault();
        }

        static Dictionary<string, object> PrimaryFile(Dictionary<string, object> version)
        {
            var files = ((System.Collections.ArrayList)version["files"]).OfType<Dictionary<string, object>>().ToList();
            // The file flagged primary is used, and otherwise the first one listed.
            return files.FirstOrDefault(f => Convert.ToBoolean(f["primary"])) ?? files.First();
        }

        // The Modrinth project a jar in the mods folder belongs to, looked up
        // by the file's sha1 and remembered; empty when it cannot be found.
        string ProjectOf(string file)
        {
            // Empty answers are cached too, so a failed lookup is not retried on this instance.
            if (projectByFile.TryGetValue(file, out string cached)) return cached;
            string id = "";
            try
            {
                string sha1 = Net.Sha1(Path.Combine(ModsDir, file));
                var v = json.Deserialize<Dictionary<string, object>>(Net.GetString(Api + "version_file/" + sha1 + "?algorithm=sha1", 10000));
                id = S(v, "project_id");
            }
            catch (Exception) { }
            projectByFile[file] = id;
            return id;
        }

        bool AlreadyHave(string projectId, List<FabricMods.Mod> present)
        {
            // Nested jars carry no project of their own to compare against.
            return present.Where(p => !p.Nested).Any(p => ProjectOf(p.File) == projectId);
        }

        static string Post(string url, string body)
        {
            var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // The 15-second timeout matches the other catalogue calls.
            r.Method = "POST"; r.ContentType = "application/json"; r.UserAgent = "SellaVan-Launcher/0.6.0 (launcher.example)"; r.Timeout = 15000;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(body);
            using (var s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var res = r.GetResponse())
            using (var sr = new StreamReader(res.GetResponseStream(), System.Text.Encoding.UTF8))
                return sr.ReadToEnd();
        }

        static string S(Dictionary<string, object> d, string k)
        {
            // A null map, a missing key or a null value all give "", so callers can compare the
            // result or read its Length without a null test.
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }
    }
}
