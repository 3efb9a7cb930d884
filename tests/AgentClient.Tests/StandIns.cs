using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AgentClient.Tests;

/// <summary>
/// Starts the server stand-in and one printer (127.0.0.12) through their start scripts, and stops
/// them by pid. The API keys it lays in the server's state: Key (tenant "Test Tenant"), DisabledKey.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string Key = "ak_0123456789abcdef0123456789abcdef";
    public const string DisabledKey = "ak_ffffffffffffffffffffffffffffffff";
    public const string Printer = "127.0.0.12";
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeviceSync");
    public static string ConfigText => File.ReadAllText(Path.Combine(DataDir, "config.json"));
    public readonly string Root, State;
    private readonly List<int> _pids = new();

    public StandIns()
    {
        Root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "Program.sln"))) Root = Path.GetDirectoryName(Root)!;
        State = Path.Combine(Path.GetTempPath(), "agentclient-tests-server");
        if (Directory.Exists(State)) Directory.Delete(State, true);
        Directory.CreateDirectory(State);
        File.WriteAllText(Path.Combine(State, "keys.json"),
            $"{{\"{Key}\":{{\"tenant\":\"Test Tenant\"}},\"{DisabledKey}\":{{\"tenant\":\"Old\",\"disabled\":true}}}}");
        File.WriteAllText(Path.Combine(State, "invites.json"), "{\"TEST-0001\":\"Invited Tenant\"}");
        File.WriteAllText(Path.Combine(State, "customers.json"), "[\"CUST-1\"]");
        _pids.Add(Start("stubs/server/start", State));
        _pids.Add(Start("stubs/printer/start", Printer));
    }

    private int Start(string script, string arg)
    {
        var psi = new ProcessStartInfo(Path.Combine(Root, script), arg) { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{script} failed");
        return int.Parse(output.Trim().Split('\n').Last());
    }

    public void Dispose()
    {
        // The stop script also removes the namespace, whose host side DeviceSync.Tests reuses.
        if (_netPrinter) Process.Start(Path.Combine(Root, "stubs/printer/stop"), "10.199.0.2")!.WaitForExit();
        foreach (var pid in _pids)
        {
            try { using var p = Process.GetProcessById(pid); p.Kill(); p.WaitForExit(5000); } catch (ArgumentException) { }
        }
    }

    /// <summary>Requests the server stand-in received on a route, oldest first.</summary>
    public List<string> Requests(string route)
    {
        var path = Path.Combine(State, "requests.jsonl");
        return File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.Contains($"\"route\":\"{route}\"")).ToList()
            : new List<string>();
    }

    public void WriteState(string name, string json) => File.WriteAllText(Path.Combine(State, name), json);

    /// <summary>Empties the shared data folder, then writes config.json when given.</summary>
    public static void ResetData(string? configJson = null)
    {
        if (Directory.Exists(DataDir))
            foreach (var f in Directory.GetFiles(DataDir)) File.Delete(f);
        Directory.CreateDirectory(DataDir);
        if (configJson != null) File.WriteAllText(Path.Combine(DataDir, "config.json"), configJson);
    }

    private bool _netPrinter;

    /// <summary>
    /// Starts, once, a printer on 10.199.0.2 in network namespace "agenttests", for the scans that
    /// take private ranges only (a leftover of an earlier run is stopped first).
    /// </summary>
    public void NetPrinter()
    {
        if (_netPrinter) return;
        Process.Start(Path.Combine(Root, "stubs/printer/stop"), "10.199.0.2")!.WaitForExit();
        Process.Start("ip", "netns delete agenttests")!.WaitForExit(); // a namespace whose state is lost
        Start("stubs/printer/start", "--netns agenttests 10.199.0.2");
        _netPrinter = true;
    }
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

/// <summary>Runs forms on the UI thread and reaches their private members.</summary>
public static class Ui
{
    // One UI thread for all runs, as in the program: Mono's WindowsFormsSynchronizationContext
    // posts every await's continuation to a control made on the first thread that used it. Mono's
    // message loops restore, on return, the context found at their start: it is set first, so
    // awaits after a closed dialog still come back to this thread.
    private static readonly BlockingCollection<Action> Work = new();
    private static readonly Thread UiThread = Start();
    private static ManualResetEventSlim? _last;

    private static Thread Start()
    {
        var thread = new Thread(() =>
        {
            foreach (var run in Work.GetConsumingEnumerable())
            {
                if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                run();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>
    /// On the UI thread: starts the driver, runs the program part (a modal dialog or Main itself),
    /// then pumps messages until the driver ends; the driver's awaits continue inside the loops.
    /// When the driver ends, the forms still open are closed newest first, and a message box left
    /// open fails the run.
    /// </summary>
    public static void Run(Func<Task> driver, Action? program = null)
    {
        // A run that timed out holds the thread: later runs fail at once instead of queueing.
        if (_last != null) Assert.True(_last.Wait(TimeSpan.FromSeconds(5)), "the UI thread is still held by a run that timed out");
        Exception? error = null;
        var finished = _last = new ManualResetEventSlim();
        Work.Add(() =>
        {
            var done = false;
            async void Drive()
            {
                try { await driver(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Reverse().OrderByDescending(f => f.Modal).ToList())
                    {
                        if (f.GetType().Name == "MessageBoxForm")
                            error ??= new Exception("message box left open: " + Dump());
                        await Close(f);
                    }
                }
                catch (Exception ex) { error ??= ex; }
                done = true;
            }
            // The driver starts from a timer tick, inside the message loop the program part runs.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => { timer.Stop(); timer.Dispose(); Drive(); };
            timer.Start();
            try { program?.Invoke(); }
            catch (Exception ex) { error ??= ex; }
            // The loop needs no quit message, which a dialog whose loop has not yet returned takes.
            while (!done) { Application.DoEvents(); Thread.Sleep(10); }
            finished.Set();
        });
        Assert.True(finished.Wait(TimeSpan.FromSeconds(90)), "UI run timed out; open: " + Dump() + "; driver: " + error);
        if (error != null) throw new Exception("driver failed", error);
    }

    /// <summary>
    /// Closes a form and waits until its modal loop, if any, has returned. Under Mono, Visible is
    /// false at once, but the loop returns only on a later message; a window closed under a
    /// dialog whose loop still runs loses its quit message to that loop and its Run never ends.
    /// </summary>
    public static Task Close(Form f)
    {
        f.Close();
        return Until(() => !f.Modal, 5000);
    }

    /// <summary>The open forms, with a message box's text.</summary>
    public static string Dump() => string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + " " + f.Text +
        string.Concat(f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(x => x.Name == "msgbox_text").Select(x => ": " + x.GetValue(f)))));

    public static async Task<T> WaitFor<T>(Func<T?> probe, int timeoutMs = 30000) where T : class
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            var value = probe();
            if (value != null) return value;
            if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    public static Task Until(Func<bool> condition, int timeoutMs = 30000) =>
        WaitFor(() => condition() ? "" : null, timeoutMs);

    public static Task<T> Open<T>() where T : Form => WaitFor(() => Application.OpenForms.OfType<T>().FirstOrDefault());

    /// <summary>
    /// Closes the main window that Main opens, once its message loop runs: a close that comes while
    /// Mono still shows the window is lost, and Application.Run never returns.
    /// </summary>
    public static async Task CloseMain()
    {
        var main = await Open<Agent.Client.MainForm>();
        await Until(() => main.Visible);
        await Task.Delay(500);
        main.Close();
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>Calls an event handler as a click would.</summary>
    public static void Click(object target, string handler) =>
        target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, new object?[] { null, EventArgs.Empty });

    public static void Main() => typeof(Agent.Client.DevicePoller).Assembly.EntryPoint!.Invoke(null, null);
}
