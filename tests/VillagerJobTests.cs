using System.Linq;
using UnityEngine;
using System.Reflection;

public class VillagerJobTests
{
    [Theory]
    [InlineData(GanadoFaction.Zealot, VillageWeapon.Flail)]
    [InlineData(GanadoFaction.Soldier, VillageWeapon.Hammer)]
    [InlineData(GanadoFaction.Zealot, VillageWeapon.Scythe)]
    [InlineData(GanadoFaction.Soldier, VillageWeapon.Rocket)]
    public void ExploreFaction(GanadoFaction f, VillageWeapon w)
    {
        var world = Host.Start();
        var enemy = GanadoPrefab.SpawnFactionTest(world.Local.transform.position + new Vector3(0, 0, 8), 180, f, w);
        string last = "";
        for (int i = 0; i < 300; i++) { world.Run(1/30f); var s = $"{world.Inspect(enemy).state} hp {world.Local.health}"; if (s != last) System.Console.WriteLine($"{f} {w} {world.Elapsed:0.00} {s} {enemy.transform.position}"); last = s; }
    }
}
