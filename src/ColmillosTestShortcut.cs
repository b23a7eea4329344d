/*
 * The F9+F12 chord runs the same cooldown, host, ship and player checks and the same nine-point
 * search in front of the door. The only difference is that every success spawns two Colmillos side
 * by side facing the ship. Each spawn is registered with the round manager and charged to the
 * outdoor power and spawn counts. Clear resets the counter and the cooldown.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace RE4Ganados;

/// <summary>Host-only F9+F12 shortcut that spawns two Colmillos in front of
/// the landed ship.</summary>
internal static class ColmillosTestShortcut
{
    /// <summary>
    /// Counts successful spawns since the last Clear.
    /// </summary>
    static int nextForm;
    static float ready;

    static void Notice(string text)
    {
        Plugin.Log("Ganado test: " + text);
        if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("Ganado test", text, false, false, "LC_Tip1");
    }

    public static void Input()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.f9Key.isPressed || !keyboard.f12Key.isPressed
            || (!keyboard.f9Key.wasPressedThisFrame && !keyboard.f12Key.wasPressedThisFrame)
            || Time.unscaledTime < ready) return;
        // The cooldown starts before validation, so refused presses also wait one second.
        ready = Time.unscaledTime + 1f;

        if (Plugin.Instance == null) return;
        if (!Plugin.Instance.IsHost) { Notice("Only the host can spawn test Colmillos."); return; }

        var start = StartOfRound.Instance;
        var rounds = RoundManager.Instance;
        var local = GameNetworkManager.Instance?.localPlayerController;
        if (start == null || rounds == null || start.inShipPhase || start.shipIsLeaving || !start.shipHasLanded)
        { Notice("Land the ship before spawning a test Ganado."); return; }
        if (local == null || !local.isPlayerControlled || local.isPlayerDead || local.isInsideFactory)
        { Notice("Use the test shortcut aboard the landed ship or outside."); return; }
        if (local.inTerminalMenu || local.isTypingChat || local.inSpecialInteractAnimation || local.quickMenuManager?.isMenuOpen == true)
        { Notice("Close menus and finish the current interaction first."); return; }

        var door = start.shipDoorNode;
        var middle = start.middleOfShipNode;
        if (door == null || middle == null) { Notice("Ship placement markers are not ready yet."); return; }

        var outward = door.position - middle.position;
        outward.y = 0;
        // This guards against a zero vector when the door and middle markers sit almost on top of
        // each other horizontally.
        if (outward.sqrMagnitude < .01f) outward = door.forward;
        outward.Normalize();
        var side = Vector3.Cross(Vector3.up, outward);
        // With pair true, a candidate passes only if a second NavMesh point exists 2 m along side.
        bool pair = true;

        foreach (var distance in new[] { 6f, 8f, 10f })
        foreach (var lateral in new[] { 0f, -2f, 2f })
        {
            var seed = door.position + outward * distance + side * lateral + Vector3.up * 8f;
            // Rejects a missed ground ray, no NavMesh within 2 m of the hit, a point under 3 m
            // beyond the door, or a point inside the ship bounds.
            if (!Physics.Raycast(seed, Vector3.down, out var hit, 50, start.collidersAndRoomMaskAndDefault,
                    QueryTriggerInteraction.Ignore)
                || !NavMesh.SamplePosition(hit.point, out var onNavMesh, 2, NavMesh.AllAreas)
                || Vector3.Dot(onNavMesh.position - door.position, outward) < 3f
                || start.shipBounds != null && start.shipBounds.bounds.Contains(onNavMesh.position)) continue;
            var second = onNavMesh.position;
            NavMeshHit onSecondPath = default;
            if (pair && !NavMesh.SamplePosition(onNavMesh.position + side * 2f, out onSecondPath, 2, NavMesh.AllAreas)) continue;
            if (pair) second = onSecondPath.position;

            // i tells the two identical forms apart. The first goes to the snapped point, the
            // second to the side point.
            int i = 0;
            foreach (var form in pair ? new[] { GanadoPool.Colmillos, GanadoPool.Colmillos } : new[] { GanadoPool.Salvador })
            {
                var where = i++ == 0 ? onNavMesh.position : second;
                // The yaw of LookRotation(-outward) turns each Colmillo toward the ship.
                var enemy = GanadoPrefab.Spawn(where, Quaternion.LookRotation(-outward).eulerAngles.y, form).GetComponent<GanadoEnemy>();
                rounds.SpawnedEnemies.Add(enemy);
                rounds.currentOutsideEnemyPower += enemy.enemyType.PowerLevel;
                rounds.currentOutsideEnemyPowerNoDeaths += enemy.enemyType.PowerLevel;
                // Both increments land on the Colmillos type, adding two per press.
                GanadoPrefab.TypeFor(form == GanadoPool.BellaSecond ? GanadoPool.Bella : form).numberSpawned++;
            }
            nextForm++;
            Notice("Spawned two Colmillos outside the ship.");
            return;
        }

        // Reached only after all nine candidates fail.
        Notice("No grounded outdoor navigation space found in front of the ship.");
    }

    public static void Clear()
    {
        nextForm = 0;
        ready = 0;
    }
}
