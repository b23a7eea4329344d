/*
 * Gives the host a keyboard shortcut that spawns a test Ganado on outdoor ground in front of the
 * landed ship. Input runs a chain of guards: key chord, a one-second cooldown, host role, ship
 * landed, and the local player outside the factory and free of menus. It then probes nine ground
 * points for a navigable spot, spawns either a Regenerator test or the next faction/weapon pair,
 * and books the enemy into the round's spawn list and power totals. The cooldown and the faction
 * cycle are static state that Clear resets.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RE4Ganados
{
    // F9 with F10 spawns a test Regenerator, and F9 with F11 cycles faction and
    // weapon test Ganados, on the ground in front of the landed ship.
    internal static class IndoorTestShortcut
    {
        /// <summary>
        /// Unscaled time before which another chord is ignored.
        /// </summary>
        private static float ready;
        /// <summary>
        /// Index into FactionTestRules; it advances only after an F11 spawn.
        /// </summary>
        private static int factionTest;
        private static void Notice(string text)
        {
            Plugin.Log("Ganado test: " + text);
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Ganado test", text, false, false, "LC_Tip1");
        }

        public static void Input()
        {
            Keyboard keyboard = Keyboard.current;
            // Needs F9 held plus F10 or F11 held, and at least one of the three pressed this
            // frame, so holding the chord fires once and not every frame.
            if (keyboard == null || !keyboard.f9Key.isPressed ||
                (!keyboard.f10Key.isPressed && !keyboard.f11Key.isPressed) ||
                ((!keyboard.f9Key.wasPressedThisFrame && !keyboard.f10Key.wasPressedThisFrame &&
                  !keyboard.f11Key.wasPressedThisFrame) || Time.unscaledTime < ready))
                return;
            // The cooldown starts before the host and ship checks, so a refused attempt also waits
            // a second.
            ready = Time.unscaledTime + 1f;
            if (Plugin.Instance == null) return;
            if (!Plugin.Instance.IsHost)
            {
                Notice("Only the host can spawn a test Ganado.");
                return;
            }
            StartOfRound ship = StartOfRound.Instance;
            RoundManager rounds = RoundManager.Instance;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (ship == null || rounds == null || ship.inShipPhase || ship.shipIsLeaving ||
                !ship.shipHasLanded)
            {
                Notice("Land the ship before spawning a test Ganado.");
                return;
            }
            if (local == null || !local.isPlayerControlled || local.isPlayerDead || local.isInsideFactory)
            {
                Notice("Use the test shortcut aboard the landed ship or outside.");
                return;
            }
            if (local.inTerminalMenu || local.isTypingChat || local.inSpecialInteractAnimation ||
                (local.quickMenuManager?.isMenuOpen ?? false))
            {
                Notice("Close menus and finish the current interaction first.");
                return;
            }
            Transform door = ship.shipDoorNode;
            Transform center = ship.middleOfShipNode;
            if (door == null || center == null)
            {
                Notice("Ship placement markers are not ready yet.");
                return;
            }
            Vector3 forward = door.position - center.position;
            forward.y = 0f;
            // If door and center are under 0.1 units apart horizontally, the door's own facing is
            // used so that Normalize has a usable direction.
            if (forward.sqrMagnitude < .01f) forward = door.forward;
            forward.Normalize();
            // Cross(up, forward) points to the right of forward, so lateral -2 probes to the left.
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            GanadoPool directPool =
                keyboard.f11Key.isPressed ? GanadoPool.Night : GanadoPool.Regenerator;
            // Probes distances 6, 8 and 10, each at the centre, then left, then right; the first
            // point that has ground below an 8-unit-high ray, navmesh within 2 units, lies at
            // least 3 units ahead of the door and sits outside the ship bounds wins.
            foreach (float distance in new[] { 6f, 8f, 10f })
                foreach (float lateral in new[] { 0f, -2f, 2f })
                    if (Physics.Raycast(door.position + forward * distance + side * lateral + Vector3.up * 8f,
                            Vector3.down, out RaycastHit hit, 50f, ship.collidersAndRoomMaskAndDefault,
                            QueryTriggerInteraction.Ignore) &&
                        NavMesh.SamplePosition(hit.point, out NavMeshHit navigation, 2f, NavMesh.AllAreas) &&
                        Vector3.Dot(navigation.position - door.position, forward) >= 3f &&
                        (ship.shipBounds == null || !ship.shipBounds.bounds.Contains(navigation.position)))
                    {
                        var selected = FactionTestRules.At(factionTest);
                        // Yaw from -forward turns the spawned enemy to face back toward the ship.
                        GanadoEnemy enemy = directPool == GanadoPool.Regenerator
                            ? GanadoPrefab.SpawnRegeneratorTest(
                                navigation.position,
                                Quaternion.LookRotation(-forward).eulerAngles.y,
                                true)
                            : GanadoPrefab.SpawnFactionTest(
                                navigation.position,
                                Quaternion.LookRotation(-forward).eulerAngles.y,
                                selected.Item1,
                                selected.Item2);
                        // Regenerator tests (F10) are flagged as indoor tests, while faction tests
                        // (F11) are not.
                        enemy.IndoorTest = directPool != GanadoPool.Night;
                        rounds.SpawnedEnemies.Add(enemy);
                        // Adds the spawn to both power totals and to its pool's spawn count, as a
                        // regular spawn would be counted.
                        rounds.currentEnemyPower += enemy.enemyType.PowerLevel;
                        rounds.currentEnemyPowerNoDeaths += enemy.enemyType.PowerLevel;
                        GanadoPrefab.TypeFor(directPool).numberSpawned++;
                        // Read before the index advances, so the label names the pair that was
                        // actually spawned.
                        var chosen = FactionTestRules.At(factionTest);
                        string label = directPool == GanadoPool.Regenerator
                            ? "Iron Maiden"
                            : chosen.Item1 + " / " + chosen.Item2;
                        // The cycle wraps with the modulo, so after the last rule the next F11
                        // spawn uses rule 0 again.
                        if (directPool == GanadoPool.Night)
                            factionTest = (factionTest + 1) % FactionTestRules.Count;
                        Notice("Spawned test " + label +
                               " outside the ship (indoor affinity retained).");
                        return;
                    }
            Notice("No grounded outdoor navigation space found in front of the ship.");
        }

        /// <summary>
        /// Clears the cooldown and restarts the faction cycle from its first rule.
        /// </summary>
        public static void Clear()
        {
            ready = 0f;
            factionTest = 0;
        }
    }
}
