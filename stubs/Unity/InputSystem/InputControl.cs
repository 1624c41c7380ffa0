// Stand-in for UnityEngine.InputSystem.InputControl and the Controls namespace: named control trees with Unity's names, layouts and paths, reading their device's state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Imitates Unity's control trees. Each control has a name, aliases and a layout, builds its
    /// path from its parents, and reads values from its device's float state array. Sticks, d-pads
    /// and deltas derive their direction children from their axes.
    /// </summary>
    public abstract class InputControl
    {
        readonly List<InputControl> _children = new();
        public string name { get; private set; }
        public string displayName { get; private set; }
        public string layout { get; private set; }
        public InputDevice device => Parent?.device ?? this as InputDevice;
        public string path => Parent?.path + "/" + name;
        public float EvaluateMagnitude() => Magnitude(device.State);

        internal InputControl Parent { get; private set; }
        internal bool Synthetic, Noisy;
        internal string[] Aliases = Array.Empty<string>();
        internal IReadOnlyList<InputControl> Children => _children;
        internal virtual float Magnitude(float[] state) => -1f;
        internal virtual bool Differs(float[] a, float[] b) => false;
        internal void Init(string name, string displayName, string layout) { this.name = name; this.displayName = displayName; this.layout = layout; }
        internal bool Named(string text) => string.Equals(name, text, StringComparison.OrdinalIgnoreCase) || Array.Exists(Aliases, a => string.Equals(a, text, StringComparison.OrdinalIgnoreCase));
        internal T Add<T>(string name, string displayName, string layout) where T : InputControl, new()
        {
            var control = new T { Parent = this };
            control.Init(name, displayName, layout);
            _children.Add(control);
            return control;
        }
        internal void AddAll<T>(string table, string layout) where T : InputControl, new()
        {
            foreach (string entry in table.Split('|')) { int colon = entry.IndexOf(':'); Add<T>(entry[..colon], entry[(colon + 1)..], layout); }
        }
        internal InputControl Find(string childPath)
        {
            InputControl control = this;
            foreach (string part in childPath.Split('/')) if ((control = control?._children.Find(c => c.Named(part))) == null) return null;
            return control;
        }
        internal IEnumerable<InputControl> Descendants()
        {
            foreach (var child in _children)
            {
                yield return child;
                foreach (var grandChild in child.Descendants()) yield return grandChild;
            }
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public TValue ReadValue() => Read(device.State);
        public TValue ReadUnprocessedValue() => ReadRaw(device.State);
        public bool ReadValueFromEvent(InputEventPtr inputEvent, out TValue value)
        {
            bool has = inputEvent.Data?.Device == device;
            value = has ? Read(inputEvent.Data.State) : default;
            return has;
        }
        internal TValue Read(float[] state) => Process(ReadRaw(state));
        internal abstract TValue ReadRaw(float[] state);
        internal virtual TValue Process(TValue value) => value;
        internal override bool Differs(float[] a, float[] b) => !ReadRaw(a).Equals(ReadRaw(b));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal Func<float[], float> Source;
        internal int Slot = -1;
        internal override float ReadRaw(float[] state) => Source(state);
        internal override float Magnitude(float[] state) => Math.Abs(Read(state));
        internal void From(Func<float[], float> source) { Source = source; Synthetic = true; }
    }

    public class ButtonControl : AxisControl
    {
        internal int PressedUpdate = -1;
        internal long PressOrder;
        /// <summary>
        /// This is fixed at 0.5 here. Unity returns the button's own pressPoint when one is set,
        /// and otherwise InputSettings.defaultButtonPressPoint.
        /// </summary>
        public float pressPointOrDefault => .5f;
        public bool isPressed => IsPressed(device.State);
        public bool wasPressedThisFrame => PressedUpdate == InputSystem.UpdateCount && device.added;
        internal bool IsPressed(float[] state) => Read(state) >= pressPointOrDefault;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control() => AddAll<AxisControl>("x:X|y:Y", "Axis");
        public AxisControl x => (AxisControl)Children[0];
        public AxisControl y => (AxisControl)Children[1];
        internal override Vector2 ReadRaw(float[] state) => new(x.Read(state), y.Read(state));
        internal override float Magnitude(float[] state) => Read(state).magnitude;
        internal AxisControl Direction(int index) => (AxisControl)Children[index + 2];
    }

    public class StickControl : Vector2Control
    {
        public StickControl()
        {
            AddAll<ButtonControl>("up:Up|down:Down|left:Left|right:Right", "Button");
            Direction(0).From(s => Math.Clamp(y.Read(s), 0f, 1f)); Direction(1).From(s => Math.Clamp(-y.Read(s), 0f, 1f));
            Direction(2).From(s => Math.Clamp(-x.Read(s), 0f, 1f)); Direction(3).From(s => Math.Clamp(x.Read(s), 0f, 1f));
        }
        internal override Vector2 Process(Vector2 value)
        {
            float magnitude = value.magnitude;
            // The deadzone bounds 0.125 and 0.925 are fixed here and match Unity's defaults.
            // Unity's stick reads them from InputSettings, which this stub ignores.
            return magnitude < .125f ? Vector2.zero : value / magnitude * Math.Min(1f, (magnitude - .125f) / (.925f - .125f));
        }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl()
        {
            AddAll<ButtonControl>("up:Up|down:Down|left:Left|right:Right", "Button");
            x.Init("x", "X", "DpadAxis"); y.Init("y", "Y", "DpadAxis");
            x.From(s => Direction(3).Read(s) - Direction(2).Read(s)); y.From(s => Direction(0).Read(s) - Direction(1).Read(s));
        }
        internal override Vector2 ReadRaw(float[] state)
        {
            var value = base.ReadRaw(state);
            return value.x != 0f && value.y != 0f ? value.normalized : value;
        }
    }

    public class DeltaControl : Vector2Control
    {
        public DeltaControl()
        {
            AddAll<AxisControl>("up:Up|down:Down|left:Left|right:Right", "Axis");
            Direction(0).From(s => Math.Max(y.Read(s), 0f)); Direction(1).From(s => Math.Max(-y.Read(s), 0f));
            Direction(2).From(s => Math.Max(-x.Read(s), 0f)); Direction(3).From(s => Math.Max(x.Read(s), 0f));
        }
    }
}
