/*
 * Loads each named clip once and returns the same instance afterwards. When loading fails with a
 * file-access or data error, a silence clip is stored under that name instead, so the failure and
 * its warning happen only once per name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace RE4Ganados;
internal sealed class EnemyAudioCache<T> where T : class
{
    readonly Func<string, T> load;
    readonly Func<T> silence;
    readonly Action<string, Exception> warn;
    readonly Dictionary<string, T> clips = new();

    internal EnemyAudioCache(Func<string, T> load, Func<T> silence, Action<string, Exception> warn)
    {
        this.load = load;
        this.silence = silence;
        this.warn = warn;
    }

    internal T Get(string name)
    {
        if (clips.TryGetValue(name, out T clip))
        {
            return clip;
        }
        try
        {
            clip = load(name);
        }
        catch (Exception e) when (e is IOException or InvalidDataException
            or UnauthorizedAccessException)
        {
            clip = silence();
            clips[name] = clip;
            warn(name, e);
            return clip;
        }
        clips[name] = clip;
        return clip;
    }
}
