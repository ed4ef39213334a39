// Stand-in for LabFusion's messages: serializers over bytes, routes, and the module relay that hands
// a message to the network layer.
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref bool value);
        void SerializeValue(ref byte value);
        void SerializeValue(ref long value);
    }

    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;

        public NetWriter() => _writer = new BinaryWriter(_stream);

        public bool IsReader => false;
        public void SerializeValue(ref bool value) => _writer.Write(value);
        public void SerializeValue(ref byte value) => _writer.Write(value);
        public void SerializeValue(ref long value) => _writer.Write(value);

        public byte[] ToArray() => _stream.ToArray();
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _reader;

        public NetReader(byte[] bytes) => _reader = new BinaryReader(new MemoryStream(bytes));

        public bool IsReader => true;
        public void SerializeValue(ref bool value) => value = _reader.ReadBoolean();
        public void SerializeValue(ref byte value) => value = _reader.ReadByte();
        public void SerializeValue(ref long value) => value = _reader.ReadInt64();
    }
}

namespace LabFusion.Network
{
    public enum RelayType : byte { None, ToServer, ToClients, ToOtherClients, ToTarget, ToTargets }

    public enum NetworkChannel : byte { Reliable, Unreliable }

    public readonly struct MessageRoute
    {
        public MessageRoute(RelayType type, NetworkChannel channel)
        {
            Type = type;
            Target = 0;
            Channel = channel;
        }

        public MessageRoute(byte target, NetworkChannel channel) : this(RelayType.ToTarget, channel) => Target = target;

        public RelayType Type { get; }
        public byte Target { get; }
        /// <summary>
        /// The stub's layer never reads this channel and sends every message the same way over UDP.
        /// In LabFusion the channel decides whether a message is sent reliably or unreliably.
        /// </summary>
        public NetworkChannel Channel { get; }
    }

    public sealed class ReceivedMessage
    {
        public byte? Sender { get; init; }
        public byte[] Bytes { get; init; } = Array.Empty<byte>();

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(Bytes));
            return data;
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            var writer = new NetWriter();
            data.Serialize(writer);
            NetworkInfo.Layer.SendModule(ModuleMessageManager.TagOf(typeof(TMessage)), route, writer.ToArray());
        }
    }

    public static class NetworkInfo
    {
        public static UdpNetworkLayer Layer { get; } = new();
        public static bool HasServer => Layer.HasServer;
        public static bool IsHost => Layer.IsHost;
        public static bool IsClient => HasServer && !IsHost;

        /// <summary>Bytes received and sent in this frame, set by the layer's update.</summary>
        public static int BytesDown { get; internal set; }
        public static int BytesUp { get; internal set; }
    }
}
