using System.Numerics;

namespace RE4Ganados;

/// <summary>
/// Player clips and Regenerator-local offsets for the Regenerator capture
/// states.
/// </summary>
public static class RegeneratorCaptureRules
{
    /// <summary>
    /// The three fatal capture states: standing, crawling and impaled.
    /// </summary>
    public static bool Fatal(GanadoState s) => s is GanadoState.RegFatal or GanadoState.RegCrawlFatal or GanadoState.RegImpaleFatal;

    /// <summary>1 while a catch/fatal staging clip owns the body; everything
    /// else corrects at 0.2.</summary>
    public static float CorrectionRate(GanadoState s) => s is GanadoState.RegCrawlHold or GanadoState.RegCrawlRelease or
        GanadoState.RegPull or GanadoState.RegCrawlFatal or GanadoState.RegImpale or GanadoState.RegImpaleFatal ? 1f : 0.2f;

    /// <summary>
    /// Any state not listed maps to the empty string, and Offset then returns BaseOffset unchanged.
    /// </summary>
    public static string PlayerClip(GanadoState s) => s switch
    {
        GanadoState.RegImpale => "regenerator_09f",
        GanadoState.RegImpaleFatal => "regenerator_0a0",
        GanadoState.RegPull => "regenerator_07e",
        GanadoState.RegHold => "regenerator_078",
        GanadoState.RegRelease => "regenerator_079",
        GanadoState.RegFatal => "regenerator_07a",
        GanadoState.RegCrawlHold => "regenerator_07b",
        GanadoState.RegCrawlRelease => "regenerator_07c",
        GanadoState.RegCrawlFatal => "regenerator_07d",
        _ => ""
    };

    /// <summary>
    /// Regenerator-body, target-local offset for each capture state.
    /// </summary>
    public static Vector3 BaseOffset(GanadoState s) => s switch
    {
        GanadoState.RegImpale or GanadoState.RegImpaleFatal => new Vector3(0.05016f, 0f, 0.88711f),
        GanadoState.RegPull => new Vector3(-0.18617f, 0f, 3.26686f),
        GanadoState.RegHold => new Vector3(0.32861f, 0f, 0.64833f),
        GanadoState.RegCrawlHold => new Vector3(0.10171f, 0f, 0.55567f),
        GanadoState.RegCrawlFatal => new Vector3(0.01996f, 0f, 0.40595f),
        GanadoState.RegCrawlRelease => new Vector3(-0.08973f, 0f, 0.32837f),
        _ => new Vector3(0.28513f, 0f, 0.3073f),
    };

    /// <summary>Regenerator stance under the player clip, then his own clip.</summary>
    public static Vector3 Offset(GanadoState s, double age, int variant)
    {
        // Both steps are sampled from frame 0 to the same age and taken off the baseline. The
        // second step uses the Regenerator's own clip for this state and variant.
        string player = PlayerClip(s);
        var baseline = BaseOffset(s);
        // With no player clip the baseline is used as is, and no motion is sampled.
        if (player.Length == 0) return baseline;
        return baseline - MotionBank.ReactionStep(player, 0, age)
            - MotionBank.ReactionStep(IndoorRules.Role(s, variant), 0, age);
    }

    /// <summary>True when either arm socket (10/11) is cut.</summary>
    public static bool ArmsMissing(uint anatomy)
        => (anatomy & (1u << 10 | 1u << 11)) != 0;

    /// <summary>True when both arm sockets (10/11) are cut.</summary>
    public static bool Armless(uint anatomy)
    {
        // Bits 10 and 11 together, 0xC00. Example: anatomy 0x400 makes ArmsMissing true but
        // Armless false, while 0xC00 makes both true.
        uint arms = 1u << 10 | 1u << 11;
        return (anatomy & arms) == arms;
    }
}
