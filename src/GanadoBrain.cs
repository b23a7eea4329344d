/*
 * Runs several behaviours of one Ganado enemy: tracking and predicting the target for armoured
 * variants, driving their exposed core, capturing a companion target and carrying it to a far
 * navigation node, and stepping an attached parasite's posture. The armour core and parasite
 * posture objects are created lazily on their first tick, and Plugin.Instance.Dirty is raised
 * whenever they change. A companion capture runs in order: TryAshleyCatch enters Grab,
 * BeginAshleyCarry needs FindAshleyExit to have a ready route, then TickAshleyCarry drives Lift,
 * Carry and Exit with manual root motion. Stuns, lost victims and failed paths release the
 * companion and fall back to Recover.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Random = UnityEngine.Random;

namespace RE4Ganados
{
    public sealed partial class GanadoBrain
    {
        bool sawKill;
        Vector3 sawAdjustment;
        double previousDogReaction;
        int dogGrowth;
        double dogTick, dogDecision, dogDamageTick;
        float dogDamageFraction;
        Vector3 dogGoal;
        double dogInvincible;
        bool dogFatal;
        PlayerControllerB dogObserved;
        int dogObservedHealth;
        double dogPlayerHurtUntil;
        bool dogLink;
        Vector3 dogLinkStart, dogLinkEnd;
        double dogLinkAt, dogLinkDuration;
        double crawlerBurnAt;
        public PlayerControllerB Victim;
        public bool VictimMirror;
        double factionAimUntil, factionSeekAgain;
        float factionPitch;
        GanadoShieldRules factionShield;
        bool factionExact;
        public readonly GanadoEnemy Enemy;
        HealthPool hitPoints;
        public GanadoState State;
        public double Started;
        public double NextAttack;
        public int Variant;
        public PlayerControllerB Target;
        public bool Armed;
        public readonly VillageWeapon Weapon;
        public bool WeaponLit;
        public double FuseAt;
        public uint ExplosionSerial;
        public Vector3 ExplosionPosition, DropPosition, WeaponVelocity;
        public bool InFlight, WeaponLost;
        public double Launched;
        public float WeaponYaw;
        double throwAt, retrieveAt, flightAt;
        public Vector3 LastSeen;
        public PlayerControllerB LootOwner;
        double thinkAt, routeAt, damageAt, runAgain, waitUntil;
        bool contact;
        int escapePresses;
        double crawlerContactUntil, reactionGuard, investigateUntil;
        Vector3 investigation;
        bool pointNotified;
        double idleUntil;
        Quaternion idleHeading;
        bool ready;
        double dashCatchAt;
        int runSteps;
        float runDistance;
        InteractTrigger ladder;
        Vector3 ladderBottom, ladderTop, climbStart, rungAxis;
        float ladderRemaining, climbHeight, mountRise, topRise;
        public float PoseRate;
        double ladderScanAt, fallAt;
        bool falling;
        double fallAge;
        bool navigationRoute;
        Vector3 navigationGoal, navigationRetryGoal, navigationProgressPosition;
        double navigationRetryAt;
        Dictionary<PlayerControllerB, Vector3> garradorSteps;
        double garradorSampleAt;
        float garradorNoise;
        double garradorDamageUntil;
        Vector3 garradorChargeAxis;
        bool garradorChargeSteer;
        double garradorCombatAt, garradorFoundUntil;
        int garradorWalkTicks;
        bool garradorHasSound, garradorHit, garradorWall, garradorKilled;
        Vector3 garradorAdjustment;
        int garradorChargeBlockedTicks;
        public uint Anatomy;
        public double AnatomyAt;
        double indoorTick, indoorSeek, indoorGuard, indoorHitTick;
        float indoorDamageFraction;
        float armorHeadHealth;
        int armorHeadCount;
        double armorExposeAt, indoorStrideUntil, indoorBurnAt;
        GanadoState thawState;
        int thawVariant;
        double thawAge;
        bool armorBreakPending;
        Vector3 indoorNoise;
        int regFindTicks;
        NeckHangRules neck;
        bool neckThrowHit;
        double dodgeReady, hideUntil, guardWalkUntil;
        bool headGuardEnabled, coreContact, biteSelected;
        public bool PoisonActive;
        public Vector3 PoisonPosition, PoisonVelocity;
        public double PoisonAt;
        double poisonReady, poisonTick, born, spiderWait;
        int spiderLoops;
        bool parasiteHit, bladeRaised;
        byte previousBlade;
        Vector3 regPreviousPosition;
        Quaternion regPreviousRotation;
        float regTurnHeading;
        double regRecoveryUntil;
        bool bombDetonating;
        /// <summary>
        /// Last sample of Target taken by TrackArmorPlayer, and the velocity derived from it;
        /// armorTracked shows which player the sample belongs to.
        /// </summary>
        PlayerControllerB armorTracked;
        Vector3 armorPrevious, armorVelocity;
        /// <summary>
        /// Estimates the target's velocity by finite differences between samples. A missing target,
        /// a new target, no prior sample (armorObserved below zero) or a gap over one second starts
        /// again from zero velocity rather than mixing unrelated positions.
        /// </summary>
        private void TrackArmorPlayer(double now)
        {
            if (Target == null) { armorTracked = null; armorObserved = -1d; armorVelocity = Vector3.zero; return; }
            Vector3 position = Target.transform.position;
            if (armorTracked != Target || armorObserved < 0d || now - armorObserved > 1d)
            { armorTracked = Target; armorPrevious = position; armorVelocity = Vector3.zero; armorObserved = now; return; }
            // Samples closer than 0.05 s are skipped so a tiny interval can't inflate the
            // estimate; the stored sample stays in place until enough time passes.
            if (now - armorObserved < 0.05) return;
            Vector3 estimate = (position - armorPrevious) / (float)(now - armorObserved);
            // Speeds above 20 units/s are treated as teleports and zeroed. For example, moving 0.5
            // units over 0.1 s gives 5 units/s and is kept.
            armorVelocity = estimate.sqrMagnitude > 20f * 20f ? Vector3.zero : estimate;
            armorPrevious = position; armorObserved = now;
        }
        /// <summary>
        /// Aims 0.6 s ahead of the target; at a tracked velocity of (5,0,0) the aim point is 3
        /// units ahead. With no target it falls back to LastSeen.
        /// </summary>
        private Vector3 ArmorPrediction => Target != null ? Target.transform.position + armorVelocity * 0.6f : LastSeen;
        ArmaduraCore armorCore;
        ParasitePosture parasitePosture;
        /// <summary>
        /// The armour core takes priority. Otherwise the parasite posture's packet is used, but
        /// only while the Plaga is attached, and 0 when there is neither.
        /// </summary>
        public int CoreState => armorCore?.Packet ?? (ParasitePosture.Attached(Plaga) ? parasitePosture?.Packet ?? 0 : 0);
        public double CoreStarted => armorCore?.Started ?? parasitePosture?.Started ?? 0d;
        /// <summary>
        /// Only armoured enemies whose Anatomy has the Exposed bit run a core. Stuns pause it, and
        /// AnatomyAt is shifted by whatever Resume reports, so anatomy timing keeps pace with the
        /// paused core.
        /// </summary>
        private void TickArmorCore(double now)
        { if (!IsArmor || (Anatomy & IndoorRules.Exposed) == 0) return; if (armorCore == null) { armorCore = new ArmaduraCore(now); Plugin.Instance.Dirty = true; }
            if (Enemy.stunNormalizedTimer > 0f || Enemy.stunnedIndefinitely > 0) { armorCore.Pause(now); return; }
            AnatomyAt += armorCore.Resume(now);
            // coreBodyInstance is compared with Started so that each entry into ArmorCoreAttack
            // starts exactly one core attack, however many ticks the state lasts.
            if (State == GanadoState.ArmorCoreAttack && coreBodyInstance != Started) { coreBodyInstance = Started; armorCore.Attack(now, Random.Range(0, 256)); Plugin.Instance.Dirty = true; }
            // Distance is divided by the pool scale so the core's ranges work in unscaled units.
            // It is infinite without a target, which Step gets as out of range.
            float scale = IndoorRules.Scale(Enemy.Pool); float distance = Target != null ? Vector3.Distance(Target.transform.position, Enemy.transform.position) / scale : float.PositiveInfinity;
            int damage = armorCore.Damage(now, out double heldUntil);
            if (damage > 0 && Target != null && Eligible(Target) && !Plugin.Instance.Grabbed(Target) && Clear(Target) && Plugin.Instance.ArmorContact(this, Target, true, CoreState, heldUntil))
            {
                // A hit is a hold only in core mode 5 when bit 32 of CoreState is clear. Otherwise
                // the player only takes damage.
                bool held = armorCore.Mode == 5 && (CoreState & 32) == 0;
                IndoorPlayerDamage(damage, false); if (held) ArmorVictim(now, Target); armorCore.Hit(now);
            }
            if (armorCore.Step(now, distance, () => Random.Range(0, 256))) Plugin.Instance.Dirty = true;
        }
        /// <summary>
        /// Companion targets never become victims here. The flag passed is true when the enemy
        /// stands behind the player's facing, since a negative dot product means the enemy is at
        /// the player's back.
        /// </summary>
        private void ArmorVictim(double now, PlayerControllerB player)
        { if (!CompanionTargets.Is(player)) BeginVictim(now, player, Vector3.Dot(player.transform.forward, Enemy.transform.position - player.transform.position) < 0f); }
        PlayerControllerB ashleyVictim;
        /// <summary>
        /// Index of the next AI node to test; the exit scan resumes from here on later calls.
        /// </summary>
        int ashleyNode;
        bool ashleyRouteFound, ashleyRouteReady;
        float ashleyBestAngle, ashleyBestDistance;
        /// <summary>
        /// ashleyRouteOrigin is where the current scan began; ashleyBest is the best exit found so
        /// far.
        /// </summary>
        Vector3 ashleyRouteOrigin, ashleyBest;
        PlayerControllerB ashleyRouteVictim;
        /// <summary>
        /// ashleyAdjustment is the target's offset from the carry anchor in enemy-local space,
        /// ashleyExit the chosen exit, and ashleyHalfError half that offset in world space, blended
        /// out during the lift.
        /// </summary>
        Vector3 ashleyAdjustment, ashleyExit, ashleyHalfError;
        float ashleyYaw;
        double ashleyVoiceAt;
        int ashleyVoice;
        /// <summary>
        /// Checks whether a companion target can be caught right now. Distance and height gaps are
        /// divided by the model scale before AshleyCarryRules judges them.
        /// </summary>
        bool TryAshleyCatch(double now, bool clear, float distance)
        {
            if (Target == null || !CompanionTargets.Is(Target)) return false;
            float model = Plugin.Instance.ModelScale(Enemy.NetworkObjectId);
            // Maps appearance codes of 3 or more to 1 and 2 to 3; anything else becomes 0.
            int appearance = VillageRules.Appearance(Enemy.NetworkObjectId) >= 3 ? 1 : VillageRules.Appearance(Enemy.NetworkObjectId) == 2 ? 3 : 0;
            if (!CompanionTargets.PairedAvailable || !AshleyCarryRules.CanStart(Plaga != default(PlagaForm), Weapon == VillageWeapon.Chainsaw, false, appearance, CompanionTargets.Held(Target), !CompanionTargets.Catchable, Target.isClimbingLadder, distance / model, (Target.transform.position.y - Enemy.transform.position.y) / model, clear)) return false;
            Stop(); Plugin.Instance.ReserveAttack(this, now); Set(GanadoState.Grab, now); return true;
        }
        /// <summary>
        /// Starts the lift only if the companion is in contact range in enemy-local space and an
        /// exit route is already ready. A failed Pose clears ashleyVictim so no half-started carry
        /// remains.
        /// </summary>
        bool BeginAshleyCarry(double now)
        {
            if (Target == null || !CompanionTargets.Is(Target) || !CompanionTargets.PairedAvailable || !CompanionTargets.Catchable) return false;
            float scale = CompanionTargets.CaptureScale;
            Vector3 local = Enemy.transform.InverseTransformPoint(Target.transform.position) / scale;
            if (!AshleyCarryRules.Contact(local.x, local.y, local.z, Clear(Target)) || !FindAshleyExit(out ashleyExit)) return false;
            ashleyVictim = Target;
            // Stores how far the companion sits from the fixed carry anchor, so the lift can pull
            // the pair together instead of snapping.
            ashleyAdjustment = Enemy.transform.InverseTransformPoint(Target.transform.position) - new Vector3(0.19422f, 0f, 0.58205f) * scale;
            ashleyHalfError = Enemy.transform.TransformDirection(ashleyAdjustment * 0.5f);
            ashleyYaw = Mathf.DeltaAngle(Enemy.transform.eulerAngles.y, Target.transform.eulerAngles.y);
            if (!CompanionTargets.Pose(Enemy, 1, now, ashleyAdjustment, ashleyYaw)) { ashleyVictim = null; return false; }
            DropWeapon(); Stop(); Set(GanadoState.AshleyLift, now); CompanionTargets.Voice(Enemy, Random.Range(0, 2) == 0 ? 0 : 3); return true;
        }
        /// <summary>
        /// Chooses where to carry the companion with an incremental scan over AI nodes, limited per
        /// call by PerformanceWork.Navigation(). It returns false until every node has been tested,
        /// a candidate exists and a full path to it has been confirmed.
        /// </summary>
        private bool FindAshleyExit(out Vector3 exit)
        {
            exit = ashleyBest;
            if (!ready || Target == null) return false;
            // Victim changes or moving more than twice the capture scale from the scan origin
            // restart the scan, because earlier scores were measured from the old position.
            if (ashleyRouteVictim != Target || Vector3.Distance(ashleyRouteOrigin, Enemy.transform.position) > 2f * CompanionTargets.CaptureScale)
            {
                ashleyRouteVictim = Target; ashleyRouteOrigin = Enemy.transform.position; ashleyNode = 0;
                ashleyRouteFound = ashleyRouteReady = false; ashleyBestDistance = ashleyBestAngle = 0f;
                var source = Enemy.isOutside ? RoundManager.Instance?.outsideAINodes : RoundManager.Instance?.insideAINodes;
                ashleyNodes = source?.Where(n => n != null).Select(n => n.transform.position).ToArray() ?? Array.Empty<Vector3>();
            }
            if (!ashleyRouteReady)
            {
                while (ashleyNode < ashleyNodes.Length && PerformanceWork.Navigation())
                {
                    Vector3 node = ashleyNodes[ashleyNode++];
                    // Nodes inside the ship's inner room are excluded. Each remaining node must
                    // snap to the navmesh within 2 units and have a complete path.
                    if (!(StartOfRound.Instance?.shipInnerRoomBounds?.bounds.Contains(node + Vector3.up * 0.5f) ?? false) &&
                        NavMesh.SamplePosition(node, out NavMeshHit hit, 2f, Enemy.agent.areaMask) &&
                        Enemy.agent.CalculatePath(hit.position, ashleyNavPath) &&
                        ashleyNavPath.status == NavMeshPathStatus.PathComplete)
                    {
                        Vector3 outbound = hit.position - ashleyRouteOrigin;
                        // This minimum of 0.8 × capture scale is tested on the full 3D offset;
                        // height is dropped only afterwards for the angle.
                        if (outbound.sqrMagnitude >= Mathf.Pow(0.8f * CompanionTargets.CaptureScale, 2f))
                        {
                            Vector3 toPlayer = CompanionTargets.Leader - ashleyRouteOrigin; toPlayer.y = outbound.y = 0f;
                            float angle = Vector3.Angle(outbound, toPlayer) * Mathf.Deg2Rad;
                            // This is a squared distance, so PreferExit compares it with squared
                            // values stored in ashleyBestDistance.
                            float distance = (hit.position - ashleyRouteOrigin).sqrMagnitude;
                            if (!ashleyRouteFound || AshleyCarryRules.PreferExit(angle, distance, ashleyBestAngle, ashleyBestDistance))
                            { ashleyRouteFound = true; ashleyBest = hit.position; ashleyBestAngle = angle; ashleyBestDistance = distance; }
                        }
                    }
                }
                // Leaves early when the scan is unfinished, found nothing, or the budget is spent.
                // The final path check then waits for a later call.
                if (ashleyNode < ashleyNodes.Length || !ashleyRouteFound || !PerformanceWork.Navigation()) return false;
                ashleyRouteReady = Enemy.agent.CalculatePath(ashleyBest, ashleyNavPath) && ashleyNavPath.status == NavMeshPathStatus.PathComplete;
            }
            exit = ashleyBest; return ashleyRouteReady;
        }
        /// <summary>
        /// Does nothing when no companion is held, so it is safe to call from every abort path.
        /// </summary>
        private void ReleaseAshley()
        {
            if (ashleyVictim == null) return;
            CompanionTargets.Release(Enemy);
            ashleyVictim = null;
        }
        /// <summary>
        /// Returns the clip's root displacement at the given age, measured from frame 0 at 30
        /// frames per second. Looping clips add whole cycles: with MaxFrame 60 and age 2.5 s, frame
        /// 75 gives one cycle plus local frame 15. Math.Max(1, MaxFrame) avoids dividing by zero.
        /// </summary>
        private static Vector3 AshleyRoot(string role, double age, bool loop)
        {
            FcvClip clip = MotionBank.Clips[role]; FcvClip.Track root = clip.Tracks.FirstOrDefault(t => t.Kind == AnimKind.Root);
            if (root == null) return Vector3.zero;
            double frame = Math.Max(0d, age) * 30d, cycles = loop ? Math.Floor(frame / Math.Max(1, clip.MaxFrame)) : 0d;
            float local = loop ? (float)(frame % Math.Max(1, clip.MaxFrame)) : (float)Math.Min(clip.MaxFrame, frame);
            float P(int i) => root.Axes[i].At(local) - root.Axes[i].At(0) + (float)cycles * (root.Axes[i].At(clip.MaxFrame) - root.Axes[i].At(0));
            // X is negated, the vertical axis is dropped and the result is scaled by 0.001.
            return new Vector3(-P(0), 0f, P(2)) * 0.001f;
        }
        /// <summary>
        /// Returns false outside the carry states, so the caller goes on with normal behaviour.
        /// Otherwise it owns the tick. Stop() keeps the agent's own steering out, and movement
        /// comes only from agent.Move.
        /// </summary>
        private bool TickAshleyCarry(double now)
        {
            if (!AshleyCarryRules.State(State)) return false;
            Stop(); double age = Math.Max(0d, now - Started); float scale = CompanionTargets.CaptureScale;
            if (ashleyVictim == null || !Eligible(ashleyVictim) || !ready || Enemy.stunNormalizedTimer > 0f || Enemy.stunnedIndefinitely > 0)
            { ReleaseAshley(); Set(GanadoState.Recover, now); return true; }
            // Pose roles are 1 for lift, 2 for carry and 6 for exit.
            Target = ashleyVictim; int role = State == GanadoState.AshleyLift ? 1 : State == GanadoState.AshleyCarry ? 2 : 6;
            if (!CompanionTargets.Pose(Enemy, role, Started, ashleyAdjustment, ashleyYaw)) { ReleaseAshley(); Set(GanadoState.Recover, now); return true; }
            if (State == GanadoState.AshleyExit)
            { if (age >= AshleyCarryRules.ExitTime) { Plugin.Instance.FatalHold(this, ashleyVictim, CauseOfDeath.Blast); ReleaseAshley(); Target = null; Set(GanadoState.Search, now); } return true; }
            string clipRole = State == GanadoState.AshleyLift ? "ashley_village_lift" : "ashley_village_carry";
            double previous = Math.Max(0d, previousAge);
            if (State == GanadoState.AshleyCarry)
            {
                // Reaching the exit within ExitDistance × scale switches to AshleyExit, whose
                // timer later ends in FatalHold.
                if (Vector3.Distance(Enemy.transform.position, ashleyExit) < AshleyCarryRules.ExitDistance * scale) { Set(GanadoState.AshleyExit, now); return true; }
                if (now >= routeAt && PerformanceWork.Navigation())
                {
                    // Repaths at most every 0.35 s. A path that can no longer be completed gives
                    // up the carry.
                    routeAt = now + 0.35;
                    if (!Enemy.agent.CalculatePath(ashleyExit, ashleyNavPath) || ashleyNavPath.status != NavMeshPathStatus.PathComplete)
                    { ReleaseAshley(); Set(GanadoState.Recover, now); return true; }
                }
                // Steers toward the first path corner more than 0.25 units away. When none exists,
                // FirstOrDefault gives a zero vector and the exit itself is faced.
                Vector3 next = ashleyNavPath.corners.FirstOrDefault(p => Vector3.Distance(p, Enemy.transform.position) > 0.25f);
                Face(next == Vector3.zero ? ashleyExit : next, AshleyCarryRules.TurnSpeed);
                if (now >= ashleyVoiceAt)
                { CompanionTargets.Voice(Enemy, ashleyVoice++ % 2 == 0 ? 2 : 1); ashleyVoiceAt = now + (60 + Random.Range(0, 30)) / 30.0; }
            }
            // Falls by 0.8 per 30 fps frame and stops at 0.8^10 ≈ 0.107 from about the tenth frame
            // on.
            static float Residual(double time) => (float)Math.Pow(0.8, Math.Min(10d, Math.Floor(time * 30d) + 1d));
            Vector3 motion = Enemy.transform.TransformDirection((AshleyRoot(clipRole, age, State == GanadoState.AshleyCarry) - AshleyRoot(clipRole, previous, State == GanadoState.AshleyCarry)) * scale);
            if (State == GanadoState.AshleyLift)
            {
                float previousResidual = previousAge < 0d ? 1f : Residual(previous);
                // Each tick adds the drop in Residual times the half offset. The first tick starts
                // from 1, so in total about 0.89 of ashleyHalfError is applied across the lift.
                motion += ashleyHalfError * (previousResidual - Residual(age));
            }
            Enemy.agent.Move(motion); previousAge = age;
            // The lift hands over to Carry once its clip has run its full duration, and the first
            // carry voice comes 2 s later.
            if (State == GanadoState.AshleyLift && age >= MotionBank.Duration(clipRole))
            { Set(GanadoState.AshleyCarry, now); ashleyVoiceAt = now + 2; ashleyVoice = 0; }
            return true;
        }
        private static int PostureRandom() => Byte();
        /// <summary>
        /// Steps the attached parasite's posture once PlagaAt has passed. A core attack or
        /// PlagaHurt pauses it. Distance is measured from the parasite's mouth and divided by the
        /// model scale, clamped to at least 0.01.
        /// </summary>
        private void TickAttachedPosture(double now)
        {
            if (!ParasitePosture.Attached(Plaga) || now < PlagaAt) return;
            if (parasitePosture == null) { parasitePosture = new ParasitePosture(Plaga, PlagaAt); Plugin.Instance.Dirty = true; }
            if (CoreAttackAt >= 0d || State == GanadoState.PlagaHurt) { parasitePosture.Pause(now); return; }
            if (parasitePosture.Resume(now)) Plugin.Instance.Dirty = true;
            float model = Mathf.Max(0.01f, Plugin.Instance.ModelScale(Enemy.NetworkObjectId));
            float distance = Target != null ? Vector3.Distance(Plugin.Instance.PlagaMouth(this), Target.transform.position) / model : float.PositiveInfinity;
            // Only the spider form passes a real inclination; other forms pass 0.
            if (parasitePosture.Step(now, distance, Plaga == PlagaForm.Spider ? Plugin.Instance.PlagaInclination(this) : 0f, PostureRandom)) Plugin.Instance.Dirty = true;
            bladeRaised = parasitePosture.Raised;
            if (parasitePosture.ContactReady(now) && Target != null && Eligible(Target) && Clear(Target) && !Plugin.Instance.Grabbed(Target) && Plugin.Instance.PlagaIdleContact(this, Target))
            { Plugin.Instance.ParasiteDamage(this, Target, 500); parasitePosture.Hit(now); }
        }
        /// <summary>
        /// Does nothing before the posture exists; otherwise returns it to idle with the given
        /// raised flag and marks state dirty.
        /// </summary>
        private void ResetAttachedPosture(double now, bool raised)
        {
            if (parasitePosture == null) return;
            parasitePosture.Idle(now, PostureRandom, raised); Plugin.Instance.Dirty = true;
        }
    }
}
