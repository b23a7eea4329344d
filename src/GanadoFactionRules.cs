/*
 * Pure rules that turn a seed, a pool and an id into a Ganado faction, appearance, body and voice
 * names, weapon and damage multiplier, and that check whether a pool, faction, weapon and anatomy
 * combination is allowed. Theme picks 1 or 2, Faction maps that theme and an indoor flag to a
 * faction, and Appearance and Weapon or IndoorWeapon then derive from the id. NativeType, Body and
 * Voice all work from the appearance number. GanadoShieldRules is the one stateful type: each
 * instance carries a hit countdown and a broken-plank mask across its Hit calls.
 */
using HarmonyLib;
using UnityEngine;
namespace RE4Ganados;
public static class GanadoFactionRules{
 public static bool Ordinary(GanadoPool pool)=>pool is GanadoPool.Day or GanadoPool.Night or GanadoPool.Mob or GanadoPool.Facility;
 /// <summary>
 /// Modes 1 and 2 are returned as they are. Any other mode xors the seed with a constant, mixes it
 /// with shift-xor-multiply steps, and uses the low bit to give 1 or 2.
 /// </summary>
 public static int Theme(int seed,int mode){if(mode==1||mode==2)return mode;uint hash=(uint)seed^0x43415354u;hash=(hash^(hash>>16))*0x7feb352du;return (int)((hash^(hash>>15))&1)+1;}
 public static GanadoFaction Faction(int theme,bool inside)=>theme==2?GanadoFaction.Zealot:inside?GanadoFaction.Soldier:GanadoFaction.Village;
 /// <summary>
 /// Soldiers get 32..40 from id%9 and Zealots get 16..18 from id%3. For example, id 20 gives
 /// Soldier 34 and Zealot 18.
 /// </summary>
 public static int Appearance(GanadoFaction faction,ulong id)=>faction switch{GanadoFaction.Soldier=>32+(int)(id%9),GanadoFaction.Zealot=>16+(int)(id%3),_=>VillageRules.Appearance(id)};
 /// <summary>
 /// True exactly for the Soldier and Zealot ranges that Appearance produces.
 /// </summary>
 public static bool Style(int appearance)=>(appearance>=32&&appearance<=40)||(appearance>=16&&appearance<=18);
 public static GanadoFaction StyleFaction(int appearance)=>appearance<16?GanadoFaction.Village:appearance<32?GanadoFaction.Zealot:GanadoFaction.Soldier;
 /// <summary>
 /// Appearance 40 gives 24. Values below 32 give 7+(a-16)%3, so 16, 17 and 18 give 7, 8 and 9.
 /// Values 32..39 give 14..21.
 /// </summary>
 public static int NativeType(int appearance)=>appearance==40?24:appearance<32?7+((appearance-16)%3):(appearance-32)%8+14;
 public static string Prefix(GanadoFaction faction)=>faction==GanadoFaction.Zealot?"zealot":"soldier";
 /// <summary>
 /// For example, appearance 17 gives Zealot with native type 8, so the result is "zealot_8".
 /// </summary>
 public static string Body(int appearance)=>Prefix(StyleFaction(appearance))+"_"+NativeType(appearance);
 /// <summary>
 /// Zealot native type 9 gives voice 2, type 8 gives 3 and anything else gives 0. For Soldiers,
 /// type 24 gives 2, then (type-14)%4 of 0 gives 0, of 2 gives 3, and otherwise 2. For example,
 /// appearance 35 gives type 17, remainder 3, so the result is "soldier2".
 /// </summary>
 public static string Voice(int appearance){int type=NativeType(appearance);int voice=appearance<32?type==9?2:type==8?3:0:type==24?2:(type-14)%4==0?0:(type-14)%4==2?3:2;return Prefix(StyleFaction(appearance))+voice;}
 /// <summary>
 /// Zealot weapons are taken from castle and Soldier weapons from island, each indexed by id%16.
 /// Repeated entries weight the pick.
 /// </summary>
 static readonly VillageWeapon[] castle={VillageWeapon.None,VillageWeapon.Flail,VillageWeapon.Scythe,VillageWeapon.Crossbow,VillageWeapon.Torch,VillageWeapon.Flail,VillageWeapon.Scythe,VillageWeapon.Crossbow,VillageWeapon.Flail,VillageWeapon.Torch,VillageWeapon.Dynamite,VillageWeapon.Flail,VillageWeapon.Scythe,VillageWeapon.Crossbow,VillageWeapon.Flail,VillageWeapon.Rocket};
 static readonly VillageWeapon[] island={VillageWeapon.None,VillageWeapon.StunRod,VillageWeapon.Hatchet,VillageWeapon.Crossbow,VillageWeapon.Flail,VillageWeapon.StunRod,VillageWeapon.Hatchet,VillageWeapon.Crossbow,VillageWeapon.Dynamite,VillageWeapon.StunRod,VillageWeapon.Flail,VillageWeapon.Hatchet,VillageWeapon.Crossbow,VillageWeapon.StunRod,VillageWeapon.Flail,VillageWeapon.Rocket};
 static readonly VillageWeapon[] indoorCastle={VillageWeapon.None,VillageWeapon.Flail,VillageWeapon.Flail,VillageWeapon.Flail,VillageWeapon.Flail,VillageWeapon.Flail};
 static readonly VillageWeapon[] indoorIsland={VillageWeapon.None,VillageWeapon.StunRod,VillageWeapon.Flail,VillageWeapon.StunRod,VillageWeapon.StunRod,VillageWeapon.Flail,VillageWeapon.StunRod,VillageWeapon.Flail};
 /// <summary>
 /// A Soldier with id%9==8 is the same id that Appearance maps to 40, and it always gets the
 /// Hammer.
 /// </summary>
 public static VillageWeapon Weapon(GanadoFaction faction,ulong id)=>faction==GanadoFaction.Soldier&&id%9==8?VillageWeapon.Hammer:faction switch{GanadoFaction.Soldier=>island[id%(ulong)island.Length],GanadoFaction.Zealot=>castle[id%(ulong)castle.Length],_=>VillageRules.Weapon(id)};
 public static bool IndoorAllowed(VillageWeapon weapon)=>weapon is VillageWeapon.None or VillageWeapon.Flail or VillageWeapon.StunRod or VillageWeapon.Hammer;
 /// <summary>
 /// The indoor tables hold only None, Flail and StunRod, so with the Hammer case every result
 /// passes IndoorAllowed.
 /// </summary>
 public static VillageWeapon IndoorWeapon(GanadoFaction faction,ulong id)=>faction==GanadoFaction.Soldier&&id%9==8?VillageWeapon.Hammer:(faction==GanadoFaction.Zealot?indoorCastle:indoorIsland)[id%(ulong)(faction==GanadoFaction.Zealot?indoorCastle.Length:indoorIsland.Length)];
 /// <summary>
 /// Soldier gives 1.6. Zealot goes by native type: 7 gives 1.1, 8 gives 1.5 and 9 gives 1.3.
 /// Village gives 1.
 /// </summary>
 public static float Power(GanadoFaction faction,ulong id)=>faction==GanadoFaction.Soldier?1.6f:faction==GanadoFaction.Zealot?NativeType(Appearance(faction,id))switch{7=>1.1f,8=>1.5f,_=>1.3f}:1;
 public static bool PointOnDiscovery(VillageWeapon weapon,bool shield)=>!shield&&weapon!=VillageWeapon.Chainsaw&&weapon!=VillageWeapon.Crossbow;
 /// <summary>
 /// Part 5 is the NativePart that GanadoHurtboxes gives the head box, so a helmet covers it unless
 /// a parasite has replaced the head.
 /// </summary>
 public static bool ArmoredPart(int type,int part,bool helmet,bool parasite)=>(helmet&&part==5&&!parasite)||(type==24&&part is 2 or 8 or 14 or 20 or 24);
 public static bool ShieldWeapon(VillageWeapon weapon)=>weapon is VillageWeapon.Hatchet or VillageWeapon.Torch or VillageWeapon.Flail or VillageWeapon.StunRod;
 public const uint Shield=1u<<19;
 public const uint Helmet=1u<<20;
 /// <summary>
 /// There is one bit per shield plank, bits 0..8, below the Shield (19) and Helmet (20) bits.
 /// </summary>
 public const uint Planks=(1u<<9)-1;
 public const int FacilityLimit=5;
 /// <summary>
 /// Village returns before the anatomy-mask check, so only Soldier and Zealot anatomy bits are
 /// tested. Non-ordinary pools accept only Village.
 /// </summary>
 public static bool Valid(GanadoPool pool,GanadoFaction faction,VillageWeapon weapon,uint anatomy){
  if(pool==GanadoPool.Facility&&!IndoorAllowed(weapon))return false;
  if(faction>GanadoFaction.Soldier||(!Ordinary(pool)&&faction!=GanadoFaction.Village))return false;
  if(faction==GanadoFaction.Village)return pool!=GanadoPool.Facility&&!(weapon is VillageWeapon.Scythe or VillageWeapon.Crossbow or VillageWeapon.Flail or VillageWeapon.Rocket or VillageWeapon.StunRod or VillageWeapon.Hammer);
  if((anatomy&~(Planks|Shield|Helmet))!=0)return false;
  // The Zealot set matches the castle table, and the Soldier set matches the island table plus the
  // Hammer.
  return faction==GanadoFaction.Zealot?weapon is VillageWeapon.None or VillageWeapon.Scythe or VillageWeapon.Torch or VillageWeapon.Crossbow or VillageWeapon.Dynamite or VillageWeapon.Flail or VillageWeapon.Rocket:weapon is VillageWeapon.None or VillageWeapon.Hatchet or VillageWeapon.Crossbow or VillageWeapon.Dynamite or VillageWeapon.Flail or VillageWeapon.Rocket or VillageWeapon.StunRod or VillageWeapon.Hammer;
 }
}
public static class GanadoAnatomyFlags{public const uint Helmet=GanadoFactionRules.Helmet;}
public sealed class GanadoShieldRules{
 int hits;public uint Broken{get;private set;}public bool Destroyed{get;private set;}
 /// <summary>
 /// Math.Abs undoes the negative remainder of a negative roll, so a plank needs 2..4 points of
 /// damage.
 /// </summary>
 public GanadoShieldRules(int roll)=>hits=System.Math.Abs(roll%3)+2;
 public bool Hit(int weapon,float distance,int plank,int roll){
  // These weapon ids never affect the shield.
  if(Destroyed||weapon is 14 or 20 or 22 or 23 or 42)return false;
  // These weapon ids destroy the whole shield at once.
  if(weapon is 13 or 18 or 19 or 21 or 28 or 41 or 45){Destroyed=true;return true;}
  // Planks are numbered 1..9. A plank that is out of range or already broken absorbs nothing.
  if(plank<1||plank>9||((Broken>>(plank-1))&1)!=0)return false;
  var cost=1;
  // For these weapons a hit beyond 8 units does nothing, a hit under 3.5 destroys the shield, and
  // a hit in between costs 3.
  if(weapon is 7 or 8 or 33){if(distance>8)return false;if(distance<3.5f){Destroyed=true;return true;}cost=3;}
  else if(weapon is 5 or 6 or 9 or 10 or 15 or 40 or 44)cost=hits;
  hits-=cost;if(hits>0)return false;
  // The countdown rerolls for the next plank only after one breaks.
  hits=System.Math.Abs(roll%3)+2;Broken|=1u<<(plank-1);
  // Counts the set bits by clearing the lowest each pass, so the fourth broken plank destroys the
  // shield.
  var count=0;for(uint b=Broken;b!=0;b&=b-1)count++;if(count>3)Destroyed=true;
  return true;
 }
}
