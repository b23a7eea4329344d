using System;
using System.Linq;

namespace RE4Ganados;

/// <summary>Regenerator (Iron Maiden by the percent roll), Armadura, Garrador and facility Ganado entries in the level's indoor list.</summary>
internal static class IndoorEnemySpawns
{
    public static void Clear() { foreach (var pool in (ReadOnlySpan<GanadoPool>)[GanadoPool.Regenerator, GanadoPool.Armadura, GanadoPool.Garrador, GanadoPool.Facility]) GanadoPrefab.TypeFor(pool).numberSpawned = 0; }
    public static void Register(SelectableLevel level)
    {
        if (!Spawns(level)) return;
        EnemyHostSettings settings = EnemySettings.Current;
        Entry(level, GanadoPool.Regenerator, SpawnRules.SelectionWeight(settings.RegeneratorWeight), settings.RegeneratorMax);
        Entry(level, GanadoPool.Armadura, SpawnRules.SelectionWeight(settings.ArmaduraWeight), settings.ArmaduraMax);
        Entry(level, GanadoPool.Garrador, SpawnRules.SelectionWeight(settings.GarradorWeight), 1);
        // Once GanadoThemes has counted five facility Ganados the entry stays off for the round.
        Entry(level, GanadoPool.Facility, SpawnRules.FacilityWeight(settings.FacilityGanadoWeight), GanadoFactionRules.FacilityLimit).spawningDisabled |= GanadoThemes.FacilityFull;
    }
    internal static bool Spawns(SelectableLevel level) => level != null && level.Enemies != null && level.sceneName != "CompanyBuilding" && level.spawnEnemiesAndScrap;
    /// <summary>
    /// The entry is added once with rarity 0 and reused; a rarity of zero, from the setting or from
    /// spawning being disabled, turns the pool off. Power and the maximum are left to the native
    /// indoor spawner.
    /// </summary>
    internal static EnemyType Entry(SelectableLevel level, GanadoPool pool, int rarity, int max)
    {
        EnemyType type = GanadoPrefab.TypeFor(pool); type.MaxCount = max;
        SpawnableEnemyWithRarity enemy = level.Enemies.FirstOrDefault(e => e.enemyType == type);
        if (enemy == null) { enemy = new SpawnableEnemyWithRarity(type, 0); level.Enemies.Add(enemy); }
        enemy.rarity = EnemySettings.Current.Enabled ? rarity : 0;
        type.spawningDisabled = enemy.rarity == 0;
        return type;
    }
}

/// <summary>The indoor Spider Plaga: at most one a moon, its count reset with the level in GanadoNightLevel.</summary>
internal static class IndoorPlagaSpawns
{
    public static void Register(SelectableLevel level)
    {
        if (IndoorEnemySpawns.Spawns(level)) IndoorEnemySpawns.Entry(level, GanadoPool.IndoorParasite, SpawnRules.SelectionWeight(EnemySettings.Current.IndoorSpiderWeight), 1);
    }
}
