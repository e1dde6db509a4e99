// Part of a stand-in for Unity's engine, written for IxraTia. It is not Unity.
// The terminal device: the desktop game's screen, keyboard and mouse while not in batch mode. What each
// OnGUI pass draws is printed when it changes; lines typed on standard input click, type, press keys,
// move the mouse and, on a phone, put fingers down and lift them.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Reads commands from standard input on a background thread and applies them one a frame, so
    /// that a pasted "mouse, press, mouse, release" is a drag; prints the numbered list of what the
    /// game drew whenever it differs from the list printed last. EngineLoop.Run starts it when not in
    /// batch mode; tests that step frames themselves never do.
    /// </summary>
    public static class Terminal
    {
        private const string Help = "commands: click N|LABEL, type N TEXT, key NAME, hold NAME, release NAME, "
            + "mouse X Y, press [right|middle], release [right|middle], scroll N, touch N X Y, lift N, quit";

        private static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private static string printed;
        private static bool started;

        /// <summary>Starts reading standard input and printing what is drawn; once.</summary>
        public static void Start()
        {
            if (started) return;
            started = true;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
            }) { IsBackground = true, Name = "Terminal input" };
            reader.Start();
            EngineLoop.BeforeFrame += ApplyNext;
            EngineLoop.AfterGui += PrintIfChanged;
            Console.Out.WriteLine(Help);
        }

        private static void ApplyNext()
        {
            if (lines.TryDequeue(out string line)) Apply(line);
        }

        /// <summary>Carries out one command line.</summary>
        private static void Apply(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0].ToLowerInvariant())
            {
                case "click" when rest.Length > 0:
                    GUI.PendingClicks.Add(rest);
                    return;
                case "type" when parts.Length > 0 && int.TryParse(parts[0], out int field):
                    GUI.PendingText[field] = rest.Substring(parts[0].Length).TrimStart();
                    return;
                case "key" when rest.Length > 0:
                    InputState.Tap(rest);
                    return;
                case "hold" when rest.Length > 0:
                    InputState.Hold(rest);
                    return;
                case "press":
                    InputState.Hold(Button(rest));
                    return;
                case "release":
                    // "release" alone or with a side lets go of that mouse button; a key name lets go of that key.
                    if (rest.Length == 0 || rest == "left" || rest == "right" || rest == "middle") InputState.Release(Button(rest));
                    if (rest.Length > 0) InputState.Release(rest);
                    return;
                case "mouse" when parts.Length == 2 && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                                  && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                    // Given as the printed rectangles are, from the top left; the pointer counts from the bottom left.
                    InputState.MovePointer(new Vector2(x, Screen.height - y));
                    return;
                case "touch" when parts.Length == 3 && int.TryParse(parts[0], out int finger)
                                  && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float tx)
                                  && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float ty):
                    // From the top left, as for the mouse; touches count from the bottom left.
                    InputState.Touch(finger, new Vector2(tx, Screen.height - ty));
                    return;
                case "lift" when int.TryParse(rest, out int lifted):
                    InputState.Lift(lifted);
                    return;
                case "scroll" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float amount):
                    InputState.AddScroll(amount);
                    return;
                case "quit":
                    Application.Quit();
                    return;
            }
            Console.Out.WriteLine(Help);
        }

        private static string Button(string side) => (side.Length == 0 ? "left" : side.ToLowerInvariant()) + "button";

        /// <summary>Prints the pass just drawn, numbered, when it differs from the last printed.</summary>
        private static void PrintIfChanged()
        {
            var text = new StringBuilder();
            int n = 0;
            foreach (GuiItem item in GUI.Drawn)
            {
                Rect r = item.Rect;
                text.Append(++n).Append(' ').Append(item.Kind)
                    .Append(" \"").Append(GUI.Plain(item.Text).Replace("\n", " / ")).Append('"')
                    .Append(item.Kind == "toggle" ? item.On ? " [on]" : " [off]" : "")
                    .Append(item.Enabled ? "" : " (disabled)")
                    .AppendFormat(CultureInfo.InvariantCulture, " at {0:0},{1:0} {2:0}x{3:0}", r.x, r.y, r.width, r.height)
                    .Append('\n');
            }
            string shown = text.ToString();
            if (shown == printed) return;
            printed = shown;
            Console.Out.Write("---- screen ----\n" + shown);
        }
    }
}
