// Stand-in for UnityEngine.InputSystem.InputDevice, Keyboard, Mouse and Gamepad: Unity's control names, display names and layouts over a state of floats.
using System;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        InputControl[] _allControls;
        public InputDeviceDescription description { get; internal set; }
        public bool added => InputSystem.Devices.Contains(this);
        public ReadOnlyArray<InputControl> allControls => new(_allControls ??= Descendants().ToArray());

        internal float[] State, Queued;
        internal ButtonControl[] Buttons;
        internal AxisControl[] Deltas = Array.Empty<AxisControl>();

        internal void Seal()
        {
            var leaves = Descendants().OfType<AxisControl>().Where(a => a.Source == null).ToArray();
            for (int i = 0; i < leaves.Length; i++) { int slot = leaves[i].Slot = i; leaves[i].Source = s => s[slot]; }
            State = new float[leaves.Length]; Queued = new float[leaves.Length];
            Buttons = Descendants().OfType<ButtonControl>().ToArray();
        }
    }

    public class Keyboard : InputDevice
    {
        public Keyboard()
        {
            Init("Keyboard", "Keyboard", "Keyboard");
            var anyKey = Add<ButtonControl>("anyKey", "Any Key", "AnyKey");
            AddAll<KeyControl>(@"space:Space|enter:Enter|tab:Tab|backquote:`|quote:'|semicolon:;|comma:,|period:.|slash:/|backslash:\|leftBracket:[|rightBracket:]|minus:-|equals:=", "Key");
            for (char c = 'a'; c <= 'z'; c++) Add<KeyControl>(c.ToString(), char.ToUpperInvariant(c).ToString(), "Key");
            for (int i = 1; i <= 10; i++) Add<KeyControl>((i % 10).ToString(), (i % 10).ToString(), "Key");
            AddAll<KeyControl>("leftShift:Left Shift|rightShift:Right Shift|leftAlt:Left Alt|rightAlt:Right Alt|leftCtrl:Left Control|rightCtrl:Right Control|" +
                "leftMeta:Left System|rightMeta:Right System|contextMenu:Context Menu|escape:Escape|leftArrow:Left Arrow|rightArrow:Right Arrow|upArrow:Up Arrow|" +
                "downArrow:Down Arrow|backspace:Backspace|pageDown:Page Down|pageUp:Page Up|home:Home|end:End|insert:Insert|delete:Delete|capsLock:Caps Lock|" +
                "numLock:Num Lock|printScreen:Print Screen|scrollLock:Scroll Lock|pause:Pause/Break|numpadEnter:Numpad Enter|numpadDivide:Numpad /|" +
                "numpadMultiply:Numpad *|numpadPlus:Numpad +|numpadMinus:Numpad -|numpadPeriod:Numpad .|numpadEquals:Numpad =", "Key");
            for (int i = 0; i <= 9; i++) Add<KeyControl>("numpad" + i, "Numpad " + i, "Key");
            for (int i = 1; i <= 12; i++) Add<KeyControl>("f" + i, "F" + i, "Key");
            for (int i = 1; i <= 5; i++) Add<KeyControl>("OEM" + i, "OEM" + i, "Key");
            AddAll<ButtonControl>("shift:Shift|alt:Alt|ctrl:Control", "DiscreteButton");
            var keys = Children.OfType<KeyControl>().ToArray();
            anyKey.From(s => Array.Exists(keys, k => k.ReadRaw(s) > 0f) ? 1f : 0f);
            foreach (string side in new[] { "Shift", "Alt", "Ctrl" })
            {
                AxisControl left = Key("left" + side), right = Key("right" + side);
                ((AxisControl)Find(side)).From(s => Math.Max(left.ReadRaw(s), right.ReadRaw(s)));
            }
            Seal();
        }
        public static Keyboard current { get; internal set; }
        public ButtonControl shiftKey => (ButtonControl)Find("shift");
        public ButtonControl altKey => (ButtonControl)Find("alt");
        public KeyControl escapeKey => Key("escape");
        public KeyControl enterKey => Key("enter");
        public KeyControl numpadEnterKey => Key("numpadEnter");
        public KeyControl leftArrowKey => Key("leftArrow");
        public KeyControl rightArrowKey => Key("rightArrow");
        public KeyControl eKey => Key("e");
        public KeyControl qKey => Key("q");
        public KeyControl f5Key => Key("f5");
        public KeyControl f9Key => Key("f9");
        public KeyControl f12Key => Key("f12");
        KeyControl Key(string keyName) => (KeyControl)Find(keyName);
    }

    public class Mouse : InputDevice
    {
        public Mouse()
        {
            Init("Mouse", "Mouse", "Mouse");
            var position = Add<Vector2Control>("position", "Position", "Vector2");
            delta = Add<DeltaControl>("delta", "Delta", "Delta");
            scroll = Add<DeltaControl>("scroll", "Scroll", "Delta");
            AddAll<ButtonControl>("leftButton:Left Button|rightButton:Right Button|middleButton:Middle Button|forwardButton:Forward|backButton:Back", "Button");
            foreach (var control in position.Descendants().Concat(delta.Descendants()).Append(position).Append(delta)) control.Noisy = true;
            Seal();
            Deltas = new[] { delta.x, delta.y, scroll.x, scroll.y };
        }
        public static Mouse current { get; internal set; }
        public DeltaControl delta { get; }
        public DeltaControl scroll { get; }
        public ButtonControl leftButton => (ButtonControl)Find("leftButton");
    }

    public class Gamepad : InputDevice
    {
        public Gamepad()
        {
            Init("Gamepad", "Gamepad", "Gamepad");
            Add<DpadControl>("dpad", "D-Pad", "Dpad");
            AddAll<ButtonControl>("buttonSouth:Button South|buttonNorth:Button North|buttonWest:Button West|buttonEast:Button East|leftStickPress:Left Stick Press|" +
                "rightStickPress:Right Stick Press|leftShoulder:Left Shoulder|rightShoulder:Right Shoulder|start:Start|select:Select", "Button");
            AddAll<StickControl>("leftStick:Left Stick|rightStick:Right Stick", "Stick");
            AddAll<ButtonControl>("leftTrigger:Left Trigger|rightTrigger:Right Trigger", "Button");
            foreach (string entry in "buttonSouth:a,cross|buttonEast:b,circle|buttonWest:x,square|buttonNorth:y,triangle".Split('|'))
                Find(entry[..entry.IndexOf(':')]).Aliases = entry[(entry.IndexOf(':') + 1)..].Split(',');
            Seal();
        }
        public static Gamepad current { get; internal set; }
        public static ReadOnlyArray<Gamepad> all => new(InputSystem.Devices.OfType<Gamepad>().ToArray());
        public ButtonControl startButton => (ButtonControl)Find("start");
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
    }
}
