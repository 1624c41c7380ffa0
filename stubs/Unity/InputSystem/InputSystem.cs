// Stand-in for UnityEngine.InputSystem.InputSystem: the device list, the event queue and its update, callbacks, layout inheritance and control lookup.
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
        internal static readonly List<InputAction> EnabledActions = new();
        static readonly List<InputEventData> Queue = new();
        static readonly Dictionary<string, string> BaseLayouts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Button"] = "Axis", ["Key"] = "Button", ["DiscreteButton"] = "Button", ["AnyKey"] = "Button", ["DpadAxis"] = "Axis",
            ["Stick"] = "Vector2", ["Dpad"] = "Vector2", ["Delta"] = "Vector2", ["Mouse"] = "Pointer"
        };
        internal static int UpdateCount, Generation;
        static long _pressOrder;

        public static InputEventListener onEvent { get => default; set { } }
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static event Action onAfterUpdate;

        /// <summary>
        /// Inheritance comes only from the fixed BaseLayouts table, so a layout missing from it
        /// counts as having no base and matches only itself; Unity looks the chain up among all
        /// registered layouts, custom ones included.
        /// </summary>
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

        internal static void Enqueue(InputDevice device, Action<float[]> change)
        {
            change(device.Queued);
            Queue.Add(new InputEventData { Device = device, State = (float[])device.Queued.Clone() });
        }

        static void Reset()
        {
            Queue.Clear(); Devices.Clear(); UpdateCount = 0; _pressOrder = 0; Generation++;
            InputState.currentUpdateType = InputUpdateType.None;
            // Every reset adds a keyboard, a mouse and a gamepad and makes each current, whereas
            // in Unity a device and its current value exist only once such a device is connected.
            Devices.Add(Keyboard.current = new Keyboard()); Devices.Add(Mouse.current = new Mouse()); Devices.Add(Gamepad.current = new Gamepad());
        }

        static void Update()
        {
            UpdateCount++;
            InputState.currentUpdateType = InputUpdateType.Dynamic;
            foreach (var device in Devices.ToArray())
                if (Array.Exists(device.Deltas, d => device.State[d.Slot] != 0f))
                {
                    var next = (float[])device.State.Clone();
                    foreach (var d in device.Deltas) next[d.Slot] = 0f;
                    Commit(device, next);
                }
            foreach (var action in EnabledActions.ToArray()) action.InitialStateCheck();
            var events = Queue.ToArray();
            Queue.Clear();
            foreach (var e in events)
            {
                if (!e.Device.added) continue;
                InputEventListener.Callbacks?.Invoke(new InputEventPtr(e), e.Device);
                if (!e.Handled) Commit(e.Device, e.State);
            }
            foreach (var device in Devices)
            {
                Array.Copy(device.State, device.Queued, device.State.Length);
                foreach (var d in device.Deltas) device.Queued[d.Slot] = 0f;
            }
            onAfterUpdate?.Invoke();
        }

        static void Commit(InputDevice device, float[] next)
        {
            float[] old = device.State;
            var changed = new HashSet<InputControl>(device.allControls.Where(c => c.Differs(old, next)));
            if (changed.Count == 0) return;
            long order = ++_pressOrder;
            foreach (var button in device.Buttons)
                if (button.IsPressed(next) && !button.IsPressed(old)) { button.PressedUpdate = UpdateCount; button.PressOrder = order; }
            device.State = next;
            foreach (var action in EnabledActions.ToArray()) action.OnStateChange(changed);
        }
    }

    public struct InputControlList<TControl> : IDisposable where TControl : InputControl
    {
        readonly List<TControl> _controls;
        internal InputControlList(IEnumerable<TControl> controls) { _controls = new List<TControl>(controls); }
        public List<TControl>.Enumerator GetEnumerator() => (_controls ?? new List<TControl>()).GetEnumerator();
        public void Dispose() => _controls?.Clear();
    }
}
