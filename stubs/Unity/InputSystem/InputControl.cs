// Stand-in for UnityEngine.InputSystem.InputControl and the Controls namespace: named control trees with Unity's names, layouts and paths; values wait for device state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        readonly List<InputControl> _children = new();
        public string name { get; private set; }
        public string displayName { get; private set; }
        public string layout { get; private set; }
        public InputDevice device => Parent?.device ?? this as InputDevice;
        public string path => Parent?.path + "/" + name;
        public float EvaluateMagnitude() => throw new NotImplementedException();

        internal InputControl Parent { get; private set; }
        internal void Init(string name, string displayName, string layout) { this.name = name; this.displayName = displayName; this.layout = layout; }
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
        internal InputControl Find(string childName) => _children.Find(c => string.Equals(c.name, childName, StringComparison.OrdinalIgnoreCase));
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
        public TValue ReadValue() => throw new NotImplementedException();
        public TValue ReadUnprocessedValue() => throw new NotImplementedException();
        public bool ReadValueFromEvent(InputEventPtr inputEvent, out TValue value) => throw new NotImplementedException();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        public float pressPointOrDefault => .5f;
        public bool isPressed => throw new NotImplementedException();
        public bool wasPressedThisFrame => throw new NotImplementedException();
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control() => AddAll<AxisControl>("x:X|y:Y", "Axis");
    }

    public class StickControl : Vector2Control
    {
        public StickControl() => AddAll<ButtonControl>("up:Up|down:Down|left:Left|right:Right", "Button");
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl() => AddAll<ButtonControl>("up:Up|down:Down|left:Left|right:Right", "Button");
    }

    public class DeltaControl : Vector2Control
    {
        public DeltaControl() => AddAll<AxisControl>("up:Up|down:Down|left:Left|right:Right", "Axis");
    }
}
