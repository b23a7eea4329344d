/*
 * Connects the Ganado enemies to the optional RE4 Gameplay assembly, which it finds through the
 * BepInEx plugin table. It looks up that assembly's types and members by reflection and caches
 * them in static fields, patches several of its methods with Harmony, and writes delegates into
 * its static hook fields so it calls back here. Install must run first, because every other member
 * reads those cached fields and falls back to a neutral default when a member was not found. On
 * the host, intercepted shots, melee swings, impacts and consumables that land on a Ganado become
 * PrecisionHit calls on Plugin.Instance; other enemies keep the original behaviour. Dispose clears
 * the hook fields and the per-shot ledger.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RE4Ganados {
    /// <summary>
    /// All state is static and shared by the patches, the delegates and the public queries, so
    /// there is one bridge per process.
    /// </summary>
    public static class GameplayBridge {
        /// <summary>
        /// Holds one lazily created mirror pose per motion instance, keyed by that instance. The
        /// table does not keep a finished motion alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ArmaduraMirrorPose> armaduraMirrors = new ConditionalWeakTable<object, ArmaduraMirrorPose>();
        static FieldInfo sceneRig;
        /// <summary>
        /// Adds a prefix and a postfix to OriginalMotion.Scene(string, float) only when both that
        /// method and its private rig field exist. Otherwise mirrored scenes are left unpatched and
        /// nothing is logged.
        /// </summary>
        static void InstallArmaduraMirror(Harmony harmony) {
            Type original = GameplayType("RE4Company.OriginalMotion");
            MethodInfo mirror = original?.GetMethod("Scene", new[] { typeof(string), typeof(float) });
            sceneRig = original?.GetField("rig", BindingFlags.NonPublic | BindingFlags.Instance);
            if (mirror != null && sceneRig != null)
                harmony.Patch(mirror,
                    new HarmonyMethod(typeof(GameplayBridge), nameof(ArmaduraScene)),
                    new HarmonyMethod(typeof(GameplayBridge), nameof(ArmaduraSceneDone)));
        }
        /// <summary>
        /// Runs as the prefix. For the four listed mirror names it cuts the 7-character "_mirror"
        /// suffix, so "armadura_061_mirror" becomes "armadura_061" and the original plays the plain
        /// clip. __state carries the mirror flag to the postfix.
        /// </summary>
        static void ArmaduraScene(ref string name, out bool __state) {
            __state = name == "armadura_061_mirror" || name == "garrador_player_claw_hit_mirror"
                || name == "zealot_native_17a_mirror"
                || name == "soldier_native_17a_mirror";
            if (__state) name = name.Substring(0, name.Length - 7);
        }
        /// <summary>
        /// Runs as the postfix after the original Scene has set up the rig. It builds or reuses the
        /// instance's mirror pose and applies it on top. Nothing happens if the scene was not a
        /// mirror or the rig reads as null.
        /// </summary>
        static void ArmaduraSceneDone(object __instance, bool __state) {
            if (__state && sceneRig?.GetValue(__instance) is object rig)
                armaduraMirrors.GetValue(__instance, _ => new ArmaduraMirrorPose(rig)).Apply();
        }
        static MethodInfo knifeDamageScale;
        /// <summary>
        /// Resolves EnemySupport.KnifeDamageScale on first use and tries again on each call while
        /// it is missing. Any result that is not a finite, non-negative float, including a failed
        /// lookup, falls back to 1.
        /// </summary>
        public static float KnifeScale(ulong client) {
            if (knifeDamageScale == null) knifeDamageScale = GameplayType("RE4Company.EnemySupport")?.GetMethod("KnifeDamageScale");
            return knifeDamageScale?.Invoke(null, new object[] { client }) is float f && float.IsFinite(f) && f >= 0 ? f : 1;
        }
        static Assembly gameplayAssembly;
        /// <summary>
        /// Passes false for throwOnError, so a missing assembly or type gives null and every caller
        /// must handle that.
        /// </summary>
        static Type GameplayType(string name) {
            return gameplayAssembly?.GetType(name, false);
        }
        static MethodInfo characterFor;
        static FieldInfo characterKey;

        /// <summary>
        /// Returns true only when PlayableCharacters.For returns a character whose Key string is
        /// "ada". It returns false if either member was not resolved.
        /// </summary>
        public static bool IsAda(PlayerControllerB player) {
            object character = characterFor?.Invoke(null, new object[] { player });
            return character != null && characterKey?.GetValue(character) as string == "ada";
        }

        static MethodInfo kickPressed, kickLabel;
        /// <summary>
        /// Uses the companion's "Kick" binding when it exists. Otherwise it reads a Q press this
        /// frame, and gives false when there is no keyboard.
        /// </summary>
        public static bool BreakFreePressed => kickPressed != null ? (bool)kickPressed.Invoke(null, new object[] { "Kick" }) : Keyboard.current?.qKey.wasPressedThisFrame ?? false;
        /// <summary>
        /// Used as the prompt text, with "Q" as the fallback to match the keyboard fallback above.
        /// </summary>
        public static string BreakFreeLabel => kickLabel?.Invoke(null, new object[] { "Kick" }) as string ?? "Q";
        static MethodInfo presentationGet;
        static FieldInfo poseAiming, poseLoaded, poseDirection, poseArmed, poseWeapon, poseClimbing;
        static PropertyInfo poseActing;
        /// <summary>
        /// Needs a pose with Aiming set to true and Loaded above zero. The head offset is projected
        /// onto the unit aim direction. The head counts as aimed at if it lies in front, no more
        /// than 8·scale along the ray, and within 0.3·scale of it (0.09 is 0.3 squared). With scale
        /// 1, a head 5 m ahead and 0.25 m off the axis gives 0.0625 ≤ 0.09, which is true.
        /// </summary>
        public static bool HeadAimed(PlayerControllerB player, Vector3 head, float scale) {
            object p = presentationGet?.Invoke(null, new object[] { player.actualClientId });
            if (p == null || poseAiming?.GetValue(p) is not bool || !(bool)poseAiming.GetValue(p)
                || poseLoaded?.GetValue(p) is not int loaded || loaded <= 0) return false;
            // Falls back to the camera's forward direction when the pose has no Direction.
            Vector3 origin = AimOrigin(player),
                aim = poseDirection?.GetValue(p) is Vector3 v ? v : player.gameplayCamera.transform.forward,
                offset = head - origin;
            float along = Vector3.Dot(offset, aim.normalized);
            return along > 0 && along <= 8 * scale && (offset - aim.normalized * along).sqrMagnitude <= 0.09f * scale * scale;
        }
        /// <summary>
        /// Same projection as HeadAimed but looser. Loaded is not needed, the reach is under
        /// 13·scale, and the radius is under 1.25·scale (1.5625 is 1.25 squared). Both comparisons
        /// are strict.
        /// </summary>
        public static bool UnderAim(PlayerControllerB player, Vector3 head, float scale) {
            object p = presentationGet?.Invoke(null, new object[] { player.actualClientId });
            if (p == null || poseAiming?.GetValue(p) is not bool || !(bool)poseAiming.GetValue(p)) return false;
            Vector3 aim = poseDirection?.GetValue(p) is Vector3 v ? v : player.gameplayCamera.transform.forward,
                offset = head - AimOrigin(player);
            float along = Vector3.Dot(offset, aim.normalized);
            return along > 0 && along < 13 * scale && (offset - aim.normalized * along).sqrMagnitude < 1.5625f * scale * scale;
        }
        /// <summary>
        /// Gives up when Loaded, Weapon or a non-zero Direction is missing. Otherwise it builds a
        /// right/up basis around the aim and passes the head offset split into along, right and up
        /// parts to ColmillosDodgeRules.AimLock.
        /// </summary>
        public static bool ColmillosAimed(PlayerControllerB player, GanadoEnemy enemy) {
            object p = presentationGet?.Invoke(null, new object[] { player.actualClientId });
            if (p == null || poseLoaded?.GetValue(p) is not int loaded || poseWeapon?.GetValue(p) is not int weapon
                || poseDirection?.GetValue(p) is not Vector3 aim || aim.sqrMagnitude < .001f) return false;
            aim = aim.normalized;
            Vector3 origin = AimOrigin(player), toHead = enemy.transform.position - origin,
                right = Vector3.Cross(Vector3.up, aim),
                up;
            // If the aim is nearly vertical, crossing it with world up gives a near-zero vector,
            // so the player's right is used instead to keep the basis valid.
            if (right.sqrMagnitude < .001f) right = player.transform.right;
            right = right.normalized; up = Vector3.Cross(aim, right).normalized;
            // The enemy counts as exposed only when the first non-trigger collider within
            // 10.869565 units along the aim belongs to this enemy.
            bool exposed = Physics.Raycast(origin, aim, out RaycastHit h, 10.869565f,
                -1, QueryTriggerInteraction.Ignore)
                && h.collider.GetComponentInParent<EnemyAI>() == enemy;
            // Height is dropped so the facing dot product measures only horizontal side. If the
            // two positions match, normalized returns zero and the dot product is 0.
            Vector3 side = player.transform.position - enemy.transform.position;
            side.y = 0;
            // A missing Acting or Climbing member reads as true ("is not false"), while Aiming and
            // Armed must really be true.
            return ColmillosDodgeRules.AimLock(poseAiming?.GetValue(p) is true, poseArmed?.GetValue(p) is true,
                poseActing?.GetValue(p) is not false, poseClimbing?.GetValue(p) is not false, loaded,
                OriginalWeaponDamage.NativeWeapon(weapon), (player.transform.position - enemy.transform.position).sqrMagnitude,
                Vector3.Dot(enemy.transform.forward, side.normalized), Vector3.Dot(toHead, aim),
                Vector3.Dot(toHead, right), Vector3.Dot(toHead, up), exposed, ColmillosRules.Scale);
        }
        /// <summary>
        /// Uses the companion's Controller.CombatOrigin once Install has resolved it. Otherwise it
        /// uses a point 1.6 m above the player's feet.
        /// </summary>
        static Vector3 AimOrigin(PlayerControllerB player) {
            return origin != null ? Origin(player) : player.transform.position + Vector3.up * 1.6f;
        }
        /// <summary>
        /// Default values, replaced in Install by DamageScale.GunMultiplier and 1/DamageDivisor. A
        /// divisor of 4, for example, gives 0.25.
        /// </summary>
        static int gunMultiplier = 1;
        static float conversion = .25f;
        /// <summary>
        /// Native damage is scaled only when DamageScale.Hit exists. With the default conversion, a
        /// force of 8 becomes 2 health.
        /// </summary>
        public static float HealthScale => damageHit != null ? conversion : 1;
        public static float HealthMultiplier => GanadoBalance.HealthMultiplier(damageHit != null, gunMultiplier, conversion);
        public static bool PlagaClipAvailable { get; private set; }
        /// <summary>
        /// Loads .fcv motion files from the asset folder into OriginalMotion's private static clip
        /// dictionary, using the FcvClip(byte[]) constructor. The keys drop the "em10_" file
        /// prefix, and "village_player_throwoff" is loaded from em10_player_escape.
        /// </summary>
        static void InstallPlagaPlayerMotion() {
            Type motion = GameplayType("RE4Company.OriginalMotion"), clip = GameplayType("RE4Company.FcvClip");
            var clips = motion?.GetField("clips", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IDictionary;
            var create = clip?.GetConstructor(new[] { typeof(byte[]) });
            // If the dictionary or the constructor is missing, no clips are added and
            // PlagaClipAvailable stays false.
            if (clips == null || create == null) return;
            object Load(string file) => create.Invoke(new object[] { File.ReadAllBytes(Path.Combine(Plugin.AssetPath, "motions", file + ".fcv")) });
            clips["plaga_spider_player_hold"] = Load("em10_plaga_spider_player_hold");
            foreach (string name in new[] { "regenerator_09f", "regenerator_0a0", "regenerator_078", "regenerator_079", "regenerator_07a",
                "regenerator_07b", "regenerator_07c", "regenerator_07d", "regenerator_07e", "regenerator_07f", "armadura_060", "armadura_061",
                "armadura_063", "colmillos_player_catch", "colmillos_player_hold", "colmillos_player_release", "colmillos_player_fatal",
                "colmillos_player_lash", "saw_player_hold", "saw_player_escape", "saw_player_fatal", "garrador_player_fatal", "garrador_player_claw_hit" })
                clips[name] = Load("em10_" + name);
            clips["village_player_throwoff"] = Load("em10_player_escape");
            foreach (string name in new[] { "zealot_native_17a", "soldier_native_17a", "soldier_native_1a7" })
                clips[name] = Load("em10_" + name);
            // Each "_mirror" key points to the same clip object as its plain name. The
            // ArmaduraScene prefix is what applies the mirroring.
            foreach (string name in new[] { "zealot_native_17a", "soldier_native_17a", "armadura_061", "garrador_player_claw_hit" })
                clips[name + "_mirror"] = clips[name];
            // Set only after every file has loaded. A missing file makes File.ReadAllBytes throw
            // before this line, so the flag stays false.
            PlagaClipAvailable = true;
        }
        /// <summary>
        /// The order matters here. The assembly must be found first, because every GameplayType
        /// call depends on it. Members that do not need the Director (presentation, pose, loot,
        /// indoor, mirror, bindings) are resolved before the Director check, so they still work
        /// when it is absent.
        /// </summary>
        public static void Install(Harmony harmony) {
            using (new PerformanceSample("Gameplay bridge setup")) {
                gameplayAssembly = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("re4company.overhaul", out PluginInfo info)
                ? info.Instance.GetType().Assembly : null;
                var presentation = GameplayType("RE4Company.Presentation");
                presentationGet = presentation == null ? null : AccessTools.Method(presentation, "Get", new[] { typeof(ulong) });
                var pose = GameplayType("RE4Company.ActorPose");
                poseAiming = pose?.GetField("Aiming");
                poseLoaded = pose?.GetField("Loaded");
                poseDirection = pose?.GetField("Direction");
                poseArmed = pose?.GetField("Armed");
                poseWeapon = pose?.GetField("Weapon");
                poseClimbing = pose?.GetField("Climbing");
                poseActing = pose?.GetProperty("Acting");
                var support = GameplayType("RE4Company.EnemySupport");
                lootInventory = support == null ? null : AccessTools.Method(support, "Inventory", new[] { typeof(ulong) });
                InstallIndoorAPI(support);
                InstallArmaduraMirror(harmony);
                var bindings = GameplayType("RE4Company.ModBindings");
                kickPressed = bindings == null ? null : AccessTools.Method(bindings, "Pressed");
                kickLabel = bindings == null ? null : AccessTools.Method(bindings, "Label");
                var director = GameplayType("RE4Company.Director");
                // Without the Director the rest is skipped, so there are no combat patches and
                // DropLoot returns false.
                if (director == null) { Plugin.Log("RE4 Gameplay absent: native hit forwarding remains available; supply drops unavailable."); return; }
                InstallPlagaPlayerMotion();
                var characters = GameplayType("RE4Company.PlayableCharacters");
                characterFor = characters == null ? null : AccessTools.Method(characters, "For");
                characterKey = GameplayType("RE4Company.PlayableCharacter")?.GetField("Key");
                // Only logs. Reward-related members were already resolved, or left null, above.
                if (GameplayType("RE4Company.EnemySupport") == null) Plugin.Log("Original loot outcomes require RE4 Gameplay 0.24.2 or newer; update the companion mod to enable rewards.");
                var damage = GameplayType("RE4Company.DamageScale");
                damageHit = damage == null ? null : AccessTools.Method(damage, "Hit", new[] {
                typeof(ulong), typeof(EnemyAI), typeof(int), typeof(Vector3) });
                // A GunMultiplier that is missing or not an int leaves the multiplier at 1.
                gunMultiplier = (damage?.GetField("GunMultiplier", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as int?) ?? 1;
                // A missing or non-positive divisor keeps conversion at 0.25. This avoids dividing
                // by zero.
                if (damage?.GetField("DamageDivisor", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is int divisor && divisor > 0) conversion = 1f / divisor;
                if (damageHit != null) harmony.Patch(damageHit, prefix: new HarmonyMethod(typeof(GameplayBridge),
                nameof(GenericDamage)));

                var impact = GameplayType("RE4Company.CombatImpact");
                // Each hook field gets a delegate into this class or Plugin.Instance. Dispose
                // nulls these same names so the companion stops calling back.
                impact?.GetField("Consumable")?.SetValue(null, (Func<ulong, EnemyAI, int, Vector3, bool>)Consumable);
                impact?.GetField("CaptureCamera")?.SetValue(null, (Func<ulong, Vector3[]>)(client => Plugin.Instance.CaptureView(client)));
                impact?.GetField("CaptureClip")?.SetValue(null, (Func<ulong, string>)(client => Plugin.Instance.CapturedClip(client)));
                impact?.GetField("Override")?.SetValue(null, (Func<ulong, EnemyAI, int, Vector3, Vector3, string, bool>)Impact);
                impact?.GetField("HoldAge")?.SetValue(null, (Func<ulong, float>)(client => Plugin.Instance.HoldAge(client)));
                impact?.GetField("CanBreakFree")?.SetValue(null, (Func<ulong, bool>)(client => Plugin.Instance.CanBreakFree(client)));
                impact?.GetField("Escaping")?.SetValue(null, (Func<ulong, bool>)(client => Plugin.Instance.Escaping(client)));
                impactKind = impact == null ? null : AccessTools.Method(impact, "Kind");
                var shot = GameplayType("RE4Company.WeaponShot");
                currentShot = GameplayType("RE4Company.WeaponShots")?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                // The firing-time weapon path is installed only when the shot type,
                // WeaponShots.Current and a WeaponOverride field all exist. Otherwise
                // OriginalImpact is never used through the hook.
                if (shot != null && currentShot != null && impact?.GetField("WeaponOverride") is FieldInfo weaponHit) {
                    shotReference = shot.GetField("ReferenceWeapon");
                    shotScale = shot.GetField("ReferenceDamageScale");
                    shotWeapon = shot.GetField("Weapon");
                    shotLevel = shot.GetField("PowerLevel");
                    shotId = shot.GetField("Id");
                    shotOrigin = shot.GetField("Origin");
                    shotImpact = shot.GetField("ImpactOrigin");
                    // ReferenceWeapon and ReferenceDamageScale are optional, but these five are
                    // read unconditionally in OriginalImpact. A missing one throws here and stops
                    // the remaining patches from being installed.
                    if (shotWeapon == null || shotLevel == null || shotId == null || shotOrigin == null || shotImpact == null)
                        throw new MissingFieldException("Firing-time weapon identity schema missing");
                    weaponHit.SetValue(null, (Func<ulong, EnemyAI, object, Vector3, Vector3, string, bool>)OriginalImpact);
                    Plugin.Log("Retail RE4 Ganado damage enabled: owned UHD tables, native upgrades, head/critical/range rules; native-enemy damage unchanged.");
                } else Plugin.Log("Legacy Gameplay build: original weapon damage requires RE4 Gameplay 0.23.0 or newer; preserving legacy hit adapter.");
                // Patched before the checks below, so the stagger prefix stays in place even if a
                // later check throws.
                harmony.Patch(AccessTools.Method(director, "Stagger"), prefix: new HarmonyMethod(typeof(GameplayBridge),
                nameof(NativeStagger)));
                nativeWindows = AccessTools.Field(director, "nativeStaggers");
                directorInstance = AccessTools.Field(director, "Instance");
                worldField = AccessTools.Field(director, "World");
                // Loot is read from the type of the World field, so it stays null whenever World
                // is missing.
                lootField = worldField == null ? null : AccessTools.Field(worldField.FieldType, "Loot");
                addLoot = AccessTools.Method(director, "AddLoot", new[] { typeof(string), typeof(int), typeof(Vector3) });
                origin = AccessTools.Method(GameplayType("RE4Company.Controller"), "CombatOrigin");
                var shoot = AccessTools.Method(director, "Shoot", new[] { typeof(ulong), typeof(Vector3),
                typeof(Vector3), typeof(float), typeof(int), typeof(bool) });
                var melee = AccessTools.Method(director, "Melee", new[] { typeof(ulong), typeof(PlayerControllerB),
                typeof(Vector3), typeof(bool) });
                var kick = AccessTools.Method(director, "CanKick", new[] { typeof(PlayerControllerB) });
                // Any missing combat method aborts Install before SendCombat, Shoot, Melee and
                // CanKick are patched.
                if (shoot == null || melee == null || kick == null || origin == null || addLoot == null) throw new MissingMethodException("RE4 Gameplay optional combat API is incompatible");
                var send = AccessTools.Method(GameplayType("RE4Company.Controller"), "SendCombat");
                if (send == null) throw new MissingMethodException("RE4 Gameplay aim request method missing");
                // Puts AimRaycast in place of the Physics.Raycast call inside SendCombat.
                harmony.Patch(send, transpiler: new HarmonyMethod(typeof(GameplayBridge), nameof(AimTranspiler)));
                harmony.Patch(shoot, prefix: new HarmonyMethod(typeof(GameplayBridge), nameof(Shoot)));
                harmony.Patch(melee, prefix: new HarmonyMethod(typeof(GameplayBridge), nameof(Melee)));
                harmony.Patch(kick, postfix: new HarmonyMethod(typeof(GameplayBridge), nameof(CanKick)));
                Plugin.Log("Optional RE4 Gameplay hit-region, kick and stagger-prompt integration installed.");
            }
        }
        /// <summary>
        /// The enemy argument is not used. The result is just force × HealthScale, for example 3 ×
        /// 0.25 = 0.75.
        /// </summary>
        public static float ScaleDamage(EnemyAI enemy, int force) {
            return force * HealthScale;
        }
        /// <summary>
        /// Records which (shot id, enemy) pairs have already taken damage, so one shot reported
        /// several times damages an enemy only once.
        /// </summary>
        static readonly ShotHitLedger originalHits = new ShotHitLedger();
        static bool vestSearched; static FieldInfo sessionSingleton, sessionPlayers, vestState;
        static MethodInfo isLeon, armorDamage;
        /// <summary>
        /// Runs as a prefix to DamageScale.Hit. On the host, a hit on a Ganado becomes a body
        /// bullet hit scaled by HealthScale and then gunMultiplier, and false skips the original.
        /// The player may be null when no controlled player has that client id.
        /// </summary>
        public static bool GenericDamage(ulong __0, EnemyAI __1, int __2, Vector3 __3) {
            if (!Plugin.Instance.IsHost || !(__1 is GanadoEnemy enemy) || !Plugin.IsGanado(enemy)) return true;
            var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && p.actualClientId == __0);
            Plugin.Instance.PrecisionHit(enemy, ScaleDamage(enemy, __2) * gunMultiplier, player, HitRegion.Body,
                false, ImpactKind.Bullet);
            return false;
        }
        static MethodInfo lootInventory;
        /// <summary>
        /// Looks up the vest members only once, marked by vestSearched, and does not look again
        /// even if they were missing. The armor rule applies only when LeonSuit.IsLeon is true, the
        /// session has an entry for this client, its TacticalVest is true and ArmorRules.Damage
        /// exists.
        /// </summary>
        public static int IncomingDamage(PlayerControllerB player, int amount) {
            if (!vestSearched) {
                vestSearched = true;
                var sessionType = GameplayType("RE4Company.Session");
                sessionSingleton = sessionType?.GetField("Instance");
                sessionPlayers = sessionType?.GetField("Players");
                vestState = GameplayType("RE4Company.Loadout")?.GetField("TacticalVest");
                isLeon = GameplayType("RE4Company.LeonSuit")?.GetMethod("IsLeon");
                armorDamage = GameplayType("RE4Company.ArmorRules")?.GetMethod("Damage");
            }
            if (isLeon?.Invoke(null, new object[] { player }) is true && sessionSingleton?.GetValue(null) is object session
                && sessionPlayers?.GetValue(session) is IDictionary players && players.Contains(player.actualClientId)
                && vestState?.GetValue(players[player.actualClientId]) is true && armorDamage != null)
                return (int)armorDamage.Invoke(null, new object[] { amount, true });
            return amount;
        }
        /// <summary>
        /// Nulling damageHit makes HealthScale return 1 and changes HealthMultiplier's input
        /// afterwards. Other cached members stay set.
        /// </summary>
        public static void Dispose() {
            knifeDamageScale = damageHit = null;
            var impact = GameplayType("RE4Company.CombatImpact");
            foreach (string name in new[] { "Override", "HoldAge", "Escaping", "CanBreakFree", "WeaponOverride", "CaptureClip", "CaptureCamera", "Consumable" }) impact?.GetField(name)?.SetValue(null, null);
            originalHits.Clear();
        }
        /// <summary>
        /// Prefix to Director.Stagger. It returns false to skip the native stagger only for Ganado
        /// enemies.
        /// </summary>
        public static bool NativeStagger(EnemyAI __0) {
            return !(__0 is GanadoEnemy enemy) || !Plugin.IsGanado(enemy);
        }
        static MethodInfo addLoot, damageHit, origin, impactKind;
        static PropertyInfo currentShot;
        static FieldInfo shotReference, shotScale, shotWeapon, shotLevel, shotId, shotOrigin, shotImpact;
        static FieldInfo nativeWindows, directorInstance, worldField, lootField;
        static MethodInfo thermalAPI, lightsAPI, raysAPI;
        /// <summary>
        /// Expects a 512-int snapshot with 256 item counts followed by 256 ammo values. A null or
        /// wrongly sized result returns false with an empty inventory.
        /// </summary>
        public static bool LootInventory(PlayerControllerB player, out LootInventory inventory) {
            inventory = new LootInventory();
            if (!(lootInventory?.Invoke(null, new object[] { player.actualClientId }) is int[] snapshot) || snapshot.Length != 512)
                return false;
            Array.Copy(snapshot, 0, inventory.Counts, 0, 256);
            Array.Copy(snapshot, 256, inventory.Ammo, 0, 256);
            // Life is health × 12 and never negative. A health of 100 gives 1200.
            inventory.Life = Math.Max(0, player.health) * 12;
            return true;
        }
        /// <summary>
        /// Hook called for consumables. It returns false when this is not the host or the target is
        /// not a Ganado, so the caller handles those. Id 14 flashes the enemy, falling back to a
        /// 5-second stun. Id 2 tries crawler fire first, and indoor pools go to their own handler.
        /// </summary>
        public static bool Consumable(ulong client, EnemyAI enemy, int id, Vector3 point) {
            if (!Plugin.Instance.IsHost || !(enemy is GanadoEnemy native) || !Plugin.IsGanado(native)) return false;
            PlayerControllerB player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && p.actualClientId == client);
            if (id == 14) {
                if (!Plugin.Instance.Flash(native, player)) native.SetEnemyStunned(true, 5f, player);
                return true;
            }
            if (id == 2 && Plugin.Instance.CrawlerFire(native, player, point)) return true;
            if (IndoorRules.Pool(native.Pool)) return Plugin.Instance.IndoorConsumable(native, player, id, point);
            // On Colmillos every id except 1 gives 99999. Otherwise id 1 gives 2500 and other ids
            // give 10.
            int nativeDamage = native.Pool == GanadoPool.Colmillos && id != 1 ? 99999
                : id == 1 ? 2500 : 10;
            if (native.Pool == GanadoPool.Garrador && id == 1)
                nativeDamage = GarradorWeaponDamage.Damage(15, 0, 0f, 1);
            // For chainsaw pools, id 1 is capped at 1000.
            if (id == 1 && ChainsawRules.IsChainsaw(native.Pool)) nativeDamage = Math.Min(1000, nativeDamage);
            // Id 1 lands as a blast tagged with weapon 19. Other ids land as bullets with no
            // weapon tag.
            Plugin.Instance.PrecisionHit(native, OriginalWeaponDamage.ToHealth(nativeDamage, HealthMultiplier), player, HitRegion.Body, false, id == 1 ? ImpactKind.Blast : ImpactKind.Bullet, point, false, id == 1 ? 19 : -1);
            return true;
        }


        /// <summary>
        /// Success means the Director's loot collection grew after AddLoot. Exceptions from the
        /// reflected call are unwrapped, logged and give false.
        /// </summary>
        public static bool DropLoot(string kind, int count, Vector3 position) {
            object director = directorInstance?.GetValue(null);
            if (director == null || addLoot == null) return false;
            var loot = lootField?.GetValue(worldField?.GetValue(director)) as ICollection;
            if (loot == null) return false;
            int before = loot.Count;
            try { addLoot.Invoke(director, new object[] { kind, count, position }); return loot.Count > before; }
            catch (TargetInvocationException ex) { Plugin.Error(ex.InnerException ?? ex); return false; }
        }
        /// <summary>
        /// Every call to the six-argument Physics.Raycast becomes a call to AimRaycast. That method
        /// has the same signature, so the evaluation stack is unchanged. If no call is found it
        /// throws, so the patch fails loudly instead of doing nothing.
        /// </summary>
        public static IEnumerable<CodeInstruction> AimTranspiler(IEnumerable<CodeInstruction> instructions) {
            var ray = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
            var replacement = AccessTools.Method(typeof(GameplayBridge), nameof(AimRaycast));
            bool replaced = false;
            foreach (var instruction in instructions) {
                if (instruction.Calls(ray)) { instruction.opcode = OpCodes.Call; instruction.operand = replacement; replaced = true; }
                yield return instruction;
            }
            if (!replaced) throw new InvalidOperationException("RE4 Gameplay camera target ray was not found");
        }
        /// <summary>
        /// Runs the original ray first, then checks every collider, triggers included, up to where
        /// that ray stopped. It picks the nearest dynamite projectile or Ganado collider, where a
        /// dead Ganado still counts through its weapon collider. The chosen hit ignores the mask
        /// and its point moves 0.04 along the direction, so that 0.04 m is exact only when the
        /// direction has unit length.
        /// </summary>
        public static bool AimRaycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float range, int mask, QueryTriggerInteraction query) {
            // Brings collider transforms up to date so rays match poses changed this frame.
            Physics.SyncTransforms();
            bool blocked = Physics.Raycast(origin, direction, out hit, range, mask, query);
            float limit = blocked ? hit.distance : range;
            RaycastHit ganado = Physics.RaycastAll(origin, direction, limit, -1, QueryTriggerInteraction.Collide)
                .Where(h => h.collider.GetComponent<DynamiteProjectileHit>() != null
                    || (h.collider.GetComponentInParent<GanadoEnemy>() ?? h.collider.GetComponent<GanadoWeaponHit>()?.Enemy) is GanadoEnemy enemy && Plugin.IsGanado(enemy)
                    && (!enemy.isEnemyDead || h.collider.GetComponent<GanadoWeaponHit>() != null))
                .OrderBy(h => h.distance).FirstOrDefault();
            if (ganado.collider != null) { hit = ganado; hit.point += direction * .04f; return true; }
            return blocked;
        }
        static Vector3 Origin(PlayerControllerB p) {
            return (Vector3)origin.Invoke(null, new object[] { p });
        }

        /// <summary>
        /// Host-only prefix to Director.Shoot. The ray stops 0.05 past the first world blocker, and
        /// the nearest dynamite or live enemy collider on it is chosen. Non-Ganado targets fall
        /// through to the original.
        /// </summary>
        public static bool Shoot(ulong __0, Vector3 __1, Vector3 __2, float __3, int __4, bool __5, ref bool __result) {
            if (!Plugin.Instance.IsHost)
                return true;
            Physics.SyncTransforms();
            float max = __3;
            if (Physics.Raycast(__1, __2, out var limit, __3, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                max = limit.distance + .05f;
            var enemies = Physics.RaycastAll(__1, __2, max, -1, QueryTriggerInteraction.Collide);
            var closest = enemies.OrderBy(h => h.distance).FirstOrDefault(h => h.collider.GetComponent<DynamiteProjectileHit>() != null
                || (h.collider.GetComponentInParent<EnemyAI>() ?? h.collider.GetComponent<GanadoWeaponHit>()?.Enemy) is EnemyAI enemy && (!enemy.isEnemyDead || h.collider.GetComponent<GanadoWeaponHit>() != null));
            if (closest.collider?.GetComponent<DynamiteProjectileHit>() is DynamiteProjectileHit projectile) {
                __result = Plugin.Instance.DetonateDynamite(projectile.Id);
                // Skips the original only when the detonation succeeded.
                return !__result;
            }

            if (!(closest.collider != null && (closest.collider.GetComponentInParent<GanadoEnemy>() ?? closest.collider.GetComponent<GanadoWeaponHit>()?.Enemy) is GanadoEnemy enemyAI && Plugin.IsGanado(enemyAI)))
                return true;
            // A hit on a Ganado's weapon collider is handled by ShootWeapon when that call returns
            // true.
            if (closest.collider.GetComponent<GanadoWeaponHit>() != null && Plugin.Instance.ShootWeapon(enemyAI)) { __result = true; return false; }
            // Unless __5 is set, the firing-time weapon tables are tried first. The fallback below
            // runs only if OriginalImpact declines.
            if (!__5 && currentShot?.GetValue(null) is object shotSource
                && OriginalImpact(__0, enemyAI, shotSource, __2, closest.point, impactKind?.Invoke(null, new object[] { __0 }) as string ?? "bullet")) {
                __result = true; return false;
            }
            HitRegion region = __5 ? HitRegion.Body : closest.collider.GetComponent<GanadoHurtRegion>()?.Region ?? Plugin.Instance.Region(enemyAI, closest.point);
            var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && p.actualClientId == __0);
            ImpactKind impact = __5 ? ImpactKind.Bullet : Kind(impactKind?.Invoke(null, new object[] { __0 }) as string ?? "bullet", closest.distance / Mathf.Max(.01f, Plugin.Instance.ModelScale(enemyAI.NetworkObjectId)));
            // The fallback damage is max(1, round(__4/28)), plus 1 for a head hit, then scaled.
            // For __4 = 84 to the head: 3 + 1 = 4, × 0.25 = 1, then × gunMultiplier. The leg flag
            // is set below 0.2·modelScale·1.84 above the enemy's origin, which is 0.368 m at scale
            // 1.
            Plugin.Instance.PrecisionHit(enemyAI, ScaleDamage(enemyAI, Mathf.Max(1, Mathf.RoundToInt(__4 / 28f)) + (region == HitRegion.Head ? 1 : 0)) * (__5 ? 1 : gunMultiplier), player, region, region == HitRegion.Leg && closest.point.y - enemyAI.transform.position.y < .2f * Plugin.Instance.ModelScale(enemyAI.NetworkObjectId) * 1.84f, impact, __1,
                false, -1, -1, enemyAI.Pool == GanadoPool.Garrador ? closest.point : null);
            __result = true;
            return false;
        }
        /// <summary>
        /// "shotgun" counts as Shotgun only within 6 scaled units. Beyond that, and for unknown
        /// strings, the result is Bullet.
        /// </summary>
        static ImpactKind Kind(string kind, float distance) {
            return kind == "blast" ? ImpactKind.Blast : kind == "heavy" ? ImpactKind.Heavy : kind == "shotgun" && distance <= 6 ? ImpactKind.Shotgun : ImpactKind.Bullet;
        }
        /// <summary>
        /// Handler for CombatImpact.Override. A 0.16-unit ray centered on the impact point finds
        /// this enemy's own collider, which gives the hurt region or weapon hit. Blasts skip the
        /// weapon check, always hit the body and take their source one unit back along the
        /// direction.
        /// </summary>
        public static bool Impact(ulong client, EnemyAI native, int force, Vector3 direction, Vector3 point, string kind) {
            if (!Plugin.Instance.IsHost || !(native is GanadoEnemy enemy) || !Plugin.IsGanado(enemy)) return false;
            var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && p.actualClientId == client);
            RaycastHit closest = Physics.RaycastAll(point - direction.normalized * .08f, direction, .16f, -1, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).FirstOrDefault(h => h.collider.GetComponentInParent<EnemyAI>() == enemy);
            if (kind != "blast" && closest.collider?.GetComponent<GanadoWeaponHit>() != null && Plugin.Instance.ShootWeapon(enemy)) return true;
            HitRegion region = kind == "blast" ? HitRegion.Body : closest.collider?.GetComponent<GanadoHurtRegion>()?.Region ?? Plugin.Instance.Region(enemy, point);
            // For other kinds the source is the player's combat origin when the player is known.
            // That source sets the range used by Kind.
            Vector3 source = kind == "blast" ? point - direction.normalized : player != null ? Origin(player) : point - direction.normalized;
            float distance = Vector3.Distance(source, point);
            Plugin.Instance.PrecisionHit(enemy, ScaleDamage(enemy, force + (region == HitRegion.Head ? 1 : 0)) * gunMultiplier,
                player, region, region == HitRegion.Leg && point.y - enemy.transform.position.y < .2f * Plugin.Instance.ModelScale(enemy.NetworkObjectId) * 1.84f,
                Kind(kind, distance / Mathf.Max(.01f, Plugin.Instance.ModelScale(enemy.NetworkObjectId))), source, false, -1, -1, enemy.Pool == GanadoPool.Garrador ? point : null);
            return true;
        }
        /// <summary>
        /// Handler for WeaponOverride. An invalid weapon falls back to the reference weapon at
        /// level 0 with a scale in (0, 1000000]. Otherwise it returns false so the caller handles
        /// the hit.
        /// </summary>
        public static bool OriginalImpact(ulong client, EnemyAI native, object shot, Vector3 direction, Vector3 point, string kind) {
            if (!Plugin.Instance.IsHost || !(native is GanadoEnemy enemy) || !Plugin.IsGanado(enemy) || shotWeapon == null) return false;
            int weapon = (int)shotWeapon.GetValue(shot), level = (int)shotLevel.GetValue(shot);
            float referenceScale = 1;
            if (!OriginalWeaponDamage.ValidWeapon(weapon))
                if (shotReference?.GetValue(shot) is int reference && OriginalWeaponDamage.ValidWeapon(reference) && shotScale?.GetValue(shot) is float referenceDamageScale && float.IsFinite(referenceDamageScale) && referenceDamageScale > 0 && referenceDamageScale <= 1000000) { weapon = reference; level = 0; referenceScale = referenceDamageScale; }
                else return false;
            long id = (long)shotId.GetValue(shot);
            // A (shot id, enemy) pair that was already claimed returns true without damage, so a
            // repeated report is treated as handled.
            if (!originalHits.Claim(id, enemy.NetworkObjectId)) return true;
            Vector3 source = (Vector3)(kind == "blast" ? shotImpact : shotOrigin).GetValue(shot);
            RaycastHit closest = Physics.RaycastAll(point - direction.normalized * .08f, direction, .16f, -1, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).FirstOrDefault(h => h.collider.GetComponentInParent<EnemyAI>() == enemy);
            if (closest.collider?.GetComponent<GanadoWeaponHit>() != null && Plugin.Instance.ShootWeapon(enemy)) return true;
            HitRegion region = closest.collider?.GetComponent<GanadoHurtRegion>()?.Region ?? Plugin.Instance.Region(enemy, point);
            // Blasts hit the hurt region whose collider lies closest to the blast origin, or the
            // body if the enemy has none.
            if (kind == "blast") {
                var shield = enemy.GetComponentsInChildren<GanadoHurtRegion>().OrderBy(z => (((z.GetComponent<Collider>()?.ClosestPoint(source)) ?? z.transform.position) - source).sqrMagnitude).FirstOrDefault();
                region = shield != null ? shield.Region : HitRegion.Body;
            }
            if (IndoorRules.Pool(enemy.Pool)) return Plugin.Instance.IndoorShot(enemy, client, weapon, level,
                Vector3.Distance(source, point) / Mathf.Max(.01f, Plugin.Instance.ModelScale(enemy.NetworkObjectId)), source, direction, point, region, referenceScale);
            // Head and parasite hits are critical except on Garrador. Crawlers and Colmillos are
            // further excluded from the critical flag passed below.
            bool critical = enemy.Pool != GanadoPool.Garrador
                && (region == HitRegion.Head || region == HitRegion.Parasite), crawler = Plugin.Instance.IsCrawler(enemy);
            float distance = Vector3.Distance(source, point) / Mathf.Max(.01f, Plugin.Instance.ModelScale(enemy.NetworkObjectId));
            // Random.Range(0, 256) on ints excludes 256, so each roll is a byte from 0 to 255.
            // Each roll is drawn only when its condition holds and is 0 otherwise.
            int nativeDamage = OriginalWeaponDamage.FactionDamage(enemy.Faction,
                Plugin.Instance.FactionArmor(enemy, region, point, closest.collider?.GetComponent<GanadoHurtRegion>()?.NativePart ?? -1),
                weapon, level, critical && !crawler && enemy.Pool != GanadoPool.Colmillos,
                distance, critical ? (byte)UnityEngine.Random.Range(0, 256) : (byte)0,
                critical && OriginalWeaponDamage.Shotgun(weapon) && distance < 6 ? (byte)UnityEngine.Random.Range(0, 256) : (byte)0,
                critical && OriginalWeaponDamage.NativeWeapon(weapon) == 2 && level >= 6
                    ? (byte)UnityEngine.Random.Range(0, 256) : (byte)0,
                !crawler && Plugin.Instance.IsExposed(enemy), ChainsawRules.IsChainsaw(enemy.Pool));
            // Colmillos and Garrador replace the faction result with their own tables, and
            // crawlers then adjust whatever value is left.
            if (enemy.Pool == GanadoPool.Colmillos)
                nativeDamage = OriginalWeaponDamage.Colmillos(weapon, level, distance,
                    Plugin.Instance.ColmillosExposed(enemy));
            if (enemy.Pool == GanadoPool.Garrador)
                nativeDamage = GarradorWeaponDamage.Damage(weapon, level, distance,
                    Plugin.Instance.GarradorPart(enemy.NetworkObjectId, point, region));
            if (crawler) nativeDamage = PlagaRules.CrawlerDamage(nativeDamage, false);
            var player = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.isPlayerControlled && p.actualClientId == client);
            // The final health is ToHealth(nativeDamage) × referenceScale. Native weapon 14 is
            // reported as 19.
            Plugin.Instance.PrecisionFactionHit(enemy, OriginalWeaponDamage.ToHealth(nativeDamage, HealthMultiplier) * referenceScale,
                player, region, region == HitRegion.Leg && point.y - enemy.transform.position.y < .2f
                * Plugin.Instance.ModelScale(enemy.NetworkObjectId) * 1.84f,
                enemy.Pool == GanadoPool.Colmillos ? ColmillosRules.WeaponKind(OriginalWeaponDamage.NativeWeapon(weapon), distance) : Kind(kind, distance),
                source, OriginalWeaponDamage.NativeWeapon(weapon) is 46 or 48,
                OriginalWeaponDamage.NativeWeapon(weapon) == 14 ? 19 : OriginalWeaponDamage.NativeWeapon(weapon), distance, point);
            return true;
        }
        /// <summary>
        /// Host-only prefix to Director.Melee. If a live centipede or flower snake is clinging to
        /// this player, the original runs instead. When __3 is set, Plugin.Kick gets the first
        /// chance.
        /// </summary>
        public static bool Melee(ulong __0, PlayerControllerB __1, Vector3 __2, bool __3, ref bool __result) {
            if (!Plugin.Instance.IsHost) return true;
            if (RoundManager.Instance.SpawnedEnemies.Any(e => e != null && !e.isEnemyDead && (e is CentipedeAI c && c.clingingToPlayer == __1
                    || e is FlowerSnakeEnemy s && s.clingingToPlayer == __1)))
                return true;
            Vector3 from = Origin(__1);
            if (__3 && Plugin.Instance.Kick(__1, from, __2)) { __result = true; return false; }
            // Sweeps a 0.8-radius sphere 2.2 units along the swing. It takes the nearest live
            // enemy whose closest point is not behind level geometry as seen from the origin.
            RaycastHit closest = Physics.SphereCastAll(from, .8f, __2, 2.2f, -1, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).FirstOrDefault(h => h.collider.GetComponentInParent<EnemyAI>() is EnemyAI enemy && !enemy.isEnemyDead
                    && !Physics.Linecast(from, h.collider.ClosestPoint(from), StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore));
            if (!(closest.collider != null && closest.collider.GetComponentInParent<GanadoEnemy>() is GanadoEnemy enemyAI && Plugin.IsGanado(enemyAI))) return true;
            // A kick that Plugin.Kick did not take but that reaches a Ganado reports false and
            // still skips the original.
            __result = !__3;
            if (!__3 && Plugin.Instance.IndoorKnife(enemyAI, __1)) return false;
            if (!__3) {
                // The knife keeps a shield hit and otherwise hits the body. Sphere-cast hits that
                // start inside a collider report distance 0 and a zero point, so the collider's
                // closest point is used instead.
                Plugin.Instance.PrecisionHit(enemyAI, KnifeScale(__0), __1,
                    closest.collider.GetComponent<GanadoHurtRegion>()?.Region == HitRegion.Shield ? HitRegion.Shield : HitRegion.Body,
                    false, ImpactKind.Bullet, from, false, 16, -1, closest.distance > 0 ? closest.point : closest.collider.ClosestPoint(from));
                Plugin.Instance.DogKnifeGuard(enemyAI);
            }
            return false;
        }
        /// <summary>
        /// Removes the enemy's stagger window from the Director so it cannot be used a second time.
        /// </summary>
        public static void ConsumeWindow(EnemyAI enemy) {
            object director = directorInstance?.GetValue(null);
            if (director != null && nativeWindows?.GetValue(director) is Dictionary<EnemyAI, float> windows)
                windows.Remove(enemy);
        }
        /// <summary>
        /// Postfix to Director.CanKick. A true result stays true only when something is clinging to
        /// the player or a live, non-Ganado enemy within 2.5 m has an unexpired window.
        /// Plugin.CanKick can then force true in any case.
        /// </summary>
        public static void CanKick(object __instance, PlayerControllerB __0, ref bool __result) {
            if (nativeWindows?.GetValue(__instance) is Dictionary<EnemyAI, float> windows && __result) {
                bool hostile = RoundManager.Instance.SpawnedEnemies.Any(e => e != null && !e.isEnemyDead && (e is CentipedeAI c && c.clingingToPlayer == __0
                    || e is FlowerSnakeEnemy s && s.clingingToPlayer == __0));
                bool nativeWindow = windows.Any(w => w.Key != null && !w.Key.isEnemyDead
                    && w.Value > Time.time && Vector3.Distance(w.Key.transform.position, __0.transform.position) < 2.5f
                    && !(w.Key is GanadoEnemy ganado && Plugin.IsGanado(ganado)));
                __result = hostile || nativeWindow;
            }
            if (Plugin.Instance.CanKick(__0)) __result = true;
        }
        /// <summary>
        /// A null type leaves all three indoor APIs null, so the callers fall back to their
        /// scene-based versions.
        /// </summary>
        static void InstallIndoorAPI(Type type) {
            thermalAPI = type == null ? null : AccessTools.Method(type, "ThermalView", new[] { typeof(ulong) });
            lightsAPI = type == null ? null : AccessTools.Method(type, "RealFlashlightBeams", Type.EmptyTypes);
            raysAPI = type == null ? null : AccessTools.Method(type, "RealFlashlightRays", Type.EmptyTypes);
        }
        /// <summary>
        /// Without the companion array, each enabled spot light gives 8 floats: position, forward,
        /// range and the cosine of half its angle. A 60° spot gives cos 30° ≈ 0.866.
        /// </summary>
        public static float[] RealRays() {
            if (raysAPI?.Invoke(null, Array.Empty<object>()) is float[] source) return source;
            var lights = RealLights().Where(l => l != null && l.type == LightType.Spot).ToArray();
            return lights.SelectMany(l => new[] { l.transform.position.x, l.transform.position.y, l.transform.position.z,
                l.transform.forward.x, l.transform.forward.y, l.transform.forward.z, l.range, Mathf.Cos(l.spotAngle * .5f * Mathf.Deg2Rad) }).ToArray();
        }
        /// <summary>
        /// Returns false when the API is missing or does not return true.
        /// </summary>
        public static bool Thermal(ulong client) { return thermalAPI?.Invoke(null, new object[] { client }) is true; }
        /// <summary>
        /// The fallback collects flashlights that are in use and held, with either no battery or
        /// charge above zero. It takes the helmet light or the bulb and keeps only enabled lights.
        /// </summary>
        public static Light[] RealLights() {
            if (lightsAPI?.Invoke(null, Array.Empty<object>()) is Light[] source) return source;
            return UnityEngine.Object.FindObjectsOfType<FlashlightItem>().Where(f => f != null && f.isBeingUsed && f.playerHeldBy != null
                && (f.insertedBattery == null || f.insertedBattery.charge > 0))
                .Select(f => f.usingPlayerHelmetLight ? f.playerHeldBy.helmetLight : f.flashlightBulb).Where(l => l != null && l.enabled).ToArray();
        }
    }
}
