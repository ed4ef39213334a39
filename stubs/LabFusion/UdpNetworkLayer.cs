// Stand-in for LabFusion's network layer: a server and its clients talk over UDP on 127.0.0.1.
// Messages are read and handled on the caller's thread, in Update, once a frame.
using System.Net;
using System.Net.Sockets;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;

namespace LabFusion.Network;

public sealed class UdpNetworkLayer
{
    private enum Kind : byte { Join, Players, Leave, Module }

    /// <summary>
    /// Each process draws a random platform ID here. In LabFusion the platform ID comes from the
    /// player's platform account.
    /// </summary>
    private readonly ulong _platformId = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
    private readonly Dictionary<byte, IPEndPoint> _clients = new();
    private UdpClient? _udp;
    private IPEndPoint? _server;
    private int _sentSinceUpdate;

    public string Title => "UDP";
    public bool HasServer { get; private set; }
    public bool IsHost { get; private set; }

    /// <summary>This process becomes the server and player 0.</summary>
    public void Host(int port, string username)
    {
        Leave();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        HasServer = IsHost = true;
        PlayerIDManager.LocalSmallID = 0;
        PlayerIDManager.PlayerIDs.Add(new PlayerID(0, _platformId, username));
        Console.WriteLine($"[LabFusion] Hosting on 127.0.0.1:{port}");
    }

    /// <summary>Asks the server at 127.0.0.1:port to join; the player list it sends back connects this process.</summary>
    public void Join(int port, string username)
    {
        Leave();
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _server = new IPEndPoint(IPAddress.Loopback, port);
        Send(_server, Kind.Join, w =>
        {
            w.Write(_platformId);
            w.Write(username);
        });
        Console.WriteLine($"[LabFusion] Joining 127.0.0.1:{port}");
    }

    /// <summary>Tells the other side, closes the socket and raises OnDisconnected.</summary>
    public void Leave()
    {
        if (_udp == null) return;
        foreach (var endPoint in _server != null ? new[] { _server } : _clients.Values.ToArray())
            Send(endPoint, Kind.Leave, _ => { });
        bool wasConnected = HasServer;
        _udp.Dispose();
        _udp = null;
        _server = null;
        _clients.Clear();
        HasServer = IsHost = false;
        PlayerIDManager.PlayerIDs.Clear();
        PlayerIDManager.LocalSmallID = 0;
        Console.WriteLine("[LabFusion] Left the server");
        if (wasConnected) MultiplayerHooking.Disconnected();
    }

    /// <summary>Handles what has arrived and sets this frame's byte counts.</summary>
    public void Update()
    {
        NetworkInfo.BytesUp = _sentSinceUpdate;
        _sentSinceUpdate = 0;
        int received = 0;
        while (_udp is { Available: > 0 })
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                byte[] bytes = _udp.Receive(ref from);
                received += bytes.Length;
                Handle(from, new BinaryReader(new MemoryStream(bytes)));
            }
            catch (Exception ex) when (ex is SocketException or IOException)
            {
                Console.WriteLine($"[LabFusion] Dropped a message: {ex.Message}");
            }
        }
        NetworkInfo.BytesDown = received;
    }

    /// <summary>
    /// The route's channel is ignored here, so a route marked Reliable gets no retry or delivery
    /// guarantee over this UDP socket.
    /// </summary>
    internal void SendModule(string tag, MessageRoute route, byte[] data)
    {
        if (IsHost) Route(PlayerIDManager.LocalSmallID, route.Type, route.Target, tag, data);
        else if (_server != null) SendModule(_server, PlayerIDManager.LocalSmallID, route.Type, route.Target, tag, data);
    }

    private void Handle(IPEndPoint from, BinaryReader reader)
    {
        switch ((Kind)reader.ReadByte())
        {
            case Kind.Join when IsHost:
                byte smallId = 1;
                while (_clients.ContainsKey(smallId)) smallId++;
                _clients[smallId] = from;
                var player = new PlayerID(smallId, reader.ReadUInt64(), reader.ReadString());
                PlayerIDManager.PlayerIDs.Add(player);
                Console.WriteLine($"[LabFusion] {player.Metadata.Username.GetValue()} joined");
                SendPlayers();
                break;
            case Kind.Players when from.Equals(_server):
                PlayerIDManager.LocalSmallID = reader.ReadByte();
                PlayerIDManager.PlayerIDs.Clear();
                for (int count = reader.ReadByte(); count > 0; count--)
                    PlayerIDManager.PlayerIDs.Add(new PlayerID(reader.ReadByte(), reader.ReadUInt64(), reader.ReadString()));
                if (!HasServer) Console.WriteLine($"[LabFusion] Joined as player {PlayerIDManager.LocalSmallID}");
                HasServer = true;
                break;
            case Kind.Leave when IsHost:
                foreach (byte id in _clients.Where(c => c.Value.Equals(from)).Select(c => c.Key).ToList())
                {
                    _clients.Remove(id);
                    PlayerIDManager.PlayerIDs.RemoveAll(p => p.SmallID == id);
                }
                SendPlayers();
                break;
            case Kind.Leave when from.Equals(_server):
                Leave();
                break;
            case Kind.Module:
                byte sender = reader.ReadByte();
                var type = (RelayType)reader.ReadByte();
                byte target = reader.ReadByte();
                string tag = reader.ReadString();
                byte[] data = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                if (IsHost) Route(sender, type, target, tag, data);
                else Deliver(sender, tag, data);
                break;
        }
    }

    /// <summary>The server's part: handles a message meant for it and passes the rest to its clients.</summary>
    private void Route(byte sender, RelayType type, byte target, string tag, byte[] data)
    {
        if (type == RelayType.ToServer || (type == RelayType.ToTarget && target == PlayerIDManager.LocalSmallID))
            Deliver(sender, tag, data);
        foreach (var (id, endPoint) in _clients)
        {
            if (type == RelayType.ToClients || (type == RelayType.ToOtherClients && id != sender) || (type == RelayType.ToTarget && id == target))
                SendModule(endPoint, sender, type, target, tag, data);
        }
    }

    private static void Deliver(byte sender, string tag, byte[] data) =>
        ModuleMessageManager.GetHandler(tag)?.Handle(new ReceivedMessage { Sender = sender, Bytes = data });

    private void SendPlayers()
    {
        foreach (var (id, endPoint) in _clients)
        {
            Send(endPoint, Kind.Players, w =>
            {
                w.Write(id);
                w.Write((byte)PlayerIDManager.PlayerIDs.Count);
                foreach (var player in PlayerIDManager.PlayerIDs)
                {
                    w.Write(player.SmallID);
                    w.Write(player.PlatformID);
                    w.Write(player.Metadata.Username.GetValue());
                }
            });
        }
    }

    private void SendModule(IPEndPoint to, byte sender, RelayType type, byte target, string tag, byte[] data) =>
        Send(to, Kind.Module, w =>
        {
            w.Write(sender);
            w.Write((byte)type);
            w.Write(target);
            w.Write(tag);
            w.Write(data);
        });

    private void Send(IPEndPoint to, Kind kind, Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((byte)kind);
            write(writer);
        }
        byte[] bytes = stream.ToArray();
        _udp!.Send(bytes, bytes.Length, to);
        _sentSinceUpdate += bytes.Length;
    }
}
