using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SolarLauncher.Services
{
    /// <summary>
    /// Starts the game client once the player is logged in: its language, the
    /// login and the token of the session go on its command line, together with
    /// the local ports it is to use when there are any.
    /// </summary>
    public static class GameLauncher
    {
        public static readonly string[] Languages = { "fr", "en", "es" };

        public static string Executable(string clientDir) => Path.Combine(clientDir, "Dofus.exe");

        public static bool IsInstalled(string clientDir) => File.Exists(Executable(clientDir));

        /// <param name="ports">
        /// Local ports handed to the client; a 0 leaves the client's own port alone.
        /// </param>
        public static void Start(string clientDir, string login, string token, string lang, Relais.Ports ports = default)
        {
            // An unknown language falls back to French, unlike Localization.Detect, which falls
            // back to English.
            if (!Languages.Contains(lang)) lang = "fr";
            // Login and token go on the command line as they are: only plain
            // letters and digits are let through.
            if (!IsSafe(login) || !IsSafe(token))
                throw new System.InvalidOperationException(Localization.T("Game.BadCredentials"));

            // No shell is used, so the arguments reach the client exactly as built; IsSafe keeps
            // spaces and quotes out of them.
            Process.Start(new ProcessStartInfo(Executable(clientDir))
            {
                Arguments            = $"--lang={lang} --solar-login={login} --solar-token={token}" +
                                       (ports.Sound   > 0 ? " --reg-client-port=" + ports.Sound   : "") +
                                       (ports.Updater > 0 ? " --update-server-port=" + ports.Updater : ""),
                WorkingDirectory     = clientDir,
                UseShellExecute      = false
            });
            Log.Write($"Client lance pour {login} ({lang})");
        }

        private static bool IsSafe(string s)
            => !string.IsNullOrEmpty(s) && s.Length <= 64 && s.All(c => char.IsLetterOrDigit(c) && c < 128);

        /// <summary>
        /// The freshest logs for a bug report: the launcher's own log, then the
        /// two most recently written files of the game client's log folder.
        /// </summary>
        public static string RecentLogs(string clientDir)
        {
            var sb = new StringBuilder();
            try
            {
                // The launcher's own log: the API calls it made and the client
                // it started, which tell a report what happened outside the game.
                string launcherLog = Log.FilePath;
                if (File.Exists(launcherLog))
                    sb.AppendLine("== launcher.log").AppendLine(Tail(launcherLog, 60_000));

                string logs = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "Dofus", "logs");
                if (Directory.Exists(logs))
                    foreach (FileInfo file in new DirectoryInfo(logs).GetFiles("*.*")
                                 .OrderByDescending(f => f.LastWriteTimeUtc).Take(2))
                        sb.AppendLine("== " + file.Name).AppendLine(Tail(file.FullName, 100_000));
            }
            catch (System.Exception e) { sb.AppendLine("(journaux illisibles : " + e.Message + ")"); }
            return sb.ToString();
        }

        private static string Tail(string path, int max)
        {
            // ReadWrite sharing lets the file be read while the client or the log still has it
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Seeking into the middle may cut a multi-byte UTF-8 character; the reader then
                // decodes the first bytes as replacement characters.
                long from = System.Math.Max(0, fs.Length - max);
                fs.Seek(from, SeekOrigin.Begin);
                using (var sr = new StreamReader(fs)) return sr.ReadToEnd();
            }
        }
    }
}
