using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DSPTaskMaster
{
    /// <summary>
    /// Parser for the plugin's own translation files (lang folder in the plugin
    /// directory). The format is the existing "key = text" settings style:
    /// blank lines and lines starting with # are comments, the text is taken
    /// literally until the end of the line, except \n, which becomes a line
    /// break, so texts can span several lines. Language files live outside the
    /// assembly on purpose: translations can be added or fixed without
    /// recompiling.
    /// </summary>
    public static class LangFile
    {
        /// <summary>
        /// Reads a language file. Never fails: lines that do not fit are left
        /// out and reported in errors (if given), so a mistake in a translation
        /// file can never take down the texts that already work. An empty
        /// translation counts as not translated: "key =" keeps the other
        /// language's text instead of turning into an empty label.
        /// </summary>
        public static Dictionary<string, string> Parse(string content, List<string> errors = null)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Windows line ends are turned into plain \n first, so both kinds of file split the
            // same way. A lone \r is not treated as a line break.
            string[] lines = content.Replace("\r\n", "\n").Split('\n');
            for(int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if(line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                // Only the first '=' separates key from text, so the text may contain '=' itself:
                // "a = b = c" gives key "a" and text "b = c".
                int equal = line.IndexOf('=');
                // Both a missing '=' (-1) and a leading '=' (0) are rejected, so a key is never
                // empty.
                if(equal <= 0)
                {
                    errors?.Add($"line {i + 1}: expected \"key = text\"");
                    continue;
                }
                string key = line.Substring(0, equal).Trim();
                // Trim runs before the escape is replaced, so a \n at the very start or end of the
                // text survives as a line break. The only escape is backslash-n; other backslashes
                // stay literal.
                string text = line.Substring(equal + 1).Trim().Replace("\\n", "\n");
                // A duplicate is reported, but a later non-empty value still replaces the earlier
                // one. An empty duplicate keeps the earlier text.
                if(values.ContainsKey(key))
                {
                    errors?.Add($"line {i + 1}: '{key}' appears twice");
                }
                if(text.Length > 0)
                {
                    values[key] = text;
                }
            }
            return values;
        }

        /// <summary>
        /// The lookbehind skips a brace preceded by another brace, so {{0}} is literal text.
        /// Alignment or format after ',' or ':' is allowed, as in {1,5} or {1:0.0}.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}");

        /// <summary>
        /// Numbers of the string.Format placeholders ({0}, {1:0.0}, ...) in a text. {{ stands
        /// for a literal brace and is not a placeholder.
        /// </summary>
        public static SortedSet<int> Placeholders(string text)
        {
            SortedSet<int> numbers = new SortedSet<int>();
            foreach(Match match in Placeholder.Matches(text))
            {
                numbers.Add(int.Parse(match.Groups[1].Value));
            }
            return numbers;
        }

        /// <summary>
        /// Problems with a language file, as messages for the log; an empty list means
        /// everything is fine: keys the English table does not know and translations
        /// whose placeholders do not fit the English text.
        /// </summary>
        public static List<string> Check(IDictionary<string, string> english, IDictionary<string, string> translated)
        {
            List<string> issues = new List<string>();
            foreach(KeyValuePair<string, string> translation in translated)
            {
                if(!english.TryGetValue(translation.Key, out string englishText))
                {
                    issues.Add($"'{translation.Key}' is not a known key");
                }
                else if(!Placeholders(englishText).SetEquals(Placeholders(translation.Value)))
                {
                    issues.Add($"'{translation.Key}' must use the placeholders {Describe(englishText)}, has {Describe(translation.Value)}");
                }
            }
            return issues;
        }

        private static string Describe(string text)
        {
            SortedSet<int> numbers = Placeholders(text);
            return numbers.Count == 0 ? "none" : string.Join(" ", numbers.Select(number => "{" + number + "}"));
        }

        /// <summary>
        /// The translations that can be used: keys unknown to the English table dropped
        /// and texts with placeholders that do not fit the English text also dropped,
        /// so a bad entry can at worst be missing, never break.
        /// </summary>
        public static Dictionary<string, string> Usable(IDictionary<string, string> english, IDictionary<string, string> translated)
        {
            // This applies the same test as Check, so every entry Check complains about is left
            // out here. Keys are compared ordinally, which makes lookups case-sensitive.
            return translated
                .Where(kv => english.TryGetValue(kv.Key, out string englishText) && Placeholders(englishText).SetEquals(Placeholders(kv.Value)))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        }
    }
}
