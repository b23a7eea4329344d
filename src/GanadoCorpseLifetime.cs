/*
 * Records when each corpse died so that corpses older than ten seconds can be collected. Only the
 * first Mark per id counts, and non-finite times are ignored.
 */
using System;
using System.Collections.Generic;

namespace RE4Ganados;

public sealed class GanadoCorpseLifetime {
	public const double Seconds=10;
	readonly Dictionary<ulong,double> deaths=new();
	public static bool Applies(GanadoPool pool)=>GanadoFactionRules.Ordinary(pool)||ChainsawRules.IsChainsaw(pool);
	public void Mark(ulong id,double now) {
		if (double.IsFinite(now)&&!deaths.ContainsKey(id)) deaths.Add(id,now);
	}
	public ulong[] Expired(double now) {
		if (!double.IsFinite(now)||deaths.Count==0) return Array.Empty<ulong>();
		List<ulong> expired=null;
		// Expired ids stay in the dictionary, so they keep being reported until the caller calls
		// Remove.
		foreach (var death in deaths) if (now-death.Value>=Seconds) (expired??=new()).Add(death.Key);
		return expired?.ToArray()??Array.Empty<ulong>();
	}
	public void Remove(ulong id)=>deaths.Remove(id);
	public void Clear()=>deaths.Clear();
}
