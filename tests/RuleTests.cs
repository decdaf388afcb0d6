/*
 * Checks RuleSet.MatchingRule and the Blacklist text helpers with literal names, paths and rule
 * lists. Each Match call builds a RuleSet from the given rules and reports the first rule that
 * matches, or null.
 */
using System.Collections.Generic;
using Xunit;

namespace TrayProcessSniper.Tests {
    // The blacklist's rules: which rule a program matches, and the text of the list.
    public class RuleTests {
        /// <summary>
        /// The path is passed as a function, so the rule set can fetch it only when a rule needs
        /// it.
        /// </summary>
        static string Match(string name, string path, params string[] rules) { return new RuleSet(new List<string>(rules)).MatchingRule(name, () => path); }

        [Fact]
        public void NamesMatchWithOrWithoutExeAndTheEarlierRuleIsReported() {
            Assert.Equal("CALC", Match("calc", "", "CALC"));
            Assert.Equal("calc.exe", Match("calc", "", "calc.exe"));
            // A name rule matches the whole name, with or without .exe, so calcx matches neither
            // rule. Case doesn't matter, and when several rules match, the one listed first is
            // returned.
            Assert.Null(Match("calcx", "", "calc", "calc.exe"));
            Assert.Equal("calc.exe", Match("calc", "", "calc.exe", "calc"));
            Assert.Equal("calc", Match("calc", "", "calc", "ca*"));
            Assert.Equal("ca*", Match("calc", "", "ca*", "calc"));
        }

        [Fact]
        public void WildcardsMatchTheNameOrWithABackslashThePath() {
            Assert.Equal("note?ad", Match("notepad", "", "note?ad"));
            Assert.Equal("note*.exe", Match("notepad", "", "note*.exe"));
            Assert.Null(Match("notpad", "", "note*"));
            // A rule holding a backslash is compared with the full path, case ignored, and * there
            // spans folders, as c:\temp\sub\x.exe shows.
            Assert.Equal(@"C:\Temp\*", Match("x", @"c:\temp\sub\x.exe", @"C:\Temp\*"));
            Assert.Null(Match("x", @"C:\Other\x.exe", @"C:\Temp\*"));
        }

        [Fact]
        public void APathRuleMatchesTheWholePathOnly() {
            Assert.Equal(@"C:\Tools\x.exe", Match("x", @"c:\tools\X.EXE", @"C:\Tools\x.exe"));
            Assert.Null(Match("x", @"C:\Tools\x.exe.bak", @"C:\Tools\x.exe"));
            // With no path known, a path rule can't match.
            Assert.Null(Match("x", "", @"C:\Tools\x.exe"));
        }

        [Fact]
        public void ProtectedNamesAreNeverMatched() {
            // svchost is protected: neither its name, a bare * nor its exact path matches it.
            Assert.Null(Match("svchost", @"C:\svchost.exe", "svchost", "*", @"C:\svchost.exe"));
            Assert.Equal("*", Match("anything", "", "*"));
        }

        [Fact]
        public void ANameWildcardLeavesTheWindowsFolderButOtherRulesDont() {
            // WindowsFolder is static, so it is saved and restored around the test.
            var saved = RuleSet.WindowsFolder;
            RuleSet.WindowsFolder = @"C:\Windows";
            try {
                // A name wildcard skips a program under the Windows folder, compared without case,
                // but C:\Windows2 isn't inside that folder. An exact name rule or a path wildcard
                // still matches there.
                Assert.Null(Match("notepad", @"C:\WINDOWS\notepad.exe", "note*"));
                Assert.Equal("note*", Match("notepad", @"C:\Windows2\notepad.exe", "note*"));
                Assert.Equal("notepad", Match("notepad", @"C:\Windows\notepad.exe", "note*", "notepad"));
                Assert.Equal(@"C:\Windows\*", Match("notepad", @"C:\Windows\notepad.exe", @"C:\Windows\*"));
            } finally {
                RuleSet.WindowsFolder = saved;
            }
        }

        [Fact]
        public void CommentsStartWithHashOrSlashesAtTheStartOrAfterASpace() {
            // A marker counts only at the start or after a space, and the text before it is kept
            // with its trailing space, while "a#b" and the slashes in C:/a//b stay. Parse trims
            // each line and drops blank and comment-only lines.
            Assert.Equal(@"C:\Tools\x.exe ", Blacklist.StripComment(@"C:\Tools\x.exe # old"));
            Assert.Equal("a#b", Blacklist.StripComment("a#b"));
            Assert.Equal("", Blacklist.StripComment("// note"));
            Assert.Equal("C:/a//b", Blacklist.StripComment("C:/a//b"));
            Assert.Equal(new List<string> { "calc", "x y" }, Blacklist.Parse(new[] { "# list", "", "  calc  // c", "x y" }));
        }

        [Fact]
        public void RuleForRefusesTextThatWouldReadBackShorter() {
            Assert.Equal(@"C:\a b\x.exe", Blacklist.RuleFor(@" C:\a b\x.exe "));
            // Text that a marker would cut when read back gives null, as does blank text;
            // surrounding spaces are trimmed.
            Assert.Null(Blacklist.RuleFor(@"C:\a #b\x.exe"));
            Assert.Null(Blacklist.RuleFor(@"C:\a //b\x.exe"));
            Assert.Null(Blacklist.RuleFor("  "));
        }

        [Fact]
        public void AddRuleStartsANewLineAndRemoveRuleTakesEveryCopy() {
            // AddRule puts a line break before the rule when the text doesn't end with one, and
            // ends the rule with CRLF. RemoveRule drops every line equal to the rule, ignoring
            // case and comments, even an LF-only line. It gives null when no line matches, since
            // bb isn't b.
            Assert.Equal("# list\r\ncalc\r\n", Blacklist.AddRule("# list", "calc"));
            Assert.Equal("calc\r\n", Blacklist.AddRule("", "calc"));
            Assert.Equal("a\r\nc", Blacklist.RemoveRule("a\r\nB # old\r\nb\nc", "b"));
            Assert.Null(Blacklist.RemoveRule("a\r\nbb\r\n", "b"));
        }
    }
}
