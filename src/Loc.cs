using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DSPTaskMaster
{
    /// <summary>
    /// Message texts of the mod. Translations live in the plugin's lang folder
    /// as plain files (see LangFile): one "code.txt" per language. Language on
    /// auto uses the game's own language, anything without a translation falls
    /// back to English.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// This stays "en" until a translation file has actually been read. It names the file in
        /// use, not the config value.
        /// </summary>
        public static string Language { get; private set; } = "en";
        private static bool _resolved;
        /// <summary>
        /// Holds only entries that passed LangFile.Usable. It is replaced at most once, in
        /// EnsureLoaded.
        /// </summary>
        private static Dictionary<string, string> _translated = new Dictionary<string, string>();

        /// <summary>
        /// Text for a key. Falls back to the key itself when the key is unknown,
        /// so a missing entry shows its own key instead of breaking anything.
        /// </summary>
        public static string T(string key)
        {
            EnsureLoaded();
            if(_translated.TryGetValue(key, out string text))
            {
                return text;
            }
            // Lookup order: translation, then English, then the key itself.
            return Strings.English.TryGetValue(key, out string english) ? english : key;
        }

        /// <summary>
        /// Text formatted with placeholders ({0}, {1}, ...). Invariant culture:
        /// this is display text, and a German PC must not write 1.5 as 1,5 in a
        /// result message while everything else shows what the user configured.
        /// </summary>
        public static string T(string key, params object[] args)
        {
            string format = T(key);
            try
            {
                // Usable matched the placeholders to the English text on load, so the same args
                // fit the translation and the English text.
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch(FormatException)
            {
                // A broken placeholder must never hide the message: fall back to
                // the English text with the same arguments, or to the key.
                return Strings.English.TryGetValue(key, out string english) ? string.Format(CultureInfo.InvariantCulture, english, args) : key;
            }
        }

        /// <summary>
        /// Runs on every T call until _resolved is set. Every branch that sets it without loading a
        /// file leaves the mod in English for the rest of the session.
        /// </summary>
        private static void EnsureLoaded()
        {
            if(_resolved)
            {
                return;
            }
            Plugin plugin = Plugin.Instance;
            if(plugin == null)
            {
                // Asked before the plugin is up: stay with English.
                _resolved = true;
                return;
            }
            // A null config value counts as empty, which means auto.
            string wanted = (plugin.Language.Value ?? "").Trim();
            string code;
            if(wanted.Length == 0 || wanted.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                code = GameLanguageCode();
                // Returning without setting _resolved makes the next T call ask the game again.
                if(code == null)
                {
                    // The game has no localization yet (menus run before it is
                    // set up): keep asking later, decide once it is known.
                    return;
                }
            }
            else
            {
                code = wanted;
            }
            // This is set before the file is touched, so a missing or broken file is tried once,
            // not on every text.
            _resolved = true;
            // Any code starting with "en" ("en", "en-US") means English, and no file is read even
            // if one exists.
            if(code.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                plugin.Log.LogInfo($"Language: English ({code})");
                return;
            }
            // If the plugin location has no directory, this falls back to a relative "lang" path.
            string folder = Path.Combine(Path.GetDirectoryName(plugin.Info.Location) ?? "", "lang");
            string path = Path.Combine(folder, code + ".txt");
            if(!File.Exists(path))
            {
                plugin.Log.LogInfo($"Language: no translation file {path}, using English");
                return;
            }
            try
            {
                List<string> errors = new List<string>();
                Dictionary<string, string> values = LangFile.Parse(File.ReadAllText(path), errors);
                // Parse errors come first, then Check issues. All of them are logged after the
                // summary line.
                errors.AddRange(LangFile.Check(Strings.English, values));
                _translated = LangFile.Usable(Strings.English, values);
                // Language changes only after a successful read. If reading throws, _translated
                // stays empty and English is used.
                Language = code;
                plugin.Log.LogInfo($"Language: {code}, {_translated.Count} of {Strings.English.Count} texts translated");
                foreach(string error in errors)
                {
                    plugin.Log.LogWarning($"{Path.GetFileName(path)}: {error}");
                }
            }
            catch(Exception ex)
            {
                plugin.Log.LogWarning($"Could not read {path}, using English: {ex.Message}");
            }
        }

        /// <summary>
        /// The game's language code, or null when the game has not set up its
        /// localization yet. Guarded by try/catch: a failure reading the game's
        /// localization must not take down the mod, English remains the answer then.
        /// </summary>
        private static string GameLanguageCode()
        {
            try
            {
                if(!Localization.Loaded)
                {
                    return null;
                }
                Localization.Language language = Localization.CurrentLanguage;
                // A language with no abbr is treated like localization not yet loaded, so the
                // question is asked again later.
                return language != null && !string.IsNullOrEmpty(language.abbr) ? language.abbr : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
