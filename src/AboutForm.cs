/*
 * Builds a fixed-size About dialog with a logo matched to the display scale beside the name,
 * version, a credit line, two links and a Close button. The logo is decoded once in the
 * constructor, kept in a field for the life of the form and disposed after the form closes. On
 * Load the dialog returns to its last saved spot if that spot's title bar still touches a screen.
 * Otherwise it is centred across the given form, or the primary working area, and placed a third
 * of the way down. On closing, the position is written to settings under dialogs/about_place and
 * the settings are saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TrayProcessSniper
{
    internal class AboutForm : PlacedForm
    {
        /// <summary>
        /// Base64 image data keyed by display scale. The constructor compares these keys with
        /// DisplayScale, so each key must be a scale factor and each value must decode to an image
        /// that Image.FromStream can read.
        /// </summary>
        private static readonly Dictionary<float, string> LogoPngs =
            new Dictionary<float, string> {
                { 1.0f,
                  "iVBORw0KGgoAAAANSUhEUgAAACcAAAA4CAMAAABJ/RFJAAAAM1BMVEVAfMpAfMpAfMpAfMpAfMpAfMpAfMpAfMoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQJYbFAAAAEXRSTlMA/q7WK49pSgAAAAAAAAAAAPNq5yIAAAE4SURBVHja7ZXLosMgCESVAfn/P769TYyAkGbRZVmZ5ARxeNiaNxVC7x0k2kpj+WemQTjHpEejhFT0xMZnZ6dLj1HvT0CLAQTk4NoU4widx0JlYiMNex3slJIrGWY08I+0aUV2Gy2x1mAcwjkPmTx98HLnYmNmp4TYlZfpOBRfMWFzRzYQnGvdDqFO3/Onue1IkgPLUbVt4LCJ4v3N5a4x22Rf4Se5EPOO5i+7ei8nrwIkl9OW+DMdySv1kWNc9fZeTzXCeY+SJX13s618px/DdMnqEFPzw0viTM0nhNxG7KoXrUD1qs6TMBUThmNLmglCmjQVx26Gpr2CyEkxqhA4Krq0g+85dRHVnBlEcsvZwaZ3XDp26dmwzzkT4z23XwxU3UfykAvFUnP+irvj7O4fuPHjvsPZfvsDrdoHHNV30+YAAAAASUVORK5CYII=" },
                { 1.5f,
                  "iVBORw0KGgoAAAANSUhEUgAAADsAAABUCAMAAAALWb8OAAAAM1BMVEVAfMpAfMpAfMpAfMpAfMpAfMpAfMpAfMoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQJYbFAAAAEXRSTlMA/tIqTLGRbAAAAAAAAAAAAAzxlUIAAAHVSURBVHja7ZdJQsRACEUTxvvf2Bi1LcYiulSW3XkpAnygjqMwVGGA8wRgUTzmRnJRq4HQjFQHfuH4Q/K2DU01+W7aoHJujKujEc695UGjc2T0czT76DEaT44oC+FlpBzCYAOGvhKMY8TuX8PaV0OIB1qay7zKPgu0/b3OPqQeQ120kCRKyjDUMMQYQysVDF8mZeaiQH2ohxrzXqfvcn4SYZopsq+KHn80rqXfwFoF2Bz7ndJXDGV9WutjTZGHaF1Z4jq1nBQqrY83Qc60s/iyBg57SWNgtXY5ZVefuVbeloX6c10viTmCRrZZnNfa6IoKO5evs1oJUWgmnKc3FSzbMUTmG1qfbxmpvoTktN+wGkLvek4Z59tdLRulGlaz7iJFqYANnKRj4FP26FYJsnUCaUu7/wE/zcR7guNxGvWoeTEmhiHuXI3FcvxKmuEGXkYH5X2SR1tS0Z91sqhIMQSR96sZlm+F/VJXzkHLpmswVqMbzv1Ql2KDmbBHsf6MWMrhEWsrgZ+x7jF8xFJWPUPWl+BdBlM2XBWuXjNm4z1D5uzmktKzPQzHeOV7zHYdcsumgp+ytd8Ttjp6xMYrzRM2pcfs5Xm4th9PjH7BPtDCP/vP/mn2DVSqDVeWBcMiAAAAAElFTkSuQmCC" },
                { 2.0f,
                  "iVBORw0KGgoAAAANSUhEUgAAAE8AAABwCAMAAABoxt3MAAAAM1BMVEVAfMpAfMpAfMpAfMpAfMpAfMpAfMpAfMoAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQJYbFAAAAEXRSTlMA/tVOjm20KQAAAAAAAAAAAKnUDIEAAAKBSURBVHja7ZlLcuwwCEUtvvvfcZLqynuODOgie2imiU8j/kjHsRRWMfqIibIfN4TFxiwkvAdzoZGI9ZFsoxLSHo3GUnCi20AE1VEHKgZ422k0ZKkij55IjZPRFatwNvpCz+IK4B4uBaa470LwI0YtG8a47/T3c4Eg1MsCJr4LFIeMh39InP7Vg5NyJ8EnE1IvToMc18afobwsT8v9uqFFqCD13FMFeQd3/UwzZ6DdRuO04+3GYGEMUidQKhNqqF6nD0qgiaHGc9Z53vDgwNhp/00Lf7ukXXTRMq8jV54Tmy8GNEQ9yWzilzKIWI/z6kSTNox0AsrrsU2fCxDKwQASW4Lmn3a0UXFs2cl86HFPB5n0Y2QYoaKhTfZTJDcq/egvT5BgtoI3Ra8hg4jk7XGOZ4JyN59YZLIXQbNh3l/mcMNmzbmXSZyINJlTweYoiecF5p0njFO5utY6vBH5Zy08b29+dRLEc4XiXGeepLVZEK97UA4zy+kaJ0H65bVPlhujX38EdGs4okqQL14WZlL/ncrTnUELB0drK1myNXAUQra9GUocQ4sRHVgKLS/QuIKUmdy2FnXyekJqbsPkeRJKf7228pP23YTUs846r1ZLGS0GQGneRuhqQE2vdyTu18t1gXuXOTIWJ+bRurXz1fUCj2qZXCtoN3nHwm1tntbANq8auLd4XkZqnxfkqd3iBTPo/zK0w4uGZL7D8zzdt3hhln6W0z1eXDt/bsQ2eUmlM97lNW5jj4eBx8NA+AZEH+aBU0bnHYWe5UFGbD7O0LO8tYr91yh7lrc49NaLmdKzvOLVbPuJMHnVu/XqaM/ytutpo0a8vJf38l7ey3ukPmc31V9BVhY8dtZ7pQAAAABJRU5ErkJggg==" }
            };

        /// <summary>
        /// over is the form to centre on when no usable saved position exists; when it is null,
        /// Place falls back to the primary screen's working area.
        /// </summary>
        public AboutForm(Settings settings, Form over)
            : base(settings, "about", "about")
        {
            Text = "About Process Sniper";
            FormBorderStyle = FormBorderStyle.FixedDialog;

            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // With GrowAndShrink the form's size follows the layout panel, so the Width and Height
            // that Place uses come from the content and not from a fixed size.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(Px(28), Px(24), Px(28), Px(24))
            };

            // The largest logo at or below this screen's scale, else the smallest one.
            float chosen = LogoPngs.Keys.Where(s => s <= DisplayScale).DefaultIfEmpty(LogoPngs.Keys.Min()).Max();
            // With a scale of 1.75 the keys at or below it are 1.0 and 1.5, so 1.5 is chosen; at
            // 0.9 no key qualifies and DefaultIfEmpty falls back to the smallest, 1.0. The stream
            // stays open because an image read through Image.FromStream needs its stream for as
            // long as the image lives.
            logo = Image.FromStream(new MemoryStream(Convert.FromBase64String(LogoPngs[chosen])));
            layout.Controls.Add(new PictureBox
            {
                Image = logo,
                SizeMode = PictureBoxSizeMode.AutoSize,
                Margin = new Padding(0, 0, Px(22), 0)
            }, 0, 0);

            var text = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = Padding.Empty
            };
            text.Controls.Add(new Label
            {
                Text = "Process Sniper",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, Px(4)),
                Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.5f, FontStyle.Bold)
            });
            var version = new Label
            {
                Text = Branding.VersionText,
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 0, 0, Px(12))
            };
            // A null value source is passed here, whereas Link passes a function that returns its
            // URL.
            AddCopyMenu(version, null);
            text.Controls.Add(version);
            text.Controls.Add(new Label { Text = "Free software from calvivia.com", AutoSize = true, Margin = new Padding(0, 0, 0, Px(6)) });
            // The first link gets a small bottom gap to separate it from the second; the last link
            // gets none because the Close button's top margin provides the spacing.
            text.Controls.Add(Link("This app's page", Branding.PageUrl, Px(2)));
            text.Controls.Add(Link("More free apps", Branding.HubUrl, 0));
            var close = new Button
            {
                Text = "Close",
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, Px(20), 0, 0)
            };
            close.Click += (s, e) => Close();
            text.Controls.Add(close);
            layout.Controls.Add(text, 1, 0);
            Controls.Add(layout);

            // Close serves as both AcceptButton and CancelButton, so Enter and Escape each close
            // the dialog.
            AcceptButton = close;
            CancelButton = close;

            // Placement waits for Load so that Width and Height already reflect the autosized
            // layout.
            Load += (s, e) => Place(over);
            FormClosing += (s, e) =>
            {
                // Stored as "X,Y", the exact form the regex in Place parses; either value may be
                // negative on monitors left of or above the primary one.
                settings.Set("dialogs", "about_place", Location.X + "," + Location.Y);
                SaveSettings();
            };
            // The logo is disposed only after the form has closed, when the PictureBox no longer
            // paints it.
            FormClosed += (s, e) => logo.Dispose();
        }

        /// <summary>
        /// gap becomes the link's bottom margin in pixels. A click opens url through Branding, and
        /// the copy menu receives a function that returns the same url.
        /// </summary>
        private LinkLabel Link(string text, string url, int gap)
        {
            var link = new LinkLabel
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, gap)
            };
            link.LinkClicked += (s, e) => Branding.OpenWebPage(url);
            AddCopyMenu(link, () => url);
            return link;
        }

        /// <summary>
        /// Kept in a field so that the FormClosed handler can dispose the image the constructor
        /// decoded.
        /// </summary>
        private readonly Image logo;

        private void Place(Form over)
        {
            // Only two integers, each with an optional minus sign and separated by a comma, are
            // accepted; an empty or malformed value falls through to centring.
            var match = Regex.Match(settings.GetStr("dialogs", "about_place", ""), @"^(-?\d+),(-?\d+)$");
            if (match.Success)
            {
                var saved = new Point(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
                // This strip stands in for the title bar: it starts 40 px in and 4 px down, is the
                // form width less 80 px (at least 1) wide, and is 16 px tall. At a width of 400
                // and scale 1 it is 320×16. The saved spot is reused only if some working area
                // overlaps the strip, so the dialog can still be dragged.
                var titleBar = new Rectangle(saved.X + Px(40), saved.Y + Px(4), Math.Max(1, Width - Px(80)), Px(16));
                if (Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(titleBar)))
                {
                    Location = saved;
                    return;
                }
            }
            // For a 0,0 1920×1040 area and a 400×200 form: X = (1920−400)/2 = 760 and Y =
            // (1040−200)/3 = 280. Math.Max keeps both values at zero or above.
            var area = over != null ? over.Bounds : Screen.PrimaryScreen.WorkingArea;
            Location = new Point(
                Math.Max(0, area.X + (area.Width - Width) / 2),
                Math.Max(0, area.Y + (area.Height - Height) / 3));
        }
    }
}
