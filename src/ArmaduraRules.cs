/*
 * A lunge needs the ashley flag off, an angle of at least 15 degrees either way and a roll%10 of
 * at most 4; it deals 380 instead of 780.
 */
using System;

namespace RE4Ganados;

public static class ArmaduraRules
{
    public static bool Lunge(float predictedAngle, int roll, bool ashley = false) =>
        !ashley && Math.Abs(predictedAngle) >= 0.2617994f && roll % 10 <= 4;
    public static int MeleeDamage(bool lunge) => lunge ? 380 : 780;
    public static string VictimClip(bool mirror) => mirror ? "armadura_061_mirror" : "armadura_061";
}
