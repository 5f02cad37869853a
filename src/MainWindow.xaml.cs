/*
 * Runs the launcher's main window, which logs a player in, shows their game accounts, keeps the
 * client up to date and starts one game client per chosen account. Loading the window picks the
 * server list, checks the launcher's own update, then shows either the login view or the main
 * view. Server switches, login, logout and session loss all go through shared fields: m_api, the
 * session held in both m_api and m_settings, the cached manifest and the busy flags. Every change
 * to m_settings is saved at once. The one-second timer drives the vote countdown and a status
 * refresh about once a minute. Long tasks link their cancellation to m_closing, so closing the
 * window stops them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SolarLauncher.Services;
using Localization = SolarLauncher.Services.Localization;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace SolarLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>Ouvre une URL dans le navigateur par defaut (remplacable).</summary>
        public static Action<string> UrlOpener = url =>
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        /// <summary>
        /// Loaded once and then changed in place; each setter below is followed by Save so the file
        /// on disk matches the window.
        /// </summary>
        private Settings m_settings = Settings.Load();
        /// <summary>
        /// Replaced by UseSite on every server change. The browser-link loop compares its captured
        /// instance against this field to notice a switch made while it waits.
        /// </summary>
        private Api m_api;
        /// <summary>
        /// One-second tick that feeds OnTick; sixty ticks make one status refresh.
        /// </summary>
        private readonly DispatcherTimer m_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Cancelled only in OnClosing. The link and update token sources are linked to it, so
        /// closing the window ends both loops.
        /// </summary>
        private readonly CancellationTokenSource m_closing = new CancellationTokenSource();
        /// <summary>
        /// Bitmap cache keyed by absolute image URL, so the same avatar is decoded once across
        /// account reloads.
        /// </summary>
        private readonly Dictionary<string, ImageSource> m_images = new Dictionary<string, ImageSource>();
        /// <summary>
        /// Token source of the browser-link attempt in progress, or null. EndLink uses reference
        /// equality on it so that an older attempt cannot tear down a newer one's panel.
        /// </summary>
        private CancellationTokenSource m_link;
        /// <summary>
        /// URL of the pending link page, kept so the user can reopen it; cleared together with
        /// m_link.
        /// </summary>
        private string m_linkUrl;
        /// <summary>
        /// Token source of the running update; cancelling it is how the pause button stops the
        /// download.
        /// </summary>
        private CancellationTokenSource m_pause;
        /// <summary>
        /// True after an update was stopped by the user rather than by closing; RefreshButtons then
        /// keeps the pause button visible as a resume button.
        /// </summary>
        private bool m_paused;
        /// <summary>
        /// Manifest of the current server; null means it must be fetched again. SwitchServer resets
        /// it because each server has its own.
        /// </summary>
        private Dict m_manifest;
        /// <summary>
        /// Set after a successful update round, or after a failed one when the client is already
        /// installed. OnPlay skips the update only when this is true.
        /// </summary>
        private bool m_clientReady;
        /// <summary>
        /// Guards UpdateClient against running twice and, with m_playing, locks the play, repair
        /// and server controls.
        /// </summary>
        private bool m_updating;
        private bool m_playing;
        /// <summary>
        /// Absolute local time at which voting opens again, computed from the server's wait in
        /// seconds.
        /// </summary>
        private DateTime? m_voteAt;
        private string m_voteUrl;
        private string m_ladderUrl;
        private string m_discord;
        /// <summary>
        /// True once the ladder type list has been filled from the site; clearing it makes the next
        /// LoadLadder rebuild that list.
        /// </summary>
        private bool m_laddersLoaded;
        /// <summary>
        /// Counts timer ticks so that every sixtieth one refreshes the server status.
        /// </summary>
        private int m_tick;

        public MainWindow()
        {
            // Applies the saved language before the window is built.
            Localization.Apply(m_settings.Language);
            InitializeComponent();
            UseSite();
            VersionText.Text = "v" + Api.Version;
            LoginEmail.Text = m_settings.Email;
            ClientDirBox.Text = m_settings.ClientDir;
            // L'item de langue enregistre, ou le premier s'il n'existe plus.
            LanguageBox.SelectedItem = LanguageBox.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == m_settings.Language) ?? LanguageBox.Items[0];
            // Footer line with the site URL, or "-" when no site is configured, plus the launcher
            // version.
            SiteText.Text = SiteLine();
            // The timer is only started in OnLoaded, so no tick runs before the window has loaded.
            m_timer.Tick += OnTick;
        }

        /// <summary>
        /// Formats the footer text; it is called again after a language change or a server switch
        /// so the line follows both.
        /// </summary>
        private string SiteLine() { return Localization.F("Settings.SiteLine", m_settings.HasSite ? m_settings.SiteUrl : "-", Api.Version); }
        /// <summary>
        /// Builds a fresh Api for the current site and carries over the saved session token.
        /// Callers that captured the previous instance can tell it apart by reference.
        /// </summary>
        private void UseSite() { m_api = new Api(m_settings.SiteUrl) { Session = m_settings.Session }; }

        // ── Cycle de vie ────────────────────────────────────────────────────────

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Order matters below: status and the server list come first, because LoadServers may
            // switch the server and replace m_api before the manifest is asked for.
            Log.Write("Demarrage du launcher " + Api.Version + " (site " + (m_settings.HasSite ? m_settings.SiteUrl : "aucun : launcher-site.txt absent") + ")");
            m_timer.Start();
            // With no site configured nothing can be fetched, so the status shows grey and NoSite
            // leaves the login view open with its button disabled.
            if (NoSite()) { StatusDot.Fill = Brushes.Gray; StatusText.Text = Localization.T("Status.Unreachable"); StatusDetail.Text = Localization.T("Api.NoSite"); return; }
            RefreshStatus();
            await LoadServers();
            try
            {
                // The manifest fetched here is reused by the first UpdateClient call, so it is not
                // downloaded twice.
                m_manifest = await m_api.Manifest();
                // Le launcher se met a jour lui-meme avant d'afficher quoi que ce soit.
                if (await Updater.SelfUpdate(m_manifest, null, true))
                {
                    // SelfUpdate returning true means a new launcher takes over, so this one quits
                    // before showing any view.
                    Application.Current.Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Manifeste : " + ex.Message);
                // A manifest failure is only shown as text. The window still goes on to login or
                // the main view, and UpdateClient will try the manifest again.
                SetProgress(ex.Message, -1);
            }
            // A saved session skips the login form. If the token turns out to be rejected,
            // LoadAccounts falls back to the login view through SessionLost.
            if (!String.IsNullOrEmpty(m_api.Session))
                await ShowMain();
            else
                ShowLogin(null);
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels the update and link loops through their linked tokens before the window goes
            // away.
            m_closing.Cancel();
            // A failed save is ignored so that closing the window cannot throw.
            try { m_settings.Save(); } catch (Exception) { }
        }

        private void OnMinimize(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        private void OnClose(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// Returns true when no site is configured, and as a side effect shows the login view with
        /// the no-site error and disables its button. Callers use it both as a test and to put the
        /// screen into that state.
        /// </summary>
        private bool NoSite()
        {
            if (m_settings.HasSite) return false;
            ShowLogin(Localization.T("Api.NoSite"));
            LoginButton.IsEnabled = false;
            return true;
        }

        // ── Serveurs ────────────────────────────────────────────────────────────
        //
        // Principal (key = "", site par defaut) + communautaires, chacun avec son site et son nom.

        private List<ServerItem> m_servers = new List<ServerItem>();

        /// <summary>
        /// Fetches the server list from the home site, rebuilds m_servers and makes sure the
        /// selected server still exists, moving to the main server when it was removed or to a
        /// changed URL when its site moved.
        /// </summary>
        private async Task LoadServers()
        {
            if (String.IsNullOrEmpty(m_settings.HomeSiteUrl)) return;
            // Liste introuvable (404) ou erreur hors API : la liste recue fait foi.
            // Autre erreur de l'API : on ne sait pas si le serveur courant existe encore.
            bool known = true;
            // Entries are read as an untyped array, and only the dictionary items are used.
            Array entries;
            try { entries = await new Api(m_settings.HomeSiteUrl).Servers(); }
            catch (Exception ex)
            {
                Log.Write("Serveurs : " + ex.Message);
                entries = new object[0];
                var e = ex as Api.ApiException;
                // The list is trusted only when the error is not an API error, or is a 404. Any
                // other API status (for example 500) sets known to false, so a missing current
                // server is left alone instead of being dropped.
                known = e == null || e.Status == System.Net.HttpStatusCode.NotFound;
            }
            var found = new List<ServerItem>();
            foreach (Dict s in entries.OfType<Dict>())
            {
                string id = s.TryGetValue("id", out object i) ? Convert.ToString(i) : "";
                string site = Settings.CleanSite(s.TryGetValue("site", out object si) ? Convert.ToString(si) : "");
                string name = s.TryGetValue("name", out object n) ? Convert.ToString(n) : id;
                // The first dictionary entry always becomes the main server, with key "" and the
                // home site, whatever its own id and site say. Later entries need a non-empty id
                // and site and an id not seen yet, so duplicates are skipped.
                if (found.Count == 0) found.Add(new ServerItem { Key = "", Name = name, Site = m_settings.HomeSiteUrl });
                else if (id.Length > 0 && site.Length > 0 && found.All(x => x.Key != id))
                    found.Add(new ServerItem { Key = id, Name = name, Site = site });
            }
            // On a failed fetch, found is empty at this point, and the server list ends up hidden
            // by ShowServers.
            m_servers = found;
            string current = m_settings.ServerId ?? "";
            if (current.Length > 0)
            {
                var have = found.FirstOrDefault(x => x.Key == current);
                // Example: the server list API answers 500 and the saved server is not in the
                // empty list. Since known is false, the saved server and its settings stay as they
                // are.
                if (have == null && !known) { ShowServers(); return; } // dossier incertain : on garde le serveur tel quel
                // The list is trusted and no longer names the saved server, so the window switches
                // back to the main server. SwitchServer shows the list itself.
                if (have == null) { SwitchServer("", null); return; } // serveur retire : retour au principal
                else if (!String.Equals(have.Site, m_settings.SiteUrl, StringComparison.OrdinalIgnoreCase))
                {
                    // The server id is unchanged but its site URL differs, compared without case.
                    // Only the URL is updated and the Api rebuilt, keeping the rest of this
                    // server's settings.
                    m_settings.SiteUrl = have.Site; // URL du serveur communautaire modifiee
                    m_settings.Save(); UseSite();
                }
            }
            ShowServers();
        }

        /// <summary>
        /// Marks the current server and rebinds the list. ServerItem does not raise change
        /// notifications, so the source is set to null first to force the items to redraw their
        /// Current state.
        /// </summary>
        private void ShowServers()
        {
            string cur = m_settings.ServerId ?? "";
            foreach (var s in m_servers) s.Current = s.Key == cur;
            ServerList.ItemsSource = null;
            ServerList.ItemsSource = m_servers;
            // A single server, or none, gives nothing to choose from, so the list is hidden unless
            // there are at least two.
            ServerList.Visibility = m_servers.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void OnServer(object sender, RoutedEventArgs e)
        {
            // The clicked element's Tag holds the server key; a null Tag counts as the main server
            // "".
            string key = (string)((FrameworkElement)sender).Tag ?? "";
            if (key == (m_settings.ServerId ?? "")) return;
            var s = m_servers.FirstOrDefault(x => x.Key == key);
            if (s == null) return;
            // A switch during an update or a launch is refused. ShowServers then puts the visual
            // selection back on the current server.
            if (m_updating || m_playing)
            {
                SetProgress(Localization.T("Server.Busy"), -1);
                ShowServers();
                return;
            }
            // After the switch, the main view or the login view is chosen from whether the new
            // server's settings hold a session.
            SwitchServer(key, s.Site);
            SetProgress("", -1);
            RefreshStatus();
            if (!String.IsNullOrEmpty(m_api.Session))
                await ShowMain();
            else
                ShowLogin(null);
        }

        /// <summary>
        /// Switches the settings to another server (site null means the main one) and drops every
        /// cached per-server value: manifest, client state, accounts, vote, ladders and Discord
        /// link. Later views then load fresh data from the new site.
        /// </summary>
        private void SwitchServer(string key, string site)
        {
            // Cancelling also makes the link loop stop, since it checks both its token and whether
            // m_api is still the same instance.
            m_link?.Cancel(); // un lien en attente vise l'ancien serveur
            m_settings.SwitchTo(key, site);
            m_settings.Save();
            UseSite();
            // m_clientReady is reset because the new server may use another client folder or
            // manifest, so the next play runs an update first.
            m_manifest = null; m_clientReady = false; m_paused = false; PauseButton.Visibility = Visibility.Collapsed;
            m_accounts.Clear(); AccountsList.ItemsSource = null;
            m_voteUrl = null; m_voteAt = null;
            m_ladderUrl = null; m_laddersLoaded = false;
            m_discord = null;
            LoginEmail.Text = m_settings.Email;
            ClientDirBox.Text = m_settings.ClientDir;
            SiteText.Text = SiteLine();
            Log.Write("Serveur : " + (key.Length == 0 ? "principal" : key) + " (" + m_settings.SiteUrl + ")");
            ShowServers();
        }

        // ── Connexion ───────────────────────────────────────────────────────────

        private void ShowLogin(string error)
        {
            // Shows the login view with an optional error. Focus goes to the email box when it is
            // empty and to the password box otherwise.
            MainView.Visibility = Visibility.Collapsed;
            LoginView.Visibility = Visibility.Visible;
            LoginError.Text = error ?? "";
            LoginError.Visibility = String.IsNullOrEmpty(error) ? Visibility.Collapsed : Visibility.Visible;
            (String.IsNullOrEmpty(LoginEmail.Text) ? (UIElement)LoginEmail : LoginPassword).Focus();
        }

        /// <summary>
        /// Logs in with email and password; on success the password box is cleared and the shared
        /// LoggedIn path stores the token.
        /// </summary>
        private async void OnLogin(object sender, RoutedEventArgs e)
        {
            if (NoSite()) return;
            string email = LoginEmail.Text.Trim();
            if (email.Length == 0 || LoginPassword.Password.Length == 0)
            {
                ShowLogin(Localization.T("Login.Missing"));
                return;
            }
            // The button stays disabled for the whole request, so double clicks cannot send two
            // logins; finally re-enables it even after an error.
            LoginButton.IsEnabled = false;
            try
            {
                string token = await m_api.Login(email, LoginPassword.Password);
                LoginPassword.Clear();
                await LoggedIn(token, email);
            }
            catch (Exception ex) { ShowLogin(ex.Message); }
            finally { LoginButton.IsEnabled = true; }
        }

        /// <summary>
        /// Common end of both login paths: stops any pending link, stores the token in the Api and
        /// in the saved settings, then opens the main view.
        /// </summary>
        private async Task LoggedIn(string token, string email)
        {
            m_link?.Cancel();
            m_api.Session = token;
            // A null email (the browser-link path) leaves the saved email unchanged.
            if (email != null) m_settings.Email = email;
            m_settings.Session = token;
            m_settings.Save();
            await ShowMain();
        }

        /// <summary>
        /// Browser login: gets a code and a page URL, opens the page, then polls until a token
        /// arrives, the link expires, the user cancels, the window closes or the server changes.
        /// </summary>
        private async void OnLinkBrowser(object sender, RoutedEventArgs e)
        {
            if (NoSite()) return;
            m_link?.Cancel();
            // Linked to m_closing, so closing the window also ends this loop.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(m_closing.Token);
            m_link = cts;
            // The Api is captured so that a server switch made during the wait, which replaces
            // m_api, is detected and the result ignored.
            Api api = m_api;
            LinkButton.IsEnabled = false;
            LoginError.Visibility = Visibility.Collapsed;
            try
            {
                var link = await api.StartLink();
                // A newer attempt or a cancel may have happened during the request; the panel is
                // then left to whoever owns m_link now.
                if (cts.IsCancellationRequested) return;
                m_linkUrl = link.Url;
                LinkCode.Text = link.Code;
                LinkPanel.Visibility = Visibility.Visible;
                OpenUrl(link.Url);
                // At least 30 seconds of polling even when the server gives a shorter expiry. For
                // example, ExpiresIn of 10 still polls for 30 seconds.
                var deadline = DateTime.Now.AddSeconds(Math.Max(30, link.ExpiresIn));
                while (DateTime.Now < deadline)
                {
                    // At least two seconds between polls whatever interval the server sends. The
                    // delay takes the token, so a cancel ends the wait at once with
                    // OperationCanceledException.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(2, link.Interval)), cts.Token);
                    string token;
                    try { token = await api.PollLink(link.Poll); }
                    // Reseau coupe, limitation (429) ou erreur du serveur : on reessaie.
                    catch (Api.ApiException ex) when (ex.Status == 0 || ex.Status == (System.Net.HttpStatusCode)429 || (int)ex.Status >= 500) { continue; }
                    if (cts.IsCancellationRequested || !ReferenceEquals(api, m_api)) return;
                    // A null token means the user has not confirmed yet.
                    if (token != null)
                    {
                        EndLink(cts);
                        await LoggedIn(token, null); // l'email est saisi sur le site : on garde celui du compte
                        return;
                    }
                }
                // The deadline passed without a token.
                EndLink(cts);
                ShowLogin(Localization.T("Login.LinkExpired"));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (!cts.IsCancellationRequested) { EndLink(cts); ShowLogin(ex.Message); } }
            finally { EndLink(cts); cts.Dispose(); }
        }

        /// <summary>
        /// Hides the link panel only if cts is still the current attempt. A stale loop finishing
        /// late therefore cannot hide the panel of a newer link.
        /// </summary>
        private void EndLink(CancellationTokenSource cts)
        {
            if (cts == null || !ReferenceEquals(m_link, cts)) return;
            m_link = null; m_linkUrl = null;
            LinkPanel.Visibility = Visibility.Collapsed;
            LinkButton.IsEnabled = true;
        }

        private void OnLinkReopen(object sender, RoutedEventArgs e) { if (m_linkUrl != null) OpenUrl(m_linkUrl); }

        /// <summary>
        /// The source is read once so that the same instance is both cancelled and passed to
        /// EndLink.
        /// </summary>
        private void OnLinkCancel(object sender, RoutedEventArgs e)
        {
            var link = m_link;
            link?.Cancel();
            EndLink(link);
        }

        /// <summary>
        /// Logs out on the server, then forgets the session locally and clears the account list
        /// before showing the login view.
        /// </summary>
        private async void OnLogout(object sender, RoutedEventArgs e)
        {
            m_link?.Cancel();
            await m_api.Logout();
            m_api.Session = null;
            m_settings.Session = null;
            m_settings.Save();
            m_accounts.Clear(); AccountsList.ItemsSource = null;
            ShowLogin(null);
        }

        /// <summary>
        /// Returns true only for a 401 API error. In that case the session is dropped from the Api
        /// and the settings and the login view shows the message. Callers use false to show the
        /// error their own way.
        /// </summary>
        private bool SessionLost(Exception ex)
        {
            var api = ex as Api.ApiException;
            if (api == null || api.Status != System.Net.HttpStatusCode.Unauthorized) return false;
            m_api.Session = null;
            m_settings.Session = null;
            m_settings.Save();
            ShowLogin(ex.Message);
            return true;
        }

        // ── Comptes ─────────────────────────────────────────────────────────────

        private List<AccountItem> m_accounts = new List<AccountItem>();

        /// <summary>
        /// Opens the main view only when accounts load. On failure LoadAccounts has already shown
        /// the login view. News and the client check start without being awaited, so the view
        /// appears at once.
        /// </summary>
        private async Task ShowMain()
        {
            if (!await LoadAccounts()) return;
            LoginView.Visibility = Visibility.Collapsed;
            MainView.Visibility = Visibility.Visible;
            LoadNews();
            UpdateClient(false);
        }

        /// <summary>
        /// Loads the nickname and accounts, builds the items with their characters and restores the
        /// saved checked accounts. Returns false after showing the login view on any error.
        /// </summary>
        private async Task<bool> LoadAccounts()
        {
            try
            {
                var data = await m_api.Accounts();
                NicknameText.Text = Convert.ToString(data["nickname"]);
                // Ids checked at the last launch; a banned account never comes back checked.
                var saved = new HashSet<int>(m_settings.SelectedAccounts ?? new List<int>());
                m_accounts = Api.List(data["accounts"]).Cast<Dict>().Select(a =>
                {
                    bool banned = Convert.ToBoolean(a["banned"]);
                    int id = Convert.ToInt32(a["id"]);
                    string nick = Convert.ToString(a["nickname"]);
                    // A blank nickname falls back to the login name.
                    if (String.IsNullOrWhiteSpace(nick)) nick = Convert.ToString(a["login"]);
                    // Persos du plus haut niveau au plus bas ; une entree d'un format inattendu est ignoree.
                    var characters = a.TryGetValue("characters", out object chars) ? (Api.List(chars).OfType<Dict>().Select(c =>
                    {
                        // A missing or null level counts as 0, which sorts those characters last.
                        int level = c.TryGetValue("level", out object l) && l != null ? Convert.ToInt32(l) : 0;
                        return new CharacterItem
                        {
                            Name = Convert.ToString(c["name"]),
                            LevelValue = level,
                            Level = Localization.F("Character.Level", level),
                            Art = Picture(c.TryGetValue("art", out object ar) ? Convert.ToString(ar) : null),
                        };
                    }).OrderByDescending(c => c.LevelValue).ToList())
                    : new List<CharacterItem>();
                    // Example: an account whose highest character has no art but whose second one
                    // has it gets the second one's art as its avatar. With no art at all, Initial,
                    // the uppercased first letter of the nickname or "?", is the fallback.
                    return new AccountItem
                    {
                        Id = id,
                        Nickname = nick,
                        Detail = Localization.F(banned ? "Account.DetailBanned" : "Account.Detail", a["login"]),
                        Playable = !banned,
                        Selected = !banned && saved.Contains(id),
                        Characters = characters,
                        Avatar = characters.FirstOrDefault(c => c.Art != null)?.Art,
                        Initial = String.IsNullOrEmpty(nick) ? "?" : nick.Substring(0, 1).ToUpperInvariant(),
                    };
                }).ToList();
                // With no saved account still checked, the first playable one is checked, so the
                // play button has something to launch.
                if (!m_accounts.Any(a => a.Selected))
                {
                    var first = m_accounts.FirstOrDefault(a => a.Playable);
                    if (first != null) first.Selected = true;
                }
                AccountsList.ItemsSource = m_accounts;
                // The empty-list text shows only when the site returns no accounts at all.
                NoAccountText.Visibility = m_accounts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                return true;
            }
            catch (Exception ex)
            {
                if (!SessionLost(ex)) ShowLogin(ex.Message);
                return false;
            }
        }

        private async void OnRefreshAccounts(object sender, RoutedEventArgs e) { await LoadAccounts(); }

        /// <summary>Avatar distant du site du launcher, mis en cache et garde le temps de la session.</summary>
        private ImageSource Picture(string url)
        {
            // Resolves the URL against the current site, accepts only http and https, and returns
            // a cached bitmap when the same URL was seen before. Otherwise it returns null.
            if (String.IsNullOrEmpty(url)) return null;
            // A path beginning with a slash is joined to the current site URL, so the cache key is
            // always an absolute URL.
            if (url.StartsWith("/")) url = m_settings.SiteUrl + url; // chemin relatif : site actuel
            if (!url.StartsWith("https://") && !url.StartsWith("http://")) return null;
            ImageSource image;
            if (m_images.TryGetValue(url, out image)) return image;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(url);
                // Decoded at 96 pixels wide, which keeps memory low for small avatars.
                bitmap.DecodePixelWidth = 96;
                // With OnLoad, the image data is read fully when loading completes.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // Download errors come after EndInit, so they are only logged and the bitmap stays
                // cached.
                bitmap.DownloadFailed += (s, e) => Log.Write("Image " + url + " : " + (e.ErrorException != null ? e.ErrorException.Message : ""));
                bitmap.EndInit();
                // The bitmap is cached before it finishes downloading, so later calls share the
                // same pending image.
                m_images[url] = bitmap;
                return bitmap;
            }
            catch (Exception ex) { Log.Write("Image " + url + " : " + ex.Message); return null; }
        }

        // ── Creation de compte ──────────────────────────────────────────────────

        private void OnCreateOpen(object sender, RoutedEventArgs e)
        {
            CreatePanel.Visibility = Visibility.Visible;
            CreateError.Visibility = Visibility.Collapsed;
            CreateLogin.Focus();
        }

        private void OnCreateCancel(object sender, RoutedEventArgs e)
        {
            CreatePanel.Visibility = Visibility.Collapsed;
            // Both password boxes are cleared on cancel; login and nickname are kept so a retry
            // does not need them typed again.
            CreatePassword.Clear(); CreateConfirm.Clear();
        }

        private void ShowCreateError(string text)
        {
            CreateError.Text = text;
            CreateError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Creates a game account after local checks, reloads the list and checks the new account.
        /// The site receives both passwords.
        /// </summary>
        private async void OnCreateAccount(object sender, RoutedEventArgs e)
        {
            string login = CreateLogin.Text.Trim();
            if (login.Length == 0 || CreatePassword.Password.Length == 0) { ShowCreateError(Localization.T("Create.Missing")); return; }
            if (CreatePassword.Password != CreateConfirm.Password) { ShowCreateError(Localization.T("Create.Mismatch")); return; }
            CreateButton.IsEnabled = false;
            try
            {
                var data = await m_api.CreateAccount(login, CreateNickname.Text.Trim(), CreatePassword.Password, CreateConfirm.Password);
                // The new id is read from account.id in the reply; when that is missing it stays
                // 0.
                int id = data.TryGetValue("account", out object a) && a is Dict d && d.TryGetValue("id", out object i) ? Convert.ToInt32(i) : 0;
                // Closing the panel through the cancel handler also clears both password boxes.
                OnCreateCancel(null, null);
                CreateLogin.Clear(); CreateNickname.Clear();
                await LoadAccounts();
                // Runs after the reload, so it marks the item in the new list. Selected raises its
                // change event, so the checkbox updates.
                foreach (var account in m_accounts.Where(x => x.Id == id && x.Playable)) account.Selected = true;
                SetProgress(Localization.F("Create.Done", login), -1);
            }
            catch (Exception ex) { if (!SessionLost(ex)) ShowCreateError(ex.Message); }
            finally { CreateButton.IsEnabled = true; }
        }

        // ── Navigation ──────────────────────────────────────────────────────────

        private void OnTab(object sender, RoutedEventArgs e)
        {
            // Shows the page whose Name matches the tab's Tag and hides the others. The vote and
            // ladder pages load their data on each visit.
            if (!IsInitialized) return; // l'onglet coche d'office declenche l'evenement pendant InitializeComponent
            string tab = (string)((FrameworkElement)sender).Tag;
            // Each page is matched by its x:Name, so a tab Tag must equal one of these names
            // exactly.
            foreach (var page in new FrameworkElement[] { PagePlay, PageNews, PageVote, PageLadders, PageCommunity, PageWeb, PageSettings })
                page.Visibility = page.Name == tab ? Visibility.Visible : Visibility.Collapsed;
            // The vote page refreshes each time it opens, so the countdown uses the server's
            // latest wait.
            if (tab == "PageVote") LoadVote();
            else if (tab == "PageLadders") { RefreshStatus(); if (!m_laddersLoaded) LoadLadder("pvm"); }
        }

        // ── Mise a jour + lancement ─────────────────────────────────────────────

        /// <summary>Fraction negative : pas de barre determinee (grise).</summary>
        private void SetProgress(string text, double fraction)
        {
            // Sets the status text and bar. A negative fraction empties the bar; any other
            // fraction is clamped to 0..1 and scaled to ProgressBar.Maximum, so 1.5 fills it and
            // 0.25 fills a quarter.
            ProgressText.Text = text;
            if (fraction < 0) { ProgressBar.Value = 0; return; }
            ProgressBar.Value = Math.Max(0, Math.Min(1, fraction)) * ProgressBar.Maximum;
        }

        /// <summary>
        /// Derives the button states from m_updating, m_playing and m_paused; every change to those
        /// flags is followed by a call here.
        /// </summary>
        private void RefreshButtons()
        {
            PlayButton.IsEnabled = !m_updating && !m_playing;
            RepairButton.IsEnabled = !m_updating && !m_playing;
            PlayButton.Content = Localization.T(m_updating ? "Play.ButtonUpdating" : m_playing ? "Play.ButtonLaunching" : "Play.Button");
            ServerList.IsEnabled = !m_updating && !m_playing;
            PauseButton.Content = Localization.T(m_paused ? "Update.Resume" : "Update.Pause");
            // The pause button shows during an update, or after a pause so it can resume.
            PauseButton.Visibility = m_updating || m_paused ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Retourne vrai si le client est disponible a l'issue du round.</summary>
        private async Task<bool> UpdateClient(bool repair)
        {
            // A second call while one runs returns false at once without touching the flags.
            if (m_updating) return false;
            m_updating = true; m_paused = false;
            // A fresh token source for this round, linked to m_closing; the pause button cancels
            // it through m_pause.
            var pause = m_pause = CancellationTokenSource.CreateLinkedTokenSource(m_closing.Token);
            RefreshButtons();
            // Progress<T> posts its reports to the UI thread, so a report can arrive after the
            // round has ended.
            var finished = false; // un rapport de progression en retard ne doit pas ecraser le message final
            try
            {
                // The cached manifest is reused; it is only fetched when null, for example after a
                // server switch or a failed first load.
                if (m_manifest == null) m_manifest = await m_api.Manifest();
                var updater = new Updater(m_settings.ClientDir);
                var progress = new Progress<Updater.Progress>(p => { if (!finished) SetProgress(p.Text, p.Total > 0 ? (double)p.Done / p.Total : -1); });
                SetProgress(Localization.T(repair ? "Update.CheckingFull" : "Update.Checking"), -1);
                // n is the count the updater returns; zero shows the up-to-date text and any other
                // value shows it with the number.
                int n = await updater.Run(m_manifest, repair, progress, pause.Token);
                finished = true;
                m_clientReady = true;
                SetProgress(n == 0 ? Localization.T("Update.UpToDate") : Localization.F("Update.UpToDateCount", n), 1);
                return true;
            }
            catch (OperationCanceledException)
            {
                finished = true;
                // The same exception comes from a pause and from closing. Only a pause sets
                // m_paused and the paused text.
                if (!m_closing.IsCancellationRequested)
                {
                    m_paused = true;
                    ProgressText.Text = Localization.T("Update.Paused");
                }
                return false;
            }
            catch (Exception ex)
            {
                finished = true;
                Log.Write("Mise a jour : " + ex);
                // Un client deja la reste jouable : seule l'erreur s'affiche.
                m_clientReady = GameLauncher.IsInstalled(m_settings.ClientDir);
                SetProgress(Localization.F(m_clientReady ? "Update.FailedInstalled" : "Update.Failed", ex.Message), -1);
                return m_clientReady;
            }
            finally
            {
                // The flag is cleared and the buttons refreshed on every path, including pause and
                // error.
                m_updating = false;
                pause.Dispose();
                RefreshButtons();
            }
        }

        /// <summary>
        /// Launches one client per checked playable account, first updating when needed and making
        /// sure the relay runs; per-account errors are gathered and shown together.
        /// </summary>
        private async void OnPlay(object sender, RoutedEventArgs e)
        {
            var chosen = m_accounts.Where(a => a.Selected && a.Playable).ToList();
            if (chosen.Count == 0) { SetProgress(Localization.T("Play.NoneChecked"), -1); return; }
            // An update round runs first unless a past round already made the client ready.
            if (!m_clientReady && !await UpdateClient(false)) return;
            // Checked again because a failed update can still return true when the files were
            // there before.
            if (!GameLauncher.IsInstalled(m_settings.ClientDir))
            {
                SetProgress(Localization.F("Play.NotInstalled", m_settings.ClientDir), -1);
                return;
            }
            // The chosen ids are saved before launching, so they come back checked next time.
            m_settings.SelectedAccounts = chosen.Select(a => a.Id).ToList();
            m_settings.Save();
            m_playing = true;
            RefreshButtons();
            int started = 0;
            var errors = new List<string>();
            try
            {
                SetProgress(Localization.T("Play.Sound"), -1);
                // The relay is started on a worker thread before any client, and its ports are
                // passed to each one.
                var ports = await Task.Run(() => Relais.EnsureRunning(m_settings.ClientDir)); // relais demarre avant les clients
                foreach (var account in chosen)
                {
                    // The bar moves per account: with three accounts it shows 0, 1/3 and 2/3
                    // before each launch.
                    SetProgress(Localization.F("Play.Launching", account.Nickname), started / (double)chosen.Count);
                    try
                    {
                        var (login, token) = await m_api.Play(account.Id);
                        GameLauncher.Start(m_settings.ClientDir, login, token, m_settings.Language, ports);
                        // Waits 2.5 seconds between launches but not after the last one.
                        if (++started < chosen.Count) await Task.Delay(2500);
                    }
                    catch (Exception ex)
                    {
                        // On a lost session the loop stops at once and the final message is
                        // skipped; finally still clears m_playing.
                        if (SessionLost(ex)) return;
                        Log.Write("Lancement de " + account.Id + " : " + ex.Message);
                        errors.Add(account.Nickname + " : " + ex.Message);
                    }
                }
                // With any error, only the errors are shown, joined on one line, even if some
                // clients started. The bar is full when at least one client started.
                SetProgress(errors.Count == 0
                        ? (started == 1 ? Localization.T("Play.Started1") : Localization.F("Play.StartedN", started))
                        : String.Join("   ·   ", errors),
                    started > 0 ? 1 : -1);
            }
            finally
            {
                m_playing = false;
                RefreshButtons();
            }
        }

        /// <summary>
        /// One button with two roles, chosen from the flags.
        /// </summary>
        private void OnPause(object sender, RoutedEventArgs e)
        {
            // Pendant la mise a jour, ce bouton l'arrete ; apres l'arret, il la relance.
            if (m_updating) m_pause?.Cancel();
            else if (m_paused) UpdateClient(false);
        }

        /// <summary>
        /// Asks first, then runs a full-check update. m_clientReady is cleared so that, if the
        /// repair fails, the next play runs an update again.
        /// </summary>
        private async void OnRepair(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Localization.T("Repair.Confirm"), Localization.T("Settings.Repair"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            m_clientReady = false;
            await UpdateClient(true);
        }

        /// <summary>Statut du serveur de jeu ; un echec met le rond gris au lieu de mentir sur l'etat.</summary>
        private async Task RefreshStatus()
        {
            try
            {
                // Reads online, players and the two peaks. The Discord link is taken from the same
                // reply whenever it is present.
                var s = await m_api.Status();
                bool online = Convert.ToBoolean(s["online"]);
                int players = Convert.ToInt32(s["players"]);
                if (s.TryGetValue("discord", out object discord)) m_discord = Convert.ToString(discord);
                StatusDot.Fill = online ? new SolidColorBrush(Color.FromRgb(0x4C, 0xD1, 0x6B)) : new SolidColorBrush(Color.FromRgb(0xD9, 0x4B, 0x3A));
                // In French, zero takes the singular: 0 players with French picks Status.Online1,
                // with another language Status.OnlineN; 2 players always picks OnlineN.
                StatusText.Text = online ? Localization.F(players > 1 || (players == 0 && Localization.Current != "fr") ? "Status.OnlineN" : "Status.Online1", players) : Localization.T("Status.Offline");
                StatusDetail.Text = online ? Localization.F("Status.DetailOnline", players, s["peak_today"], s["peak_all"]) : Localization.T("Status.DetailOffline");
                // The tooltip holds an error only while the status is unreachable, so it is
                // cleared on success.
                StatusPill.ToolTip = null;
            }
            catch (Exception ex)
            {
                StatusDot.Fill = Brushes.Gray;
                StatusText.Text = Localization.T("Status.Unreachable");
                StatusDetail.Text = ex.Message;
                StatusPill.ToolTip = ex.Message;
                Log.Write("Statut : " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the news cards. Any failure shows its message in place of the empty-list text.
        /// </summary>
        private async Task LoadNews()
        {
            try
            {
                var items = (await m_api.News()).Cast<Dict>().Select(n =>
                {
                    DateTime date;
                    // The date is parsed in the invariant culture and written in the UI culture,
                    // such as "5 March 2024" in English. An unparseable date leaves the date part
                    // empty.
                    string when = DateTime.TryParse(Convert.ToString(n["date"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date.ToString("d MMMM yyyy", Localization.Culture) : "";
                    return new NewsItem
                    {
                        Title = Convert.ToString(n["title"]),
                        Meta = when + (n["category"] != null ? "  ·  " + n["category"] : ""),
                        Excerpt = PlainText(Convert.ToString(n["excerpt"])),
                        Url = Convert.ToString(n["url"]),
                    };
                }).ToList();
                NewsList.ItemsSource = items;
                NewsEmpty.Text = items.Count == 0 ? Localization.T("News.Empty") : "";
                NewsEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                NewsEmpty.Text = ex.Message;
                NewsEmpty.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Markdown brut vers texte simple, sans dependances : liens gardes, marques retirees.</summary>
        private static string PlainText(string markdown)
        {
            // Three passes: [label](target) becomes label, runs of #, *, _, ` and > are removed,
            // then whitespace is collapsed. Example: "## **Hi** [site](x)" becomes "Hi site".
            string text = Regex.Replace(markdown ?? "", @"\[([^\]]*)\]\([^)]*\)", "$1");
            text = Regex.Replace(text, @"[#*_`>]+", "");
            text = Regex.Replace(text, @"\s+", " ").Trim();
            return text.Length < 270 ? text : text + "…";
        }

        // ── Vote ────────────────────────────────────────────────────────────────

        private async Task LoadVote()
        {
            try
            {
                // Stores the vote URL and the time when voting reopens, then runs one tick by hand
                // so the countdown shows at once.
                var v = await m_api.Vote();
                m_voteUrl = Convert.ToString(v["url"]);
                m_voteAt = DateTime.Now.AddSeconds(Convert.ToInt32(v["wait"]));
                VoteInfo.Text = Localization.F("Vote.Info", v["ogrines"]);
                OnTick(null, EventArgs.Empty);
            }
            catch (Exception ex) { if (!SessionLost(ex)) VoteTimer.Text = ex.Message; }
        }

        /// <summary>
        /// Updates the vote countdown on every tick. Real timer ticks also count toward the
        /// once-a-minute status refresh.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            if (m_voteAt != null)
            {
                var left = m_voteAt.Value - DateTime.Now;
                if (left <= TimeSpan.Zero)
                {
                    VoteTimer.Text = Localization.T("Vote.Ready");
                    VoteButton.IsEnabled = true;
                }
                else
                {
                    // Hours come from TotalHours, so they can pass 24: 26 hours 5 minutes 3
                    // seconds left show as 26, 5 and 3.
                    VoteTimer.Text = Localization.F("Vote.Next", (int)left.TotalHours, left.Minutes, left.Seconds);
                    VoteButton.IsEnabled = false;
                }
            }
            // A null sender is the manual call from LoadVote and is not counted. With the
            // one-second timer, status refreshes every 60 ticks while a site is set.
            if (sender != null && ++m_tick % 60 == 0 && m_settings.HasSite) RefreshStatus();
        }

        /// <summary>
        /// Falls back to the site's vote page until the vote URL has been loaded.
        /// </summary>
        private void OnVote(object sender, RoutedEventArgs e) { OpenUrl(m_voteUrl ?? m_settings.SiteUrl + "/vote"); }

        // ── Classements ─────────────────────────────────────────────────────────

        private async Task LoadLadder(string type)
        {
            try
            {
                // The ladder is asked for in the UI language, so its labels follow it.
                var d = await m_api.Ladder(type, m_settings.Language);
                m_ladderUrl = Convert.ToString(d["url"]);
                if (!m_laddersLoaded)
                {
                    // Types proposes par le site, dans son ordre ; l'evenement est detache le temps de remplir la liste.
                    m_laddersLoaded = true;
                    // Detached because setting ItemsSource and SelectedValue fires
                    // SelectionChanged, which would call LoadLadder again for the same type.
                    LadderType.SelectionChanged -= OnLadderType;
                    // Each type key is paired with its label text for the combo box.
                    LadderType.ItemsSource = ((Dict)d["types"]).Select(kv => new KeyValuePair<string, string>(kv.Key, Convert.ToString(kv.Value))).ToList();
                    LadderType.SelectedValue = type;
                    LadderType.SelectionChanged += OnLadderType;
                }
                // Breed may be null and becomes empty. The cols dictionary becomes one "name
                // value" string per column, spaced out on one line.
                var rows = Api.List(d["rows"]).Cast<Dict>().Select(r => new LadderRow
                {
                    Rank = Convert.ToString(r["rank"]),
                    Name = Convert.ToString(r["name"]),
                    Breed = r["breed"] == null ? "" : Convert.ToString(r["breed"]),
                    Values = String.Join("   ", ((Dict)r["cols"]).Select(c => c.Key + " " + c.Value)),
                }).ToList();
                LadderList.ItemsSource = rows;
                LadderEmpty.Text = rows.Count == 0 ? Localization.T("Ladders.Empty") : "";
                LadderEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { LadderEmpty.Text = ex.Message; LadderEmpty.Visibility = Visibility.Visible; }
        }

        /// <summary>
        /// Only a string value loads, which skips the change fired while the list is empty.
        /// </summary>
        private void OnLadderType(object sender, SelectionChangedEventArgs e)
        {
            if (LadderType.SelectedValue is string type) LoadLadder(type);
        }

        /// <summary>
        /// Falls back to the site's ladder page until the URL has been loaded.
        /// </summary>
        private void OnLadderSite(object sender, RoutedEventArgs e) { OpenUrl(m_ladderUrl ?? m_settings.SiteUrl + "/classements"); }

        // ── Discord ─────────────────────────────────────────────────────────────

        private void OnDiscord(object sender, RoutedEventArgs e)
        {
            // The link comes from the status reply; until one arrives, only a message is shown.
            if (String.IsNullOrEmpty(m_discord)) { SetProgress(Localization.T("Discord.NotYet"), -1); return; }
            OpenUrl(m_discord);
        }

        // ── Bugtracker ──────────────────────────────────────────────────────────

        private async void OnBug(object sender, RoutedEventArgs e)
        {
            // Subject and message need at least three characters each after trimming.
            string subject = BugSubject.Text.Trim(), message = BugMessage.Text.Trim();
            if (subject.Length < 3 || message.Length < 3) { ShowBugResult(Localization.T("Bug.TooShort"), false); return; }
            BugButton.IsEnabled = false;
            try
            {
                // Recent client logs are read on a worker thread and sent only when the box is
                // checked.
                string logs = BugLogs.IsChecked == true ? await Task.Run(() => GameLauncher.RecentLogs(m_settings.ClientDir)) : null;
                await m_api.Bug(subject, message, logs);
                // The fields are cleared only after the site accepted the report.
                BugSubject.Clear(); BugMessage.Clear();
                ShowBugResult(Localization.T("Bug.Sent"), true);
            }
            catch (Exception ex) { if (!SessionLost(ex)) ShowBugResult(ex.Message, false); }
            finally { BugButton.IsEnabled = true; }
        }

        private void ShowBugResult(string text, bool ok)
        {
            BugResult.Text = text;
            // Green for success, red for an error.
            BugResult.Foreground = ok ? new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)) : new SolidColorBrush(Color.FromRgb(0xB3, 0x26, 0x1E));
            BugResult.Visibility = Visibility.Visible;
        }

        // ── Parametres ──────────────────────────────────────────────────────────

        private async void OnChangeClientDir(object sender, RoutedEventArgs e)
        {
            // Changes the client folder, then downloads into it.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Localization.T("ClientDir.Dialog"),
                SelectedPath = m_settings.ClientDir,
                ShowNewFolderButton = true,
            })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                string dir = dialog.SelectedPath;
                // A non-empty folder that holds no installed client is replaced, if the user
                // agrees, by a "Solar" subfolder inside it. An empty or missing folder, or one
                // with a client, is used as chosen.
                if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any() && !GameLauncher.IsInstalled(dir))
                {
                    // Choisir un dossier plein (Documents, Bureau...) l'ecraserait de fichiers
                    // qui ne sont pas le jeu : on y range alors le client dans un sous-dossier.
                    string inside = Path.Combine(dir, "Solar");
                    if (MessageBox.Show(Localization.F("ClientDir.NotEmpty", inside), Localization.T("Settings.ClientDir"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                    dir = inside;
                }
                m_settings.ClientDir = dir;
                m_settings.Save();
                ClientDirBox.Text = dir;
                // Cleared so that the next play also waits for a check of the new folder.
                m_clientReady = false;
                await UpdateClient(false); // telecharge dans ce dossier
            }
        }

        /// <summary>
        /// Applies and saves the new language, then reloads every text that came from the site in
        /// the old language.
        /// </summary>
        private void OnLanguage(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during InitializeComponent, when setting the initial item already fires this
            // event.
            if (!IsInitialized || !(LanguageBox.SelectedItem is ComboBoxItem item)) return;
            m_settings.Language = (string)item.Tag;
            m_settings.Save();
            Localization.Apply(m_settings.Language);
            SiteText.Text = SiteLine();
            if (NoSite()) return;
            RefreshButtons();
            RefreshStatus();
            // Accounts and news are reloaded only while the main view is showing.
            if (MainView.Visibility == Visibility.Visible) { LoadAccounts(); LoadNews(); }
            // The vote page is reloaded only if it was opened before.
            if (m_voteUrl != null) LoadVote();
            if (m_laddersLoaded)
            {
                // Les libelles des classements changent de langue : rechargement dans le type en cours.
                if (LadderType.SelectedValue is string type) { m_laddersLoaded = false; LoadLadder(type); }
            }
        }

        private void OnOpenClientDir(object sender, RoutedEventArgs e)
        {
            // Created first, so Explorer always has a folder to open.
            Directory.CreateDirectory(m_settings.ClientDir);
            Process.Start("explorer.exe", "\"" + m_settings.ClientDir + "\"");
        }

        private void OnOpenLogs(object sender, RoutedEventArgs e)
        {
            Directory.CreateDirectory(Settings.Folder);
            Process.Start("explorer.exe", "\"" + Settings.Folder + "\"");
        }

        private void OnOpenSite(object sender, RoutedEventArgs e)
        {
            // The element's Tag holds a path appended to the site URL.
            if (!NoSite()) OpenUrl(m_settings.SiteUrl + (string)((FrameworkElement)sender).Tag);
        }

        private void OnOpenUrl(object sender, RoutedEventArgs e) { OpenUrl((string)((FrameworkElement)sender).Tag); }

        /// <summary>
        /// Ignores empty and non-http(s) URLs, then hands the rest to UrlOpener.
        /// </summary>
        private static void OpenUrl(string url)
        {
            if (String.IsNullOrEmpty(url) || (!url.StartsWith("https://") && !url.StartsWith("http://"))) return;
            UrlOpener(url);
        }

        // ── Liaisons ────────────────────────────────────────────────────────────

        public class AccountItem : System.ComponentModel.INotifyPropertyChanged
        {
            public int Id { get; set; }
            public string Nickname { get; set; }
            public string Detail { get; set; }
            public bool Playable { get; set; }
            /// <summary>
            /// Starts empty, so NoCharacterVisibility works even when no characters were set.
            /// </summary>
            public List<CharacterItem> Characters { get; set; } = new List<CharacterItem>();

            private bool m_selected;
            public bool Selected
            {
                get { return m_selected; }
                set { m_selected = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Selected))); }
            }

            public ImageSource Avatar { get; set; }
            public string Initial { get; set; }

            /// <summary>
            /// Computed when read, not stored; the view sees a change only after the list is
            /// rebound.
            /// </summary>
            public System.Windows.Visibility NoCharacterVisibility
            { get { return Characters.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }

        public class CharacterItem
        {
            public string Name { get; set; }
            /// <summary>
            /// Numeric level used for sorting; Level holds the localized text shown.
            /// </summary>
            public int LevelValue { get; set; }
            public string Level { get; set; }
            public ImageSource Art { get; set; }
        }

        public class ServerItem
        {
            /// <summary>
            /// "" marks the main server; other keys are server ids from the home site.
            /// </summary>
            public string Key { get; set; }
            public string Name { get; set; }
            public string Site { get; set; }
            /// <summary>
            /// Set by ShowServers for the current server, and only seen by the view after the list
            /// is rebound.
            /// </summary>
            public bool Current { get; set; }
        }

        public class NewsItem
        {
            public string Title { get; set; }
            /// <summary>
            /// Date and optional category on one line.
            /// </summary>
            public string Meta { get; set; }
            public string Excerpt { get; set; }
            public string Url { get; set; }
        }

        public class LadderRow
        {
            public string Rank { get; set; }
            public string Name { get; set; }
            public string Breed { get; set; }
            /// <summary>
            /// All column names and values joined into one display string.
            /// </summary>
            public string Values { get; set; }
        }
    }
}
