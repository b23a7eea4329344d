namespace RE4Ganados;

public static class GanadoBalance {
	/// <summary>
	/// Returns 1 outside gameplay. Non-finite or non-positive inputs fall back to 0.25 and 1, so
	/// 0.25 × 4 gives 1.
	/// </summary>
	public static float HealthMultiplier(bool gameplay,float firearmMultiplier,float conversion=0.25f)
		=> gameplay?(float.IsFinite(conversion)&&conversion>0?conversion:.25f)*(float.IsFinite(firearmMultiplier)&&firearmMultiplier>0?firearmMultiplier:1):1;
}

/// <summary>
/// Hits lower the pool to no less than 0 and regeneration raises it to no more than its start.
/// </summary>
public sealed class HealthPool {
	readonly float maximum;
	public float Remaining { get; private set; }
	public HealthPool(float health) => maximum = Remaining = health;
	/// <summary>
	/// True only for the hit that empties the pool; float.MaxValue empties any pool.
	/// </summary>
	public bool Hit(float amount) { var before = Remaining; Remaining = System.Math.Max(0, Remaining - amount); return before > 0 && Remaining <= 0; }
	public void Regenerate(float amount) => Remaining = System.Math.Min(maximum, Remaining + amount);
}
