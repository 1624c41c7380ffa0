/*
 * Builds a static input layer on the Unity Input System. Ensure creates the named actions with
 * keyboard, mouse and gamepad defaults, derives rebindable slots from them, applies overrides
 * saved in PlayerPrefs and hooks device-change and after-update callbacks. Each dynamic update,
 * Snapshot advances FrameStamp and records pressed and released action names and vector values,
 * and most query members read that snapshot. Interactive rebinding disables every action, captures
 * one control, checks it against other slots and either applies it or leaves a pending choice.
 * When the capture ends, input stays blocked for a frame and until the captured control is
 * released.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace GoldDigger
{
    public static class GameInput
    {
        /// <summary>
        /// PlayerPrefs key for the JSON from SaveBindings; InitializeBindings loads it and
        /// ResetBindings deletes it.
        /// </summary>
        public const string BindingSaveKey = "input.bindings.v1";
        static readonly List<BindingSlot> BindingSlots = new();
        /// <summary>
        /// Non-null while a capture runs, which makes IsRebinding and InputBlocked true.
        /// </summary>
        static InputActionRebindingExtensions.RebindingOperation _rebinding;
        /// <summary>
        /// Control that ended the last capture; InputBlocked stays true while it is still pressed
        /// past .2, so the key just bound does not also fire its action.
        /// </summary>
        static InputControl _releaseGate;
        /// <summary>
        /// Cancel button seen by CaptureCancellationEvent during the current capture; it is
        /// preferred as the release gate when the capture is cancelled.
        /// </summary>
        static InputControl _captureCancelControl;
        /// <summary>
        /// Last FrameStamp on which input is blocked; -1 blocks nothing.
        /// </summary>
        static int _blockedThrough = -1;
        /// <summary>
        /// Realtime when a gamepad Start press was first seen during a controller capture, or -1
        /// while no pad holds Start.
        /// </summary>
        static float _cancelHeldAt = -1f;
        static bool _ready, _controller, _mouseInput;
        static bool _displayModeShortcut, _displayModeShortcutPerformed;
        /// <summary>
        /// _mouseMotion sums mouse movement inside a .25 s window to decide a device switch;
        /// _previousMouseDelta is the last delta read this update and is zeroed by Snapshot.
        /// </summary>
        static Vector2 _mouseMotion, _previousMouseDelta;
        static float _mouseMotionStarted;
        static Gamepad _activePad;
        /// <summary>
        /// Direction currently held and the pulse already computed for this frame; _repeatAt is
        /// when the held direction next repeats.
        /// </summary>
        static Vector2 _navigationHeld, _navigationPulse;
        static float _repeatAt;

        /// <summary>
        /// One rebindable non-composite binding. Index points into the action's bindings list.
        /// Context is a bit mask tested with &amp; in BindingConflicts: 1 for gameplay, 2 for
        /// menus, 3 for both, so gameplay and menu slots never conflict.
        /// </summary>
        public sealed class BindingSlot
        {
            /// <summary>
            /// Saved overrides are matched by this Id, which joins action, binding name and default
            /// path, so changing a default path drops saved entries for that slot.
            /// </summary>
            public string Id;
            public string Action;
            public string Label;
            public string DefaultPath;
            public int Index;
            public int Context;
            public bool Controller;
            public bool Menu;
            public bool Vector;
            /// <summary>
            /// BindingConflicts skips slots where this is false, so Grenade, Tool5 and Tool6 never
            /// count as a conflict.
            /// </summary>
            public bool AvailableInControls => Action is not ("Grenade" or "Tool5" or "Tool6");
            /// <summary>
            /// Read live from the action, so it includes any override.
            /// </summary>
            public string Path => GetAction(Action).bindings[Index].effectivePath;
        }
        [Serializable] sealed class SavedBinding { public string id; public string path; }
        [Serializable] sealed class SavedBindings { public List<SavedBinding> bindings = new(); }

        /// <summary>
        /// Effective Cancel path for the device kind being captured; pressing it ends the capture.
        /// </summary>
        public static string CaptureCancelPath { get; private set; }
        public static List<BindingSlot> PendingConflicts { get; } = new();
        /// <summary>
        /// Whole seconds left of the 10 s timeout, rounded up: 3.2 s elapsed gives ceil(6.8) = 7.
        /// Gives 0 when no capture runs.
        /// </summary>
        public static int RebindSecondsRemaining => _rebinding == null ? 0 : Mathf.CeilToInt(Mathf.Max(0f, _rebinding.timeout - (float)(InputState.currentTime - _rebinding.startTime)));
        /// <summary>
        /// Incremented on every load, set or reset of overrides.
        /// </summary>
        public static int BindingRevision { get; private set; }
        public static IReadOnlyList<BindingSlot> Bindings { get { Ensure(); return BindingSlots; } }
        public static BindingSlot CapturingBinding { get; private set; }
        public static BindingSlot PendingBinding { get; private set; }
        public static string PendingPath { get; private set; }
        public static string BindingMessage { get; private set; }
        public static bool IsRebinding => _rebinding != null;
        /// <summary>
        /// Blocked during a capture, through _blockedThrough, and while the release gate is still
        /// pressed. Once the gate drops to .2 or below, or its device is gone, it is cleared so
        /// later reads skip the check.
        /// </summary>
        public static bool InputBlocked
        {
            get
            {
                if (_rebinding != null || FrameStamp <= _blockedThrough) return true;
                if (_releaseGate == null) return false;
                if (_releaseGate.device.added && _releaseGate.EvaluateMagnitude() > .2f) return true;
                _releaseGate = null;
                return false;
            }
        }

        /// <summary>
        /// Builds one slot per non-composite binding of every action except KeyboardActivity,
        /// MouseLook and ToolScroll. Composite headers are skipped but their parts are kept, so
        /// Move gives a leftStick slot plus four WASD slots. Needs the actions to exist, so Ensure
        /// calls it last.
        /// </summary>
        static void InitializeBindings()
        {
            BindingSlots.Clear();
            foreach (var pair in Actions)
            {
                if (pair.Key is "KeyboardActivity" or "MouseLook" or "ToolScroll") continue;
                bool menu = pair.Key is "Navigate" or "Submit" or "Cancel" or "Pin" or "Prerequisite" or "DetailScroll" or "MenuFocus" or "TreeFocus" or "ResetTree";
                for (int i = 0; i < pair.Value.bindings.Count; i++)
                {
                    var binding = pair.Value.bindings[i];
                    if (binding.isComposite) continue;
                    string path = binding.path ?? "";
                    // Device kind comes from the default path prefix. NextTool's empty second
                    // binding therefore becomes a keyboard/mouse slot with no default.
                    bool controller = path.StartsWith("<Gamepad>", StringComparison.Ordinal);
                    string label = ActionLabel(pair.Key);
                    // Composite parts get the part name, e.g. "Move · Up".
                    if (binding.isPartOfComposite) label += " · " + binding.name;
                    // Navigate has both dpad and leftStick gamepad bindings, so the suffix tells
                    // them apart.
                    if (pair.Key == "Navigate" && controller) label += path.EndsWith("dpad") ? " · D-pad" : " · Stick";
                    if (pair.Key == "Submit" && path.Contains("numpad")) label += " · Numpad";
                    // Pause and Proficiencies get Context 3 and can clash with both gameplay and
                    // menu slots. Vector is true only for a whole Vector2 control such as Move's
                    // leftStick, not for its W part.
                    BindingSlots.Add(new BindingSlot
                    {
                        Id = pair.Key + "|" + binding.name + "|" + path,
                        Action = pair.Key,
                        Index = i,
                        DefaultPath = path,
                        Label = label,
                        Context = pair.Key is "Pause" or "Proficiencies" ? 3 : menu ? 2 : 1,
                        Controller = controller,
                        Menu = menu,
                        Vector = !binding.isPartOfComposite && pair.Value.expectedControlType == "Vector2"
                    });
                }
            }
            // An empty string, meaning nothing was saved, leaves the defaults in place.
            LoadBindings(PlayerPrefs.GetString(BindingSaveKey));
        }

        /// <summary>
        /// Display names; an unknown action name is returned unchanged.
        /// </summary>
        public static string ActionLabel(string action) => action switch
        {
            "Move" => "Move", "StickLook" => "Look stick", "Jump" => "Jump / Hover",
            "Primary" => "Primary tool", "Secondary" => "Secondary tool", "Interact" => "Interact / Deposit",
            "Relocate" => "Pack Pocket Bank", "Grenade" => "Throw grenade", "Proficiencies" => "Open skill tree",
            "Pause" => "Pause", "NextTool" => "Next tool", "PreviousTool" => "Previous tool",
            "Overdrive" => "Chute overdrive", "QuickBuy" => "Learn pinned upgrade", "Navigate" => "Menu navigation",
            "Submit" => "Confirm / Learn", "Cancel" => "Back / Cancel", "Pin" => "Pin upgrade",
            "Prerequisite" => "Inspect prerequisite", "MenuFocus" => "Focus tree header", "TreeFocus" => "Focus tree nodes",
            "ResetTree" => "Reset tree view", "DetailScroll" => "Scroll details / Lists", "Tool1" => "Equip Hands", "Tool2" => "Equip Shovel",
            "Tool3" => "Equip Magnet", "Tool4" => "Equip Pocket Bank", "Tool5" => "Equip Vacuum", "Tool6" => "Equip Tiny Magnet",
            _ => action,
        };

        /// <summary>
        /// Returns the first slot for this action and device kind, or null. part filters on the
        /// composite part name ignoring case, so FindBinding("Move", false, "up") gives the W slot.
        /// Navigate's controller lookup without a part gives the dpad slot.
        /// </summary>
        public static BindingSlot FindBinding(string action, bool controller, string part = null)
        {
            Ensure();
            return BindingSlots.Find(s => s.Action == action && s.Controller == controller &&
                (part == null || string.Equals(GetAction(action).bindings[s.Index].name, part, StringComparison.OrdinalIgnoreCase)));
        }
        public static string BindingPath(string action, bool controller, string part = null) => FindBinding(action, controller, part)?.Path;
        /// <summary>
        /// Buttons 0, 1 and 2 are left, right and middle; with defaults,
        /// MatchesMouseButton("Primary", 0) is true.
        /// </summary>
        public static bool MatchesMouseButton(string action, int button) =>
            BindingPath(action, false) == "<Mouse>/" + (button == 0 ? "leftButton" : button == 1 ? "rightButton" : button == 2 ? "middleButton" : "");

        /// <summary>
        /// Only slots carrying an override are written, so slots left at defaults follow any later
        /// change to the defaults.
        /// </summary>
        public static string SaveBindings()
        {
            Ensure();
            var saved = new SavedBindings();
            foreach (var slot in BindingSlots)
                if (Actions[slot.Action].bindings[slot.Index].overridePath != null)
                    saved.bindings.Add(new SavedBinding { id = slot.Id, path = slot.Path });
            return JsonUtility.ToJson(saved);
        }

        /// <summary>
        /// Removes every override first, so loading replaces rather than merges. Entries with an
        /// unknown Id or a path ValidPath rejects are skipped. Unreadable JSON throws before
        /// anything is applied and leaves defaults with a message. The revision bump and cleared
        /// values stop a stale press leaking through.
        /// </summary>
        public static void LoadBindings(string json)
        {
            Ensure();
            BindingMessage = null;
            foreach (var action in Actions.Values) action.RemoveAllBindingOverrides();
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var saved = JsonUtility.FromJson<SavedBindings>(json);
                    if (saved?.bindings != null)
                        foreach (var entry in saved.bindings)
                        {
                            // A null entry is skipped instead of being matched.
                            var slot = entry == null ? null : BindingSlots.Find(s => s.Id == entry.id);
                            if (slot != null && ValidPath(slot, entry.path)) GetAction(slot.Action).ApplyBindingOverride(slot.Index, entry.path);
                        }
                }
                catch (ArgumentException) { BindingMessage = "Saved controls could not be read. Defaults restored."; }
            }
            BindingRevision++;
            ClearInputValues();
        }

        /// <summary>
        /// Accepts a path only if its device is Gamepad for controller slots, or Keyboard or Mouse
        /// otherwise, and its control layout derives from Vector2 or Button to match the slot.
        /// "&lt;Keyboard&gt;/w" fails for a Vector slot because a key is a button.
        /// </summary>
        static bool ValidPath(BindingSlot slot, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string device = InputControlPath.TryGetDeviceLayout(path);
            if (slot.Controller ? device != "Gamepad" : device != "Keyboard" && device != "Mouse") return false;
            // Left mouse may not drive Cancel, Pause or Proficiencies; BeginRebind excludes it for
            // the same actions.
            if (path == "<Mouse>/leftButton" && slot.Action is "Cancel" or "Pause" or "Proficiencies") return false;
            string layout = InputControlPath.TryGetControlLayout(path);
            return layout != null && InputSystem.IsFirstLayoutBasedOnSecond(layout, slot.Vector ? "Vector2" : "Button");
        }
        /// <summary>
        /// Throws ArgumentException for a null slot or a rejected path. save false lets
        /// AcceptPendingBinding apply two overrides and persist once.
        /// </summary>
        public static void SetBinding(BindingSlot slot, string path, bool save = true)
        {
            if (slot == null || !ValidPath(slot, path)) throw new ArgumentException("Unsupported input for this binding.");
            GetAction(slot.Action).ApplyBindingOverride(slot.Index, path);
            BindingRevision++;
            ClearInputValues();
            if (save) PersistBindings();
        }
        static void PersistBindings() { PlayerPrefs.SetString(BindingSaveKey, SaveBindings()); PlayerPrefs.Save(); }
        /// <summary>
        /// Stops any capture and pending choice before clearing overrides, so no callback
        /// re-applies an override afterwards.
        /// </summary>
        public static void ResetBindings()
        {
            Ensure(); CancelRebind(); CancelPendingBinding();
            foreach (var action in Actions.Values) action.RemoveAllBindingOverrides();
            PlayerPrefs.DeleteKey(BindingSaveKey); PlayerPrefs.Save(); BindingRevision++; ClearInputValues();
            BindingMessage = "Default controls restored.";
        }

        /// <summary>
        /// A conflict is another available slot of the same device kind with an overlapping Context
        /// whose effective path equals path, ignoring case. Binding Interact to space clashes with
        /// Jump, but Jump and Submit share space because contexts 1 and 2 do not overlap.
        /// </summary>
        public static List<BindingSlot> BindingConflicts(BindingSlot slot, string path)
        {
            var conflicts = new List<BindingSlot>();
            foreach (var other in BindingSlots)
                if (other != slot && other.AvailableInControls && other.Controller == slot.Controller && (other.Context & slot.Context) != 0 &&
                    (slot.Action != "QuickBuy" && other.Action != "QuickBuy") &&
                    string.Equals(other.Path, path, StringComparison.OrdinalIgnoreCase)) conflicts.Add(other);
            return conflicts;
        }

        /// <summary>
        /// Cancels any earlier capture, disables every action so the captured press fires nothing,
        /// then listens for one control of the expected type. Mouse motion, scroll and anyKey are
        /// excluded. After a match it waits .75 s on controllers and .1 s otherwise for a better
        /// candidate, and it times out after 10 s.
        /// </summary>
        public static void BeginRebind(BindingSlot slot)
        {
            Ensure(); CancelRebind(); CancelPendingBinding(); BindingMessage = null;
            CapturingBinding = slot; CaptureCancelPath = BindingPath("Cancel", slot.Controller); _captureCancelControl = null; _cancelHeldAt = -1f;
            foreach (var action in Actions.Values) action.Disable();
            ClearInputValues();
            _rebinding = GetAction(slot.Action).PerformInteractiveRebinding(slot.Index)
                .WithExpectedControlType(slot.Vector ? "Vector2" : "Button")
                .WithMatchingEventsBeingSuppressed(false).WithControlsExcluding("<Keyboard>/anyKey").WithControlsExcluding("<Mouse>/position")
                .WithControlsExcluding("<Mouse>/delta").WithControlsExcluding("<Mouse>/scroll").WithCancelingThrough(CaptureCancelPath)
                .WithTimeout(10f).OnMatchWaitForAnother(slot.Controller ? .75f : .1f)
                .OnApplyBinding((operation, _) =>
                {
                    // The captured control's device becomes the active input device.
                    var control = operation.selectedControl; if (control.device is Gamepad pad) SetDevice(pad);
                    else SetDevice(null, control.device is Mouse);
                    // Swaps the concrete device path for the generic layout: "/Keyboard/space"
                    // becomes "<Keyboard>/space", so the binding works on any device of that kind.
                    string captured = (control.device is Gamepad ? "<Gamepad>" : control.device is Keyboard ? "<Keyboard>" : "<Mouse>") + control.path.Substring(control.device.path.Length);
                    PendingBinding = slot; PendingPath = captured;
                    PendingConflicts.Clear(); PendingConflicts.AddRange(BindingConflicts(slot, captured));
                    // With no conflicts the binding is applied at once; otherwise it stays pending
                    // until AcceptPendingBinding or CancelPendingBinding is called.
                    if (PendingConflicts.Count == 0) AcceptPendingBinding(false);
                })
                .OnComplete(operation => { _releaseGate = operation.selectedControl; FinishRebind(); })
                .OnCancel(operation => { _releaseGate = CaptureCancellationControl() ?? operation.selectedControl; BindingMessage = "Rebinding cancelled."; FinishRebind(); });
            // Each call adds an allowed path. Keyboard slots accept keyboard and mouse, except
            // Submit, which accepts keyboard only.
            if (slot.Controller) _rebinding.WithControlsHavingToMatchPath("<Gamepad>");
            else { _rebinding.WithControlsHavingToMatchPath("<Keyboard>"); if (slot.Action != "Submit") _rebinding.WithControlsHavingToMatchPath("<Mouse>"); if (slot.Action is "Cancel" or "Pause" or "Proficiencies") _rebinding.WithControlsExcluding("<Mouse>/leftButton"); }
            // The operation reports no cancel control, so raw events are watched to learn which
            // button cancelled. FinishRebind and DisposeRebinding unhook it.
            InputSystem.onEvent += CaptureCancellationEvent;
            _rebinding.Start();
        }
        public static void CancelRebind() { _rebinding?.Cancel(); }

        /// <summary>
        /// Scans state events for a button that matches the Cancel path, or for Escape, pressed
        /// past its press point, and stores the first one found.
        /// </summary>
        static void CaptureCancellationEvent(InputEventPtr inputEvent, InputDevice device)
        {
            if (_rebinding == null || !inputEvent.IsA<StateEvent>() && !inputEvent.IsA<DeltaStateEvent>()) return;
            foreach (var control in device.allControls)
            {
                if (control is not ButtonControl button || !InputControlPath.Matches(CaptureCancelPath, control) && control != (device as Keyboard)?.escapeKey) continue;
                if (button.ReadValueFromEvent(inputEvent, out var value) && value >= button.pressPointOrDefault) { _captureCancelControl = control; return; }
            }
        }
        /// <summary>
        /// Runs every snapshot. Escape cancels at once. For controller slots, holding Start on any
        /// pad for .6 s cancels, so a short Start tap can still be captured.
        /// </summary>
        static void CheckCaptureCancellation()
        {
            if (_rebinding == null) return;
            if (Keyboard.current?.escapeKey.isPressed == true) { CancelRebind(); return; }
            if (!CapturingBinding.Controller) return;
            bool pressed = false;
            foreach (var pad in Gamepad.all) pressed |= pad.startButton.isPressed;
            if (!pressed) _cancelHeldAt = -1f;
            else { if (_cancelHeldAt < 0f) _cancelHeldAt = Time.realtimeSinceStartup; if (Time.realtimeSinceStartup - _cancelHeldAt >= .6f) CancelRebind(); }
        }
        /// <summary>
        /// Picks the control that caused the cancel so it can gate input until released: the
        /// recorded control, then Escape, then Start, then any control on the Cancel path above .5.
        /// Returns null if none.
        /// </summary>
        static InputControl CaptureCancellationControl()
        {
            if (_captureCancelControl != null) return _captureCancelControl;
            if (Keyboard.current?.escapeKey.isPressed == true) return Keyboard.current.escapeKey;
            if (CapturingBinding.Controller) foreach (var pad in Gamepad.all) if (pad.startButton.isPressed) return pad.startButton;
            using var controls = InputSystem.FindControls(CaptureCancelPath);
            foreach (var control in controls) if (control.EvaluateMagnitude() > .5f) return control;
            return null;
        }

        /// <summary>
        /// Clears _rebinding before re-enabling actions, so IsRebinding is already false when they
        /// come back on.
        /// </summary>
        static void FinishRebind()
        {
            InputSystem.onEvent -= CaptureCancellationEvent; _captureCancelControl = null;
            var operation = _rebinding; _rebinding = null; CapturingBinding = null; CaptureCancelPath = null; operation?.Dispose();
            foreach (var action in Actions.Values) action.Enable();
            // Blocks this frame and the next, e.g. FrameStamp 40 blocks through 41, and the
            // release gate covers a longer hold.
            _blockedThrough = FrameStamp + 1;
            ClearInputValues();
        }
        /// <summary>
        /// Full teardown used by Reset. It fires no completion callbacks and leaves actions
        /// disabled, because Reset disposes them next.
        /// </summary>
        static void DisposeRebinding() { InputSystem.onEvent -= CaptureCancellationEvent; _captureCancelControl = null; _rebinding?.Dispose(); _rebinding = null; CapturingBinding = null; _releaseGate = null; _blockedThrough = -1; CaptureCancelPath = null; CancelPendingBinding(); BindingMessage = null; }
        /// <summary>
        /// A swap needs exactly one conflict of the same Vector kind that can take the pending
        /// slot's current path.
        /// </summary>
        public static bool CanSwapPending => PendingBinding != null && PendingConflicts.Count == 1 &&
            PendingConflicts[0].Vector == PendingBinding.Vector && !string.IsNullOrEmpty(PendingBinding.Path) &&
            ValidPath(PendingConflicts[0], PendingBinding.Path);
        /// <summary>
        /// Refuses when Submit would share a control with Cancel, Pause or Proficiencies, in either
        /// direction. It also refuses when two parts of one composite would take opposite
        /// directions, e.g. Move Up and Down both on W.
        /// </summary>
        public static bool CanUsePending
        {
            get
            {
                if (PendingBinding == null) return false;
                foreach (var other in PendingConflicts)
                {
                    bool legacyMenuPrimary = PendingBinding.Action == "Submit" && other.Action is "Cancel" or "Pause" or "Proficiencies";
                    bool staleMenuPrimary = other.Action == "Submit" && PendingBinding.Action is "Cancel" or "Pause" or "Proficiencies";
                    if (legacyMenuPrimary || staleMenuPrimary) return false;
                    if (PendingBinding.Action == other.Action && GetAction(other.Action).bindings[other.Index].isPartOfComposite)
                    {
                        string a = GetAction(other.Action).bindings[PendingBinding.Index].name.ToLowerInvariant();
                        string b = GetAction(other.Action).bindings[other.Index].name.ToLowerInvariant();
                        if (a == "up" && b == "down" || a == "down" && b == "up" || a == "left" && b == "right" || a == "right" && b == "left") return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// Without swap, the conflicting slots keep the same control as the new binding. With swap,
        /// the single conflict takes the pending slot's old path.
        /// </summary>
        public static void AcceptPendingBinding(bool swap)
        {
            if (PendingBinding == null || !swap && !CanUsePending) return;
            if (swap)
            {
                if (!CanSwapPending) return;
                // Must run first, because PendingBinding.Path reads the live binding that the next
                // SetBinding overwrites.
                SetBinding(PendingConflicts[0], PendingBinding.Path, false);
            }
            SetBinding(PendingBinding, PendingPath, false);
            // The message is built before CancelPendingBinding nulls PendingBinding.
            PersistBindings(); BindingMessage = PendingBinding.Label + " updated."; CancelPendingBinding(); _blockedThrough = FrameStamp + 1;
        }
        public static void CancelPendingBinding() { PendingBinding = null; PendingPath = null; PendingConflicts.Clear(); }

        public static bool UsesController { get { Ensure(); return _controller; } }
        public static Gamepad ActiveGamepad { get { Ensure(); return _activePad; } }
        public static bool MouseWasLastInput { get { Ensure(); return _mouseInput; } }
        public static int DeviceRevision { get; private set; }
        /// <summary>
        /// Counts dynamic updates seen by Snapshot.
        /// </summary>
        public static int FrameStamp { get; private set; }

        /// <summary>
        /// Runs at subsystem registration and returns every static field to its initial state, so
        /// the next Ensure rebuilds from scratch.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            DisposeRebinding();
            InputSystem.onDeviceChange -= OnDeviceChange;
            InputSystem.onAfterUpdate -= Snapshot;
            foreach (var action in Actions.Values) action.Dispose();
            Actions.Clear();
            ActionDevices.Clear();
            Presses.Clear(); Releases.Clear();
            _move = _mouseLook = _stickLook = _toolScroll = _navigate = Vector2.zero;
            _ready = _controller = _mouseInput = false;
            _activePad = null;
            _displayModeShortcut = _displayModeShortcutPerformed = false;
            _mouseMotion = _previousMouseDelta = Vector2.zero;
            _mouseMotionStarted = 0f;
            _navigationFrame = -1; _navigationHeld = _navigationPulse = Vector2.zero; _repeatAt = 0f;
            DeviceRevision = FrameStamp = 0;
            BindingSlots.Clear();
            BindingRevision = 0;
            MenuNavigation.Reset();
        }

        /// <summary>
        /// Runs before scene load and lazily from the accessors. _ready is set first so the nested
        /// Ensure calls from InitializeBindings and LoadBindings return at once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Ensure()
        {
            if (_ready) return;
            _ready = true;
            // The stick binding comes first, so Move's composite header is index 1 and W to D are
            // indices 2 to 5.
            Add("Move", InputActionType.Value, "<Gamepad>/leftStick").AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            Add("MouseLook", InputActionType.PassThrough, "<Mouse>/delta");
            Add("StickLook", InputActionType.Value, "<Gamepad>/rightStick");
            Add("Jump", InputActionType.Button, "<Keyboard>/space", "<Gamepad>/buttonSouth");
            Add("Primary", InputActionType.Button, "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
            Add("Secondary", InputActionType.Button, "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            Add("Interact", InputActionType.Button, "<Keyboard>/e", "<Gamepad>/buttonWest");
            Add("Relocate", InputActionType.Button, "<Keyboard>/f", "<Gamepad>/rightStickPress");
            Add("Grenade", InputActionType.Button, "<Keyboard>/g", "<Gamepad>/buttonNorth");
            Add("Proficiencies", InputActionType.Button, "<Keyboard>/q", "<Gamepad>/select");
            Add("Pause", InputActionType.Button, "<Keyboard>/escape", "<Gamepad>/start");
            // The empty second binding gives keyboard users a slot with no default.
            Add("NextTool", InputActionType.Button, "<Gamepad>/rightShoulder", "");
            Add("PreviousTool", InputActionType.Button, "<Gamepad>/leftShoulder", "");
            Add("ToolScroll", InputActionType.PassThrough, "<Mouse>/scroll");
            Add("Overdrive", InputActionType.Button, "<Keyboard>/r", "<Gamepad>/dpad/up");
            // Keyboard default is Shift+R, sharing R with Overdrive; QuickBuyConsumesOverdrive
            // reports when their active controls match.
            Add("QuickBuy", InputActionType.Button, "<Gamepad>/dpad/down")
                .AddCompositeBinding("ButtonWithOneModifier").With("Modifier", "<Keyboard>/shift").With("Button", "<Keyboard>/r");
            // Tool1 to Tool6 use keys 1 to 6, keyboard only.
            for (int i = 1; i <= 6; i++) Add("Tool" + i, InputActionType.Button, "<Keyboard>/" + i);
            Add("Navigate", InputActionType.Value, "<Gamepad>/dpad", "<Gamepad>/leftStick").AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            Add("Submit", InputActionType.Button, "<Keyboard>/enter", "<Keyboard>/numpadEnter", "<Gamepad>/buttonSouth");
            Add("Cancel", InputActionType.Button, "<Keyboard>/escape", "<Gamepad>/buttonEast");
            Add("Pin", InputActionType.Button, "<Gamepad>/buttonWest", "<Mouse>/rightButton");
            Add("Prerequisite", InputActionType.Button, "<Keyboard>/p", "<Gamepad>/buttonNorth");
            Add("MenuFocus", InputActionType.Button, "<Keyboard>/tab", "<Gamepad>/rightShoulder");
            Add("TreeFocus", InputActionType.Button, "<Gamepad>/leftShoulder", "<Keyboard>/backquote");
            Add("ResetTree", InputActionType.Button, "<Keyboard>/home", "<Gamepad>/leftStickPress");
            Add("DetailScroll", InputActionType.Value, "<Gamepad>/rightStick").AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/pageUp").With("Down", "<Keyboard>/pageDown");
            // Any key performs this action, so OnPerformed switches to keyboard; it has no slot.
            Add("KeyboardActivity", InputActionType.Button, "<Keyboard>/anyKey");
            InitializeBindings();
            foreach (var action in Actions.Values) action.Enable();
            InputSystem.onDeviceChange += OnDeviceChange;
            InputSystem.onAfterUpdate += Snapshot;
        }
        static readonly Dictionary<string, InputAction> Actions = new();
        static readonly HashSet<string> Presses = new(), Releases = new();
        static readonly Dictionary<string, InputDevice> ActionDevices = new();
        static Vector2 _move, _mouseLook, _stickLook, _toolScroll, _navigate;

        /// <summary>
        /// Button actions expect Button and all others, including pass-through MouseLook and
        /// ToolScroll, expect Vector2. Every action routes performed to OnPerformed.
        /// </summary>
        static InputAction Add(string name, InputActionType type, params string[] bindings)
        {
            var action = new InputAction(name, type, expectedControlType: type == InputActionType.Button ? "Button" : "Vector2");
            foreach (string path in bindings) action.AddBinding(path);
            action.performed += OnPerformed;
            Actions.Add(name, action); return action;
        }

        /// <summary>
        /// Records the device behind each action and switches the active device, ignoring small
        /// stick, scroll and mouse noise. Anything performed while Alt+Enter is held marks the
        /// display shortcut for the next snapshot.
        /// </summary>
        static void OnPerformed(InputAction.CallbackContext context)
        {
            if (DisplayModeShortcutHeld) _displayModeShortcutPerformed = true;
            var device = context.control.device;
            ActionDevices[context.action.name] = device;
            // Adds the change since the last delta read this update. Movement must reach 2 units
            // (sqrMagnitude 4) within a .25 s window to count: 1.5 then 1.5 units right makes 3
            // and switches. Jitter alone never leaves the gamepad.
            if (context.action.name == "MouseLook")
            {
                Vector2 motion = context.ReadValue<Vector2>();
                if (motion == Vector2.zero) { _previousMouseDelta = Vector2.zero; return; }
                if (Time.unscaledTime - _mouseMotionStarted > .25f) { _mouseMotion = Vector2.zero; _mouseMotionStarted = Time.unscaledTime; }
                _mouseMotion += motion - _previousMouseDelta;
                _previousMouseDelta = motion;
                if (_mouseMotion.sqrMagnitude < 4f) return;
                _mouseMotion = Vector2.zero;
                _mouseMotionStarted = Time.unscaledTime;
            }
            if (context.action.name == "Move" || context.action.name == "StickLook" || context.action.name == "Navigate" || context.action.name == "DetailScroll")
            {
                // Raw stick values must exceed .2 in magnitude (.04 squared); other vectors need
                // .1.
                if (context.control is StickControl stick) { if (stick.ReadUnprocessedValue().sqrMagnitude <= .04f) return; }
                else if (context.ReadValue<Vector2>().sqrMagnitude < .01f) return;
            }
            if (context.action.name == "ToolScroll" && context.ReadValue<Vector2>().sqrMagnitude < .01f) return;
            if (device is Gamepad pad) SetDevice(pad);
            else if (device is Keyboard or Mouse) SetDevice(null, device is Mouse);
        }

        /// <summary>
        /// Returns early when kind, mouse flag and pad are all unchanged. Switching to a controller
        /// restarts the mouse window so earlier motion cannot switch straight back. Cursor
        /// visibility changes only while the cursor is unlocked.
        /// </summary>
        static void SetDevice(Gamepad pad, bool mouse = false)
        {
            bool controller = pad != null;
            if (controller == _controller && mouse == _mouseInput && (!controller || pad == _activePad)) return;
            _controller = controller; _activePad = pad; _mouseInput = mouse;
            if (controller) { _mouseMotion = Vector2.zero; _mouseMotionStarted = Time.unscaledTime; }
            DeviceRevision++;
            if (Application.isPlaying && Cursor.lockState == CursorLockMode.None) Cursor.visible = !controller;
        }

        /// <summary>
        /// Cancels a capture when the active pad or the capturing pad goes away. Falls back to
        /// keyboard when the active pad is removed, disconnected or disabled.
        /// </summary>
        static void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            if (IsRebinding && device is Gamepad && change is InputDeviceChange.Removed or InputDeviceChange.Disconnected or InputDeviceChange.Disabled)
                if (device == _activePad || device == _rebinding.selectedControl?.device) CancelRebind();
            if (device != _activePad) return;
            if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected || change == InputDeviceChange.Disabled)
                SetDevice(null);
        }

        /// <summary>
        /// Ignores non-dynamic updates, so FrameStamp advances once per frame. While blocked or
        /// during Alt+Enter, all values are zeroed and no presses are recorded.
        /// </summary>
        static void Snapshot()
        {
            if (InputState.currentUpdateType != InputUpdateType.Dynamic) return;
            FrameStamp++;
            Presses.Clear(); Releases.Clear();
            CheckCaptureCancellation();
            // Keeps the shortcut active for the snapshot after an action fired under Alt+Enter, so
            // that Enter press is swallowed.
            _displayModeShortcut = _displayModeShortcutPerformed || DisplayModeShortcutHeld;
            _displayModeShortcutPerformed = false;
            if (InputBlocked || DisplayModeShortcutActive) { ClearInputValues(); return; }
            foreach (var pair in Actions)
            {
                if (pair.Value.WasPressedThisFrame()) Presses.Add(pair.Key);
                if (pair.Value.WasReleasedThisFrame()) Releases.Add(pair.Key);
            }
            _move = ReadVector(Actions["Move"]);
            _mouseLook = Actions["MouseLook"].ReadValue<Vector2>();
            _stickLook = ReadVector(Actions["StickLook"]);
            _toolScroll = Actions["ToolScroll"].ReadValue<Vector2>();
            _navigate = Actions["Navigate"].ReadValue<Vector2>();
            // Starts the next frame's mouse-delta differencing from zero.
            _previousMouseDelta = Vector2.zero;
        }

        /// <summary>
        /// Radial dead zone of .2, rescaled so .95 reaches full length: magnitude .575 gives
        /// (.575-.2)/.75 = .5 in the same direction.
        /// </summary>
        static Vector2 Deadzone(Vector2 value)
        {
            float magnitude = value.magnitude;
            return magnitude <= .2f ? Vector2.zero : value / magnitude * Mathf.Clamp01((magnitude - .2f) / .75f);
        }
        public static InputAction GetAction(string name) { Ensure(); return Actions[name]; }
        public static bool Pressed(string name) { Ensure(); return Presses.Contains(name); }
        /// <summary>
        /// Reads live state rather than the snapshot but still honours blocking.
        /// </summary>
        public static bool Held(string name) { return !InputBlocked && !DisplayModeShortcutActive && GetAction(name).IsPressed(); }
        public static bool Released(string name) { Ensure(); return Releases.Contains(name); }
        /// <summary>
        /// True when the last device that performed this action was a mouse.
        /// </summary>
        public static bool PerformedWithMouse(string name) => ActionDevices.TryGetValue(name, out var device) && device is Mouse;
        public static Vector2 Move { get { Ensure(); return _move; } }
        public static bool BackPressed => Pressed("Cancel") || Pressed("Pause");
        public static bool QuickBuyConsumesOverdrive => Held("QuickBuy") && GetAction("QuickBuy").activeControl == GetAction("Overdrive").activeControl;
        public static bool ShiftHeld => Keyboard.current != null && Keyboard.current.shiftKey.isPressed;
        public static bool DisplayModeShortcutActive => _displayModeShortcut || DisplayModeShortcutHeld;
        static bool DisplayModeShortcutHeld => Keyboard.current != null && Keyboard.current.altKey.isPressed && (Keyboard.current.enterKey.isPressed || Keyboard.current.numpadEnterKey.isPressed);
        public static int ToolCycle
        {
            // Shoulder presses win over scroll; scroll y above .01 gives 1 and below -.01 gives
            // -1.
            get { Ensure(); if (Pressed("NextTool")) return 1; if (Pressed("PreviousTool")) return -1; float scroll = _toolScroll.y; return Mathf.Abs(scroll) < .01f ? 0 : scroll > 0f ? 1 : -1; }
        }
        public static Vector2 LookDelta(float mouseSensitivity) => LookDelta(mouseSensitivity, Time.unscaledDeltaTime);
        /// <summary>
        /// Mouse delta scales by sensitivity; a full stick turns 180 units per second before
        /// multipliers. At 60 fps with a multiplier of 1, that is 3 units per frame.
        /// </summary>
        public static Vector2 LookDelta(float mouseSensitivity, float deltaTime)
        { Ensure(); return _mouseLook * (mouseSensitivity * PresentationSettings.LookMultiplier) + _stickLook * (180f * PresentationSettings.ControllerLookMultiplier * deltaTime); }
        /// <summary>
        /// Read live each call instead of from the snapshot, with the stick dead zone applied.
        /// </summary>
        public static Vector2 DetailScroll => InputBlocked ? Vector2.zero : ReadVector(GetAction("DetailScroll"));
        /// <summary>
        /// Sticks use their raw value with this class's dead zone; dpads and composites use the
        /// processed value.
        /// </summary>
        static Vector2 ReadVector(InputAction action) => action.activeControl is StickControl stick ? Deadzone(stick.ReadUnprocessedValue()) : action.ReadValue<Vector2>();
        /// <summary>
        /// Also resets navigation repeat state, so a held direction pulses afresh after blocking
        /// ends.
        /// </summary>
        static void ClearInputValues() { Presses.Clear(); Releases.Clear(); _move = _mouseLook = _stickLook = _toolScroll = _navigate = Vector2.zero; _navigationFrame = -1; _navigationHeld = _navigationPulse = Vector2.zero; }
        /// <summary>
        /// FrameStamp of the last pulse computed, so several reads in one frame share one result.
        /// </summary>
        static int _navigationFrame = -1;
        /// <summary>
        /// Turns Navigate into single-step cardinal pulses once its magnitude reaches .5. Ties go
        /// vertical, and up (positive y) yields (0,-1). A new direction pulses at once, repeats
        /// after .35 s, then every .1 s while held; releasing clears it.
        /// </summary>
        public static Vector2 NavigationPulse
        {
            get
            {
                Ensure();
                if (_navigationFrame == FrameStamp) return _navigationPulse;
                _navigationFrame = FrameStamp;
                var value = _navigate;
                var direction = value.sqrMagnitude < .25f ? Vector2.zero : Mathf.Abs(value.x) > Mathf.Abs(value.y) ? new Vector2(Mathf.Sign(value.x), 0) : new Vector2(0, -Mathf.Sign(value.y));
                _navigationPulse = Vector2.zero;
                if (direction == Vector2.zero) { _navigationHeld = Vector2.zero; return _navigationPulse; }
                if (direction != _navigationHeld) { _navigationPulse = direction; _navigationHeld = direction; _repeatAt = Time.unscaledTime + .35f; }
                else if (Time.unscaledTime >= _repeatAt) { _navigationPulse = direction; _repeatAt = Time.unscaledTime + .1f; }
                return _navigationPulse;
            }
        }
    }
}
