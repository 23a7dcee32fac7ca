// Stand-in for the Unity engine, which is not rebuilt here: the types and members that the mod calls, and
// StandInEngine, which plays the engine's loop and the player's keyboard and mouse for the host. No rendering.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Object
    {
        public HideFlags hideFlags;

        /// <summary>
        /// Does nothing in this stub, which has no scenes; Unity keeps the object alive across
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            StandInEngine.Add(component);
            return component;
        }
    }

    // The engine's loop and the player's devices, driven by the host.
    public static class StandInEngine
    {
        private static readonly List<Component> Live = new List<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();

        internal static readonly List<string> Drawn = new List<string>();
        internal static KeyCode KeyDown = KeyCode.None;
        internal static string Click;
        internal static string Typed;
        internal static string NextControlName = "";
        internal static string Focused = "";

        // Texts of the buttons, labels and boxes that the last OnGUI drew.
        public static IList<string> DrawnTexts { get { return Drawn.AsReadOnly(); } }

        public static void PressKey(KeyCode key) { KeyDown = key; }
        public static void ClickButton(string text) { Click = text; }
        public static void TypeText(string text) { Typed = text; }

        internal static void Add(Component component)
        {
            Live.Add(component);
            Call(component, "Awake");
        }

        // One frame: Start once, then Update, then OnGUI for the input event and again to repaint.
        public static void RunFrame()
        {
            var components = Live.ToArray();
            foreach (var c in components)
                if (Started.Add(c)) Call(c, "Start");
            foreach (var c in components) Call(c, "Update");
            for (int pass = 0; pass < 2; pass++)
            {
                Drawn.Clear();
                foreach (var c in components) Call(c, "OnGUI");
            }
            KeyDown = KeyCode.None;
            Click = null;
            Typed = null;
        }

        private static void Call(Component component, string message)
        {
            for (Type t = component.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(component, null); }
                catch (TargetInvocationException ex) { Console.WriteLine(component.GetType().Name + "." + message + ": " + ex.InnerException); }
                return;
            }
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    // Nothing is rendered, so a texture keeps no pixels.
    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) _white = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static Color magenta { get { return new Color(1f, 0f, 1f, 1f); } }
    }

    public static class ColorUtility
    {
        // #RRGGBB
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            // Accepts only #RRGGBB, whereas Unity also takes #RGB, #RGBA, #RRGGBBAA and colour
            // names such as red.
            color = Color.clear;
            int rgb;
            if (htmlString == null || htmlString.Length != 7 || htmlString[0] != '#' ||
                !int.TryParse(htmlString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
                return false;
            color = new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
            return true;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : (value > max ? max : value); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int value) { return Math.Abs(value); }
        public static float Round(float f) { return (float)Math.Round(f); }
        public static float Floor(float f) { return (float)Math.Floor(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }

        // Interpolates from -> to by t (clamped to 0..1), eased at both ends.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x; this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
    }

    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y)
        {
            this.x = x; this.y = y;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
    }

    public struct Matrix4x4
    {
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, whereas Unity reports the real window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public enum KeyCode
    {
        None = 0, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>
        /// Only one key can be down in a frame, whereas Unity reports each key pressed in that
        /// frame.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == StandInEngine.KeyDown; }

        // No input method editor: nothing is ever being composed.
        public static string compositionString { get { return ""; } }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>
        /// Counts from when this class is first initialised, not from game start as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get { return (float)Clock.Elapsed.TotalSeconds; } }
    }

    // Public fields to and from JSON, handed on to Newtonsoft.Json.
    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also writes public properties and skips private [SerializeField] fields,
        /// whereas Unity's JsonUtility takes public and [SerializeField] fields but no properties.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
