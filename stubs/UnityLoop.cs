// Stand-in for the Unity engine (UnityEngine): the player loop, driven by the host one frame at a
// time, with Time, Input, GUI, Screen and Camera, and the effect components (particles, trails,
// lights). Not Unity's code; written from what the plugin and the other stand-ins call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The host's side of the engine: it sets the frame time, presses keys, runs frames and reads
    // what was drawn.
    public static class Host
    {
        public static float FrameTime = 1f / 60f;
        // the labels and boxes drawn by OnGUI in the last frame
        public static readonly List<string> Drawn = new List<string>();
        // exceptions thrown by messages; like Unity's loop it logs them and goes on
        public static readonly List<Exception> Exceptions = new List<Exception>();

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingdestroy = new List<Object>();
        static readonly Dictionary<Type, MethodInfo[]> messagecache = new Dictionary<Type, MethodInfo[]>();
        /// <summary>
        /// Only these seven messages are ever sent. Unity also sends others, such as OnEnable and
        /// OnDisable, which this loop never calls.
        /// </summary>
        static readonly string[] messagenames = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI", "OnDestroy" };
        const int awake = 0, start = 1, fixedupdate = 2, update = 3, lateupdate = 4, ongui = 5, ondestroy = 6;
        static float fixedtime;

        static MethodInfo[] messages(Type type)
        {
            if (messagecache.TryGetValue(type, out MethodInfo[] found)) return found;
            found = new MethodInfo[messagenames.Length];
            for (int i = 0; i < messagenames.Length; i++)
                for (Type t = type; t != null && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(messagenames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messagecache[type] = found;
            return found;
        }

        static readonly Dictionary<Type, int> ordercache = new Dictionary<Type, int>();

        static int order(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!ordercache.TryGetValue(t, out int o)) ordercache[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return o;
        }

        static void send(MonoBehaviour mb, int message)
        {
            MethodInfo mi = messages(mb.GetType())[message];
            if (mi == null) return;
            try { mi.Invoke(mb, null); }
            catch (TargetInvocationException e)
            {
                Exceptions.Add(e.InnerException);
                Console.Error.WriteLine("Exception in " + mb.GetType().Name + "." + messagenames[message] + ": " + e.InnerException);
            }
        }

        internal static void add(MonoBehaviour mb)
        {
            int o = order(mb);
            int at = behaviours.Count;
            while (at > 0 && order(behaviours[at - 1]) > o) at--;
            behaviours.Insert(at, mb);
            mb.awoken = true;
            // Awake is sent as soon as a behaviour is added, whether or not its object is active.
            // Unity holds Awake back until an inactive object is first activated.
            send(mb, awake);
        }

        public static void PressKey(KeyCode key) { Input.pressed.Add(key); }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        public static void Seconds(float seconds) { Frames((int)Math.Ceiling(seconds / FrameTime)); }

        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time += FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            Input.down.Clear();
            Input.down.UnionWith(Input.pressed);
            Input.pressed.Clear();

            MonoBehaviour[] now = behaviours.ToArray();
            foreach (MonoBehaviour mb in now)
            {
                if (mb.started || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                send(mb, start);
            }
            while (fixedtime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                fixedtime += Time.fixedDeltaTime;
                run(now, fixedupdate);
            }
            Unity.Entities.World.Active.update();
            run(now, update);
            run(now, lateupdate);
            Drawn.Clear();
            // OnGUI runs once per frame here. Unity calls it at least twice per frame, once for
            // the layout event and once for the repaint.
            run(now, ongui);
            destroypending();
        }

        static void run(MonoBehaviour[] list, int message)
        {
            foreach (MonoBehaviour mb in list)
                if (mb.started && mb.isActiveAndEnabled) send(mb, message);
        }

        static void destroypending()
        {
            if (pendingdestroy.Count == 0) return;
            Object[] list = pendingdestroy.ToArray();
            pendingdestroy.Clear();
            foreach (Object o in list)
            {
                if (o.destroyed) continue;
                if (o is GameObject g) destroyobject(g);
                else destroycomponent((Component)o);
            }
            behaviours.RemoveAll(b => b.destroyed);
        }

        static void destroyobject(GameObject g)
        {
            foreach (Transform child in g.transform.children.ToArray()) destroyobject(child.gameObject);
            foreach (Component c in g.components.ToArray()) destroycomponent(c);
            g.transform.SetParent(null);
            g.destroyed = true;
        }

        static void destroycomponent(Component c)
        {
            c.destroyed = true;
            c.gameObject.components.Remove(c);
            if (c is Collider col) Collider.all.Remove(col);
            if (c is MonoBehaviour mb && mb.awoken) send(mb, ondestroy);
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public enum KeyCode
    {
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
        public string text = "";
    }

    public static class GUI
    {
        /// <summary>
        /// Nothing is rendered here: Box and Label only record their text in Host.Drawn, and the
        /// Rect is ignored.
        /// </summary>
        public static void Box(Rect position, GUIContent content) { Host.Drawn.Add(content.text); }
        public static void Label(Rect position, string text) { Host.Drawn.Add(text); }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 in this stub, while Unity returns the real width of the screen or window.
        /// </summary>
        public static int width => 1920;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> all = new List<Camera>();

        internal override void attached() { all.Add(this); }

        public static Camera main
        {
            get
            {
                // Returns the first active and enabled camera, with no tag check. Unity's
                // Camera.main only returns an enabled camera tagged MainCamera.
                foreach (Camera c in all) if (c.isActiveAndEnabled) return c;
                return null;
            }
        }
    }

    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightShadows shadows = LightShadows.Soft;
    }

    public class TrailRenderer : Component
    {
        public bool emitting = true;
    }

    public enum ParticleSystemCullingMode { Automatic, Pause, AlwaysSimulate }

    public class ParticleSystem : Component
    {
        ParticleSystemCullingMode culling = ParticleSystemCullingMode.Automatic;
        bool emissionon = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        // the modules are views: a write goes through to the system
        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public ParticleSystemCullingMode cullingMode { get => ps.culling; set => ps.culling = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionon; set => ps.emissionon = value; }
        }
    }
}

namespace UnityEngine.Scripting
{
    // Unity's marker that keeps code from being stripped; nothing strips code here
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { }
}
