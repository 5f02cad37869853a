/*
 * Every call goes through Send, except Manifest, which fetches a static file. Send builds a
 * request from BaseUrl and the path, adds the loaded interface language and, when Session is set,
 * a bearer token, and serializes any body as JSON. It then turns the reply into a dictionary or
 * throws an ApiException. Session is read on each Send, so setting it to the token from Login or
 * PollLink makes every later call carry it. The public calls each pick their fields out of that
 * dictionary.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolarLauncher.Services
{
    /// <summary>
    /// The site's launcher API. Everything the launcher does goes through here:
    /// news for the start page, the session token of the login, the account
    /// linking flow, the game account list the player picks from, the start of
    /// the client, bug reports and the update manifest.
    ///
    /// Replies are JSON read with JavaScriptSerializer as loose dictionaries, so
    /// the launcher keeps working when the site adds a field. An error reply
    /// carries its own message; that message is what is shown to the player.
    /// </summary>
    public class Api
    {
        public Api(string baseUrl)
        {
            BaseUrl = (baseUrl ?? "").TrimEnd('/');
            // One client is shared by all calls. A request still pending after 20 seconds fails,
            // and Send reports that failure as Api.Unreachable.
            m_http  = new HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };
            m_http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            m_http.DefaultRequestHeaders.UserAgent.ParseAdd("SolarLauncher/" + Version);
        }

        readonly HttpClient              m_http;
        /// <summary>
        /// The serializer's length limit is raised to 67,108,864 characters (64 * 1024 * 1024),
        /// both for reading replies and for writing request bodies.
        /// </summary>
        readonly JavaScriptSerializer    m_json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };

        public string BaseUrl { get; }
        /// <summary>Bearer token of the account, empty while not logged in.</summary>
        public string Session { get; set; }

        public static string Version => typeof(Api).Assembly.GetName().Version.ToString(3);

        /// <summary>A reply the server refused; the message is shown to the player.</summary>
        public class ApiException : System.Exception
        {
            /// <summary>
            /// Status 0 marks failures that have no HTTP reply: no site configured, or a request
            /// that could not be sent.
            /// </summary>
            public ApiException(HttpStatusCode status, string message) : base(message) { Status = status; }
            public HttpStatusCode Status { get; }
        }

        // ------------------------------------------------------------ Plumbing

        async Task<Dictionary<string, object>> Send(HttpMethod method, string path, object body = null)
        {
            if (BaseUrl.Length == 0) throw new ApiException(0, Localization.T("Api.NoSite"));

            var req = new HttpRequestMessage(method, BaseUrl + path);
            // The language is read at send time, so a change made with Localization.Apply applies
            // from the next call on.
            req.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(Localization.Current));
            if (!string.IsNullOrEmpty(Session))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session);
            if (body != null)
                req.Content = new StringContent(m_json.Serialize(body), Encoding.UTF8, "application/json");

            HttpResponseMessage res;
            try
            {
                // Any failure to send, whether DNS, a refused connection or the timeout, becomes
                // an ApiException with status 0 carrying the innermost exception's message.
                res  = await m_http.SendAsync(req).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                throw new ApiException(0, Localization.F("Api.Unreachable", BaseUrl, e.GetBaseException().Message));
            }
            // The body is read even for an error status, because the error message shown to the
            // player is taken from it.
            string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

            Dictionary<string, object> data;
            // A reply whose text starts with "[", after whitespace, is kept whole under "items".
            // Any other text is read as an object, and a null result becomes an empty dictionary.
            try
            {
                // A bare JSON list is kept whole under "items".
                data = text.TrimStart().StartsWith("[")
                    ? new Dictionary<string, object> { ["items"] = m_json.DeserializeObject(text) }
                    : m_json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
            }
            catch (System.Exception)
            {
                // A body that is not JSON, such as an HTML error page, gives an empty dictionary.
                // A success then returns empty data, and a failure falls through to the "HTTP n."
                // message.
                data = new Dictionary<string, object>();
            }

            if (!res.IsSuccessStatusCode)
            {
                // The message comes from "error" first, then "message", then for example "HTTP
                // 503." for a 503 reply with neither field.
                string message = data.TryGetValue("error", out var e) ? System.Convert.ToString(e)
                               : data.TryGetValue("message", out var m) ? System.Convert.ToString(m)
                               : "HTTP " + (int)res.StatusCode + ".";
                throw new ApiException(res.StatusCode, message);
            }
            return data;
        }

        // --------------------------------------------------------------- Calls

        public async Task<Dictionary<string, object>> Status()
            => await Send(HttpMethod.Get, "/api/status");

        public async Task<object[]> News()
        {
            var data = await Send(HttpMethod.Get, "/api/news");
            // Relies on Send storing a bare-array reply under "items". An object reply without
            // that key yields no news.
            return data.TryGetValue("items", out var items) ? List(items) : new object[0];
        }

        /// <summary>The rows of a JSON array, whatever list type the reader produced.</summary>
        public static object[] List(object value)
        {
            // An object[] is returned as it is. Any other IList, such as an ArrayList, is copied
            // into a new array. Null or a dictionary gives an empty array.
            if (value is object[] array) return array;
            if (value is IList list)
            {
                var rows = new object[list.Count];
                list.CopyTo(rows, 0);
                return rows;
            }
            return new object[0];
        }

        /// <summary>The session token of the account.</summary>
        public async Task<string> Login(string email, string password)
        {
            var data = await Send(
                HttpMethod.Post,
                "/api/launcher/login",
                new { email, password, machine = System.Environment.MachineName });
            // If a successful reply lacks "token", the indexer throws KeyNotFoundException rather
            // than ApiException.
            return System.Convert.ToString(data["token"]);
        }

        public async Task<LinkStart> StartLink()
        {
            var data = await Send(
                HttpMethod.Post,
                "/api/launcher/link/start",
                new { machine = System.Environment.MachineName });
            // ExpiresIn defaults to 600 and Interval to 2 when the reply omits them. Code, Poll
            // and Url must be present, as with Login.
            return new LinkStart
            {
                Code      = System.Convert.ToString(data["code"]),
                Poll      = System.Convert.ToString(data["poll"]),
                Url       = System.Convert.ToString(data["url"]),
                ExpiresIn = data.TryGetValue("expires_in", out var e) ? System.Convert.ToInt32(e) : 600,
                Interval  = data.TryGetValue("interval", out var i) ? System.Convert.ToInt32(i) : 2
            };
        }

        public class LinkStart
        {
            public string Code, Poll, Url;
            public int ExpiresIn, Interval;
        }

        /// <summary>Null while the player has not confirmed yet.</summary>
        public async Task<string> PollLink(string poll)
        {
            var data = await Send(HttpMethod.Post, "/api/launcher/link/poll", new { poll });
            // An absent "token" and an explicit JSON null both give null. An error status still
            // throws through Send.
            return data.TryGetValue("token", out var token) && token != null
                ? System.Convert.ToString(token) : null;
        }

        public async Task<Dictionary<string, object>> Accounts()
            => await Send(HttpMethod.Get, "/api/launcher/accounts");

        public async Task<Dictionary<string, object>> CreateAccount(
            string login, string nickname, string password, string confirmation)
        {
            var body = new Dictionary<string, object>
            {
                ["login"]                 = login,
                ["password"]              = password,
                ["password_confirmation"] = confirmation,
            };
            // A null or empty nickname is left out of the body entirely instead of being sent as
            // null.
            if (!string.IsNullOrEmpty(nickname))  body["nickname"]  = nickname;
            return await Send(HttpMethod.Post, "/api/launcher/accounts", body);
        }

        /// <summary>The server entries the site publishes.</summary>
        public async Task<object[]> Servers()
        {
            var data = await Send(HttpMethod.Get, "/api/launcher/servers");
            // Reads the "servers" field of an object reply, whereas News expects a bare array.
            return data.TryGetValue("servers", out var items) ? List(items) : new object[0];
        }

        public async Task<(string login, string token)> Play(int accountId)
        {
            // Sends a POST with no body; only the path carries the ID, e.g. 42 gives
            // "/api/launcher/accounts/42/play".
            var data = await Send(HttpMethod.Post, "/api/launcher/accounts/" + accountId + "/play");
            return (System.Convert.ToString(data["login"]), System.Convert.ToString(data["token"]));
        }

        public async Task<Dictionary<string, object>> Vote()
            => await Send(HttpMethod.Get, "/api/launcher/vote");

        /// <summary>
        /// Both values are escaped, so a type such as "pvp top" becomes "pvp%20top" and cannot
        /// break the path or query.
        /// </summary>
        public async Task<Dictionary<string, object>> Ladder(string type, string lang)
            => await Send(HttpMethod.Get, "/api/ladders/" + System.Uri.EscapeDataString(type) + "?lang=" + System.Uri.EscapeDataString(lang));

        public async Task Bug(string subject, string message, string logs)
        {
            // Adds the launcher version and the OS description, marked " 64 bits" or " 32 bits".
            // The reply is discarded, but errors still propagate.
            await Send(HttpMethod.Post, "/api/launcher/bug", new
            {
                subject, message, logs,
                launcher = Version,
                os       = System.Environment.OSVersion + (System.Environment.Is64BitOperatingSystem ? " 64 bits" : " 32 bits")
            });
        }

        /// <summary>Ends the session on the server; failure is silent, the player is logging out anyway.</summary>
        public async Task Logout()
        {
            // Every exception is swallowed, including Api.NoSite and an unreachable site.
            try { await Send(HttpMethod.Post, "/api/launcher/logout"); }
            catch (System.Exception) { }
        }

        /// <summary>The published update manifest (a static file on the site).</summary>
        public async Task<Dictionary<string, object>> Manifest()
        {
            // Repeats Send's checks but sends neither Authorization nor Accept-Language. A failing
            // status is reported with Api.NoManifest and its code instead of a message read from
            // the body.
            if (BaseUrl.Length == 0) throw new ApiException(0, Localization.T("Api.NoSite"));
            HttpResponseMessage res;
            try { res = await m_http.GetAsync(BaseUrl + "/client/manifest.json").ConfigureAwait(false); }
            catch (System.Exception e)
            { throw new ApiException(0, Localization.F("Api.Unreachable", BaseUrl, e.GetBaseException().Message)); }
            if (!res.IsSuccessStatusCode)
                throw new ApiException(res.StatusCode, Localization.F("Api.NoManifest", (int)res.StatusCode));
            // Unlike Send, nothing catches a parse failure here. A body that is not a JSON object
            // makes the serializer throw instead of yielding an empty dictionary.
            return m_json.Deserialize<Dictionary<string, object>>(
                await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }
}
