// Stand-in for the engine's player loop, time, input and log. Engine.RunFrame and Engine.Reset
// are the stand-in's own calls, through which the game's part runs frames and clears the state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Sends the engine's messages: the behaviours' own methods, found by reflection.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<string, MethodInfo> _cache = new Dictionary<string, MethodInfo>();

        public static void Send(Component target, string message)
        {
            string key = target.GetType().FullName + "." + message;
            MethodInfo method;
            if (!_cache.TryGetValue(key, out method))
            {
                for (Type t = target.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                _cache[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError(ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString());
            }
        }
    }

    public static class Engine
    {
        /// <summary>
        /// Runs one frame: Start, Update, LateUpdate, OnPreRender for each enabled camera's
        /// object, OnGUI, then the destroys.
        /// </summary>
        public static void RunFrame(float step = 1f / 60f)
        {
            Object.FlushDestroys();
            Time.unscaledDeltaTime = step;
            Time.unscaledTime += step;
            AsyncGPUReadback.CompletePending();

            foreach (MonoBehaviour b in Active())
            {
                if (b.Started || !b.isActiveAndEnabled) continue;
                b.Started = true;
                // A Start that returns an IEnumerator is invoked here but never run as a
                // coroutine, unlike Unity, which starts it as one.
                Messages.Send(b, "Start");
            }
            Send("Update");
            Send("LateUpdate");
            foreach (Camera cam in Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).ToList())
            {
                foreach (MonoBehaviour b in cam.gameObject.Components.OfType<MonoBehaviour>())
                {
                    if (b.isActiveAndEnabled) Messages.Send(b, "OnPreRender");
                }
            }
            GUI.BeginFrame();
            // OnGUI runs once per frame here, whereas Unity calls it at least twice per frame, for
            // the layout and repaint events.
            Send("OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
            Object.FlushDestroys();
        }

        /// <summary>
        /// Destroys every live object and clears the static state, so a test starts from an
        /// empty game.
        /// </summary>
        public static void Reset()
        {
            Object.FlushDestroys();
            foreach (Object obj in Object.Live.ToList())
            {
                if (!obj.IsDestroyed) Object.Destroy(obj);
            }
            Object.FlushDestroys();
            Object.Live.Clear();
            Time.unscaledTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Input.Clear();
            GUI.Clear();
            AsyncGPUReadback.Clear();
            RenderTexture.active = null;
            Screen.width = 1920;
            Screen.height = 1080;
        }

        private static List<MonoBehaviour> Active()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in Active())
            {
                if (b.isActiveAndEnabled) Messages.Send(b, message);
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0,
        F8 = 289,
        RightAlt = 307,
        LeftAlt = 308
    }

    /// <summary>
    /// The game's part holds keys with Hold and Release, and presses one for the next frame
    /// with Press.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key)
        {
            return _held.Contains(key) || _pressed.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return _pressed.Contains(key);
        }

        public static void Hold(KeyCode key)
        {
            _held.Add(key);
        }

        public static void Release(KeyCode key)
        {
            _held.Remove(key);
        }

        public static void Press(KeyCode key)
        {
            _pressed.Add(key);
        }

        internal static void EndFrame()
        {
            _pressed.Clear();
        }

        internal static void Clear()
        {
            _held.Clear();
            _pressed.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 that the game's part may set, whereas in Unity these are read-only
        /// and give the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// Writes to standard output, which stands for the game's log.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[WRN] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[ERR] " + message);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here, whereas in Unity it depends on the graphics device.
        /// </summary>
        public static bool supportsAsyncGPUReadback { get { return true; } }

        /// <summary>
        /// Every format counts as supported here, whereas Unity asks the graphics device.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format)
        {
            return true;
        }
    }
}
