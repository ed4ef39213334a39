/*
 * Checks the mod's settings end to end by pressing BoneMenu elements through Harness.Press with
 * slash-separated paths, then reading ModConfig and the preferences file. Harness.Start begins a
 * fresh run, and Harness.Start(sameDirectory: true) starts again over the same files, so a value
 * only counts as saved if it is still there after that second start. The tests cover the written
 * entry count, clamping, per-avatar hand offsets, wrapping cycles, and the mod and notification
 * toggles.
 */
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace FusionPing.Tests;

public class SettingsTests
{
    private const string PreferenceFile = "UserData/MelonPreferences.cfg";

    [Fact]
    public void StartWritesEveryEntryAndASavedValueIsReadAtTheNextStart()
    {
        Harness.Start();
        string file = File.ReadAllText(PreferenceFile);
        Assert.StartsWith("[FusionPing]", file);
        // Counts lines that begin with a word followed by " = ", so exactly 13 entries must be
        // written under the [FusionPing] section on the first start.
        Assert.Equal(13, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);

        Harness.Press("VR HUD Settings/HUD Size/Preset: 2.50x");
        Harness.Press("Lag Alerts/Ping Threshold/250 ms");
        Harness.Start(sameDirectory: true);

        Assert.Equal(2.5f, ModConfig.ActiveHudScale);
        Assert.Equal(250, ModConfig.ActiveHighPingThresholdMs);
    }

    [Fact]
    public void HandOffsetsAreClampedKeptPerAvatarAndReset()
    {
        Harness.Start();
        BoneLib.Player.RigManager = new GameObject("Rig").AddComponent<RigManager>();
        BoneLib.Player.RigManager.avatarID = "tall";

        Harness.Press("VR HUD Settings/Hand Surface Offset/Preset: 20.0 cm");
        Harness.Press("VR HUD Settings/Hand Surface Offset/+ Move Further");
        // The 20.0 cm preset is 0.200, and one "+ Move Further" press brings it to 0.205, so a
        // step is 0.005 m; the check uses 4 decimal places.
        Assert.Equal(0.205f, ModConfig.GetHandOffsetForAvatar("tall"), 4);
        // An avatar with no saved entry falls back to the global offset, 0.042 by default.
        Assert.Equal(0.042f, ModConfig.GetHandOffsetForAvatar("other"));
        ModConfig.SetHandOffsetForAvatar("tall", 0.3f);
        // Setting 0.3 is stored as 0.25, which is the upper bound.
        Assert.Equal(0.25f, ModConfig.GetHandOffsetForAvatar("tall"));

        // A blank avatar ID changes the global offset, which every unsaved avatar uses.
        ModConfig.SetHandOffsetForAvatar(" ", 0.001f);
        // 0.001 is raised to the 0.005 lower bound.
        Assert.Equal(0.005f, ModConfig.ActiveHandSurfaceOffset);
        Assert.Equal(0.005f, ModConfig.GetHandOffsetForAvatar("other"));

        Harness.Start(sameDirectory: true);
        Assert.Equal(0.25f, ModConfig.GetHandOffsetForAvatar("tall"));
        Harness.Press("VR HUD Settings/Hand Surface Offset/Reset This Avatar");
        // After a reset, "tall" no longer has its own entry and reads the global 0.005 that
        // survived the restart.
        Assert.Equal(0.005f, ModConfig.GetHandOffsetForAvatar("tall"));

        // The per-avatar JSON is malformed and no other entry is in the file, so after the restart
        // "tall" and the global offset both read the default 0.042.
        File.WriteAllText(PreferenceFile, "[FusionPing]\nPerAvatarOffsets = '{\"tall\": oops'\n");
        Harness.Start(sameDirectory: true);
        Assert.Equal(0.042f, ModConfig.GetHandOffsetForAvatar("tall"));
    }

    [Fact]
    public void AnchorAndCornerCyclesWrapAndSizeButtonsClamp()
    {
        Harness.Start();
        // Three presses of Anchor and four of Head Corner each come back to the first value, which
        // is why both are 0 afterwards.
        foreach (string anchor in new[] { "RightWrist", "HeadHud", "LeftWrist" })
            Assert.Equal($"Anchor: {anchor}", Harness.Press("VR HUD Settings/Anchor").ElementName);
        foreach (string corner in new[] { "TopRight", "BottomLeft", "BottomRight", "TopLeft" })
            Assert.Equal($"Head Corner: {corner}", Harness.Press("VR HUD Settings/Head Corner").ElementName);
        Assert.Equal(0, ModConfig.HudAnchor!.Value);
        Assert.Equal(0, ModConfig.HeadCorner!.Value);

        Harness.Press("VR HUD Settings/HUD Size/Preset: 2.50x");
        // From 2.50x, four increases stop at the 3.0 maximum.
        for (int i = 0; i < 4; i++) Harness.Press("VR HUD Settings/HUD Size/+ Increase");
        Assert.Equal(3.0f, ModConfig.ActiveHudScale);
        Harness.Press("VR HUD Settings/HUD Size/Preset: 0.50x");
        for (int i = 0; i < 2; i++) Harness.Press("VR HUD Settings/HUD Size/- Decrease");
        Assert.Equal(0.3f, ModConfig.ActiveHudScale);
        // The Current Size element's name shows the scale with two decimals.
        var display = Harness.Press("VR HUD Settings/HUD Size/Current Size");
        Assert.Equal("Current Size: 0.30x", display.ElementName);
    }

    [Fact]
    public void ModAndNotificationTogglesSaveAndNotify()
    {
        Harness.Start();
        // Mod Enabled starts true, so one press turns it off, saves "Enabled = false" and sends a
        // notification.
        var modToggle = (BoolElement)Harness.Press("Mod Enabled");
        Assert.False(modToggle.Value);
        Assert.False(ModConfig.IsModEnabled);
        Assert.Contains("Enabled = false", File.ReadAllText(PreferenceFile));
        Assert.Contains("[Notification Information] Fusion Ping: Mod DISABLED", Harness.Output.ToString());

        Harness.Press("Show Notifications");
        Harness.Press("Mod Enabled");
        Assert.True(ModConfig.IsModEnabled);
        Assert.False(ModConfig.IsShowNotifications);
        // With notifications turned off, enabling the mod again writes no "Mod ENABLED" message.
        Assert.DoesNotContain("Mod ENABLED", Harness.Output.ToString());
    }
}
