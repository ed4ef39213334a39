/*
 * MelonLoader entry point that wires the mod's parts into the game. Config and HUD are set up in
 * the first init stage. The LabFusion and BoneLib integrations wait for late init, run only when
 * the matching assembly is loaded, and are wrapped separately so that a failure in one is logged
 * without stopping the other. Every frame updates the ping tracker and then the HUD. Both
 * MelonLoader scene loads and BoneLib level loads refresh the HUD and the menu status.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Reflection;
global using BoneLib;
global using BoneLib.BoneMenu;
global using LabFusion.Network;
global using LabFusion.SDK.Modules;
global using LabFusion.Utilities;
global using MelonLoader;
global using UnityEngine;

namespace FusionPing;

public class MainMod : MelonMod
{
    public override void OnInitializeMelon()
    {
        // Runs first so the preference entries exist before the HUD or the menu read them.
        ModConfig.Initialize();
        PingHud.Initialize();
        MelonLogger.Msg("FusionPing initialized successfully!");
    }

    public override void OnLateInitializeMelon()
    {
        TryInitFusion();
        TryInitBoneLib();
    }

    public override void OnUpdate()
    {
        PingTracker.OnUpdate();
        PingHud.OnUpdate();
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        PingHud.OnSceneLoaded();
        BoneMenuIntegration.RefreshStatus();
    }

    private void TryInitFusion()
    {
        try
        {
            // Detects the mod by assembly name among those already loaded, so nothing that needs
            // LabFusion types runs when it is absent.
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "LabFusion"))
            {
                RegisterFusionHandlers();
                MelonLogger.Msg("LabFusion integration initialized!");
            }
            else
            {
                MelonLogger.Warning("LabFusion not detected. Ping tracking will be inactive.");
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"LabFusion integration failed: {ex.Message}");
        }
    }

    private static void RegisterFusionHandlers()
    {
        ModuleMessageManager.RegisterHandler<PingMessageHandler>();
        // Clears the tracker's stats whenever Fusion reports a disconnect.
        MultiplayerHooking.OnDisconnected += PingTracker.Reset;
    }

    private void TryInitBoneLib()
    {
        try
        {
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BoneLib"))
            {
                HookBoneLibEvents();
                // Builds the menu only after the level hook is registered; if SetupMenu throws,
                // the catch below logs it.
                BoneMenuIntegration.SetupMenu();
                MelonLogger.Msg("BoneLib integration & BoneMenu initialized!");
            }
            else
            {
                MelonLogger.Warning("BoneLib not detected. Running without BoneMenu.");
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"BoneLib integration failed: {ex.Message}");
        }
    }

    private static void HookBoneLibEvents()
    {
        Hooking.OnLevelLoaded += OnLevelLoaded;
    }

    private static void OnLevelLoaded(LevelInfo _)
    {
        try
        {
            PingHud.OnSceneLoaded();
            BoneMenuIntegration.RefreshStatus();
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"Error on LevelLoaded hook: {ex.Message}");
        }
    }
}
