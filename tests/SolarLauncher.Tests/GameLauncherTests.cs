/*
 * Tests that GameLauncher.RecentLogs starts its report with the launcher's own log and then gives
 * only the two newest client logs, newest first. The test writes a launcher line through Log, puts
 * three client logs with staggered write times into application data, and checks the order of the
 * section headers in the report text.
 */
using System;
using System.IO;
using SolarLauncher.Services;
using Xunit;

namespace SolarLauncher.Tests
{
    public class GameLauncherTests : TestHome
    {
        [Fact]
        public void RecentLogs_gives_the_launcher_log_then_the_two_newest_client_logs()
        {
            Log.Write("launcher line");
            // The client keeps its logs under the user's application data, in a folder named
            // after its executable.
            string client = Path.GetFileNameWithoutExtension(GameLauncher.Executable(""));
            string logs = Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), client, "logs")).FullName;
            var now = DateTime.UtcNow;
            // Ages are in minutes before now: newest.log is 1, middle.log 2 and old.log 3.
            // Creating them out of age order means the report's order can only come from their
            // write times.
            foreach (var (name, age) in new[] { ("old.log", 3), ("newest.log", 1), ("middle.log", 2) })
            {
                string path = Path.Combine(logs, name);
                File.WriteAllText(path, name + " text");
                File.SetLastWriteTimeUtc(path, now.AddMinutes(-age));
            }

            // The client folder passed here is new and empty, so any client logs in the report
            // come from the application data folder set up above.
            string report = GameLauncher.RecentLogs(NewFolder("client"));

            Assert.StartsWith("== launcher.log", report);
            Assert.Contains("launcher line", report);
            // IndexOf gives -1 when a header is missing. Requiring newest > 0 also keeps position
            // 0 for the launcher log header.
            int newest = report.IndexOf("== newest.log"), middle = report.IndexOf("== middle.log");
            Assert.True(newest > 0 && middle > newest, report);
            Assert.Contains("middle.log text", report);
            Assert.DoesNotContain("old.log", report);
        }
    }
}
