using System;
using System.IO;
using System.Text;

namespace SolarLauncher.Services
{
    /// <summary>
    /// A small trace of what the launcher does, kept in the same folder as its
    /// settings. Without it, a crash on a player's machine comes with
    /// "something went wrong" and nothing else to act on; with it, the player
    /// can send the file and the operator can pick up where it stopped.
    /// </summary>
    public static class Log
    {
        static readonly object Locker = new object();

        public static string FilePath => Path.Combine(Settings.Folder, "launcher.log");

        public static void Write(string line)
        {
            try
            {
                lock (Locker)
                {
                    Directory.CreateDirectory(Settings.Folder);
                    // Kept small: a launcher that pinged the API once a second
                    // would otherwise fill a disk without trying.
                    var info = new FileInfo(FilePath);
                    // Past 1 MiB (1,048,576 bytes) the whole log is deleted and restarted, not
                    // trimmed, so older lines are lost at once.
                    if (info.Exists && info.Length > 1_048_576) File.Delete(FilePath);
                    File.AppendAllText(FilePath,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch (Exception e)
            {
                // The usual log cannot be written: the line goes to the temporary folder instead.
                try
                {
                    // Records the primary log's path and the error with the line, so a failing
                    // folder can be found from the temp copy.
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "SolarLauncher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + "   [journal " + FilePath + " : " + e.Message + "]" + Environment.NewLine,
                        Encoding.UTF8);
                }
                catch (Exception) { /* a log that cannot be written must never get in the way */ }
            }
        }
    }
}
