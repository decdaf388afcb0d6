using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TrayProcessSniper {

    internal static class Blacklist {
        // Programs that should never be killed no matter what's on the list (the core Windows processes)
        public static readonly HashSet<string> Protected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "System", "Idle", "Registry", "Memory Compression", "smss", "csrss", "wininit", "winlogon", "services",
              "lsass", "lsaiso", "svchost", "dwm", "fontdrvhost", "explorer", "sihost", "ctfmon", "conhost" };

        // The text of the editable list
        public const string DefaultText = "# Process Sniper blacklist: one program per line.\r\n# A name (calc or calc.exe), a full path (C:\\Temp\\updater.exe), or either with * and ? wildcards.\r\n# A comment starts with # or // at the start of a line or after a space.\r\ncalc\r\n";

        // The text of a rule line, leaving out an inline comment. Only # or // at the start of the line
        // or after a space starts one, so a path with forward slashes isn't cut short.
        public static string StripComment(string line) {
            // For example, "C:\Tools\x.exe # old" gives "C:\Tools\x.exe ", while "a#b" is kept
            // whole because the # doesn't follow a space.
            for (int j = 0; j < line.Length; j++)
                if ((line[j] == '#' || (line[j] == '/' && j + 1 < line.Length && line[j + 1] == '/')) && (j == 0 || char.IsWhiteSpace(line[j - 1]))) return line.Substring(0, j);
            return line;
        }

        public static List<string> Parse(IEnumerable<string> lines) {
            var rules = new List<string>();
            // Rules are trimmed, blank and comment-only lines are dropped, and list order is kept
            // because the order decides which rule is reported.
            foreach (var raw in lines) { var r = StripComment(raw).Trim(); if (r != "") rules.Add(r); }
            return rules;
        }

        /// <summary>
        /// A RuleSet is built on every call, so repeated checks are cheaper with one RuleSet built
        /// once.
        /// </summary>
        public static string MatchingRule(List<string> rules, string name, string path) { return new RuleSet(rules).MatchingRule(name, () => path); }
        public static bool IsBlacklisted(List<string> rules, string name, string path) { return MatchingRule(rules, name, path) != null; }

        // The rule a blacklist entry represents: the text on it, if it isn't blank and holds no comment; null if it does.
        public static string RuleFor(string text) {
            text = (text ?? "").Trim();
            // Text holding a comment marker is refused, so a saved rule never reads back as
            // something shorter.
            return (text == "" || StripComment(text).Trim() != text) ? null : text;
        }

        // the text after adding a rule, on its own line, comments kept
        public static string AddRule(string text, string rule) {
            // Starts the rule on a new line even when the text doesn't end with a newline.
            if (text != "" && !text.EndsWith("\n")) text += "\r\n";
            return text + rule + "\r\n";
        }

        // the text with the lines for a rule removed, or null if there wasn't one
        public static string RemoveRule(string text, string rule) {
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            int before = lines.Count;
            // Lines are compared by their rule text ignoring comments and case, so every duplicate
            // goes, including one with a comment after it. The result uses CRLF throughout.
            lines.RemoveAll(line => string.Equals(StripComment(line).Trim(), rule, StringComparison.OrdinalIgnoreCase));
            return lines.Count == before ? null : string.Join("\r\n", lines);
        }
    }

    // The rules prepared once: plain names are looked up directly, the others are tried in list order. A rule with a \ is a
    // path, one without and with no * or ? is a name, one with * or ? is a wildcard matching a name or, with a \, the path.
    internal class RuleSet {
        public readonly List<string> Rules;
        readonly Dictionary<string, int> exactNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly List<Pattern> patterns = new List<Pattern>();

        class Pattern {
            public int Index;
            public bool IsPath;
            public bool HasWildcard;
            public Regex Regex;
        }

        public RuleSet(List<string> rules) {
            Rules = rules;
            for (int i = 0; i < rules.Count; i++) {
                var r = rules[i];
                var isPath = r.Contains(@"\");
                var hasWildcard = r.IndexOfAny(new[] { '*', '?' }) >= 0;
                // For a repeated name only the first index is kept, because the earliest rule is
                // the one reported.
                if (!isPath && !hasWildcard) { if (!exactNames.ContainsKey(r)) exactNames[r] = i; continue; }
                // For example, "note*.exe" becomes ^note.*\.exe$. A path rule with no wildcard
                // keeps Regex null and is compared as whole text.
                patterns.Add(new Pattern { Index = i, IsPath = isPath, HasWildcard = hasWildcard,
                    Regex = !hasWildcard ? null : new Regex("^" + Regex.Escape(r).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant) });
            }
        }

        public int Count { get { return Rules.Count; } }
        bool Matches(Pattern pattern, string input) {
            // An empty or null path, for example one that couldn't be read, never matches.
            if (string.IsNullOrEmpty(input)) return false;
            return pattern.HasWildcard ? pattern.Regex.IsMatch(input) : string.Equals(Rules[pattern.Index], input, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The trailing backslash is removed so the prefix check adds exactly one. When SystemRoot
        /// is unset, the Windows-folder exception is off.
        /// </summary>
        public static string WindowsFolder = (Environment.GetEnvironmentVariable("SystemRoot") ?? "").TrimEnd('\\');
        // A name rule with a wildcard doesn't reach a program running from the Windows folder: several are run by,
        // or as a child of, Windows itself, so killing one by a wildcard would break an unrelated program.
        public static bool InWindowsFolder(string path) { return WindowsFolder != "" && !string.IsNullOrEmpty(path) && path.StartsWith(WindowsFolder + "\\", StringComparison.OrdinalIgnoreCase); }

        // the first rule in list order that matches; the path is only asked for when a rule needs it
        public string MatchingRule(string name, Func<string> path) {
            if (string.IsNullOrEmpty(name) || Blacklist.Protected.Contains(name)) return null;
            int exact = int.MaxValue;
            int found;
            if (exactNames.TryGetValue(name, out found)) exact = found;
            // A rule "calc.exe" also matches a process named "calc". When both forms are listed,
            // the earlier one wins.
            if (exactNames.TryGetValue(name + ".exe", out found)) exact = Math.Min(exact, found);
            foreach (var pattern in patterns) {
                // Patterns were added in index order, so the loop can stop at the first pattern
                // after the exact match.
                if (pattern.Index > exact) break; // a rule after the matching exact name can't come first
                // A path rule gets no ".exe" added and isn't subject to the Windows-folder
                // exception.
                if (pattern.IsPath) { if (Matches(pattern, path())) return Rules[pattern.Index]; }
                else if ((Matches(pattern, name) || Matches(pattern, name + ".exe")) && !InWindowsFolder(path())) return Rules[pattern.Index];
            }
            return exact == int.MaxValue ? null : Rules[exact];
        }
    }
}
