using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TrayProcessSniper {

    internal static class Program {
        /// <summary>
        /// Set by SniperContext.RestartWithoutAdministrator; once the run has ended, the program
        /// starts again at the signed-in user's ordinary level.
        /// </summary>
        public static bool RestartUnelevated;

        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                var options = Options.Parse(args);
                if (options.Help) {
                    MessageBox.Show(Options.HelpText, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 0;
                }
                WorkingFolder.Setup(options.WorkingFolderPath);
            } catch (CommandLineError ex) {
                MessageBox.Show("⚠ " + ex.Message + "\n\n" + Options.HelpText, App.Name, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return 2;
            }
            Application.Run(new SniperContext());
            // Explorer runs what it opens at the signed-in user's own level, not the administrator's.
            if (RestartUnelevated) Process.Start("explorer.exe", "\"" + Application.ExecutablePath + "\"");
            return 0;
        }
    }
}
