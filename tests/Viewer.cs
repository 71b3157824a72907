/*
 * Hosts the program under test: the constructor runs its Main on an STA thread and waits until its
 * window is visible, and later access goes through On, which marshals work to that window's
 * thread. Call builds an event sink and invokes one handler asynchronously while answering any
 * message boxes. Dispose closes the window and waits for Main to return, and Error keeps any
 * exception thrown out of Main.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 在 STA 线程上运行 IEViewer.Main，并通过反射操作它建立的窗体。
sealed class Viewer : IDisposable
{
    public const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// The true argument makes a missing assembly or type throw at load instead of yielding null.
    /// </summary>
    public static readonly Type Program = Type.GetType("IEViewer, IEViewer", true);
    public static readonly Type Sink = Program.GetNestedType("EventSink", Any);

    public readonly Thread Thread;
    public readonly Form Form;
    public Exception Error;
    // 弹出过的消息框：按钮数与消息文字
    public readonly List<(int Buttons, string Text)> Boxes = new List<(int, string)>();

    public Viewer(string url = "about:blank")
    {
        Thread = new Thread(() =>
        {
            try { Program.GetMethod("Main", Any).Invoke(null, new object[] { new[] { url } }); }
            catch (Exception e) { Error = e; }
        });
        // WinForms and the WebBrowser control need a single-threaded apartment.
        Thread.SetApartmentState(ApartmentState.STA);
        Thread.Start();
        // Polls up to 400 × 50 ms (20 s) and stops early if Main has already ended; Error then
        // explains why.
        for (int i = 0; i < 400 && Form == null && Thread.IsAlive; i++)
        {
            Thread.Sleep(50);
            // Only a visible form whose class is nested in the program type counts as its window.
            Form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().DeclaringType == Program && f.Visible);
        }
        Assert.True(Form != null, "window not shown: " + Error);
    }

    /// <summary>
    /// Invoke blocks until f has run on the form thread and then returns its result.
    /// </summary>
    public T On<T>(Func<T> f) => (T)Form.Invoke(f);

    public TableLayoutPanel Layout => On(() => (TableLayoutPanel)Form.Controls[0]);
    public Panel TitleBar => On(() => (Panel)Layout.GetControlFromPosition(0, 0));
    /// <summary>
    /// Row 0 holds the title bar, and the browser is the first child of the row 1 container.
    /// </summary>
    public WebBrowser Browser => On(() => (WebBrowser)Layout.GetControlFromPosition(0, 1).Controls[0]);

    // 调用标题栏自身的鼠标处理（OnMouseMove / OnMouseUp …）
    public void Mouse(string handler, int x, int y) => On<object>(() =>
        typeof(Control).GetMethod(handler, Any).Invoke(TitleBar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) }));

    // 按 Main 的接法用本窗体的 WebBrowser 和窗体建 EventSink，在窗体线程上调用其处理方法；
    // 期间弹出的消息框记入 Boxes，并一律回答“否”。
    public object[] Call(string handler, params object[] args)
    {
        // Created on the form thread through a possibly non-public constructor that takes the
        // browser and the form.
        object sink = On(() => Activator.CreateInstance(Sink, Any, null, new object[] { Browser, Form }, null));
        var done = new ManualResetEventSlim();
        Exception error = null;
        // BeginInvoke keeps this thread free to answer modal boxes; with a blocking call, a box
        // would stall the handler and nothing would answer it.
        Form.BeginInvoke(new Action(() =>
        {
            try { Sink.GetMethod(handler).Invoke(sink, args); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        }));
        var answered = new List<Form>();
        while (!done.Wait(50))
        {
            // Any other visible form is treated as a box, and answered stops a box from being
            // recorded again while it closes.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && !answered.Contains(f));
            if (box == null) continue;
            answered.Add(box);
            box.Invoke(new Action(() =>
            {
                // The text is every string field of the box instance, joined by newlines.
                string text = string.Join("\n", box.GetType().GetFields(Any).Select(f => f.GetValue(box)).OfType<string>());
                Boxes.Add((box.Controls.OfType<Button>().Count(), text));
                // Setting DialogResult closes the modal box so the handler can continue.
                box.DialogResult = DialogResult.No;
            }));
        }
        Assert.Null(error);
        // Returned so tests can read the ref arguments the handler wrote.
        return args;
    }

    public bool Ends(int ms = 10000) => Thread.Join(ms);

    public void Dispose()
    {
        // Closes the window only if Main is still running, without waiting, and then gives Main up
        // to ten seconds to return.
        if (Thread.IsAlive) Form.BeginInvoke(new Action(Form.Close));
        Ends();
    }
}
