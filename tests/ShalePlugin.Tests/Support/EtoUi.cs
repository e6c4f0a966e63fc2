using Eto.Forms;

namespace ShalePlugin.Tests.Support;

/// <summary>
/// One Eto (Gtk) application for the whole test run, its loop on a thread of its own, as Rhino's
/// UI thread; views are built and driven through Run.
/// </summary>
public static class EtoUi
{
    private static readonly Lazy<Application> App = new(Start);

    /// <summary>
    /// Eto keeps its platform per thread, taken on a thread's first look; in Rhino the platform is
    /// there before any plug-in code runs, so here it is set before any test runs.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SetPlatformBeforeAnyTest() => Eto.Platform.Initialize(new Eto.GtkSharp.Platform());

    public static T Run<T>(Func<T> work) => App.Value.Invoke(work);

    public static void Run(Action work) => App.Value.Invoke(work);

    /// <summary>Lets queued UI work (AsyncInvoke, timers) run before the test goes on.</summary>
    public static void Settle(int milliseconds = 100)
    {
        Thread.Sleep(milliseconds);
        Run(() => { });
    }

    /// <summary>
    /// Clicks a card (a Capture tile, the Model tab's "Add selection" row) as the platform does: a
    /// mouse up on the bordered frame around the inner panel that holds its title. Run on the UI thread.
    /// </summary>
    public static void PressCard(Container view, string title)
    {
        var card = view.Children.OfType<Label>().Single(l => l.Text == title).Parents.OfType<Panel>().ElementAt(1);
        ((Control.ICallback)((Eto.ICallbackSource)card).Callback).OnMouseUp(card, new MouseEventArgs(MouseButtons.Primary, Keys.None, Eto.Drawing.PointF.Empty));
    }

    private static Application Start()
    {
        Application app = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            app = new Application(Eto.Platform.Instance);
            app.Initialized += (_, _) => ready.Set();
            app.Run();
        }) { IsBackground = true };
        thread.Start();
        ready.Wait();
        return app;
    }
}
