/*
 * Defines Ganado weapons with their visual effects and rule tables. VillageFlame builds torch and
 * fuse particle flames, plus a restyled flame jet that shares one cached soft-particle material,
 * and HeadLossEffects spawns a short self-destroying blood spray. GanadoWeaponHit passes any hit
 * on a weapon collider to the plugin. VillageRules turns ids, states and measurements into
 * weapons, models, voices, animation clip names, throw checks, dynamite velocities and burn ticks
 * using only arithmetic on its inputs. GanadoLoadouts assigns mob weapons by ordinal and checks
 * whether a weapon value is a declared member.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RE4Ganados
{
    // Sent as one byte and packed in five bits of a faction variant, so every value stays below 32.
    public enum VillageWeapon : byte
    {
        /// <summary>
        /// Order fixes each member's byte value: None is 0 and Hammer is 13.
        /// </summary>
        None, Hoe, Hatchet, Sickle, Chainsaw, Bucket, Scythe, Torch, Crossbow, Dynamite, Flail, Rocket,
        StunRod, Hammer
    }

    internal static class VillageFlame
    {
        /// <summary>
        /// Built on first use and then reused by every projected flame.
        /// </summary>
        private static Material softFire;

        private static Material FireMaterial()
        {
            // The cached material is returned as is; only the first call builds the texture.
            if (softFire != null) return softFire;
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float radial =
                        new Vector2((x - 15.5f) / 15.5f, (y - 15.5f) / 15.5f).magnitude;
                    // Alpha falls off as the square of (1 - distance from centre): a pixel next to
                    // the centre is about 0.91, and the edge and corners are 0.
                    pixels[y * 32 + x] = new Color(1, 1, 1,
                        Mathf.Pow(Mathf.Clamp01(1f - radial), 2f));
                }
            texture.SetPixels(pixels);
            texture.Apply();
            // Both the texture and the material are kept across scene loads so that the cached
            // reference stays valid.
            UnityEngine.Object.DontDestroyOnLoad(texture);
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Particles/Standard Unlit");
            softFire = new Material(shader);
            softFire.mainTexture = texture;
            // Only properties the chosen shader exposes are set, so the fallback shader passes
            // through the same code.
            if (softFire.HasProperty("_SurfaceType")) softFire.SetFloat("_SurfaceType", 1f);
            if (softFire.HasProperty("_BlendMode")) softFire.SetFloat("_BlendMode", 1f);
            if (softFire.HasProperty("_UnlitColorMap")) softFire.SetTexture("_UnlitColorMap", texture);
            if (softFire.HasProperty("_UnlitColor")) softFire.SetColor("_UnlitColor", new Color(2f, .55f, .05f, 1f));
            if (softFire.HasProperty("_AlphaCutoffEnable")) softFire.SetFloat("_AlphaCutoffEnable", 0f);
            if (softFire.HasProperty("_DoubleSidedEnable")) softFire.SetFloat("_DoubleSidedEnable", 1f);
            // Lets HDRP rebuild the material's keywords and passes after its properties are
            // changed.
            if (shader.name.StartsWith("HDRP/")) HDMaterial.ValidateMaterial(softFire);
            UnityEngine.Object.DontDestroyOnLoad(softFire);
            return softFire;
        }

        // Projected torch flame: the torch emitter reshaped with a soft round
        // particle, starting inactive.
        public static GameObject Breath(Transform parent)
        {
            // Starts from the torch flame, so it inherits its position, upward cone, world-space
            // simulation and point light.
            GameObject breath = Create(parent, true);
            breath.name = "Torch projected flame (original SEQ 2)";
            breath.SetActive(false);
            breath.transform.localScale = Vector3.one;
            ParticleSystemRenderer renderer = breath.GetComponent<ParticleSystemRenderer>();
            // The emitter's own material gives way to the shared one, so it is destroyed.
            UnityEngine.Object.Destroy(renderer.sharedMaterial);
            // Every projected flame gets the same cached material, so that material must never be
            // destroyed through one renderer.
            renderer.sharedMaterial = FireMaterial();
            ParticleSystem system = breath.GetComponent<ParticleSystem>();
            // Clears any particles emitted during setup before the emitter is restyled.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.startLifetime = .18f;
            main.startSize = new ParticleSystem.MinMaxCurve(.15f, .5f);
            main.maxParticles = 96;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.angle = 9f;
            shape.radius = .03f;
            ParticleSystem.EmissionModule emission = system.emission;
            // At 220 per second and a 0.18 s lifetime, about 40 particles are alive, well under
            // the cap of 96.
            emission.rateOverTime = 220f;
            ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from a quarter of its start size to full size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, .25f, 1f, 1f));
            ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
            color.enabled = true;
            Gradient fire = new Gradient();
            // Colour fades from yellow-orange to red while alpha drops from 0.85 to 0.
            fire.SetKeys(
                new[] { new GradientColorKey(new Color(1f, .85f, .30f), 0), new GradientColorKey(new Color(1f, .15f, .01f), 1) },
                new[] { new GradientAlphaKey(.85f, 0), new GradientAlphaKey(0f, 1) });
            color.color = fire;
            system.Play();
            return breath;
        }

        // Procedural orange cone flame for a torch or a dynamite fuse, with a
        // small point light.
        public static GameObject Create(Transform parent, bool torch)
        {
            GameObject flame = new GameObject(torch ? "Burning torch" : "Dynamite fuse");
            flame.transform.SetParent(parent, false);
            // Torch flames sit near the far end of the handle; fuse flames sit just above the
            // stick.
            flame.transform.localPosition = new Vector3(0, torch ? .01f : .04f, torch ? -.39f : -.06f);
            ParticleSystem system = flame.AddComponent<ParticleSystem>();
            // The new emitter is stopped while it is configured and is played only after setup.
            system.Stop();
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = true;
            main.loop = true;
            main.startLifetime = torch ? .22f : .12f;
            main.startSpeed = torch ? .35f : .1f;
            main.startSize = torch ? .12f : .025f;
            main.startColor = new Color(1f, .48f, .08f, .9f);
            main.maxParticles = 32;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = system.emission;
            // Torch: 40/s with 0.22 s life gives about 9 live particles; fuse: 15/s with 0.12 s
            // life gives about 2.
            emission.rateOverTime = torch ? 40 : 15;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = torch ? .025f : .005f;
            // Pitches the cone, which emits along local +Z, so that it points up.
            flame.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystemRenderer renderer = flame.GetComponent<ParticleSystemRenderer>();
            Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
            // Unlike the projected flame, each flame gets its own new material.
            Material source = new Material(shader);
            if (source.HasProperty("_UnlitColor")) source.SetColor("_UnlitColor", new Color(1f, .5f, .1f));
            if (source.HasProperty("_EmissiveColor")) source.SetColor("_EmissiveColor", new Color(2f, 1f, .1f));
            if (shader.name.StartsWith("HDRP/")) HDMaterial.ValidateMaterial(source);
            renderer.sharedMaterial = source;
            Light glow = flame.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, .55f, .2f);
            // The light is scaled to match, so a fuse gives only a faint glow.
            glow.range = torch ? 2f : .25f;
            glow.intensity = torch ? .8f : .1f;
            system.Play();
            return flame;
        }
    }

    // A short dark red spray where a head is lost, built like the torch flame. The object and its
    // particles are gone after a quarter second.
    public static class HeadLossEffects
    {
        private static Material blood;

        public static void Burst(Vector3 position)
        {
            GameObject burst = new GameObject("Head loss burst");
            burst.transform.position = position;
            // The cone emits along local +Z; this turns it upward.
            burst.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem system = burst.AddComponent<ParticleSystem>();
            system.Stop();
            ParticleSystem.MainModule main = system.main;
            main.loop = false;
            main.startLifetime = .25f;
            main.startSpeed = 3f;
            main.startSize = .06f;
            main.startColor = new Color(.35f, 0f, 0f, 1f);
            main.maxParticles = 64;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = system.emission;
            // At 240 per second for 0.25 s, about 60 particles are emitted, within the cap of 64.
            emission.rateOverTime = 240f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = .05f;
            // One unlit material is shared by every burst, as the projected flame shares its own.
            if (blood == null)
            {
                Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color");
                blood = new Material(shader);
                if (blood.HasProperty("_UnlitColor")) blood.SetColor("_UnlitColor", new Color(.35f, 0f, 0f));
                if (shader.name.StartsWith("HDRP/")) HDMaterial.ValidateMaterial(blood);
                // Kept across scene loads, so the cached material outlives every destroyed burst.
                UnityEngine.Object.DontDestroyOnLoad(blood);
            }
            burst.GetComponent<ParticleSystemRenderer>().sharedMaterial = blood;
            system.Play();
            UnityEngine.Object.Destroy(burst, .25f);
        }
    }

    /// <summary>
    /// Lets a weapon collider take hits: force, direction and hitter are ignored, and the plugin's
    /// answer for Enemy is returned, so Enemy must be set before any hit arrives.
    /// </summary>
    public sealed class GanadoWeaponHit : MonoBehaviour, IHittable
    {
        public GanadoEnemy Enemy;

        public bool Hit(int force, Vector3 direction, PlayerControllerB playerWhoHit = null,
            bool playHitSFX = false, int hitID = -1)
        {
            return Plugin.Instance.RequestWeaponHit(Enemy);
        }
    }

    // Deterministic weapon/model/voice contract from the shared random seed.
    public static class VillageRules
    {
        private static readonly VillageWeapon[] weapons = new[]
        {
            VillageWeapon.None, VillageWeapon.Hatchet, VillageWeapon.Sickle,
            VillageWeapon.Hoe, VillageWeapon.Torch, VillageWeapon.Dynamite,
            VillageWeapon.Bucket
        };
        /// <summary>
        /// Cycles through seven entries: id 12 gives 12 % 7 = 5, Dynamite.
        /// </summary>
        public static VillageWeapon Weapon(ulong id) { return weapons[id % (ulong)weapons.Length]; }
        /// <summary>
        /// Always 0..4, so ids alone never produce appearances 5 to 7.
        /// </summary>
        public static int Appearance(ulong id) { return (int)(id % 5UL); }
        public static string Body(int appearance)
        {
            // Faction styles take priority; otherwise values 1..7 have their own bodies and
            // anything else uses the default.
            if (GanadoFactionRules.Style(appearance)) return GanadoFactionRules.Body(appearance);
            switch (appearance)
            {
                case 1: return "ganado_young"; case 2: return "ganado_alt";
                case 3: return "ganado_woman_apron"; case 4: return "ganado_woman_skirt";
                case 5: return "salvador"; case 6: return "bella_apron"; case 7: return "bella_skirt";
                default: return "ganado";
            }
        }
        // Voice class per appearance; faction styles use their own rules.
        public static string Voice(int appearance)
        {
            if (GanadoFactionRules.Style(appearance)) return GanadoFactionRules.Voice(appearance);
            if (appearance == 5) return "salvador";
            // Appearance 5 is handled first, so 3, 4, 6 and 7 give female, 2 gives alt, and 0, 1
            // or negative values give male.
            return appearance >= 3 ? "female" : appearance == 2 ? "alt" : "male";
        }
        public static string Model(VillageWeapon kind)
        {
            switch (kind)
            {
                case VillageWeapon.Chainsaw: return "chainsaw"; case VillageWeapon.Hoe: return "hoe";
                case VillageWeapon.Sickle: return "sickle"; case VillageWeapon.Bucket: return "bucket";
                case VillageWeapon.Torch: return "torch"; case VillageWeapon.Dynamite: return "dynamite";
                // Hatchet, None and every weapon not listed fall through to the hatchet model.
                default: return "hatchet";
            }
        }
        public static bool Throwable(VillageWeapon kind)
        {
            return kind == VillageWeapon.Hatchet || kind == VillageWeapon.Sickle ||
                   kind == VillageWeapon.Bucket;
        }
        public static bool Recoverable(VillageWeapon kind)
        {
            return kind != VillageWeapon.None && kind != VillageWeapon.Dynamite &&
                   kind != VillageWeapon.Chainsaw && kind != VillageWeapon.Rocket;
        }
        public static int HoeHeight(float dy)
        { return dy > -.1f ? 1 : (dy < -.8f ? 2 : 0); }
        public static GanadoState Melee(VillageWeapon kind, bool armed)
        {
            // Unarmed Ganados and dynamite carriers grab, torch carriers use the flame jet, hoes
            // thrust, and any other weapon swings.
            if (!armed) return GanadoState.Grab;
            if (kind == VillageWeapon.Dynamite) return GanadoState.Grab;
            if (kind == VillageWeapon.Torch) return GanadoState.TorchBreath;
            return kind == VillageWeapon.Hoe ? GanadoState.HoeThrust : GanadoState.AxeSwing;
        }

        public static string Clip(GanadoState state, int variant, VillageWeapon weapon,
            int style, bool armed)
        {
            // Chainsaw clips replace only the states listed here; every other state falls through
            // to the general rules.
            if (armed && weapon == VillageWeapon.Chainsaw)
            {
                if (state == GanadoState.Idle || state == GanadoState.Wait ||
                    state == GanadoState.Recover || state == GanadoState.IdleTurn)
                    return "saw_idle";
                if (state == GanadoState.Flinch || state == GanadoState.BackFlinch ||
                    state == GanadoState.Disarm)
                    return "saw_flinch";
                // Math.Abs keeps the suffix in 0..4 for negative styles: style -7 gives -2 and
                // then 2.
                if (state == GanadoState.Run) return "saw_run_" + (Math.Abs(style % 5));
                if (state == GanadoState.Walk || state == GanadoState.Search ||
                    state == GanadoState.Investigate) return "saw_chase";
            }
            if (state == GanadoState.HoeThrust)
                return variant % 3 == 1 ? "hoe_level" : (variant % 3 == 2 ? "hoe_low" : "hoe_middle");
            if (state == GanadoState.TorchBreath) return "torch_breath";
            if (state == GanadoState.Ignite) return "ignite";
            if (state == GanadoState.BombReload) return "weapon_pickup";
            if (state == GanadoState.BombThrow) return "axe_throw";
            if ((state == GanadoState.Idle || state == GanadoState.Wait ||
                 state == GanadoState.Recover) && armed)
            {
                if (weapon == VillageWeapon.Hoe) return "hoe_idle";
                if (weapon == VillageWeapon.Torch || weapon == VillageWeapon.Dynamite)
                    return "raised_idle";
            }
            if (state == GanadoState.Walk || state == GanadoState.Run ||
                state == GanadoState.Search || state == GanadoState.RetrieveWeapon ||
                state == GanadoState.Investigate)
            {
                string locomotion = state == GanadoState.Run ? "run"
                    : (variant % 2 == 0 ? "walk" : "walk_alt");
                if (armed && weapon == VillageWeapon.Hoe) locomotion = state == GanadoState.Run
                    ? "hoe_run" : "hoe_walk";
                else if (armed && (weapon == VillageWeapon.Torch || weapon == VillageWeapon.Dynamite))
                    locomotion = state == GanadoState.Run ? "raised_run" : "raised_walk";
                // Run with an armed torch and style 12 gives raised_run_2; an unarmed walk with
                // odd variant 3 and style 4 gives walk_alt_4.
                return locomotion + "_" + (Math.Abs(style % 5));
            }
            // States not handled above use the shared GanadoRules table.
            return GanadoRules.Clip(state, variant);
        }

        // A throw needs a clear line, a ready timer, no other attackers and both
        // sides roughly facing each other; the range depends on the weapon.
        public static bool CanThrow(VillageWeapon kind, bool armed, bool lit, bool clear,
            float distanceSource, float facing, float playerFacing, double now, double ready,
            int attackers)
        {
            // facing must reach 1/√2 (about 0.707) and playerFacing 0.5; the timer must be due and
            // no other attacker active.
            if (!(armed && clear && now >= ready && attackers == 0 &&
                  facing >= .70710678f && playerFacing >= .5f)) return false;
            if (kind == VillageWeapon.Dynamite)
                return lit && distanceSource >= 3500f && distanceSource <= 15000f;
            // Weapons that are neither dynamite nor throwable never pass.
            return Throwable(kind) && distanceSource >= 3000f && distanceSource <= 10000f;
        }

        // Dynamite throw velocity: a higher rank widens the range, and throws
        // well below the thrower shorten it and lengthen the fuse.
        public static System.Numerics.Vector3 BombVelocity(float horizontal, float rise, float x, float y,
            float z, Func<int> nextByte, out int fuse, int rank = 10)
        {
            // A rank above 6 adds 1000 to the range, and the result never drops below 4000.
            float range = Math.Max(horizontal + (rank > 6 ? 1000 : 0), 4000f);
            // Fuse is 50 to 59 from one nextByte call; the steep-drop branch calls nextByte again,
            // so the call count depends on rise.
            fuse = nextByte() % 10 + 50;
            if (rise < -1000f)
            {
                // The range is scaled by 1/65 below -3000 and by 1/55 between -3000 and -1000,
                // with fuses of 70..84 and 60..74.
                range *= rise < -3000f ? 0.015384615f : 0.018181818f;
                fuse = nextByte() % 15 + (rise < -3000f ? 70 : 60);
            }
            else range *= 0.022222223f;
            return new System.Numerics.Vector3(x * 5f + 20f, y * 5f + 50f, z * 5f + range);
        }

        // Spreads the total burn damage evenly over 50 ticks.
        public static int BurnDamage(int tick, int total)
        { return (tick + 1) * total / 50 - tick * total / 50; }
    }

    public static class GanadoLoadouts
    {
        private static readonly VillageWeapon[] remainder = new[]
        {
            VillageWeapon.None, VillageWeapon.Hatchet, VillageWeapon.Sickle,
            VillageWeapon.Hoe, VillageWeapon.Bucket, VillageWeapon.Hatchet,
            VillageWeapon.Sickle, VillageWeapon.Hoe
        };
        public static VillageWeapon MobWeapon(int ordinal)
        {
            // Negative ordinals are rejected because the modulo below would give a negative index.
            if (ordinal < 0) throw new ArgumentOutOfRangeException("ordinal");
            int index = ordinal % 16;
            // Half of every sixteen carry torches; the rest follow the remainder list.
            return index >= 8 ? remainder[index - 8] : VillageWeapon.Torch;
        }
        /// <summary>
        /// True for each declared member and false for any other number cast to the enum, such as a
        /// received byte of 14 or more.
        /// </summary>
        public static bool Valid(VillageWeapon kind)
        {
            switch (kind)
            {
                case VillageWeapon.None: case VillageWeapon.Hoe: case VillageWeapon.Hatchet:
                case VillageWeapon.Sickle: case VillageWeapon.Chainsaw: case VillageWeapon.Bucket:
                case VillageWeapon.Scythe: case VillageWeapon.Torch: case VillageWeapon.Crossbow:
                case VillageWeapon.Dynamite: case VillageWeapon.Flail: case VillageWeapon.Rocket:
                case VillageWeapon.StunRod: case VillageWeapon.Hammer: return true;
                default: return false;
            }
        }
    }
}
