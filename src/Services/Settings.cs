using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolarLauncher.Services
{
    /// <summary>
    /// Launcher settings, kept in %APPDATA%\Solar so that nothing has to be
    /// written beside the executable (the game folder may be read-only for a
    /// standard user under Program Files).
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Addresses an older launcher guessed from a default site name: found
        /// in a settings file they are forgotten rather than contacted.
        /// </summary>
        static readonly string[] GuessedSites = { "https://game-site.example", "http://game-site.example" };
        /// <summary>Wraps the session token with DPAPI: only the Windows account that saved it can read it back.</summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Solar launcher session");

        public string SiteUrl { get; set; } = "";

        /// <summary>Folder holding the client.</summary>
        public string ClientDir { get; set; } = DefaultClientDir;
        /// <summary>
        /// Detected once for a fresh settings file; a saved value overrides it on load.
        /// </summary>
        public string Language  { get; set; } = Localization.Detect();

        // ---- The account the launcher is logged in with ----
        public string Email            { get; set; } = "";
        /// <summary>
        /// Serialized in place of Session, which is marked ScriptIgnore so the plain token never
        /// reaches the file.
        /// </summary>
        public string SessionProtected { get; set; } = "";   // DPAPI, base64
        public List<int> SelectedAccounts { get; set; } = new List<int>();

        [System.Web.Script.Serialization.ScriptIgnore]
        public string Session
        {
            get
            {
                if (string.IsNullOrEmpty(SessionProtected)) return null;
                try
                {
                    byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(SessionProtected), Entropy,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plain);
                }
                catch (System.Exception) { return null; }  // scrambled, or the account moved machines
            }
            set
            {
                SessionProtected = string.IsNullOrEmpty(value) ? ""
                    : Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                          Encoding.UTF8.GetBytes(value), Entropy,
                          System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
        }

        // ---- The server being played on ----
        // The launcher can switch between several servers: the account settings
        // above belong to the server being played on, the others wait in Stash
        // below, swapped as a whole by SwitchTo.

        /// <summary>The launcher's own site; SiteUrl is the current server's site.</summary>
        public string HomeSiteUrl { get; set; } = "";

        /// <summary>ID of the server the launcher is set to; empty for its own site's server.</summary>
        public string ServerId { get; set; } = "";

        /// <summary>The launcher is set to its own site's server.</summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public bool OnHomeServer => string.IsNullOrEmpty(ServerId);

        /// <summary>Settings kept per other server, keyed by server ID.</summary>
        public Dictionary<string, ServerState> Stash { get; set; } = new Dictionary<string, ServerState>();

        public class ServerState
        {
            public string SiteUrl { get; set; } = "";
            public string ClientDir { get; set; } = "";
            public string Email { get; set; } = "";
            public string SessionProtected { get; set; } = "";
            public List<int> SelectedAccounts { get; set; } = new List<int>();
        }

        /// <summary>
        /// Points the launcher at another server (ServerId "" for the own
        /// site's server). The outgoing server's settings are kept in the
        /// Stash, the incoming one's are taken from there.
        /// </summary>
        public void SwitchTo(string id, string siteUrl)
        {
            id = id ?? "";
            // The outgoing server is stashed before its ID changes; switching to the same ID
            // stores and then takes back the same values.
            Stash[ServerId ?? ""] = new ServerState
            {
                SiteUrl = SiteUrl, ClientDir = ClientDir, Email = Email,
                SessionProtected = SessionProtected, SelectedAccounts = SelectedAccounts ?? new List<int>()
            };
            ServerId = id;
            if (Stash.TryGetValue(id, out var kept))
            {
                Stash.Remove(id);
                // An empty stashed folder falls back to the server's default folder, e.g.
                // Solar\Client-abc for ID "abc".
                ClientDir = string.IsNullOrEmpty(kept.ClientDir) ? DefaultClientDirOf(id) : kept.ClientDir;
                Email = kept.Email ?? ""; SessionProtected = kept.SessionProtected ?? "";
                SelectedAccounts = kept.SelectedAccounts ?? new List<int>();
            }
            else
            {
                ClientDir = DefaultClientDirOf(id);
                Email = ""; SessionProtected = ""; SelectedAccounts = new List<int>();
            }
            // Back on the own site's server, its account is the site's own.
            SiteUrl = id.Length == 0 ? HomeSiteUrl : CleanSite(siteUrl);
        }

        /// <summary>Folder of a server's client: the own site's server keeps the base Solar\Client folder.</summary>
        public static string DefaultClientDirOf(string id)
            => string.IsNullOrEmpty(id) ? DefaultClientDir : DefaultClientDir + "-" + id;

        [System.Web.Script.Serialization.ScriptIgnore]
        public bool HasSite => !string.IsNullOrEmpty(SiteUrl);

        // ---- Persistence ----

        public static string Folder
            => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                                      "Solar");

        static string FilePath => Path.Combine(Folder, "launcher.json");

        public static string DefaultClientDir
            => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                                      "Solar\\Client");

        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var s = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8));
                    // A file holding "null" deserializes to null and is treated like a missing
                    // one.
                    if (s != null) return ApplyLocalOverrides(s);
                }
            }
            catch (System.Exception e) { Log.Write("Reglages illisibles : " + e.Message); }
            return ApplyLocalOverrides(new Settings());
        }

        /// <summary>
        /// Overrides coming from files shipped beside launcher.exe, which a
        /// release rebuild replaces: the site to contact and the client folder.
        /// Deliberately not exposed in the interface.
        /// </summary>
        static Settings ApplyLocalOverrides(Settings s)
        {
            s.Stash = s.Stash ?? new Dictionary<string, ServerState>();
            // Settings files written before the server switch kept the own server account in the main block; it is the home account.
            if (string.IsNullOrEmpty(s.HomeSiteUrl) && s.OnHomeServer) s.HomeSiteUrl = s.SiteUrl;
            string ovr = LocalOverride();
            // launcher-site.txt beside the executable wins over whatever the settings file holds.
            if (ovr != null) s.HomeSiteUrl = ovr;
            s.HomeSiteUrl = CleanSite(s.HomeSiteUrl);
            s.SiteUrl = s.OnHomeServer ? s.HomeSiteUrl : CleanSite(s.SiteUrl);
            // Another server left without a usable address: back to the home account.
            if (!s.OnHomeServer && s.SiteUrl.Length == 0) s.SwitchTo("", null);
            // launcher-client.txt redirects the client folder too; it is only
            // honoured on the own site's server.
            string dir = LocalFile("launcher-client.txt");
            // A folder named in launcher-client.txt is used only when it already exists.
            if (dir != null && Directory.Exists(dir) && s.OnHomeServer) s.ClientDir = dir;
            return s;
        }

        /// <summary>
        /// The site's address cleaned up: trailing slashes trimmed, addresses the old launcher guessed forgotten.
        /// </summary>
        public static string CleanSite(string url)
        {
            url = (url ?? "").Trim().TrimEnd('/');
            // Only http and https are kept; the guessed defaults are compared case-insensitively
            // after trimming.
            return Array.IndexOf(GuessedSites, url.ToLowerInvariant()) >= 0
                   || !(url.StartsWith("http://") || url.StartsWith("https://")) ? "" : url;
        }

        static string LocalFile(string name)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>The site's address from launcher-site.txt, when that file holds a valid URL.</summary>
        static string LocalOverride()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-site.txt");
                if (File.Exists(path))
                {
                    string url = File.ReadAllText(path).Trim();
                    if (url.StartsWith("http://") || url.StartsWith("https://")) return url.TrimEnd('/');
                }
            }
            catch (System.Exception) { }
            return null;
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Overwrites in place, so a crash while writing leaves an unreadable file, which Load
            // then replaces with defaults.
            File.WriteAllText(FilePath,
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }
}
