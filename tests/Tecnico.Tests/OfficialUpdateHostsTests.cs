using System;
using Xunit;

namespace WelvaTia.Tecnico.Tests;

public sealed class OfficialUpdateHostsTests
{
    [Fact]
    public void InstallerMustComeFromTheManifestHostOrBothFromOfficialHosts()
    {
        var official = new Uri(new AppConfig().UpdateManifestUrl);

        Assert.True(OfficialUpdateHosts.SameOrOfficialPair(new Uri("https://localhost:5443/latest.json"), new Uri("https://LOCALHOST:5443/downloads/x")));
        Assert.False(OfficialUpdateHosts.SameOrOfficialPair(new Uri("https://localhost:5443/latest.json"), new Uri("https://localhost:6443/downloads/x")));
        Assert.True(OfficialUpdateHosts.SameOrOfficialPair(official, new Uri("https://" + new Uri(new AppConfig().ConsoleUrl).Host + ":8443/downloads/x")));
        Assert.False(OfficialUpdateHosts.SameOrOfficialPair(official, new Uri("https://downloads.elsewhere.test/downloads/x")));
    }
}
