// Stand-in for LabFusion's players, module handlers and hooks.
using LabFusion.Network;

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        public PlayerID(byte smallId, ulong platformId, string username)
        {
            SmallID = smallId;
            PlatformID = platformId;
            Metadata = new PlayerMetadata(username);
        }

        public byte SmallID { get; }
        public ulong PlatformID { get; }
        public PlayerMetadata Metadata { get; }
        public bool IsMe => SmallID == PlayerIDManager.LocalSmallID;
    }

    public sealed class PlayerMetadata
    {
        /// <summary>
        /// In this stub the username is fixed when the player is created. In LabFusion, metadata
        /// variables are synced over the network and can change during a session.
        /// </summary>
        public PlayerMetadata(string username) => Username = new MetadataVariable(username);

        public MetadataVariable Username { get; }
    }

    public sealed class MetadataVariable
    {
        private readonly string _value;

        public MetadataVariable(string value) => _value = value;

        public string GetValue() => _value;
    }

    public static class PlayerIDManager
    {
        /// <summary>Every player in the session, this one included.</summary>
        public static List<PlayerID> PlayerIDs { get; } = new();
        public static byte LocalSmallID { get; internal set; }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);

        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();

        /// <summary>The type's full name, the same on both ends of a connection.</summary>
        internal static string TagOf(Type type) => type.FullName!;

        internal static ModuleMessageHandler? GetHandler(string tag) => Handlers.GetValueOrDefault(tag);

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[TagOf(typeof(T))] = new T();
    }
}

namespace LabFusion.Utilities
{
    public delegate void ServerEvent();

    public static class MultiplayerHooking
    {
        public static event ServerEvent? OnDisconnected;

        internal static void Disconnected() => OnDisconnected?.Invoke();
    }
}

namespace LabFusion.Scene
{
    /// <summary>Nothing in this namespace is called; the type lets the mod's using compile.</summary>
    public static class SceneNamespace { }
}
