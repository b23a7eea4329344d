/*
 * Implements gameplay rules: thrown-axe flight, combat eligibility checks, and enemy loot drops.
 * Axe velocity is built in a local source frame. It is converted to world space, then advanced or
 * predicted in fixed 1/30 s ticks. Loot selection reads weighted ammo and recovery scores from a
 * LootInventory and draws from a caller-supplied byte source, with the number of draws depending
 * on the branches taken. An OriginalLootRules instance keeps miss counters between calls, and
 * LootSelection.Count turns zero quantities into per-item defaults.
 */
using System;
using System.Linq;
using System.Numerics;
namespace RE4Ganados {
public static class OriginalAxe{public const double Tick=1.0/30.0; public const float SpinPerTick=36; public const int ReferenceRank=10;
 /// <summary>
 /// Rank 3 or lower may replace x with 50 or -10, and rank 1 or lower gets a second chance, each
 /// consuming extra draws. The climb boost uses a = -atan2(rise, horizontal), so a target above
 /// adds height: rise 1000 at horizontal 1000 gives sin(-45°)·-700 ≈ +495.
 /// </summary>
 public static Vector3 SourceVelocity(float horizontal,float rise,float randomX,float randomY,float randomZ,int rank,Func<int> nextByte){var x=randomX*50f+20f;var y=randomY*10f+75;var z=randomZ*10f+350;if(rank<=3&&nextByte()%ReferenceRank>4)x=nextByte()%ReferenceRank>4?50:-10;if(rank<=1&&nextByte()%ReferenceRank>1)x=nextByte()%ReferenceRank>4?50:-10;var a=(float)-Math.Atan2(rise,horizontal);return new(x,y+(float)Math.Sin(a)*(horizontal<1500?-700:horizontal<3000?-500:-400),z);}
 /// <summary>
 /// Spin is 36° per elapsed tick with negative age clamped: age 0.5 is 15 ticks, 540 mod 360, so
 /// 180°. The orientation applies the -90° Z turn first, then the spin about X, then the yaw.
 /// </summary>
 public static float Gravity(float modelScale)=>13.500001f*modelScale; public static Vector3 ToWorld(Vector3 source,float modelScale,float yaw){var ax=-source.X;var az=source.Z;float c=(float)Math.Cos(yaw),s=(float)Math.Sin(yaw);return new Vector3(c*ax+s*az,source.Y,-s*ax+c*az)*(0.030000001f*modelScale);} public static Quaternion Rotation(Vector3 velocity,double age){var yaw=(float)Math.Atan2(velocity.X,velocity.Z);var m=(float)(Math.Max(0,age)/Tick*SpinPerTick%360)*(MathF.PI/180);return Quaternion.CreateFromAxisAngle(Vector3.UnitY,yaw)*Quaternion.CreateFromAxisAngle(Vector3.UnitX,m)*Quaternion.CreateFromAxisAngle(Vector3.UnitZ,-MathF.PI/2);}
 public static void Step(ref Vector3 position,ref Vector3 velocity,float modelScale,float dt){velocity.Y-=Gravity(modelScale)*dt;position+=velocity*dt;}
 /// <summary>
 /// Elapsed is clamped to [0, 0.5]. The 1e-8 stops floor from losing a tick when elapsed is an
 /// exact multiple that lands just below it. A partial tick gets a full tick of gravity but only
 /// frac of movement.
 /// </summary>
 public static Vector3 Predict(Vector3 position,Vector3 velocity,float modelScale,double elapsed){elapsed=Math.Max(0,Math.Min(.5,elapsed));var fullSteps=(int)Math.Floor(elapsed/Tick+1e-8);for(var i=0;i<fullSteps;i++)Step(ref position,ref velocity,modelScale,(float)Tick);var frac=(float)Math.Max(0,elapsed-fullSteps*Tick);if(frac>0){velocity.Y-=Gravity(modelScale)*(float)Tick;position+=velocity*frac;}return position;}}
public static class OriginalCombatRules{public const int Rank=10,RunCrowdLimit=6,DashTimerSteps=3;public const double RearHoldLimit=1.5,BombHoldLimit=8.0/3.0;
 /// <summary>
 /// A lit bomb allows running regardless of timer, distance or crowd.
 /// </summary>
 public static bool CanRun(float distance,float playerFacing,int nearby,bool litBomb,double now,double ready)=>litBomb||now>=ready&&distance>=2000&&nearby<=RunCrowdLimit;
 /// <summary>
 /// The facing thresholds are cos 45° and cos 30°. The distance window is exclusive at both 2000
 /// and 3500.
 /// </summary>
 public static bool DashCatch(bool armed,bool dynamite,float distance,float dy,float facing,float playerFacing,bool clear,bool occupied,double now,double cooldown)=>(!armed||dynamite)&&clear&&!occupied&&now>=cooldown&&Math.Abs(dy)<=300&&distance>2000&&distance<3500&&facing>.70710677f&&playerFacing>.86602540f;
 /// <summary>
 /// Running toward the target extends reach from 1100 to 2000.
 /// </summary>
 public static bool StandingCatch(bool armed,bool dynamite,float distance,float dy,bool runningToward,bool clear)=>(!armed||dynamite)&&clear&&Math.Abs(dy)<=300&&(distance<=1100||runningToward&&distance<=2000);
 /// <summary>
 /// Scores 31–40 are critical only when roll is true, and above 40 they always are.
 /// </summary>
 public static bool Rear(float headingDot,bool allyNear,bool dynamite)=>headingDot>0&&(allyNear||dynamite); public static bool RearEscape(int score)=>score>15; public static bool RearCritical(int score,bool roll)=>score>40||score>30&&roll;
 public static bool CanLadder(float rise,float distance,float facing,float localX,float localZ,bool available)=>available&&rise>=1000&&distance<=2000&&facing>=0&&Math.Abs(localX)<=800&&localZ>=-500&&localZ<=1000;
 public static bool CoverStep(float distance,float angleDot,bool clear)=>distance<=13000&&angleDot>=0&&clear;}
public sealed class LootInventory {public int[] Counts=new int[256];public int[] Ammo=new int[256];public int Life=1200;public int N(int id)=>Counts[id];public bool Has(params int[] ids)=>ids.Any(i=>N(i)>0);
 /// <summary>
 /// Integer division truncates, and the fixed 1+1+5 adds 7: only Ammo[4]=10 gives 17.
 /// </summary>
 public int BulletPoint=>Ammo[4]+Ammo[24]*2+Ammo[32]/5+1+Ammo[106]/5+1+5; public int RecoveryPoint=>N(6)+N(5)+N(18)+N(19)+N(21)+N(20)+2*N(22);}
public readonly struct LootSelection {public readonly int Id,Quantity; public bool Exists=>Id>=0; public LootSelection(int id,int quantity){Id=id;Quantity=quantity;}public static LootSelection None=>new(-1,0);
 public string Kind=>Id switch{120=>"Pesetas",4=>"Handgun ammo",24=>"Shotgun shells",7=>"Rifle ammo",32=>"TMP ammo",0=>"Magnum ammo",26=>"Handcannon ammo",70=>"Mine darts",1=>"Hand grenade",2=>"Incendiary grenade",14=>"Flash grenade",5=>"First aid spray",6=>"Green herb",25=>"Red herb",_=>throw new InvalidOperationException("Unsupported original loot ID "+Id)};
 /// <summary>
 /// Pesetas are scaled by 10. A zero quantity falls back to the per-ID default, e.g. Shotgun shells
 /// 0 gives 10.
 /// </summary>
 public int Count=>Id==120?Quantity*10:Quantity!=0?Quantity:Id switch{4 or 24 or 26=>10,7 or 0=>5,32=>50,70=>1,_=>1};}
public sealed class OriginalLootRules {public int NoDrop, NoRecovery;public void Reset()=>NoDrop=NoRecovery=0;
 static int R(Func<byte> rng,int modulus)=>rng()%modulus;
 /// <summary>
 /// Four 0–5 rolls plus 10 give 10–30, and *5/10*10 halves and rounds down to tens, so 13 becomes
 /// 60. A byte with low six bits 0x1e gives 990, kept 1 time in 16, else 330.
 /// </summary>
 static LootSelection Money(Func<byte> rng){var n=(R(rng,6)+R(rng,6)+10+R(rng,6)+R(rng,6))*5/10*10;if((rng()&63)==0x1e){n=990;if((rng()&15)!=0)n=330;}return new(120,n);}
 /// <summary>
 /// Rolls 0–19 give money and 20–59 clear the miss streak. Higher rolls count a miss and return
 /// nothing unless the streak exceeds 2 and a coin flip passes, or exceeds 5.
 /// </summary>
 public LootSelection Select(LootInventory inv,Func<byte> rng){var r=R(rng,100);var bullets=inv.BulletPoint;var recovery=inv.RecoveryPoint;if(r<=19)return Money(rng);if(r<=59||NoDrop>2&&R(rng,10)>4||NoDrop>5)NoDrop=0;else{NoDrop++;return LootSelection.None;}
  // Health items need recovery of at most 1 and then a 20% roll, or more than two prior
  // zero-recovery calls. At 500 life or below they are a first aid spray 25% of the time.
  if(bullets<30&&R(rng,10)>4)return Bullet(inv,rng); if(recovery<=1){if(recovery==0)NoRecovery++;if(R(rng,10)>7||NoRecovery>2){NoRecovery=0;return new(inv.Life<=500?(R(rng,100)>24?6:5):inv.N(6)>0&&R(rng,100)>74?25:6,0);}}
  return bullets<150?Bullet(inv,rng):LootSelection.None;}
 /// <summary>
 /// Quantity 0 defers to Count's defaults, so a 0 from Tmp means 50 rounds and a 0 from Rifle means
 /// 5.
 /// </summary>
 static LootSelection Shotgun(Func<byte> rng){var count=0;if((rng()&15)!=5)count=R(rng,10)>4?3:5;return new(24,count);}static LootSelection Tmp(Func<byte> rng)=>new(32,R(rng,10)>5?0:25);static LootSelection Rifle(Func<byte> rng)=>new(7,R(rng,10)>7?0:3);static LootSelection Small(int id,int n,Func<byte> rng)=>new(id,R(rng,10)>7?0:n);static LootSelection Grenade(Func<byte> rng)=>new(new[]{1,2,14}[R(rng,3)],0);
 public static LootSelection Bullet(LootInventory inv,Func<byte> rng){var shotgun=inv.Has(44,45,148);var tmp=inv.Has(48,49,50,51,62);var rifle=inv.Has(46,47);var magnum=inv.Has(41,42,43);var cannon=inv.Has(55);
  // When handgun ammo is 59 or less, 59% of calls return it immediately. Otherwise each 20-wide
  // band of r tries one weapon's ammo.
  if(R(rng,100)>40&&inv.Ammo[4]<=59)return new(4,0); var r=R(rng,100); if(r<=19&&shotgun)return Shotgun(rng);if(r>=20&&r<=39&&rifle)return Rifle(rng);if(r>=40&&r<=59&&tmp)return Tmp(rng);
  if(r>=60&&r<=79){if(cannon&&R(rng,10)>1)return Small(26,2,rng);if(magnum)return Small(0,2,rng);}if(r>=80&&r<=89&&inv.Has(54,171))return Small(70,2,rng);if(r>=90)return Grenade(rng);
  // Unmatched bands fall through to these owned-weapon rolls in fixed order.
  if(shotgun&&R(rng,10)>2)return Shotgun(rng);if(tmp&&R(rng,10)>4)return Tmp(rng);if(rifle&&R(rng,10)>4)return Rifle(rng);if(inv.Has(54)&&R(rng,10)>4)return Small(70,4,rng);if(cannon&&R(rng,10)>4)return Small(26,2,rng);if(magnum&&R(rng,10)>4)return Small(0,2,rng);if(R(rng,10)>7)return Grenade(rng);
  return new(4,0);}}
}
