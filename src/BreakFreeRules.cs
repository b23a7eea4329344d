namespace RE4Ganados;

public static class BreakFreeRules
{
    /// <summary>
    /// Only these hold states can be broken; every other state refuses.
    /// </summary>
    public static bool Allowed(GanadoState state) => state is
        GanadoState.Hold or GanadoState.RearHold or GanadoState.BombHold or
        GanadoState.SpiderHold or GanadoState.SawHold or GanadoState.DogHold or
        GanadoState.RegHold or GanadoState.RegCrawlHold;
}

public static class GrabRules
{
    /// <summary>
    /// At most one press counts per 1/30 s tick, so a repeated press in the same tick is dropped.
    /// </summary>
    public static bool AcceptPress(double now, double lastEscape) => now - lastEscape >= 1 / 30d;
}
