/*
 * Measures round-trip time with a module message that carries a Stopwatch timestamp. A ping is
 * echoed back as a pong with the same timestamp. When the pong returns, the elapsed time is
 * measured on the sender's own clock and handed to PingTracker.
 */
using LabFusion.SDK.Modules;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using System;
using System.Diagnostics;

namespace FusionPing
{
    public sealed class PingData : INetSerializable
    {
        public bool IsPong;
        public byte SenderSmallId;
        public long TimestampTicks;

        /// <summary>
        /// One bool (1 byte), one byte and one long (8 bytes) make 10.
        /// </summary>
        public int? GetSize() => 10;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref IsPong);
            serializer.SerializeValue(ref SenderSmallId);
            serializer.SerializeValue(ref TimestampTicks);
        }
    }

    public sealed class PingMessageHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PingData>();
            if (data == null)
            {
                return;
            }

            if (!data.IsPong) // It's a Ping
            {
                var pong = new PingData
                {
                    IsPong = true,
                    SenderSmallId = PlayerIDManager.LocalSmallID,
                    TimestampTicks = data.TimestampTicks
                };

                // The host answers the sender directly, while a client routes its reply to the
                // server; both use the unreliable channel.
                if (NetworkInfo.IsHost && received.Sender != null)
                {
                    var route = new MessageRoute(received.Sender.Value, NetworkChannel.Unreliable);
                    MessageRelay.RelayModule<PingMessageHandler, PingData>(pong, route);
                }
                else if (NetworkInfo.IsClient)
                {
                    var route = new MessageRoute(RelayType.ToServer, NetworkChannel.Unreliable);
                    MessageRelay.RelayModule<PingMessageHandler, PingData>(pong, route);
                }
            }
            else // It's a Pong
            {
                long elapsedTicks = Stopwatch.GetTimestamp() - data.TimestampTicks;
                if (elapsedTicks < 0) return;
                // Converts ticks to milliseconds; at a Frequency of 10,000,000, 450,000 ticks is
                // 45 ms. A negative difference is dropped above.
                double elapsedMs = elapsedTicks * 1000.0 / Stopwatch.Frequency;
                PingTracker.RecordModulePong(data.SenderSmallId, (int)Math.Round(elapsedMs));
            }
        }
    }
}
