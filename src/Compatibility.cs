/*
 * Harmony postfixes forward each StartOfRound update, and the owned player's LateUpdate, to
 * LoopBridge's frame hooks.
 */
namespace RE4Ganados;

using HarmonyLib;
using GameNetcodeStuff;

[HarmonyPatch(typeof(StartOfRound),"Update")]public static class GanadoRoundFrame { static void Postfix()=>LoopBridge.GameUpdate(); }
[HarmonyPatch(typeof(PlayerControllerB),"LateUpdate")]
public static class GanadoPlayerFrame { static void Postfix(PlayerControllerB __instance){if(__instance.IsOwner)LoopBridge.GameLateUpdate();} }
