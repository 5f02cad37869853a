/*
 * Checks Settings.CleanSite: slashes are trimmed from an http(s) address, while the Game-Site
 * address and an ftp address both come back empty.
 */
using SolarLauncher.Services;
using Xunit;

namespace SolarLauncher.Tests
{
    public class SettingsTests
    {
        [Theory]
        [InlineData("https://site.example//", "https://site.example")]
        [InlineData("https://Game-Site.example/", "")]
        [InlineData("ftp://site.example", "")]
        public void CleanSite_trims_slashes_and_forgets_guessed_and_non_http_addresses(string url, string expected)
            => Assert.Equal(expected, Settings.CleanSite(url));
    }
}
