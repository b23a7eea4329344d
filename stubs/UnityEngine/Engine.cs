// Stand-in for Unity's frame loop (Time, Application, PlayerLoop, render and scene events): one static loop run by Engine.Frame with a fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.LowLevel;
namespace UnityEngine
{
    public static class Engine
    {
        public static float Step = 1f / 30f;
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<(float at, Object target)> delayed = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        public static void Frame()
        {
            Time.frameCount++; Time.deltaTime = Step; Time.timeAsDouble += Step; Time.realtimeSinceStartupAsDouble += Step;
            Time.time = (float)Time.timeAsDouble; Time.unscaledTime = Time.time;
            behaviours.RemoveAll(b => b.destroyed);
            foreach (var b in Running()) if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (var b in Running()) if (b.started) Send(b, "Update");
            RunPhase(typeof(PlayerLoop.Update));
            foreach (var agent in Object.FindObjectsOfType<AI.NavMeshAgent>()) if (agent.isActiveAndEnabled) agent.Step(Step);
            foreach (var b in Running()) if (b.started) Send(b, "LateUpdate");
            RunPhase(typeof(PlayerLoop.PreLateUpdate));
            Rendering.RenderPipelineManager.Render(Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray());
            foreach (var d in delayed.Where(d => d.at <= Time.time).ToArray()) { delayed.Remove(d); Object.DestroyNow(d.target); }
            InputSystem.Keyboard.current.EndFrame();
        }
        static IEnumerable<MonoBehaviour> Running() => behaviours.ToArray().Where(b => !b.destroyed && b.awoken && b.enabled && b.gameObject.activeInHierarchy);
        static void RunPhase(Type phase)
        {
            static PlayerLoopSystem? Find(PlayerLoopSystem s, Type t) => s.type == t ? s : s.subSystemList?.Select(c => Find(c, t)).FirstOrDefault(f => f != null);
            static void Run(PlayerLoopSystem s) { Guard(() => s.updateDelegate?.Invoke()); foreach (var c in s.subSystemList ?? []) Run(c); }
            if (Find(LowLevel.PlayerLoop.current, phase) is { } node) Run(node);
        }
        // Unity logs an exception thrown by a script callback and goes on with the frame.
        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Console.Error.WriteLine((e is TargetInvocationException { InnerException: { } inner } ? inner : e).ToString()); }
        }
        // Unity's messages: a parameterless method of that name, of any access, found on the class or its bases.
        internal static void Send(Object target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method != null) Guard(() => method.Invoke(target, null));
        }

        // Leaves play mode as the editor does: isPlaying is false while every object is destroyed; then time, physics and navigation start over.
        public static void Reset()
        {
            Application.isPlaying = false;
            try
            {
                foreach (var o in Object.all.Values.ToArray()) if (o is GameObject { transform.parent: null } g) Object.DestroyNow(g);
                foreach (var o in Object.all.Values.ToArray()) Object.DestroyNow(o);
            }
            finally { Application.isPlaying = true; }
            behaviours.Clear(); delayed.Clear(); Physics.Clear(); AI.NavMesh.Clear(); LowLevel.PlayerLoop.current = LowLevel.PlayerLoop.Default();
            Time.frameCount = 0; Time.time = Time.unscaledTime = Time.deltaTime = 0; Time.timeAsDouble = Time.realtimeSinceStartupAsDouble = 0;
            InputSystem.Keyboard.current.ReleaseAll();
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float unscaledTime { get; internal set; }
        internal static float delta;
        public static float deltaTime { get => frameCount == 0 ? Engine.Step : delta; internal set => delta = value; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; } = true;
        public static event Action quitting;
        /// <summary>
        /// Quit only raises quitting here and the loop goes on, whereas a Unity player closes the
        /// application afterwards.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update { }
    public struct PreLateUpdate { }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        internal static PlayerLoopSystem current = Default();
        /// <summary>
        /// The default loop here has just an Update and a PreLateUpdate node with no systems of
        /// their own, unlike Unity's default loop, which holds many engine systems.
        /// </summary>
        internal static PlayerLoopSystem Default() => new() { subSystemList = [new() { type = typeof(UnityEngine.PlayerLoop.Update) }, new() { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate) }] };
        // Unity hands out and keeps copies, so editing a returned loop changes nothing until SetPlayerLoop.
        static PlayerLoopSystem Copy(PlayerLoopSystem s) => new() { type = s.type, updateDelegate = s.updateDelegate, subSystemList = s.subSystemList?.Select(Copy).ToArray() };
        public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera[]> beginFrameRendering;
        internal static void Render(Camera[] cameras) => Engine.Guard(() => beginFrameRendering?.Invoke(new ScriptableRenderContext(), cameras));
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public struct Scene { public string name { get; internal set; } }
    public static class SceneManager
    {
        public static event Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // A single load destroys every root object not kept by DontDestroyOnLoad; then sceneLoaded is raised.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Objects are destroyed and sceneLoaded is raised at once here, and no scene content
            // is loaded, whereas Unity's LoadScene loads the scene's objects and finishes in the
            // next frame.
            if (mode == LoadSceneMode.Single)
                foreach (var g in Object.all.Values.OfType<GameObject>().Where(g => g.transform.parent == null && !g.persistent).ToArray()) Object.DestroyNow(g);
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}
