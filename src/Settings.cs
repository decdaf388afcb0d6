using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TrayProcessSniper {
    /// <summary>
    /// An INI-style file of sections holding key = value pairs, with section and key names compared
    /// ignoring case. Reads and changes are guarded by sync, and a change stays in changed until a
    /// save writes it.
    /// </summary>
    internal class Settings {
        readonly string path;
        readonly object sync = new object();
        readonly object saveSync = new object(); // save-later reads the changes and writes and clears them as one step, so a change is never lost
        Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, string>> changed = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // The plain-text editor offered to edit the settings. Every setting is here, with its plain-English description above it.
        public const string DefaultText =
            "; Process Sniper settings. Process Sniper applies them as soon as you save.\r\n" +
            "\r\n[monitoring]\r\n" +
            "; Seconds between full checks of the running programs (1 to 3600). Programs are also caught as they\r\n" +
            "; start when Windows allows it (see the README).\r\nscan_interval_seconds = 60\r\n" +
            "; Show a notification each time a program is ended (true or false).\r\nshow_notifications = true\r\n" +
            "\r\n[retention]\r\n" +
            "; Days of history to keep (1 to 3650).\r\nlog_days = 7\r\nstats_days = 30\r\n";

        public Settings(string path) { this.path = path; Reload(); }

        public string FilePath { get { return path; } }

        public void Reload() {
            var fresh = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            string[] lines;
            // A missing or unreadable file gives an empty set, so every getter returns its
            // fallback.
            try { lines = File.ReadAllLines(path); }
            catch (Exception) { lines = new string[0]; }
            string section = "";
            foreach (var raw in lines) {
                var line = raw.Trim();
                // A comment here must start the line. A comment after a value stays part of the
                // value, so "7 ; days" fails to parse as a number.
                if (line == "" || line.StartsWith(";") || line.StartsWith("#")) continue;
                // Keys before any section header belong to an unnamed section.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                // A line with no "=", or one that starts with "=", is ignored. A repeated key
                // overwrites the earlier one.
                if (eq <= 0) continue;
                Section(fresh, section)[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            // a change made in the app wins over what's read from the file, until it's saved, so it's shown even if the file fails to save.
            lock (sync) {
                foreach (var pending in changed)
                    foreach (var kv in pending.Value) Section(fresh, pending.Key)[kv.Key] = kv.Value;
                // The whole set is swapped under the lock, so a reader sees either the old values
                // or the new ones, never a half-built mix.
                values = fresh;
            }
        }

        static Dictionary<string, string> Section(Dictionary<string, Dictionary<string, string>> d, string name) {
            Dictionary<string, string> s;
            if (!d.TryGetValue(name, out s)) d[name] = s = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return s;
        }

        public string GetStr(string section, string key, string fallback) {
            lock (sync) {
                Dictionary<string, string> s;
                string v;
                if (values.TryGetValue(section, out s) && s.TryGetValue(key, out v)) return v;
            }
            return fallback;
        }
        /// <summary>
        /// A value outside lo..hi gives the fallback, not the nearest limit. For example,
        /// scan_interval_seconds = 0 with range 1 to 3600 and fallback 60 reads as 60.
        /// </summary>
        public int GetInt(string section, string key, int fallback, int lo, int hi) {
            int i;
            if (!int.TryParse(GetStr(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return fallback;
            return (i >= lo && i <= hi) ? i : fallback;
        }
        public bool GetBool(string section, string key, bool fallback) {
            // Case is ignored, and any other text, blank included, gives the fallback.
            switch (GetStr(section, key, "").ToLowerInvariant()) {
                case "true": case "1": case "yes": case "on": return true;
                case "false": case "0": case "no": case "off": return false;
            }
            return fallback;
        }

        // remember a change; it's written to the file now or later
        public void Set(string section, string key, string value) {
            // Stored in values so it takes effect at once, and in changed so Save writes it and
            // Reload keeps it.
            lock (sync) { Section(values, section)[key] = value; Section(changed, section)[key] = value; }
        }
        public void SetBool(string section, string key, bool value) { Set(section, key, value ? "true" : "false"); }
        public void SetInt(string section, string key, int value) { Set(section, key, value.ToString(CultureInfo.InvariantCulture)); }

        // Write the changes to the file (replacing each value in place, or adding its line), atomically. Changed values land on their own
        // lines, so the file stays hand-editable. An unsaved change stays in force in the app until it's saved. Returns an error, or null.
        public string Save() {
            // When the folder can't be written, saving does nothing and reports no error, so
            // changes live only in memory.
            if (!WorkingFolder.CanSave) return null;
            lock (saveSync) {
                // What to write is decided while the settings are locked, and what was written is cleared while they're locked too. A change
                // made while the file is being written stays marked as changed, so it's saved next time rather than being lost.
                var edits = new List<string[]>();
                lock (sync)
                    foreach (var section in changed)
                        foreach (var kv in section.Value) edits.Add(new[] { section.Key, kv.Key, kv.Value });
                if (edits.Count == 0) return null;
                try {
                    var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                    foreach (var e in edits) SetLine(lines, e[0], e[1], e[2]);
                    // Only the changed keys' lines are rewritten, and every other line, comments
                    // included, is kept. Lines are rejoined with CRLF whatever their original
                    // endings.
                    WorkingFolder.WriteAtomic(path, string.Join("\r\n", lines) + "\r\n");
                } catch (Exception ex) { return "⚠ Couldn't save the settings to " + path + ":\n" + ex.Message; }
                lock (sync) {
                    // A key is cleared only if it still holds the value just written. For example,
                    // if log_days was written as 30 and set to 60 during the write, 60 stays
                    // pending.
                    foreach (var e in edits) { Dictionary<string, string> s; string v; if (changed.TryGetValue(e[0], out s) && s.TryGetValue(e[1], out v) && v == e[2]) s.Remove(e[1]); }
                    foreach (var section in changed.Where(s => s.Value.Count == 0).Select(s => s.Key).ToList()) changed.Remove(section);
                }
                return null;
            }
        }

        // queued on a background thread but still one at a time, each picking up anything changed since the last one started
        public void SaveLater() {
            Background.Run(() => Save(), error => { if (error != null) MessageBox.Show(error, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); });
        }

        /// <summary>
        /// Replaces the first uncommented line for the key within its section. Otherwise it adds
        /// the key after the section's last non-blank line, or appends a new section at the end.
        /// Names match ignoring case, and the line is written as "key = value" with the key as
        /// given.
        /// </summary>
        public static void SetLine(List<string> lines, string section, string key, string value) {
            string current = "";
            int anchor = -1; // last non-blank line of the section, where a new setting goes
            for (int i = 0; i < lines.Count; i++) {
                var t = lines[i].Trim();
                // Any bracketed line starts a new section, so a key is matched only inside its own
                // section.
                if (t.StartsWith("[") && t.EndsWith("]")) { current = t.Substring(1, t.Length - 2).Trim(); continue; }
                if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase)) continue;
                // Comment lines also move the anchor, so a new key lands after a section's
                // trailing comment. For example, in ["[retention]", "log_days = 7", "",
                // "[monitoring]"], stats_days goes in at index 2, before the blank line.
                if (t != "") anchor = i;
                int eq = t.IndexOf('=');
                if (eq > 0 && !t.StartsWith(";") && !t.StartsWith("#") && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) { lines[i] = key + " = " + value; return; }
            }
            // A header with nothing under it leaves the anchor at -1, so the key goes straight
            // after that header instead of creating a second copy of the section.
            if (anchor < 0 && !lines.Any(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase))) {
                // A blank line separates the new section from the text above it.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + " = " + value);
            } else {
                if (anchor < 0) anchor = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
                lines.Insert(anchor + 1, key + " = " + value);
            }
        }

        // The settings file, created with the help for each option, using any of the old config.txt's values. An existing file isn't changed.
        public static void CreateIfMissing(string path) {
            // An existing settings file is never overwritten, and nothing is written when the
            // folder can't be saved to.
            if (!WorkingFolder.CanSave || File.Exists(path)) return;
            var lines = DefaultText.Split(new[] { "\r\n" }, StringSplitOptions.None).ToList();
            var oldPath = WorkingFolder.File("config.txt");
            if (File.Exists(oldPath)) {
                // the old file's name for each setting, and the section and key it has now
                var map = new Dictionary<string, string[]> {
                    { "logretentiondays", new[] { "retention", "log_days" } },
                    { "statsretentiondays", new[] { "retention", "stats_days" } },
                    { "scanintervalseconds", new[] { "monitoring", "scan_interval_seconds" } },
                    { "shownotifications", new[] { "monitoring", "show_notifications" } }
                };
                try {
                    foreach (var raw in File.ReadAllLines(oldPath)) {
                        // Only the first "=" splits the line, so a value containing "=" stays
                        // whole.
                        var parts = raw.Split(new[] { '=' }, 2);
                        string[] dest;
                        if (parts.Length != 2 || !map.TryGetValue(parts[0].Trim().ToLowerInvariant(), out dest)) continue;
                        // Old values are copied lower-cased, without range checks. An out-of-range
                        // value falls back to its default when read.
                        SetLine(lines, dest[0], dest[1], parts[1].Trim().ToLowerInvariant());
                    }
                } catch (Exception) { /* an old file that can't be read doesn't stop the default text being used */ }
            }
            // TrimEnd drops the trailing blank lines left by splitting DefaultText, so the file
            // ends with a single CRLF.
            WorkingFolder.WriteAtomic(path, string.Join("\r\n", lines).TrimEnd() + "\r\n");
        }
    }
}
