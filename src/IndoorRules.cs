/*
 * Pure rule functions for the Regenerator, Armadura and Garrador pools. They classify GanadoState
 * values, check which states a pool may enter, and map a state plus a packed variant integer to a
 * clip role string. IronMaidenRules covers the spine-attack states and picks an attack from
 * distance, height and facing. IndoorWeaponRules turns a native weapon id into damage through
 * IndoorDamage and ReceivedDamageRules. Many checks compare enum ranges, so the results depend on
 * the declared order of GanadoState.
 */
using System;
using System.Numerics;

namespace RE4Ganados
{
    public static class IndoorRules
    {
        /// <summary>
        /// Bits 16 and 17 of an anatomy mask, distinct from IronMaidenRules.Flag at bit 18.
        /// </summary>
        public const uint Exposed = 1u << 16, Weapon = 1u << 17;
        /// <summary>
        /// Garrador counts as a victim pool even though Pool excludes it.
        /// </summary>
        public static bool VictimPool(GanadoPool pool) => Pool(pool) || pool == GanadoPool.Garrador;
        public static string VictimRole(GanadoPool pool) => pool == GanadoPool.Garrador ? "garrador_player_claw_hit" :
            (pool == GanadoPool.Regenerator ? "regenerator_07f" : "armadura_061");
        /// <summary>
        /// Regenerator has a single clip for both sides; Garrador and Armadura switch to a mirror
        /// clip when mirror is set.
        /// </summary>
        public static string VictimClip(GanadoPool pool, bool mirror) => pool == GanadoPool.Garrador ?
            (mirror ? "garrador_player_claw_hit_mirror" : "garrador_player_claw_hit") :
            (pool == GanadoPool.Regenerator ? "regenerator_07f" : (mirror ? "armadura_061_mirror" : "armadura_061"));
        public static bool Pool(GanadoPool pool)=>pool==GanadoPool.Regenerator||pool==GanadoPool.Armadura;
        /// <summary>
        /// Covers the iron maiden range, the inclusive RegIdle to RegDead range, and three states
        /// listed separately.
        /// </summary>
        public static bool State(GanadoState state)=>IronMaidenRules.State(state)||
            (state>=GanadoState.RegIdle&&state<=GanadoState.RegDead)||
            state==GanadoState.RegPull||state==GanadoState.RegLostCatch||state==GanadoState.RegCrawlFatal;
        /// <summary>
        /// Regenerator allows iron maiden states, RegIdle through RegDownIdle, RegGetUp, RegDead
        /// and the three extra states. Armadura allows ArmorIdle through ArmorFrozen. Every other
        /// pool allows any state that State does not claim.
        /// </summary>
        public static bool Valid(GanadoPool pool,GanadoState state,int variant)=>Pool(pool)?pool==GanadoPool.Regenerator?
            IronMaidenRules.State(state)||(state>=GanadoState.RegIdle&&state<=GanadoState.RegDownIdle)||
            state==GanadoState.RegGetUp||state==GanadoState.RegDead||
            state==GanadoState.RegPull||state==GanadoState.RegLostCatch||state==GanadoState.RegCrawlFatal:
            state>=GanadoState.ArmorIdle&&state<=GanadoState.ArmorFrozen:!State(state);
        /// <summary>
        /// Armadura gets the base factor times 1.2; every other pool gets the base factor alone.
        /// </summary>
        public static float Scale(GanadoPool pool)=>1.3586956f*(pool==GanadoPool.Armadura?1.2f:1);
        /// <summary>
        /// Starts from the low five bits and clears one of bits 0–3 picked by random&amp;3; bit 4
        /// always stays set. random=6 gives 6&amp;3=2, so 31&amp;~4=27.
        /// </summary>
        public static uint WeakMask(int random)=>31u&~(1u<<(random&3));
        /// <summary>
        /// True when bit 12 (4096) or bit 13 (8192) is set.
        /// </summary>
        public static bool LegsLost(uint mask)=>(mask&(4096u|8192u))!=0;
        public static bool Captured(GanadoState state)=>state==GanadoState.RegImpale||state==GanadoState.RegImpaleFatal||
            state==GanadoState.RegHold||state==GanadoState.RegRelease||state==GanadoState.RegFatal||
            state==GanadoState.RegCrawlHold||state==GanadoState.RegCrawlRelease||
            state==GanadoState.RegPull||state==GanadoState.RegCrawlFatal;
        public static bool Catching(GanadoState state)=>state==GanadoState.RegCatch||state==GanadoState.RegLongCatch;
        public static bool Locomotion(GanadoState state)=>state==GanadoState.RegWalk||state==GanadoState.RegRun||
            state==GanadoState.RegCrawl||state==GanadoState.ArmorWalk||state==GanadoState.ArmorRun;
        public static bool Loop(GanadoState state)=>Locomotion(state)||state==GanadoState.RegIdle||
            state==GanadoState.RegDownIdle||state==GanadoState.ArmorIdle;
        public static bool Attacking(GanadoState state)=>IronMaidenRules.Burst(state)||Captured(state)||state==GanadoState.RegSwing||state==GanadoState.RegCatch||
            state==GanadoState.RegLongCatch||state==GanadoState.RegLeap||state==GanadoState.ArmorSwing||
            state==GanadoState.ArmorKick||state==GanadoState.ArmorCoreAttack||state==GanadoState.RegLostCatch;

        /// <summary>
        /// Reads eight consecutive floats starting at index. All must be finite, and elements 0–2
        /// are checked for nothing else. Elements 3–5 must have a squared length within 0.99–1.01,
        /// so nearly unit length. Element 6 must be positive and element 7 within −1..1. The first
        /// test rejects a negative index or a window running past the array's end.
        /// </summary>
        public static bool ValidRay(float[] data,int index)
        {
            if(index<0||index+7>=data.Length)return false;
            for(int i=0;i<8;i++)if(!float.IsFinite(data[index+i]))return false;
            float length=data[index+3]*data[index+3]+data[index+4]*data[index+4]+data[index+5]*data[index+5];
            return length>.99f&&length<1.01f&&data[index+6]>0&&data[index+7]>=-1&&data[index+7]<=1;
        }

        /// <summary>
        /// Every condition must hold; dot&gt;=cosine puts the target inside the cone whose
        /// half-angle has that cosine.
        /// </summary>
        public static bool FreezeBeam(bool real,bool enabled,bool charged,float range,
            float distance,float dot,float cosine,bool visible)
            =>real&&enabled&&charged&&distance<=range&&dot>=cosine&&visible;

        public static string Role(GanadoState state,int variant) => Role(state,variant,false);

        /// <summary>
        /// The iron overrides are checked first, then the iron maiden states. ArmorFrozen takes the
        /// stored state from bits 8–15 of variant and falls back to ArmorIdle if that value is
        /// outside ArmorIdle..ArmorDead−1.
        /// </summary>
        public static string Role(GanadoState state,int variant,bool iron)
        {
            if(iron&&state==GanadoState.RegDownIdle)return "regenerator_076";
            if(iron&&state==GanadoState.RegTurn&&(variant&4)!=0)return "regenerator_074";
            if(IronMaidenRules.State(state))return IronMaidenRules.Role(state);
            if(state==GanadoState.ArmorFrozen){state=(GanadoState)((variant>>8)&0xff);
                if(state<GanadoState.ArmorIdle||state>=GanadoState.ArmorDead)state=GanadoState.ArmorIdle;}
            // Variant bit 0 selects the head clip set for Armadura and bit 4 selects the ranged
            // clips. Regenerator cases also test bits 1 and 2, and ArmorFlinch reads bits 1–2 as a
            // two-bit number.
            bool head=(variant&1)!=0;
            int clip,ranged=(variant&16)!=0?1:0;
            switch (state)
            {
                case GanadoState.RegIdle:clip=38;break;
                case GanadoState.RegWalk:clip=39;break; case GanadoState.RegRun:clip=41;break;
                case GanadoState.RegTurn:clip=43;break; case GanadoState.RegThreat:clip=49;break;
                case GanadoState.RegPull:clip=66;break; case GanadoState.RegLostCatch:clip=64;break;
                case GanadoState.RegCrawlFatal:clip=105;break;
                case GanadoState.RegSwing:clip=ranged==1?70:68;break;
                case GanadoState.RegCatch:clip=ranged==1?55:53;break;
                case GanadoState.RegLongCatch:clip=57;break;
                case GanadoState.RegHold:clip=59;break; case GanadoState.RegRelease:clip=60;break;
                case GanadoState.RegFatal:clip=62;break;
                case GanadoState.RegFall:clip=RegeneratorReactionRules.Clip(variant,76);break;
                case GanadoState.RegCrawl:clip=161;break;
                case GanadoState.RegLeap:clip=100;break;
                case GanadoState.RegCrawlHold:clip=102;break; case GanadoState.RegCrawlRelease:clip=103;break;
                case GanadoState.RegGrowArm:clip=(variant&4)!=0?(((variant&2)!=0)?110:108):(((variant&2)!=0)?84:82);break;
                case GanadoState.RegGrowLeg:clip=((variant&2)!=0)?114:112;break;
                case GanadoState.RegFlinch:clip=RegeneratorReactionRules.Clip(variant,(variant&4)!=0?94:91);break;
                case GanadoState.RegWeakHit:clip=(variant&4)!=0?96:147;break;
                case GanadoState.RegDownIdle:clip=98;break; case GanadoState.RegGetUp:clip=106;break;
                case GanadoState.RegDead:clip=(variant&4)!=0?137:86;break;
                case GanadoState.ArmorIdle:clip=head?42:16;break;
                case GanadoState.ArmorWalk:clip=head?43:17;break; case GanadoState.ArmorRun:clip=head?45:19;break;
                case GanadoState.ArmorTurn:clip=head?53:27;break;
                case GanadoState.ArmorSwing:clip=head?55:29;break; case GanadoState.ArmorKick:clip=head?57:31;break;
                case GanadoState.ArmorCoreAttack:clip=head?42:16;break;
                case GanadoState.ArmorHead:clip=head?65:39;break;
                // Bits 1–2 of variant: value 2 picks 63/37, value 1 picks 61/35, anything else
                // picks 59/33.
                case GanadoState.ArmorFlinch:clip=((variant>>1)&3)==2?(head?63:37):(((variant>>1)&3)==1?(head?61:35):(head?59:33));break;
                case GanadoState.ArmorHeavy:clip=head?63:37;break;
                case GanadoState.ArmorDead:clip=head?61:35;break;
                default:clip=16;break;
            }
            // ArmorFrozen was already replaced by its stored armor state, so it still gets the
            // armadura prefix.
            string prefix=state>=GanadoState.ArmorIdle&&state<=GanadoState.ArmorFrozen?"armadura_":"regenerator_";
            // The clip number is written as three lowercase hex digits: 38 gives
            // "regenerator_026", and 161 gives "regenerator_0a1".
            return prefix+clip.ToString("x3");
        }
    }

    public static class IndoorWeaponRules
    {
        /// <summary>
        /// The near flag passed to IndoorDamage.Native means distance under 4 for Regenerator and
        /// under 6 for other pools. A helmet triples an Armadura hit, but natives 20 and 22 still
        /// return 0 for Armadura. Natives 13 and 18 return 999999 for Regenerator, ignoring the
        /// computed hit.
        /// </summary>
        public static int Power(GanadoPool pool,int native,int level,float distance,
            bool helmet=false)
        {
            int hit=IndoorDamage.Native(pool,native,level,distance<(pool==GanadoPool.Regenerator?4:6));
            if(pool==GanadoPool.Armadura){if(helmet)hit*=3;if(native==20||native==22)return 0;}
            if(pool==GanadoPool.Regenerator&&(native==13||native==18))return 999999;
            return hit;
        }
        /// <summary>
        /// Runs the Power result through ReceivedDamageRules.AtRank10, keeping the same distance
        /// and helmet inputs.
        /// </summary>
        public static int Damage(GanadoPool pool,int native,int level,float distance,
            bool helmet=false)
            => ReceivedDamageRules.AtRank10(pool,Power(pool,native,level,distance,helmet));
    }

    public static class IronMaidenRules
    {
        public const uint Flag=1u<<18;
        public static bool Is(uint anatomy)=>(anatomy&Flag)!=0;
        /// <summary>
        /// percent is clamped to 0–100 first. With 30, rolls 0–29 succeed; with 0 or less, nothing
        /// succeeds; negative rolls always fail.
        /// </summary>
        public static bool Roll(int percent,int roll)=>roll>=0&&roll<Math.Clamp(percent,0,100);
        public static bool State(GanadoState state)=>state>=GanadoState.RegSpine&&state<=GanadoState.RegImpaleFatal;
        public static bool Burst(GanadoState state)=>state==GanadoState.RegSpine||state==GanadoState.RegDownSpine;
        /// <summary>
        /// squared is a squared distance, so 2.25 and 12.25 mean 1.5 and 3.5 units. The floor case
        /// is decided first. A long catch needs 1.5–3.5 units, height under 0.25 and dot above
        /// 0.7071, about 45°. Otherwise, within 1.5 units and height 0.5: missing or roll%10 of 5–9
        /// gives RegSpine, else RegSwing. A negative roll gives a non-positive remainder and so
        /// RegSwing.
        /// </summary>
        public static GanadoState? Attack(float squared,float height,float dot,bool missing,bool armless,
            bool findReady,int roll,bool floor)
        {
            if(floor)return squared<2.25f&&height<.5f?GanadoState.RegDownSpine:null;
            if(findReady&&!missing&&squared>2.25f&&squared<12.25f&&height<.25f&&dot>.70710677f)
                return GanadoState.RegLongCatch;
            if(squared>=2.25f||height>=.5f)return null;
            return missing||roll%10>4?GanadoState.RegSpine:GanadoState.RegSwing;
        }
        public static string Role(GanadoState state)=>state switch{
            GanadoState.RegSpine=>"regenerator_0a3",GanadoState.RegDownSpine=>"regenerator_0a5",
            GanadoState.RegImpale=>"regenerator_09d",GanadoState.RegImpaleFatal=>"regenerator_09e",_=>""};
        /// <summary>
        /// Eases toward 1 when extending and toward 0 otherwise, keeping 0.8 of the gap per 1/30 s
        /// regardless of frame rate. From 0 with extend and delta 1/30: 1+(0−1)·0.8=0.2.
        /// </summary>
        public static float SpineEase(float previous,bool extend,float delta)
            => (extend?1f:0f)+(previous-(extend?1f:0f))*MathF.Pow(.8f,delta*30);
        /// <summary>
        /// The base value comes from the 14-entry Normal table, so index must be 0–13. Axis 1 sets
        /// indices 9–12 to 1.5. Size 1 sets indices 0 and 13 to 6. Size 2 doubles the value and
        /// adds 2 at index 0, so index 0 gives 3·2+2=8. Other sizes return the value unchanged.
        /// </summary>
        public static float SpineScale(int index,int size,int axis)
        {
            float value=Normal[index];
            if(axis==1&&index>=9&&index<=12)value=1.5f;
            if(size==1&&(index==0||index==13))value=6;
            return size switch{
                1=>value,
                2=>value*2+(index==0?2:0),
                _=>value};
        }
        static readonly float[] Normal=[3f,2f,1.5f,4,4,3,4,4,3,2,2,2,2,4];
    }
}
