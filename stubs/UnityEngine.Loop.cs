// Stand-in for the Unity player loop and its input: Time, Input, Cursor, Screen, Event, and the Engine class
// (stand-in only API) through which a host runs frames: Update, LateUpdate, then OnGUI per queued event and
// for Repaint. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, PageUp, PageDown, Home, End, KeypadEnter,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2
    }
    public enum CursorLockMode { None, Locked, Confined }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class SystemInfo
    {
        public static bool supportsAsyncGPUReadback => true;
    }

    public sealed class Event
    {
        Vector2 screenMouse;
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        // In GUI coordinates of the current group, as the engine reports it; set in screen coordinates.
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = value; }
        public void Use() => type = EventType.Used;
    }

    // Stand-in only API: how a host plays the engine's part.
    public static class Engine
    {
        internal static readonly List<Action> pendingReadbacks = new List<Action>();
        static readonly List<Event> queued = new List<Event>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>What the last Repaint pass drew: labels, buttons and textures with their screen rects.</summary>
        public static readonly List<Drawn> Drawn = new List<Drawn>();
        static readonly Dictionary<Type, int> order = new Dictionary<Type, int>();

        /// <summary>A key pressed before the next frame: Input.GetKeyDown sees it, and OnGUI gets its KeyDown.</summary>
        public static void Press(KeyCode key)
        {
            pressed.Add(key);
            Queue(new Event { type = EventType.KeyDown, keyCode = key });
        }

        static Vector2 mouse;

        public static void Queue(Event e)
        {
            if (e.type != EventType.KeyDown) mouse = e.mousePosition;
            queued.Add(e);
        }

        /// <summary>Destroys every object, kept-on-load ones too, and starts a new scene: a fresh world.</summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.all.ToArray())
                if (go && go.transform.parent == null) Object.Destroy(go);
            SceneManagement.SceneManager.LoadNewScene();
            queued.Clear();
            pressed.Clear();
            pendingReadbacks.Clear();
            Drawn.Clear();
        }

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (Action readback in pendingReadbacks.ToArray()) readback();
            pendingReadbacks.Clear();
            Input.down.Clear();
            Input.down.UnionWith(pressed);
            pressed.Clear();
            Send("Update");
            Send("LateUpdate");
            Event[] events = queued.ToArray();
            queued.Clear();
            foreach (Event e in events) Gui(e);
            Drawn.Clear();
            Gui(new Event { type = EventType.Repaint, mousePosition = mouse });
        }

        static void Gui(Event e)
        {
            Event.current = e;
            GUI.ResetPass();
            Send("OnGUI");
            Event.current = null;
            GUI.ResetPass();
        }

        static void Send(string message)
        {
            Behaviour[] behaviours = GameObject.all.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>())
                .OrderBy(b => Order(b.GetType())).ToArray();
            foreach (Behaviour b in behaviours)
                if (b.isActiveAndEnabled) Invoke(b, message);
        }

        static int Order(Type type)
        {
            if (!order.TryGetValue(type, out int value)) order[type] = value = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return value;
        }

        // Like the engine, an exception out of a message method is logged and the loop goes on.
        internal static void Invoke(Behaviour b, string message)
        {
            try { b.Send(message); }
            catch (TargetInvocationException error)
            {
                Console.Error.WriteLine(b.GetType().Name + "." + message + ": " + error.InnerException);
            }
        }
    }

    public struct Drawn
    {
        public string Kind, Text;
        public Rect Rect;
        public Color Color;
        public override string ToString() => $"{Kind} {Rect} \"{Text}\"";
    }
}
