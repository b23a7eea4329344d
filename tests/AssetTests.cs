using System;
using System.IO;
using System.Linq;

public class AssetTests
{
    // Every clip the villager, Colmillos and indoor tables can ask for loads from the shipped motions.
    [Fact]
    public void EveryRoleTheStateTablesNameHasItsClip()
    {
        MotionBank.Load(Path.Combine(AppContext.BaseDirectory, "assets", "motions"));
        var missing = Enum.GetValues<GanadoState>().SelectMany(s => Enumerable.Range(0, 8).SelectMany(v => new[] {
            GanadoRules.Clip(s, v), ColmillosRules.IsDog(s) ? ColmillosRules.Role(s, v) : null,
            IndoorRules.State(s) ? IndoorRules.Role(s, v, v % 2 == 1) : null }))
            .Where(r => r != null && !MotionBank.Clips.ContainsKey(r)).Distinct().ToArray();
        Assert.Empty(missing);
    }
}
