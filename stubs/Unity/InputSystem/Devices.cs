// Stand-in for the player's keyboard, mouse and gamepad: the Player's commands and tests queue device changes for the next frame's input update and the matching IMGUI events.
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityStandIn
{
    public static class Devices
    {
        public static void Key(string name, bool down)
        {
            var keyboard = Keyboard.current;
            string control = name.StartsWith("digit", StringComparison.OrdinalIgnoreCase) ? name[5..] : name.ToLowerInvariant() switch
            {
                "shift" => "leftShift", "ctrl" or "control" => "leftCtrl", "alt" => "leftAlt", "return" => "enter", "esc" => "escape", _ => name
            };
            var key = keyboard.Find(control) as KeyControl ?? throw new ArgumentException($"Unknown key '{name}'.", nameof(name));
            InputSystem.Enqueue(keyboard, s => s[key.Slot] = down ? 1f : 0f);
            // Shift only turns letters upper case; digits and punctuation keep their unshifted
            // character, and Caps Lock is not read.
            var (code, character) = KeyInfo(key, keyboard.shiftKey.Read(keyboard.Queued) > 0f);
            Gui(down ? EventType.KeyDown : EventType.KeyUp, e => { e.keyCode = code; e.character = down ? character : '\0'; });
        }

        public static void MouseAt(float x, float y)
        {
            var position = Position(Mouse.current.Queued);
            Move(x - position.x, Screen.height - y - position.y);
        }

        public static void MouseMove(float dx, float dy) => Move(dx, dy);

        public static void MouseButton(string button, bool down)
        {
            var mouse = Mouse.current;
            string side = button.ToLowerInvariant();
            if (side.EndsWith("button")) side = side[..^6];
            int index = Array.IndexOf(new[] { "left", "right", "middle", "back", "forward" }, side);
            if (index < 0) throw new ArgumentException($"Unknown mouse button '{button}'.", nameof(button));
            var control = (ButtonControl)mouse.Find(side + "Button");
            InputSystem.Enqueue(mouse, s => s[control.Slot] = down ? 1f : 0f);
            // clickCount is always 1, so repeated presses never report the double click that
            // Unity's Event gives as 2.
            Gui(down ? EventType.MouseDown : EventType.MouseUp, e => { e.button = index; e.clickCount = 1; });
        }

        public static void Scroll(float dy)
        {
            var mouse = Mouse.current;
            InputSystem.Enqueue(mouse, s => s[mouse.scroll.y.Slot] += dy);
            Gui(EventType.ScrollWheel, e => e.delta = new Vector2(0f, -dy));
        }

        public static void Pad(string button, bool down)
        {
            var pad = Gamepad.current;
            string name = button.ToLowerInvariant() is "up" or "down" or "left" or "right" ? "dpad/" + button : button;
            if (pad.Find(name) is not ButtonControl control || control.Slot < 0) throw new ArgumentException($"Unknown gamepad button '{button}'.", nameof(button));
            InputSystem.Enqueue(pad, s => s[control.Slot] = down ? 1f : 0f);
        }

        public static void Stick(string stick, float x, float y)
        {
            var pad = Gamepad.current;
            string name = stick.EndsWith("Stick", StringComparison.OrdinalIgnoreCase) ? stick : stick + "Stick";
            if (pad.Find(name) is not StickControl control) throw new ArgumentException($"Unknown stick '{stick}'.", nameof(stick));
            InputSystem.Enqueue(pad, s => { s[control.x.Slot] = x; s[control.y.Slot] = y; });
        }

        static Vector2 Position(float[] state) => ((Vector2Control)Mouse.current.Find("position")).ReadRaw(state);

        static void Move(float dx, float dy)
        {
            var mouse = Mouse.current;
            var position = (Vector2Control)mouse.Find("position");
            InputSystem.Enqueue(mouse, s => { s[position.x.Slot] += dx; s[position.y.Slot] += dy; s[mouse.delta.x.Slot] += dx; s[mouse.delta.y.Slot] += dy; });
            bool dragging = Array.Exists(mouse.Buttons, b => b.IsPressed(mouse.Queued));
            Gui(dragging ? EventType.MouseDrag : EventType.MouseMove, e => e.delta = new Vector2(dx, -dy));
        }

        static void Gui(EventType type, Action<Event> fill)
        {
            var keyboard = Keyboard.current;
            bool Held(string control) => ((ButtonControl)keyboard.Find(control)).IsPressed(keyboard.Queued);
            var position = Position(Mouse.current.Queued);
            var e = new Event
            {
                type = type, mousePosition = new Vector2(position.x, Screen.height - position.y),
                modifiers = (Held("shift") ? EventModifiers.Shift : EventModifiers.None) | (Held("ctrl") ? EventModifiers.Control : EventModifiers.None) | (Held("alt") ? EventModifiers.Alt : EventModifiers.None) | (Held("leftMeta") || Held("rightMeta") ? EventModifiers.Command : EventModifiers.None)
            };
            fill(e);
            GuiInput.Enqueue(e);
        }

        // Unity's KeyCode numbers and the character IMGUI reports for a key control.
        static (KeyCode code, char character) KeyInfo(KeyControl key, bool shift)
        {
            string name = key.name;
            if (name.Length == 1 && char.IsLetter(name[0])) return ((KeyCode)name[0], shift ? char.ToUpperInvariant(name[0]) : name[0]);
            if (name.Length == 1) return ((KeyCode)name[0], name[0]);
            if (key.displayName.Length == 1) return ((KeyCode)key.displayName[0], key.displayName[0]);
            if (name.StartsWith("numpad") && name.Length == 7) return (KeyCode.Keypad0 + (name[6] - '0'), name[6]);
            if (name[0] == 'f' && int.TryParse(name[1..], out int f)) return (KeyCode.F1 + (f - 1), '\0');
            int numpad = Array.IndexOf(new[] { "numpadPeriod", "numpadDivide", "numpadMultiply", "numpadMinus", "numpadPlus", "numpadEnter", "numpadEquals" }, name);
            if (numpad >= 0) return (KeyCode.KeypadPeriod + numpad, "./*-+\n="[numpad]);
            return name switch
            {
                "space" => (KeyCode.Space, ' '), "enter" => (KeyCode.Return, '\n'), "tab" => (KeyCode.Tab, '\t'), "escape" => (KeyCode.Escape, '\0'), "backspace" => (KeyCode.Backspace, '\0'), "delete" => (KeyCode.Delete, '\0'),
                "upArrow" => (KeyCode.UpArrow, '\0'), "downArrow" => (KeyCode.DownArrow, '\0'), "rightArrow" => (KeyCode.RightArrow, '\0'), "leftArrow" => (KeyCode.LeftArrow, '\0'), "insert" => (KeyCode.Insert, '\0'),
                "home" => (KeyCode.Home, '\0'), "end" => (KeyCode.End, '\0'), "pageUp" => (KeyCode.PageUp, '\0'), "pageDown" => (KeyCode.PageDown, '\0'), "numLock" => (KeyCode.Numlock, '\0'),
                "capsLock" => (KeyCode.CapsLock, '\0'), "scrollLock" => (KeyCode.ScrollLock, '\0'), "rightShift" => (KeyCode.RightShift, '\0'), "leftShift" => (KeyCode.LeftShift, '\0'), "rightCtrl" => (KeyCode.RightControl, '\0'),
                "leftCtrl" => (KeyCode.LeftControl, '\0'), "rightAlt" => (KeyCode.RightAlt, '\0'), "leftAlt" => (KeyCode.LeftAlt, '\0'), "rightMeta" => (KeyCode.RightCommand, '\0'), "leftMeta" => (KeyCode.LeftCommand, '\0'),
                "printScreen" => (KeyCode.Print, '\0'), "contextMenu" => (KeyCode.Menu, '\0'), "pause" => (KeyCode.Pause, '\0'), _ => (KeyCode.None, '\0')
            };
        }
    }
}
