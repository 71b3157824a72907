/*
 * Hosts the WebBrowser control in a borderless WinForms window whose top row is painted by hand
 * and acts as both caption bar and toolbar, with a tip label under the page. Main writes the
 * browser-emulation registry value first, then builds the form, title panel and browser. It wires
 * mouse and paint handlers that share the captured hoverIdx and the static titleText, and starts
 * the message loop. On Load an EventSink is attached to the control's ActiveX connection point,
 * and it is detached on FormClosed. The first URL is navigated only on Shown, so the sink already
 * sees it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Microsoft.Win32;

// IE 内核查看器（自绘宿主）：
//   * WebBrowser + 顶层 Form；窗体 Load 时通过 COM IConnectionPoint 在 WebBrowser 内部
//     ActiveX 实例上订阅 DWebBrowserEvents2（FileDownload / BeforeNavigate2 / NewWindow3），
//     窗体关闭时断开订阅。
//     安装包类链接（.exe/.msi/.cab/.ocx/.zip/.rar）在 BeforeNavigate2 中取消导航，
//     改为下载到临时目录并提示运行；弹窗 (window.open) 一律转到本窗口打开。
//   * 无原生标题栏（FormBorderStyle=None）；顶部按钮行充当标题栏：可拖动、双击最大化/还原，
//     右侧自绘「最小化 / 最大化 / 关闭」按钮（几何图形自绘），其左侧为后退/前进/刷新。
//   * 程序图标：取系统自带 iexplore.exe 的图标（ExtractAssociatedIcon），
//     用于标题栏左侧和窗体图标。
//   * Load/LocationChanged 时夹紧 MaximizedBounds 为所在显示器工作区；
//     FEATURE_BROWSER_EMULATION(11001, exe 名) 固定为 IE11 内核。

internal static class IEViewer
{
    #region Win32

    /// <summary>
    /// ReleaseCapture together with SendMessage lets a press on the title panel act like a press on
    /// a native caption, so Windows runs its own window-move loop.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// A non-client left-button press with the HTCAPTION hit code is what makes the system treat
    /// the drag as a caption drag.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HTCAPTION = 2;

    #endregion

    #region Theme

    /// <summary>
    /// Bg1 and Bg2 are the two ends of the title bar's horizontal gradient, and Bg1 is also the
    /// form and tip background.
    /// </summary>
    private static readonly Color Bg1    = ColorTranslator.FromHtml("#f7f8fa");
    private static readonly Color Bg2    = ColorTranslator.FromHtml("#eceef3");
    private static readonly Color Txt    = ColorTranslator.FromHtml("#2b2f36");
    private static readonly Color TxtDim = ColorTranslator.FromHtml("#8a90a0");
    private static readonly Color HoverBg      = ColorTranslator.FromHtml("#e3e6ea");
    private static readonly Color CloseHoverBg = ColorTranslator.FromHtml("#e81123");

    #endregion

    #region Layout

    /// <summary>
    /// These indices serve as positions in the array from CalcBtnRects, as the paint order and as
    /// HitTest results, where -1 means no button.
    /// </summary>
    private const int BTN_BACK   = 0;
    private const int BTN_FWD    = 1;
    private const int BTN_REFRESH = 2;
    private const int BTN_MIN    = 3;
    private const int BTN_MAX    = 4;
    private const int BTN_CLOSE  = 5;
    private const int BTN_COUNT  = 6;

    private const int CAP_W = 46;   // 最小化/最大化/关闭宽度
    private const int NAV_W = 40;   // 后退/前进/刷新宽度
    private const int TB_H  = 40;   // 顶栏高度
    private const int NAV_GAP  = 8; // 刷新按钮与最小化按钮之间的间距

    /// <summary>
    /// Lays the buttons out from the right edge leftward, all at y=0 and TB_H high. For width 1280
    /// the X values are: close 1234, max 1188, min 1142, refresh 1094 (the 8 px gap plus 40),
    /// forward 1052 and back 1010 (each 40 plus a 2 px gap). There is no lower clamp, so narrow
    /// widths give negative X.
    /// </summary>
    private static Rectangle[] CalcBtnRects(int width)
    {
        var r = new Rectangle[BTN_COUNT];
        int x = width;
        x -= CAP_W; r[BTN_CLOSE] = new Rectangle(x, 0, CAP_W, TB_H);
        x -= CAP_W; r[BTN_MAX]   = new Rectangle(x, 0, CAP_W, TB_H);
        x -= CAP_W; r[BTN_MIN]   = new Rectangle(x, 0, CAP_W, TB_H);
        x -= NAV_W + NAV_GAP;    r[BTN_REFRESH] = new Rectangle(x, 0, NAV_W, TB_H);
        x -= NAV_W + 2;          r[BTN_FWD]     = new Rectangle(x, 0, NAV_W, TB_H);
        x -= NAV_W + 2;          r[BTN_BACK]    = new Rectangle(x, 0, NAV_W, TB_H);
        return r;
    }

    // 自绘按钮图标（不依赖字体）：
    //   后退 ◀—  / 前进 —▶  / 刷新 ↻  /  最小化 ▬  /  最大化 □  /  关闭 ✕
    private static void DrawGlyph(Graphics g, Pen pen, Brush fill, int idx, Rectangle r, bool maximized)
    {
        // Each glyph is centred on the rectangle's midpoint and stays within about 8 px of it, so
        // it never depends on a font.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int cx = r.X + r.Width  / 2;
        int cy = r.Y + r.Height / 2;
        switch (idx)
        {
            case BTN_BACK: // 向左箭头（与前进镜像）
                g.DrawLine(pen, cx - 5, cy, cx + 6, cy);
                g.DrawLine(pen, cx - 5, cy, cx, cy - 5);
                g.DrawLine(pen, cx - 5, cy, cx, cy + 5);
                break;
            case BTN_FWD: // 向右箭头
                g.DrawLine(pen, cx - 6, cy, cx + 5, cy);
                g.DrawLine(pen, cx + 5, cy, cx, cy - 5);
                g.DrawLine(pen, cx + 5, cy, cx, cy + 5);
                break;
            case BTN_REFRESH: // 圆弧 ↻ + 实心箭头
                // The arc starts at 120° and sweeps 300°, leaving a 60° gap; the filled triangle
                // near the upper-left end of the arc is the arrow head.
                g.DrawArc(pen, cx - 6, cy - 6, 12, 12, 120, 300);
                g.FillPolygon(fill, new Point[] {
                    new Point(cx - 2, cy - 8),
                    new Point(cx - 8, cy - 6),
                    new Point(cx - 3, cy - 2) });
                break;
            case BTN_MIN: // 底部横线
                g.DrawLine(pen, cx - 5, cy + 3, cx + 5, cy + 3);
                break;
            case BTN_MAX:
                if (maximized)
                {
                    // 还原图标：两个重叠方框
                    g.DrawRectangle(pen, cx - 2, cy - 6, 8, 8);
                    g.DrawRectangle(pen, cx - 6, cy - 2, 8, 8);
                }
                else
                {
                    g.DrawRectangle(pen, cx - 5, cy - 5, 10, 10);
                }
                break;
            case BTN_CLOSE: // X
                g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
                g.DrawLine(pen, cx + 5, cy - 5, cx - 5, cy + 5);
                break;
        }
    }

    #endregion

    #region Icon

    // 程序图标：
    //   优先取系统自带 iexplore.exe 的图标（ExtractAssociatedIcon），
    //   否则取本程序自身的图标。
    private static Icon LoadBrowserIcon()
    {
        // Both Program Files roots are tried, with literal paths when the environment variable is
        // missing. Each attempt has its own try, so a failure moves on to the next source. The
        // method returns null when every source fails, and callers test for that.
        string[] roots = new string[] {
            Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files",
            Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)"
        };
        foreach (string root in roots)
        {
            try
            {
                string exe = Path.Combine(root, @"Internet Explorer\iexplore.exe");
                if (File.Exists(exe))
                {
                    Icon ico = Icon.ExtractAssociatedIcon(exe);
                    if (ico != null) return ico;
                }
            }
            catch { }
        }
        try
        {
            Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (ico != null) return ico;
        }
        catch { }
        return null;
    }

    #endregion

    #region DWebBrowserEvents2 COM interface

    /// <summary>
    /// This is a dispatch-only interface: the DispId attributes map the control's Invoke calls to
    /// these three methods.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D")]
    public interface DWebBrowserEvents2
    {
        [DispId(102)]
        void FileDownload(
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool cancel);
        [DispId(250)]
        void BeforeNavigate2(
            [In, MarshalAs(UnmanagedType.IDispatch)] object pDisp,
            [In, MarshalAs(UnmanagedType.Struct)] ref object url,
            [In, MarshalAs(UnmanagedType.Struct)] ref object flags,
            [In, MarshalAs(UnmanagedType.Struct)] ref object targetFrameName,
            [In, MarshalAs(UnmanagedType.Struct)] ref object postData,
            [In, MarshalAs(UnmanagedType.Struct)] ref object headers,
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool cancel);
        [DispId(273)]
        void NewWindow3(
            [In, Out, MarshalAs(UnmanagedType.IDispatch)] ref object ppDisp,
            [In, Out, MarshalAs(UnmanagedType.Bool)] ref bool cancel,
            [In] uint dwFlags,
            [In, MarshalAs(UnmanagedType.BStr)] string bstrUrlContext,
            [In, MarshalAs(UnmanagedType.BStr)] string bstrUrl);
    }

    #endregion

    #region EventSink

    /// <summary>
    /// Keeps wb so popups can be redirected into it, and owner for the wait cursor and as the
    /// parent of message boxes.
    /// </summary>
    private sealed class EventSink : DWebBrowserEvents2
    {
        private readonly WebBrowser wb;
        private readonly Control owner;
        public EventSink(WebBrowser wb, Control owner)
        {
            this.wb = wb;
            this.owner = owner;
        }

        public void FileDownload(ref bool cancel)
        {
            cancel = false;          // 一切下载都不拦
        }

        // 安装包类链接：取消导航，改为下载并提示运行
        public void BeforeNavigate2(
            object pDisp,
            ref object url,
            ref object flags,
            ref object targetFrameName,
            ref object postData,
            ref object headers,
            ref bool cancel)
        {
            // The URL arrives as a boxed VARIANT; null turns into an empty string, which
            // IsInstallerUrl rejects.
            string u = url == null ? string.Empty : url.ToString();
            if (IsInstallerUrl(u))
            {
                // Setting cancel stops the control's own navigation. The download that follows
                // runs synchronously inside this event callback, before it returns to the control.
                cancel = true;
                DownloadAndRun(u);
            }
            // 普通站内导航均正常放行
        }

        public void NewWindow3(
            ref object ppDisp,
            ref bool cancel,
            uint dwFlags,
            string bstrUrlContext,
            string bstrUrl)
        {
            // 弹窗一律转本窗口打开
            cancel = true;
            // An empty bstrUrl means the popup is dropped; otherwise its URL replaces the current
            // page in the same control.
            if (!string.IsNullOrEmpty(bstrUrl))
            {
                try { wb.Navigate(bstrUrl); }
                catch { }
            }
        }

        private static readonly string[] InstallerExt =
            new string[] { ".exe", ".msi", ".cab", ".ocx", ".zip", ".rar" };

        private static bool IsInstallerUrl(string u)
        {
            if (string.IsNullOrEmpty(u)) return false;
            string path;
            try { path = new Uri(u).AbsolutePath; }
            catch { path = u; }
            path = path.ToLowerInvariant();
            foreach (string e in InstallerExt)
                if (path.EndsWith(e)) return true;
            return false;
        }

        private void DownloadAndRun(string u)
        {
            // The file name is the last path segment. A URL ending in "/" gives an empty name, so
            // "setup.exe" is used then, as it is when parsing fails.
            string fname = "setup.exe";
            try { fname = Path.GetFileName(new Uri(u).AbsolutePath); }
            catch { }
            if (string.IsNullOrEmpty(fname)) fname = "setup.exe";

            string dir = Path.Combine(Path.GetTempPath(), "aish-ie-dl");
            // CreateDirectory does nothing if the folder exists. If it fails, the failure is
            // swallowed, and DownloadFile then fails and is reported through the warning box.
            try { Directory.CreateDirectory(dir); } catch { }
            string path = Path.Combine(dir, fname);

            // 自动开始下载，完成后提示是否立即运行
            owner.Cursor = Cursors.WaitCursor;
            try
            {
                using (WebClient wc = new WebClient())
                    wc.DownloadFile(u, path);
            }
            catch (Exception ex)
            {
                // The cursor is reset on both the failure and success paths before any message box
                // is shown.
                owner.Cursor = Cursors.Default;
                MessageBox.Show(owner,
                    "控件安装包下载失败：" + ex.Message +
                    "\n\n您可以在系统浏览器中打开该网址手动下载：\n" + u,
                    "企业办公系统 - IE内核", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            owner.Cursor = Cursors.Default;

            DialogResult r = MessageBox.Show(owner,
                "控件安装包已下载完成：\n" + path + "\n\n是否立即运行安装？（可能需要管理员权限）",
                "企业办公系统 - IE内核",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // The file is started only when the user answers Yes; any other answer leaves it in
            // the temp folder.
            if (r != DialogResult.Yes) return;
            try
            {
                System.Diagnostics.ProcessStartInfo psi =
                    new System.Diagnostics.ProcessStartInfo(path);
                // Shell execution lets files such as .msi or .zip open through their file
                // association, not only .exe. If that throws, a plain Process.Start on the path is
                // tried once more.
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
            }
            catch
            {
                try { System.Diagnostics.Process.Start(path); }
                catch { }
            }
        }
    }

    #endregion

    /// <summary>
    /// Shared between syncNav, which rewrites it, and the title panel's Paint handler, which draws
    /// it.
    /// </summary>
    private static string titleText = "企业办公系统 · IE内核";

    // 无边框窗体：保留 WS_SYSMENU，并在最大化时按工作区夹紧大小。
    private sealed class IeForm : Form
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds the system-menu style bit to the window parameters from base, on top of the
                // borderless style Main sets.
                cp.Style |= 0x00040000; // WS_SYSMENU（无 CAPTION/THICKFRAME 配合 FormBorderStyle.None）
                return cp;
            }
        }
        // 最大化尺寸夹紧到窗体所在显示器的工作区，避免盖住任务栏。
        public void FixMaxBounds()
        {
            try
            {
                // Screen.FromControl picks the monitor that holds the form, and WorkingArea leaves
                // out the taskbar. The call runs on Load and on every LocationChanged, so after a
                // move to another monitor the next maximize fills that monitor.
                MaximizedBounds = Screen.FromControl(this).WorkingArea;
            }
            catch { }
        }
    }

    [STAThread]
    private static void Main(string[] args)
    {
        // FEATURE_BROWSER_EMULATION：按本 exe 文件名固定 IE 文档模式为 11001(IE11)，
        // 避免默认以 IE7 标准渲染页面。
        try
        {
            // The value is keyed only by the exe file name under HKCU, so it needs no elevation,
            // and a renamed exe gets a new entry. It is written before any WebBrowser is created
            // in Main.
            string exe = Path.GetFileName(Application.ExecutablePath);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                if (k != null) k.SetValue(exe, 11001, RegistryValueKind.DWord);
            }
        }
        catch { }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The first command-line argument is the start URL; without one the page is about:blank.
        string url = args.Length > 0 ? args[0] : "about:blank";

        IeForm form = new IeForm();
        form.FormBorderStyle = FormBorderStyle.None;
        form.StartPosition = FormStartPosition.CenterScreen;
        form.Size = new Size(1280, 840);
        form.BackColor = Bg1;
        Icon browserIcon = LoadBrowserIcon();
        if (browserIcon != null) form.Icon = browserIcon;

        // Three rows: the TB_H title bar, the page taking all remaining height, and a 24 px tip
        // strip.
        TableLayoutPanel layout = new TableLayoutPanel();
        layout.Dock = DockStyle.Fill;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, TB_H));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
        form.Controls.Add(layout);

        WebBrowser wb = new WebBrowser();
        wb.ScriptErrorsSuppressed = true;

        // 自绘标题栏（顶部按钮行）
        Panel titlebar = new Panel();
        titlebar.Dock = DockStyle.Fill;
        // Captured by the closures below: MouseMove and MouseLeave set it and repaint only when it
        // changes, and Paint reads it.
        int hoverIdx = -1;

        // Rectangles are recomputed from the current panel width on every call, so hit tests stay
        // correct after a resize without any cached layout.
        Func<Point, int> HitTest = delegate (Point p)
        {
            Rectangle[] rs = CalcBtnRects(titlebar.Width);
            for (int i = 0; i < BTN_COUNT; i++)
                if (rs[i].Contains(p)) return i;
            return -1;
        };

        titlebar.Paint += delegate (object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Math.Max keeps the gradient rectangle at least 1 px wide, because
            // LinearGradientBrush throws on an empty rectangle, for example while the panel has no
            // width yet.
            Rectangle full = new Rectangle(0, 0, Math.Max(1, titlebar.Width), TB_H);
            using (LinearGradientBrush b = new LinearGradientBrush(
                full, Bg1, Bg2, LinearGradientMode.Horizontal))
            {
                g.FillRectangle(b, titlebar.ClientRectangle);
            }
            // 程序图标（IE）
            if (browserIcon != null) g.DrawIcon(browserIcon, new Rectangle(12, 12, 16, 16));

            Rectangle[] rs = CalcBtnRects(titlebar.Width);
            // Text starts at x=34, just right of the 16 px icon drawn at x=12, and ends at the
            // back button. For width 1280 the back button sits at 1010, so avail is 998 and the
            // text box is 964 wide; Math.Max keeps the width at least 10.
            int avail = rs[BTN_BACK].X - 12;   // 后退键左缘 - 左内距
            using (Font tf = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(Txt))
            using (StringFormat ts = new StringFormat())
            {
                ts.LineAlignment = StringAlignment.Center;
                ts.Trimming = StringTrimming.EllipsisCharacter;
                ts.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(titleText, tf, tb,
                    new RectangleF(34, 0, Math.Max(10, avail - 34), TB_H), ts);
            }

            for (int i = 0; i < BTN_COUNT; i++)
            {
                // The disabled state is read live from wb on every paint. Disabled buttons get no
                // hover fill and a dim glyph, and MouseUp checks the same properties again.
                bool disabled = (i == BTN_BACK && !wb.CanGoBack)
                             || (i == BTN_FWD  && !wb.CanGoForward);
                bool hover = (hoverIdx == i && !disabled);
                if (hover)
                {
                    Color bg = (i == BTN_CLOSE) ? CloseHoverBg : HoverBg;
                    using (SolidBrush hb = new SolidBrush(bg))
                        g.FillRectangle(hb, rs[i]);
                }
                // Only the close button changes its glyph colour on hover, turning white over the
                // red fill.
                Color fg = disabled ? TxtDim
                         : (hover && i == BTN_CLOSE) ? Color.White : Txt;

                using (Pen p = new Pen(fg, 1.2f))
                using (SolidBrush fb = new SolidBrush(fg))
                {
                    DrawGlyph(g, p, fb, i, rs[i],
                        form.WindowState == FormWindowState.Maximized);
                }
            }
        };

        titlebar.MouseMove += delegate (object s, MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h != hoverIdx) { hoverIdx = h; titlebar.Invalidate(); }
        };
        titlebar.MouseLeave += delegate
        {
            if (hoverIdx != -1) { hoverIdx = -1; titlebar.Invalidate(); }
        };

        titlebar.MouseDown += delegate (object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A press on a button does not start a drag, so the panel still receives MouseUp.
            // ReleaseCapture frees the mouse capture the panel took on the press, so the caption
            // message can take over.
            if (HitTest(e.Location) >= 0) return;          // 按钮点击，不拖动
            ReleaseCapture();
            SendMessage(form.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        };
        titlebar.MouseUp += delegate (object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            // A button acts on the release position, so a press on one button and a release on
            // another triggers the second one.
            int h = HitTest(e.Location);
            if (h < 0) return;
            switch (h)
            {
                case BTN_BACK:    try { if (wb.CanGoBack)    wb.GoBack(); }    catch { } break;
                case BTN_FWD:     try { if (wb.CanGoForward) wb.GoForward(); } catch { } break;
                case BTN_REFRESH: try { wb.Refresh(); } catch { } break;
                case BTN_MIN:     form.WindowState = FormWindowState.Minimized; break;
                case BTN_MAX:     form.WindowState = (form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized); break;
                case BTN_CLOSE:   form.Close(); break;
            }
        };
        // A double-click on empty title space toggles maximize exactly as the max button does.
        titlebar.MouseDoubleClick += delegate (object s, MouseEventArgs e)
        {
            if (HitTest(e.Location) >= 0) return;
            form.WindowState = (form.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized);
        };

        Panel webHost = new Panel();
        webHost.Dock = DockStyle.Fill;
        webHost.BackColor = Color.White;
        wb.Dock = DockStyle.Fill;
        webHost.Controls.Add(wb);
        Label tip = new Label();
        tip.Dock = DockStyle.Fill;
        tip.BackColor = Bg1;
        tip.ForeColor = TxtDim;
        tip.Font = new Font("Microsoft YaHei UI", 8.5f);
        tip.TextAlign = ContentAlignment.MiddleLeft;
        tip.Padding = new Padding(12, 0, 0, 0);
        tip.Text = "提示：网站要求下载/安装控件时会自动下载安装包并提示安装，安装后点击刷新即可生效";

        layout.Controls.Add(titlebar, 0, 0);
        layout.Controls.Add(webHost, 0, 1);
        layout.Controls.Add(tip, 0, 2);


        // 最大化时夹紧大小（去 CAPTION 后原生最大化不取全工作区）
        EventHandler fix = delegate
        {
            form.FixMaxBounds();
        };
        // The max bounds are set on Load and again on every move.
        form.Load += fix;
        form.LocationChanged += fix;
        form.Resize += delegate
        {
            // Button positions depend on width, and the max glyph depends on WindowState, so every
            // resize repaints the title panel.
            titlebar.Invalidate();   // 布局随调整大小重排（按钮组在右侧）
        };

        // An empty title resets to the default text. A longer one is cut to 30 characters plus
        // "…", so a 45-character title shows its first 30. The repaint also refreshes the back and
        // forward enabled state.
        Action syncNav = delegate
        {
            try
            {
                string t = wb.DocumentTitle;
                titleText = string.IsNullOrEmpty(t)
                    ? "企业办公系统 · IE内核"
                    : "企业办公系统 · " + (t.Length > 30 ? t.Substring(0, 30) + "…" : t);
            }
            catch { }
            titlebar.Invalidate();
        };

        // syncNav runs both when navigation commits and again when the document finishes, so the
        // title and nav buttons are refreshed at both points.
        wb.Navigated += delegate
        {
            syncNav();
        };

        wb.DocumentCompleted += delegate
        {
            syncNav();
        };

        // 窗体 Load 时订阅 WebBrowser 内部 ActiveX 实例上的 DWebBrowserEvents2，关闭时断开。
        EventSink sink = new EventSink(wb, form);
        // cookie and cp are shared between the Load and FormClosed handlers; a cookie of 0 means
        // Advise never succeeded.
        int cookie = 0;
        IConnectionPoint cp = null;
        form.Load += delegate
        {
            try
            {
                // If ActiveXInstance is not a connection-point container, the null reference
                // throws inside the try. cp then stays null, or cookie stays 0, and no sink is
                // attached.
                IConnectionPointContainer cpc = wb.ActiveXInstance as IConnectionPointContainer;
                Guid iid = typeof(DWebBrowserEvents2).GUID;
                cpc.FindConnectionPoint(ref iid, out cp);
                // After Advise the control calls the sink's methods by DispId for every matching
                // event.
                cp.Advise(sink, out cookie);
            }
            catch { }
        };

        form.FormClosed += delegate
        {
            // Unadvise is only attempted when the earlier Advise got a connection point and a
            // cookie.
            if (cp != null && cookie != 0)
            {
                try { cp.Unadvise(cookie); }
                catch { }
            }
        };

        // 窗体显示后再发起导航。
        form.Shown += delegate
        {
            // Navigating on Shown, after Load has attached the sink, means the first navigation
            // already passes through BeforeNavigate2.
            wb.Navigate(url);
        };

        // Application.Run blocks until the form closes, and the closing runs the FormClosed
        // handler that unadvises the sink.
        Application.Run(form);
    }
}
