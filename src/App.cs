/*
 * Holds the app's fixed identity strings, the paths of its tray icon files beside the executable,
 * and two values worked out on first use and then cached in static fields: whether the process
 * runs as administrator and the monospace font for data. The first read of each pays the cost, and
 * later reads return the same value or object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Drawing.Text;

namespace TrayProcessSniper {

    internal static class App {
        public const string Id = "process-sniper";
        public const string Name = "Process Sniper";
        public const string Version = "1.0.3";
        public const string Updated = "2026-11-23";
        public const string PageUrl = "https://calvivia.com/technology/software-worth-using/ai-created/system-utilities/processsniper/";
        public const string Copyright = "© 2026 calvivia.com";
        public const string UserModelId = "calvivia.process-sniper";
        public const string RunValueName = "TrayProcessSniper";
        public const string RunKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Null until IsAdministrator is first read; the nullable lets a false result be cached as
        /// well as a true one.
        /// </summary>
        static bool? isAdministrator;

        /// <summary>
        /// Recomputed on each read from the executable's path, and every icon path below is built
        /// on it, so the icon files must sit beside the executable.
        /// </summary>
        public static string ExeFolder { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
        public static string IconPath { get { return Path.Combine(ExeFolder, "process-sniper.ico"); } }
        public static string PausedIconPath { get { return Path.Combine(ExeFolder, "process-sniper-paused.ico"); } }
        public static string AlertIconPath { get { return Path.Combine(ExeFolder, "process-sniper-alert.ico"); } }
        public static string PausedAlertIconPath { get { return Path.Combine(ExeFolder, "process-sniper-paused-alert.ico"); } }

        public static bool IsAdministrator {
            get {
                if (!isAdministrator.HasValue) isAdministrator = Native.IsAdministrator();
                return isAdministrator.Value;
            }
        }

        /// <summary>
        /// Adds the prefix only when administrator is true, e.g. WindowTitle("Blacklist", true)
        /// gives "Administrator: Blacklist" and with false gives "Blacklist".
        /// </summary>
        public static string WindowTitle(string title, bool administrator) { return (administrator ? "Administrator: " : "") + title; }

        static Font dataFont;
        public static Font DataFont {
            get {
                if (dataFont == null) {
                    // Installed family names, compared ignoring case so a differently cased name
                    // still counts as present.
                    var available = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                    // The first installed name in this preference order wins; FirstOrDefault gives
                    // null when none is installed.
                    var name = new[] { "Cascadia Mono", "Cascadia Code", "Consolas", "DejaVu Sans Mono", "Courier New" }.FirstOrDefault(available.Contains);
                    // With none of the preferred fonts installed, falls back to the generic
                    // monospace family at the same 9-point size.
                    dataFont = name != null ? new Font(name, 9f) : new Font(FontFamily.GenericMonospace, 9f);
                }
                return dataFont;
            }
        }
    }
}
