// Small working replacement for BoneLib, the modding library that no registry here serves: the game hooks,
// the local player, and notifications. Written from the mod's calls.
using System;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
        public string title;
    }

    // Raised by the game (the stand-in's Health) and by the host when a level loads.
    public static class Hooking
    {
        public static Action<LevelInfo> OnLevelLoaded;
        public static Action<RigManager, float> OnPlayerDamageReceived;
        public static Action<RigManager> OnPlayerDeath;
    }

    public static class Player
    {
        // The level's RigManager, or null when the level has none.
        public static RigManager RigManager
        {
            get
            {
                var rigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
                return rigs.Length > 0 ? rigs[0] : null;
            }
        }

        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        public static BaseController LeftController => RigManager?.ControllerRig?.leftController;
        public static BaseController RightController => RigManager?.ControllerRig?.rightController;
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public NotificationType Type { get; set; }
        public float PopupLength { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
            => Console.WriteLine($"[Notification] {notification.Title}: {notification.Message}");
    }
}
