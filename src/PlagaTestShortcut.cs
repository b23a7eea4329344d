/*
 * Gives the host an F9+F10 shortcut that spawns a Ganado in front of the landed ship that is set
 * to drop a Plaga form on defeat. It runs the same cooldown, host, ship, player and menu guards
 * and the same nine-point ground search as IndoorTestShortcut.Input. Each spawn uses the next of
 * three forms, so repeated presses cycle through them. The cycle position and the cooldown are
 * static, and Clear resets both.
 */
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RE4Ganados
{
    // F9 with F10 spawns a Ganado in front of the landed ship with a guaranteed
    // Plaga on defeat, cycling through the Plaga forms.
    internal static class PlagaTestShortcut
    {
        /// <summary>
        /// Position in the form cycle; it stays within 0..2.
        /// </summary>
        private static int nextForm;
        private static float ready;
        private static void Notice(string text)
        {
            Plugin.Log("Ganado test: " + text);
            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Ganado test", text, false, false, "LC_Tip1");
        }

        public static void Input()
        {
            Keyboard keyboard = Keyboard.current;
            // Both keys must be held, and one of them must be pressed this frame, so a held chord
            // spawns once.
            if (keyboard == null || !keyboard.f9Key.isPressed ||
                !keyboard.f10Key.isPressed ||
                ((!keyboard.f9Key.wasPressedThisFrame && !keyboard.f10Key.wasPressedThisFrame) ||
                 Time.unscaledTime < ready))
                return;
            // Set before the remaining checks, so a refused attempt still blocks the shortcut for
            // one second.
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
            if (forward.sqrMagnitude < .01f) forward = door.forward;
            forward.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            // Tries 6, 8 and 10 units ahead of the door, each centred and then 2 units to either
            // side, and keeps the first grounded navmesh point that lies at least 3 units in front
            // and outside the ship bounds.
            foreach (float distance in new[] { 6f, 8f, 10f })
                foreach (float lateral in new[] { 0f, -2f, 2f })
                    if (Physics.Raycast(door.position + forward * distance + side * lateral + Vector3.up * 8f,
                            Vector3.down, out RaycastHit hit, 50f, ship.collidersAndRoomMaskAndDefault,
                            QueryTriggerInteraction.Ignore) &&
                        NavMesh.SamplePosition(hit.point, out NavMeshHit navigation, 2f, NavMesh.AllAreas) &&
                        Vector3.Dot(navigation.position - door.position, forward) >= 3f &&
                        (ship.shipBounds == null || !ship.shipBounds.bounds.Contains(navigation.position)))
                    {
                        // Maps the cycle 0, 1, 2 to PlagaForm values 1, 2, 3, so value 0 is never
                        // chosen.
                        PlagaForm form = (PlagaForm)(1 + nextForm % 3);
                        GanadoEnemy enemy = GanadoPrefab.SpawnTest(
                            navigation.position,
                            Quaternion.LookRotation(-forward).eulerAngles.y, form);
                        // The enemy is only added to the spawn list; unlike the faction shortcut,
                        // no power total or spawn count is changed here.
                        rounds.SpawnedEnemies.Add(enemy);
                        // Advances only after a successful spawn, so a failed search retries the
                        // same form.
                        nextForm = (nextForm + 1) % 3;
                        Plugin.Log("Temporary Ganado spawned in front of ship; guaranteed " + form +
                                   " Plaga on defeat (daylight and chance/cap bypassed).");
                        Notice("Spawned outside the ship: guaranteed " + form + " Plaga on defeat.");
                        return;
                    }
            Notice("No grounded outdoor navigation space found in front of the ship.");
        }

        public static void Clear()
        {
            // The next spawn after a reset uses form value 1 again.
            nextForm = 0;
            ready = 0f;
        }
    }
}
