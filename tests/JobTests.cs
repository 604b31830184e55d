/*
 * Exercises the receiver end to end: profile setup, linking, listing, download, pause and resume,
 * cancel, failure reports, the daily check, updates, start with Windows, the tray and the log. The
 * tests drive real forms through their private fields with Stand.Get, Set, Run and Click, against
 * panels that Stand.Linked prepares per cinema. They read the panel's results through Stand.State
 * and Stand.Reports.
 */
using System.Text;
using BradeLix;
using Microsoft.Win32;
using Zalvilia;

/// <summary>What the receiver does, one test each, through its own windows and classes, against the panel stand-in.</summary>
public class JobTests
{
    /// <summary>
    /// First throws if the panel no longer lists the delivery id.
    /// </summary>
    static RemoteDelivery Pending(NodeCredentials c, string id) => Stand.Wait(Remote.List(c)).First(d => d.Id == id);
    static string Status(ReceiverForm form) => Stand.Get<Label>(form, "status").Text;

    [Fact]
    public void FirstRunSetupSavesTheCinemaAndTheVolumeOfItsFolder()
    {
        using var form = new ProfileForm(new CinemaProfile(), true);
        // The name is entered with surrounding spaces, and the test expects it saved trimmed.
        Stand.Get<TextBox>(form, "name").Text = " Cine Norte "; Stand.Get<TextBox>(form, "email").Text = "sala@norte.example"; Stand.Get<TextBox>(form, "destination").Text = Stand.Root;
        Stand.Click((Button)form.AcceptButton);
        Assert.Equal(DialogResult.OK, form.DialogResult);
        var saved = CinemaProfile.Load()!;
        Assert.Equal(("Cine Norte", "sala@norte.example", Stand.Root), (saved.CinemaName, saved.Email, saved.DefaultFolder));
        // The saved volume id is what ReceptionDisk.Identity gives for the chosen folder. Download
        // later passes it to ReceptionDisk.Check.
        Assert.Equal(ReceptionDisk.Identity(Stand.Root), saved.DestinationVolumeId);
    }

    [Fact]
    public void LinkingStoresSealedCredentialsAndACodeWorksOnce()
    {
        var code = Stand.Panel();
        var linked = Stand.Wait(Remote.ActivateCode(code, new CinemaProfile { CinemaName = "Cine Vínculo" }));
        Assert.Equal("Cine Vínculo", linked.Cinema);
        // The token must not appear as plain text in vinculacion.bin, yet Remote.Load must still
        // recover it.
        Assert.DoesNotContain(linked.Token, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(CinemaProfile.ProfilePath)!, "vinculacion.bin"))));
        Assert.Equal(linked.Token, Remote.Load()!.Token);
        // A link code that has been used once is refused with a message containing "utilizado".
        var refused = Assert.Throws<RemoteException>(() => Stand.Wait(Remote.ActivateCode(code, new CinemaProfile())));
        Assert.Contains("utilizado", refused.Message);
    }

    [Fact]
    public void SearchListsTitleVersionAndSize()
    {
        var c = Stand.Linked("busqueda", out _);
        Assert.Equal("MUESTRA 1 · FTR-1_F_ES-XX_51_2K · 0.01 GB", Pending(c, "muestra-1").ToString());
    }

    [Fact]
    public void DownloadReceivesVerifiesAndReports()
    {
        var c = Stand.Linked("descarga", out var profile);
        using var form = new ReceiverForm(profile);
        // Setting remoteDelivery directly stands in for choosing it in the dialog before Download
        // runs.
        Stand.Set(form, "remoteDelivery", Pending(c, "muestra-1"));
        Stand.Run(form, "Download");
        // A null remoteDelivery is the success signal. The status counts 5 files and 3 assets
        // checked against the PKL.
        Assert.Null(Stand.Get<RemoteDelivery?>(form, "remoteDelivery"));
        Assert.StartsWith("Recibida y verificada: 5 archivos, 3 recursos", Status(form));
        // The top folder comes from the delivery title through Receiver.Destination, and each file
        // keeps its relative path under it.
        Assert.True(File.Exists(Path.Combine(profile.DefaultFolder, "MUESTRA 1", "MUESTRA_1", "video.mxf")));
        Assert.Contains(Stand.Reports("muestra-1"), r => r.GetProperty("status").GetString() == "Recibida");
        Assert.DoesNotContain(Stand.Wait(Remote.List(c)), d => d.Id == "muestra-1");
    }

    [Fact]
    public void PauseKeepsConfirmedBlocksAndStartResumes()
    {
        var c = Stand.Linked("pausa", out var profile, rate: 2 << 20);
        using var form = new ReceiverForm(profile);
        Stand.Set(form, "remoteDelivery", Pending(c, "muestra-2"));
        // Download parses the selected item as the number of connections, so index 0 sets the
        // count for this run.
        Stand.Get<ComboBox>(form, "parallel").SelectedIndex = 0;
        var download = Stand.Start(form, "Download");
        var checkpoint = Path.Combine(profile.DefaultFolder, "MUESTRA 2", ".recepcion.zalvilia.json");
        while (!File.Exists(checkpoint)) Application.DoEvents();
        // A pause cancels the token without cancelRequested, so the status says "pausada". The
        // test also expects automatic downloads to be paused in the profile.
        Stand.Click(Stand.Get<Button>(form, "pause"));
        Stand.Wait(download);
        Assert.Contains("pausada", Status(form));
        Assert.True(CinemaProfile.Load()!.AutomaticDownloadsPaused);
        Assert.True(File.Exists(checkpoint));
        // The second run reads the same checkpoint and fetches only the blocks that are still
        // missing.
        Stand.Run(form, "Download");
        Assert.StartsWith("Recibida", Status(form));
    }

    [Fact]
    public void CancelQueuesTheNoticeAndSendsItWhenThePanelIsBack()
    {
        var c = Stand.Linked("cancelar", out var profile);
        using var form = new ReceiverForm(profile);
        var delivery = Pending(c, "muestra-2");
        Stand.Set(form, "remoteDelivery", delivery);
        // With the panel stopped, the queued cancellation cannot be sent and FinishCancellation
        // reports it as pending. Once the panel is back, the test expects the delivery gone and
        // the notice sent with percent 40.
        Stand.Stop();
        Remote.QueueCancellation(delivery, 40);
        Stand.Run(form, "FinishCancellation");
        Assert.Contains("pendiente de conexión", Status(form));
        Stand.Panel();
        Assert.DoesNotContain(Stand.Wait(Remote.List(c)), d => d.Id == "muestra-2");
        Assert.Contains(Stand.Reports("muestra-2"), r => r.GetProperty("status").GetString() == "Cancelada" && r.GetProperty("percent").GetInt32() == 40);
    }

    [Fact]
    public void AFailedDownloadShowsItsCodeAndReportsItsNote()
    {
        var c = Stand.Linked("fallo", out var profile);
        // This volume id differs from the folder's own, so ReceptionDisk.Check fails before any
        // request. The failure is shown and reported with the IO_ERROR code.
        profile.DestinationVolumeId = "0BADD15C";
        using var form = new ReceiverForm(profile);
        Stand.Set(form, "remoteDelivery", Pending(c, "muestra-1"));
        Stand.Run(form, "Download");
        Assert.StartsWith("[IO_ERROR]", Status(form));
        Assert.Contains(Stand.Reports("muestra-1"), r => r.GetProperty("status").GetString() == "Error" && r.GetProperty("note").GetString()!.StartsWith("[IO_ERROR]"));
        // After a failure the delivery stays selected, so a retry can use it.
        Assert.NotNull(Stand.Get<RemoteDelivery?>(form, "remoteDelivery"));
    }

    [Fact]
    public void CinemaDataReachesThePanel()
    {
        var c = Stand.Linked("datos", out var profile);
        profile.Email = "nuevo@datos.example"; profile.Phone = "+54 11 4000 0000";
        Stand.Wait(Remote.UpdateProfile(c, profile));
        // The panel stores cinema data under the link token.
        Assert.Equal("nuevo@datos.example", Stand.State.GetProperty("tokens").GetProperty(c.Token).GetProperty("email").GetString());
    }

    [Fact]
    public void DailyCheckDownloadsEveryPendingDeliveryWithFourConnections()
    {
        var c = Stand.Linked("automatica", out var profile);
        profile.AutomaticDownloads = true; profile.Save();
        using var form = new ReceiverForm(profile);
        Stand.Get<ComboBox>(form, "parallel").SelectedIndex = 0;
        var pending = Stand.Wait(Remote.List(c)).Count;
        // The daily check must empty the pending list. Each delivery must report its start once
        // with percent 0.
        Stand.Run(form, "CheckScheduledDeliveries");
        Assert.Empty(Stand.Wait(Remote.List(c)));
        var started = Stand.ReportsFrom(profile.NodeId).Where(r => r.GetProperty("status").GetString() == "Descargando").Select(r => r.GetProperty("percent").GetInt32());
        Assert.Equal(Enumerable.Repeat(0, pending), started);
        // The check is expected to leave entry 2 selected in the connections list.
        Assert.Equal(2, Stand.Get<ComboBox>(form, "parallel").SelectedIndex);
        Assert.NotNull(CinemaProfile.Load()!.LastAutomaticCheckUtc);
    }

    [Fact]
    public void UpdateCheckReadsThePublishedVersion()
    {
        Stand.Panel();
        Assert.Equal("1.2.0", Stand.Wait(Remote.LatestVersion()));
    }

    [Fact]
    public void StartWithWindowsSetsAndRemovesTheRunValue()
    {
        using var form = new ReceiverForm(new CinemaProfile { CinemaName = "Cine Inicio" });
        var item = ((ToolStripMenuItem)form.MainMenuStrip!.Items[0]).DropDownItems.Cast<ToolStripItem>().OfType<ToolStripMenuItem>().First(i => i.Text == "Iniciar con Windows");
        // Reads the Run value for the current user, which is absent when start with Windows is
        // off.
        object? Value() { using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return run?.GetValue("ZALVILIA eDelivery"); }
        item.Checked = true;
        Assert.EndsWith("--background", (string)Value()!);
        item.Checked = false;
        Assert.Null(Value());
    }

    [Fact]
    public void ClosingWhenLinkedHidesAndSalirExits()
    {
        Stand.Linked("bandeja", out var profile);
        var form = new ReceiverForm(profile);
        form.Show(); Application.DoEvents();
        // Closing a linked form hides it without disposing it. Only the exit button disposes it.
        form.Close();
        Assert.False(form.Visible); Assert.False(form.IsDisposed);
        Stand.Click(Stand.Get<Button>(form, "exitProgram"));
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void DiagnosticsShowTheLog()
    {
        using var form = new ReceiverForm(new CinemaProfile { CinemaName = "Cine Log" });
        form.Show();
        Stand.Get<CheckBox>(form, "diagnostics").Checked = true;
        Assert.True(Stand.Get<TextBox>(form, "log").Visible);
    }
}
