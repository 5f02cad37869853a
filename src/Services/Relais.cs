using System.Diagnostics;
using System.IO;

namespace SolarLauncher.Services
{
    /// <summary>
    /// SolarRelais.exe, a helper shipped in the client folder that serves local
    /// ports for the game client. Its state file tells which ports it serves and
    /// for which folder; an instance already running for the same folder is
    /// reused rather than started over. Without it the client is told nothing
    /// and keeps its own ports.
    /// </summary>
    public static class Relais
    {
        static string StateFile => Path.Combine(Settings.Folder, "relais.json");

        public static string Executable(string clientDir) => Path.Combine(clientDir, "SolarRelais.exe");

        /// <summary>
        /// The ports the running instance serves, starting the instance if need be.
        /// Any failure (no exe in the folder, refused start, no answer in time)
        /// leaves both at 0: the arguments are left out and the client keeps its
        /// own ports.
        /// </summary>
        public static Ports EnsureRunning(string clientDir)
        {
            // Full path so the comparison with the state file's folder matches regardless of how
            // the folder was written.
            string dir = Path.GetFullPath(clientDir);
            var state  = Read(dir);
            if (state != null) return ToPorts(state);

            string exe = Executable(dir);
            if (!File.Exists(exe))
            {
                Log.Write("Relais : SolarRelais.exe absent du dossier du jeu, le jeu sera sans son");
                return default;
            }
            try
            {
                // The trailing backslash is trimmed because "C:\Game\" would end in \" and escape
                // the closing quote.
                Process.Start(new ProcessStartInfo(exe, "--client \"" + dir.TrimEnd('\\') + "\"")
                {
                    WorkingDirectory = dir,
                    UseShellExecute  = false
                });
            }
            catch (System.Exception e)
            {
                Log.Write("Relais : SolarRelais.exe n'a pas demarre (" + e.Message + "), le jeu sera sans son");
                return default;
            }
            // Polls every 150 ms for up to 8 seconds, about 53 reads, for the new instance to
            // write its state file. This blocks the calling thread.
            var deadline = System.DateTime.Now.AddSeconds(8);
            while (System.DateTime.Now < deadline)
            {
                System.Threading.Thread.Sleep(150);
                if ((state = Read(dir)) != null) return ToPorts(state);
            }
            Log.Write("Relais : SolarRelais.exe ne repond pas, le jeu sera sans son");
            return default;
        }

        /// <summary>
        /// The sound port is only given when the state says HasReg; the updater port is passed as
        /// is, 0 included.
        /// </summary>
        static Ports ToPorts(State s)
            => new Ports { Sound = s.HasReg ? s.ClientPort : 0, Updater = s.UpdaterPort };

        /// <summary>The state of a running instance of this very folder, or nothing.</summary>
        static State Read(string dir)
        {
            try
            {
                if (!File.Exists(StateFile)) return null;
                var s = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<State>(File.ReadAllText(StateFile));
                // A state file written for another client folder is ignored, so each folder gets
                // its own instance.
                if (s == null || !string.Equals(Path.GetFullPath(s.ClientDir ?? ""), dir,
                                                System.StringComparison.OrdinalIgnoreCase))
                    return null;
                // The process name is checked too, since a stale state file's PID may now belong
                // to an unrelated process.
                using (var p = Process.GetProcessById(s.Pid))
                    return !p.HasExited && p.ProcessName.Equals("SolarRelais",
                        System.StringComparison.OrdinalIgnoreCase) ? s : null;
            }
            catch (System.Exception) { return null; }
        }

        class State
        {
            public int    Pid        { get; set; }
            public int    ClientPort { get; set; }
            public int    UpdaterPort{ get; set; }
            public bool   HasReg     { get; set; }
            public string ClientDir  { get; set; }
        }

        /// <summary>
        /// The two local ports the client must be given; 0 where nothing serves
        /// one and the client is to keep its own.
        /// </summary>
        public struct Ports { public int Sound, Updater; }
    }
}
