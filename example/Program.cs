// The start: does the host's part for the mod. As MelonLoader it loads the mod and its
// dependencies; as the game it spawns the player's rig, loads levels and runs frames; as the
// player it reads commands from standard input, one a line, each handled between two frames.
using System.Collections.Concurrent;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using FusionPing;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using LabFusion.Network;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

// The first argument is sent as the player's name when hosting or joining. The avatar ID, hand
// size and height are used for every rig spawned later, so they carry over level loads. levelIndex
// is raised before each load, so the first level is 1.
string playerName = args.Length > 0 ? args[0] : "Player";
string avatarId = "default";
float handSize = 1f, height = 1f;
int levelIndex = 0;

// The loader has LabFusion and BoneLib loaded before any mod's late start.
Assembly.Load("LabFusion");
Assembly.Load("BoneLib");
var mod = new MainMod();
// Both start calls run before the first LoadLevel, so whatever the mod sets up in them is in place
// when OnSceneWasLoaded and the level-loaded hook run.
mod.OnInitializeMelon();
mod.OnLateInitializeMelon();
LoadLevel();

// The queue is the only state shared with the reader thread. Commands are taken off it and run on
// the main thread, between frames, never while an update is running.
var commands = new ConcurrentQueue<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line) commands.Enqueue(line);
    // When input ends, ReadLine returns null. The quit queued here then leaves the session and
    // ends the loop. The thread is a background thread, so it never keeps the process alive.
    commands.Enqueue("quit");
}) { IsBackground = true }.Start();

// About 60 frames a second: LabFusion's update first, then the mods'.
while (true)
{
    while (commands.TryDequeue(out var line))
    {
        try
        {
            // Splitting into at most two parts keeps everything after the first space as one
            // argument, e.g. "avatar abc 1.2 0.9" gives "avatar" and "abc 1.2 0.9". A false result
            // returns from the top-level code and ends the program.
            if (!Run(line.Trim().Split(' ', 2))) return;
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or System.Net.Sockets.SocketException)
        {
            Console.WriteLine($"Could not run '{line}': {ex.Message}");
        }
    }
    NetworkInfo.Layer.Update();
    mod.OnUpdate();
    Thread.Sleep(16);
}

bool Run(string[] command)
{
    // A command with no second word gets an empty argument. For host or join, int.Parse then
    // throws FormatException, which the loop reports. For avatar, parts is empty and parts[0]
    // throws IndexOutOfRangeException.
    string argument = command.Length > 1 ? command[1].Trim() : "";
    switch (command[0])
    {
        // Host and Join each leave any current session first, so switching between them needs no
        // leave in between.
        case "host": NetworkInfo.Layer.Host(int.Parse(argument), playerName); break;
        case "join": NetworkInfo.Layer.Join(int.Parse(argument), playerName); break;
        case "leave": NetworkInfo.Layer.Leave(); break;
        case "menu": PrintPage(Page.Root, 0); break;
        case "click": Click(argument.Split('/')); break;
        case "hud": PrintHud(); break;
        case "avatar":
            // Empty entries are dropped, so repeated spaces do not shift HAND and HEIGHT. A value
            // left out resets to 1 rather than keeping the previous one.
            string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            avatarId = parts[0];
            handSize = parts.Length > 1 ? float.Parse(parts[1]) : 1f;
            height = parts.Length > 2 ? float.Parse(parts[2]) : 1f;
            // The rig is replaced at once, but the mod is not told: no level-loaded hook is raised
            // here.
            SpawnRig();
            Console.WriteLine($"Avatar {avatarId}: hand {handSize}, height {height}");
            break;
        case "level": LoadLevel(); break;
        case "quit":
            NetworkInfo.Layer.Leave();
            return false;
        default:
            // An empty line reaches this help too, since it splits into one empty word.
            Console.WriteLine("Commands: host PORT, join PORT, leave, menu, click PATH, hud, avatar ID [HAND] [HEIGHT], level, quit");
            break;
    }
    return true;
}

// A level load spawns a new rig, then tells the mods.
void LoadLevel()
{
    // The rig is spawned before the mod is told about the level, so handlers of the level-loaded
    // hook already find the new hands and head. Names run "Level 1", "Level 2" and so on.
    SpawnRig();
    string level = $"Level {++levelIndex}";
    Console.WriteLine($"Loaded {level}");
    mod.OnSceneWasLoaded(levelIndex, level);
    Hooking.LevelLoaded(new LevelInfo(level));
}

void SpawnRig()
{
    // Every Player value is replaced with a new object. Anything parented to the old rig, such as
    // a HUD, is no longer reached through Player.
    Player.LeftHand = SpawnHand("LeftHand");
    Player.RightHand = SpawnHand("RightHand");
    Player.Head = new GameObject("Head").transform;
    Player.RigManager = new GameObject("RigManager").AddComponent<RigManager>();
    Player.RigManager.avatarID = avatarId;
    Player.Avatar = new GameObject(avatarId).AddComponent<Avatar>();
    Player.Avatar.handSizeMult = handSize;
    Player.Avatar.heightPercent = height;
}

static Hand SpawnHand(string name)
{
    var hand = new GameObject(name).AddComponent<Hand>();
    // The palm is a child of the hand, and PrintHud searches the palm's direct children for the
    // HUD.
    hand.palmPositionTransform = new GameObject(name + "Palm").transform;
    hand.palmPositionTransform.SetParent(hand.transform, false);
    return hand;
}

// Each page link is followed straight away, so a sub-page's elements are printed right under its
// link, indented two more spaces per level.
static void PrintPage(Page page, int depth)
{
    foreach (var element in page.Elements)
    {
        Console.WriteLine($"{new string(' ', depth * 2)}{Describe(element)}");
        if (element is PageLinkElement link) PrintPage(link.LinkedPage, depth + 1);
    }
}

static string Describe(Element element) =>
    element is BoolElement toggle ? $"{element.ElementName}: {(toggle.Value ? "on" : "off")}" : element.ElementName;

// Each part of the path is matched by how the element's name starts.
static void Click(string[] path)
{
    var page = Page.Root;
    for (int i = 0; i < path.Length; i++)
    {
        var element = page.Elements.FirstOrDefault(e => e.ElementName.StartsWith(path[i].Trim(), StringComparison.OrdinalIgnoreCase));
        if (element is PageLinkElement link && i < path.Length - 1)
        {
            page = link.LinkedPage;
            continue;
        }
        if (element is null || i < path.Length - 1)
        {
            Console.WriteLine($"No element '{path[i]}' in {page.Name}");
            return;
        }
        element.OnElementSelected();
        if (element is PageLinkElement opened) PrintPage(opened.LinkedPage, 0);
        else Console.WriteLine($"Pressed: {Describe(element)}");
    }
}

static void PrintHud()
{
    // The HUD is looked for on the left palm, then the right palm, then the head, and the first
    // anchor holding a FusionPing_HUD child wins. A missing hand or head is skipped through the
    // null checks.
    var hud = new[] { Player.LeftHand?.palmPositionTransform, Player.RightHand?.palmPositionTransform, Player.Head }
        .Select(anchor => anchor?.Find("FusionPing_HUD"))
        .FirstOrDefault(found => found != null);
    var text = hud?.gameObject.GetComponent<TextMeshPro>();
    if (hud is null || text is null)
    {
        Console.WriteLine("HUD: none");
        return;
    }
    // activeSelf is the HUD object's own flag, so a HUD switched off by the mod still prints as
    // hidden rather than none.
    Console.WriteLine($"HUD: {(hud.gameObject.activeSelf ? "active" : "hidden")} on {hud.parent?.name}");
    Console.WriteLine($"  position {hud.localPosition}, rotation {hud.localRotation}, scale {hud.localScale}");
    // Each further line of the text is indented eight spaces, the width of "  text: ", so it lines
    // up under the first line.
    Console.WriteLine($"  text: {text.text.Replace("\n", "\n        ")}");
    Console.WriteLine($"  shader {text.fontMaterial.shader.name}, render queue {text.fontMaterial.renderQueue}, sorting order {text.sortingOrder}");
}
