/*
 * Sends BoneLib popup notifications with the mod's teal title color and white message text. Every
 * send is skipped when the Show Notifications setting is off, and errors while sending are logged
 * as warnings rather than thrown. ShowWarning and ShowSuccess only fix the notification type;
 * warnings default to 3.0 seconds, the others to 2.5.
 */
global using Il2CppSLZ.Marrow;
global using MelonLoader;
global using UnityEngine;
using BoneLib.Notifications;

namespace FusionPing;

public static class NotificationHelper
{
    public static void Show(string title, string message, NotificationType type = NotificationType.Information, float duration = 2.5f)
    {
        // Every notification in the mod passes through here, so this one check silences them all.
        if (!ModConfig.IsShowNotifications) return;

        try
        {
            var notification = new Notification
            {
                Title = new NotificationText(title, new Color(0.0f, 0.9f, 0.6f)),
                Message = new NotificationText(message, Color.white),
                Type = type,
                PopupLength = duration,
                ShowTitleOnPopup = true
            };
            Notifier.Send(notification);
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"Could not send BoneLib notification: {ex.Message}");
        }
    }

    public static void ShowWarning(string title, string message, float duration = 3.0f)
    {
        Show(title, message, NotificationType.Warning, duration);
    }

    public static void ShowSuccess(string title, string message, float duration = 2.5f)
    {
        Show(title, message, NotificationType.Success, duration);
    }
}
