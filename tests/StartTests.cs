/*
 * Runs a host and a client as two Example instances on a free local port and drives each by typing
 * commands and waiting for expected text. It checks that ping, loss and HUD output appear on both
 * sides and that the client goes offline after leaving.
 */
using Xunit;

namespace FusionPing.Tests;

public class StartTests
{
    [Fact]
    public void HostAndClientShowEachOthersPingUntilTheClientLeaves()
    {
        int port = Harness.FreePort();
        using var host = new Example("Hana");
        using var client = new Example("Cole");
        host.Type($"host {port}", "Hosting");
        client.Type($"join {port}", "Joined");
        // Waits so that ping samples exist before the menus are read.
        Thread.Sleep(3000);

        string clientMenu = client.Type("menu", "Show Notifications");
        Assert.Contains("Status: UDP (Client)", clientMenu);
        Assert.Matches(@"Ping: \d+ ms \| Loss: 0\.0%", clientMenu);
        Assert.Matches(@"HUD: active on LeftHandPalm[\s\S]*>\d+ ms<", client.Type("hud", "sorting order"));
        Assert.Matches(@"Avg Client Ping: \d+ ms \| Max Loss: 0\.0%", host.Type("menu", "Show Notifications"));
        // The host HUD shows a client count of 1.
        Assert.Contains("HOST</color> <color=#CCCCCC>(1)</color>", host.Type("hud", "sorting order"));

        client.Type("leave", "Left the server");
        Assert.Contains("Status: Offline (No Server)", client.Type("menu", "Show Notifications"));
        Assert.Contains("HUD: hidden", client.Type("hud", "sorting order"));
    }
}
