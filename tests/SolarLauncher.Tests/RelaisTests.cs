/*
 * Runs Relais.EnsureRunning against a relay executable copied into fresh client folders, and reads
 * back the relais.json state file kept in the settings folder. State() parses that file and
 * records each pid it sees, so Dispose can kill every relay process the test started. The tests
 * check four cases: a running relay is reused, HasReg false withholds the sound port, a relay
 * belonging to another folder is not reused, and a missing relay or a state naming some other
 * process gives default ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using SolarLauncher.Services;
using Xunit;

namespace SolarLauncher.Tests
{
    public class RelaisTests : TestHome, IDisposable
    {
        /// <summary>
        /// The file sits in Settings.Folder, which lies under the temporary application data that
        /// TestHome sets up.
        /// </summary>
        static string StateFile => Path.Combine(Settings.Folder, "relais.json");
        /// <summary>
        /// Filled only by State(), which adds each pid once.
        /// </summary>
        readonly List<int> m_started = new List<int>();

        /// <summary>A client folder holding the stand-in relay of stubs/.</summary>
        static string ClientWithRelais()
        {
            string dir = NewFolder("client");
            // The executable is copied from the test output folder to the path Relais.Executable
            // gives for this folder, so EnsureRunning has a relay to start.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolarRelais.exe"), Relais.Executable(dir));
            return dir;
        }

        Dictionary<string, object> State()
        {
            // The deserializer returns numbers as boxed objects, so callers read them through
            // Convert.ToInt32.
            var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile));
            int pid = Convert.ToInt32(state["Pid"]);
            if (!m_started.Contains(pid)) m_started.Add(pid);
            return state;
        }

        /// <summary>
        /// Killing a process that has already exited throws. The empty catch lets cleanup go on to
        /// the remaining pids.
        /// </summary>
        public void Dispose()
        {
            foreach (int pid in m_started)
                try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch (Exception) { }
        }

        [Fact]
        public void EnsureRunning_starts_the_relay_once_and_hands_on_its_ports()
        {
            string dir = ClientWithRelais();

            var ports = Relais.EnsureRunning(dir);
            var state = State();

            Assert.True(ports.Sound > 0 && ports.Updater > 0);
            Assert.Equal(Convert.ToInt32(state["ClientPort"]), ports.Sound);
            Assert.Equal(Convert.ToInt32(state["UpdaterPort"]), ports.Updater);
            // Connect throws if nothing is listening on the sound port, which fails the test.
            using (var client = new TcpClient()) client.Connect("127.0.0.1", ports.Sound);

            var again = Relais.EnsureRunning(dir);
            Assert.Equal(ports.Sound, again.Sound);
            Assert.Equal(ports.Updater, again.Updater);
            // An unchanged Pid shows that the second call reused the running relay instead of
            // starting another.
            Assert.Equal(state["Pid"], State()["Pid"]);
        }

        [Fact]
        public void EnsureRunning_gives_no_sound_port_without_HasReg()
        {
            string dir = ClientWithRelais();
            Relais.EnsureRunning(dir);
            var state = State();
            // Only the state file is rewritten; the relay keeps running. The next call therefore
            // meets a live relay whose state has HasReg false.
            state["HasReg"] = false;
            File.WriteAllText(StateFile, new JavaScriptSerializer().Serialize(state));

            var ports = Relais.EnsureRunning(dir);

            Assert.Equal(0, ports.Sound);
            Assert.Equal(Convert.ToInt32(state["UpdaterPort"]), ports.Updater);
        }

        [Fact]
        public void EnsureRunning_does_not_use_the_relay_of_another_folder()
        {
            Relais.EnsureRunning(ClientWithRelais());
            var first = State();
            string other = ClientWithRelais();

            var ports = Relais.EnsureRunning(other);
            var second = State();

            // A new Pid, together with ClientDir being the full path of the second folder, shows
            // that a relay was started for that folder.
            Assert.NotEqual(first["Pid"], second["Pid"]);
            Assert.Equal(Path.GetFullPath(other), second["ClientDir"]);
            Assert.Equal(Convert.ToInt32(second["ClientPort"]), ports.Sound);
        }

        [Fact]
        public void EnsureRunning_without_a_relay_or_with_a_stale_state_gives_no_ports()
        {
            // A new folder has no relay executable, so there is nothing to start.
            Assert.Equal(default(Relais.Ports), Relais.EnsureRunning(NewFolder("client")));

            // A state file whose process is not the relay (here, the test runner itself).
            string dir = NewFolder("client");
            // The state file is written by hand here, so its folder has to exist first.
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(StateFile, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["Pid"] = Process.GetCurrentProcess().Id, ["ClientPort"] = 1, ["UpdaterPort"] = 2,
                ["HasReg"] = true, ["ClientDir"] = dir,
            }));
            Assert.Equal(default(Relais.Ports), Relais.EnsureRunning(dir));
        }
    }
}
