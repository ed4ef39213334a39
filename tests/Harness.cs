using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BoneLib.BoneMenu;
using LabFusion.Network;
using LabFusion.Player;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace FusionPing.Tests;

/// <summary>Starts the mod as the loader does, in a fresh working directory, and presses its menu.</summary>
internal static class Harness
{
    public static StringWriter Output { get; private set; } = new();

    public static MainMod Start(bool sameDirectory = false)
    {
        NetworkInfo.Layer.Leave();
        PingTracker.Reset();
        if (!sameDirectory) Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("fusionping").FullName);
        Page.Root.RemoveAll();
        Console.SetOut(Output = new StringWriter());
        var mod = new MainMod();
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
        return mod;
    }

    /// <summary>Presses the element at a path of name beginnings under the mod's page.</summary>
    public static Element Press(string path)
    {
        var page = Page.Root;
        Element element = null!;
        foreach (string part in ("Fusion Ping/" + path).Split('/'))
        {
            element = page.Elements.First(e => e.ElementName.StartsWith(part));
            if (element is PageLinkElement link) page = link.LinkedPage;
        }
        element.OnElementSelected();
        return element;
    }

    public static int FreePort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Hosts a session and adds clients to it as LabFusion does when they join.</summary>
    public static void Host(params string[] clients)
    {
        NetworkInfo.Layer.Host(FreePort(), "Host");
        for (byte id = 1; id <= clients.Length; id++)
            PlayerIDManager.PlayerIDs.Add(new PlayerID(id, 100UL + id, clients[id - 1]));
    }

    /// <summary>Lets the tracker close one round; it closes one a second.</summary>
    public static void Round()
    {
        PingTracker.OnUpdate();
        Thread.Sleep(1010);
        PingTracker.OnUpdate();
    }

    /// <summary>A client's pong to a ping sent msAgo, through the relay and PingMessageHandler.</summary>
    public static void Pong(byte smallId, double msAgo)
    {
        var pong = new PingData
        {
            IsPong = true,
            SenderSmallId = smallId,
            TimestampTicks = Stopwatch.GetTimestamp() - (long)(msAgo * Stopwatch.Frequency / 1000)
        };
        MessageRelay.RelayModule<PingMessageHandler, PingData>(pong, new MessageRoute(RelayType.ToServer, NetworkChannel.Unreliable));
    }
}

/// <summary>The start program in a process of its own, typed to as a player would.</summary>
internal sealed class Example : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public Example(string name)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Directory.CreateTempSubdirectory("fusionping").FullName
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add(name);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
    }

    /// <summary>Types a command and gives what the program prints, up to the line that holds the given text.</summary>
    public string Type(string command, string until)
    {
        int from;
        lock (_output) from = _output.Length;
        _process.StandardInput.WriteLine(command);
        var waited = Stopwatch.StartNew();
        while (true)
        {
            lock (_output)
            {
                string printed = _output.ToString(from, _output.Length - from);
                if (printed.Contains(until) || waited.ElapsedMilliseconds > 10000) return printed;
            }
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.StandardInput.WriteLine("quit");
        if (!_process.WaitForExit(5000)) _process.Kill();
    }
}
