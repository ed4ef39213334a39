/*
 * Builds a BoneMenu page tree that shows live connection stats and lets the player change the
 * mod's preferences in game. SetupMenu creates every page once and keeps the three status labels
 * and the player list page in static fields; both refresh methods do nothing until it has run.
 * Each setting control writes its ModConfig entry, saves the preference file at once and, where
 * the HUD depends on it, calls PingHud.MarkDirty. RefreshStatus renames and recolors the existing
 * status labels in place, while RefreshPlayersPage clears the player page and rebuilds its entries
 * from PingTracker.PlayerStats.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Runtime.CompilerServices;
global using BoneLib;
global using LabFusion.SDK.Modules;
global using LabFusion.Utilities;
global using MelonLoader;
global using UnityEngine;

namespace FusionPing;

internal static class BoneMenuIntegration
{
    /// <summary>
    /// Null until SetupMenu runs; RefreshPlayersPage and RefreshStatus check these fields and
    /// return early while they are unset.
    /// </summary>
    private static BoneLib.BoneMenu.Page? _mainPage;
    private static BoneLib.BoneMenu.Page? _playersPage;
    /// <summary>
    /// Kept so RefreshStatus can change their text and color later; clicking any of the three
    /// labels also calls RefreshStatus.
    /// </summary>
    private static BoneLib.BoneMenu.FunctionElement? _statusElem;
    private static BoneLib.BoneMenu.FunctionElement? _pingElem;
    private static BoneLib.BoneMenu.FunctionElement? _trafficElem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetupMenu()
    {
        // Every other page and control hangs off this root page, so it has to be created first.
        _mainPage = BoneLib.BoneMenu.Page.Root.CreatePage("Fusion Ping", new Color(0.0f, 0.9f, 0.6f), 0, true);

        // Status elements
        _statusElem = _mainPage.CreateFunction("Status: Offline", Color.gray, RefreshStatus);
        _pingElem = _mainPage.CreateFunction("Ping: -- ms", Color.gray, RefreshStatus);
        _trafficElem = _mainPage.CreateFunction("Traffic: 0.0 / 0.0 KB/s", Color.gray, RefreshStatus);

        // Player Pings page
        _playersPage = _mainPage.CreatePage("Player Pings", Color.cyan, 0, true);
        // Fills the page with its first contents, which is just the refresh button and the "Not
        // connected" entry when no server is joined.
        RefreshPlayersPage();

        // HUD Settings page
        var hudPage = _mainPage.CreatePage("VR HUD Settings", Color.white, 0, true);
        BuildHudPage(hudPage);

        // Alert Settings
        var alertPage = _mainPage.CreatePage("Lag Alerts", Color.yellow, 0, true);
        BuildAlertPage(alertPage);

        // Global Toggles
        _mainPage.CreateBool("Mod Enabled", Color.white, ModConfig.IsModEnabled, (val) =>
        {
            // The entry is null if ModConfig.Initialize has not run; the save, dirty mark and
            // notification below still run in that case.
            if (ModConfig.Enabled is not null) ModConfig.Enabled.Value = val;
            ModConfig.PrefCategory?.SaveToFile(true);
            PingHud.MarkDirty();
            // NotificationHelper.Show returns without showing anything when notifications are
            // turned off.
            NotificationHelper.Show("Fusion Ping", val ? "Mod ENABLED" : "Mod DISABLED", BoneLib.Notifications.NotificationType.Information, 2.5f);
        });

        _mainPage.CreateBool("Show Notifications", Color.white, ModConfig.IsShowNotifications, (val) =>
        {
            if (ModConfig.ShowNotifications is not null) ModConfig.ShowNotifications.Value = val;
            ModConfig.PrefCategory?.SaveToFile(true);
        });

        // Subscribe to live tracker updates to refresh menu values
        PingTracker.OnStatsUpdated += RefreshStatus;

        // Called once here so the labels match the current connection state before the first
        // OnStatsUpdated event arrives.
        RefreshStatus();
    }

    private static void BuildHudPage(BoneLib.BoneMenu.Page page)
    {
        page.CreateBool("VR HUD Enabled", Color.green, ModConfig.IsHudEnabled, (val) =>
        {
            if (ModConfig.HudEnabled is not null) ModConfig.HudEnabled.Value = val;
            ModConfig.PrefCategory?.SaveToFile(true);
            PingHud.MarkDirty();
        });

        // Anchor Mode Cycle
        BoneLib.BoneMenu.FunctionElement? anchorBtn = null;
        // The variable is declared as null first so the lambda can capture it and rename this same
        // button after it exists.
        anchorBtn = page.CreateFunction($"Anchor: {ModConfig.ActiveHudAnchor}", Color.cyan, () =>
        {
            // Cycles through three modes and wraps: 0 to 1, 1 to 2, 2 + 1 = 3 and 3 % 3 = 0. The
            // label is re-read from ModConfig, so it only changes when the entry exists.
            int nextAnchor = ((int)ModConfig.ActiveHudAnchor + 1) % 3; // LeftWrist=0, RightWrist=1, Head=2
            if (ModConfig.HudAnchor is not null) ModConfig.HudAnchor.Value = nextAnchor;
            ModConfig.PrefCategory?.SaveToFile(true);
            if (anchorBtn is not null) anchorBtn.ElementName = $"Anchor: {ModConfig.ActiveHudAnchor}";
            PingHud.MarkDirty();
        });

        // Head Corner Cycle
        BoneLib.BoneMenu.FunctionElement? cornerBtn = null;
        cornerBtn = page.CreateFunction($"Head Corner: {ModConfig.ActiveHeadCorner}", Color.cyan, () =>
        {
            // Cycles through four corners, wrapping 3 + 1 = 4 back to 0.
            int next = ((int)ModConfig.ActiveHeadCorner + 1) % 4;
            if (ModConfig.HeadCorner is not null) ModConfig.HeadCorner.Value = next;
            ModConfig.PrefCategory?.SaveToFile(true);
            if (cornerBtn is not null) cornerBtn.ElementName = $"Head Corner: {ModConfig.ActiveHeadCorner}";
        });

        // Only in Server
        page.CreateBool("Show Only In Server", Color.white, ModConfig.IsHudOnlyInServer, (val) =>
        {
            if (ModConfig.HudOnlyInServer is not null) ModConfig.HudOnlyInServer.Value = val;
            ModConfig.PrefCategory?.SaveToFile(true);
            PingHud.MarkDirty();
        });

        // Show Details (Loss% & Bandwidth)
        page.CreateBool("Show Loss & KB/s", Color.white, ModConfig.IsHudShowDetails, (val) =>
        {
            if (ModConfig.HudShowDetails is not null) ModConfig.HudShowDetails.Value = val;
            ModConfig.PrefCategory?.SaveToFile(true);
            PingHud.MarkDirty();
        });

        // HUD Size / Scale page
        var scalePage = page.CreatePage("HUD Size / Scale", Color.white, 0, true);
        BoneLib.BoneMenu.FunctionElement? scaleDisplay = null;
        // A display-only label; clicking it does nothing, and the size buttons below rename it.
        scaleDisplay = scalePage.CreateFunction($"Current Size: {ModConfig.ActiveHudScale:0.00}x", Color.cyan, () => { });

        scalePage.CreateFunction("+ Increase Size (+0.15x)", Color.green, () =>
        {
            float cur = ModConfig.ActiveHudScale;
            // Steps by 0.15 within 0.3 to 3.0; for example 2.95 + 0.15 = 3.10 is clamped to 3.0.
            // The label uses the computed value, not the entry.
            float next = Math.Clamp(cur + 0.15f, 0.3f, 3.0f);
            if (ModConfig.HudScale is not null) ModConfig.HudScale.Value = next;
            ModConfig.PrefCategory?.SaveToFile(true);
            if (scaleDisplay is not null) scaleDisplay.ElementName = $"Current Size: {next:0.00}x";
        });

        scalePage.CreateFunction("- Decrease Size (-0.15x)", Color.yellow, () =>
        {
            float cur = ModConfig.ActiveHudScale;
            float next = Math.Clamp(cur - 0.15f, 0.3f, 3.0f);
            if (ModConfig.HudScale is not null) ModConfig.HudScale.Value = next;
            ModConfig.PrefCategory?.SaveToFile(true);
            if (scaleDisplay is not null) scaleDisplay.ElementName = $"Current Size: {next:0.00}x";
        });

        // Each foreach iteration gets its own val, so every preset button's lambda keeps its own
        // size. The 1.0 preset is compared with a tolerance and drawn green.
        foreach (float val in new float[]{0.5f, 0.75f, 1.0f, 1.25f, 1.5f, 2.0f, 2.5f})
        {
            scalePage.CreateFunction($"Preset: {val:0.00}x", Math.Abs(val - 1.0f) < 0.01f ? Color.green : Color.white, () =>
            {
                if (ModConfig.HudScale is not null) ModConfig.HudScale.Value = val;
                ModConfig.PrefCategory?.SaveToFile(true);
                if (scaleDisplay is not null) scaleDisplay.ElementName = $"Current Size: {val:0.00}x";
                NotificationHelper.ShowSuccess("HUD Size", $"Set to {val:0.00}x");
            });
        }

        // Hand Surface Offset page
        var offsetPage = page.CreatePage("Hand Surface Offset", Color.white, 0, true);
        BoneLib.BoneMenu.FunctionElement? offsetDisplay = null;
        // Offsets are stored in meters and shown in centimeters, for example 0.042 shows as "4.2
        // cm". Clicking re-reads the value for whatever avatar is current at that moment.
        offsetDisplay = offsetPage.CreateFunction($"Avatar Offset: {ModConfig.GetHandOffsetForAvatar(PingHud.GetCurrentAvatarId()) * 100f:0.0} cm", Color.cyan, () =>
        {
            // Refresh display when clicked
            if (offsetDisplay is not null) offsetDisplay.ElementName = $"Avatar Offset: {ModConfig.GetHandOffsetForAvatar(PingHud.GetCurrentAvatarId()) * 100f:0.0} cm";
        });

        offsetPage.CreateFunction("+ Move Further (+0.5 cm)", Color.green, () =>
        {
            string id = PingHud.GetCurrentAvatarId();
            float cur = ModConfig.GetHandOffsetForAvatar(id);
            // Moves by 0.005 m (0.5 cm) within 0.005 to 0.25 m. SetHandOffsetForAvatar clamps
            // again, saves, and writes the global offset instead when the avatar ID is blank.
            float next = Math.Clamp(cur + 0.005f, 0.005f, 0.25f);
            ModConfig.SetHandOffsetForAvatar(id, next);
            if (offsetDisplay is not null) offsetDisplay.ElementName = $"Avatar Offset: {next * 100f:0.0} cm";
        });

        offsetPage.CreateFunction("- Move Closer (-0.5 cm)", Color.yellow, () =>
        {
            string id = PingHud.GetCurrentAvatarId();
            float cur = ModConfig.GetHandOffsetForAvatar(id);
            float next = Math.Clamp(cur - 0.005f, 0.005f, 0.25f);
            ModConfig.SetHandOffsetForAvatar(id, next);
            if (offsetDisplay is not null) offsetDisplay.ElementName = $"Avatar Offset: {next * 100f:0.0} cm";
        });

        foreach (float val in new float[]{0.025f, 0.042f, 0.070f, 0.100f, 0.150f, 0.200f})
        {
            // The 0.042 preset is drawn green because it matches the default of HandSurfaceOffset.
            offsetPage.CreateFunction($"Preset: {val * 100f:0.0} cm", Math.Abs(val - 0.042f) < 0.001f ? Color.green : Color.white, () =>
            {
                ModConfig.SetHandOffsetForAvatar(PingHud.GetCurrentAvatarId(), val);
                if (offsetDisplay is not null) offsetDisplay.ElementName = $"Avatar Offset: {val * 100f:0.0} cm";
                NotificationHelper.ShowSuccess("Hand Offset", $"Saved {val * 100f:0.0} cm for this avatar");
            });
        }

        offsetPage.CreateFunction("Reset This Avatar", Color.red, () =>
        {
            string id = PingHud.GetCurrentAvatarId();
            ModConfig.ResetHandOffsetForAvatar(id);
            // After the per-avatar entry is removed, this lookup falls back to the global offset,
            // so the label shows the value that now applies.
            float def = ModConfig.GetHandOffsetForAvatar(id);
            if (offsetDisplay is not null) offsetDisplay.ElementName = $"Avatar Offset: {def * 100f:0.0} cm";
            NotificationHelper.Show("Hand Offset", "Reset to default for this avatar");
        });
    }

    private static void BuildAlertPage(BoneLib.BoneMenu.Page page)
    {
        page.CreateBool("Lag Spike Alerts", Color.yellow, ModConfig.IsHighPingAlertEnabled, (val) =>
        {
            if (ModConfig.HighPingAlertEnabled is not null) ModConfig.HighPingAlertEnabled.Value = val;
            ModConfig.PrefCategory?.SaveToFile(true);
        });

        // High Ping Threshold
        var thresholdPage = page.CreatePage("Ping Threshold (ms)", Color.white, 0, true);
        // 180 ms is drawn green because it matches the default threshold in ModConfig.
        foreach (int val in new int[]{100, 150, 180, 250, 350})
        {
            thresholdPage.CreateFunction($"{val} ms", val == 180 ? Color.green : Color.white, () =>
            {
                if (ModConfig.HighPingThresholdMs is not null) ModConfig.HighPingThresholdMs.Value = val;
                ModConfig.PrefCategory?.SaveToFile(true);
                NotificationHelper.ShowSuccess("Ping Alert", $"Threshold set to {val} ms");
            });
        }

        // Packet Loss Threshold
        var lossPage = page.CreatePage("Packet Loss Threshold (%)", Color.white, 0, true);
        foreach (float val in new float[]{2.0f, 5.0f, 10.0f})
        {
            // 5.0% is drawn green because it matches the default loss threshold in ModConfig.
            lossPage.CreateFunction($"{val:0.0}%", val == 5.0f ? Color.green : Color.white, () =>
            {
                if (ModConfig.PacketLossAlertThresholdPct is not null) ModConfig.PacketLossAlertThresholdPct.Value = val;
                ModConfig.PrefCategory?.SaveToFile(true);
                NotificationHelper.ShowSuccess("Loss Alert", $"Threshold set to {val:0.0}%");
            });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void RefreshStatus()
    {
        try
        {
            // Returns quietly before SetupMenu has created the labels, for example on a scene load
            // that happens before the menu exists. Any exception below is swallowed by the empty
            // catch.
            if (_statusElem is null || _pingElem is null || _trafficElem is null) return;

            if (!PingTracker.IsConnected)
            {
                _statusElem.ElementName = "Status: Offline (No Server)";
                _statusElem.ElementColor = Color.gray;

                _pingElem.ElementName = "Ping: -- ms";
                _pingElem.ElementColor = Color.gray;

                _trafficElem.ElementName = "Traffic: 0.0 / 0.0 KB/s";
                _trafficElem.ElementColor = Color.gray;
                return;
            }

            string roleStr = PingTracker.IsHost ? "Host" : "Client";
            _statusElem.ElementName = $"Status: {PingTracker.TransportName} ({roleStr})";
            _statusElem.ElementColor = Color.cyan;

            int ping = PingTracker.CurrentPingMs;
            float loss = PingTracker.CurrentLossPct;
            Color pingColor = PingTracker.GetPingColor(ping, loss);

            // The host sees an aggregate line with the tracker's value printed as is. A client
            // sees "-- ms" when the ping is negative.
            string pingStr = PingTracker.IsHost
                ? $"Avg Client Ping: {ping} ms | Max Loss: {loss:0.0}%"
                : $"Ping: {(ping >= 0 ? $"{ping} ms" : "-- ms")} | Loss: {loss:0.0}%";

            _pingElem.ElementName = pingStr;
            _pingElem.ElementColor = pingColor;

            _trafficElem.ElementName = $"Traffic: IN {PingTracker.InKBps:0.0} | OUT {PingTracker.OutKBps:0.0} KB/s";
            _trafficElem.ElementColor = Color.white;
        }
        catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void RefreshPlayersPage()
    {
        if (_playersPage is null) return;
        try
        {
            // Removes every element, including the refresh button, which is why that button is
            // added again first.
            _playersPage.RemoveAll();

            // The refresh button calls this same method, so pressing it rebuilds the whole page.
            _playersPage.CreateFunction(">> Refresh Player List <<", Color.cyan, RefreshPlayersPage);

            if (!PingTracker.IsConnected)
            {
                _playersPage.CreateFunction("Not connected to a server.", Color.gray, () => { });
                return;
            }

            // Sorted so the highest ping comes first. For example, pings 40, -1 and 120 become
            // 120, 40, -1, so players with no reading end up last.
            var players = PingTracker.PlayerStats.Values.OrderByDescending(p => p.PingMs).ToList();
            if (players.Count == 0)
            {
                _playersPage.CreateFunction("No remote connections yet.", Color.gray, () => { });
                return;
            }

            foreach (var p in players)
            {
                string pingStr = p.PingMs >= 0 ? $"{p.PingMs} ms" : "-- ms";
                string dispText = $"{p.Name}: {pingStr} (Loss {p.PacketLossPct:0.0}%)";
                Color color = PingTracker.GetPingColor(p.PingMs, p.PacketLossPct);

                // Each lambda captures that iteration's p and pingStr, so clicking a row shows
                // that player's ping, loss and traffic.
                _playersPage.CreateFunction(dispText, color, () =>
                {
                    NotificationHelper.Show(p.Name, $"Ping: {pingStr}\nLoss: {p.PacketLossPct:0.0}%\nIN {p.InKBps:0.0} OUT {p.OutKBps:0.0} KB/s");
                });
            }
        }
        catch (Exception ex)
        {
            // The page may be left partly rebuilt when this is reached.
            MelonLogger.Warning($"Error refreshing players page: {ex.Message}");
        }
    }
}
