/*
 * Tracks the damage a hanging hold deals to the held player. Health only ever falls, and drain and
 * throw damage are scaled by a setting and paid out in whole points, with fractions carried
 * between calls.
 */
using System;
using System.Numerics;
using static RE4Ganados.MotionBank;
namespace RE4Ganados;
public sealed class NeckHangRules {
 public const double Checkpoint=35/30.0,ThrowDamageAt=37/30.0;
 public int Health{get;private set;}
 public readonly int InitialLife;
 private int drained;double pending;
 private readonly float modifier;
 public NeckHangRules(int health,int setting=12){
  // A setting of 12 gives a multiplier of 1, and 24 doubles the damage.
  Health=Math.Max(1,health);InitialLife=Health*12;modifier=Math.Clamp(setting,1,50)/12f;}
 public void Observe(int health)=>Health=Math.Min(Health,Math.Max(0,health));
 public void Lost(int amount)=>Health=Math.Max(0,Health-Math.Max(0,amount));
 private int Whole(double raw){pending+=raw;int amount=(int)Math.Floor(pending+.0000001);pending-=amount;return amount;}
 public int Drain(double age){
  int total=Math.Clamp((int)Math.Floor(Math.Max(0,age)*30d+.0000001),0,35);
  int frames=Math.Max(0,total-drained);drained=Math.Max(drained,total);
  // Pays 15/12 per newly elapsed frame, capped at 35 frames in total. A first call at 0.5 s covers
  // 15 frames worth 18.75, so it returns 18 and carries 0.75.
  return Whole(frames*15/12d*modifier);
 }
 public int ThrowDamage()=>Whole(22.5*modifier);
 public bool Escapes(int score)=>score>9&&(Health>1||InitialLife>199);
 public static Vector3 Offset(GanadoState state,double age,bool ada)=>
  (ada?new Vector3(.17281f,0,.42866f):new Vector3(.18f,0,.47018f))
  -ReactionStep(state==GanadoState.Hold?"player_held":"player_escape",0,age)
  -ReactionStep(state==GanadoState.Hold?"hold":"neck_throwoff",0,age);
 public static int EnemyDamage(int score,int roll)=>score<=20||(score<=30&&(roll&1)==0)?100:9999;
 public static bool Nonlethal(int command)=>command<=-3&&command>=-82;
 public static int SafeRaw(int raw,int health,Func<int,int> incoming){
  // Lowers raw until the incoming damage leaves at least 1 health, stopping at 0.
  raw=Math.Clamp(raw,0,80);
  while(raw>0&&incoming(raw)>Math.Max(0,health-1))raw--;
  return raw;
 }
}
