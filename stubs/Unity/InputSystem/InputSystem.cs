// Stand-in for UnityEngine.InputSystem.InputSystem: device list, callbacks, layout inheritance and control lookup; devices and updates are not yet pumped.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Removed = 1, Disconnected = 2, Disabled = 5 }

    public static partial class InputSystem
    {
        internal static readonly List<InputDevice> Devices = new();
        static readonly Dictionary<string, string> BaseLayouts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Button"] = "Axis", ["Key"] = "Button", ["DiscreteButton"] = "Button", ["AnyKey"] = "Button",
            ["Stick"] = "Vector2", ["Dpad"] = "Vector2", ["Delta"] = "Vector2"
        };

        public static InputEventListener onEvent { get => default; set { } }
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action onAfterUpdate;

        public static bool IsFirstLayoutBasedOnSecond(string firstLayoutName, string secondLayoutName)
        {
            if (string.IsNullOrEmpty(firstLayoutName)) throw new ArgumentNullException(nameof(firstLayoutName));
            if (string.IsNullOrEmpty(secondLayoutName)) throw new ArgumentNullException(nameof(secondLayoutName));
            for (string layout = firstLayoutName; layout != null; BaseLayouts.TryGetValue(layout, out layout))
                if (string.Equals(layout, secondLayoutName, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static InputControlList<InputControl> FindControls(string path) =>
            new(Devices.SelectMany(d => d.Descendants().Prepend(d)).Where(c => InputControlPath.Matches(path, c)));
    }

    public struct InputControlList<TControl> : IDisposable where TControl : InputControl
    {
        readonly List<TControl> _controls;
        internal InputControlList(IEnumerable<TControl> controls) { _controls = new List<TControl>(controls); }
        public List<TControl>.Enumerator GetEnumerator() => (_controls ?? new List<TControl>()).GetEnumerator();
        public void Dispose() => _controls?.Clear();
    }
}
