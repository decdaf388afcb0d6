/*
 * a base window for the program's dialogs: the constructor fixes a display scale once from the
 * DPI, and Px converts design pixels with it for the sizes a subclass sets. RestorePlace reads the
 * bounds saved under the place key and SetPlace writes them back to the shared settings, so a
 * subclass sets MinimumSize before RestorePlace and calls SetPlace, then SaveSettings, when
 * closing. The static copy menus attach to any tool strip item or control
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TrayProcessSniper {
  // a window that scales with the display's DPI and remembers where it was
  // placed, under its own key in the "dialogs" section of the settings
  internal class PlacedForm : Form {
    protected readonly Settings settings;
    private readonly string place;
    private readonly float scale;

    public PlacedForm(Settings settings, string place, string title) {
      this.settings = settings;
      this.place = place;
      // rounded to quarter steps, never below 1
      using (var graphics = CreateGraphics()) {
        // at 144 DPI, 144 / 96 * 4 = 6 gives 1.5; at 110 DPI, 4.58 rounds to 5, giving 1.25
        scale = Math.Max(1f, (float)Math.Round(graphics.DpiX / 96f * 4f) / 4f);
      }
      Text = App.WindowTitle("Process Sniper: " + title, App.IsAdministrator);
      Font = SystemFonts.MessageBoxFont;
      try {
        // a missing or unreadable icon file hides the icon rather than failing the window
        if (File.Exists(App.IconPath)) Icon = new Icon(App.IconPath); else ShowIcon = false;
      } catch (Exception) {
        ShowIcon = false;
      }
      KeyPreview = true;
      // Manual lets the bounds set by RestorePlace stand instead of a system-chosen position
      StartPosition = FormStartPosition.Manual;
    }

    protected int Px(int value) {
      return (int)Math.Round(value * scale);
    }

    protected float DisplayScale {
      get { return scale; }
    }

    // a right click offers to copy the item's text, or what text returns
    public static void AddCopyMenu(ToolStripItem item, Func<string> text = null) {
      // the default reads the text at click time, so later changes to it are copied
      text = text ?? (() => item.Text);
      item.MouseUp += (s, e) => {
        if (e.Button != MouseButtons.Right) return;
        ShowCopyMenu(text());
      };
    }

    public static void AddCopyMenu(Control control, Func<string> text = null) {
      text = text ?? (() => control.Text);
      control.MouseUp += (s, e) => {
        if (e.Button != MouseButtons.Right) return;
        ShowCopyMenu(text());
      };
    }

    private static void ShowCopyMenu(string text) {
      var menu = new ContextMenuStrip();
      // Copy is disabled for empty text, which Clipboard.SetText would refuse
      menu.Items.Add("Copy", null, (s, e) => Clipboard.SetText(text)).Enabled = text != "";
      // disposal waits for the next message so the menu isn't disposed inside its own Closed event
      menu.Closed += (s, e) => menu.BeginInvoke(new Action(menu.Dispose));
      menu.Show(Cursor.Position);
    }

    protected Control StructuralRule(DockStyle dock) {
      return new Panel { Dock = dock, Height = Px(2), BackColor = SystemColors.ControlDark };
    }

    // the saved place is used only when its title bar is still on a screen,
    // otherwise the window is centred on the primary screen
    protected void RestorePlace(int width, int height) {
      // width and height are clamped to MinimumSize, so it must be set before this call;
      // int.MinValue for x or y marks a place never saved
      var bounds = new Rectangle(
        settings.GetInt("dialogs", place + "_x", int.MinValue, -100000, 100000),
        settings.GetInt("dialogs", place + "_y", int.MinValue, -100000, 100000),
        settings.GetInt("dialogs", place + "_width", width, MinimumSize.Width, 20000),
        settings.GetInt("dialogs", place + "_height", height, MinimumSize.Height, 20000));
      // a strip inset from the window's top edge: at scale 1 a window at x 100 and 800 wide gives
      // a strip from x 140, 720 wide and 16 high
      var titleBar = new Rectangle(bounds.X + Px(40), bounds.Y + Px(4), Math.Max(1, bounds.Width - Px(80)), Px(16));
      if (bounds.X != int.MinValue && bounds.Y != int.MinValue && Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(titleBar))) {
        Bounds = bounds;
      } else {
        var area = Screen.PrimaryScreen.WorkingArea;
        // centres the saved or default size: a 1920-wide area and a 1100-wide window give x =
        // area.X + 410
        Bounds = new Rectangle(area.X + (area.Width - bounds.Width) / 2, area.Y + (area.Height - bounds.Height) / 2, bounds.Width, bounds.Height);
      }
      // maximizing after setting Bounds keeps the saved normal size for when the window is
      // restored
      if (settings.GetBool("dialogs", place + "_maximized", false)) WindowState = FormWindowState.Maximized;
    }

    protected void SetPlace() {
      // a maximized or minimized window stores its normal bounds, so the next restore gets a
      // usable size
      var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
      settings.SetInt("dialogs", place + "_x", bounds.X);
      settings.SetInt("dialogs", place + "_y", bounds.Y);
      settings.SetInt("dialogs", place + "_width", bounds.Width);
      settings.SetInt("dialogs", place + "_height", bounds.Height);
      settings.SetBool("dialogs", place + "_maximized", WindowState == FormWindowState.Maximized);
    }

    protected void SaveSettings() {
      settings.SaveLater();
    }
  }
}
