/*
 * Keeps a cache of ladder interact triggers, bends a rig's limbs clear of geometry during ladder
 * states, and feeds two tick delegates from Unity's frame. Harmony patches add ladder triggers to
 * LadderCache when they enable or start and remove them on destroy. LadderCache.All rebuilds its
 * array only after a change. LoopBridge inserts marker systems into the Update and PreLateUpdate
 * phases of the player loop and re-checks them on every scene load. HDRP frame rendering and the
 * public game hooks also call the same Pulse, so each source that fires invokes the stored
 * delegates.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using PlayerLoopSystem = UnityEngine.LowLevel.PlayerLoopSystem;

namespace RE4Ganados
{
    /// <summary>
    /// OnEnable and Start both call Track; the HashSet ignores the second add, so a trigger is
    /// stored once and dirty is not set again.
    /// </summary>
    [HarmonyPatch(typeof(InteractTrigger),"OnEnable")]
    static class LadderEnabled {
        [HarmonyPostfix] static void After(InteractTrigger __instance)=>LadderCache.Track(__instance);
    }

    [HarmonyPatch(typeof(InteractTrigger),"Start")]
    static class LadderStarted {
        [HarmonyPostfix] static void After(InteractTrigger __instance)=>LadderCache.Track(__instance);
    }

    [HarmonyPatch(typeof(InteractTrigger),"OnDestroy")]
    static class LadderDestroyed {
        /// <summary>
        /// A prefix runs before the original OnDestroy, so the trigger leaves the cache before its
        /// own teardown code runs.
        /// </summary>
        [HarmonyPrefix] static void Before(InteractTrigger __instance)=>LadderCache.Forget(__instance);
    }

    static class LadderCache {
        /// <summary>
        /// entries is the authoritative set; snapshot is the array handed to callers, and dirty
        /// marks it stale after any add or remove.
        /// </summary>
        static readonly HashSet<InteractTrigger> entries=new HashSet<InteractTrigger>();
        static InteractTrigger[] snapshot=Array.Empty<InteractTrigger>();
        static bool dirty;
        public static void Track(InteractTrigger trigger){
            // Only non-null triggers with isLadder set are kept, and dirty is set only when Add
            // actually inserts.
            if(trigger!=null&&trigger.isLadder&&entries.Add(trigger))dirty=true;
        }
        public static void Forget(InteractTrigger trigger){if(entries.Remove(trigger))dirty=true;}
        /// <summary>
        /// FindObjectsOfType returns active objects only by default; each result goes through
        /// Track, so non-ladders are filtered the same way.
        /// </summary>
        public static void Seed(){foreach(var trigger in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())Track(trigger);}
        public static InteractTrigger[] All(){
            // Unity's overloaded == treats destroyed objects as null, so RemoveWhere drops them
            // before copying. Callers share one array instance until the next change, so they must
            // not write into it.
            if(dirty){entries.RemoveWhere(trigger=>trigger==null);snapshot=entries.ToArray();dirty=false;}
            return snapshot;
        }
    }

    static class LadderPoseClearance {
        /// <summary>
        /// Each limb below is a chain of three bone indices passed to rig.Bone: proximal, middle,
        /// distal.
        /// </summary>
        const int LeftShoulder=7,LeftElbow=8,LeftHand=10,RightShoulder=13,RightElbow=14,RightHand=16,
            LeftHip=18,LeftKnee=19,LeftFoot=20,RightHip=22,RightKnee=23,RightFoot=24;
        public static void Apply(Re4Rig rig,GanadoState state)
        {
            // Only the three ladder states are adjusted; in any other state the pose is left as
            // animated.
            if(state!=GanadoState.LadderMount&&state!=GanadoState.LadderClimb&&state!=GanadoState.LadderTop)return;
            if(StartOfRound.Instance==null)return;
            int mask=StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            foreach(var limb in new[]{(LeftShoulder,LeftElbow,LeftHand),(RightShoulder,RightElbow,RightHand),
                (LeftHip,LeftKnee,LeftFoot),(RightHip,RightKnee,RightFoot)})
            {
                var proximal=rig.Bone(limb.Item1);var middle=rig.Bone(limb.Item2);var distal=rig.Bone(limb.Item3);
                if(proximal==null||middle==null||distal==null)continue;
                var direction=distal.position-proximal.position;var length=direction.magnitude;
                // A sphere of radius 0.025 is cast from the proximal bone toward the distal bone
                // over the straight chord. Chords shorter than 1 mm are skipped, which also avoids
                // dividing by zero. Limbs whose cast hits nothing are left alone.
                if(length<.001f||!Physics.SphereCast(proximal.position,.025f,direction/length,out var hit,length,mask,QueryTriggerInteraction.Ignore))continue;
                // The target stops 0.015 short of the hit but at least 0.02 from the proximal
                // bone. A hit at 0.3 gives a target 0.285 along the chord; a hit at 0.01 gives
                // 0.02.
                var safeDistal=proximal.position+direction/length*Mathf.Max(.02f,hit.distance-.015f);
                // The middle bone's current position is the pole. The distal rotation is saved
                // here and written back after the solve, so the end bone keeps its pre-solve
                // orientation.
                var pole=middle.position;var rotation=distal.rotation;
                Re4Rig.SolveLimb(proximal,middle,distal,safeDistal,pole);
                distal.rotation=rotation;
            }
        }
    }

    public static class LoopBridge {
        /// <summary>
        /// update and late hold the delegates from Install. subscribed guards the event hookups.
        /// observed makes only the first pulse log. error makes only the first exception log; later
        /// ones are caught silently.
        /// </summary>
        static Action update,late;static bool subscribed,observed,error;
        /// <summary>
        /// Install can be called again to swap the delegates; the scene and render events are only
        /// subscribed once.
        /// </summary>
        public static void Install(Action tick,Action lateTick) {
            update=tick;late=lateTick;
            if(!subscribed){
                SceneManager.sceneLoaded+=SceneLoaded;
                RenderPipelineManager.beginFrameRendering+=RenderFrame;
                subscribed=true;
            }
            EnsureInstalled();
        }
        static bool Contains(PlayerLoopSystem node,System.Type marker)=>node.type==marker||
            (node.subSystemList?.Any(n=>Contains(n,marker))??false);
        /// <summary>
        /// PlayerLoopSystem is a struct, so recursion goes by ref into the array element to write
        /// the change back in place. The marker is appended as the last child of the first node
        /// whose type matches phase, and true stops the search.
        /// </summary>
        static bool Insert(ref PlayerLoopSystem node,System.Type phase,System.Type marker,
            PlayerLoopSystem.UpdateFunction callback)
        {
            if(node.type==phase){
                var children=(node.subSystemList??Array.Empty<PlayerLoopSystem>()).ToList();
                children.Add(new PlayerLoopSystem{type=marker,updateDelegate=callback});
                node.subSystemList=children.ToArray();return true;
            }
            if(node.subSystemList!=null)for(int i=0;i<node.subSystemList.Length;i++)
                if(Insert(ref node.subSystemList[i],phase,marker,callback))return true;
            return false;
        }
        /// <summary>
        /// The loop is set only when a marker is missing. It is then read back, and an exception is
        /// thrown if Unity does not report both markers.
        /// </summary>
        static void EnsureInstalled() {
            var current=PlayerLoop.GetCurrentPlayerLoop();
            bool missing=!Contains(current,typeof(UpdateMarker))||!Contains(current,typeof(LateMarker));
            // WithCallbacks runs even when nothing is missing; it then returns the loop unchanged,
            // since each insert is skipped when its marker is present.
            current=WithCallbacks(current);
            if(missing)PlayerLoop.SetPlayerLoop(current);
            var verified=PlayerLoop.GetCurrentPlayerLoop();
            if(!Contains(verified,typeof(UpdateMarker))||!Contains(verified,typeof(LateMarker)))
                throw new InvalidOperationException("Unity did not retain RE4 loop registration");
            if(missing) Plugin.Log("Verified RE4 callbacks in Unity PlayerLoop; awaiting an actual frame.");
        }
        static PlayerLoopSystem WithCallbacks(PlayerLoopSystem loop)
        {
            // Each marker is inserted only if absent, so repeated calls never duplicate it. A
            // missing phase throws instead of silently skipping the callback.
            if(!Contains(loop,typeof(UpdateMarker))&&!Insert(ref loop,typeof(UnityEngine.PlayerLoop.Update),
                typeof(UpdateMarker),UpdatePulse))throw new InvalidOperationException("Unity Update phase not found");
            if(!Contains(loop,typeof(LateMarker))&&!Insert(ref loop,typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                typeof(LateMarker),LatePulse))throw new InvalidOperationException("Unity PreLateUpdate phase not found");
            return loop;
        }
        /// <summary>
        /// The try/catch keeps a failing delegate from throwing into Unity's loop or event. The
        /// null-conditional invoke makes pulses after Dispose do nothing.
        /// </summary>
        static void Pulse(string source,bool isLate){
            try {
                if(!observed) {
                    observed=true;
                    Plugin.Log("Engine callback observed: "+source+" at frame "+Time.frameCount);
                }
                if(isLate)late?.Invoke();else update?.Invoke();
            } catch(Exception ex){ if(!error){error=true;Plugin.Error(ex);} }
        }
        /// <summary>
        /// Public entry points let other code forward its own Update and LateUpdate into the same
        /// delegates.
        /// </summary>
        public static void GameUpdate() => Pulse("native round Update",false);
        public static void GameLateUpdate() => Pulse("native player LateUpdate",true);
        static void UpdatePulse() => Pulse("PlayerLoop.Update",false);
        static void LatePulse() => Pulse("PlayerLoop.PreLateUpdate",true);
        /// <summary>
        /// One render callback runs the update delegate and then the late delegate, in that order.
        /// </summary>
        static void RenderFrame(ScriptableRenderContext context,Camera[] cameras)
        {
            Pulse("HDRP.beginFrameRendering",false);
            Pulse("HDRP.beginFrameRendering",true);
        }
        static void SceneLoaded(Scene scene,LoadSceneMode mode)
        {
            // Every scene load re-runs EnsureInstalled, which re-adds the markers if the current
            // loop lacks them.
            Plugin.Log("RE4 observed scene load; checking frame registration.");EnsureInstalled();
        }
        /// <summary>
        /// Marker children are filtered out at each level, and then each remaining child is
        /// searched recursively.
        /// </summary>
        static void Remove(ref PlayerLoopSystem node){
            if(node.subSystemList==null)return;
            node.subSystemList=node.subSystemList.Where(n=>n.type!=typeof(UpdateMarker)&&
                n.type!=typeof(LateMarker)).ToArray();
            for(int i=0;i<node.subSystemList.Length;i++)Remove(ref node.subSystemList[i]);
        }
        /// <summary>
        /// Unsubscribes, strips both markers from the live loop and clears the delegates;
        /// subscribed resets so a later Install hooks the events again.
        /// </summary>
        public static void Dispose(){
            if(subscribed){SceneManager.sceneLoaded-=SceneLoaded;RenderPipelineManager.beginFrameRendering-=RenderFrame;subscribed=false;}
            var loop=PlayerLoop.GetCurrentPlayerLoop();Remove(ref loop);PlayerLoop.SetPlayerLoop(loop);
            update=null;late=null;
        }
        /// <summary>
        /// Empty types used only as identity tags for locating the inserted systems.
        /// </summary>
        sealed class UpdateMarker{}sealed class LateMarker{}
    }
}
