/*
 * Each test drives the program through the Sniper harness. It prepares files in the working
 * folder, starts the context and clicks tray menu items by their text. It pumps Windows messages
 * until a condition holds or a time runs out, then reads the forms, the icon text, the registry or
 * the files the program wrote. Tests that start a program give it a unique name, so no unrelated
 * process can match its rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace TrayProcessSniper.Tests {
    // One test a job of shared/JOBS.md, through SniperContext and the forms as the program joins them.
    public class JobTests {
        /// <summary>
        /// Gives the text of every cell in a row, the first column included.
        /// </summary>
        static string[] Row(ListViewItem item) { return item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text).ToArray(); }

        [Fact]
        public void StatsAndLogsShowTheTotalsTheLogAndTheStatus() {
            using (var sniper = new Sniper()) {
                // alpha and Alpha differ only in case and merge into one total of 2, with beta at
                // 1, which makes 3 terminations of 2 programs.
                sniper.Record("Success", "alpha", "Alpha", "beta");
                sniper.Record("Failed (attempt 1)", "gamma");
                sniper.Start().Click("View stats and logs");
                var form = Application.OpenForms.OfType<StatsForm>().Single();
                var lists = Sniper.Controls<ListView>(form).ToList();
                // The two lists are told apart only by their column counts: two for the totals,
                // six for the log.
                var totals = lists.Single(list => list.Columns.Count == 2);
                var log = lists.Single(list => list.Columns.Count == 6);
                // The log shows all four recorded entries, the failed one included, while the
                // totals count only the three successes.
                Assert.True(Sniper.PumpUntil(() => log.Items.Count == 4));
                Assert.Equal(new[] { "alpha", "2" }, Row(totals.Items[0]));
                // The log row is picked by its second cell, the program name, because several rows
                // exist. Skip(1) leaves the first cell out of the comparison.
                Assert.Equal(new[] { "gamma", "Failed (attempt 1)", "gamma", @"\bin\gamma", "" }, Row(log.Items.Cast<ListViewItem>().Single(item => item.SubItems[1].Text == "gamma")).Skip(1));
                var status = Sniper.Controls<StatusStrip>(form).Single().Items.Cast<ToolStripItem>().Select(item => item.Text).ToList();
                Assert.Equal(new[] { "Monitoring", "3 terminations of 2 programs in the stats", "⚠ 1 failed attempts in the log", "⛨ Administrator" }, status);
                form.Close();
                sniper.Exit();
                // Once the form is closed and the program has exited, the splitter position has
                // been written to the ini.
                Assert.Contains("viewer_sash_split = ", File.ReadAllText(sniper.FilePath("process-sniper.ini")));
            }
        }

        [Fact]
        public void ClearingTheAlertRestoresTheIcon() {
            using (var sniper = new Sniper()) {
                sniper.Record("Success", "alpha");
                // A clear time far in the past makes the recorded success newer than it, so the
                // alert is still due when the program starts.
                File.WriteAllText(sniper.FilePath("process-sniper.ini"), "[alert]\r\ncleared = 2000-01-01 00:00:00\r\n");
                sniper.Start();
                Assert.Equal("Process Sniper: 1 program ended\nMonitoring", sniper.Icon.Text);
                sniper.Click("Clear the alert");
                // Clearing puts back the plain monitoring text and disables the item.
                Assert.Equal("Process Sniper (monitoring)", sniper.Icon.Text);
                Assert.False(sniper.Item("Clear the alert").Enabled);
            }
        }

        [Fact]
        public void ClearingStatsAndLogsEmptiesTheSavedHistory() {
            using (var sniper = new Sniper()) {
                sniper.Record("Success", "alpha");
                var history = new History(sniper.FilePath("history.json"));
                history.Load();
                Assert.Null(history.Clear());
                // The saved file is the empty form of the format, still marked format_version 1.
                Assert.Equal("{\"format_version\":1,\"log\":[],\"daily\":[]}", File.ReadAllText(sniper.FilePath("history.json")));
            }
        }

        [Fact]
        public void ASavedSettingAppliesAtOnce() {
            using (var sniper = new Sniper()) {
                sniper.Start().Click("Edit settings");
                // The test waits until the ini holds the [alert] section, which opening the
                // settings editor brings about, and only then edits that file.
                Assert.True(Sniper.PumpUntil(() => File.ReadAllText(sniper.FilePath("process-sniper.ini")).Contains("[alert]")));
                File.WriteAllText(sniper.FilePath("process-sniper.ini"), File.ReadAllText(sniper.FilePath("process-sniper.ini")).Replace("show_notifications = true", "show_notifications = off"));
                // Writing the file is enough: without a restart the context's showNotifications
                // field turns false, with "off" read as false.
                Assert.True(Sniper.PumpUntil(() => !Sniper.Field<bool>(sniper.Context, "showNotifications")));
            }
        }

        [Fact]
        public void ASavedBlacklistReloadsAndScansAtOnce() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), "# nothing yet\r\n");
                var target = sniper.Run(name);
                sniper.Start().Click("Edit blacklist");
                // Pumping while the list holds no rule shows that nothing ends the target before
                // the edit.
                Sniper.Pump(600);
                Assert.True(Sniper.Running(target.Id));
                File.AppendAllText(sniper.FilePath("blacklist.txt"), name + "\r\n");
                // Appending the name makes the saved blacklist reload and scan, ending the target
                // within five seconds.
                Assert.True(Sniper.PumpUntil(() => !Sniper.Running(target.Id), 5000));
            }
        }

        [Fact]
        public void ARunningProgramIsListedWithItsCopiesAndBlockedByPath() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), "");
                var first = sniper.Run(name);
                var second = sniper.Run(name);
                sniper.Start().Click("Add a running program to the blacklist");
                var list = Sniper.Controls<ListView>(Application.OpenForms.OfType<PickerForm>().Single()).Single();
                var path = Sniper.WindowsPath(sniper.FilePath("bin/" + name));
                Assert.True(Sniper.PumpUntil(() => list.Items.Cast<ListViewItem>().Any(item => item.Text == name)));
                // Both copies share one row, whose count is 2 and whose last cell is the full
                // path.
                Assert.Equal(new[] { name, "2", path }, Row(list.Items.Cast<ListViewItem>().Single(item => item.Text == name)));
                // Starting from a non-null marker lets the wait tell apart a callback that
                // reported success with null and one that never ran.
                string error = "not called";
                sniper.Context.AddToBlacklist(path, result => error = result);
                Assert.True(Sniper.PumpUntil(() => error == null && !Sniper.Running(first.Id) && !Sniper.Running(second.Id), 5000));
                // The empty blacklist gains exactly the path and a line ending, and both copies
                // end under that path rule.
                Assert.Equal(path + "\r\n", File.ReadAllText(sniper.FilePath("blacklist.txt")));
            }
        }

        [Fact]
        public void APauseHoldsOverARestartAndResumingEndsWhatStarted() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), name + "\r\n");
                // The indefinite pause is saved, so the restart below comes back paused and leaves
                // the target running.
                sniper.Start().Click("Pause monitoring", "Indefinitely");
                Assert.Equal("Process Sniper (paused indefinitely)", sniper.Icon.Text);
                var target = sniper.Run(name);
                sniper.Exit();
                sniper.Start();
                Sniper.Pump(600);
                Assert.True(Sniper.Running(target.Id));
                Assert.Equal("Process Sniper (paused indefinitely)", sniper.Icon.Text);
                // Resuming ends what was started during the pause, within five seconds.
                sniper.Click("Pause monitoring", "Resume monitoring");
                Assert.True(Sniper.PumpUntil(() => !Sniper.Running(target.Id), 5000));
            }
        }

        [Fact]
        public void AnAllowanceFromTheMenuHoldsOverARestartUntilBlockedAgain() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), name + "\r\n");
                sniper.Record("Success", name);
                sniper.Start().Click("Allow a program for a while", name, "For 15 minutes");
                var target = sniper.Run(name);
                sniper.Exit();
                sniper.Start();
                Sniper.Pump(600);
                // The allowance survives the restart, so the blacklisted target runs on until
                // "Block again" is clicked.
                Assert.True(Sniper.Running(target.Id));
                sniper.Click("Allow a program for a while", "Block " + name + " again");
                Assert.True(Sniper.PumpUntil(() => !Sniper.Running(target.Id), 5000));
            }
        }

        [Fact]
        public void AnAllowanceEndsByItself() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), name + "\r\n");
                // The allowance is written as its end time, ">" and the name, the same form
                // AllowList.Format produces, and it ends two seconds from now.
                File.WriteAllText(sniper.FilePath("process-sniper.ini"), "[allow]\r\nprograms = " + DateTime.Now.AddSeconds(2).ToString("yyyy-MM-dd HH:mm:ss") + ">" + name + "\r\n");
                var target = sniper.Run(name);
                sniper.Start();
                Sniper.Pump(600);
                Assert.True(Sniper.Running(target.Id));
                // Eight seconds leave room for the two-second allowance to run out and for a later
                // scan to end the target; the expired entry is then gone from the ini.
                Assert.True(Sniper.PumpUntil(() => !Sniper.Running(target.Id), 8000));
                Assert.DoesNotContain(name, File.ReadAllText(sniper.FilePath("process-sniper.ini")));
            }
        }

        [Fact]
        public void RunAtStartupTogglesTheRunValue() {
            using (var sniper = new Sniper()) {
                sniper.Start().Click("Run at startup");
                using (var key = Registry.CurrentUser.OpenSubKey(App.RunKeyPath)) {
                    // The Run value quotes the executable path and passes the working folder with
                    // --working-folder-path, so a startup launch uses this folder. Clicking again
                    // removes the value and unchecks the item.
                    Assert.Equal("\"" + Application.ExecutablePath + "\" --working-folder-path \"" + sniper.Folder + "\"", key.GetValue(App.RunValueName));
                }
                Assert.True(sniper.Item("Run at startup").Checked);
                sniper.Click("Run at startup");
                using (var key = Registry.CurrentUser.OpenSubKey(App.RunKeyPath)) {
                    Assert.Null(key.GetValue(App.RunValueName));
                }
                Assert.False(sniper.Item("Run at startup").Checked);
            }
        }

        [Fact]
        public void AboutShowsTheLogoAndRemembersItsPlace() {
            using (var sniper = new Sniper()) {
                sniper.Start().Click("About Process Sniper");
                var about = Application.OpenForms.OfType<AboutForm>().Single();
                Assert.NotNull(Sniper.Controls<PictureBox>(about).Single().Image);
                Assert.Contains(Branding.VersionText, Sniper.Controls<Label>(about).Select(label => label.Text));
                about.Location = new System.Drawing.Point(123, 145);
                about.Close();
                // Reopening through ShowAbout with a null argument must put the window back where
                // it was when it was closed.
                sniper.Context.ShowAbout(null);
                about = Application.OpenForms.OfType<AboutForm>().Single();
                Assert.True(Sniper.PumpUntil(() => about.Visible));
                Assert.Equal(new System.Drawing.Point(123, 145), about.Location);
            }
        }

        [Fact]
        public void ExitRemovesTheIconAndStopsMonitoring() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), name + "\r\n");
                var icon = sniper.Start().Icon;
                // The monitor thread is taken from the context's private field before Exit, and
                // Exit must let it finish within five seconds.
                var monitor = Sniper.Field<System.Threading.Thread>(sniper.Context, "monitorThread");
                sniper.Exit();
                Assert.False(icon.Visible);
                Assert.True(monitor.Join(5000));
                var target = sniper.Run(name);
                // After exit, a blacklisted program started anew is left running.
                Sniper.Pump(600);
                Assert.True(Sniper.Running(target.Id));
            }
        }

        [Fact]
        public void TheAdministratorLabelExitsToRestartUnelevated() {
            using (var sniper = new Sniper()) {
                var icon = sniper.Start().Icon;
                sniper.Click("View stats and logs");
                var form = Application.OpenForms.OfType<StatsForm>().Single();
                try {
                    Sniper.Controls<StatusStrip>(form).Single().Items.Cast<ToolStripItem>().Single(item => item.Text == "⛨ Administrator").PerformClick();
                    // Clicking the administrator label sets the restart flag and exits, which
                    // hides the icon; the program has already exited, so the context is dropped
                    // from the harness.
                    Assert.True(Program.RestartUnelevated);
                    Assert.False(icon.Visible);
                    sniper.Context = null;
                } finally {
                    // The flag is static, so it is reset even when an assert fails, which keeps
                    // later tests from seeing it set.
                    Program.RestartUnelevated = false;
                }
            }
        }
    }
}
