/*
 * Picks faction and weapon pairs by index and builds victim role and clip names. FactionTestRules
 * wraps any integer onto its fixed table. FactionVictimRules hands the Ordinary faction to
 * IndoorRules. Every other faction gets its prefix plus a suffix chosen by whether the weapon is
 * StunRod.
 */
using BepInEx;
using UnityEngine;

namespace RE4Ganados;

public static class FactionTestRules {
	/// <summary>
	/// Faction and weapon pairs that At cycles through. The Ordinary faction has none.
	/// </summary>
	static readonly (GanadoFaction Faction, VillageWeapon Weapon)[] rows = {
		(GanadoFaction.Zealot,VillageWeapon.Flail),(GanadoFaction.Zealot,VillageWeapon.Torch),
		(GanadoFaction.Zealot,VillageWeapon.Crossbow),(GanadoFaction.Zealot,VillageWeapon.Scythe),
		(GanadoFaction.Zealot,VillageWeapon.Dynamite),(GanadoFaction.Zealot,VillageWeapon.Rocket),
		(GanadoFaction.Zealot,VillageWeapon.None),(GanadoFaction.Soldier,VillageWeapon.Hammer),
		(GanadoFaction.Soldier,VillageWeapon.StunRod),(GanadoFaction.Soldier,VillageWeapon.Crossbow),
		(GanadoFaction.Soldier,VillageWeapon.Dynamite),(GanadoFaction.Soldier,VillageWeapon.Flail),
		(GanadoFaction.Soldier,VillageWeapon.Rocket),(GanadoFaction.Soldier,VillageWeapon.None),
		(GanadoFaction.Soldier,VillageWeapon.Hatchet),
	};
	/// <summary>
	/// The fixed table has 15 rows, so indexes repeat every 15.
	/// </summary>
	public static int Count => rows.Length;
	/// <summary>
	/// The double modulo wraps any index, including negatives. With 15 rows, At(-1) gives row 14
	/// and At(15) gives row 0.
	/// </summary>
	public static (GanadoFaction Faction,VillageWeapon Weapon) At(int index) => rows[((index%rows.Length)+rows.Length)%rows.Length];
}

public static class FactionVictimRules {
	/// <summary>
	/// The pool matters only for Ordinary. A non-Ordinary victim's role ignores the pool and
	/// depends only on the faction prefix and whether the weapon is StunRod.
	/// </summary>
	public static string Role(GanadoPool pool, GanadoFaction faction, VillageWeapon weapon)
		=> faction == GanadoFaction.Ordinary ? IndoorRules.VictimRole(pool) : GanadoFactionRules.Prefix(faction) + (weapon == VillageWeapon.StunRod ? "_native_1a7" : "_native_17a");
	/// <summary>
	/// Mirroring appends "_mirror" only for non-StunRod weapons. A StunRod clip equals its role
	/// whether mirrored or not.
	/// </summary>
	public static string Clip(GanadoPool pool, GanadoFaction faction, VillageWeapon weapon, bool mirror)
		=> faction == GanadoFaction.Ordinary ? IndoorRules.VictimClip(pool, mirror) : Role(pool, faction, weapon) + (mirror && weapon != VillageWeapon.StunRod ? "_mirror" : "");
}
