/*
 * Unit tests of the pieces the jobs use, each fed fixed times and values. They cover AllowList's
 * end times and text form, ProcessTree's descendant walk, Branding's version checks,
 * SortableList's cut-off rule and numeric sort, and WriteAtomic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TrayProcessSniper.Tests {
    // The smaller parts that the jobs rest on.
    public class PartsTests {
        [Fact]
        public void AnAllowanceEndsAtItsEndTime() {
            var end = new DateTime(2026, 12, 1, 12, 0, 0);
            var list = new AllowList();
            list.Allow("Calc", end);
            // An allowance holds until one second before its end and not at the end itself, and
            // names match regardless of case. RemoveExpired returns the name as it was allowed.
            Assert.True(list.IsAllowed("calc", end.AddSeconds(-1)));
            Assert.False(list.IsAllowed("calc", end));
            Assert.Equal(new[] { "Calc" }, list.RemoveExpired(end));
        }

        [Fact]
        public void AllowancesFormatAndParseBackDroppingEndedAndBadItems() {
            var now = new DateTime(2026, 12, 1, 12, 0, 0);
            var list = new AllowList();
            list.Allow("b>c", now.AddHours(1));
            list.Allow("a", now.AddMinutes(15));
            // Items come out in order of end time, each as end, ">" and name, joined by "|". A
            // name may itself contain ">", as "b>c" shows.
            Assert.Equal("2026-12-01 12:15:00>a|2026-12-01 13:00:00>b>c", list.Format());
            // Parsing at 12:00 drops the item that ended at 11:00, one with no end, one with no
            // name and one with no separator, which leaves the same two items.
            var parsed = AllowList.Parse(list.Format() + "|2026-12-01 11:00:00>old|>x|2026-12-01 14:00:00>|junk", now);
            Assert.Equal(list.Format(), parsed.Format());
        }

        static ProcessInfo Process(int id, int parent, int? minute) {
            // The minute stands for the start time, and null for a start time that couldn't be
            // read.
            return new ProcessInfo { Id = id, ParentId = parent, Started = minute.HasValue ? new DateTime(2026, 1, 1, 0, minute.Value, 0) : (DateTime?)null };
        }

        [Fact]
        public void DescendantsComeDeepestFirstAndSkipReusedIdsAndUnknownTimes() {
            var processes = new List<ProcessInfo> {
                Process(1, 0, 10), Process(2, 1, 11), Process(3, 2, 12), Process(4, 1, 9), Process(5, 1, null), Process(6, 5, 13)
            };
            // From root 1, started at minute 10, the walk includes 2 (minute 11) and its child 3
            // (minute 12), deepest first. Process 4 started at minute 9, before its parent, so its
            // id must have been reused and it is skipped. Process 5 has no start time and is
            // skipped along with its child 6.
            Assert.Equal(new List<int> { 3, 2 }, ProcessTree.Descendants(processes, 1));
            // A root with no start time yields nothing, since no child can be shown to be younger
            // than it.
            Assert.Empty(ProcessTree.Descendants(new List<ProcessInfo> { Process(1, 0, null), Process(2, 1, 11) }, 1));
            Assert.Empty(ProcessTree.Descendants(processes, 99));
        }

        [Fact]
        public void TheShippedVersionPassesAndMalformedOnesDont() {
            Assert.Empty(Branding.VersionProblems(App.Version, App.Updated, Branding.PageUrl));
            Assert.Empty(Branding.VersionProblems("1.10.0", "2026-02-28", ""));
            Assert.Equal(3, Branding.VersionProblems("1.02.0", "2026-13-01", "https://example.com/").Count);
            Assert.Equal(2, Branding.VersionProblems("1.0", "26-01-01", Branding.BrandUrl).Count);
        }

        [Fact]
        public void TextIsCutOffPastItsColumnOrTheVisibleEdge() {
            Assert.False(SortableList.IsCutOff(88, 16, 0, 100, 500));
            // With a 100-wide column and the edge at 500, a text width of 88 still fits and 89
            // doesn't. With the third value at 438 the text fits, and at 439 the visible edge cuts
            // it off.
            Assert.True(SortableList.IsCutOff(89, 16, 0, 100, 500));
            Assert.False(SortableList.IsCutOff(50, 16, 438, 100, 500));
            Assert.True(SortableList.IsCutOff(50, 16, 439, 100, 500));
        }

        [Fact]
        public void ANumericColumnSortsByValueAndAShortRowAsEmpty() {
            using (var sniper = new Sniper())
            using (var form = new Form()) {
                var list = new SortableList("test", new Settings(sniper.FilePath("none.ini")), new[] { "Program", "Count" }, new[] { false, true }, new bool[2], 1, true);
                form.Controls.Add(list.View);
                form.Show();
                list.Fill(new[] { new[] { "a", "9" }, new[] { "b", "100" }, new[] { "c", "10" }, new[] { "d", "x" }, new[] { "e" } });
                // Values sort by number, 100, 10, 9, where text order would put "9" first. The row
                // lacking a Count cell sorts as if empty and lands next to the unreadable "x".
                Assert.Equal(new[] { "b", "c", "a", "e", "d" }, list.View.Items.Cast<ListViewItem>().Select(item => item.Text));
            }
        }

        [Fact]
        public void WriteAtomicWritesAndReplacesLeavingNoTemporaryFile() {
            using (var sniper = new Sniper()) {
                WorkingFolder.Setup(sniper.Folder);
                WorkingFolder.WriteAtomic(sniper.FilePath("a.txt"), "first é");
                // The first byte is the letter f itself, so no byte-order mark is written; é
                // reading back shows the text is UTF-8.
                Assert.Equal(new byte[] { 0x66 }, File.ReadAllBytes(sniper.FilePath("a.txt")).Take(1));
                Assert.Equal("first é", File.ReadAllText(sniper.FilePath("a.txt")));
                WorkingFolder.WriteAtomic(sniper.FilePath("a.txt"), "second");
                Assert.Equal("second", File.ReadAllText(sniper.FilePath("a.txt")));
                // The tmp folder in the working folder is left empty after both writes.
                Assert.Empty(Directory.GetFiles(sniper.FilePath("tmp")));
            }
        }
    }
}
