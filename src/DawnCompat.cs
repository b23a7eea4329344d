/*
 * Registers each Ganado pool with the optional DawnLib plugin, reaching all of its types and
 * methods through reflection. Initialize runs only when the plugin is loaded. It resolves
 * DawnLib's builder, key and EnemyType extension methods and compiles a delegate that adds
 * DawnLib's external tag to each definition. It then defines or adopts one entry per pool and
 * caches the returned info object in metadata. Ensure later puts that cached info back on an
 * EnemyType that no longer reports Dawn info. Ensure does nothing until Initialize has set the
 * method fields and filled metadata, and any failure during Initialize leaves the feature off with
 * a single warning.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
namespace RE4Ganados;
internal static class DawnCompat
{
    /// <summary>
    /// This is the plugin GUID looked up in the BepInEx chainloader; when it is absent, Initialize
    /// returns and every cached field stays null.
    /// </summary>
    const string guid = "com.github.teamxiaolan.dawnlib";
    static MethodInfo define;
    static MethodInfo from;
    static MethodInfo hasInfo;
    static MethodInfo getInfo;
    static MethodInfo setInfo;
    static MethodInfo addTag;
    /// <summary>
    /// Holds the static DawnLibTags.IsExternal value, which Configure passes to AddTag for each
    /// builder.
    /// </summary>
    static object external;

    public static void Initialize()
    {
        if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info)) return;
        try
        {
            Assembly assembly = info.Instance.GetType().Assembly;
            Type builder = assembly.GetType("Dawn.EnemyInfoBuilder", true);
            Type enemyInfoType = assembly.GetType("Dawn.DawnEnemyInfo", true);
            // Closes NamespacedKey<T> over DawnEnemyInfo, because both From and DefineEnemy are
            // matched against this closed type.
            Type key = assembly.GetType("Dawn.NamespacedKey`1", true).MakeGenericType(enemyInfoType);
            // Each lookup that returns null throws, so a missing member ends in the catch below
            // and not in a later null call.
            from = key.GetMethod("From", new Type[] { typeof(string), typeof(string) })
                ?? throw new MissingMethodException("Dawn NamespacedKey.From");
            Type dawnLib = assembly.GetType("Dawn.DawnLib", true);
            define = dawnLib.GetMethod("DefineEnemy", new[] { key, typeof(EnemyType), typeof(Action<>).MakeGenericType(builder) })
                ?? throw new MissingMethodException("Dawn DefineEnemy");
            Type namespacedKey = assembly.GetType("Dawn.NamespacedKey", true);
            addTag = builder.GetMethod("AddTag", new[] { namespacedKey })
                ?? throw new MissingMethodException("Dawn AddTag");
            external = assembly.GetType("Dawn.DawnLibTags", true)
                .GetField("IsExternal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null);
            hasInfo = assembly.GetType("Dawn.EnemyTypeExtensions", true)
                .GetMethod("HasDawnInfo", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(EnemyType) }, null)
                ?? throw new MissingMethodException("Dawn HasDawnInfo");
            Type extensions = assembly.GetType("Dawn.EnemyTypeExtensions", true);
            getInfo = extensions.GetMethod("GetDawnInfo",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                    new[] { typeof(EnemyType) }, null)
                ?? throw new MissingMethodException("Dawn GetDawnInfo");
            setInfo = extensions.GetMethod("SetDawnInfo",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null,
                    new[] { typeof(EnemyType), enemyInfoType }, null)
                ?? throw new MissingMethodException("Dawn SetDawnInfo");
            // The builder type is only known at runtime, so an Action<builder> is built with
            // expression trees; it casts the builder to object and calls Configure.
            ParameterExpression parameter = Expression.Parameter(builder, "builder");
            MethodCallExpression body = Expression.Call(
                typeof(DawnCompat).GetMethod(nameof(Configure), BindingFlags.Static | BindingFlags.NonPublic),
                Expression.Convert(parameter, typeof(object)));
            Delegate lambda = Expression.Lambda(
                typeof(Action<>).MakeGenericType(builder), body, parameter).Compile();
            foreach (GanadoPool pool in new[] { GanadoPool.Day, GanadoPool.Night, GanadoPool.Mob,
                GanadoPool.Parasite, GanadoPool.IndoorParasite, GanadoPool.Salvador, GanadoPool.Bella, GanadoPool.BellaSecond, GanadoPool.Colmillos, GanadoPool.Regenerator, GanadoPool.Armadura, GanadoPool.Garrador, GanadoPool.Facility })
            {
                EnemyType type = GanadoPrefab.TypeFor(pool);
                // The registered set lives for the whole process, so a second Initialize call
                // skips types it has already handled.
                if (registered.Contains(type))
                {
                    continue;
                }
                // A type that already carries Dawn info is not defined again; its existing info is
                // cached for Ensure instead.
                if (hasInfo?.Invoke(null, new object[] { type }) is bool exists && exists)
                {
                    object d = getInfo.Invoke(null, new object[] { type });
                    if (d != null)
                    {
                        metadata[pool] = d;
                    }
                    registered.Add(type);
                    continue;
                }
                // The key is namespace re4enemies with path ganado_ plus the lowercased pool name,
                // so GanadoPool.Night becomes "ganado_night".
                object value = from.Invoke(null,
                    new object[] { "re4enemies", "ganado_" + pool.ToString().ToLowerInvariant() });
                object enemyInfo = define.Invoke(null, new object[] { value, type, lambda });
                if (enemyInfo != null)
                {
                    metadata[pool] = enemyInfo;
                }
                registered.Add(type);
            }
            Plugin.Log("DawnLib: registered Day/Night/Mob Ganados and outdoor/indoor Plagas as externally managed content; RE4 spawning retained.");
        }
        catch (Exception e)
        {
            // Reflective Invoke wraps thrown errors in an outer exception, so the inner message is
            // logged when there is one.
            Plugin.Warn("Optional DawnLib registration failed: " + (e.InnerException ?? e).Message);
        }
    }

    public static void Ensure(GanadoPool pool, EnemyType type)
    {
        // Ensure returns quietly when Initialize did not finish or when no info was cached for
        // this pool.
        if (setInfo == null || hasInfo == null || !metadata.TryGetValue(pool, out object info))
        {
            return;
        }
        try
        {
            bool present = hasInfo.Invoke(null, new object[] { type }) is bool value && value;
            if (!present)
            {
                setInfo.Invoke(null, new object[] { type, info });
            }
        }
        catch (Exception e)
        {
            // HashSet.Add returns false for a pool that has already failed, so each pool warns at
            // most once.
            if (repairWarned.Add(pool))
            {
                Plugin.Warn($"DawnLib metadata repair failed for {pool}: {(e.InnerException ?? e).Message}");
            }
        }
    }
    private static void Configure(object builder) => addTag.Invoke(builder, new object[] { external });
    static readonly HashSet<EnemyType> registered = new();
    static readonly Dictionary<GanadoPool, object> metadata = new();
    static readonly HashSet<GanadoPool> repairWarned = new();
}
