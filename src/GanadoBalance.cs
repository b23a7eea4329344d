namespace RE4Ganados;

public static class GanadoBalance {
	/// <summary>
	/// Returns 1 outside gameplay. Non-finite or non-positive inputs fall back to 0.25 and 1, so
	/// 0.25 × 4 gives 1.
	/// </summary>
	public static float HealthMultiplier(bool gameplay,float firearmMultiplier,float conversion=0.25f)
		=> gameplay?(float.IsFinite(conversion)&&conversion>0?conversion:.25f)*(float.IsFinite(firearmMultiplier)&&firearmMultiplier>0?firearmMultiplier:1):1;
}
