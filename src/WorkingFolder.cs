using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TrayProcessSniper {

    // All files next to Process Sniper.exe, unless --working-folder-path points elsewhere.
    internal static class WorkingFolder {
        public static string Path = ""; // fully-qualified, when no folder is given this is the folder Process Sniper.exe was run from
        public static bool CanSave = true;
        public static bool IsDefault = true;

        public static string File(string name) { return System.IO.Path.Combine(Path, name); }

        public static void Setup(string given) {
            IsDefault = (given == "");
            Path = IsDefault ? App.ExeFolder : given;
            try {
                // A relative path is resolved against the current directory at startup; a path of
                // an invalid form fails here like any other unusable folder.
                Path = System.IO.Path.GetFullPath(Path);
                // the folder and its subfolder are opened now, so a bad path fails at startup with an error message rather than
                // the first time a setting is changed
                Directory.CreateDirectory(Path);
                Directory.CreateDirectory(File("tmp"));
                // Writing a throwaway file proves the folder can be written to, not just that it
                // exists.
                var testFile = File(@"tmp\write-test");
                System.IO.File.WriteAllText(testFile, "");
                System.IO.File.Delete(testFile);
            } catch (Exception ex) {
                // A folder named on the command line must work, so a failure stops startup. Only
                // the default folder falls back to running without saving.
                if (!IsDefault) throw new CommandLineError("can't use the working folder " + Path + ": " + ex.Message);
                CanSave = false;
                MessageBox.Show("⚠ Process Sniper can't write to its folder, so it will run without saving settings or history:\n\n" + Path + "\n\n" + ex.Message, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        // Write under tmp\ and then move into place, so a file is always complete or absent, never a cut-off copy. A unique
        // temporary name is used, so an interrupted write never collides with the next one.
        public static void WriteAtomic(string path, string text) {
            var temp = File(@"tmp\" + System.IO.Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            // UTF-8 without a byte-order mark, so the file stays plain text for hand editing.
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the bytes to disk before the move, so a crash can't leave the
                // target replaced by an unwritten file.
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so a first save uses Move instead.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null);
            else System.IO.File.Move(temp, path);
        }
    }
}
