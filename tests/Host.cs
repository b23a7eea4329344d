using System;
using System.IO;
using BepInEx.Bootstrap;
using Example;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The tests' host: the example's world with the plug-in loaded, fresh and with the same random draws for each test.
static class Host
{
    public static World Start(Action<Options> set = null, bool build = true)
    {
        Engine.Reset(); Chainloader.PluginInfos.Clear(); UnityEngine.Random.InitState(1);
        // The plug-in looks for the companion's NPC once a process; each world looks again.
        typeof(Plugin).Assembly.GetType("RE4Ganados.CompanionTargets").GetField("resolved", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        var options = new Options { Config = Path.Combine(Path.GetTempPath(), "re4ganados-tests", Guid.NewGuid().ToString("N")) };
        set?.Invoke(options);
        var world = new World(options);
        world.Load();
        if (build) world.Build();
        return world;
    }

    // The host's brain of an enemy.
    public static GanadoBrain Brain(World world, GanadoEnemy enemy)
    {
        const System.Reflection.BindingFlags any = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        object visual = ((System.Collections.IDictionary)typeof(RE4Ganados.Plugin).GetField("visuals", any).GetValue(world.Plugin))[enemy.NetworkObjectId];
        return (GanadoBrain)visual.GetType().GetField("Brain", any).GetValue(visual);
    }

    // What the plug-in and the game print while run runs.
    public static string Logged(Action run)
    {
        var console = Console.Out; var output = new StringWriter(); Console.SetOut(output);
        try { run(); } finally { Console.SetOut(console); }
        return output.ToString();
    }
}
