// Stand-in for UnityEngine's time, maths, input, cursor, screen, settings and scene types (see
// README). Game time is the frame loop's own: 60 frames a second, whatever the wall clock does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public static class Time
    {
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Here this is the same as unscaledTime, so it moves only when a frame is run. Unity's
        /// reads the real clock and keeps moving between frames and within one.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            frameCount++;
        }

        internal static void Reset()
        {
            unscaledTime = 0f;
            unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
    }

    public static class Random
    {
        static readonly System.Random Generator = new System.Random();

        /// <summary>An integer in [minInclusive, maxExclusive).</summary>
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : Generator.Next(minInclusive, maxExclusive);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex = htmlString?.TrimStart('#') ?? "";
            // Only six or eight hex digits are accepted here. Unity also takes short forms such as
            // #RGB and #RGBA and named colors such as red, all of which return false here.
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
                return false;
            if (hex.Length == 6) value = (value << 8) | 0xFF;
            color = new Color((value >> 24) / 255f, ((value >> 16) & 0xFF) / 255f, ((value >> 8) & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    /// <summary>Settings kept in memory for the run of the game.</summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> Ints = new Dictionary<string, int>();

        public static bool HasKey(string key) => Ints.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Ints.TryGetValue(key, out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => Ints[key] = value;
        public static void DeleteAll() => Ints.Clear();
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>Keys are down for exactly one frame: the one after the game stand-in presses them.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        // Nothing reads as down for the rest of the frame.
        public static void ResetInputAxes() => Down.Clear();

        /// <summary>Key is down in the next frame.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        internal static void BeginFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }

        internal static void Reset()
        {
            Down.Clear();
            Pressed.Clear();
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whatever the window. Unity reports the current size of the
        /// game's window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer }

    public static class Application
    {
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    public static class Debug
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active;

        public static Scene GetActiveScene() => _active;

        // Every object that is not kept with DontDestroyOnLoad goes with the old scene.
        public static void LoadScene(string sceneName)
        {
            // Unity's LoadScene finishes in the next frame. Here the old roots are destroyed and
            // the active scene renamed at once, before this call returns.
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.KeptOnLoad).ToArray())
                Object.Destroy(root);
            _active = new Scene { name = sceneName };
        }
    }
}
