using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace SolarLauncher.Services
{
    /// <summary>
    /// The launcher's own interface languages. Strings/{lang}.xaml carries the
    /// interface text of that language.
    /// </summary>
    public static class Localization
    {
        public static readonly string[] Languages = { "fr", "en", "es" };

        /// <summary>The language actually loaded.</summary>
        public static string Current { get; private set; } = "fr";

        /// <summary>Chooses fr, en or es from the system's interface language, defaulting to English.</summary>
        public static string Detect()
        {
            string sys = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Only the two-letter code is compared, so "fr-CA" and "fr-FR" both give "fr".
            return Languages.Contains(sys) ? sys : "en";
        }

        /// <summary>
        /// Unknown or null languages map to French here, while Detect maps them to English.
        /// </summary>
        public static string Normalize(string lang) => Languages.Contains(lang) ? lang : "fr";

        /// <summary>Dates, durations and numbers follow the chosen language.</summary>
        public static CultureInfo Culture => CultureInfo.GetCultureInfo(Current == "en" ? "en-GB"
                                           : Current == "es" ? "es-ES" : "fr-FR");

        static ResourceDictionary s_merged;

        /// <summary>
        /// Loads a language's interface text. The text sits in a merged
        /// dictionary of the application, so every {DynamicResource} of every
        /// window changes language the moment the dictionary is added.
        /// </summary>
        public static void Apply(string lang)
        {
            lang = Normalize(lang);
            var dict = new ResourceDictionary
            {
                Source = new System.Uri("pack://application:,,,/SolarLauncher;component/Strings/" + lang + ".xaml",
                                        System.UriKind.Absolute)
            };
            if (Application.Current is Application app)
            {
                // The previous language is removed before the new one is added, so keys do not
                // resolve to a stale dictionary merged earlier.
                if (s_merged != null) app.Resources.MergedDictionaries.Remove(s_merged);
                app.Resources.MergedDictionaries.Add(dict);
                s_merged = dict;
            }
            // Snapshot for T(), which may be called from a background thread:
            // ResourceDictionary's indexer is not thread-safe.
            s_texts = dict.Keys.OfType<string>().ToDictionary(k => k, k => dict[k] as string ?? k);
            // Current is set last, so it names a language whose texts are already in place.
            Current = lang;
        }

        /// <summary>
        /// Volatile so a background thread sees the whole new dictionary once Apply swaps it in.
        /// </summary>
        static volatile Dictionary<string, string> s_texts = new Dictionary<string, string>();

        /// <summary>Interface text for a key, the key itself when missing.</summary>
        public static string T(string key)
            => s_texts.TryGetValue(key, out var value) ? value : key;

        /// <summary>Formats an interface text with the given values in the chosen language's culture.</summary>
        public static string F(string key, params object[] args)
        {
            try { return string.Format(Culture, T(key), args); }
            catch (System.FormatException) { return T(key); }  // a translation with a bad placeholder
        }
    }
}
