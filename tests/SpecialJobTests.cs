using System.Linq;
using UnityEngine;

public class SpecialJobTests
{
    // Dr. Salvador and a Bella sister: the catch leaves 1 HP, then the hold kills unless Q is mashed.
    // The player stands on a 0.2 m step, where the saw's critical grab cannot line up.
    [Theory]
    [InlineData(GanadoPool.Salvador, false)]
    [InlineData(GanadoPool.Bella, true)]
    public void ChainsawCatchesAtOneHealthThenKillsUnlessBrokenFree(GanadoPool pool, bool mash)
    {
        var world = Host.Start(o => { if (mash) o.Keys.AddRange(Enumerable.Range(0, 80).Select(i => (i / 10f, "Q"))); });
        world.Local.transform.position += Vector3.up * .2f;
        var saw = GanadoPrefab.SpawnChainsaw(world.Local.transform.position + new Vector3(0, -.2f, 3), 180, pool);
        while (world.Elapsed < 6 && world.Local.health > 1) world.Run(1 / 30f);
        System.Console.WriteLine(world.Inspect(saw) + " " + world.Local.health+" "+world.Elapsed);
        Assert.Equal(1, world.Local.health);
        world.Run(2);
        System.Console.WriteLine(world.Inspect(saw) + " " + world.Local.health+" "+world.Elapsed);
        Assert.Equal(mash, !world.Local.isPlayerDead);
    }
}
