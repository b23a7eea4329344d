using UnityEngine;

namespace RE4Ganados;

internal static class ShipSanctuary
{
    /// <summary>
    /// With no round instance or no inner-room bounds, only the hangar flag can return true.
    /// </summary>
    public static bool Contains(GameNetcodeStuff.PlayerControllerB player)
    {
        if (player.isInHangarShipRoom) return true;

        // Otherwise test the ship's inner-room bounds half a metre above the
        // player's feet.
        var bounds = StartOfRound.Instance?.shipInnerRoomBounds;
        return bounds != null && bounds.bounds.Contains(player.transform.position + Vector3.up * .5f);
    }
}
