using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolarLauncher.Tests
{
    /// <summary>
    /// Points the user's application data (ApplicationData under Mono: $XDG_CONFIG_HOME)
    /// at a temporary folder, so the launcher's settings folder and logs stay out of the
    /// real home. Test classes that reach the settings folder derive from it.
    /// </summary>
    public abstract class TestHome
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "solar-tests-" + Guid.NewGuid().ToString("N"));

        static TestHome()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        /// <summary>A new empty folder under the temporary home.</summary>
        public static string NewFolder(string name)
            => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;
    }
}
