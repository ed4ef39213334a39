/*
 * Keeps all settings in one MelonPreferences category and exposes typed accessors whose fallbacks
 * apply while the entries are still null, that is, before Initialize. Per-avatar hand offsets live
 * in a JSON string entry mirrored by a dictionary cache. The cache is loaded in Initialize, and
 * each set or reset serializes the whole dictionary back into the entry and saves the file.
 * Offsets are in meters and are clamped to 0.005–0.25 on both read and write.
 */
global using MelonLoader;
global using UnityEngine;
using System.Text.Json;

namespace FusionPing;

public static class ModConfig
{
    public static MelonPreferences_Category? PrefCategory { get; private set; }

    public static MelonPreferences_Entry<bool>? Enabled { get; private set; }
    public static MelonPreferences_Entry<bool>? HudEnabled { get; private set; }
    public static MelonPreferences_Entry<int>? HudAnchor { get; private set; }
    public static MelonPreferences_Entry<int>? HeadCorner { get; private set; }
    public static MelonPreferences_Entry<bool>? HudOnlyInServer { get; private set; }
    public static MelonPreferences_Entry<bool>? HudShowDetails { get; private set; }
    public static MelonPreferences_Entry<float>? HudScale { get; private set; }
    public static MelonPreferences_Entry<float>? HandSurfaceOffset { get; private set; }
    public static MelonPreferences_Entry<string>? PerAvatarOffsetsJson { get; private set; }
    public static MelonPreferences_Entry<bool>? HighPingAlertEnabled { get; private set; }
    public static MelonPreferences_Entry<int>? HighPingThresholdMs { get; private set; }
    public static MelonPreferences_Entry<float>? PacketLossAlertThresholdPct { get; private set; }
    public static MelonPreferences_Entry<bool>? ShowNotifications { get; private set; }

    // Cached per-avatar JSON dictionary
    private static Dictionary<string, float> _perAvatarOffsets = new();

    /// <summary>
    /// These fallbacks repeat the defaults passed to CreateEntry in Initialize, so behavior is the
    /// same before and after setup.
    /// </summary>
    public static bool IsModEnabled => Enabled?.Value ?? true;
    public static bool IsHudEnabled => HudEnabled?.Value ?? true;
    /// <summary>
    /// The stored int is cast straight to the enum with no range check.
    /// </summary>
    public static HudAnchorMode ActiveHudAnchor => (HudAnchorMode)(HudAnchor?.Value ?? (int)HudAnchorMode.LeftWrist);
    public static HeadHudCorner ActiveHeadCorner => (HeadHudCorner)(HeadCorner?.Value ?? (int)HeadHudCorner.TopLeft);
    public static bool IsHudOnlyInServer => HudOnlyInServer?.Value ?? true;
    public static bool IsHudShowDetails => HudShowDetails?.Value ?? true;
    public static float ActiveHudScale => HudScale?.Value ?? 1.0f;
    public static float ActiveHandSurfaceOffset => HandSurfaceOffset?.Value ?? 0.042f;
    public static bool IsHighPingAlertEnabled => HighPingAlertEnabled?.Value ?? true;
    public static int ActiveHighPingThresholdMs => HighPingThresholdMs?.Value ?? 180;
    public static float ActivePacketLossAlertThresholdPct => PacketLossAlertThresholdPct?.Value ?? 5.0f;
    public static bool IsShowNotifications => ShowNotifications?.Value ?? true;

    public static void Initialize()
    {
        PrefCategory = MelonPreferences.CreateCategory("FusionPing", "Fusion Ping");

        Enabled = PrefCategory.CreateEntry("Enabled", true, "Mod Enabled", "Enable or disable Fusion Ping.");
        HudEnabled = PrefCategory.CreateEntry("HudEnabled", true, "VR HUD Enabled", "Show floating ping indicator in-game.");
        HudAnchor = PrefCategory.CreateEntry("HudAnchor", 0, "HUD Anchor", "0 = Left Wrist, 1 = Right Wrist, 2 = Head HUD.");
        HeadCorner = PrefCategory.CreateEntry("HeadCorner", 0, "Head HUD Corner", "0 = TopLeft, 1 = TopRight, 2 = BottomLeft, 3 = BottomRight.");
        HudOnlyInServer = PrefCategory.CreateEntry("HudOnlyInServer", true, "Show Only In Server", "Hide the HUD when not connected to a Fusion server.");
        HudShowDetails = PrefCategory.CreateEntry("HudShowDetails", true, "Show Loss & Bandwidth", "Show packet loss % and KB/s below the ping value.");
        HudScale = PrefCategory.CreateEntry("HudScale", 1.0f, "HUD Scale", "Scale multiplier for the 3D HUD text.");
        HandSurfaceOffset = PrefCategory.CreateEntry("HandSurfaceOffset", 0.042f, "Hand Surface Offset", "Default distance in meters from palm center to back of hand.");
        PerAvatarOffsetsJson = PrefCategory.CreateEntry("PerAvatarOffsets", "{}", "Per-Avatar Hand Offsets", "Saved hand surface offsets per avatar ID (JSON).");
        HighPingAlertEnabled = PrefCategory.CreateEntry("HighPingAlertEnabled", true, "Lag Spike Alerts", "Show a notification when ping or packet loss exceeds threshold.");
        HighPingThresholdMs = PrefCategory.CreateEntry("HighPingThresholdMs", 180, "High Ping Threshold (ms)", "Ping in ms above which a lag warning is triggered.");
        PacketLossAlertThresholdPct = PrefCategory.CreateEntry("PacketLossAlertThresholdPct", 5.0f, "Packet Loss Threshold (%)", "Packet loss % above which a lag warning is triggered.");
        ShowNotifications = PrefCategory.CreateEntry("ShowNotifications", true, "Show Notifications", "Display BoneLib notifications.");

        // Load per-avatar offsets cache
        LoadPerAvatarOffsets();

        // Writes the file so it contains every entry, including ones newly created with defaults.
        PrefCategory.SaveToFile();
    }

    private static void LoadPerAvatarOffsets()
    {
        try
        {
            string json = PerAvatarOffsetsJson?.Value ?? "{}";
            // A JSON "null" yields null, which becomes an empty dictionary; malformed JSON lands
            // in the catch and gives an empty dictionary too.
            _perAvatarOffsets = JsonSerializer.Deserialize<Dictionary<string, float>>(json) ?? new();
        }
        catch
        {
            _perAvatarOffsets = new();
        }
    }

    public static float GetHandOffsetForAvatar(string avatarId)
    {
        // A blank ID or an avatar with no saved value gets the global offset. Saved values are
        // clamped on read, so a hand-edited 0.5 is returned as 0.25.
        if (!string.IsNullOrWhiteSpace(avatarId) && _perAvatarOffsets.TryGetValue(avatarId, out float saved))
            return Math.Clamp(saved, 0.005f, 0.25f);

        return ActiveHandSurfaceOffset;
    }

    public static void SetHandOffsetForAvatar(string avatarId, float offset)
    {
        // For example, 0.3 becomes 0.25 and 0.001 becomes 0.005.
        float clamped = Math.Clamp(offset, 0.005f, 0.25f);

        if (!string.IsNullOrWhiteSpace(avatarId))
        {
            // Overwrites any earlier value for the same avatar.
            _perAvatarOffsets[avatarId] = clamped;
            if (PerAvatarOffsetsJson is not null)
                PerAvatarOffsetsJson.Value = JsonSerializer.Serialize(_perAvatarOffsets);
        }
        else
        {
            // Global fallback
            if (HandSurfaceOffset is not null) HandSurfaceOffset.Value = clamped;
        }

        PrefCategory?.SaveToFile();
    }

    public static void ResetHandOffsetForAvatar(string avatarId)
    {
        // Remove returns false when the avatar had no entry, and then nothing is saved; a blank ID
        // never touches the global offset.
        if (!string.IsNullOrWhiteSpace(avatarId) && _perAvatarOffsets.Remove(avatarId))
        {
            if (PerAvatarOffsetsJson is not null)
                PerAvatarOffsetsJson.Value = JsonSerializer.Serialize(_perAvatarOffsets);
            PrefCategory?.SaveToFile();
        }
    }
}
