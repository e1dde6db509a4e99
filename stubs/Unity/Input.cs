// Part of a stand-in for Unity's engine (its Input System package), written for IxraTia from what its code
// calls. It is not Unity. Keyboard and mouse read the state the terminal device sets (only when not in
// batch mode), and so does a phone's touch screen (with -touchscreen); there is no gamepad or XR controller.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// What the keys, mouse buttons and fingers are doing this frame. The terminal device (or a test) presses and
    /// holds them; the frame loop moves "pressed this frame" on at each frame.
    /// </summary>
    public static class InputState
    {
        private static readonly HashSet<string> held = new HashSet<string>();
        private static readonly HashSet<string> down = new HashSet<string>();
        private static readonly HashSet<string> queuedTaps = new HashSet<string>();
        private static readonly HashSet<string> queuedDown = new HashSet<string>();
        private static readonly HashSet<string> queuedUp = new HashSet<string>();
        private static readonly SortedDictionary<int, Vector2> fingers = new SortedDictionary<int, Vector2>();
        private static readonly Dictionary<int, Vector2> queuedFingers = new Dictionary<int, Vector2>();
        private static int frame = -1;

        /// <summary>The pointer, in screen pixels from the bottom left.</summary>
        public static Vector2 Pointer { get; set; } = new Vector2(Screen.width / 2f, Screen.height / 2f);

        /// <summary>How far the pointer moved this frame.</summary>
        public static Vector2 PointerDelta { get; private set; }

        /// <summary>Scroll this frame.</summary>
        public static Vector2 Scroll { get; private set; }

        private static Vector2? queuedMove;
        private static Vector2 queuedScroll;

        /// <summary>Presses a key (or mouse button: "leftButton"...) for one frame, from the next frame.</summary>
        public static void Tap(string key) => queuedTaps.Add(Normal(key));

        /// <summary>Holds a key down from the next frame until released.</summary>
        public static void Hold(string key) => queuedDown.Add(Normal(key));

        /// <summary>Lets a held key go at the next frame.</summary>
        public static void Release(string key) => queuedUp.Add(Normal(key));

        /// <summary>Moves the pointer to a screen point at the next frame.</summary>
        public static void MovePointer(Vector2 to) => queuedMove = to;

        /// <summary>Scrolls at the next frame.</summary>
        public static void AddScroll(float amount) => queuedScroll += new Vector2(0, amount);

        /// <summary>Puts a finger down at a screen point (from the bottom left), or moves it there, at the next frame.</summary>
        public static void Touch(int finger, Vector2 at)
        {
            queuedFingers[finger] = at;
            Hold(FingerKey(finger));
        }

        /// <summary>Lifts a finger at the next frame.</summary>
        public static void Lift(int finger) => Release(FingerKey(finger));

        /// <summary>Makes this a phone with a touch screen, as -touchscreen does, until Clear.</summary>
        public static void UseTouchscreen() => HasTouchscreen = true;

        /// <summary>Whether this is a phone with a touch screen.</summary>
        internal static bool HasTouchscreen { get; private set; } = Environment.GetCommandLineArgs().Contains("-touchscreen");

        /// <summary>A finger is held as a key of its own.</summary>
        internal static string FingerKey(int finger) => "finger" + finger;

        /// <summary>Lets every key and finger go, forgets queued moves and ends a test's phone (for tests, whose clock starts again).</summary>
        public static void Clear()
        {
            held.Clear(); down.Clear(); tapped.Clear();
            queuedTaps.Clear(); queuedDown.Clear(); queuedUp.Clear();
            queuedMove = null;
            queuedScroll = default;
            fingers.Clear(); queuedFingers.Clear();
            HasTouchscreen = Environment.GetCommandLineArgs().Contains("-touchscreen");
            frame = -1;
        }

        /// <summary>Other names a key goes by, in bindings ("leftShift") and at the terminal ("esc", "up").</summary>
        private static readonly Dictionary<string, string> aliases = new Dictionary<string, string>
        {
            { "leftshift", "shift" }, { "leftctrl", "ctrl" }, { "control", "ctrl" }, { "esc", "escape" },
            { "return", "enter" }, { "del", "delete" }, { "up", "uparrow" }, { "down", "downarrow" },
            { "left", "leftarrow" }, { "right", "rightarrow" },
        };

        /// <summary>The name Keyboard and Mouse read a key or button by.</summary>
        internal static string Normal(string key)
        {
            key = key.Trim().ToLowerInvariant();
            return aliases.TryGetValue(key, out string name) ? name : key;
        }

        private static void Sync()
        {
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            // Keys tapped last frame come up now.
            foreach (var k in down.Where(k => !queuedDown.Contains(k) && tapped.Contains(k)).ToList())
                held.Remove(k);
            down.Clear();
            tapped.Clear();
            foreach (var k in queuedUp) held.Remove(k);
            foreach (var k in queuedDown.Concat(queuedTaps))
                if (held.Add(k)) down.Add(k);
            foreach (var k in queuedTaps) tapped.Add(k);
            queuedUp.Clear(); queuedDown.Clear(); queuedTaps.Clear();
            Vector2 target = queuedMove ?? Pointer;
            PointerDelta = target - Pointer;
            Pointer = target;
            queuedMove = null;
            Scroll = queuedScroll;
            queuedScroll = default;
            foreach (var f in queuedFingers) fingers[f.Key] = f.Value;
            queuedFingers.Clear();
        }

        private static readonly HashSet<string> tapped = new HashSet<string>();

        internal static bool IsHeld(string key) { Sync(); return held.Contains(key); }
        internal static bool WentDown(string key) { Sync(); return down.Contains(key); }
        internal static Vector2 Delta { get { Sync(); return PointerDelta; } }
        internal static Vector2 ScrollNow { get { Sync(); return Scroll; } }
        internal static Vector2 PointerNow { get { Sync(); return Pointer; } }
        internal static IEnumerable<int> Fingers { get { Sync(); return fingers.Keys.ToList(); } }
        internal static Vector2 FingerAt(int finger) { Sync(); return fingers[finger]; }
    }

    /// <summary>An input device.</summary>
    public abstract class InputDevice { }

    /// <summary>The keyboard, while the terminal is the screen (null in batch mode).</summary>
    public sealed class Keyboard : InputDevice
    {
        private static readonly Keyboard instance = new Keyboard();

        /// <summary>The keyboard, or null in batch mode.</summary>
        public static Keyboard current => Application.isBatchMode ? null : instance;

        private static KeyControl K(string name) => new KeyControl(name);

        public KeyControl backspaceKey => K("backspace");
        public KeyControl cKey => K("c");
        public KeyControl deleteKey => K("delete");
        public KeyControl downArrowKey => K("downarrow");
        public KeyControl eKey => K("e");
        public KeyControl escapeKey => K("escape");
        public KeyControl gKey => K("g");
        public KeyControl homeKey => K("home");
        public KeyControl leftArrowKey => K("leftarrow");
        public KeyControl leftCtrlKey => K("ctrl");
        public KeyControl leftShiftKey => K("shift");
        public KeyControl mKey => K("m");
        public KeyControl nKey => K("n");
        public KeyControl pageDownKey => K("pagedown");
        public KeyControl pageUpKey => K("pageup");
        public KeyControl qKey => K("q");
        public KeyControl rightArrowKey => K("rightarrow");
        public KeyControl rightCtrlKey => K("rightctrl");
        public KeyControl rightShiftKey => K("rightshift");
        public KeyControl tKey => K("t");
        public KeyControl upArrowKey => K("uparrow");
        public KeyControl xKey => K("x");
        public KeyControl yKey => K("y");
        public KeyControl zKey => K("z");
    }

    /// <summary>The mouse, while the terminal is the screen (null in batch mode).</summary>
    public sealed class Mouse : InputDevice
    {
        private static readonly Mouse instance = new Mouse();

        /// <summary>The mouse, or null in batch mode.</summary>
        public static Mouse current => Application.isBatchMode ? null : instance;

        public Vector2Control position { get; } = new Vector2Control(() => InputState.PointerNow);
        public Vector2Control delta { get; } = new Vector2Control(() => InputState.Delta);
        public Vector2Control scroll { get; } = new Vector2Control(() => InputState.ScrollNow);
        public ButtonControl leftButton { get; } = new ButtonControl("leftbutton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightbutton");
        public ButtonControl middleButton { get; } = new ButtonControl("middlebutton");
    }

    /// <summary>A phone's touch screen, fed by the terminal's touch and lift (or a test).</summary>
    public sealed class Touchscreen : InputDevice
    {
        private static readonly Touchscreen instance = new Touchscreen();

        /// <summary>The touch screen, or null when this is no phone.</summary>
        public static Touchscreen current => InputState.HasTouchscreen ? instance : null;

        /// <summary>Every finger that has touched; a lifted one reads as not pressed.</summary>
        public TouchControl[] touches => InputState.Fingers.Select(f => new TouchControl(f)).ToArray();
    }

    public enum InputActionType { Value, Button }

    /// <summary>
    /// A named input read through its bindings: keyboard keys ("&lt;Keyboard&gt;/w") and 1DAxis composites of
    /// them answer; gamepad and XR bindings are kept but never move.
    /// </summary>
    public sealed class InputAction : IDisposable
    {
        private readonly List<Func<float>> sources = new List<Func<float>>();
        private readonly List<string> keys = new List<string>();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        /// <summary>Adds a binding path.</summary>
        public BindingSyntax AddBinding(string path)
        {
            string key = KeyOf(path);
            if (key != null)
            {
                keys.Add(key);
                sources.Add(() => InputState.IsHeld(key) ? 1 : 0);
            }
            return new BindingSyntax(this);
        }

        /// <summary>Adds a composite; its parts follow with With.</summary>
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var c = new CompositeSyntax(this);
            sources.Add(() => (c.positive != null && InputState.IsHeld(c.positive) ? 1 : 0) - (c.negative != null && InputState.IsHeld(c.negative) ? 1 : 0));
            return c;
        }

        internal static string KeyOf(string path)
        {
            const string prefix = "<Keyboard>/";
            return path != null && path.StartsWith(prefix) ? InputState.Normal(path.Substring(prefix.Length)) : null;
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => enabled = false;

        /// <summary>The strongest binding's value; zero while disabled.</summary>
        public T ReadValue<T>() where T : struct
        {
            float v = 0;
            if (enabled)
                foreach (var s in sources)
                {
                    float x = s();
                    if (Mathf.Abs(x) > Mathf.Abs(v)) v = x;
                }
            return (T)(object)v;
        }

        public bool IsPressed() => enabled && Mathf.Abs(ReadValue<float>()) > 0.5f;
        public bool WasPressedThisFrame() => enabled && keys.Any(InputState.WentDown);

        /// <summary>Adds processors and the like to a binding; kept no further.</summary>
        public readonly struct BindingSyntax
        {
            private readonly InputAction action;

            internal BindingSyntax(InputAction action) => this.action = action;

            public BindingSyntax WithProcessor(string processor) => this;
        }

        /// <summary>Names a composite's parts.</summary>
        public sealed class CompositeSyntax
        {
            private readonly InputAction action;
            internal string positive, negative;

            internal CompositeSyntax(InputAction action) => this.action = action;

            public CompositeSyntax With(string part, string path)
            {
                string key = KeyOf(path);
                if (part == "Positive") positive = key;
                else if (part == "Negative") negative = key;
                if (key != null) action.keys.Add(key);
                return this;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A key or button's state.</summary>
    public class ButtonControl
    {
        private readonly string key;

        internal ButtonControl(string key) => this.key = key;

        public bool isPressed => InputState.IsHeld(key);
        public bool wasPressedThisFrame => InputState.WentDown(key);
    }

    /// <summary>A keyboard key.</summary>
    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(string key) : base(key) { }
    }

    /// <summary>A two-axis value.</summary>
    public sealed class Vector2Control
    {
        private readonly Func<Vector2> read;

        internal Vector2Control(Func<Vector2> read) => this.read = read;

        public Vector2 ReadValue() => read();
    }

    /// <summary>An integer value.</summary>
    public sealed class IntegerControl
    {
        private readonly int value;

        internal IntegerControl(int value) => this.value = value;

        public int ReadValue() => value;
    }

    /// <summary>One finger on the touch screen, where it is in screen pixels from the bottom left.</summary>
    public sealed class TouchControl
    {
        internal TouchControl(int finger)
        {
            press = new ButtonControl(InputState.FingerKey(finger));
            position = new Vector2Control(() => InputState.FingerAt(finger));
            touchId = new IntegerControl(finger);
        }

        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public IntegerControl touchId { get; }
    }
}

namespace UnityEngine.InputSystem.XR
{
    /// <summary>An XR controller (none is ever present).</summary>
    public class XRController : InputDevice { }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>Routes pointer input to UI; nothing to route here.</summary>
    public sealed class InputSystemUIInputModule : Component { }
}
