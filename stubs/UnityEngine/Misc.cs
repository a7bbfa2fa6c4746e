// Plain stand-in for the Unity engine API, written for this project (not Unity's code).
// Time, application flags, key codes, logging, and the host-side frame driver.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Application
    {
        // This stand-in runs as a player with rendering, never in batch mode.
        public static bool isBatchMode => false;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Out.WriteLine("[Unity error] " + Text(message));

        public static void LogException(Exception exception) =>
            Console.Out.WriteLine("[Unity error] " + (exception == null ? "Null" : exception.GetType().FullName + ": " + exception.Message));

        private static string Text(object message) => message?.ToString() ?? "Null";
    }

    // Not part of the engine's API: the host program of this project drives frames through this.
    public static class EngineLoop
    {
        // Advances time, runs Update on every awoken, enabled, active behaviour not flagged for
        // destruction (snapshot taken at the start, creation order), then flushes destroys.
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount += 1;
            Time.unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            foreach (Component c in Scene.Components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed && mb.enabled && !FlaggedForDestroy(mb)
                    && mb.gameObject.activeInHierarchy)
                    Messages.Send(mb, "Update");
            }
            Flush();
        }

        // Applies pending destroys now: OnDestroy on awoken behaviours, then removal from the scene.
        public static void Flush() => Scene.Flush();

        // Destroys every root object not kept by DontDestroyOnLoad, then flushes.
        public static void Clear()
        {
            foreach (GameObject go in Scene.GameObjects.ToArray())
                if (!go.destroyed && (object)go.transform.parentValue == null && !go.keepOnClear) Object.Destroy(go);
            Flush();
        }

        private static bool FlaggedForDestroy(Component c)
        {
            if (c.destroyPending) return true;
            for (Transform t = c.transform; (object)t != null; t = t.parentValue)
                if (t.gameObject.destroyPending) return true;
            return false;
        }
    }
}
