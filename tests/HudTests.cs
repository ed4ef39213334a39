/*
 * Checks, over a few frames of the mod, where its HUD text object shows up, how it is drawn, and
 * that it follows a newly spawned rig after a level load and can be switched off. Each step
 * presses a menu path, runs one OnUpdate, then looks for the HUD among an anchor's direct
 * children.
 */
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace FusionPing.Tests;

public class HudTests
{
    /// <summary>
    /// Each call gives BoneLib.Player fresh hands and a fresh head with no HUD on them. The palms
    /// are named Palm, unlike the example program's, which does not matter because the HUD is
    /// looked up by its own name among the palm's children.
    /// </summary>
    private static void SpawnRig()
    {
        foreach (bool left in new[] { true, false })
        {
            var hand = new GameObject(left ? "LeftHand" : "RightHand").AddComponent<Hand>();
            hand.palmPositionTransform = new GameObject("Palm").transform;
            hand.palmPositionTransform.SetParent(hand.transform, false);
            if (left) BoneLib.Player.LeftHand = hand;
            else BoneLib.Player.RightHand = hand;
        }
        BoneLib.Player.Head = new GameObject("Head").transform;
    }

    /// <summary>
    /// Gives null when the anchor is null, when it has no child named FusionPing_HUD, or when that
    /// child has no TextMeshPro.
    /// </summary>
    private static TextMeshPro? Hud(Transform? anchor) => anchor?.Find("FusionPing_HUD")?.gameObject.GetComponent<TextMeshPro>();

    [Fact]
    public void HudShowsOnTheChosenAnchorAndMovesToTheNewRigAfterALevelLoad()
    {
        var mod = Harness.Start();
        SpawnRig();
        mod.OnUpdate();
        // With the default settings and no server, the left palm carries no HUD after an update.
        Assert.Null(Hud(BoneLib.Player.LeftHand!.palmPositionTransform));

        // Once this toggle is pressed, the offline HUD appears on the left palm, in gray, on the
        // default render queue of 3000.
        Harness.Press("VR HUD Settings/Show Only In Server");
        mod.OnUpdate();
        var wrist = Hud(BoneLib.Player.LeftHand.palmPositionTransform)!;
        Assert.Equal("<color=#999999>OFFLINE</color>", wrist.text);
        Assert.Equal(3000, wrist.fontMaterial.renderQueue);

        // After two presses of Anchor, the HUD is gone from the left palm and sits on the head,
        // where it uses the overlay shader, render queue 4500 and sorting order 32767.
        Harness.Press("VR HUD Settings/Anchor");
        Harness.Press("VR HUD Settings/Anchor");
        mod.OnUpdate();
        Assert.Null(Hud(BoneLib.Player.LeftHand.palmPositionTransform));
        var head = Hud(BoneLib.Player.Head)!;
        Assert.Equal("TextMeshPro/Distance Field Overlay", head.fontMaterial.shader.name);
        Assert.Equal(4500, head.fontMaterial.renderQueue);
        Assert.Equal(32767, head.sortingOrder);

        // The new rig has no HUD until the level-loaded hook is raised and the next update runs.
        SpawnRig();
        BoneLib.Hooking.LevelLoaded(new BoneLib.LevelInfo("Next"));
        mod.OnUpdate();
        Assert.NotNull(Hud(BoneLib.Player.Head));

        // Turning the HUD off keeps its object under the head but makes it inactive.
        Harness.Press("VR HUD Settings/VR HUD Enabled");
        mod.OnUpdate();
        Assert.False(Hud(BoneLib.Player.Head)!.gameObject.activeSelf);
    }
}
