// Test helpers: a private data folder and the panel stand-in on 127.0.0.1, set up before any test runs.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BradeLix;
using Zalvilia;
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Stand
{
    /// <summary>
    /// The GUID suffix makes each run's root unique, so the cleanup in Start can delete every other
    /// matching folder without touching this one.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zalvilia-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string Data = Path.Combine(Root, "panel"), Reception = Path.Combine(Root, "recepcion");
    /// <summary>
    /// Next(20000) yields 0 to 19999, so the port falls between 20000 and 39999.
    /// </summary>
    public static readonly int Port = 20000 + new Random().Next(20000);
    static Process? panel;

    [ModuleInitializer]
    internal static void Start()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "datos"));
        Environment.SetEnvironmentVariable("ZALVILIA_GATEWAY", $"http://127.0.0.1:{Port}");
        Panel(restart: false);
        foreach (var earlier in Directory.GetDirectories(Path.GetTempPath(), "zalvilia-tests-*")) if (earlier != Root) try { Directory.Delete(earlier, true); } catch (IOException) { }
    }

    /// <summary>Starts (or starts again) the panel stand-in and waits for its activation code.</summary>
    public static string Panel(bool restart = true, int rate = 0)
    {
        if (restart) Stop();
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/panel.py");
        // Only the rate varies between starts; the sample count and size stay fixed.
        panel = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --data \"{Data}\" --port {Port} --sample 2 --sample-mb 9 --rate {rate}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        string? line;
        // Skips output lines until one contains "CG-"; for a line "listo CG-1234 " the return
        // below gives "CG-1234".
        while ((line = panel.StandardOutput.ReadLine()) != null && !line.Contains("CG-")) { }
        var found = line!;
        return found[found.IndexOf("CG-")..].Trim();
    }
    /// <summary>
    /// Waiting after Kill lets the old process exit before the next one takes the same port. Any
    /// exception is ignored, for example when the process has already exited.
    /// </summary>
    public static void Stop() { try { panel?.Kill(); panel?.WaitForExit(); } catch { } }
    /// <summary>
    /// The file is parsed again on every access, so each read sees the panel's current state.
    /// </summary>
    public static JsonElement State => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "estado.json"))).RootElement;
    public static IEnumerable<JsonElement> Reports(string id) => State.GetProperty("reports").EnumerateArray().Where(r => r.GetProperty("id").GetString() == id);
    public static IEnumerable<JsonElement> ReportsFrom(string node) => State.GetProperty("reports").EnumerateArray().Where(r => r.GetProperty("node").GetString() == node);

    /// <summary>A cinema set up afresh on this computer and linked as a new node of the panel, receiving into its own folder.</summary>
    public static NodeCredentials Linked(string name, out CinemaProfile profile, int rate = 0)
    {
        // Deleting the profile's folder means each linked cinema starts with no settings left from
        // an earlier test.
        var local = Path.GetDirectoryName(CinemaProfile.ProfilePath)!;
        if (Directory.Exists(local)) Directory.Delete(local, true);
        profile = new CinemaProfile { CinemaName = name, DefaultFolder = Path.Combine(Root, name) };
        Directory.CreateDirectory(profile.DefaultFolder);
        profile.DestinationVolumeId = ReceptionDisk.Identity(profile.DefaultFolder); profile.Save();
        // Restarts the panel for a fresh code, then activates the profile against it.
        return Wait(Remote.ActivateCode(Panel(rate: rate), profile));
    }
    /// <summary>A copy of the first sample delivery under another id.</summary>
    public static string Copy(string id)
    {
        var from = Path.Combine(Data, "entregas", "muestra-1");
        // Substring drops the source folder and its separator, leaving the relative path. Existing
        // files are overwritten.
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) { var to = Path.Combine(Data, "entregas", id, file.Substring(from.Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(to)!); File.Copy(file, to, true); }
        return id;
    }
    /// <summary>
    /// Invokes the protected OnClick, raising Click as a user's click would.
    /// </summary>
    public static void Click(Control control) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    /// <summary>
    /// Looks only for private instance fields on the object's runtime type.
    /// </summary>
    public static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;
    public static void Set(object target, string name, object? value) => target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(target, value);
    /// <summary>Starts a private async method of the form.</summary>
    public static Task Start(object target, string method) => (Task)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, [])!;
    public static void Run(object target, string method) => Wait(Start(target, method));
    /// <summary>Waits for a task while pumping the window's messages, which its continuations may need.</summary>
    public static T Wait<T>(Task<T> task) { Wait((Task)task); return task.Result; }
    public static void Wait(Task task)
    {
        var clock = Stopwatch.StartNew();
        // Checks every 5 ms for up to two minutes, then GetResult rethrows any exception from the
        // task.
        while (!task.IsCompleted && clock.Elapsed < TimeSpan.FromMinutes(2)) { Application.DoEvents(); Thread.Sleep(5); }
        task.GetAwaiter().GetResult();
    }
}
