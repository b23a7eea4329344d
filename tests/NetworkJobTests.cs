using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using Example;

// One run of the example as host and as client, two processes on 127.0.0.1: the host stays in its ship with two F9+F10 test
// Ganados outside (its AxeDamage set to 30); the client's player stands in their way and presses Q from 2 s on.
public sealed class NetworkRun
{
    public readonly string Host, Client;
    public NetworkRun() => (Host, Client) = Play(["--seconds", "20", "--key", "F9+F10@1", "--key", "F9+F10@2.5"],
        ["--seconds", "17", .. Enumerable.Range(20, 150).SelectMany(i => new[] { "--key", $"Q@{i / 10}.{i % 10}" })], "[Combat]\nAxeDamage = 30\n");

    // The host (its player in the ship, its host settings given) and a client at (0, -18), each with its own arguments.
    public static (string Host, string Client) Play(string[] host, string[] client, string hostSettings = "")
    {
        string port = FreePort().ToString();
        string dir = Path.Combine(Path.GetTempPath(), "re4ganados-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "host"));
        File.WriteAllText(Path.Combine(dir, "host", "re4enemies.host.cfg"), hostSettings);
        Process[] peers = [Start(["--host", port, "--at", "0,0", "--config", Path.Combine(dir, "host"), .. host]),
            Start(["--client", port, "--at", "0,-18", "--config", Path.Combine(dir, "client"), .. client])];
        var output = peers.Select(p => p.StandardOutput.ReadToEndAsync()).ToArray();
        foreach (var p in peers) if (!p.WaitForExit(60_000)) p.Kill(true);
        return (output[0].Result, output[1].Result);
    }
    // A port on 127.0.0.1 that nothing listens on.
    public static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }
    // The host in this process (its player at the origin, set adds to its options) and a client at (0, -20) with its own arguments;
    // run plays the host's part once its world is built. Returns what the host printed.
    public static string HostHere(string[] client, Action<Options> set, Action<World> run)
    {
        int port = FreePort();
        var peer = Start(["--client", port.ToString(), "--at", "0,-20", "--config", Path.Combine(Path.GetTempPath(), "re4ganados-tests", Guid.NewGuid().ToString("N")), .. client]);
        peer.StandardOutput.ReadToEndAsync();
        string output = global::Host.Logged(() =>
        {
            var world = global::Host.Start(o => { o.Host = port; o.At = UnityEngine.Vector3.zero; set?.Invoke(o); });
            run(world);
            world.Network.Shutdown();
        });
        if (!peer.WaitForExit(60_000)) peer.Kill(true);
        return output;
    }
    public static Process Start(System.Collections.Generic.IEnumerable<string> args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string a in args.Prepend(typeof(World).Assembly.Location)) start.ArgumentList.Add(a);
        return Process.Start(start);
    }

    // Summary lines: enemy id → (pool, faction, weapon, state, health, position), player id → health.
    public static Match[] Enemies(string output) => Regex.Matches(output, @"enemy (\d+): pool (\w+), faction (\w+), weapon (\w+), state (\w+), health ([\d.]+).*at (.*)").ToArray();
    public static int Health(string output, int player) => int.Parse(Regex.Match(output, $@"player {player}: health (\d+)").Groups[1].Value);
}

public class NetworkJobTests(NetworkRun run) : IClassFixture<NetworkRun>
{
    [Fact]
    public void BothSidesAttach()
    {
        Assert.Contains("Ganado host network attached.", run.Host);
        Assert.Contains("Ganado client network attached.", run.Client);
    }

    // Answered hello: the first snapshot, and the host's 80 bytes of settings, which it sends a late joiner only then.
    [Fact]
    public void JoinBringsTheHostsSettings()
    {
        Assert.Contains("First Ganado host snapshot accepted", run.Client);
        string settings = Regex.Match(run.Host, "settings: (.*)").Groups[1].Value;
        Assert.Contains("AxeDamage 30,", settings);
        Assert.Contains("settings from host: " + settings, run.Client);
    }

    // Client ids, pools, factions and weapons are the host's; the idle Garrador, landed before the client joined, matches in full.
    [Fact]
    public void ClientMirrorsTheHostsEnemies()
    {
        var host = NetworkRun.Enemies(run.Host).ToDictionary(m => m.Groups[1].Value);
        var mirrored = NetworkRun.Enemies(run.Client);
        Assert.True(mirrored.Length >= 5);
        foreach (var e in mirrored)
        {
            Assert.Equal(string.Concat(host[e.Groups[1].Value].Groups.Values.Skip(2).Take(3)), string.Concat(e.Groups.Values.Skip(2).Take(3)));
            Assert.NotEqual("unbuilt", e.Groups[5].Value);
        }
        Assert.Contains(host.Values.Single(m => m.Groups[2].Value == "Garrador").Value, run.Client);
    }

    // The host's Ganados hurt the client's player by Damage messages; the host sees it through the players' sync; its own player is safe in the ship.
    [Fact]
    public void HostEnemiesDamageTheClientsPlayer()
    {
        Assert.True(NetworkRun.Health(run.Client, 1) < 100);
        Assert.True(NetworkRun.Health(run.Host, 1) < 100);
        Assert.Equal(100, NetworkRun.Health(run.Client, 0));
    }

    // The client's Q presses reach the host as escape messages: the neck hold breaks and the holder takes the escape's damage.
    [Fact]
    public void ClientsEscapeBreaksTheHold() => Assert.Contains(NetworkRun.Enemies(run.Host), e => e.Groups[2].Value == "Night" && float.Parse(e.Groups[6].Value, CultureInfo.InvariantCulture) < 6);
}

// A client's own input in a second run: the host spawns a test Zealot and Dr. Salvador with F9+F11 and turns loot off at 3 s;
// the client presses F9+F12 and shoots the nearest enemy hard at 5 s.
public sealed class ClientInputRun
{
    public readonly string Host, Client;
    public ClientInputRun() => (Host, Client) = NetworkRun.Play(["--seconds", "10", "--key", "F9+F11@1", "--set", "Loot.Enabled=false@3"], ["--seconds", "8", "--key", "F9+F12@1", "--hit", "100@5"]);
}

public class ClientInputTests(ClientInputRun run) : IClassFixture<ClientInputRun>
{
    // The game hands a client's hit to the host, whose brain runs it: the shot Zealot dies there.
    [Fact]
    public void ClientsHitKillsOnTheHost() => Assert.Contains(NetworkRun.Enemies(run.Host), e => e.Groups[3].Value == "Zealot" && e.Value.Contains("(dead)"));

    // A setting changed on the host after the client joined reaches it within a second.
    [Fact]
    public void ChangedSettingsReachTheClient() => Assert.Matches("settings from host: .*Loot False,", run.Client);

    [Fact]
    public void ChordsRefuseOnAClient()
    {
        Assert.Contains("Only the host can spawn test Colmillos.", run.Client);
        Assert.DoesNotContain(NetworkRun.Enemies(run.Host), e => e.Groups[2].Value == "Colmillos");
    }
}

// A third run, its host in this process: a villager with dynamite, set down at 2.5 s where the test chord puts its Ganados, facing the
// client's player at (0, -20), throws a stick at him (its fuse recorded) and lights another later; the client shoots at the nearest
// lit bomb from 3 s on.
public sealed class BombHitRun
{
    public readonly string Host;
    public double Fuse;
    public BombHitRun() => Host = NetworkRun.HostHere(["--seconds", "16", .. Enumerable.Range(30, 120).SelectMany(i => new[] { "--bomb", $"{i / 10}.{i % 10}" })], null, world =>
    {
        world.Run(2.5f);
        GanadoPrefab.SpawnFactionTest(new UnityEngine.Vector3(0, 0, -13), 180, GanadoFaction.Village, VillageWeapon.Dynamite);
        var flights = (System.Collections.IDictionary)typeof(Plugin).GetField("dynamiteFlights", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(world.Plugin);
        for (; world.Elapsed < 18; world.Frame()) if (Fuse == 0 && flights.Count > 0) Fuse = flights.Values.Cast<DynamiteFlight>().First().Fuse;
        Console.WriteLine(world.Summary());
    });
}

public class BombHitTests(BombHitRun run) : IClassFixture<BombHitRun>
{
    // The client's hit on a stick in flight reaches the host as a dynamite message; the host, the client's player within 4 m, sets it off before its fuse, low over the ground.
    [Fact]
    public void ClientsShotSetsOffAThrownStick() => Assert.Contains(Regex.Matches(run.Host, @"\[Explosion\] \(.*, (.*), .*\) at (.*) s"),
        m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) < 1 && float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) < run.Fuse - .05);

    // The client's hit on the lit bomb in a hand reaches the host as a bomb-hit message, which sets it off there.
    [Fact]
    public void ClientsShotSetsOffTheHeldBomb() => Assert.Contains(NetworkRun.Enemies(run.Host), e => e.Groups[4].Value == "Dynamite" && e.Value.Contains("(dead)"));
}

public class CompanionNetworkTests
{
    // Host (in this process) and client both with the companion: a villager stands 4 m before the client's player at (0, -20),
    // facing away; the client's head shot at 3 s goes to the host's director, where the plug-in takes it by region.
    [Fact]
    public void ClientsHeadShotStaggersTheHostsGanado() => Assert.Contains("HeadStagger", Watch(["--hit", "28:head@3"], -16, 0, GanadoFaction.Village));

    // Host and client with the companion, the client's player at (0, -20) and an enemy spawned 0.1 s in at z with its facing, watched to 9 s.
    static System.Collections.Generic.HashSet<string> Watch(string[] client, float z, float facing, GanadoFaction faction)
    {
        var states = new System.Collections.Generic.HashSet<string>();
        NetworkRun.HostHere(["--seconds", "6", "--with", "companion", .. client], o => o.With.Add("companion"), world =>
        {
            world.Run(.1f);
            var enemy = GanadoPrefab.SpawnFactionTest(new UnityEngine.Vector3(0, 0, z), facing, faction, VillageWeapon.None);
            for (; world.Elapsed < 9; world.Frame()) states.Add(world.Inspect(enemy).state);
        });
        return states;
    }

    // The client's Q kick of the villager its head shot staggered, 2 m before it and facing away, runs as a kick in the host's director:
    // the plug-in's kick kills it blown away, not with a plain death.
    [Fact]
    public void ClientsKickKnocksDownTheHostsGanado() => Assert.Contains(Watch(["--hit", "28:head@3", .. Enumerable.Range(0, 10).Select(i => 31 + 2 * i).SelectMany(t => new[] { "--key", $"Q@{t / 10}.{t % 10}" })], -18, 0, GanadoFaction.Village),
        s => s is "Knockdown" or "DeadBlownBack" or "DeadBlownFront");

    // The client's aim, set on the host with its shot: a zealot (no head guard) 12 m away, stumbled by it, walks on into the aim and dodges.
    [Fact]
    public void ClientsAimMakesTheHostsZealotDodge() => Assert.Contains("Dodge", Watch(["--hit", "1:body@2"], -8, 180, GanadoFaction.Zealot));
}
