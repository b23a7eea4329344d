/*
 * Times code sections and shares a per-frame navigation budget. PerformanceWork hands the current
 * frame number and a millisecond timestamp to one shared NavigationBudget. PerformanceSample
 * records a timestamp when created and, when disposed, warns about any section that lasted 8 ms or
 * more, adding enemy details when it was built from an enemy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Netcode;
using UnityEngine;
namespace RE4Ganados
{
    internal static class PerformanceWork
    {
        private static readonly NavigationBudget budget=new NavigationBudget();
        public static bool Navigation()=>budget.TryTake(Time.frameCount,Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency);
        public static void Reset()=>budget.Reset();
    }
    internal readonly struct PerformanceSample:IDisposable
    {
        private readonly string label;private readonly long started;private readonly bool actor;private readonly bool host;private readonly GanadoPool pool;private readonly GanadoState state;private readonly ulong id;
        private static readonly Dictionary<string,double> next=new Dictionary<string,double>();
        public PerformanceSample(string label){this.label=label;started=Stopwatch.GetTimestamp();actor=false;host=false;pool=GanadoPool.Day;state=GanadoState.Idle;id=0;}
        public PerformanceSample(string label,GanadoEnemy enemy,GanadoState state):this(label)
        {actor=true;host=Plugin.Instance.IsHost;pool=enemy.Pool;id=enemy.NetworkObjectId;this.state=state;}
        public void Dispose()
        {
            double duration=(Stopwatch.GetTimestamp()-started)*1000.0/Stopwatch.Frequency;if(duration<8)return;
            double unscaled=Time.realtimeSinceStartupAsDouble;
            // Warnings are limited per label: a new one is held back until 10 seconds of real time
            // have passed since the last.
            if(next.TryGetValue(label,out double waiting)&&unscaled<waiting)return;
            next[label]=unscaled+10;
            Plugin.Warn("Performance: "+label+" took "+duration.ToString("F1")+" ms"
                +(actor?" (role="+(host?"host":"client")+", pool="+pool+", id="+id+", state="+state+")":"")
                +" (warning limited to once per 10 seconds).");
        }
    }
}
