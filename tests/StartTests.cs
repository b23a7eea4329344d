using System.IO;
using System.Linq;
using UnityEngine;

public class StartTests
{
    [Fact]
    public void LoadBindsBothConfigFilesAndPreloadsAssets()
    {
        var world = Host.Start(build: false);
        Assert.True(File.Exists(Path.Combine(world.Options.Config, "re4enemies.host.cfg")));
        Assert.True(File.Exists(Path.Combine(world.Options.Config, "re4enemies.client.cfg")));
        Assert.Same(world.Plugin, RE4Ganados.Plugin.Instance);
        Assert.Equal(6, world.Plugin.StartingHealth);
    }

    [Fact]
    public void LandedRoundSpawnsFromThePluginsEntries()
    {
        var world = Host.Start(o => { o.Time = .2f; });
        world.Run(30);
        Assert.NotEmpty(world.Enemies);
        Assert.All(world.Enemies, e => Assert.True(RE4Ganados.Plugin.IsGanado(e)));
    }
}
