/*
 * Holds the fixed Colmillos rules that are not about presentation. ColmillosRules maps states and
 * variants to animation roles and answers state, hit, weapon and spawn questions. ColmillosSpawns
 * writes the spawn rules into a level's outside enemy list, and ColmillosLinkRules derives jump
 * lift from the jump clip's root track. CompanionTargetRules and CompanionTargets let enemies
 * treat another plugin's companion as a target: its methods are bound by reflection once, on first
 * use, and any absent method falls back to a neutral answer. Most companion effects apply only on
 * the host.
 */
using System.Linq;

namespace RE4Ganados
{
    public static class ColmillosRules
    {
        /// <summary>
        /// PairPower equals PairSize times Power, because spawning is checked for a whole pair.
        /// </summary>
        public const float Power = 0.5f, PairPower = 1;
        public const int PairSize = 2;
        public const int MashRequired = 15, NativeHoldDamage = 10, FailedMashDamage = 200;
        /// <summary>
        /// Model scale. It is also used to turn root-track units into world offsets as value *
        /// 0.001 * Scale.
        /// </summary>
        public const float Scale = 1.3586956f;
        /// <summary>
        /// Depends on enum order: every dog state must be declared between DogSpawn and
        /// DogLashHold, or it falls outside this range.
        /// </summary>
        public static bool IsDog(GanadoState s) => s >= GanadoState.DogSpawn && s <= GanadoState.DogLashHold;
        public static bool Locomotion(GanadoState s) => s == GanadoState.DogRunAbout || s == GanadoState.DogRun || s == GanadoState.DogEscape;
        /// <summary>
        /// Loop flag passed to clip sampling, true for idle and the three locomotion states.
        /// </summary>
        public static bool Loop(GanadoState s) => s == GanadoState.DogIdle || Locomotion(s);
        /// <summary>
        /// Besides the grab states, spawn and jump also count as attacking.
        /// </summary>
        public static bool Attacking(GanadoState s) => s == GanadoState.DogPounce || s == GanadoState.DogCatch ||
            s == GanadoState.DogHold || s == GanadoState.DogFatal || s == GanadoState.DogLashHold ||
            s == GanadoState.DogSpawn || s == GanadoState.DogJump;
        /// <summary>
        /// Release still counts as captured for its first 2.233334 seconds.
        /// </summary>
        public static bool Captured(GanadoState s, double age) => s == GanadoState.DogCatch || s == GanadoState.DogHold || s == GanadoState.DogFatal ||
            s == GanadoState.DogLashHold ||
            (s == GanadoState.DogRelease && age < 2.233334);
        /// <summary>
        /// A shotgun hit is heavy only when near and when the low two bits of roll are not both
        /// zero, which holds for three of every four values: 5 is heavy, 4 is not.
        /// </summary>
        public static bool Heavy(ImpactKind kind, bool near, byte roll)
            => kind == ImpactKind.Heavy || kind == ImpactKind.Blast ||
                (kind == ImpactKind.Shotgun && near && (roll & 3) != 0);
        /// <summary>
        /// Native ids 7, 8 and 33 depend on range, heavy under 6 and light from 6 on. The listed
        /// ids are light, and any other id, unknown ones included, counts as shotgun.
        /// </summary>
        public static ImpactKind WeaponKind(int native, float distance)
        {
            if (native == 7 || native == 8 || native == 33)
                return distance < 6 ? ImpactKind.Heavy : ImpactKind.Light;
            switch (native)
            {
                case 0: case 1: case 2: case 3: case 4: case 11: case 12: case 16:
                case 17: case 27: case 29: case 38: case 39: case 43:
                    return ImpactKind.Light;
                default:
                    return ImpactKind.Shotgun;
            }
        }
        /// <summary>
        /// Divides the native value by 12, so 100 becomes about 8.33.
        /// </summary>
        public static float PlayerHealth(int native) => native / 12f;
        /// <summary>
        /// Gives 300 to 1199 frames. The remainder lies in -899 to 899, so Abs cannot overflow,
        /// even for int.MinValue.
        /// </summary>
        public static int GrowthFrames(int random) => 300 + System.Math.Abs(random % 900);
        /// <summary>
        /// Requires room for a whole pair: with 3 spawned and a max of 4, 3 + 2 &gt; 4 refuses.
        /// Free power must also reach PairPower.
        /// </summary>
        public static bool Spawnable(bool enabled, bool night, int weight, float free, int spawned, int max)
            => enabled && night && weight > 0 && free >= PairPower && spawned + PairSize <= max;
        /// <summary>
        /// Run takes |v| % 5 to pick run_0 to run_4. Turn and getup take the alternate for odd v,
        /// including negative odd v. Flinch takes the alternate when |v| % 4 is 2 or 3. Blown and
        /// dead share clips by v % 3, where a negative v with a nonzero remainder lands on
        /// blown_side. Unlisted states fall back to idle.
        /// </summary>
        public static string Role(GanadoState s, int v) => "colmillos_" + s switch
        {
            GanadoState.DogRunAbout or GanadoState.DogRun => "run_" + (System.Math.Abs(v) % 5),
            GanadoState.DogEscape => "escape",
            GanadoState.DogThreat => "threat",
            GanadoState.DogTurn => v % 2 == 0 ? "turn" : "turn_alt",
            GanadoState.DogDodge => "sidestep",
            GanadoState.DogPounce => "pounce",
            GanadoState.DogCatch => "catch",
            GanadoState.DogHold => "hold",
            GanadoState.DogRelease => "release",
            GanadoState.DogFatal => "fatal",
            GanadoState.DogGrow => "grow",
            GanadoState.DogLash => "lash",
            GanadoState.DogLashHold => "lash_catch",
            GanadoState.DogFlinch => System.Math.Abs(v) % 4 < 2 ? "flinch" : "flinch_alt",
            GanadoState.DogBlown or GanadoState.DogDead => v % 3 == 0 ? "blown" : v % 3 == 1 ? "blown_alt" : "blown_side",
            GanadoState.DogGetUp => v % 2 == 0 ? "getup" : "getup_alt",
            GanadoState.DogJump => "jump",
            _ => "idle"
        };
    }

    internal static class ColmillosSpawns
    {
        /// <summary>
        /// Resets the pool's spawn counter so Spawnable sees room again.
        /// </summary>
        public static void Clear() => GanadoPrefab.TypeFor(GanadoPool.Colmillos).numberSpawned = 0;

        public static void Register(SelectableLevel level)
        {
            // Leaves the level untouched if it is missing, is the CompanyBuilding scene, spawns
            // nothing, or has no outside list.
            if (level == null || level.sceneName == "CompanyBuilding" || !level.spawnEnemiesAndScrap ||
                level.OutsideEnemies == null)
                return;
            var type = GanadoPrefab.TypeFor(GanadoPool.Colmillos);
            var settings = EnemySettings.Current;
            // Step curve with flat tangents: zero for inputs up to .629 and one from .63 on.
            type.probabilityCurve = new UnityEngine.AnimationCurve(
                new UnityEngine.Keyframe(0, 0, 0, 0), new UnityEngine.Keyframe(.629f, 0, 0, 0),
                new UnityEngine.Keyframe(.63f, 1, 0, 0), new UnityEngine.Keyframe(1, 1, 0, 0));
            type.MaxCount = settings.ColmillosMax;
            var entry = level.OutsideEnemies.FirstOrDefault(e => e.enemyType == type);
            // The entry is added once with rarity 0 and reused on later calls, so registering
            // again never duplicates it.
            if (entry == null) level.OutsideEnemies.Add(entry = new SpawnableEnemyWithRarity(type, 0));
            // When disabled, the entry stays in the list but gets zero weight.
            entry.rarity = settings.Enabled ? SpawnRules.SelectionWeight(settings.ColmillosWeight) : 0;
            var round = RoundManager.Instance;
            // Without a round manager, free power is 0, which fails the PairPower check and
            // disables spawning.
            var free = round != null ? round.currentMaxOutsidePower - round.currentOutsideEnemyPowerNoDeaths : 0f;
            type.spawningDisabled = !ColmillosRules.Spawnable(
                settings.Enabled, SpawnEcology.Night, settings.ColmillosWeight, free, type.numberSpawned, type.MaxCount);
        }
    }

    public static class ColmillosLinkRules
    {
        /// <summary>
        /// Measures how far the jump clip's first kind-1 track rises above a straight line from its
        /// first-frame to its last-frame height, in world units. Fractions at or beyond 0 and 1
        /// give 0. For example, start 0, end 100 and fraction .5 put the line at 50, and a sampled
        /// 450 gives (450 - 50) * 0.001 * Scale, about 0.54. Heights below the line give 0.
        /// </summary>
        public static float Lift(float fraction)
        {
            var clip = MotionBank.Clips["colmillos_jump"];
            FcvClip.Track hips = null;
            foreach (var track in clip.Tracks)
                if (track.Kind == 1) { hips = track; break; }
            if (hips == null || fraction <= 0 || fraction >= 1) return 0;
            var value = System.Math.Clamp(fraction, 0f, 1f);
            var start = hips.Axes[1].At(0);
            var end = hips.Axes[1].At(clip.MaxFrame);
            var fixedVertical = start + (end - start) * value;
            var native = hips.Axes[1].At(MotionBank.Frame("colmillos_jump", value * MotionBank.Duration("colmillos_jump"), false));
            return System.Math.Max(0, (native - fixedVertical) * 0.001f * ColmillosRules.Scale);
        }
    }

    public static class CompanionTargetRules
    {
        /// <summary>
        /// Prefers the companion only when the player is farther by more than margin: player 10,
        /// companion 6 and margin 3 give 10 &gt; 9, so true.
        /// </summary>
        public static bool PreferNpc(float playerDistance, float npcDistance, float margin = 3)
            => playerDistance > npcDistance + margin;
        /// <summary>
        /// False for both parasite pools and for Colmillos; every other pool passes.
        /// </summary>
        public static bool Eligible(GanadoPool pool)
            => pool != GanadoPool.Parasite && pool != GanadoPool.IndoorParasite && pool != GanadoPool.Colmillos;
    }

    internal static class CompanionTargets
    {
        /// <summary>
        /// Bound from the companion plugin by Resolve. Each one stays null if its method is absent,
        /// and the members below then return a fixed fallback.
        /// </summary>
        static System.Func<EnemyAI, int, double, UnityEngine.Vector3, float, bool> pose;
        static System.Func<float> scale;
        static System.Func<UnityEngine.Vector3> leader;
        static System.Action<EnemyAI, int> voice;
        static System.Func<bool> hittable, catchable;
        static System.Func<EnemyAI, int, bool> reaction, sourceReaction, nativeContact;
        /// <summary>
        /// Set before any lookup, so a failed or partial binding is never retried.
        /// </summary>
        static bool resolved;
        static System.Func<GameNetcodeStuff.PlayerControllerB> companion;
        static System.Func<GameNetcodeStuff.PlayerControllerB, bool> identify;
        static System.Func<GameNetcodeStuff.PlayerControllerB, int, bool> hurt;
        static System.Func<GameNetcodeStuff.PlayerControllerB, bool> fatal;
        static System.Action<EnemyAI, bool> restraint;
        static System.Func<bool> restrained;
        static System.Func<EnemyAI, bool> targetable;

        static void Resolve()
        {
            if (resolved) return; resolved = true;
            // Nothing binds unless a plugin with this id is loaded and exposes the companion type.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("re4company.overhaul", out var info)) return;
            var type = info.Instance.GetType().Assembly.GetType("RE4Company.AshleyCompanion", false);
            if (type == null) return;
            var enemyTarget = type.GetMethod("EnemyTarget", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var isTarget = type.GetMethod("IsTarget", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var enemyDamage = type.GetMethod("EnemyDamage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            var enemyFatal = type.GetMethod("EnemyFatal", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // The four required methods bind together or not at all. A missing one also leaves
            // every optional method unbound, because Resolve returns here.
            if (enemyTarget == null || isTarget == null || enemyDamage == null || enemyFatal == null) return;
            companion = (System.Func<GameNetcodeStuff.PlayerControllerB>)
                System.Delegate.CreateDelegate(typeof(System.Func<GameNetcodeStuff.PlayerControllerB>), enemyTarget);
            identify = (System.Func<GameNetcodeStuff.PlayerControllerB, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<GameNetcodeStuff.PlayerControllerB, bool>), isTarget);
            hurt = (System.Func<GameNetcodeStuff.PlayerControllerB, int, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<GameNetcodeStuff.PlayerControllerB, int, bool>), enemyDamage);
            fatal = (System.Func<GameNetcodeStuff.PlayerControllerB, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<GameNetcodeStuff.PlayerControllerB, bool>), enemyFatal);
            // Optional methods are bound one by one, and each absent one keeps its fallback.
            var enemyHittable = type.GetMethod("EnemyHittable");
            if (enemyHittable != null) hittable = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), enemyHittable);
            var enemyCatchable = type.GetMethod("EnemyCatchable");
            if (enemyCatchable != null) catchable = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), enemyCatchable);
            var enemyContact = type.GetMethod("EnemyContact");
            if (enemyContact != null) nativeContact = (System.Func<EnemyAI, int, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<EnemyAI, int, bool>), enemyContact);
            var enemySourceReaction = type.GetMethod("EnemySourceReaction");
            if (enemySourceReaction != null) sourceReaction = (System.Func<EnemyAI, int, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<EnemyAI, int, bool>), enemySourceReaction);
            var enemyReaction = type.GetMethod("EnemyReaction");
            if (enemyReaction != null) reaction = (System.Func<EnemyAI, int, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<EnemyAI, int, bool>), enemyReaction);
            var enemyPose = type.GetMethod("EnemyPose");
            if (enemyPose != null) pose = (System.Func<EnemyAI, int, double, UnityEngine.Vector3, float, bool>)
                System.Delegate.CreateDelegate(typeof(System.Func<EnemyAI, int, double, UnityEngine.Vector3, float, bool>), enemyPose);
            var enemyCaptureScale = type.GetMethod("EnemyCaptureScale");
            if (enemyCaptureScale != null) scale = (System.Func<float>)System.Delegate.CreateDelegate(typeof(System.Func<float>), enemyCaptureScale);
            var enemyLeader = type.GetMethod("EnemyLeader");
            if (enemyLeader != null) leader = (System.Func<UnityEngine.Vector3>)System.Delegate.CreateDelegate(typeof(System.Func<UnityEngine.Vector3>), enemyLeader);
            var enemyVoice = type.GetMethod("EnemyVoice");
            if (enemyVoice != null) voice = (System.Action<EnemyAI, int>)System.Delegate.CreateDelegate(typeof(System.Action<EnemyAI, int>), enemyVoice);
            var enemyRestraint = type.GetMethod("EnemyRestraint");
            if (enemyRestraint != null) restraint = (System.Action<EnemyAI, bool>)System.Delegate.CreateDelegate(typeof(System.Action<EnemyAI, bool>), enemyRestraint);
            var isRestrained = type.GetMethod("IsRestrained");
            if (isRestrained != null) restrained = (System.Func<bool>)System.Delegate.CreateDelegate(typeof(System.Func<bool>), isRestrained);
            var canTarget = type.GetMethod("CanTarget");
            if (canTarget != null) targetable = (System.Func<EnemyAI, bool>)System.Delegate.CreateDelegate(typeof(System.Func<EnemyAI, bool>), canTarget);
        }

        /// <summary>
        /// Yields every non-null player. On the host it then adds the companion, but only when that
        /// companion is inactive in the hierarchy and not already in the player array.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<GameNetcodeStuff.PlayerControllerB> Players(StartOfRound round)
        {
            if (round == null) yield break;
            foreach (var player in round.allPlayerScripts)
                if (player != null) yield return player;
            Resolve();
            if (!Plugin.Instance.IsHost) yield break;
            var npc = companion?.Invoke();
            if (npc != null && !npc.gameObject.activeInHierarchy && System.Array.IndexOf(round.allPlayerScripts, npc) < 0)
                yield return npc;
        }
        internal static bool Is(GameNetcodeStuff.PlayerControllerB player) { Resolve(); return identify?.Invoke(player) ?? false; }
        internal static bool Damage(GameNetcodeStuff.PlayerControllerB player, int amount)
        {
            Resolve();
            // Damages only on the host and only the companion; in every other case it returns
            // false.
            return Plugin.Instance.IsHost && (identify?.Invoke(player) ?? false) && (hurt?.Invoke(player, amount) ?? false);
        }
        /// <summary>
        /// Returns true for the companion on every peer, but only the host applies an effect. The
        /// host uses the plugin's contact handler if one is bound; otherwise kind above 0 is fatal
        /// and kind 0 deals 75 damage.
        /// </summary>
        internal static bool Contact(GameNetcodeStuff.PlayerControllerB player, EnemyAI enemy, int kind = 0)
        {
            Resolve();
            if (!Is(player)) return false;
            if (Plugin.Instance.IsHost)
            {
                if (nativeContact != null) nativeContact(enemy, kind);
                else if (kind > 0) fatal?.Invoke(player);
                else hurt?.Invoke(player, 75);
            }
            return true;
        }
        internal static bool Fatal(GameNetcodeStuff.PlayerControllerB player)
        {
            Resolve();
            return Plugin.Instance.IsHost && (identify?.Invoke(player) ?? false) && (fatal?.Invoke(player) ?? false);
        }
        internal static bool Hittable(GameNetcodeStuff.PlayerControllerB player)
        {
            Resolve();
            // Anyone other than the companion is hittable. The companion follows the plugin's
            // answer, or, when that is unbound, is hittable only while not held.
            return !Is(player) || (hittable?.Invoke() ?? !Held(player));
        }
        internal static bool Catchable { get { Resolve(); return catchable?.Invoke() ?? false; } }
        internal static bool RegeneratorImpact(EnemyAI enemy, int amount)
        {
            Resolve();
            // Falls back to the reaction with a fixed 65 only when the source reaction is unbound;
            // a bound one's false is returned as is.
            return sourceReaction?.Invoke(enemy, amount) ?? reaction?.Invoke(enemy, 65) ?? false;
        }
        /// <summary>
        /// Paired capture needs both the pose and the scale methods bound.
        /// </summary>
        internal static bool PairedAvailable { get { Resolve(); return pose != null && scale != null; } }
        internal static float CaptureScale { get { Resolve(); return scale?.Invoke() ?? 1; } }
        internal static UnityEngine.Vector3 Leader { get { Resolve(); return leader?.Invoke() ?? UnityEngine.Vector3.zero; } }
        internal static bool Pose(EnemyAI enemy, int stage, double started, UnityEngine.Vector3 adjustment, float yaw)
        {
            Resolve();
            return Plugin.Instance.IsHost && (pose?.Invoke(enemy, stage, started, adjustment, yaw) ?? false);
        }
        internal static void Release(EnemyAI enemy)
        {
            Resolve();
            restraint?.Invoke(enemy, false);
        }
        internal static void Voice(EnemyAI enemy, int cue)
        {
            Resolve();
            voice?.Invoke(enemy, cue);
        }
        /// <summary>
        /// Anyone but the companion is selectable; the companion is selectable only when the plugin
        /// allows this brain to chase it.
        /// </summary>
        internal static bool Selectable(GanadoBrain brain, GameNetcodeStuff.PlayerControllerB player)
            => !Is(player) || Plugin.Instance.CanChaseCompanion(brain);
        internal static bool Targetable(EnemyAI enemy) { Resolve(); return targetable?.Invoke(enemy) ?? false; }
        /// <summary>
        /// True only for the companion while the plugin reports it restrained.
        /// </summary>
        internal static bool Held(GameNetcodeStuff.PlayerControllerB player) { Resolve(); return Is(player) && (restrained?.Invoke() ?? false); }
        internal static void Observe(GanadoBrain brain, bool capturing)
        {
            Resolve();
            // Sends true only while capturing with the companion as target. Every other call,
            // including capturing an ordinary player, sends false and so releases the restraint.
            restraint?.Invoke(brain.Enemy, capturing && brain.Target != null && Is(brain.Target));
        }
    }
}
