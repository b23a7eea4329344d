/*
 * Picks the animation clip name for a ganado from its faction, state, weapon and style. Combat
 * states are handed to FactionCombatRules; everything else starts from the village clip, which
 * non-ordinary factions try to replace with a faction-prefixed or native-numbered clip. A
 * replacement is used only if MotionBank.Clips contains it.
 */
using System;

namespace RE4Ganados;

public static class FactionMotion {
	public static string Role(GanadoFaction faction, GanadoState state, int variant, VillageWeapon weapon, int style, bool armed, bool shield) {
		if (FactionCombatRules.State(state)) {
			return FactionCombatRules.Role(state, variant);
		}
		var backup = VillageRules.Clip(state, variant, weapon, style, armed);
		// Ordinary ganados, and any state from Confused through ParasiteReturn, always keep the
		// village clip.
		if (faction == GanadoFaction.Ordinary || state is >= GanadoState.Confused and <= GanadoState.ParasiteReturn) {
			return backup;
		}
		var prefix = GanadoFactionRules.Prefix(faction);
		var exact = prefix + "_" + backup;
		// -1 means no native clip. Each state branch below overwrites it, so Alert gets a native
		// id only when shielded.
		var native = -1;
		if (shield && state == GanadoState.Alert) {
			native = 0x165;
		}
		if (state is GanadoState.Idle or GanadoState.Wait or GanadoState.Recover) {
			native = shield ? 0x165 : armed && weapon == VillageWeapon.Scythe ? 0x13a
				: armed && weapon == VillageWeapon.Rocket ? 0x17c
				: armed && weapon == VillageWeapon.Flail ? 0xd7 : -1;
		}
		if (state is GanadoState.Walk or GanadoState.Search or GanadoState.RetrieveWeapon or GanadoState.Investigate) {
			native = shield ? 0x166
				: armed && weapon == VillageWeapon.Scythe ? 0x13b
				: armed && weapon == VillageWeapon.Rocket ? 0x17d
				: armed && weapon == VillageWeapon.Crossbow ? 0x126
				: faction == GanadoFaction.Zealot ? 0xce : -1;
		}
		if (state == GanadoState.Run) {
			native = shield ? 0x168 : armed && weapon == VillageWeapon.Scythe ? 0x140
				: armed && weapon == VillageWeapon.Flail ? 0xde
				: faction == GanadoFaction.Zealot ? 0xd4 : -1;
		}
		if (native >= 0) {
			// A native id is written as three lowercase hex digits, so 0xd7 becomes "0d7". If that
			// clip is missing, the fallback is the plain village clip, not prefix_backup.
			exact = prefix + "_native_" + native.ToString("x3");
			// Negative styles still map to 0..4: style -7 gives -7 % 5 = -2, which becomes the
			// suffix "_2".
			var complete = exact + "_" + Math.Abs(style % 5);
			if (MotionBank.Clips.ContainsKey(complete) && state is GanadoState.Idle or GanadoState.Walk or GanadoState.Search or GanadoState.Investigate) {
				exact = complete;
			}
		}
		return MotionBank.Clips.ContainsKey(exact) ? exact : backup;
	}
}
