using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class NetworkTrafficMeterTests
{
    private sealed class ManualTime : TimeProvider
    {
        public long Now { get; set; }

        public override long TimestampFrequency => 1000;

        public override long GetTimestamp() => Now;
    }

    [Fact]
    public void RatesFollowReportsOverTheWindow()
    {
        var time = new ManualTime();
        var meter = new NetworkTrafficMeter(time, TimeSpan.FromSeconds(2));
        Assert.Equal(default, meter.Capture().Total);

        meter.Report(NetworkTrafficCategory.RdpTransport, receivedBytes: 1000, transmittedBytes: 500);
        time.Now = 1000;
        var first = meter.Capture();
        Assert.Equal(new NetworkTrafficRate(1000, 500, 1000, 500), first.RdpTransport);
        Assert.Equal(first.RdpTransport, first.Total);

        meter.ObserveCumulative("ssh-1", NetworkTrafficCategory.SshPayload, 100, 10);
        meter.ObserveCumulative("ssh-1", NetworkTrafficCategory.SshPayload, 400, 10);
        meter.ObserveCumulative("ssh-1", NetworkTrafficCategory.SshPayload, 50, 0);
        meter.ObserveCumulative("ssh-1", NetworkTrafficCategory.SshPayload, 150, 0);
        meter.ForgetCumulative("ssh-1");
        meter.ObserveCumulative("ssh-1", NetworkTrafficCategory.SshPayload, 9000, 0);
        time.Now = 3000;
        var second = meter.Capture();

        Assert.Equal(new NetworkTrafficRate(0, 0, 1000, 500), second.RdpTransport);
        Assert.Equal(new NetworkTrafficRate(200, 0, 400, 0), second.SshPayload);
        Assert.Equal(new NetworkTrafficRate(200, 0, 1400, 500), second.Total);
        Assert.Throws<ArgumentOutOfRangeException>(() => meter.Report(NetworkTrafficCategory.SmbPayload, receivedBytes: -1));
    }
}
