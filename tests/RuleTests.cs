/*
 * Tests the rules below the window: manifest validation, resuming from the checkpoint, MD5 and DCP
 * checks, free space, the report queue, the daily schedule and failure codes. Most tests call
 * Receiver.Download directly against a linked panel, then classify what it throws with
 * FailureInfo.From. Interrupted is a helper that leaves a download paused after at least one
 * confirmed block, and the resume tests start from that state.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using BradeLix;
using Zalvilia;

/// <summary>The rules beneath what the receiver does: manifests, resuming, integrity, reports, the daily check and failure codes.</summary>
public class RuleTests
{
    /// <summary>
    /// Receiver.Download sends progress from worker threads and limits how often it reports, so the
    /// cancel lands at the first report after the checkpoint exists. That may be more than one
    /// block in.
    /// </summary>
    sealed class CancelAfterFirstBlock(CancellationTokenSource cancel, string checkpoint) : IProgress<Update> { public void Report(Update value) { if (File.Exists(checkpoint)) cancel.Cancel(); } }
    /// <summary>
    /// The default file passes validation: a nested relative name, 32 hex digits in mixed case, an
    /// http address and a non-negative size.
    /// </summary>
    static DeliveryFile File1(string name = "DCP/video.mxf", string md5 = "0123456789abcdef0123456789ABCDEF", string url = "http://127.0.0.1/a", long size = 1) => new() { Filename = name, Md5 = md5, Downloadurl = url, Filesize = size };
    static Delivery Manifest(NodeCredentials c, string id) => Stand.Wait(Remote.Manifest(c, Stand.Wait(Remote.List(c)).First(d => d.Id == id), default));

    [Theory]
    [InlineData("/etc/passwd")] [InlineData("DCP/../../fuera.mxf")] [InlineData("C:video.mxf")] [InlineData("")]
    public void UnsafeNamesAreRefused(string name) => Assert.Throws<InvalidDataException>(() => Receiver.ValidateDelivery(new Delivery { Id = "x", Files = [File1(name)] }));

    [Fact]
    public void IncompleteOrRepeatedFilesAreRefused()
    {
        var safe = new Delivery { Id = "x", Files = [File1()] };
        Assert.Same(safe, Receiver.ValidateDelivery(safe));
        // In order, these fail for: no files, an MD5 that is not 32 hex digits, an ftp scheme, a
        // negative size, and a second name equal to the first apart from case.
        foreach (var files in new[] { new List<DeliveryFile>(), [File1(md5: "abc")], [File1(url: "ftp://127.0.0.1/a")], [File1(size: -1)], [File1(), File1("dcp/VIDEO.mxf")] })
            Assert.Throws<InvalidDataException>(() => Receiver.ValidateDelivery(new Delivery { Id = "x", Files = files }));
    }

    /// <summary>A download paused right after its first confirmed block.</summary>
    static (CinemaProfile, Delivery, string) Interrupted(string name, string id)
    {
        var manifest = Manifest(Stand.Linked(name, out var profile, rate: 4 << 20), id);
        var destination = Receiver.Destination(manifest, profile.DefaultFolder);
        using var cancel = new CancellationTokenSource();
        // The cancel surfaces as an OperationCanceledException. The .part files and the checkpoint
        // stay in the destination.
        Assert.ThrowsAny<OperationCanceledException>(() => Stand.Wait(Receiver.Download(manifest, profile.DefaultFolder, 1, new CancelAfterFirstBlock(cancel, Path.Combine(destination, ".recepcion.zalvilia.json")), cancel.Token)));
        return (profile, manifest, destination);
    }

    [Fact]
    public void ResumeFetchesOnlyMissingBlocksAndRefusesProgressThatIsNotThis()
    {
        var (profile, manifest, destination) = Interrupted("reanudar", "muestra-1");
        // The copy differs only in its first file's size. That changes the SHA-256 signature
        // stored in the checkpoint, so Download refuses to resume with RESUME_CONFLICT.
        var changed = JsonSerializer.Deserialize<Delivery>(JsonSerializer.Serialize(manifest))!; changed.Files[0].Filesize++;
        var conflict = Assert.ThrowsAny<Exception>(() => Stand.Wait(Receiver.Download(changed, profile.DefaultFolder, 1, new Progress<Update>(), default)));
        Assert.Equal("RESUME_CONFLICT", FailureInfo.From(conflict).Code);
        // SessionBytes counts only the bytes fetched in this run. It stays below the total because
        // blocks already confirmed are not requested again.
        var result = Stand.Wait(Receiver.Download(manifest, profile.DefaultFolder, 2, new Progress<Update>(), default));
        Assert.InRange(result.SessionBytes, 1, result.TotalBytes - 1);
        // The checkpoint is deleted once every file and the DCP check pass.
        Assert.False(File.Exists(Path.Combine(destination, ".recepcion.zalvilia.json")));
    }

    [Fact]
    public void MissingPartialFileIsAResumeConflict()
    {
        var (profile, manifest, destination) = Interrupted("parcial", "muestra-2");
        // The checkpoint still lists confirmed blocks but the .part files are gone, which makes
        // Download throw "Archivo parcial ausente".
        foreach (var part in Directory.GetFiles(destination, "*.part", SearchOption.AllDirectories)) File.Delete(part);
        var error = Assert.ThrowsAny<Exception>(() => Stand.Wait(Receiver.Download(manifest, profile.DefaultFolder, 1, new Progress<Update>(), default)));
        Assert.Contains("parcial ausente", error.Message);
    }

    [Fact]
    public void AFileThatDiffersFromItsMd5IsFetchedAgain()
    {
        var c = Stand.Linked("md5", out var profile);
        var id = Stand.Copy("md5-" + Guid.NewGuid().ToString("N"));
        var manifest = Manifest(c, id);
        var audio = Path.Combine(Stand.Data, "entregas", id, "MUESTRA_1", "audio.mxf");
        var original = File.ReadAllBytes(audio);
        // Zeroing the source keeps its length, so every block downloads but the MD5 check fails.
        // That file's blocks are then removed from the checkpoint, and the second run fetches it
        // again and verifies 3 assets.
        File.WriteAllBytes(audio, new byte[original.Length]);
        var error = Assert.ThrowsAny<Exception>(() => Stand.Wait(Receiver.Download(manifest, profile.DefaultFolder, 4, new Progress<Update>(), default)));
        Assert.Equal("INTEGRITY_MISMATCH", FailureInfo.From(error).Code);
        File.WriteAllBytes(audio, original);
        Assert.Equal(3, Stand.Wait(Receiver.Download(manifest, profile.DefaultFolder, 4, new Progress<Update>(), default)).VerifiedAssets);
    }

    [Fact]
    public void APanelThatStopsMidBlockIsARecoverableNetworkError()
    {
        var c = Stand.Linked("cortado", out var profile, rate: 1 << 20);
        var manifest = Manifest(c, "muestra-1");
        // Started without waiting. After 1.5 seconds the panel stops mid-block, and the short read
        // becomes an IOException that must classify as recoverable.
        var download = Receiver.Download(manifest, profile.DefaultFolder, 1, new Progress<Update>(), default);
        Thread.Sleep(1500);
        Stand.Stop();
        var error = Assert.ThrowsAny<Exception>(() => Stand.Wait(download));
        Assert.True(ControlAgent.Recoverable(FailureInfo.From(error).Code), error.ToString());
    }

    [Fact]
    public void DcpChecksFollowAssetMapAndPkl()
    {
        var dcp = Path.Combine(Stand.Root, "dcp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dcp);
        File.WriteAllText(Path.Combine(dcp, "video.mxf"), "imagen");
        // The AssetMap lists one asset and one packing list. Value looks through all descendants,
        // so the Path inside Chunk is found.
        File.WriteAllText(Path.Combine(dcp, "ASSETMAP.xml"), "<AssetMap><AssetList><Asset><Id>a</Id><ChunkList><Chunk><Path>video.mxf</Path></Chunk></ChunkList></Asset><Asset><Id>p</Id><PackingList>true</PackingList><ChunkList><Chunk><Path>PKL.xml</Path></Chunk></ChunkList></Asset></AssetList></AssetMap>");
        // The PKL hash does not match video.mxf, so VerifyDcp throws "HASH PKL INCORRECTO".
        File.WriteAllText(Path.Combine(dcp, "PKL.xml"), "<PackingList><AssetList><Asset><Id>a</Id><Hash>AAAAAAAAAAAAAAAAAAAAAAAAAAA=</Hash></Asset></AssetList></PackingList>");
        var error = Assert.Throws<InvalidDataException>(() => Receiver.VerifyDcp(dcp, ["ASSETMAP.xml"]));
        Assert.Equal(("INTEGRITY_MISMATCH", true), (FailureInfo.From(error).Code, error.Message.StartsWith("HASH PKL INCORRECTO")));
        // Once PKL.xml is deleted, the AssetMap names a missing file. A file list with no AssetMap
        // fails too, and both give DCP_VALIDATION_FAILED.
        File.Delete(Path.Combine(dcp, "PKL.xml"));
        Assert.Equal("DCP_VALIDATION_FAILED", FailureInfo.From(Assert.Throws<InvalidDataException>(() => Receiver.VerifyDcp(dcp, ["ASSETMAP.xml"]))).Code);
        Assert.Equal("DCP_VALIDATION_FAILED", FailureInfo.From(Assert.Throws<InvalidDataException>(() => Receiver.VerifyDcp(dcp, ["video.mxf"]))).Code);
    }

    [Fact]
    public void NotEnoughRoomStopsBeforeAnyBlock()
    {
        // 1L << 60 bytes is more than any drive's free space, so the space check throws before any
        // .part file is created or any block is requested.
        var huge = new Delivery { Id = "enorme", Title = "ENORME", Files = [File1(size: 1L << 60)] };
        var error = Assert.ThrowsAny<Exception>(() => Stand.Wait(Receiver.Download(huge, Stand.Root, 4, new Progress<Update>(), default)));
        Assert.Equal("DISK_FULL", FailureInfo.From(error).Code);
    }

    [Fact]
    public void ReportsKeepTheirOrderAndACancellationWins()
    {
        var c = Stand.Linked("reportes", out _);
        var first = new RemoteDelivery { Id = "orden-1-" + Guid.NewGuid().ToString("N"), Generation = 1 }; var second = new RemoteDelivery { Id = "orden-2-" + first.Id, Generation = 1 };
        // The queue holds a cancellation of the first delivery, then a success for each delivery.
        // While the panel is down Flush returns false, and after it returns it returns true.
        Remote.QueueCancellation(first, 130);
        Remote.QueueSuccess(first, 5);
        Remote.QueueSuccess(second, 5);
        Stand.Stop();
        Assert.False(Stand.Wait(Remote.Flush(c)));
        Stand.Panel();
        Assert.True(Stand.Wait(Remote.Flush(c)));
        var sent = Stand.ReportsFrom(CinemaProfile.Load()!.NodeId).Select(r => (r.GetProperty("id").GetString(), r.GetProperty("status").GetString(), r.GetProperty("percent").GetInt32())).ToList();
        // Only the cancellation is expected for the first delivery, sent with percent 100 though
        // it was queued with 130. The second delivery's success follows it.
        Assert.Equal([(first.Id, "Cancelada", 100), (second.Id, "Recibida", 100)], sent.Where(r => r.Item1!.EndsWith(first.Id)));
        // Suppressed matches on both Id and Generation, so a newer generation of the same id is
        // not suppressed.
        Assert.True(Remote.Suppressed(first, [new PendingReport { Id = first.Id, Generation = 1 }]));
        Assert.False(Remote.Suppressed(new RemoteDelivery { Id = first.Id, Generation = 2 }, [new PendingReport { Id = first.Id, Generation = 1 }]));
    }

    [Fact]
    public void ARevokedLinkSetsReportsAside()
    {
        var c = Stand.Linked("revocado", out _);
        Remote.QueueSuccess(new RemoteDelivery { Id = "muestra-1", Generation = 1 }, 5);
        // A flush with a token the panel does not know returns false and writes the queued reports
        // to reportes-no-autorizados.json.
        Assert.False(Stand.Wait(Remote.Flush(new NodeCredentials { Origin = c.Origin, Token = "otro" })));
        Assert.Contains("muestra-1", File.ReadAllText(Path.Combine(Path.GetDirectoryName(CinemaProfile.ProfilePath)!, "reportes-no-autorizados.json")));
    }

    [Theory]
    [InlineData("2026-12-14T00:30:00Z", "2026-12-13T00:59:00Z", true)]
    [InlineData("2026-12-14T00:30:00Z", "2026-12-13T01:00:00Z", false)]
    [InlineData("2026-12-14T01:00:00Z", "2026-12-14T00:59:00Z", true)]
    [InlineData("2026-12-14T23:00:00Z", "2026-12-14T01:30:00Z", false)]
    [InlineData("2026-12-14T23:00:00Z", null, true)]
    public void TheDailyCheckIsDueOnceAfterOneInTheMorning(string now, string? last, bool due) =>
        Assert.Equal(due, DailySchedule.IsDue(DateTimeOffset.Parse(now), last is null ? null : DateTimeOffset.Parse(last), TimeZoneInfo.Utc));

    /// <summary>
    /// HTTP_503 is read from the message through Compat's StatusCode. NETWORK_DNS comes from the
    /// inner WebException status, and the IOException codes depend on their message text.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new HttpRequestException("Response status code does not indicate success: 503 (Service Unavailable)."), "HTTP_503" },
        { new HttpRequestException("Error", new System.Net.WebException("x", System.Net.WebExceptionStatus.NameResolutionFailure)), "NETWORK_DNS" },
        { new HttpRequestException("Error", new SocketException((int)SocketError.ConnectionRefused)), "NETWORK_REFUSED" },
        { new TaskCanceledException(), "NETWORK_TIMEOUT" },
        { new IOException("Respuesta incompleta: la conexión terminó antes de completar el bloque."), "NETWORK_ERROR" },
        { new IOException("Conectá y seleccioná nuevamente la unidad de recepción."), "DESTINATION_UNAVAILABLE" },
        { new UnauthorizedAccessException(), "DISK_ACCESS_DENIED" },
        { new InvalidDataException("Entrega inválida."), "INVALID_DATA" },
        { new Exception("otra"), "UNEXPECTED_ERROR" },
    };
    [Theory, MemberData(nameof(Failures))]
    public void FailuresGetTheirCode(Exception error, string code) => Assert.Equal(code, FailureInfo.From(error).Code);
}
