using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AgentClient.Tests;

/// <summary>
/// Starts the server stand-in and one printer (127.0.0.2) through their start scripts, and stops
/// them by pid. The API keys it lays in the server's state: Key (tenant "Test Tenant"), DisabledKey.
/// </summary>
public sealed class StandIns : IDisposable
{
    public const string Key = "ak_0123456789abcdef0123456789abcdef";
    public const string DisabledKey = "ak_ffffffffffffffffffffffffffffffff";
    public const string Printer = "127.0.0.12";
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DeviceSync");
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
}

[CollectionDefinition("stand-ins")]
public class StandInsCollection : ICollectionFixture<StandIns> { }

/// <summary>Runs forms on a UI thread of their own and reaches their private members.</summary>
public static class Ui
{
    /// <summary>
    /// On a new STA thread with a message loop: starts the driver, then runs the program part (a
    /// modal dialog or Main itself); the driver's awaits continue inside that loop.
    /// </summary>
    public static void Run(Func<Task> driver, Action? program = null)
    {
        Exception? error = null;
        var thread = new Thread(() =>
        {
            var done = false;
            var context = new ApplicationContext();
            async void Drive()
            {
                try { await driver(); }
                catch (Exception ex) { error = ex; foreach (var f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); }
                finally { done = true; if (program == null) context.ExitThread(); }
            }
            // The driver starts from a timer tick, inside the message loop that the program part runs.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) => { timer.Stop(); Drive(); };
            timer.Start();
            if (program != null) program();
            else Application.Run(context);
            while (!done) { Application.DoEvents(); Thread.Sleep(10); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromSeconds(90)), "UI run timed out");
        if (error != null) throw new Exception("driver failed", error);
    }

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

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    /// <summary>Calls an event handler as a click would.</summary>
    public static void Click(object target, string handler) =>
        target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, new object?[] { null, EventArgs.Empty });

    public static void Main() => typeof(Agent.Client.DevicePoller).Assembly.EntryPoint!.Invoke(null, null);
}
