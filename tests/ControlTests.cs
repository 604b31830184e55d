/*
 * Tests the remote-order agent. The first test goes through the form: it drops an order file for
 * the panel, raises the polling timer's Tick and waits for the answer to appear in the panel
 * state. The remaining tests build a ControlAgent directly. Its send function records every body
 * in sent and always answers with the current command JSON. A settable now acts as the clock, and
 * both retry and inspect count their calls in runs.
 */
using System.Net.Http;
using System.Text.Json;
using BradeLix;
using Zalvilia;

/// <summary>Remote orders and automatic retries: through the receiver's wiring, then the agent's rules.</summary>
public class ControlTests
{
    [Fact]
    public void AnOrderQueuedAtThePanelIsRunOnceByTheMinuteTimerAndAnswered()
    {
        Stand.Linked("ordenes", out var profile);
        profile.LastAutomaticCheckUtc = DateTimeOffset.UtcNow; profile.Save();
        var id = "diagnostico-" + Guid.NewGuid().ToString("N");
        // The order file is named by its id inside the linked cinema's orders folder and asks for
        // a diagnostic.
        File.WriteAllText(Path.Combine(Stand.Data, "ordenes", id + ".json"), "{\"kind\":\"diagnostic\"}");
        using var form = new ReceiverForm(profile);
        // OnTick is not public, so reflection invokes it to raise Tick without waiting a minute.
        // The handler ticks the agent because credentials are set.
        typeof(System.Windows.Forms.Timer).GetMethod("OnTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(Stand.Get<System.Windows.Forms.Timer>(form, "polling"), [EventArgs.Empty]);
        bool Answered() => Stand.State.GetProperty("results").TryGetProperty(id, out var r) && r.GetProperty("status").GetString() == "completed";
        // The agent's work resumes on the window's context, so DoEvents pumps messages until the
        // result is completed or 30 seconds pass.
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); !Answered() && clock.Elapsed < TimeSpan.FromSeconds(30);) Application.DoEvents();
        // The diagnostic answer built by Inspect includes the cinema name and the linked state.
        Assert.Contains("· ordenes · Vinculado", Stand.State.GetProperty("results").GetProperty(id).GetProperty("result").GetString());
    }

    DateTimeOffset now = DateTimeOffset.Parse("2026-12-14T10:00:00Z");
    readonly List<JsonElement> sent = [];
    /// <summary>
    /// The JSON null means the panel has no order until Order replaces it.
    /// </summary>
    string command = "null";
    int runs;
    readonly string folder = Path.Combine(Stand.Root, "agente-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Arguments in order: folder, send, busy (always false), retry, inspect, log (ignored), clock
    /// and classifier.
    /// </summary>
    ControlAgent Agent(Func<RecoveryTicket, Task<ControlResult>>? retry = null) => new(folder,
        body => { sent.Add(JsonSerializer.SerializeToElement(body)); return Task.FromResult(JsonDocument.Parse("{\"command\":" + command + "}").RootElement); },
        () => false, retry ?? (_ => { runs++; return Task.FromResult(ControlResult.Done("reintentada")); }), _ => { runs++; return Task.FromResult(ControlResult.Done("hecho")); }, _ => { }, () => now, e => FailureInfo.From(e).Code);
    /// <summary>
    /// Every order has generation 1. Negative minutes give an order that has already expired.
    /// </summary>
    void Order(string id, string kind, string delivery = "", int minutes = 60) => command = JsonSerializer.Serialize(new { id, kind, deliveryId = delivery, generation = 1, expires = now.AddMinutes(minutes) });
    IEnumerable<string?> Results(string id) => sent.Where(s => s.TryGetProperty("id", out var i) && i.GetString() == id).Select(s => s.GetProperty("status").GetString());

    [Fact]
    public void ARepeatedOrderOnlyResendsItsResult()
    {
        var agent = Agent();
        Order("o1", "refresh");
        // The panel hands back the same order on both ticks. The agent must run it once and only
        // resend its stored result.
        agent.Tick(force: true).Wait(); agent.Tick(force: true).Wait();
        Assert.Equal(1, runs);
        // The statuses are accepted and completed, then completed again on the second tick.
        Assert.Equal(["accepted", "completed", "completed"], Results("o1"));
    }

    [Fact]
    public void ExpiredOrdersAndRetriesOfAnotherDeliveryAreObsolete()
    {
        var agent = Agent();
        Order("vencida", "diagnostic", minutes: -1);
        agent.Tick(force: true).Wait();
        // Failure records a recovery ticket for muestra-1, generation 1. A retry order for
        // muestra-2 does not match it and is obsolete without running.
        agent.Failure("muestra-1", 1, folder, "C6213DC3", "HTTP_503");
        Order("otra", "retry", "muestra-2");
        agent.Tick(force: true).Wait();
        Assert.Equal(0, runs);
        Assert.Equal(["obsolete"], Results("vencida"));
        Assert.Equal("obsolete", Results("otra").Last());
        Order("esta", "retry", "muestra-1");
        agent.Tick(force: true).Wait();
        Assert.Equal(1, runs);
    }

    [Fact]
    public void AnOrderInterruptedByARestartIsReportedFailedAndNotRunAgain()
    {
        Directory.CreateDirectory(folder);
        // A receipt stuck at accepted stands for an order whose run never finished. The test
        // expects two failed results and no run.
        File.WriteAllText(Path.Combine(folder, "control-remoto.json"), "{\"receipts\":[{\"id\":\"o9\",\"status\":\"accepted\",\"sent\":true}]}");
        var agent = Agent();
        Order("o9", "refresh");
        agent.Tick(force: true).Wait();
        Assert.Equal(0, runs);
        Assert.Equal(["failed", "failed"], Results("o9"));
    }

    [Fact]
    public void RecoverableFailuresAreRetriedAfterOneFiveAndFifteenMinutesThenWait()
    {
        // Every retry throws an HTTP 503, which the classifier turns into HTTP_503.
        var agent = Agent(_ => { runs++; throw new HttpRequestException("Response status code does not indicate success: 503 (Service Unavailable)."); });
        agent.Failure("muestra-1", 1, folder, "C6213DC3", "NETWORK_ERROR");
        // A Tick without force only acts once now reaches NextAt. The next gap grows from 1 to 5
        // to 15 minutes.
        foreach (var minutes in new[] { 1, 5, 15 })
        {
            Assert.Equal(now.AddMinutes(minutes), agent.Recovery!.NextAt);
            now = now.AddMinutes(minutes);
            agent.Tick().Wait();
        }
        // After the third attempt NextAt is null, and the code follows the latest failure.
        Assert.Equal((3, 3, (DateTimeOffset?)null, "HTTP_503"), (runs, agent.Recovery!.Attempts, agent.Recovery.NextAt, agent.Recovery.Code));
        // An integrity failure gets no next retry time.
        agent.Failure("muestra-2", 1, folder, "C6213DC3", "INTEGRITY_MISMATCH");
        Assert.Null(agent.Recovery.NextAt);
    }
}
