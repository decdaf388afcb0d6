using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TrayProcessSniper {

    internal static class Branding {
        public const string BrandName = "calvivia.com";
        public const string BrandUrl = "https://calvivia.com/";
        public const string HubUrl = "https://calvivia.com/technology/software-worth-using/ai-created/";
        /// <summary>
        /// Unlike the constants above this is a static field; an empty value turns IsListed false,
        /// and BrandLine then ends after the version text.
        /// </summary>
        public static string PageUrl = "https://calvivia.com/technology/software-worth-using/ai-created/system-utilities/processsniper/";

        public static bool IsListed { get { return PageUrl != ""; } }
        public static string VersionText { get { return "Version " + App.Version + ", updated " + App.Updated; } }
        public static string BrandLine { get { return IsListed ? VersionText + ". " + BrandName + ": " + PageUrl : VersionText + "."; } }
        /// <summary>
        /// Takes the first four characters of App.Updated as the year, so it relies on Updated
        /// starting with a four-digit year, the layout VersionProblems checks.
        /// </summary>
        public static string CopyrightText { get { return "© " + App.Updated.Substring(0, 4) + " " + BrandName; } }
        // Version is N.N.N; Updated is a date written YYYY-MM-DD;
        // PageUrl is a page on the brand's site, or "" until the page is live.
        public static List<string> VersionProblems(string version, string updated, string pageUrl) {
            var problems = new List<string>();
            // Each part is a whole number without leading zeros: 1.0.3 passes, while 01.0.3 and
            // 1.0 fail.
            if (!Regex.IsMatch(version, @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$")) problems.Add("Version '" + version + "' isn't three whole numbers, such as 1.0.0");
            DateTime parsed;
            // The regex pins the exact digit layout, and TryParseExact also rejects values that
            // fit it but aren't real dates, such as a month of 13.
            if (!Regex.IsMatch(updated, @"^\d{4}-\d{2}-\d{2}$") || !DateTime.TryParseExact(updated, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                problems.Add("Updated '" + updated + "' isn't a date written YYYY-MM-DD");
            // An empty page address is allowed; any other must start with BrandUrl, trailing slash
            // included.
            if (pageUrl != "" && !pageUrl.StartsWith(BrandUrl)) problems.Add("PageUrl '" + pageUrl + "' isn't a page on " + BrandUrl);
            return problems;
        }

        public static bool IsWebAddress(string url) { return Regex.IsMatch(url ?? "", @"^https?://", RegexOptions.IgnoreCase); }

        public static void OpenWebPage(string url) {
            if (!IsWebAddress(url)) return;
            // A failure to launch is reported in a message box instead of propagating to the
            // caller.
            try { Process.Start(url); } catch (Exception ex) { MessageBox.Show("⚠ Couldn't open " + url + ":\n" + ex.Message, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); }
        }
    }
}
