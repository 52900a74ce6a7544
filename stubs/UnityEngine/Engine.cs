// Stand-in for the Unity engine's clock, key codes, system information and log.
using System;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Equals = 61,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift = 303, LeftShift, RightControl, LeftControl,
    }

    /// Game time, advanced by the host's loop.
    public static class Time
    {
        /// <summary>
        /// Settable here so the host can drive it, unlike Unity, where time, deltaTime,
        /// unscaledTime and frameCount are read-only.
        /// </summary>
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public static class SystemInfo
    {
        // No graphics device: the plug-in's recolour and model code takes its fallbacks.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Prints to standard output only, unlike Unity, which records an error entry in its
        /// console and log.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum IndexFormat { UInt16, UInt32 }
}
