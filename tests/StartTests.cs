/*
 * These tests cover starting up: reading the command line, preparing the working folder and
 * showing the tray icon. The first test runs Start in a new folder and checks the default files it
 * writes and the icon's menu. The rest call Options.Parse or WorkingFolder.Setup directly.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TrayProcessSniper.Tests {
    // The Start job: the command line, the working folder and the tray icon with its menu.
    public class StartTests {
        [Fact]
        public void ANewWorkingFolderIsFilledAndTheIconShowsItsMenu() {
            using (var sniper = new Sniper()) {
                // Start fills the empty folder with a commented ini, the default blacklist and a
                // history.json with empty log and daily lists.
                sniper.Start();
                Assert.Contains("; Seconds between full checks", File.ReadAllText(sniper.FilePath("process-sniper.ini")));
                Assert.Equal(Blacklist.DefaultText, File.ReadAllText(sniper.FilePath("blacklist.txt")));
                Assert.Equal("{\"format_version\":1,\"log\":[],\"daily\":[]}", File.ReadAllText(sniper.FilePath("history.json")));
                Assert.True(sniper.Icon.Visible);
                Assert.Equal("Process Sniper (monitoring)", sniper.Icon.Text);
                Assert.Contains("Exit", sniper.Icon.ContextMenu.MenuItems.Cast<System.Windows.Forms.MenuItem>().Select(item => item.Text));
            }
        }

        [Fact]
        public void HelpAnywhereWins() {
            // A help flag makes the other arguments not matter, even a bare word, an unknown
            // option or a flag with no value.
            Assert.True(Options.Parse(new[] { "bare", "--unknown", "-h" }).Help);
            Assert.True(Options.Parse(new[] { "--help", "--working-folder-path" }).Help);
        }

        [Theory]
        [InlineData("bare")]
        [InlineData("--unknown", "x")]
        [InlineData("--working-folder-path")]
        [InlineData("--working-folder-path", "--working-folder-path=x")]
        [InlineData("--working-folder-path=a", "--working-folder-path", "a")]
        public void RefusedFormsAreCommandLineErrors(params string[] args) {
            // A bare word, an unknown option, a flag with no value and a repeated flag are all
            // refused.
            Assert.Throws<CommandLineError>(() => Options.Parse(args));
        }

        [Fact]
        public void AnEqualsSignTakesABlankValueAndASpaceTheNextArgument() {
            // With "=", the value may be blank. With a space, the next argument is the value,
            // spaces included.
            Assert.Equal("", Options.Parse(new[] { "--working-folder-path=" }).WorkingFolderPath);
            Assert.Equal("x y", Options.Parse(new[] { "--working-folder-path", "x y" }).WorkingFolderPath);
        }

        [Fact]
        public void ANamedFolderThatCantBeWrittenIsACommandLineError() {
            var file = Path.GetTempFileName();
            try {
                // The temp path is a file, so a folder under it can't be created, and Setup
                // reports this as a command line error.
                var error = Assert.Throws<CommandLineError>(() => WorkingFolder.Setup(Path.Combine(file, "folder")));
                Assert.StartsWith("can't use the working folder ", error.Message);
            } finally {
                File.Delete(file);
            }
        }
    }
}
