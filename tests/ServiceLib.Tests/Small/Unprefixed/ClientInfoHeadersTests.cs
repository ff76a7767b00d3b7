/*
 * Applies the client-info headers twice to one request, then checks that each header still has one
 * value, that the device id is a GUID equal to GetDeviceId, and that the user agent starts with
 * the app name and version.
 */
using System.Net.Http;
using ServiceLib.Services;

namespace ServiceLib.Tests.Small.Unprefixed;

public class ClientInfoHeadersTests
{
    [Fact]
    public void HeadersIdentifyThisInstallAndApplyOncePerName()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/");
        ClientInfoHeaders.ApplyTo(request.Headers);
        // The second call is the once-per-name check: Assert.Single below fails if this call adds
        // a second value to either header.
        ClientInfoHeaders.ApplyTo(request.Headers);
        Assert.Equal("windows", Assert.Single(request.Headers.GetValues("X-App-Platform")));
        var id = Assert.Single(request.Headers.GetValues("X-Device-Id"));
        Assert.True(Guid.TryParse(id, out _));
        Assert.Equal(id, ClientInfoHeaders.GetDeviceId());
        Assert.Equal("unknown", ClientInfoHeaders.GetBranch());
        Assert.StartsWith("MeldezoWin/" + Utils.GetVersionInfo() + " (", ClientInfoHeaders.GetUserAgent());
        Assert.Equal(EUiStyle.Classic, default(EUiStyle));
    }
}
