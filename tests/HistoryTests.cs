/*
 * Each test builds a History on the harness folder, sometimes seeding history.json with
 * hand-written JSON. It then adds, saves, prunes or totals, and often loads a second History from
 * the same file to see what was written. The writing methods report failure with a non-null
 * result, so Assert.Null on them means the write went through.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TrayProcessSniper.Tests {
    // history.json: saving and loading, the totals, pruning, and files it can't use.
    public class HistoryTests {
        /// <summary>
        /// WorkingFolder.Setup runs before anything is written to the folder. With no json the file
        /// is left as it is, so a second call reads back what the first History saved.
        /// </summary>
        static History Load(Sniper sniper, string json = null) {
            WorkingFolder.Setup(sniper.Folder);
            if (json != null) File.WriteAllText(sniper.FilePath("history.json"), json);
            var history = new History(sniper.FilePath("history.json"));
            history.Load();
            return history;
        }

        /// <summary>
        /// Time takes fractional days so an entry can fall just inside or just outside a cutoff;
        /// Date counts whole days back from today's midnight.
        /// </summary>
        static string Time(double daysAgo) { return DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss"); }
        static string Date(int daysAgo) { return DateTime.Now.Date.AddDays(-daysAgo).ToString("yyyy-MM-dd"); }

        [Fact]
        public void SavedEntriesLoadBackAndOnlySuccessesCount() {
            using (var sniper = new Sniper()) {
                var history = Load(sniper);
                // The bound is set a second early so that an entry added within the same second
                // still counts as after it.
                var before = DateTime.Now.AddSeconds(-1);
                history.Add("Foo", @"\bin\Foo", "foo*", "Success", @"\bin\sh");
                history.Add("foo", @"\bin\foo", "foo*", "Failed (attempt 1)");
                Assert.Null(history.SaveIfChanged());
                var loaded = Load(sniper);
                var entry = loaded.LogSnapshot().First();
                Assert.Equal(new[] { "Foo", @"\bin\Foo", "foo*", "Success", @"\bin\sh" }, new[] { entry.Process, entry.Path, entry.Rule, entry.Status, entry.Parent });
                Assert.Equal(2, loaded.LogSnapshot().Count);
                // Two entries were added but only the Success one counts, giving 1; a bound one
                // second ahead gives 0.
                Assert.Equal(1, loaded.EndedSince(before));
                Assert.Equal(0, loaded.EndedSince(DateTime.Now.AddSeconds(1)));
            }
        }

        [Fact]
        public void TotalsMergeNamesThatDifferInCase() {
            using (var sniper = new Sniper()) {
                var history = Load(sniper, "{\"format_version\":1,\"log\":[],\"daily\":[" +
                    "{\"date\":\"" + Date(1) + "\",\"process\":\"Foo\",\"count\":2},{\"date\":\"" + Date(0) + "\",\"process\":\"foo\",\"count\":3}]}");
                history.Add("FOO", "", "", "Success");
                // Foo with 2 and foo with 3 from the file, plus FOO with 1 just added, make the
                // single total 6.
                Assert.Equal(6, Assert.Single(history.Totals()).Value);
            }
        }

        [Fact]
        public void PruneKeepsTheLastDaysOfLogAndCalendarDaysOfStats() {
            using (var sniper = new Sniper()) {
                var history = Load(sniper, "{\"format_version\":1,\"log\":[" +
                    "{\"time\":\"" + Time(6.99) + "\",\"process\":\"kept\",\"status\":\"Success\"}," +
                    "{\"time\":\"" + Time(7.01) + "\",\"process\":\"dropped\",\"status\":\"Success\"}],\"daily\":[" +
                    "{\"date\":\"" + Date(30) + "\",\"process\":\"kept\",\"count\":1}," +
                    "{\"date\":\"" + Date(31) + "\",\"process\":\"dropped\",\"count\":1}," +
                    "{\"date\":\"someday\",\"process\":\"unreadable\",\"count\":1}]}");
                // An entry 6.99 days old is inside the 7-day log window and one 7.01 days old is
                // outside. Daily rows from 30 days back stay and those from 31 go, and a row whose
                // date can't be read is dropped too.
                history.Prune(7, 30);
                Assert.Equal("kept", Assert.Single(history.LogSnapshot()).Process);
                Assert.Equal("kept", Assert.Single(history.Totals()).Key);
                // The reload shows that the pruned log is what the file now holds.
                Assert.Equal("kept", Assert.Single(Load(sniper).LogSnapshot()).Process);
            }
        }

        [Fact]
        public void ADamagedFileIsKeptAsideWithAWarning() {
            using (var sniper = new Sniper()) {
                var history = Load(sniper, "{\"format_version\":1, not json");
                Assert.Contains("was damaged", history.Warning);
                // The unreadable text is kept unchanged in a history.damaged-* file. Saving
                // afterwards writes a fresh history.json that loads back with the one new entry.
                var kept = Assert.Single(Directory.GetFiles(sniper.Folder, "history.damaged-*.json"));
                Assert.Equal("{\"format_version\":1, not json", File.ReadAllText(kept));
                history.Add("x", "", "", "Success");
                Assert.Null(history.Save());
                Assert.Single(Load(sniper).LogSnapshot());
            }
        }

        [Fact]
        public void ANewerFormatIsLeftAloneAndNotOverwritten() {
            using (var sniper = new Sniper()) {
                var newer = "{\"format_version\":2,\"log\":[]}";
                var history = Load(sniper, newer);
                // A higher format_version is reported as a warning instead of being read.
                Assert.Contains("from a newer version", history.Warning);
                history.Add("x", "", "", "Success");
                history.Prune(7, 30);
                Assert.Null(history.Save());
                // Adding, pruning and saving all still report success, yet the file keeps the
                // newer text untouched.
                Assert.Equal(newer, File.ReadAllText(sniper.FilePath("history.json")));
            }
        }

        [Fact]
        public void OldLogsAndStatsAreBroughtIn() {
            using (var sniper = new Sniper()) {
                // Lines take the form time|process|status; the malformed line is skipped.
                File.WriteAllText(sniper.FilePath("logs.txt"), "2026-11-01 10:00:00|calc|Success\nbad line\n");
                // The second stats line has a count that isn't a number and is skipped, which
                // leaves calc at 4.
                File.WriteAllText(sniper.FilePath("stats.txt"), "2026-11-01|calc|4\n2026-11-02|Calc|x\n");
                var history = Load(sniper);
                var entry = Assert.Single(history.LogSnapshot());
                Assert.Equal(new DateTime(2026, 11, 1, 10, 0, 0), entry.Time);
                Assert.Equal(4, history.Totals()["calc"]);
                // The reload still gives 4, not 8, so the old files aren't counted in a second
                // time once brought in.
                Assert.Equal(4, Load(sniper).Totals()["calc"]);
            }
        }
    }
}
