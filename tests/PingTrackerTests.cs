/*
 * Checks the ping figures kept in PingTracker.PlayerStats and the current figures against the
 * menu, the notifications printed to Harness.Output, and a real host and client on loopback. Most
 * tests host a session with named players, run ping rounds, and feed replies of a given delay
 * before asserting ping, loss, colour, menu rows or alerts.
 */
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;
using Xunit;

namespace FusionPing.Tests;

public class PingTrackerTests
{
    /// <summary>
    /// Single throws when there is no entry or more than one entry for that player, so a missing
    /// entry fails the test.
    /// </summary>
    private static PlayerPingInfo Stats(byte smallId) => PingTracker.PlayerStats.Values.Single(p => p.SmallId == smallId);

    [Fact]
    public void LossIsTheUnansweredShareOfTheLastPings()
    {
        Harness.Start();
        Harness.Host("Ann");
        Harness.Round();
        // A player who has not answered yet reads -1 ms.
        Assert.Equal(-1, Stats(1).PingMs);

        Harness.Pong(1, 40);
        Harness.Round();
        // The range allows for the time that passes between the reply and the assertion.
        Assert.InRange(Stats(1).PingMs, 40, 45);
        Assert.Equal(0f, Stats(1).PacketLossPct);

        Harness.Round();
        // One more round with no reply takes loss from 0 to 50 percent.
        Assert.Equal(50f, Stats(1).PacketLossPct);
    }

    [Fact]
    public void HostAveragesRepliedClientsTakesTheHighestLossAndListsThemByPing()
    {
        Harness.Start();
        Harness.Host("Ann", "Ben", "Cid");
        Harness.Round();
        Harness.Pong(1, 40);
        Harness.Pong(2, 60);
        Harness.Round();

        Assert.True(PingTracker.IsHost);
        // The average covers only players who replied: Ann at 40 and Ben at 60 give 50, plus
        // elapsed time. Cid never replied, so his 100 percent loss becomes the highest loss.
        Assert.InRange(PingTracker.CurrentPingMs, 50, 53);
        Assert.Equal(100f, PingTracker.CurrentLossPct);
        Assert.Equal(0f, Stats(1).InKBps);

        Harness.Press("Player Pings/>> Refresh");
        var page = ((BoneLib.BoneMenu.PageLinkElement)Harness.Press("Player Pings")).LinkedPage;
        // The first element of the page is skipped. The rows follow from highest ping to lowest,
        // and the player with no reply comes last with "--" and 100.0 percent loss. StartsWith is
        // used because the exact milliseconds can sit a little above 60 and 40.
        Assert.Collection(page.Elements.Skip(1),
            row => Assert.StartsWith("Ben: 6", row.ElementName),
            row => Assert.StartsWith("Ann: 4", row.ElementName),
            row => Assert.Equal("Cid: -- ms (Loss 100.0%)", row.ElementName));
        Harness.Press("Player Pings/Ben");
        // Pressing a row prints an Information notification titled with that player's name.
        Assert.Contains("[Notification Information] Ben: Ping: 6", Harness.Output.ToString());
    }

    [Fact]
    public void ColourBandsFollowTheAlertThresholds()
    {
        Harness.Start();
        // -1 means no reading and is gray. 99 ms with 0.9 percent loss is still green. Reaching
        // 100 ms or 1 percent loss is yellow, and 180 ms or 5 percent loss is red.
        Assert.Equal(Color.gray, PingTracker.GetPingColor(-1, 0f));
        Assert.Equal(Color.green, PingTracker.GetPingColor(99, 0.9f));
        Assert.Equal(Color.yellow, PingTracker.GetPingColor(100, 0f));
        Assert.Equal(Color.yellow, PingTracker.GetPingColor(20, 1f));
        Assert.Equal(Color.red, PingTracker.GetPingColor(180, 0f));
        Assert.Equal(Color.red, PingTracker.GetPingColor(20, 5f));

        Harness.Press("Lag Alerts/Ping Threshold/250 ms");
        // Raising the ping threshold to 250 ms turns 180 ms from red to yellow.
        Assert.Equal(Color.yellow, PingTracker.GetPingColor(180, 0f));
    }

    [Fact]
    public void LagAlertFiresOncePer30SecondsAndNeverWhenOff()
    {
        Harness.Start();
        Harness.Host("Ann");
        // Alerts start switched on, so this first press turns them off and the 500 ms reply below
        // raises no warning.
        Harness.Press("Lag Alerts/Lag Spike Alerts");
        Harness.Round();
        Harness.Pong(1, 500);
        Harness.Round();
        Assert.DoesNotContain("Lag Spike", Harness.Output.ToString());

        Harness.Press("Lag Alerts/Lag Spike Alerts");
        Harness.Pong(1, 500);
        Harness.Round();
        Harness.Pong(1, 500);
        Harness.Round();
        // With alerts back on, two 500 ms spikes in a row give exactly one warning line.
        Assert.Single(Harness.Output.ToString().Split('\n'), line => line.StartsWith("[Notification Warning] Lag Spike: Ping 50"));
    }

    [Fact]
    public void LeavingPlayersAndADisconnectClearTheirEntries()
    {
        Harness.Start();
        Harness.Host("Ann", "Ben");
        Harness.Round();
        Assert.Equal(2, PingTracker.PlayerStats.Count);

        PlayerIDManager.PlayerIDs.RemoveAll(p => p.SmallID == 2);
        Harness.Pong(1, 30);
        Harness.Round();
        // Removing a player from PlayerIDs drops that player's entry on the next round, and a late
        // reply from that player does not bring the entry back.
        PingTracker.RecordModulePong(2, 30);
        Assert.Equal("Ann", PingTracker.PlayerStats.Values.Single().Name);

        // Leaving raises the disconnect hook. That hook empties the table and resets the current
        // figures to -1 ms and 0 percent loss.
        NetworkInfo.Layer.Leave();
        Assert.Empty(PingTracker.PlayerStats);
        Assert.Equal(-1, PingTracker.CurrentPingMs);
        Assert.Equal(0f, PingTracker.CurrentLossPct);
    }

    [Fact]
    public void APongFromTheFutureIsDropped()
    {
        Harness.Start();
        Harness.Host("Ann");
        Harness.Round();
        // A reply dated 1000 ms in the future is ignored, and the next valid reply is still
        // counted.
        Harness.Pong(1, -1000);
        Assert.Equal(-1, Stats(1).PingMs);
        Harness.Pong(1, 30);
        Assert.InRange(Stats(1).PingMs, 30, 35);
    }

    [Fact]
    public void AClientTakesItsFiguresFromTheHostsEntry()
    {
        Harness.Start();
        int port = Harness.FreePort();
        // Runs the example program as a separate host named Hana. This test process joins it over
        // loopback and runs about 200 frames of layer update and tracker update, which is long
        // enough for pings and their replies to travel.
        using var host = new Example("Hana");
        host.Type($"host {port}", "Hosting");
        NetworkInfo.Layer.Join(port, "Test");
        for (int frame = 0; frame < 200; frame++)
        {
            NetworkInfo.Layer.Update();
            PingTracker.OnUpdate();
            Thread.Sleep(16);
        }

        // The client's only entry is the host. The client's current ping, loss and traffic figures
        // are the same as the figures in that entry.
        var entry = PingTracker.PlayerStats.Values.Single();
        Assert.Equal("Hana", entry.Name);
        Assert.InRange(entry.PingMs, 0, 200);
        Assert.Equal(entry.PingMs, PingTracker.CurrentPingMs);
        Assert.Equal(entry.PacketLossPct, PingTracker.CurrentLossPct);
        Assert.True(PingTracker.InKBps > 0f);
        Assert.Equal(PingTracker.InKBps, entry.InKBps);
        Assert.Equal(PingTracker.OutKBps, entry.OutKBps);
        NetworkInfo.Layer.Leave();
    }
}
