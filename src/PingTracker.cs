using System.Diagnostics;
using LabFusion.Player;

namespace FusionPing;

/// <summary>
/// Measures the session once a second: a client pings the host and the host pings every client,
/// and PingMessageHandler brings the pongs back. Loss is the unanswered share of a player's last
/// pings. Everything runs on the game thread, so no locking is needed.
/// </summary>
public static class PingTracker
{
    // LabFusion gives the host small ID 0.
    private const byte HostSmallId = 0;
    private const int LossWindow = 20;
    private const double AlertCooldownSeconds = 30.0;

    // Per platform ID: whether each of the last pings was answered, and whether the ping sent in
    // the last round has been.
    private static readonly Dictionary<ulong, Queue<bool>> _answerHistory = new();
    private static readonly Dictionary<ulong, bool> _answeredThisRound = new();
    private static long _roundStart;
    private static long _lastAlert;
    private static long _bytesIn;
    private static long _bytesOut;

    public static event Action? OnStatsUpdated;

    public static bool IsConnected => NetworkInfo.HasServer;
    public static bool IsHost => NetworkInfo.IsHost;
    public static string TransportName => NetworkInfo.Layer.Title;

    public static int CurrentPingMs { get; private set; } = -1;
    public static float CurrentLossPct { get; private set; }
    public static float InKBps { get; private set; }
    public static float OutKBps { get; private set; }

    /// <summary>
    /// The remote players measured, keyed by platform ID: on a client the host alone, on the host
    /// every other player.
    /// </summary>
    public static Dictionary<ulong, PlayerPingInfo> PlayerStats { get; } = new();

    /// <summary>
    /// Gray without a reading, red at or over an alert threshold, yellow from 100 ms or 1% loss.
    /// </summary>
    public static Color GetPingColor(int pingMs, float lossPct)
    {
        if (pingMs < 0) return Color.gray;
        if (pingMs >= ModConfig.ActiveHighPingThresholdMs || lossPct >= ModConfig.ActivePacketLossAlertThresholdPct) return Color.red;
        if (pingMs >= 100 || lossPct >= 1.0f) return Color.yellow;
        return Color.green;
    }

    public static void OnUpdate()
    {
        // A round has started only while connected, so offline the stats are cleared once.
        if (!ModConfig.IsModEnabled || !NetworkInfo.HasServer)
        {
            if (_roundStart != 0) Reset();
            return;
        }

        long now = Stopwatch.GetTimestamp();
        if (_roundStart == 0) _roundStart = now;
        _bytesIn += NetworkInfo.BytesDown;
        _bytesOut += NetworkInfo.BytesUp;

        double seconds = (double)(now - _roundStart) / Stopwatch.Frequency;
        if (seconds < 1.0) return;

        RefreshPlayers();
        CountAnswers();
        // Traffic in KB/s over the round's frames.
        InKBps = (float)(_bytesIn / seconds / 1024.0);
        OutKBps = (float)(_bytesOut / seconds / 1024.0);
        _bytesIn = _bytesOut = 0;
        _roundStart = now;
        UpdateAggregates();
        SendPings();
        CheckLagAlert(now);
        OnStatsUpdated?.Invoke();
    }

    public static void Reset()
    {
        PlayerStats.Clear();
        _answerHistory.Clear();
        _answeredThisRound.Clear();
        _roundStart = _lastAlert = 0;
        _bytesIn = _bytesOut = 0;
        CurrentPingMs = -1;
        CurrentLossPct = 0f;
        InKBps = OutKBps = 0f;
        OnStatsUpdated?.Invoke();
    }

    public static void RecordModulePong(byte smallId, int pingMs)
    {
        var info = PlayerStats.Values.FirstOrDefault(p => p.SmallId == smallId);
        if (info is null) return;

        info.PingMs = pingMs;
        if (_answeredThisRound.ContainsKey(info.PlatformId)) _answeredThisRound[info.PlatformId] = true;
    }

    private static void RefreshPlayers()
    {
        var remote = PlayerIDManager.PlayerIDs
            .Where(p => NetworkInfo.IsHost ? !p.IsMe : p.SmallID == HostSmallId)
            .ToList();

        foreach (var player in remote)
        {
            if (!PlayerStats.TryGetValue(player.PlatformID, out var info))
            {
                info = new PlayerPingInfo { PlatformId = player.PlatformID, PingMs = -1 };
                PlayerStats[player.PlatformID] = info;
            }
            info.SmallId = player.SmallID;
            string name = player.Metadata.Username.GetValue();
            info.Name = string.IsNullOrEmpty(name) ? "Player" : name;
        }

        foreach (ulong gone in PlayerStats.Keys.Except(remote.Select(p => p.PlatformID)).ToList())
        {
            PlayerStats.Remove(gone);
            _answerHistory.Remove(gone);
            _answeredThisRound.Remove(gone);
        }
    }

    private static void CountAnswers()
    {
        foreach (var (platformId, answered) in _answeredThisRound)
        {
            if (!_answerHistory.TryGetValue(platformId, out var history))
                _answerHistory[platformId] = history = new Queue<bool>();
            history.Enqueue(answered);
            if (history.Count > LossWindow) history.Dequeue();
            PlayerStats[platformId].PacketLossPct = 100f * history.Count(a => !a) / history.Count;
        }
    }

    private static void UpdateAggregates()
    {
        if (!NetworkInfo.IsHost)
        {
            var host = PlayerStats.Values.FirstOrDefault();
            CurrentPingMs = host?.PingMs ?? -1;
            CurrentLossPct = host?.PacketLossPct ?? 0f;
            if (host is not null)
            {
                host.InKBps = InKBps;
                host.OutKBps = OutKBps;
            }
            return;
        }

        // LabFusion gives no per-player byte counts, so the clients' traffic stays 0.
        var replied = PlayerStats.Values.Where(p => p.PingMs >= 0).ToList();
        CurrentPingMs = replied.Count > 0 ? (int)Math.Round(replied.Average(p => p.PingMs)) : 0;
        CurrentLossPct = PlayerStats.Count > 0 ? PlayerStats.Values.Max(p => p.PacketLossPct) : 0f;
    }

    private static void SendPings()
    {
        _answeredThisRound.Clear();
        if (NetworkInfo.IsHost && PlayerStats.Count == 0) return;

        foreach (ulong platformId in PlayerStats.Keys) _answeredThisRound[platformId] = false;
        var ping = new PingData
        {
            IsPong = false,
            SenderSmallId = PlayerIDManager.LocalSmallID,
            TimestampTicks = Stopwatch.GetTimestamp()
        };
        var relay = NetworkInfo.IsHost ? RelayType.ToOtherClients : RelayType.ToServer;
        MessageRelay.RelayModule<PingMessageHandler, PingData>(ping, new MessageRoute(relay, NetworkChannel.Unreliable));
    }

    private static void CheckLagAlert(long now)
    {
        if (!ModConfig.IsHighPingAlertEnabled) return;
        if (CurrentPingMs <= ModConfig.ActiveHighPingThresholdMs && CurrentLossPct <= ModConfig.ActivePacketLossAlertThresholdPct) return;
        if (_lastAlert != 0 && (double)(now - _lastAlert) / Stopwatch.Frequency < AlertCooldownSeconds) return;

        _lastAlert = now;
        NotificationHelper.ShowWarning("Lag Spike", $"Ping {CurrentPingMs} ms | Loss {CurrentLossPct:0.0}%");
    }
}
