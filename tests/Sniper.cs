using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrayProcessSniper.Tests {
    // The program as Program.Main starts it, in a working folder of its own, driven as a user
    // would: through the tray menu, with the events pumped on the test's thread.
    internal sealed class Sniper : IDisposable {
        public readonly string Folder = NewFolder();
        public SniperContext Context;
        readonly List<int> started = new List<int>();

        public static string NewFolder() {
            var folder = Path.Combine(Path.GetTempPath(), "sniper-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A program name of the test's own, which no process of the machine's has.
        public static string UniqueName() { return "snipe" + Guid.NewGuid().ToString("N").Substring(0, 8); }

        public string FilePath(string name) { return Path.Combine(Folder, name); }

        public Sniper Start() {
            WorkingFolder.Setup(Options.Parse(new[] { "--working-folder-path", Folder }).WorkingFolderPath);
            Context = new SniperContext();
            return this;
        }

        // Entries in the history file, as the program leaves them.
        public void Record(string status, params string[] names) {
            WorkingFolder.Setup(Folder);
            var history = new History(FilePath("history.json"));
            history.Load();
            foreach (var name in names) history.Add(name, @"\bin\" + name, name, status);
            Assert.Null(history.Save());
        }

        public static IEnumerable<T> Controls<T>(Control parent) {
            foreach (Control control in parent.Controls) {
                if (control is T) yield return (T)(object)control;
                foreach (var inner in Controls<T>(control)) yield return inner;
            }
        }

        public static T Field<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public NotifyIcon Icon { get { return Field<NotifyIcon>(Context, "trayIcon"); } }

        // The tray menu item at the end of the path of captions, its submenu opened on the way.
        public MenuItem Item(params string[] captions) {
            Menu menu = Icon.ContextMenu;
            MenuItem item = null;
            foreach (var caption in captions) {
                if (item != null) typeof(MenuItem).GetMethod("OnPopup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, new object[] { EventArgs.Empty });
                item = (menu ?? item).MenuItems.Cast<MenuItem>().Single(i => i.Text.StartsWith(caption));
                menu = null;
            }
            return item;
        }

        public void Click(params string[] captions) { Item(captions).PerformClick(); }

        public void Exit() {
            Click("Exit");
            Context = null;
        }

        public static bool PumpUntil(Func<bool> done, int milliseconds = 10000) {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Pump(int milliseconds) { PumpUntil(() => false, milliseconds); }

        // A copy of /bin/sh under a name of its own, running "sleep 60" as its child; the
        // child's id is left in the file child beside it.
        public Process Run(string name, string folder = "bin") {
            var directory = Path.Combine(Folder, folder);
            Directory.CreateDirectory(directory);
            var copy = Path.Combine(directory, name);
            if (!File.Exists(copy)) File.Copy("/bin/sh", copy);
            File.Delete(Path.Combine(directory, "child"));
            var process = Process.Start(new ProcessStartInfo(copy, "-c \"sleep 60 & echo $! > child; wait\"") { UseShellExecute = false, WorkingDirectory = directory });
            started.Add(process.Id);
            Assert.True(PumpUntil(() => File.Exists(Path.Combine(directory, "child")) && File.ReadAllText(Path.Combine(directory, "child")).EndsWith("\n")));
            started.Add(int.Parse(File.ReadAllText(Path.Combine(directory, "child")).Trim()));
            return process;
        }

        public int ChildOf(Process process) { return started[started.IndexOf(process.Id) + 1]; }

        // As Windows writes the path: the way Native reports it, and path rules compare it.
        public static string WindowsPath(string path) { return path.Replace('/', '\\'); }

        public static bool Running(int pid) {
            try { return !File.ReadAllText("/proc/" + pid + "/stat").Split(')').Last().TrimStart().StartsWith("Z"); }
            catch (IOException) { return false; }
        }

        public void Dispose() {
            if (Context != null) Exit();
            foreach (var pid in started.Where(Running)) {
                try { Process.GetProcessById(pid).Kill(); } catch (Exception) { }
            }
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}
