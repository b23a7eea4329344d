/*
 * Stateless helpers for faction fighters. They pack faction, weapon and aim pitch into one int,
 * map a state and that int to an animation name, and give each weapon's damage, hit radius,
 * recovery time and shooting check.
 */
using UnityEngine;
namespace RE4Ganados
{
public static class FactionCombatRules
{
    public static bool State(GanadoState state) => state >= GanadoState.FactionMelee && state <= GanadoState.FactionScytheThrow;
    /// <summary>
    /// Faction starts at bit 25 and is read back as two bits, pitch is nine bits from bit 16,
    /// weapon is five bits from bit 8, and low is the bottom byte. Faction 1, weapon 3, pitch 255
    /// gives 33554432+16711680+768 = 50266880.
    /// </summary>
    public static int Pack(GanadoFaction faction,VillageWeapon weapon,int low=0,int pitch=255)=>(byte)faction<<25|(byte)weapon<<8|(pitch&511)<<16|(low&255);
    public static GanadoFaction Faction(int variant)=>(GanadoFaction)((variant>>25)&3);
    public static VillageWeapon Weapon(int variant)=>(VillageWeapon)((variant>>8)&31);
    public static int Pitch(int variant)=>(variant>>16)&511;
    public static bool Ranged(VillageWeapon weapon)=>weapon is VillageWeapon.Crossbow or VillageWeapon.Rocket;
    public static bool Aim(GanadoState state)=>state is GanadoState.FactionBowAim or GanadoState.FactionRocketAim;
    public static bool Fire(GanadoState state)=>state is GanadoState.FactionBowFire or GanadoState.FactionRocketFire;
    public static bool Loop(GanadoState state)=>Aim(state);
    public static string Role(GanadoState state,int variant)
    {
        if(state==GanadoState.FactionScytheThrow)return GanadoFactionRules.Prefix(Faction(variant))+"_native_13d_throw";
        // Bit 1 of the low byte switches melee to 0x170, and bit 0 switches the scythe to 0x148.
        // The role prints as three hex digits, so 0x80 becomes _native_080 and an unlisted state
        // becomes _native_005.
        int role=state switch {GanadoState.FactionMelee=>(variant&2)!=0?0x170:Weapon(variant)==VillageWeapon.Flail?0x178:Weapon(variant)==VillageWeapon.StunRod?0x1A5:0x80,
            GanadoState.FactionScythe=>(variant&1)!=0?0x148:0x13D,GanadoState.FactionShield=>0x16E,GanadoState.FactionBowRaise=>0x12C,
            GanadoState.FactionBowAim=>0x12E,GanadoState.FactionBowFire=>0x12F,GanadoState.FactionBowReload=>0x131,GanadoState.FactionBowLower=>0x139,GanadoState.FactionRocketRaise=>0x181,
            GanadoState.FactionRocketAim=>0x183,GanadoState.FactionRocketFire=>0x184,GanadoState.FactionRocketLower=>0x18A,_=>5};
        return $"{GanadoFactionRules.Prefix(Faction(variant))}_native_{role:x3}";
    }
    /// <summary>
    /// Hammer is checked first, so a hammer in FactionScythe state yields 570, not 700.
    /// </summary>
    public static int Power(GanadoState state,VillageWeapon weapon)
        =>weapon==VillageWeapon.Hammer?570:state==GanadoState.FactionScythe?700:state==GanadoState.FactionShield||weapon is VillageWeapon.Flail or VillageWeapon.StunRod?480:380;
    public static float Radius(GanadoState state,VillageWeapon weapon)=>state==GanadoState.FactionShield?0.35f:weapon==VillageWeapon.StunRod?0.35f:weapon==VillageWeapon.Flail?0.5f:0.25f;
    /// <summary>
    /// Counts frames at 30 per second: the stun rod recovers in 3 seconds, other weapons in 0.5,
    /// and a miss in 0.
    /// </summary>
    public static double Recovery(bool hit,VillageWeapon weapon)=>!hit?0:(weapon==VillageWeapon.StunRod?90:15)/30d;
    /// <summary>
    /// Distance must be above 0 and at most 30, and now must have reached ready.
    /// </summary>
    public static bool CanShoot(float distance,float height,float dot,bool clear,bool armed,bool parasite,double now,double ready)
        =>armed&&!parasite&&clear&&distance>0&&distance<=30f&&now>=ready;
}
}
