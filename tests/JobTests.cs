/*
 * Drives the viewer program end to end through the Viewer helper. Each test starts its Main on a
 * separate thread, then reads the window on the form thread, feeds synthetic or real mouse input,
 * or calls private members and event-sink handlers by reflection and checks the arguments those
 * handlers write back. The download tests pair this with the local Server, whose request counter
 * shows whether a handler fetched anything, and read the message boxes that Viewer records.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class JobTests
{
    // 无边框 1280×840 窗口、IE11 注册表值、图标、关闭按钮变红并结束 Main
    [Fact]
    public void StartBuildsWindowAndCloseButtonEndsMain()
    {
        using (var v = new Viewer("http://127.0.0.1:9/"))
        {
            Assert.Equal(FormBorderStyle.None, v.On(() => v.Form.FormBorderStyle));
            Assert.Equal(new Size(1280, 840), v.On(() => v.Form.Size));
            Assert.NotNull(v.Browser);
            Assert.StartsWith("提示：", v.On(() => v.Layout.GetControlFromPosition(0, 2).Text));

            // The emulation value is keyed by the running executable's file name, so it is read
            // under that name from the per-user key.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                Assert.Equal(11001, k.GetValue(Path.GetFileName(Application.ExecutablePath)));

            // A fresh Form supplies the default icon to compare against.
            using (var plain = new Form())
                Assert.NotSame(plain.Icon, v.On(() => v.Form.Icon));   // 不是默认图标

            Panel bar = v.TitleBar;
            int w = v.On(() => bar.Width);
            // For width w the close rectangle spans w-46 to w (see the button test), so x = w-23,
            // y = 20 is its centre; hovering there before the snapshot makes the pixel at w-3, 3
            // fall inside the highlighted button.
            v.Mouse("OnMouseMove", w - 23, 20);
            Bitmap shot = v.On(() =>
            {
                var b = new Bitmap(bar.Width, bar.Height);
                bar.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                return b;
            });
            Assert.Equal(Color.FromArgb(0xe8, 0x11, 0x23).ToArgb(), shot.GetPixel(w - 3, 3).ToArgb());
            Assert.NotEqual(shot.GetPixel(14, 30), shot.GetPixel(14, 14));   // 标题栏左侧画了图标

            // Releasing over the same spot acts as the click, so Main must return within Ends' ten
            // seconds with no exception recorded.
            v.Mouse("OnMouseUp", w - 23, 20);
            Assert.True(v.Ends(), "close button did not end Main");
            Assert.Null(v.Error);
        }
    }

    // 按钮位置
    [Fact]
    public void ButtonRectsLineUpFromTheRight()
    {
        var r = (Rectangle[])Viewer.Program.GetMethod("CalcBtnRects", Viewer.Any).Invoke(null, new object[] { 1000 });
        // For width 1000, close ends exactly at the edge (954+46) and the caption buttons touch
        // (862+46=908, 908+46=954). The navigation buttons have 2-pixel gaps (770 to 772, 812 to
        // 814), and refresh ends at 854, which leaves 8 pixels before minimize.
        int[] xs = { 730, 772, 814, 862, 908, 954 };   // 后退 前进 刷新 最小化 最大化 关闭
        int[] ws = { 40, 40, 40, 46, 46, 46 };
        for (int i = 0; i < 6; i++)
            Assert.Equal(new Rectangle(xs[i], 0, ws[i], 40), r[i]);
    }

    // 拖动标题栏空白处移动窗口，双击后程序仍在运行
    [Fact]
    public void DragMovesWindowAndDoubleClickKeepsItRunning()
    {
        using (var v = new Viewer())
        {
            Point from = v.On(() => v.Form.Location);
            // In the 1280-wide window the buttons start at x 1010, so 300, 15 is empty title bar.
            Point p = v.On(() => v.TitleBar.PointToScreen(new Point(300, 15)));
            // Real pointer events are sent, with pauses between press, move and release.
            Xdotool($"mousemove {p.X} {p.Y} mousedown 1 sleep 0.3 mousemove {p.X + 100} {p.Y + 60} sleep 0.3 mouseup 1");
            Point to = from;
            // The move lands asynchronously, so the location is polled up to 40 times at 50 ms (2
            // s) until it changes.
            for (int i = 0; i < 40 && to == from; i++) { Thread.Sleep(50); to = v.On(() => v.Form.Location); }
            Assert.Equal(new Point(from.X + 100, from.Y + 60), to);

            Xdotool("click --repeat 2 --delay 80 1");
            Thread.Sleep(1000);
            Assert.True(v.Thread.IsAlive, "program ended: " + v.Error);
            Assert.True(v.On(() => v.Form.Visible));
        }
    }

    static void Xdotool(string args)
    {
        // Waiting for the process means all events have been sent before the test goes on.
        using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false }))
            p.WaitForExit();
    }

    // 安装包链接被取消、下载到 <temp>/aish-ie-dl/ 并提示运行
    [Fact]
    public void InstallerLinkIsDownloadedAndOffered()
    {
        byte[] body = { 0x4d, 0x5a, 1, 2, 3, 4 };
        // The unique upper-case .MSI name stops files from earlier runs from satisfying the check,
        // and it exercises the case-insensitive extension rule.
        string name = "Setup-" + Guid.NewGuid().ToString("N") + ".MSI";
        string saved = Path.Combine(Path.GetTempPath(), "aish-ie-dl", name);
        using (var server = new Server(body))
        using (var v = new Viewer())
        {
            // Arguments follow BeforeNavigate2's order and index 6 is Cancel. Reflection copies
            // the handler's ref writes back into the array, so true means the navigation was
            // stopped.
            object[] a = v.Call("BeforeNavigate2", null, server.Url + "pkg/" + name, null, null, null, null, false);
            Assert.Equal(true, a[6]);
            Assert.Equal(body, File.ReadAllBytes(saved));
            // Exactly one two-button box must name the saved path; Viewer answers it No, so
            // nothing is run.
            var box = Assert.Single(v.Boxes);
            Assert.Equal(2, box.Buttons);   // 是 / 否
            Assert.Contains(saved, box.Text);
            // Removes the download so repeated runs leave no files behind.
            File.Delete(saved);
        }
    }

    // 普通网页放行；下载失败时警告并带上网址，不留文件
    [Fact]
    public void PlainPagePassesAndFailedDownloadWarns()
    {
        // With no body, every request gets 404, so any download fails.
        using (var server = new Server(null))
        using (var v = new Viewer())
        {
            object[] a = v.Call("BeforeNavigate2", null, server.Url + "index.html", null, null, null, null, false);
            Assert.Equal(false, a[6]);
            Assert.Empty(v.Boxes);
            // Zero requests shows the page was left to the browser and not fetched by the handler.
            Assert.Equal(0, server.Requests);

            string url = server.Url + "missing-" + Guid.NewGuid().ToString("N") + ".zip";
            // The .zip path is cancelled and fetched, gets 404, and must produce a one-button
            // warning naming the URL.
            a = v.Call("BeforeNavigate2", null, url, null, null, null, null, false);
            Assert.Equal(true, a[6]);
            Assert.Equal(1, server.Requests);
            var box = Assert.Single(v.Boxes);
            Assert.Equal(1, box.Buttons);   // 确定
            Assert.Contains(url, box.Text);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "aish-ie-dl", Path.GetFileName(url))));
        }
    }

    // 安装包链接的判定规则：只看路径的扩展名，不分大小写
    [Fact]
    public void InstallerUrlRule()
    {
        Func<string, bool> isInstaller = u =>
            (bool)Viewer.Sink.GetMethod("IsInstallerUrl", Viewer.Any).Invoke(null, new object[] { u });
        // Query and fragment are ignored, so Tool.Rar and x.ocx match; an extension inside the
        // query, or followed by another extension, does not match, and an empty string is
        // rejected.
        Assert.True(isInstaller("http://h/a/Tool.Rar?v=2"));
        Assert.True(isInstaller("http://h/x.ocx#top"));
        Assert.False(isInstaller("http://h/get?file=a.exe"));
        Assert.False(isInstaller("http://h/a.exe.html"));
        Assert.False(isInstaller(""));
    }

    // 弹窗取消（转本窗口），下载从不取消
    [Fact]
    public void PopupIsCancelledAndDownloadsPass()
    {
        using (var v = new Viewer())
        {
            // Cancel is index 1 of the NewWindow3 arguments and must come back true; the URL is
            // the last argument.
            Assert.Equal(true, v.Call("NewWindow3", null, false, 0u, "", "http://127.0.0.1:9/popup.html")[1]);
            // The single ref argument starts true and must come back false.
            Assert.Equal(false, v.Call("FileDownload", true)[0]);
        }
    }

    // 127.0.0.1 上的 HttpListener：有 body 时对任何路径返回它，否则 404
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        /// <summary>
        /// Incremented on the server thread with Interlocked and read by the test thread.
        /// </summary>
        public int Requests;

        public Server(byte[] body)
        {
            // Binding port 0 lets the OS choose a free loopback port, which is released so
            // HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a request arrives. Once Dispose closes the listener this
                        // throws, and the empty catch ends the background thread.
                        HttpListenerContext c = listener.GetContext();
                        Interlocked.Increment(ref Requests);
                        if (body == null) c.Response.StatusCode = 404;
                        else c.Response.OutputStream.Write(body, 0, body.Length);
                        // Close sends the status or body and ends the response.
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();
    }
}
