// Stand-in for DawnLib (GUID com.github.teamxiaolan.dawnlib): a registry of enemy types under namespaced keys, with tags, attached to each EnemyType.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace Dawn
{
    [BepInPlugin("com.github.teamxiaolan.dawnlib", "DawnLib", "1.0.0")]
    public sealed class DawnLibPlugin : BaseUnityPlugin { }

    public record NamespacedKey(string Namespace, string Key) { public sealed override string ToString() => Namespace + ":" + Key; }
    public sealed record NamespacedKey<T>(string Namespace, string Key) : NamespacedKey(Namespace, Key)
    {
        public static NamespacedKey<T> From(string @namespace, string key) => new(@namespace, key);
    }

    public static class DawnLibTags { public static readonly NamespacedKey IsExternal = new("dawn_lib", "is_external"); }

    public sealed class DawnEnemyInfo
    {
        public NamespacedKey<DawnEnemyInfo> Key; public EnemyType EnemyType; public readonly HashSet<NamespacedKey> Tags = new();
    }

    public sealed class EnemyInfoBuilder
    {
        internal readonly DawnEnemyInfo Info = new();
        public EnemyInfoBuilder AddTag(NamespacedKey tag) { Info.Tags.Add(tag); return this; }
    }

    public static class DawnLib
    {
        public static readonly Dictionary<NamespacedKey, DawnEnemyInfo> Enemies = new();
        // Builds the entry through the caller's builder, registers it under its key and attaches it to the type.
        public static DawnEnemyInfo DefineEnemy(NamespacedKey<DawnEnemyInfo> key, EnemyType type, Action<EnemyInfoBuilder> build)
        {
            var builder = new EnemyInfoBuilder();
            build?.Invoke(builder);
            var info = builder.Info; info.Key = key; info.EnemyType = type;
            Enemies[key] = info; type.SetDawnInfo(info);
            return info;
        }
    }

    public static class EnemyTypeExtensions
    {
        static readonly ConditionalWeakTable<EnemyType, DawnEnemyInfo> infos = new();
        public static bool HasDawnInfo(this EnemyType type) => type.GetDawnInfo() != null;
        public static DawnEnemyInfo GetDawnInfo(this EnemyType type) => infos.TryGetValue(type, out var info) ? info : null;
        public static void SetDawnInfo(this EnemyType type, DawnEnemyInfo info) => infos.AddOrUpdate(type, info);
    }
}
