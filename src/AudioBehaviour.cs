/*
 * Plays an enemy's sounds through Unity AudioSources attached as children of its root object.
 * GanadoAudio is driven by repeated calls to Tick, Chainsaw or Parasite with the current state and
 * that state's start time. Each method detects a new state by comparing against stored values, and
 * fires one-shot clips when a motion sequence is crossed between the previous age and the current
 * one. Clips are read from WAV files, averaged to mono and kept in one static cache shared by
 * every instance. The static rule classes supply chainsaw attack gates, capture offsets and the
 * escape gauge. They also add chainsaw spawn entries to a level using a forest giant's spawn
 * curve, and count a dodge lock in 30 Hz ticks.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RE4Ganados;

/// <summary>Byte-identical Ganado sounds with few-level spatial attenuation.</summary>
public sealed class GanadoAudio
{
    /// <summary>
    /// True only for appearances 5, 6 and 7, as set in the constructor; when false, engine and
    /// cuttingSound stay null and Chainsaw returns at once.
    /// </summary>
    readonly bool sawActor;
    readonly AudioSource engine;
    readonly AudioSource cuttingSound;
    /// <summary>
    /// Together with sawStarted this identifies the current chainsaw state instance; a new value in
    /// either one counts as a change.
    /// </summary>
    GanadoState sawState;
    /// <summary>
    /// Plugin.Now times at which the next rev one-shot and the next idle one-shot may play.
    /// </summary>
    double revAt;
    double idleAt;
    /// <summary>
    /// Whether the motor was loaded on the previous call, so the idle timer restarts with a 2
    /// second delay each time the motor starts.
    /// </summary>
    bool sawPlaying;
    static AudioClip silence;
    /// <summary>
    /// Keyed by file name without extension. ReadClip loads a file, Silent supplies the placeholder
    /// clip, and the callback logs a warning naming the file that failed.
    /// </summary>
    static readonly EnemyAudioCache<AudioClip> sounds = new(
        ReadClip,
        Silent,
        (file, error) => Plugin.Warn($"Unavailable enemy audio '{file}': {error.Message}"));

    /// <summary>
    /// One sample, one channel, 44100 Hz; ??= keeps a single instance, so Footstep can recognise
    /// the placeholder by reference.
    /// </summary>
    private static AudioClip Silent() => silence ??= AudioClip.Create("Unavailable enemy sound", 1, 1, 44100, false);

    /// <summary>The 480031 chainsaw ignition, pull, revving, cutting sound and fatal loop.</summary>
    public void Chainsaw(GanadoState state, double start, OriginalMotion motion, bool running)
    {
        if (!sawActor || engine == null) return;
        // The age is clamped at zero, so a start time slightly ahead of Plugin.Now does not give a
        // negative age.
        double now = Plugin.Now, age = Math.Max(0, now - start);
        // A restart of the same state with a new start time also counts as a change.
        bool changed = sawStarted != start || sawState != state;
        if (changed)
        {
            sawStarted = start;
            sawState = state;
            // On entry within half a second the crossing window starts just below zero. A late
            // entry, for example at age 2.0, starts it at the current age, so events already
            // passed are not replayed.
            sawPrevious = age < .5 ? -.001 : age;
            if (age < .5)
            {
                // Entry sounds play only when the state is entered within half a second.
                if (ChainsawRules.Swing(state)) { Sound("swing"); Sound("roar"); }
                else if (state is GanadoState.SawEscape or GanadoState.SawRelease) Sound("release");
            }
        }
        // The start sound also pushes revAt 5 seconds ahead, which delays the first rev.
        if (state == GanadoState.SawStart && MotionBank.Sequences["saw_start"].Crossed(sawPrevious, age, 4)) { Sound("start"); revAt = now + 5; }
        // && binds tighter than ||, so cut means SawHold, or SawFatal during its first 0.6
        // seconds.
        bool loaded = running && !GanadoRules.Dead(state), cut = state == GanadoState.SawHold || state == GanadoState.SawFatal && age < .6;
        // Clearing sawPlaying makes the next loaded call restart the 2 second idle delay.
        if (!loaded) { if (engine.isPlaying) engine.Stop(); sawPlaying = false; }
        else
        {
            if (!sawPlaying) { sawPlaying = true; idleAt = now + 2; }
            // The volume is set again on every call, so a change to AudioVolume applies while the
            // motor runs.
            engine.volume = Plugin.Instance.AudioVolume * .65f;
            // The idle clip repeats as a one-shot every 2 seconds instead of a looping source.
            // Motor loaded at now 10 gives idle shots at 12, 14, 16 and so on.
            if (now >= idleAt) { idleAt = now + 2; engine.PlayOneShot(Clip(sawBank + "_idle")); }
        }
        if (cuttingSound != null)
        {
            if (!loaded || !cut) { if (cuttingSound.isPlaying) cuttingSound.Stop(); }
            else if (changed)
            {
                // The cut clip starts only on a state change and plays once, so per-tick calls do
                // not restart it.
                cuttingSound.clip = Clip(sawBank + "_cut"); cuttingSound.loop = false; cuttingSound.volume = Plugin.Instance.AudioVolume; cuttingSound.Play();
            }
        }
        // This fires in the call where age passes 0.6 (for example previous .58, age .61), the
        // same moment cut turns false.
        if (state == GanadoState.SawFatal && sawPrevious < .6 && age >= .6) Sound("release");
        if (loaded && !GanadoRules.Attacking(state) && now >= revAt)
        {
            var player = GameNetworkManager.Instance?.localPlayerController;
            // With no local player the distance is 100, which counts as far.
            float distance = player == null ? 100 : UnityEngine.Vector3.Distance(player.transform.position, engine.transform.position);
            // The far threshold scales with the engine's world Y scale: at scale 1 anything beyond
            // 5 units is far.
            Sound(distance > 5 * engine.transform.lossyScale.y ? "rev_far" : "rev_close");
            // A far rev reschedules after Random.Range(150, 300) / 30, that is 5.0 to about 9.97
            // seconds because the int maximum is exclusive; a close rev reschedules after exactly
            // 5 seconds.
            revAt = now + (distance > 5 * engine.transform.lossyScale.y ? UnityEngine.Random.Range(150, 300) / 30.0 : 5);
        }
        // Stored as the start of the next call's crossing window.
        sawPrevious = age;
    }

    /// <summary>
    /// Chainsaw one-shots go through the effects source, prefixed by sawBank.
    /// </summary>
    void Sound(string name) => effects.PlayOneShot(Clip(sawBank + "_" + name), Plugin.Instance.AudioVolume);

    /// <summary>
    /// Builds a child one unit above the root with a fully 3D source, logarithmic rolloff from 2 up
    /// to range, no doppler and no autoplay.
    /// </summary>
    static AudioSource Source(GameObject root, string name, float range)
    {
        var child = new GameObject(name);
        child.transform.SetParent(root.transform, false);
        child.transform.localPosition = Vector3.up;
        var source = child.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 2;
        source.maxDistance = range;
        source.dopplerLevel = 0;
        return source;
    }

    /// <summary>
    /// Loads every WAV in the audio asset folder into the cache ahead of use; an exception for one
    /// file is logged, and the loop goes on with the rest.
    /// </summary>
    public static void Preload()
    {
        using var performance = new PerformanceSample("audio preload");
        foreach (string file in Directory.GetFiles(Path.Combine(Plugin.AssetPath, "audio"), "*.wav"))
            try { Clip(Path.GetFileNameWithoutExtension(file)); } catch (Exception error) { Plugin.Warn($"Could not preload Ganado sound {Path.GetFileName(file)}: {error.Message}"); }
    }

    internal static AudioClip Clip(string file) => sounds.Get(file);

    /// <summary>
    /// Averages the channels of each frame, so stereo samples .4 and -.2 become .1. The frame count
    /// is the sample count divided by channels, and integer division drops any trailing partial
    /// frame.
    /// </summary>
    private static AudioClip ReadClip(string file)
    {
        using var performance = new PerformanceSample("cold audio load");
        WaveData data = WaveData.Read(File.ReadAllBytes(Path.Combine(Plugin.AssetPath, "audio", file + ".wav")));
        float[] mono = new float[data.Samples.Length / data.Channels];
        for (int frame = 0; frame < mono.Length; frame++)
        {
            float sum = 0; for (int channel = 0; channel < data.Channels; channel++) sum += data.Samples[frame * data.Channels + channel];
            mono[frame] = sum / data.Channels;
        }
        AudioClip clip = AudioClip.Create("RE4 " + file, mono.Length, 1, data.Rate, false);
        // Throwing here hands the failed upload to the cache's error path instead of caching a
        // clip with no data.
        if (!clip.SetData(mono, 0)) throw new InvalidDataException("Ganado audio PCM upload failed");
        return clip;
    }

    /// <summary>
    /// When the shared clip is the silent placeholder, a random clip is taken from the first
    /// footstep surface that has clips; with none, nothing plays.
    /// </summary>
    void Footstep(string key)
    {
        AudioClip clip = Clip("shared_" + key);
        if (ReferenceEquals(clip, silence))
        {
            clip = null;
            var surface = StartOfRound.Instance?.footstepSurfaces?.FirstOrDefault(s => s.clips != null && s.clips.Length > 0);
            if (surface != null) clip = surface.clips[UnityEngine.Random.Range(0, surface.clips.Length)];
        }
        if (clip != null) effects.PlayOneShot(clip, Plugin.Instance.AudioVolume * .6f);
    }

    /// <summary>Village faction gunfire originals: 480031 chs51/chr5x in XWA.</summary>
    public void FactionShot(bool rocket)
    {
        // Ordinal prefix test: banks beginning with zealot use zealot clips, and every other bank
        // uses soldier clips.
        string faction = bank.StartsWith("zealot", System.StringComparison.Ordinal) ? "zealot" : "soldier";
        effects.PlayOneShot(Clip(faction + (rocket ? "_rocket" : "_crossbow")), Plugin.Instance.AudioVolume);
    }

    /// <summary>
    /// Interrupts any line on the single voice source, and pushes breathAt 5 seconds out so an idle
    /// breath does not follow straight after.
    /// </summary>
    void Voice(string role, float volume = 1)
    {
        voice.Stop(); voice.clip = Clip(bank + "_" + role); voice.volume = Plugin.Instance.AudioVolume * volume; voice.Play(); breathAt = Plugin.Now + 5;
    }

    /// <summary>
    /// This initializer is overwritten by the constructor, which picks the bank from the
    /// appearance.
    /// </summary>
    readonly string sawBank = "saw";
    /// <summary>
    /// Starting at -1 means the first call with any other start time counts as a change.
    /// </summary>
    double sawStarted = -1, sawPrevious = -.001;
    string lastRole = "";
    double parasiteStart = -1, emergedAt = -1;
    readonly PlagaAmbience ambience = new();
    /// <summary>
    /// Feeds ambience.Step a roll from 0 to 4.
    /// </summary>
    readonly System.Random ambienceRandom = new();

    /// <summary>Original a_17..a_f7/a_10..a_3b2 plus true PATH sd concurrency.</summary>
    public void Parasite(
        PlagaForm form,
        GanadoState state,
        double start,
        double birth,
        int variant,
        OriginalMotion bodyMotion,
        int posture = 0,
        double postureStarted = 0)
    {
        // Biter reuses the em10 sound names from the em11 bank.
        void ParasiteSound(string bank, string name, float volume = 1)
        {
            if (form == PlagaForm.Biter && bank == "em10") bank = "em11";
            effects.PlayOneShot(Clip("plaga_" + bank + "_" + name), Plugin.Instance.AudioVolume * volume);
        }
        // Each bit plays its sound once per state instance; the mask is cleared on every state
        // change.
        void ParasiteSoundOnce(int bit, string sound)
        {
            if ((parasiteSounds & bit) != 0) return;
            parasiteSounds |= bit;
            ParasiteSound("em10", sound);
        }
        double now = Plugin.Now, age = now - start;
        // A form change silences the voice and ambient sources so the old form's sounds do not
        // continue.
        if (parasiteForm != form)
        {
            voice.Stop();
            if (parasiteAmbient != null) parasiteAmbient.Stop();
            parasiteForm = form;
        }
        // Handled once per birth time; the emerge sound plays only within half a second of birth
        // and only for Blade, Biter and Spider.
        if (now >= birth && emergedAt != birth)
        {
            emergedAt = birth;
            if (now - birth < .5 && form is PlagaForm.Blade or PlagaForm.Biter or PlagaForm.Spider) ParasiteSound("em10", "emerge");
        }
        if (parasiteStart != start || parasiteState != state)
        {
            parasiteStart = start;
            parasiteState = state;
            parasiteEvent = false;
            parasiteSounds = 0;
            if (age < .5)
            {
                if (state == GanadoState.SpiderHold) ParasiteSound("em25", "catch");
                else if (state is GanadoState.PlagaHurt or GanadoState.PlagaHitReact or GanadoState.PlagaPowerHurt or GanadoState.SpiderBurn) ParasiteSound(form is PlagaForm.Crawler or PlagaForm.Spider ? "em25" : "em10", "hurt");
                else if (GanadoRules.Dead(state)) ParasiteSound(form is PlagaForm.Spider or PlagaForm.Crawler ? "em25" : "em10", "die");
            }
        }
        if (state == GanadoState.PlagaAttack)
        {
            if (form is PlagaForm.Blade or PlagaForm.Biter)
            {
                // Blade with variant bit 16 strikes immediately; otherwise the sounds wait for the
                // lead-in motion's duration.
                double delay = form == PlagaForm.Blade && (variant & 16) != 0 ? 0 : MotionBank.Duration(form == PlagaForm.Blade ? "plaga_blade_9" : "plaga_biter_9");
                double elapsed = age - delay;
                // Biter: attack on entry, swing at the delay, snap 10/30 s later, tail at 42/30 =
                // 1.4 s. Blade: attack at the delay, swing after BladeDelay ticks, tail at 45/30 =
                // 1.5 s. Bit 4 is shared because the forms exclude each other.
                if (form == PlagaForm.Biter) ParasiteSoundOnce(1, "attack");
                if (elapsed >= 0) ParasiteSoundOnce(2, form == PlagaForm.Blade ? "attack" : "swing");
                if (form == PlagaForm.Blade && elapsed >= PlagaRules.BladeDelay(variant) / 30.0) ParasiteSoundOnce(4, "swing");
                if (form == PlagaForm.Biter && elapsed >= 10.0 / 30.0) ParasiteSoundOnce(4, "snap");
                if (elapsed >= (form == PlagaForm.Blade ? 45 : 42) / 30.0) ParasiteSoundOnce(8, "tail");
            }
        }
        // Spider with variant bit 8 spits once at 18/30 = 0.6 seconds; parasiteEvent keeps it to
        // one per state instance.
        if (state == GanadoState.PlagaAttack && form == PlagaForm.Spider && (variant & 8) != 0 && !parasiteEvent && age >= 18.0 / 30)
        {
            parasiteEvent = true;
            ParasiteSound("em25", "spit");
        }
        // The bite plays once at 20/30, about 0.67 seconds into the hold.
        if (state == GanadoState.SpiderHold && !parasiteEvent && age >= 20.0 / 30)
        {
            parasiteEvent = true;
            ParasiteSound("em25", "bite");
        }
        // The result is read as bits: 1 plays the form's ambient breath, 2 plays the raised sound.
        int ambient = ambience.Step(form, state, now, birth, posture, postureStarted, () => ambienceRandom.Next(5));
        if (GanadoRules.Dead(state) || state == GanadoState.SpiderBurn)
        {
            if (parasiteAmbient != null) parasiteAmbient.Stop();
        }
        if ((ambient & 1) != 0)
        {
            // Created on first use under the effects source's parent, the enemy root, with a range
            // of 14.
            parasiteAmbient ??= Source(effects.transform.parent.gameObject, "Original parasite ambience", 14);
            string bank = form == PlagaForm.Biter ? "em11" : form == PlagaForm.Blade ? "em10" : "em25";
            string sound = form is PlagaForm.Blade or PlagaForm.Biter ? "ambient" : form == PlagaForm.Crawler ? "breath" : "attached_breath";
            parasiteAmbient.PlayOneShot(Clip("plaga_" + bank + "_" + sound), Plugin.Instance.AudioVolume * .5f);
        }
        if ((ambient & 2) != 0) ParasiteSound("em10", "raised", .5f);
        // Footsteps follow the body motion only while the parasite walks.
        MotionSteps(state == GanadoState.PlagaWalk, bodyMotion);
    }

    /// <summary>
    /// Plays voice lines on state entry, weapon and fire sounds at motion crossings, timed idle
    /// breaths and walking footsteps.
    /// </summary>
    public void Tick(GanadoState state, double start, int variant, OriginalMotion motion)
    {
        double now = Plugin.Now, age = Math.Max(0, now - start);
        // Sample or connect to the existing Ganado at its current timeline, never stamp any original first frame.
        bool changed = !initialized || previous != state || previousStart != start;
        if (changed)
        {
            // After the first call every change plays its entry sounds. A first call more than 0.3
            // s into a state starts the window at the current age, so nothing already passed is
            // replayed.
            bool original = initialized || age < .3;
            initialized = true; previous = state; previousStart = start; previousAge = original ? -.001 : age;
            if (original)
            {
                if (state == GanadoState.Grab) Voice("attack");
                else if (state == GanadoState.HeadStagger) Voice("hurt_head");
                else if (state is GanadoState.LegStagger or GanadoState.LegFlinch or GanadoState.LegPain or GanadoState.LegCollapse or GanadoState.RunTrip or GanadoState.KneeFall) Voice("hurt_leg");
                else if (state is GanadoState.BackFlinch or GanadoState.Disarm or GanadoState.ForwardKnockdown or GanadoState.GrabEscape or
                    GanadoState.Flinch or GanadoState.Knockdown or GanadoState.FlashStagger or GanadoState.RunStumble || DamageReactionRules.DownHit(state)) Voice("hurt");
                else if (state is GanadoState.AxeSwing or GanadoState.AxeThrow or GanadoState.HoeThrust or GanadoState.BombThrow or GanadoState.FactionMelee or GanadoState.FactionScytheThrow or
                    GanadoState.FactionScythe or GanadoState.FactionShield) Voice("swing");
                else if (GanadoRules.Dead(state)) Voice("death");
            }
        }
        string clip = GanadoRules.Clip(state, variant);
        double previousRenderedAge = previousAge;
        // && binds before ||: axe and hoe swings swish at their frame 32 crossing, and the axe
        // throw swishes at frame 1.
        if ((state == GanadoState.AxeSwing || state == GanadoState.HoeThrust) && MotionBank.Sequences[clip].Crossed(previousRenderedAge, age, 32) ||
            (state == GanadoState.AxeThrow && MotionBank.Sequences["axe_throw"].Crossed(previousRenderedAge, age, 1)))
            effects.PlayOneShot(Clip("shared_swish"), Plugin.Instance.AudioVolume);
        // TryGetValue lets faction states without a sequence skip the sound; stun rods use
        // rod_attack and other weapons a swish.
        if (FactionCombatRules.State(state) && MotionBank.Sequences.TryGetValue(clip, out var factionMotion) &&
            factionMotion.Crossed(previousRenderedAge, age, 32))
            effects.PlayOneShot(Clip(GanadoFactionRules.Prefix(FactionCombatRules.Faction(variant)) + "_" +
                (FactionCombatRules.Weapon(variant) == VillageWeapon.StunRod ? "rod_attack" : "swish")), Plugin.Instance.AudioVolume);
        if (state == GanadoState.Ignite && MotionBank.Sequences["ignite"].Crossed(previousRenderedAge, age, 1))
            effects.PlayOneShot(Clip("shared_ignite"), Plugin.Instance.AudioVolume);
        if (state == GanadoState.TorchBreath)
        {
            // The torch start plays only on entry within 0.3 seconds; the fire sound follows each
            // frame 32 crossing.
            if (changed && age < .3) effects.PlayOneShot(Clip("shared_torch_start"), Plugin.Instance.AudioVolume);
            if (MotionBank.Sequences["torch_breath"].Crossed(previousRenderedAge, age, 32))
                effects.PlayOneShot(Clip("shared_torch_fire"), Plugin.Instance.AudioVolume);
        }
        if (state == GanadoState.Alert && MotionBank.Sequences["alert"].Crossed(previousRenderedAge, age, 32)) Voice("alert");
        // The next breath comes 4 + variant % 5 seconds later, so variant 7 gives 6 seconds; an
        // active voice line delays it.
        if (!GanadoRules.Dead(state) && !GanadoRules.Attacking(state) && now >= breathAt && !voice.isPlaying) { Voice("breath", .5f); breathAt = now + 4 + variant % 5; }
        bool walking = state == GanadoState.Investigate || state == GanadoState.GuardWalk || state == GanadoState.Walk || state == GanadoState.Run ||
            state == GanadoState.Search || state == GanadoState.IdleTurn ||
            state == GanadoState.RetrieveWeapon;
        // Footsteps are checked on every call; MotionSteps itself only plays them while walking.
        MotionSteps(walking, motion);
        previousAge = age;
    }

    /// <summary>
    /// Plays a footstep when the motion frame passes a frame tagged with a sound between calls.
    /// Frame 3 after lastFrame 28 is a loop, and tags above 28 or at most 3 count. Only the first
    /// match per call plays. A role change records the new role without sound.
    /// </summary>
    private void MotionSteps(bool walking, OriginalMotion motion)
    {
        float frame = motion.CurrentFrame;
        string role = motion.CurrentRole;
        if (walking && role == lastRole && MotionBank.Sequences.TryGetValue(role, out var data))
        {
            bool loop = frame < lastFrame;
            for (int i = 0; i < data.Count; i++)
            {
                if ((loop ? data.Frames[i] > lastFrame || data.Frames[i] <= frame : data.Frames[i] > lastFrame && data.Frames[i] <= frame) && data.Sounds[i] != 0)
                {
                    // Tags 1 to 4 map to footstep clips; any other nonzero tag is ignored.
                    string key = data.Sounds[i] switch { 1 => "step_a", 2 => "step_b", 3 => "step_run_left", 4 => "step_run", _ => "" };
                    if (key.Length > 0) { Footstep(key); break; }
                }
            }
        }
        lastFrame = frame;
        lastRole = role;
    }

    private readonly AudioSource voice;
    private readonly AudioSource effects;
    private readonly string bank;
    private bool initialized;
    private GanadoState previous;
    private double previousStart, previousAge, breathAt;
    private float lastFrame;
    private PlagaForm parasiteForm;
    private GanadoState parasiteState;
    private bool parasiteEvent;
    private int parasiteSounds;
    private AudioSource parasiteAmbient;

    /// <summary>
    /// Appearances 6 and 7 use the saw_bella bank and 5 uses saw. The first breath is staggered by
    /// 3 + id % 5 seconds, so id 12 breathes at 5 seconds.
    /// </summary>
    public GanadoAudio(GameObject root, int appearance, ulong id)
    {
        bank = VillageRules.Voice(appearance);
        sawActor = appearance is 5 or 6 or 7;
        sawBank = appearance >= 6 ? "saw_bella" : "saw";
        if (sawActor)
        {
            engine = Source(root, "Original chainsaw motor", 35);
            cuttingSound = Source(root, "Original chainsaw cut", 22);
        }
        voice = Source(root, "Ganado original voice", 22);
        effects = Source(root, "Ganado original footsteps", 14);
        breathAt = Plugin.Now + 3 + id % 5;
    }
}

/// <summary>Pure original saw state rules from 480031 ev7600/XWA.</summary>
public static class ChainsawRules
{
    public const float ContactRadius = .5f;
    public static bool IsChainsaw(GanadoPool pool) => pool is GanadoPool.Salvador or GanadoPool.Bella or GanadoPool.BellaSecond;
    /// <summary>
    /// The chainsaw pools map to appearances 7, 6 and 5, the values GanadoAudio treats as chainsaw
    /// actors.
    /// </summary>
    public static int Appearance(GanadoPool pool, ulong id) => pool switch { GanadoPool.BellaSecond => 7, GanadoPool.Bella => 6, GanadoPool.Salvador => 5, _ => VillageRules.Appearance(id) };
    public static float HealthRatio(GanadoPool pool) => pool switch { GanadoPool.Salvador => 5, GanadoPool.Bella or GanadoPool.BellaSecond => 4, _ => 1 };
    /// <summary>
    /// Country 0 is never critical; otherwise 70 of every 100 consecutive non-negative rolls
    /// qualify, and negative rolls never do.
    /// </summary>
    public static bool Critical(int roll, int country = 1) => country != 0 && roll % 100 >= 30;
    /// <summary>ev7600: range at 15.0 units, absolute height below 5.0, and a 90 degree cone.</summary>
    public static bool CanAttack(float distance, float dy, float facing, bool runningToward, bool clear) =>
        clear && Math.Abs(dy) <= 500 && facing >= .7071068f && (distance <= 1500 || runningToward && distance <= 4000);
    /// <summary>
    /// The thresholds are 100 times the 15.0 and 5.0 documented on CanAttack, so callers pass
    /// values on that scale; this variant has no running-toward extension to 4000.
    /// </summary>
    public static bool CompanionAttack(float distance, float dy, float facing, bool clear) =>
        clear && Math.Abs(dy) <= 500 && facing >= .7071068f && distance <= 1500;
    public static bool Capture(GanadoState state) => state is GanadoState.SawHold or GanadoState.SawFatal or GanadoState.SawEscape;
    /// <summary>The original swing sound and swish roar fire once on S1 frame 0; its 30-tick movement band is 15-44.</summary>
    public static bool Swing(GanadoState state) => state is GanadoState.SawSwing or GanadoState.SawCritical;
    public static double Offset(GanadoState state) => state == GanadoState.SawSwing ? 1 : 0;
    /// <summary>
    /// A countdown simulation with no inputs. Nineteen steps drain pull while also taking push from
    /// 41 to 22, and eleven steps take two from push each. The 31st step finds both empty, so it
    /// always returns 31.
    /// </summary>
    public static int HoldLimitTicks()
    {
        int pull = 19, push = 41, punches = 0;
        while (true)
        {
            punches++;
            if (pull > 0) pull--;
            else if (push > 0) push--;
            else return punches;
            if (push > 0) push--; else push = 10;
        }
    }
    /// <summary>05_7 and 07_7 chainsaw anchors, and Ada's 05_8/07_8 chainsaw-car anchors after each root.</summary>
    public static System.Numerics.Vector3 CaptureOffset(bool fatal, bool ada) => fatal
        ? new(.02427f, 0, .80587f)
        : ada ? new(.00856f, 0, .52049f) : new(-.01517f, 0, .85348f);
    /// <summary>Direction alternates or holds; each confirmed button press adds gauge 8, and cancel occurs above 30.</summary>
    public static bool Escape(int presses) => presses * 8 > 30;
}

/// <summary>Salvador and Bella replace the normal Native Ganado with rarity zero; Common drops repeated; a new Bella roll makes the sister.</summary>
internal static class ChainsawSpawns
{
    /// <summary>
    /// Counts Bella assignments since the last Clear; encounter is set once any chainsaw enemy is
    /// assigned.
    /// </summary>
    private static int sisters;
    private static bool encounter;
    private static SelectableLevel referenceLevel;
    private static EnemyType giant;

    public static void Assign(GanadoEnemy enemy)
    {
        if (!ChainsawRules.IsChainsaw(enemy.Pool)) return;
        encounter = true;
        // The post-increment tests the old count, so the 2nd, 4th and later Bellas become
        // BellaSecond with that pool's enemy type.
        if (enemy.Pool == GanadoPool.Bella && sisters++ % 2 == 1) { enemy.Pool = GanadoPool.BellaSecond; enemy.enemyType = GanadoPrefab.TypeFor(enemy.Pool); }
    }
    /// <summary>
    /// Resets the round state and the spawned counts of all three chainsaw pools.
    /// </summary>
    public static void Clear() { sisters = 0; encounter = false; referenceLevel = null; giant = null; foreach (var pool in (ReadOnlySpan<GanadoPool>)[GanadoPool.Salvador, GanadoPool.Bella, GanadoPool.BellaSecond]) GanadoPrefab.TypeFor(pool).numberSpawned = 0; }
    public static void Register(SelectableLevel level)
    {
        // Skips levels with no outside list, the CompanyBuilding scene and levels that spawn no
        // enemies or scrap.
        if (level == null || level.OutsideEnemies == null || level.sceneName == "CompanyBuilding" || !level.spawnEnemiesAndScrap) return;
        if (referenceLevel != level || giant == null)
        {
            referenceLevel = level;
            // The forest giant type is searched in the level's outside enemies first, then among
            // all loaded EnemyType assets; it is cached until the level changes.
            giant = level.OutsideEnemies.Select(e => e.enemyType).FirstOrDefault(t => t != null && t.enemyPrefab != null && t.enemyPrefab.GetComponent<ForestGiantAI>() != null) ??
                Resources.FindObjectsOfTypeAll<EnemyType>().FirstOrDefault(t => t != null && t.enemyPrefab != null && t.enemyPrefab.GetComponent<ForestGiantAI>() != null);
        }
        EnemyHostSettings settings = EnemySettings.Current;
        // Only Salvador and Bella get level entries; BellaSecond arises from Assign.
        foreach (GanadoPool pool in (ReadOnlySpan<GanadoPool>)[GanadoPool.Salvador, GanadoPool.Bella])
        {
            EnemyType type = GanadoPrefab.TypeFor(pool);
            // Copies the giant's spawn timing; without a giant a linear 0 to 1 curve is used.
            if (giant != null) { type.probabilityCurve = giant.probabilityCurve; type.numberSpawnedFalloff = giant.numberSpawnedFalloff; type.useNumberSpawnedFalloff = giant.useNumberSpawnedFalloff; type.normalizedTimeInDayToLeave = giant.normalizedTimeInDayToLeave; }
            else type.probabilityCurve = AnimationCurve.Linear(0, 0, 1, 1);
            SpawnableEnemyWithRarity enemy = level.OutsideEnemies.FirstOrDefault(e => e.enemyType == type);
            // The entry is added once with rarity 0 and reused on later calls.
            if (enemy == null) { enemy = new SpawnableEnemyWithRarity(type, 0); level.OutsideEnemies.Add(enemy); }
            enemy.rarity = settings.Enabled ? SpawnRules.SelectionWeight(pool == GanadoPool.Salvador ? settings.SalvadorWeight : settings.BellaWeight) : 0;
            // Spawning stays off when the weight is zero or a chainsaw enemy has already been
            // assigned since Clear.
            type.spawningDisabled = enemy.rarity == 0 || encounter;
            var round = RoundManager.Instance;
            // Also off when the remaining outside power is below the pool's encounter cost.
            if (round != null && round.currentMaxOutsidePower - round.currentOutsideEnemyPowerNoDeaths < SpawnRules.EncounterPower(pool)) type.spawningDisabled = true;
        }
    }
}

public static class ColmillosDodgeRules
{
    public static bool AimLock(bool aiming, bool armed, bool busy, bool climbing, int loaded, int nativeWeapon,
        float distanceSquared, float facing, float depth, float side, float height, bool sight, float scale)
    {
        // Requires range within 8 * scale (64 * scale² squared) and facing of at least .5. Then
        // either sight, or a point ahead of the enemy within half a scale sideways and vertically.
        return aiming && armed && !busy && !climbing && loaded > 0 && nativeWeapon is >= 0 and not 16 &&
            distanceSquared <= 64f * scale * scale && facing >= 0.5f &&
            (sight || depth >= 0 && Math.Abs(side) <= 0.5f * scale && Math.Abs(height) <= 0.5f * scale);
    }
    public static bool Charge(float playerFacing, bool recentlyHurt) => playerFacing > 0.5f && !recentlyHurt;
}

/// <summary>ev1923's 30 Hz IH_REDLION_DODGE_COUNT readback: more than fifteen consecutive ticks prove it is still observing Luis.</summary>
public sealed class ColmillosLockClock
{
    private double clock;
    public int Count { get; private set; }
    public void Reset(double now) { clock = now; Count = 0; }
    /// <summary>
    /// Converts elapsed time to whole 30 Hz ticks, at most 6 per call; 1e-7 guards floor against
    /// rounding just below a whole tick. Clock 0 and now 0.1 give 3 ticks. After a 1 second stall,
    /// 6 ticks are added and the clock snaps to now, dropping the backlog. Returning true needs 16
    /// ticks, about 0.53 seconds of unbroken lock.
    /// </summary>
    public bool Tick(double now, bool locked)
    {
        if (!locked) { Reset(now); return false; }
        int ticks = Math.Min(6, Math.Max(0, (int)Math.Floor((now - clock) * 30 + 1e-7)));
        if (ticks > 0) { clock += ticks / 30d; if (now - clock > 0.2) clock = now; Count += ticks; }
        return Count > 15;
    }
}
