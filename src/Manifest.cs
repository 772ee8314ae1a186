/*
 * Builds the launcher's settings object. Every field starts with a built-in default, then Load
 * fetches a JSON manifest, parses it into nested dictionaries and lets Apply overwrite only the
 * values the manifest supplies. An environment variable can replace the manifest address. Any
 * failure while fetching or parsing leaves the defaults in place and sends a message to the
 * optional log callback. FromServer records whether fetched data was applied. BlockReason checks a
 * mod name against the blocked list, where exact names and '*' wildcard patterns both match
 * regardless of case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Keepsake.Launcher {
    // The launcher's settings, read from a manifest on the website.
    //
    // The game version, the mod lists, the server, the client download and
    // the links are taken from this file when it can be read, so they can
    // change without a new launcher.
    //
    // Get:  https://mcserver.example/client/manifest.json
    // Set:  KEEPSAKE_MANIFEST=<url>
    // If it cannot be reached, the launcher keeps the settings it shipped with.
    internal sealed class Manifest {
        /// <summary>
        /// Used only when the KEEPSAKE_MANIFEST environment variable is not set.
        /// </summary>
        public const string Url = "https://mcserver.example/client/manifest.json";

        /// <summary>
        /// Becomes true only after the fetched manifest has been parsed and applied without an
        /// exception, so it stays false whenever the built-in settings are in use.
        /// </summary>
        public bool FromServer;

        public static readonly string[] SodiumMods = new[] { "sodium", "iris" };

        public string Minecraft = "26.3";
        public string Loader = "";
        public string ServerName = "SellaVan";
        public string ServerIp = "play.mcserver.example";
        public List<string> Mods = new List<string> {
            "fabric-api", "sodium@mc26.3-0.9.2-fabric", "iris@1.11.7+26.3-fabric", "inventory-profiles-next",
            "libipn", "fabric-language-kotlin"
        };
        // Performance mods.
        public List<string> PerfMods = new List<string> {
            "ferrite-core", "immediatelyfast", "entityculling", "dynamic-fps", "lithium"
        };
        public List<string> QolMods = new List<string> {
            "cloth-config", "placeholder-api", "modmenu",
            "mouse-tweaks", "appleskin", "jade", "shulkerboxtooltip",
            "controlling", "searchables", "chat-heads",
            "yacl", "autoreconnectrf"
        };
        public Dictionary<string, string> Shaders = new Dictionary<string, string> {
            { "complementary", "complementary-reimagined" }, { "bsl", "bsl-shaders" }
        };
        public string ClientUrl = "https://mcserver.example/client/keepsake-client-0.10.1.jar";
        /// <summary>
        /// The built-in client hash and version come from BuildInfo. A client section in the
        /// manifest replaces the url, hash and version together.
        /// </summary>
        public string ClientSha1 = BuildInfo.ClientSha1;
        public string ClientVersion = BuildInfo.ClientVersion;
        public string StoreUrl = "https://mcserver.example/store";
        public string DiscordUrl = "https://discord.gg/example-invite";
        public string GuideUrl = "https://mcserver.example/client";
        public string StatusUrl = "https://mcserver.example/api/status";
        public string InstallerVersion = "";
        public string InstallerUrl = "https://mcserver.example/client";
        public List<NewsItem> News = new List<NewsItem> {
            new NewsItem {
                Title = "The Keepsake Client is here",
                Date = "November 2026",
                Body = "A clean HUD, claim borders you can see, waypoints, zoom, fullbright, keystrokes, potion timers and a cape, plus Sodium and shaders, all set up by this launcher. Press Right Shift in game for the menu.",
                Link = "https://mcserver.example/client"
            }
        };
        public string MusicUrl = "https://mcserver.example/client/music.json";
        public string PrismUrl = "https://prismlauncher.org/download/windows/";
        // The optional mods the launcher recommends.
        public List<string> RecommendedMods = new List<string> {
            "modmenu", "entityculling", "immediatelyfast", "ferrite-core",
            "dynamic-fps", "continuity", "appleskin", "mouse-tweaks",
            "shulkerboxtooltip", "betterf3", "language-reload", "cull-leaves"
        };
        // Mods that are not allowed, with the reason. A key containing "*" is
        // a wildcard pattern, so "*xray*" catches the many x-ray jars.
        public Dictionary<string, string> BlockedMods = DefaultBlocked();

        /// <summary>
        /// The comparer ignores case, so a manifest entry that differs from a default only in case
        /// replaces that default's reason instead of adding a second key.
        /// </summary>
        static Dictionary<string, string> DefaultBlocked() {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string why = "Hacked clients are not allowed on SellaVan.";
            var hacks = new[] { "meteor-client", "wurst", "liquidbounce", "aristois", "impact", "inertia", "bleachhack",
                "thunderhack", "rusherhack", "future", "kami", "lambda", "sigma", "*killaura*", "*autoclicker*", "*auto-clicker*" };
            foreach (var h in hacks) d[h] = why;
            foreach (var x in new[] { "*xray*", "*x-ray*", "*seedcracker*", "*seed-cracker*" })
                d[x] = "X-ray and seed cracking are not allowed on SellaVan.";
            string botWhy = "Bots that play for you (Baritone) are not allowed on SellaVan.";
            foreach (var b in new[] { "baritone", "baritone-api", "*baritone*" }) d[b] = botWhy;
            string camWhy = "Freecam lets you look inside other players' bases, so it is not allowed on SellaVan.";
            foreach (var c in new[] { "freecam", "*freecam*" }) d[c] = camWhy;
            return d;
        }

        // The reason a mod is blocked, if it is.
        public string BlockReason(string key) {
            // A null or empty name is never reported as blocked.
            if (string.IsNullOrEmpty(key)) return null;
            foreach (var kv in BlockedMods) {
                var pat = kv.Key.ToLowerInvariant();
                var k = key.ToLowerInvariant();
                // A pattern containing '*' becomes an anchored regex. For example, '*xray*' is
                // escaped to '\*xray\*', and each '\*' is then replaced with '.*', giving
                // '^.*xray.*$', which matches 'better-xray-pack'. Other characters such as '.' or
                // '+' stay literal because of the escape. Without '*', the whole name must equal
                // the key.
                bool hit = pat.Contains("*")
                    ? Regex.IsMatch(k, "^" + Regex.Escape(pat).Replace("\\*", ".*") + "$")
                    : k == pat;
                // The first matching entry in the dictionary's enumeration order supplies the
                // reason; with no match the method returns null.
                if (hit) return kv.Value;
            }
            return null;
        }

        // Reads the manifest, waiting at most six seconds for it. On any
        // failure the built-in settings are kept.
        public static Manifest Load(Action<string> log) {
            var m = new Manifest();
            try {
                // Raises the serializer's input limit to 8 MB (8 * 1024 * 1024) so that a large
                // manifest still parses.
                var json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                // The environment variable, when set, replaces the built-in address.
                string url = Environment.GetEnvironmentVariable("KEEPSAKE_MANIFEST") ?? Url;
                // The serializer turns JSON objects into Dictionary<string, object> and arrays
                // into ArrayList, which is the shape that Apply, Obj and Str expect.
                var data = json.Deserialize<Dictionary<string, object>>(Net.GetString(url, 6000));
                m.Apply(data);
                m.FromServer = true;
            } catch (WebException we) {
                // A 404 means the server answered but has no manifest, so only the plain fallback
                // message is logged. Any other web failure is reported as the host being
                // unreachable.
                var resp = we.Response as HttpWebResponse;
                bool notFound = resp != null && resp.StatusCode == HttpStatusCode.NotFound;
                if (log != null) log(notFound
                    ? "Using the launcher's built-in settings."
                    : "mcserver.example could not be reached; using the launcher's built-in settings.");
            } catch (Exception) {
                // Any other failure, such as malformed JSON, also falls back to the defaults. The
                // callback may be null, in which case nothing is logged.
                if (log != null) log("Using the launcher's built-in settings.");
            }
            return m;
        }

        /// <summary>
        /// Overwrites only the fields whose keys the manifest contains. Scalars fall back to their
        /// current value through Str. Lists and the shader map are replaced whole when present, so
        /// an empty array clears them.
        /// </summary>
        void Apply(Dictionary<string, object> d) {
            if (d == null) return;
            Minecraft = Str(d, "minecraft", Minecraft);
            Loader = Str(d, "loader", Loader);
            var srv = Obj(d, "server");
            if (srv != null) {
                ServerName = Str(srv, "name", ServerName);
                ServerIp = Str(srv, "ip", ServerIp);
            }
            var mods = d.ContainsKey("mods") ? d["mods"] as ArrayList : null;
            // Each entry is converted to text and empty results are dropped, so ["fabric-api",
            // null] yields just fabric-api.
            if (mods != null) Mods = mods.Cast<object>().Select(o => Convert.ToString(o)).Where(s => !string.IsNullOrEmpty(s))
                .ToList();

            var shaders = Obj(d, "shaders");
            if (shaders != null) Shaders = shaders.ToDictionary(kv => kv.Key, kv => Convert.ToString(kv.Value));

            var client = Obj(d, "client");
            if (client != null) {
                // Inside a present client section, a missing key becomes an empty string rather
                // than keeping the built-in value.
                ClientUrl = Str(client, "url", "");
                ClientSha1 = Str(client, "sha1", "");
                ClientVersion = Str(client, "version", "");
            }

            var links = Obj(d, "links");
            if (links != null) {
                StoreUrl = Str(links, "store", StoreUrl);
                DiscordUrl = Str(links, "discord", DiscordUrl);
                GuideUrl = Str(links, "guide", GuideUrl);
                StatusUrl = Str(links, "status", StatusUrl);
            }

            var qol = d.ContainsKey("qolMods") ? d["qolMods"] as ArrayList : null;
            if (qol != null) QolMods = qol.Cast<object>().Select(o => Convert.ToString(o)).Where(x => x.Length > 0).ToList();
            var perf = d.ContainsKey("perfMods") ? d["perfMods"] as ArrayList : null;
            if (perf != null) PerfMods = perf.Cast<object>().Select(o => Convert.ToString(o)).Where(x => x.Length > 0).ToList();
            var rec = d.ContainsKey("recommendedMods") ? d["recommendedMods"] as ArrayList : null;
            if (rec != null) RecommendedMods = rec.Cast<object>().Select(o => Convert.ToString(o)).Where(x => x.Length > 0).ToList();

            var blocked = Obj(d, "blockedMods");
            // Blocked entries are merged into the defaults instead of replacing them. The manifest
            // can therefore add patterns or change reasons, but it cannot remove a built-in entry.
            if (blocked != null) foreach (var kv in blocked) BlockedMods[kv.Key] = Convert.ToString(kv.Value);
            var music = Obj(d, "music");
            // The stations address is read from the 'stations' key of the music section.
            if (music != null) MusicUrl = Str(music, "stations", MusicUrl);
            // The prism link is read from the links section. When that section is absent, the
            // empty dictionary makes Str return the current value.
            PrismUrl = Str(Obj(d, "links") ?? new Dictionary<string, object>(), "prism", PrismUrl);
            // Unlike most fields, this resets to empty when the key is missing, which makes
            // InstallerOutdated false.
            InstallerVersion = Str(d, "installerVersion", "");
            InstallerUrl = Str(d, "installerUrl", InstallerUrl);
            var news = d.ContainsKey("news") ? d["news"] as ArrayList : null;
            // Entries that are not JSON objects, or that have no title, are dropped. Other missing
            // fields become empty strings.
            if (news != null)
                News = news.OfType<Dictionary<string, object>>()
                    .Select(n => new NewsItem {
                        Title = Str(n, "title", ""), Date = Str(n, "date", ""),
                        Body = Str(n, "body", ""), Link = Str(n, "link", "")
                    }).Where(n => n.Title.Length > 0).ToList();
        }

        // This launcher is older than the one the manifest describes.
        public bool InstallerOutdated {
            get {
                Version latest, mine;
                // True only when the manifest's version parses and is newer than 0.6.0. For
                // example, '0.6.1' gives true, while '0.6.0' or an empty string gives false.
                return Version.TryParse(InstallerVersion, out latest) && Version.TryParse("0.6.0", out mine) && latest > mine;
            }
        }

        /// <summary>
        /// Returns the nested object under the key, or null when the key is absent or holds
        /// something other than an object, so callers skip that section.
        /// </summary>
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) {
            object v;
            return d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        static string Str(Dictionary<string, object> d, string key, string fallback) {
            object v;
            // A missing key or a JSON null yields the fallback; numbers and booleans are returned
            // in their text form.
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : fallback;
        }

        public sealed class NewsItem {
            public string Title;
            public string Date;
            public string Body;
            public string Link;
        }
    }
}
