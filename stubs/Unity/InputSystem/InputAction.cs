// Stand-in for UnityEngine.InputSystem actions (InputAction, InputBinding, setup and rebinding extensions): bindings and overrides are kept; values and interactive rebinding wait for device state.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public sealed class InputAction : IDisposable
    {
        InputBinding[] _bindings = Array.Empty<InputBinding>();

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            if (interactions != null || processors != null) throw new NotImplementedException();
            this.name = name; this.type = type; this.expectedControlType = expectedControlType;
            if (binding != null) this.AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new(_bindings);
        public InputControl activeControl => throw new NotImplementedException();
        public event Action<CallbackContext> performed;
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => Disable();
        public bool WasPressedThisFrame() => throw new NotImplementedException();
        public bool WasReleasedThisFrame() => throw new NotImplementedException();
        public bool IsPressed() => throw new NotImplementedException();
        public TValue ReadValue<TValue>() where TValue : struct => throw new NotImplementedException();

        internal ref InputBinding Binding(int index) => ref _bindings[index];
        internal void Add(InputBinding binding) { Array.Resize(ref _bindings, _bindings.Length + 1); _bindings[^1] = binding; }

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action, InputControl control) { this.action = action; this.control = control; }
            public InputAction action { get; }
            public InputControl control { get; }
            public TValue ReadValue<TValue>() where TValue : struct => throw new NotImplementedException();
        }
    }

    public static class InputActionSetupExtensions
    {
        public static void AddBinding(this InputAction action, string path) => action.Add(new InputBinding { path = path });
        public static CompositeSyntax AddCompositeBinding(this InputAction action, string composite)
        {
            action.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(action);
        }

        public struct CompositeSyntax
        {
            readonly InputAction _action;
            internal CompositeSyntax(InputAction action) { _action = action; }
            public CompositeSyntax With(string name, string binding)
            {
                _action.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            if (path == null) throw new ArgumentException("Binding path cannot be null", nameof(path));
            if ((uint)bindingIndex >= (uint)action.bindings.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            action.Binding(bindingIndex).overridePath = path;
        }
        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.bindings.Count; i++) action.Binding(i).overridePath = null;
        }
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) => new(action, bindingIndex);

        public sealed class RebindingOperation : IDisposable
        {
            internal RebindingOperation(InputAction action, int bindingIndex) { TargetAction = action; BindingIndex = bindingIndex; }
            internal readonly InputAction TargetAction;
            internal readonly int BindingIndex;
            internal readonly List<string> ExcludedPaths = new(), IncludedPaths = new();
            internal string ExpectedControlType, CancelBinding;
            internal bool SuppressMatchingEvents;
            internal float WaitForAnother;
            internal Action<RebindingOperation, string> ApplyBinding;
            internal Action<RebindingOperation> Completed, Canceled;

            public float timeout { get; private set; }
            public double startTime => throw new NotImplementedException();
            public InputControl selectedControl => throw new NotImplementedException();
            public RebindingOperation WithExpectedControlType(string layoutName) { ExpectedControlType = layoutName; return this; }
            public RebindingOperation WithMatchingEventsBeingSuppressed(bool value = true) { SuppressMatchingEvents = value; return this; }
            public RebindingOperation WithControlsExcluding(string path) { ExcludedPaths.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { IncludedPaths.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { CancelBinding = binding; return this; }
            public RebindingOperation WithTimeout(float timeInSeconds) { timeout = timeInSeconds; return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { WaitForAnother = seconds; return this; }
            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback) { ApplyBinding = callback; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { Completed = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { Canceled = callback; return this; }
            public RebindingOperation Start() => throw new NotImplementedException();
            public void Cancel() => throw new NotImplementedException();
            public void Dispose() => throw new NotImplementedException();
        }
    }
}
