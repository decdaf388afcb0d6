/*
 * These tests check how Settings reads process-sniper.ini: sections, comment lines, key case and
 * the int and bool forms. They also cover how a changed value is written back into the existing
 * text, and how CreateIfMissing builds a first file from config.txt. Each file-based test writes
 * its own text into the folder of a disposable Sniper and builds a fresh Settings from that path.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TrayProcessSniper.Tests {
    // process-sniper.ini: reading, the values' forms, and saving a change into the text.
    public class SettingsTests {
        /// <summary>
        /// Prepares the folder with WorkingFolder.Setup before the ini is written over, so each
        /// test reads exactly the text it passes.
        /// </summary>
        static Settings Read(string folder, string text) {
            WorkingFolder.Setup(folder);
            File.WriteAllText(Path.Combine(folder, "process-sniper.ini"), text);
            return new Settings(Path.Combine(folder, "process-sniper.ini"));
        }

        [Fact]
        public void ReloadReadsSectionsSkipsCommentsAndALaterKeyWins() {
            using (var sniper = new Sniper()) {
                // "top" comes before any section header, so it is read under the empty section
                // name. Lines starting with ';' or '#' are dropped. "B = 5" replaces "b = 4"
                // because key names ignore case and a later key wins.
                var settings = Read(sniper.Folder, "top = 1\r\n; a = 2\r\n[One]\r\n# b = 3\r\nb = 4\r\nB = 5\r\nc = 7 ; days\r\n=6\r\n[two]\r\nb = 8\r\n");
                Assert.Equal("1", settings.GetStr("", "top", "-"));
                Assert.Equal("-", settings.GetStr("", "a", "-"));
                Assert.Equal("5", settings.GetStr("one", "b", "-"));
                Assert.Equal("8", settings.GetStr("TWO", "b", "-"));
                // An inline "; days" is not stripped, so "7 ; days" is not a whole number and the
                // fallback 60 comes back.
                Assert.Equal(60, settings.GetInt("one", "c", 60, 1, 100));
            }
        }

        [Fact]
        public void GetIntOutOfRangeAndUnknownBoolWordsGiveTheFallback() {
            using (var sniper = new Sniper()) {
                var settings = Read(sniper.Folder, "[s]\r\nlow = 0\r\nhigh = 3601\r\nedge = 3600\r\nyes = Yes\r\noff = OFF\r\none = 1\r\nmaybe = maybe\r\n");
                Assert.Equal(60, settings.GetInt("s", "low", 60, 1, 3600));
                Assert.Equal(60, settings.GetInt("s", "high", 60, 1, 3600));
                // The bounds are inclusive, so 3600 passes, while 0 and 3601 give the fallback 60.
                Assert.Equal(3600, settings.GetInt("s", "edge", 60, 1, 3600));
                Assert.True(settings.GetBool("s", "yes", false));
                Assert.True(settings.GetBool("s", "one", false));
                Assert.False(settings.GetBool("s", "off", true));
                // An unknown word such as "maybe" keeps the given fallback instead of reading as
                // false.
                Assert.True(settings.GetBool("s", "maybe", true));
            }
        }

        [Fact]
        public void SaveRewritesAValueInPlaceAndAChangeOutlivesReloadUntilSaved() {
            using (var sniper = new Sniper()) {
                var settings = Read(sniper.Folder, "; help\r\n[retention]\r\n; days\r\nlog_days = 7\r\nstats_days = 30\r\n");
                settings.SetInt("retention", "log_days", 14);
                // A value set but not yet saved still wins over the file after Reload.
                settings.Reload();
                Assert.Equal(14, settings.GetInt("retention", "log_days", 7, 1, 3650));
                // A null result means the save worked. Only the log_days line changes, and the
                // comments and the other key stay as they were.
                Assert.Null(settings.Save());
                Assert.Equal("; help\r\n[retention]\r\n; days\r\nlog_days = 14\r\nstats_days = 30\r\n", File.ReadAllText(settings.FilePath));
                File.WriteAllText(settings.FilePath, "[retention]\r\nlog_days = 9\r\n");
                settings.Reload();
                // Once saved, the pending change stops overriding the file, so an outside edit to
                // 9 shows after Reload.
                Assert.Equal(9, settings.GetInt("retention", "log_days", 7, 1, 3650));
            }
        }

        [Fact]
        public void SetLineAddsAKeyToItsSectionOrANewSection() {
            var lines = new List<string> { "[retention]", "log_days = 7", "; note", "", "[monitoring]", "log_days = 1" };
            // The new key goes after the last non-blank line of its section, here after "; note",
            // so the blank separator line stays in place.
            Settings.SetLine(lines, "retention", "stats_days", "30");
            Assert.Equal(new List<string> { "[retention]", "log_days = 7", "; note", "stats_days = 30", "", "[monitoring]", "log_days = 1" }, lines);
            Settings.SetLine(lines, "pause", "until", "");
            // A missing section is added at the end after a blank line, and an empty value is
            // written as "until = ".
            Assert.Equal(new[] { "log_days = 1", "", "[pause]", "until = " }, lines.GetRange(6, 4));
            lines = new List<string> { "[empty]", "", "[other]" };
            Settings.SetLine(lines, "EMPTY", "a", "1");
            Assert.Equal(new List<string> { "[empty]", "a = 1", "", "[other]" }, lines);
        }

        [Fact]
        public void CreateIfMissingBringsInConfigTxtAndKeepsAnExistingFile() {
            using (var sniper = new Sniper()) {
                WorkingFolder.Setup(sniper.Folder);
                File.WriteAllText(sniper.FilePath("config.txt"), "LogRetentionDays=14\r\nShowNotifications = False\r\nScanIntervalSeconds=5\r\nOther=1\r\n");
                Settings.CreateIfMissing(sniper.FilePath("process-sniper.ini"));
                var text = File.ReadAllText(sniper.FilePath("process-sniper.ini"));
                // ScanIntervalSeconds=5 carries over as scan_interval_seconds, and "False" is
                // written as lowercase false.
                Assert.Contains("start when Windows allows it (see the README).\r\nscan_interval_seconds = 5\r\n", text);
                Assert.Contains("show_notifications = false\r\n", text);
                Assert.Contains("log_days = 14\r\nstats_days = 30\r\n", text);
                // Keys from config.txt that have no setting here, such as Other, are dropped.
                Assert.DoesNotContain("other = ", text);
                File.WriteAllText(sniper.FilePath("process-sniper.ini"), "[kept]\r\n");
                // An ini file that already exists is never rewritten, however short it is.
                Settings.CreateIfMissing(sniper.FilePath("process-sniper.ini"));
                Assert.Equal("[kept]\r\n", File.ReadAllText(sniper.FilePath("process-sniper.ini")));
            }
        }
    }
}
