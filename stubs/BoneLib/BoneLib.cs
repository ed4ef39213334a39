// Stand-in for BoneLib: notifications printed to the console, the player's rig (set by whoever
// spawns it) and the level-loaded hook.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Hand? LeftHand { get; set; }
        public static Hand? RightHand { get; set; }
        public static Transform? Head { get; set; }
        public static RigManager? RigManager { get; set; }
        public static Il2CppSLZ.VRMK.Avatar? Avatar { get; set; }
    }

    public class LevelInfo
    {
        public LevelInfo(string title) => this.title = title;

        public string title;
    }

    public static class Hooking
    {
        public static event Action<LevelInfo>? OnLevelLoaded;

        /// <summary>Called by the game once a level has loaded.</summary>
        public static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public NotificationText(string text, Color color)
        {
            Text = text;
            Color = color;
        }

        public string Text { get; }
        public Color Color { get; }
    }

    public class Notification
    {
        public NotificationText? Title { get; set; }
        public NotificationText? Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; }
        public bool ShowTitleOnPopup { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// PopupLength and ShowTitleOnPopup are ignored here. BoneLib instead shows the
        /// notification in the game for that long.
        /// </summary>
        public static void Send(Notification notification) =>
            Console.WriteLine($"[Notification {notification.Type}] {notification.Title?.Text}: {notification.Message?.Text}");
    }
}
