// Stand-in for UnityEngine.InputSystem.InputControlPath: parses and matches "<Layout>/control" paths against the Keyboard, Mouse and Gamepad layouts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1 }

        static readonly Dictionary<string, InputDevice> Templates = new(StringComparer.OrdinalIgnoreCase);

        public static string TryGetDeviceLayout(string path)
        {
            var parts = Parse(path ?? throw new ArgumentNullException(nameof(path)));
            return parts.Length == 0 ? null : parts[0].layout ?? (parts[0].name == "*" ? "*" : null);
        }

        public static string TryGetControlLayout(string path)
        {
            var parts = Parse(path ?? throw new ArgumentNullException(nameof(path)));
            if (parts.Length < 2) return null;
            if (parts[^1].layout != null) return parts[^1].layout;
            InputControl control = Template(parts[0].layout);
            for (int i = 1; control != null && i < parts.Length; i++) control = control.Find(parts[i].name);
            return control?.layout;
        }

        public static bool Matches(string expected, InputControl control)
        {
            if (string.IsNullOrEmpty(expected)) throw new ArgumentNullException(nameof(expected));
            if (control == null) throw new ArgumentNullException(nameof(control));
            var parts = Parse(expected);
            var chain = new List<InputControl>();
            for (var c = control; c != null; c = c.Parent) chain.Insert(0, c);
            if (parts.Length != chain.Count) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                var (layout, name) = parts[i];
                if (layout != null && !InputSystem.IsFirstLayoutBasedOnSecond(chain[i].layout, layout)) return false;
                if (name.Length > 0 && name != "*" && !chain[i].Named(name)) return false;
            }
            return true;
        }

        internal static bool MatchesPrefix(string expected, InputControl control)
        {
            for (var c = control; c != null; c = c.Parent) if (Matches(expected, c)) return true;
            return false;
        }

        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            var parts = Parse(path);
            InputControl control = Template(parts[0].layout);
            string device = control?.displayName ?? parts[0].layout ?? parts[0].name;
            var names = new List<string>();
            for (int i = 1; i < parts.Length; i++)
            {
                control = control?.Find(parts[i].name);
                names.Add(control?.displayName ?? parts[i].layout ?? parts[i].name);
            }
            string text = string.Join("/", names);
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || string.IsNullOrEmpty(device) ? text : text + " [" + device + "]";
        }

        /// <summary>
        /// Only &lt;layout&gt; and plain names are parsed here; Unity's path forms such as {usage}
        /// and #(display name) are kept as literal parts of the name.
        /// </summary>
        static (string layout, string name)[] Parse(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p[0] == '<' && p.IndexOf('>') is var end and > 0 ? (p[1..end], p[(end + 1)..]) : (null, p)).ToArray();

        static InputDevice Template(string layout)
        {
            if (layout == null) return null;
            if (!Templates.TryGetValue(layout, out var device))
                Templates[layout] = device = layout.ToLowerInvariant() switch { "keyboard" => new Keyboard(), "mouse" => new Mouse(), "gamepad" => new Gamepad(), _ => null };
            return device;
        }
    }
}
