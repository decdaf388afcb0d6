/*
 * Starts real processes under unique names through the Sniper harness, lets the running
 * SniperContext find them, and checks that they end and what gets recorded. The last test calls
 * Native.Terminate directly on a process that has already exited.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TrayProcessSniper.Tests {
    // Ending blacklisted programs, through SniperContext as the program joins it, and Native's own
    // branches.
    public class EndingTests {
        [Fact]
        public void AProgramOnTheBlacklistIsEndedWithItsChildAndRecorded() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                // The name rule carries .exe and follows a comment line, yet it still has to catch
                // a process whose name has no extension.
                File.WriteAllText(sniper.FilePath("blacklist.txt"), "# test\r\n" + name + ".exe\r\n");
                var target = sniper.Run(name);
                int child = sniper.ChildOf(target);
                sniper.Start();
                // The child must end too, so a blacklisted process takes its descendants with it.
                Assert.True(Sniper.PumpUntil(() => !Sniper.Running(target.Id) && !Sniper.Running(child), 5000));
                // The alert shows on the icon.
                Assert.True(Sniper.PumpUntil(() => sniper.Icon.Text.StartsWith("Process Sniper: 1 program ended")));
                // The history is read only after Exit, from a separate History on the same file.
                sniper.Exit();
                var history = new History(sniper.FilePath("history.json"));
                history.Load();
                var entry = Assert.Single(history.LogSnapshot());
                Assert.Equal(name, entry.Process);
                Assert.Equal(name + ".exe", entry.Rule);
                Assert.Equal("Success", entry.Status);
                Assert.Equal(Sniper.WindowsPath(sniper.FilePath("bin/" + name)), entry.Path);
                // The test process started the target, so the recorded parent is this process' own
                // path. The next assert keeps the two from agreeing merely by both being "".
                Assert.Equal(Native.ProcessPath(System.Diagnostics.Process.GetCurrentProcess().Id), entry.Parent);
                Assert.NotEqual("", entry.Parent);
            }
        }

        [Fact]
        public void APathRuleEndsTheCopyInItsFolderOnly() {
            var name = Sniper.UniqueName();
            using (var sniper = new Sniper()) {
                File.WriteAllText(sniper.FilePath("blacklist.txt"), Sniper.WindowsPath(sniper.FilePath("a/" + name)) + "\r\n");
                var blocked = sniper.Run(name, "a");
                var other = sniper.Run(name, "b");
                sniper.Start();
                Assert.True(Sniper.PumpUntil(() => !Sniper.Running(blocked.Id), 5000));
                // The extra pumping gives the monitor time in which it could also end the other
                // copy. That copy still running shows the rule for folder a doesn't reach folder
                // b.
                Sniper.Pump(600);
                Assert.True(Sniper.Running(other.Id));
            }
        }

        [Fact]
        public void TerminatingAProcessThatHasExitedFindsItGone() {
            var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/true") { UseShellExecute = false });
            process.WaitForExit();
            // Terminate is called only once the id no longer runs, so OpenProcess meets an unknown
            // id and the invalid-parameter branch reports Gone without an Error.
            Assert.True(Sniper.PumpUntil(() => !Sniper.Running(process.Id)));
            var ended = Native.Terminate(process.Id);
            Assert.True(ended.Gone);
            Assert.Null(ended.Error);
        }
    }
}
