/*
 * Holds one player's connection stats. PlatformId is fixed once built, while the other fields can
 * be updated. Name defaults to "Player" and Source defaults to "Steam".
 */
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Scene;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;

namespace FusionPing
{
    public sealed class PlayerPingInfo
    {
        public ulong PlatformId { get; init; }
        public byte SmallId { get; set; }
        public string Name { get; set; } = "Player";
        public int PingMs { get; set; }
        public float PacketLossPct { get; set; }
        public float InKBps { get; set; }
        public float OutKBps { get; set; }
        public int PendingReliableBytes { get; set; }
        public string Source { get; set; } = "Steam";
    }
}
