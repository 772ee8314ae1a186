// Stand-in for the web services the launcher talks to, for the tests: Modrinth's API
// (https://api.modrinth.com/v2/), Fabric's meta service (https://meta.fabricmc.net/v2/) and the
// pack's site (https://mcserver.example/). An HttpListener on 127.0.0.1 answers from what a test
// puts into it, and while it runs the launcher's own https addresses for those three hosts are sent
// to it, in the test's process only, so Net and ModStore reach it unchanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher.Stubs
{
    public sealed class WebStandIn : IDisposable
    {
        public sealed class Project
        {
            public string Id, Slug, Title, Author = "", Description = "";
            public long Downloads;
            // In the order they came out: the newest is last.
            public List<Version> Versions = new List<Version>();
        }

        public sealed class Version
        {
            public string Number, Type = "release", Name;
            public List<string> Loaders = new List<string> { "fabric" };
            public List<string> GameVersions = new List<string>();
            public List<ModFile> Files = new List<ModFile>();
            // Project id, then "required", "optional" or "incompatible".
            public List<KeyValuePair<string, string>> Dependencies = new List<KeyValuePair<string, string>>();
        }

        public sealed class ModFile
        {
            public string Name;
            public byte[] Bytes;
            public bool Primary = true;
        }

        static readonly string[] Hosts = { "api.modrinth.com", "meta.fabricmc.net", "mcserver.example" };
        static WebStandIn current;
        static bool registered;

        public readonly List<Project> Projects = new List<Project>();
        // Fabric's loader versions for each Minecraft version, as Fabric lists them, with their
        // stable flag.
        public readonly Dictionary<string, List<KeyValuePair<string, bool>>> LoaderVersions = new Dictionary<string, List<KeyValuePair<string, bool>>>();
        // The pack's site: the bytes at each path, such as "/client/manifest.json".
        public readonly Dictionary<string, byte[]> Site = new Dictionary<string, byte[]>();

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly int port;

        public WebStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            current = this;
            if (!registered)
                foreach (var host in Hosts) WebRequest.RegisterPrefix("https://" + host + "/", new Redirect());
            registered = true;
        }

        // Once closed, the hosts answer nothing: requests to them are refused.
        public void Dispose()
        {
            listener.Close();
        }

        // Sends a request for one of the hosts to the newest listener, the host becoming the first
        // part of the path.
        sealed class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + current.port + "/" + uri.Host + uri.PathAndQuery));
            }
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body;
                try { body = Answer(context.Request); }
                catch (Exception ex) { body = null; Console.Error.WriteLine("web stand-in: " + ex); }
                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        byte[] Answer(HttpListenerRequest request)
        {
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var query = request.QueryString;
            if (path.StartsWith("/mcserver.example/"))
            {
                byte[] file;
                return Site.TryGetValue(path.Substring("/mcserver.example".Length), out file) ? file : null;
            }
            if (path.StartsWith("/meta.fabricmc.net/v2/versions/loader/"))
            {
                var parts = path.Substring("/meta.fabricmc.net/v2/versions/loader/".Length).Split('/');
                if (parts.Length == 1)
                {
                    List<KeyValuePair<string, bool>> loaders;
                    if (!LoaderVersions.TryGetValue(parts[0], out loaders)) loaders = new List<KeyValuePair<string, bool>>();
                    return Json(loaders.Select(l => new Dictionary<string, object> { { "loader", new Dictionary<string, object> { { "version", l.Key }, { "stable", l.Value } } } }));
                }
                if (parts.Length != 4 || parts[2] != "profile" || parts[3] != "json") return null;
                return Json(new Dictionary<string, object>
                {
                    { "id", "fabric-loader-" + parts[1] + "-" + parts[0] }, { "inheritsFrom", parts[0] }, { "type", "release" },
                    { "mainClass", "net.fabricmc.loader.impl.launch.knot.KnotClient" },
                    { "arguments", new Dictionary<string, object> { { "game", new object[0] } } }
                });
            }
            if (!path.StartsWith("/api.modrinth.com/")) return null;
            path = path.Substring("/api.modrinth.com".Length);
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // project/{id or slug}/version: the versions for the loaders and game versions asked,
            // newest first.
            if (segments.Length == 4 && segments[1] == "project" && segments[3] == "version")
            {
                var project = Find(segments[2]);
                if (project == null) return null;
                return Json(Fitting(project, List(query["loaders"]), List(query["game_versions"])).Select(v => VersionJson(project, v)));
            }
            if (path == "/v2/search")
            {
                var words = (query["query"] ?? "").ToLowerInvariant();
                var facets = json.Deserialize<ArrayList>(query["facets"] ?? "[]").Cast<ArrayList>().SelectMany(f => f.Cast<string>()).ToList();
                var loaders = facets.Where(f => f.StartsWith("categories:")).Select(f => f.Substring("categories:".Length)).ToList();
                var games = facets.Where(f => f.StartsWith("versions:")).Select(f => f.Substring("versions:".Length)).ToList();
                var hits = Projects
                    .Where(p => (p.Slug + "\n" + p.Title + "\n" + p.Description).ToLowerInvariant().Contains(words) && Fitting(p, loaders, games).Any())
                    .OrderByDescending(p => p.Downloads).Take(int.Parse(query["limit"] ?? "10"))
                    .Select(p => { var d = ProjectJson(p); d["project_id"] = p.Id; d.Remove("id"); return d; });
                return Json(new Dictionary<string, object> { { "hits", hits.ToList() } });
            }
            if (path == "/v2/projects")
            {
                var ids = List(query["ids"]);
                return Json(Projects.Where(p => ids.Contains(p.Slug, StringComparer.OrdinalIgnoreCase)).Select(ProjectJson));
            }
            if (segments.Length == 3 && segments[1] == "version_file")
            {
                var held = Held(segments[2]);
                return held == null ? null : Json(VersionJson(held.Item1, held.Item2));
            }
            if (path == "/v2/version_files/update" && request.HttpMethod == "POST")
            {
                Dictionary<string, object> asked;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) asked = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                var loaders = ((ArrayList)asked["loaders"]).Cast<string>().ToList();
                var games = ((ArrayList)asked["game_versions"]).Cast<string>().ToList();
                var answer = new Dictionary<string, object>();
                foreach (string hash in (ArrayList)asked["hashes"])
                {
                    var held = Held(hash);
                    var newest = held == null ? null : Fitting(held.Item1, loaders, games).FirstOrDefault();
                    if (newest != null) answer[hash] = VersionJson(held.Item1, newest);
                }
                return Json(answer);
            }
            // The files, at the url each version lists: data/{sha1}/{file name}.
            if (segments.Length == 3 && segments[0] == "data")
            {
                var held = Held(segments[1]);
                return held == null ? null : held.Item2.Files.First(f => Sha1(f.Bytes) == segments[1]).Bytes;
            }
            return null;
        }

        Project Find(string idOrSlug)
        {
            return Projects.FirstOrDefault(p => p.Id == idOrSlug || string.Equals(p.Slug, idOrSlug, StringComparison.OrdinalIgnoreCase));
        }

        // The project and version that hold a file with this sha1.
        Tuple<Project, Version> Held(string sha1)
        {
            return Projects.SelectMany(p => p.Versions.Select(v => Tuple.Create(p, v)))
                .FirstOrDefault(t => t.Item2.Files.Any(f => Sha1(f.Bytes) == sha1));
        }

        // A project's versions for any of the loaders and any of the game versions (every game
        // version when none is asked), newest first.
        static IEnumerable<Version> Fitting(Project project, List<string> loaders, List<string> games)
        {
            return Enumerable.Reverse(project.Versions).Where(v => v.Loaders.Intersect(loaders).Any() && (games.Count == 0 || v.GameVersions.Intersect(games).Any()));
        }

        List<string> List(string jsonArray)
        {
            return jsonArray == null ? new List<string>() : json.Deserialize<List<string>>(jsonArray);
        }

        static Dictionary<string, object> ProjectJson(Project p)
        {
            return new Dictionary<string, object>
            {
                { "id", p.Id }, { "slug", p.Slug }, { "title", p.Title }, { "author", p.Author },
                { "description", p.Description }, { "downloads", p.Downloads }
            };
        }

        static Dictionary<string, object> VersionJson(Project p, Version v)
        {
            return new Dictionary<string, object>
            {
                { "id", p.Id + "-" + v.Number }, { "project_id", p.Id }, { "name", v.Name ?? p.Title + " " + v.Number },
                { "version_number", v.Number }, { "version_type", v.Type }, { "loaders", v.Loaders }, { "game_versions", v.GameVersions },
                { "files", v.Files.Select(f => new Dictionary<string, object>
                    {
                        { "url", "https://api.modrinth.com/data/" + Sha1(f.Bytes) + "/" + Uri.EscapeDataString(f.Name) },
                        { "filename", f.Name }, { "primary", f.Primary },
                        { "hashes", new Dictionary<string, object> { { "sha1", Sha1(f.Bytes) } } }
                    }).ToList() },
                { "dependencies", v.Dependencies.Select(d => new Dictionary<string, object> { { "project_id", d.Key }, { "dependency_type", d.Value } }).ToList() }
            };
        }

        static string Sha1(byte[] data)
        {
            using (var sha = SHA1.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(json.Serialize(value is IEnumerable<object> ? ((IEnumerable<object>)value).ToList() : value));
        }
    }
}
