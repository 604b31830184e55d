using BradeLix;
using Zalvilia;

public class JobTests
{
    [Fact]
    public void DownloadReceivesVerifiesAndReports()
    {
        var credentials = Stand.Linked(out var profile);
        var delivery = Stand.Wait(Remote.List(credentials)).First(d => d.Id == "muestra-1");
        using var form = new ReceiverForm(profile);
        Stand.Set(form, "remoteDelivery", delivery);
        Stand.Run(form, "Download");
        Assert.Null(Stand.Get<RemoteDelivery?>(form, "remoteDelivery"));
        Assert.True(File.Exists(Path.Combine(Stand.Reception, "MUESTRA 1", "MUESTRA_1", "video.mxf")));
        Assert.Contains(Stand.Reports("muestra-1"), r => r.GetProperty("status").GetString() == "Recibida");
        Assert.DoesNotContain(Stand.Wait(Remote.List(credentials)), d => d.Id == "muestra-1");
    }
}
