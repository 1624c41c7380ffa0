// Stand-in for UnityEngine.InputSystem actions (InputAction, InputBinding, composites, setup and rebinding extensions): Unity's default interactions, disambiguation and interactive rebinding over the stand-in devices.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Imitates Unity's input actions: each action's bindings are resolved against the connected
    /// devices, including the 2DVector and ButtonWithOneModifier composites. Changes in device
    /// state then drive the started, performed and canceled callbacks for value, button and
    /// pass-through actions. Binding overrides and interactive rebinding rewrite the binding paths.
    /// </summary>
    public enum InputActionType { Value = 0, Button = 1, PassThrough = 2 }
    public enum InputActionPhase { Disabled = 0, Waiting = 1, Started = 2, Performed = 3, Canceled = 4 }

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
        /// <summary>
        /// The press and release thresholds are fixed here at 0.5 and 0.375. Unity takes them from
        /// InputSettings (defaultButtonPressPoint and buttonReleaseThreshold), so changing those
        /// settings has no effect in this stub.
        /// </summary>
        const float PressPoint = .5f, ReleasePoint = PressPoint * .75f;
        InputBinding[] _bindings = Array.Empty<InputBinding>();
        BindingSource[] _sources;
        int _generation = -1, _pressedUpdate = -1, _releasedUpdate = -1;
        BindingSource _active;
        float _activeMagnitude;
        bool _pressed, _initialCheck;

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            // Passing any interactions or processors argument throws NotImplementedException in
            // this stub, whereas Unity accepts them and applies them to the action's bindings.
            if (interactions != null || processors != null) throw new NotImplementedException();
            this.name = name; this.type = type; this.expectedControlType = expectedControlType;
            if (binding != null) this.AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new(_bindings);
        public InputControl activeControl { get; private set; }
        public event Action<CallbackContext> started, performed, canceled;

        public void Enable()
        {
            if (enabled) return;
            enabled = true; phase = InputActionPhase.Waiting; _initialCheck = type == InputActionType.Value;
            InputSystem.EnabledActions.Add(this);
        }
        public void Disable()
        {
            if (!enabled) return;
            InputSystem.EnabledActions.Remove(this);
            if (phase is InputActionPhase.Started or InputActionPhase.Performed) Cancel();
            enabled = _pressed = false; phase = InputActionPhase.Disabled;
        }
        public void Dispose() => Disable();
        public bool WasPressedThisFrame() => enabled && _pressedUpdate == InputSystem.UpdateCount && InputSystem.UpdateCount != 0;
        public bool WasReleasedThisFrame() => enabled && _releasedUpdate == InputSystem.UpdateCount && InputSystem.UpdateCount != 0;
        public bool IsPressed() => enabled && _pressed;
        public TValue ReadValue<TValue>() where TValue : struct => _active == null ? default : _active.Read<TValue>(this);

        internal void Add(InputBinding binding) { Array.Resize(ref _bindings, _bindings.Length + 1); _bindings[^1] = binding; Rebound(); }
        internal void Override(int index, string path) { _bindings[index].overridePath = path; Rebound(); }

        void Rebound()
        {
            _generation = -1;
            if (!enabled) return;
            if (phase is InputActionPhase.Started or InputActionPhase.Performed) Cancel();
            _initialCheck = type == InputActionType.Value;
        }

        BindingSource[] Sources
        {
            get
            {
                if (_generation == InputSystem.Generation) return _sources;
                _generation = InputSystem.Generation;
                var sources = new List<BindingSource>();
                for (int i = 0; i < _bindings.Length; i++)
                {
                    if (_bindings[i].isComposite)
                    {
                        var parts = new List<(string, InputControl[])>();
                        for (int j = i + 1; j < _bindings.Length && _bindings[j].isPartOfComposite; j++) parts.Add((_bindings[j].name, Resolve(_bindings[j].effectivePath)));
                        sources.Add(new BindingSource { Composite = _bindings[i].path, Parts = parts.ToArray() });
                    }
                    else if (!_bindings[i].isPartOfComposite) sources.AddRange(Resolve(_bindings[i].effectivePath).Select(c => new BindingSource { Control = c }));
                }
                _sources = sources.ToArray();
                if (_active != null) { _active = null; activeControl = null; _activeMagnitude = 0f; _pressed = false; if (enabled) phase = InputActionPhase.Waiting; }
                return _sources;
            }
        }

        static InputControl[] Resolve(string path) => string.IsNullOrEmpty(path) ? Array.Empty<InputControl>()
            : InputSystem.Devices.SelectMany(d => d.Descendants().Prepend(d)).Where(c => InputControlPath.Matches(path, c)).ToArray();

        internal void InitialStateCheck()
        {
            if (!_initialCheck) return;
            _initialCheck = false;
            foreach (var source in Sources)
                if (enabled && source.Magnitude() > 0f) Trigger(source, source.Controls.FirstOrDefault(c => c.EvaluateMagnitude() > 0f) ?? source.Controls.First());
        }

        internal void OnStateChange(HashSet<InputControl> changed)
        {
            foreach (var source in Sources)
                if (enabled && source.Controls.FirstOrDefault(changed.Contains) is { } control) Trigger(source, control);
        }

        void Trigger(BindingSource source, InputControl control)
        {
            float magnitude = source.Magnitude();
            if (type == InputActionType.PassThrough)
            {
                _active = source; activeControl = control; _activeMagnitude = magnitude;
                Track(magnitude);
                Fire(InputActionPhase.Performed, performed, InputActionPhase.Performed);
                return;
            }
            if (_active != null && _active != source && magnitude <= _activeMagnitude) return;
            if (_active == source && magnitude < _activeMagnitude)
            {
                var best = Sources.Where(s => s != source).OrderByDescending(s => s.Magnitude()).FirstOrDefault();
                if (best != null && best.Magnitude() > magnitude)
                {
                    source = best; magnitude = best.Magnitude();
                    control = best.Controls.FirstOrDefault(c => c.EvaluateMagnitude() > 0f) ?? best.Controls.First();
                }
            }
            Track(magnitude);
            if (magnitude > 0f) { _active = source; activeControl = control; _activeMagnitude = magnitude; }
            if (type == InputActionType.Value)
            {
                if (magnitude <= 0f) { if (phase != InputActionPhase.Waiting) Cancel(); return; }
                if (phase == InputActionPhase.Waiting) Fire(InputActionPhase.Started, started, InputActionPhase.Started);
                Fire(InputActionPhase.Performed, performed, InputActionPhase.Started);
                return;
            }
            if (phase == InputActionPhase.Waiting)
            {
                if (magnitude > 0f) Fire(InputActionPhase.Started, started, InputActionPhase.Started);
                if (magnitude >= PressPoint) Fire(InputActionPhase.Performed, performed, InputActionPhase.Performed);
            }
            else if (phase == InputActionPhase.Started)
            {
                if (magnitude >= PressPoint) Fire(InputActionPhase.Performed, performed, InputActionPhase.Performed);
                else if (magnitude <= 0f) Cancel();
            }
            else if (phase == InputActionPhase.Performed && magnitude <= ReleasePoint) Cancel();
        }

        void Track(float magnitude)
        {
            if (_pressed) { if (magnitude <= ReleasePoint) { _pressed = false; _releasedUpdate = InputSystem.UpdateCount; } }
            else if (magnitude >= PressPoint) { _pressed = true; _pressedUpdate = InputSystem.UpdateCount; }
        }

        void Cancel()
        {
            Fire(InputActionPhase.Canceled, canceled, InputActionPhase.Waiting);
            _active = null; activeControl = null; _activeMagnitude = 0f;
        }

        void Fire(InputActionPhase during, Action<CallbackContext> callback, InputActionPhase after)
        {
            phase = during;
            callback?.Invoke(new CallbackContext(this, activeControl, _active));
            if (phase == during && enabled) phase = after;
        }

        public struct CallbackContext
        {
            readonly BindingSource _source;
            internal CallbackContext(InputAction action, InputControl control, BindingSource source) { this.action = action; this.control = control; _source = source; }
            public InputAction action { get; }
            public InputControl control { get; }
            public TValue ReadValue<TValue>() where TValue : struct => _source == null ? default : _source.Read<TValue>(action);
        }
    }

    // One bound control, or one composite with its parts' controls, as a source of the action's value.
    internal sealed class BindingSource
    {
        internal InputControl Control;
        internal string Composite;
        internal (string part, InputControl[] controls)[] Parts;

        internal IEnumerable<InputControl> Controls => Control != null ? new[] { Control } : Parts.SelectMany(p => p.controls);
        bool IsVector => Control is InputControl<Vector2> || string.Equals(Composite, "2DVector", StringComparison.OrdinalIgnoreCase);
        internal float Magnitude() => Control?.EvaluateMagnitude() ?? (IsVector ? Value().magnitude : Math.Abs(Value().x));

        IEnumerable<InputControl> Part(string part) => Parts.Where(p => string.Equals(p.part, part, StringComparison.OrdinalIgnoreCase)).SelectMany(p => p.controls);
        bool Pressed(string part) => Part(part).Any(c => c.EvaluateMagnitude() >= .5f);
        static long PressOrder(IEnumerable<InputControl> controls) => controls.OfType<ButtonControl>().Select(b => b.PressOrder).DefaultIfEmpty().Max();

        Vector2 Value()
        {
            if (Control is InputControl<Vector2> vector) return vector.ReadValue();
            if (Control is InputControl<float> axis) return new Vector2(axis.ReadValue(), 0f);
            // The 2DVector composite here is always digital and normalized, and a part counts as
            // pressed at magnitude 0.5 or more. Unity's composite also offers analog and
            // non-normalized modes through its mode parameter.
            if (IsVector)
                return new Vector2((Pressed("right") ? 1f : 0f) - (Pressed("left") ? 1f : 0f), (Pressed("up") ? 1f : 0f) - (Pressed("down") ? 1f : 0f)).normalized;
            // Only 2DVector and ButtonWithOneModifier are evaluated. Any other composite, such as
            // 1DAxis or ButtonWithTwoModifiers, throws NotImplementedException here, while Unity
            // supports them.
            if (!string.Equals(Composite, "ButtonWithOneModifier", StringComparison.OrdinalIgnoreCase)) throw new NotImplementedException("Composite " + Composite);
            var button = Part("button").ToArray();
            bool ordered = button.Length > 0 && button.All(c => c is ButtonControl);
            if (!Pressed("modifier") || ordered && PressOrder(Part("modifier")) > PressOrder(button)) return Vector2.zero;
            return new Vector2(button.Select(c => ((InputControl<float>)c).ReadValue()).DefaultIfEmpty().Max(), 0f);
        }

        internal TValue Read<TValue>(InputAction action) where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2) && IsVector) return (TValue)(object)Value();
            if (typeof(TValue) == typeof(float) && !IsVector) return (TValue)(object)Value().x;
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from {(Control != null ? "control '" + Control.path : "composite '" + Composite)}' bound to action '{action.name}' (value type '{(IsVector ? "Vector2" : "float")}')");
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
            action.Override(bindingIndex, path);
        }
        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.bindings.Count; i++) if (action.bindings[i].overridePath != null) action.Override(i, null);
        }
        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            // A negative bindingIndex throws NotImplementedException in this stub, while Unity
            // accepts an interactive rebind that has no target binding.
            if (bindingIndex < 0) throw new NotImplementedException("Rebinding without a target binding");
            if (bindingIndex >= action.bindings.Count) throw new ArgumentOutOfRangeException(nameof(bindingIndex));
            return new RebindingOperation(action, bindingIndex);
        }

        public sealed class RebindingOperation : IDisposable
        {
            const float MagnitudeThreshold = .2f;
            readonly InputAction _action;
            readonly int _bindingIndex;
            readonly List<string> _excluded = new() { "<Pointer>/delta", "<Pointer>/position" }, _included = new();
            readonly List<(InputControl control, float score)> _candidates = new();
            readonly Dictionary<InputControl, float> _starting = new();
            string _expectedControlType, _cancelBinding;
            bool _suppress = true, _started, _done;
            float _waitForAnother = .05f;
            double _lastMatchTime = -1;
            Action<RebindingOperation, string> _apply;
            Action<RebindingOperation> _complete, _cancel;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                _action = action; _bindingIndex = bindingIndex;
                _expectedControlType = action.bindings[bindingIndex].isPartOfComposite ? "Button" : action.expectedControlType;
            }

            public float timeout { get; private set; }
            public double startTime { get; private set; }
            public InputControl selectedControl => _candidates.Count == 0 ? null : _candidates[0].control;
            public RebindingOperation WithExpectedControlType(string layoutName) { _expectedControlType = layoutName; return this; }
            public RebindingOperation WithMatchingEventsBeingSuppressed(bool value = true) { _suppress = value; return this; }
            public RebindingOperation WithControlsExcluding(string path) { _excluded.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { _included.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { _cancelBinding = binding; return this; }
            public RebindingOperation WithTimeout(float timeInSeconds) { timeout = timeInSeconds; return this; }
            public RebindingOperation OnMatchWaitForAnother(float seconds) { _waitForAnother = seconds; return this; }
            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback) { _apply = callback; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _complete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _cancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (_started && !_done) return this;
                if (_action.enabled) throw new InvalidOperationException($"Cannot rebind action '{_action.name}' while it is enabled");
                _started = true; _done = false; _lastMatchTime = -1; _candidates.Clear(); _starting.Clear();
                startTime = InputState.currentTime;
                InputEventListener.Callbacks += OnEvent;
                InputSystem.onAfterUpdate += OnAfterUpdate;
                return this;
            }
            public void Cancel() { if (_started && !_done) OnCancel(); }
            public void Dispose() { Unhook(); _candidates.Clear(); _starting.Clear(); }

            void Unhook() { InputEventListener.Callbacks -= OnEvent; InputSystem.onAfterUpdate -= OnAfterUpdate; }

            void OnEvent(InputEventPtr inputEvent, InputDevice device)
            {
                if (!_started || _done || !inputEvent.IsA<StateEvent>()) return;
                float[] state = inputEvent.Data.State;
                bool matched = false, changed = false;
                foreach (var control in device.allControls)
                {
                    float magnitude = control.Magnitude(state);
                    if (magnitude <= 0f) continue;
                    if (!string.IsNullOrEmpty(_cancelBinding) && InputControlPath.Matches(_cancelBinding, control) && control.Differs(device.State, state)) { OnCancel(); return; }
                    if (control.Noisy || _included.Count > 0 && !_included.Exists(p => InputControlPath.MatchesPrefix(p, control))
                        || _excluded.Exists(p => InputControlPath.MatchesPrefix(p, control))
                        || !string.IsNullOrEmpty(_expectedControlType) && !InputSystem.IsFirstLayoutBasedOnSecond(control.layout, _expectedControlType)) continue;
                    if (!_starting.TryGetValue(control, out float start)) _starting[control] = start = control.Magnitude(device.State);
                    if (magnitude < MagnitudeThreshold || control is ButtonControl button && magnitude < button.pressPointOrDefault || Math.Abs(magnitude - start) < MagnitudeThreshold) continue;
                    matched = true;
                    float score = magnitude + (control.Synthetic ? 0f : 1f);
                    int index = _candidates.FindIndex(c => c.control == control);
                    if (index >= 0 && _candidates[index].score == score) continue;
                    if (index >= 0) _candidates[index] = (control, score); else _candidates.Add((control, score));
                    changed = true;
                }
                if (matched && _suppress) inputEvent.Data.Handled = true;
                if (!changed) return;
                var sorted = _candidates.OrderByDescending(c => c.score).ToList();
                _candidates.Clear(); _candidates.AddRange(sorted);
                if (_waitForAnother > 0f) _lastMatchTime = InputState.currentTime; else Complete();
            }

            void OnAfterUpdate()
            {
                if (!_started || _done) return;
                double now = InputState.currentTime;
                if (_lastMatchTime < 0 && timeout > 0f && now - startTime > timeout) OnCancel();
                else if (_lastMatchTime >= 0 && _candidates.Count > 0 && now >= _lastMatchTime + _waitForAnother) Complete();
            }

            void Complete()
            {
                _lastMatchTime = -1; _done = true; Unhook();
                var control = selectedControl;
                string path = "<" + control.device.layout + ">" + control.path.Substring(control.device.path.Length);
                if (_apply != null) _apply(this, path); else _action.ApplyBindingOverride(_bindingIndex, path);
                _complete?.Invoke(this);
            }

            void OnCancel() { _lastMatchTime = -1; _done = true; Unhook(); _cancel?.Invoke(this); }
        }
    }
}
