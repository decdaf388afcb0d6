/*
 * Turns the command-line arguments into an Options object, accepting only a help flag and one
 * working-folder option, and reports any other input by throwing CommandLineError with a message.
 * HelpText builds the usage text, showing the executable's folder as the default used when the
 * folder is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrayProcessSniper {

    internal class CommandLineError : Exception { public CommandLineError(string message) : base(message) { } }

    internal class Options {
        public bool Help;
        public string WorkingFolderPath = "";

        public static string HelpText {
            get {
                return
"Usage: \"Process Sniper.exe\" [--working-folder-path FOLDER]\n" +
"\n" +
"Ends any program on the blacklist as soon as it starts, from the system tray.\n" +
"\n" +
"Options:\n" +
"  --working-folder-path FOLDER\n" +
"      Folder for the settings, the blacklist and the history, created if needed.\n" +
"      Blank: the folder of Process Sniper.exe, " + App.ExeFolder + "\n" +
"  --help, -h\n" +
"      Show this help.\n" +
"\n" + Branding.BrandLine;
            }
        }

        public static Options Parse(string[] args) {
            var o = new Options();
            var seen = new HashSet<string>();
            // Help anywhere wins and the other arguments are not checked, so "--bogus -h" shows
            // help instead of an error.
            if (args.Any(a => a == "--help" || a == "-h")) { o.Help = true; return o; }
            for (int i = 0; i < args.Length; i++) {
                var arg = args[i];
                if (!arg.StartsWith("--")) throw new CommandLineError("unexpected argument: " + arg);
                var name = arg; string value = null;
                int eq = arg.IndexOf('=');
                // Both "--working-folder-path=X" and "--working-folder-path X" are accepted; only
                // the = form can give an empty value.
                if (eq >= 0) { name = arg.Substring(0, eq); value = arg.Substring(eq + 1); }
                if (name != "--working-folder-path") throw new CommandLineError("unknown option: " + name);
                if (value == null) {
                    // In the space form, a next argument starting with -- counts as a missing
                    // value, so that form can't take a folder beginning with --.
                    if (i + 1 >= args.Length || args[i + 1].StartsWith("--")) throw new CommandLineError(name + " needs a value");
                    value = args[++i];
                }
                // Checked after the value is read, so a repeat is an error even when both values
                // agree.
                if (!seen.Add(name)) throw new CommandLineError(name + " was given more than once");
                // An empty value, as from "--working-folder-path=", leaves the same blank as not
                // giving the option.
                o.WorkingFolderPath = value;
            }
            return o;
        }
    }
}
