using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TotalScreenCatcher.Tests;

/// <summary>
/// Runs window code on one UI thread, as the program does, with settings and licence state of the
/// tests' own.
/// </summary>
static class Ui
{
    static readonly BlockingCollection<Action> Work;
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "TotalScreenCatcher.Tests", Guid.NewGuid().ToString("N"));

    static Ui()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Directory.CreateDirectory(Folder);
        // The thread reads a local: a static field would wait for this constructor to end.
        var work = Work = new();
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Run(() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(SectionIcons).TypeHandle));
        FreshLicences();
    }

    public static void Run(Action action)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() => { try { action(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } done.Set(); });
        done.Wait();
        error?.Throw();
    }

    /// <summary>
    /// Neither trial nor licence: the program's own LicenseService, on a new folder, without the
    /// registry mirror.
    /// </summary>
    public static void FreshLicences() => typeof(Licenses).GetField("current", BindingFlags.NonPublic | BindingFlags.Static)!
        .SetValue(null, new LicenseService(Path.Combine(Folder, Guid.NewGuid().ToString("N")), Licenses.PublicKey));

    public static void Trial() { if (!Licenses.Current.Status.CanStart) Licenses.Current.StartTrial(true); }

    public static bool Pump(Func<bool> done, int seconds = 20)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        return done();
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    public static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// With pump, on the UI thread, the windows keep answering what the command asks of them (the
    /// clipboard's owner does).
    /// </summary>
    public static string Shell(string file, string arguments, bool pump = false)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (pump) Pump(() => output.IsCompleted);
        process.WaitForExit();
        return output.Result;
    }

    /// <summary>
    /// From now on each file dialog or message box that opens is handed to answer, once.
    /// </summary>
    public static IDisposable Answer(Action<Form> answer)
    {
        var answered = new HashSet<Form>();
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name is "DialogForm" or "MessageBoxForm").ToArray())
                if (answered.Add(dialog)) answer(dialog);
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// Types the path into Mono's file dialog and accepts it.
    /// </summary>
    public static void SaveAs(Form dialog, string path)
    {
        All(dialog).OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        ((Button)dialog.AcceptButton).PerformClick();
    }

    public static string Message(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box);
}
