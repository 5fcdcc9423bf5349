// Stand-in for Unity input (legacy UnityEngine.Input, Touch, GUIUtility clipboard, and UnityEngine.InputSystem's Mouse/Touchscreen), written from the game's callers.
// The only pointer is the device console's mouse; this device has no touchscreen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public struct Touch { public Vector2 position; public TouchPhase phase; }

    public static class Input
    {
        static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        internal static Vector2 pointer;
        internal static bool pressed;
        internal static int releaseFrame = -1;

        internal static void SetAxis(string name, float value) => axes[name] = value;
        internal static void Press(Vector2 at, bool down) { pointer = at; pressed = down; if (!down) releaseFrame = Time.frameCount + 1; }  // input changes between frames belong to the next frame
        internal static bool ReleasedThisFrame => releaseFrame == Time.frameCount;

        /// <summary>
        /// An axis that was never set reads 0 here, unlike Unity, which throws for an axis that is
        /// not set up. A set value is returned at once, without Unity's keyboard smoothing.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");
        /// <summary>
        /// Only button 0 can read as held or released. Every other button always gives false,
        /// unlike Unity, which reports the right and middle buttons too.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && pressed;
        public static bool GetMouseButtonUp(int button) => button == 0 && ReleasedThisFrame;
        public static Vector3 mousePosition => pointer;
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        readonly Func<bool> held, released;
        internal ButtonControl(Func<bool> held, Func<bool> released) { this.held = held; this.released = released; }
        public bool isPressed => held();
        public bool wasReleasedThisFrame => released();
    }

    public class Vector2Control
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public Vector2 ReadValue() => read();
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();
        public Vector2Control position { get; } = new Vector2Control(() => Input.pointer);
        public ButtonControl leftButton { get; } = new ButtonControl(() => Input.pressed, () => Input.ReleasedThisFrame);
    }

    public class TouchControl
    {
        public ButtonControl press { get; internal set; }
        public Vector2Control position { get; internal set; }
    }

    public class Touchscreen
    {
        public static Touchscreen current { get; internal set; }
        public TouchControl primaryTouch { get; internal set; }
        public IReadOnlyList<TouchControl> touches { get; internal set; }
    }
}
