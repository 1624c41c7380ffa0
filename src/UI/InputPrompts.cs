/*
 * Turns prompt keys such as "E", "quick_buy" or "navigate", and free text that mentions keys, into
 * icons and labels that match the current bindings and input device. A key is resolved by
 * ActionForKey to an action name, then by GameInput.BindingPath to a binding path.
 * BindingResourcePath turns that path into a Resources texture path, and BindingLabel turns it
 * into readable text. Gamepad art and names depend on the controller family that ControllerFamily
 * detects and caches. Loaded textures are kept in one shared dictionary keyed by resource path,
 * and failed loads are kept there too. The Draw methods use IMGUI calls, so they must run inside
 * an OnGUI pass.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GoldDigger
{
    public static class InputPrompts
    {
        /// <summary>
        /// _familyPad, _family and _dualSense form a one-entry cache that ControllerFamily fills.
        /// The family is detected again only when the gamepad reference changes, and _dualSense is
        /// written only during that detection.
        /// </summary>
        private static Gamepad _familyPad;
        private static string _family;
        private static bool _dualSense;
        /// <summary>
        /// Alternatives, in order: "right mouse" or "left mouse" (space or hyphen), LMB/RMB, "SHIFT
        /// + R", a bracketed key such as "[E]" or "[3]", "Hold E" or "Press Space", "Equip with 3"
        /// when a '.' or ';' follows it, and the mouse-wheel equip phrase. IgnoreCase makes "lmb"
        /// and "Equip With" match as well.
        /// </summary>
        private static readonly Regex BindingTokens = new Regex(
            @"right[- ]mouse|left[- ]mouse|\bLMB\b|\bRMB\b|SHIFT\s*\+\s*R|\[(?<bracket>E|F|G|Q|R|Esc|Space|[1-6])\]|\b(?<gesture>Hold|Press)\s+(?<gestureKey>E|F|G|Q|R|Space)\b|Equip with (?<tool>[1-6])(?=[.;])|Equip with (?:I or )?(?:the )?mouse wheel",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Keyed by Resources path and shared by DrawBinding, Get, CachePath and Cache. A failed
        /// Resources.Load stores null, so a missing texture is looked up only once and is then
        /// drawn as text.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Icons = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Rewrites each regex match into the label of whatever the player has bound now. Text
        /// without matches, and null or empty text, comes back unchanged.
        /// </summary>
        private static string FormatBindingsText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return BindingTokens.Replace(text, match =>
            {
                // Only the digit and mouse-wheel cases use this. They describe choosing a tool,
                // which on a controller is shown as the previous/next tool pair.
                string tools = $"{Label("tools_previous")} / {Label("tools_next")}";
                if (match.Groups["bracket"].Success)
                {
                    string value = match.Groups["bracket"].Value;
                    // Example: "[3]" on a controller becomes "[" + previous label + " / " + next
                    // label + "]". On keyboard it becomes "[" + Label("3") + "]", which reads the
                    // Tool3 binding. Non-digit values such as "Esc" always go through Label.
                    return $"[{(GameInput.UsesController && value.Length == 1 && char.IsDigit(value[0]) ? tools : Label(value))}]";
                }
                if (match.Groups["gesture"].Success)
                    return $"{match.Groups["gesture"].Value} {Label(match.Groups["gestureKey"].Value)}";
                if (match.Groups["tool"].Success)
                    return "Equip with " + (GameInput.UsesController ? tools : Label(match.Groups["tool"].Value));

                // Only the mouse-wheel phrase, "SHIFT + R" and the mouse-button words reach this
                // point. Lowercasing lets the prefix checks work however the match was cased.
                string token = match.Value.ToLowerInvariant();
                if (token.StartsWith("equip with"))
                    return "Equip with " + tools;
                // The whole "SHIFT + R" combination is replaced. On keyboard, Label("quick_buy")
                // joins the modifier and button labels of the QuickBuy binding.
                if (token.StartsWith("shift"))
                    return Label("quick_buy");
                // The remaining tokens are LMB, RMB, "left mouse" and "right mouse". RMB and any
                // "right..." form pick mouse_right, and everything else picks mouse_left.
                return Label(token == "rmb" || token.StartsWith("right") ? "mouse_right" : "mouse_left");
            });
        }

        /// <summary>
        /// Maps a prompt key to the action name that GameInput.BindingPath expects, ignoring case.
        /// Several aliases share an action: "r" and "overdrive" both give Overdrive, and "shift",
        /// "quick_buy" and "quick_buy_key" all give QuickBuy. Null means the key has no action:
        /// Label then shows it verbatim, and PathForKey treats it as a literal keyboard key.
        /// </summary>
        private static string ActionForKey(string key)
        {
            switch (key.ToLowerInvariant())
            {
                case "mouse_left": return "Primary";
                case "mouse_right": return "Secondary";
                case "e": return "Interact";
                case "f": return "Relocate";
                case "g": return "Grenade";
                case "q": return "Proficiencies";
                case "esc":
                case "escape": return "Cancel";
                case "pause": return "Pause";
                case "tree_learn":
                case "return":
                case "submit":
                case "enter": return "Submit";
                case "space":
                case "jump": return "Jump";
                case "arrows":
                case "navigate": return "Navigate";
                case "tree_pin": return "Pin";
                case "tree_prerequisite": return "Prerequisite";
                case "menu_focus": return "MenuFocus";
                case "tree_focus": return "TreeFocus";
                case "reset_tree": return "ResetTree";
                case "overdrive":
                case "r": return "Overdrive";
                case "shift":
                case "quick_buy":
                case "quick_buy_key": return "QuickBuy";
                case "tools_previous": return "PreviousTool";
                case "tools_next": return "NextTool";
                case "detail_scroll": return "DetailScroll";
                case "1": return "Tool1";
                case "2": return "Tool2";
                case "3": return "Tool3";
                case "4": return "Tool4";
                case "5": return "Tool5";
                case "6": return "Tool6";
                default: return null;
            }
        }

        /// <summary>
        /// Returns the binding path that is current for the key on the active device.
        /// </summary>
        private static string PathForKey(string key)
        {
            string action = ActionForKey(key);
            // Keys without an action become a keyboard path directly. For example, "Tab" gives
            // "<Keyboard>/tab".
            if (action == null) return "<Keyboard>/" + key.ToLowerInvariant();
            bool controller = GameInput.UsesController;
            // On keyboard, QuickBuy is read per composite part. Exactly "shift" selects the
            // Modifier part, and any other QuickBuy alias selects the Button part. This comparison
            // is case-sensitive, unlike ActionForKey.
            string group = !controller && action == "QuickBuy"
                ? (key == "shift" ? "Modifier" : "Button")
                : null;
            string path = GameInput.BindingPath(action, controller, group);
            // When no keyboard binding exists for tool cycling, the mouse wheel stands in:
            // PreviousTool becomes scroll/down and NextTool becomes scroll/up. BindingResourcePath
            // maps these to wheel icons, and BindingLabel maps them to "Wheel down" and "Wheel
            // up".
            bool wheel = !controller && string.IsNullOrEmpty(path) &&
                         (action == "PreviousTool" || action == "NextTool");
            return wheel ? "<Mouse>/scroll/" +
                (action == "PreviousTool" ? "down" : "up") : path;
        }

        /// <summary>
        /// Strips the device part of a path. For example, "&lt;Gamepad&gt;/dpad/up" gives
        /// "dpad/up". A null path, or one without '&gt;', gives an empty string.
        /// </summary>
        private static string ControlName(string path)
        {
            int separator = path?.IndexOf('>') ?? -1;
            return separator < 0 ? "" : path.Substring(separator + 1).TrimStart('/');
        }

        /// <summary>
        /// True only when all four keyboard Navigate parts match exactly, with case, the arrow
        /// paths such as "&lt;Keyboard&gt;/upArrow". Remapping a single direction makes it false.
        /// </summary>
        private static bool DefaultNavigation()
        {
            string[] parts = {"Up", "Down", "Left", "Right"};
            foreach (string part in parts)
            {
                if (GameInput.BindingPath("Navigate", false, part) !=
                    "<Keyboard>/" + part.ToLowerInvariant() + "Arrow")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves a prompt key to the texture path that Get, IsCached and Cache use, or to null
        /// when no icon applies.
        /// </summary>
        internal static string ResourcePath(string key)
        {
            // Four keyboard bindings cannot share one icon. Unless they are the arrow defaults,
            // this returns null, so Draw falls back to Label, which lists all four.
            if (!GameInput.UsesController && ActionForKey(key) == "Navigate")
                return DefaultNavigation() ? DefaultResourcePath("arrows") : null;
            return BindingResourcePath(PathForKey(key));
        }

        /// <summary>
        /// Translates a physical gamepad control into a prompt key so that DefaultResourcePath(…,
        /// true) and DefaultLabel can pick the family glyph through Control. Example: buttonEast
        /// gives "Esc", then "cancel", which is Circle on PlayStation, B on Xbox and A on Switch.
        /// </summary>
        private static string GamepadGlyphKey(string control)
        {
            switch (control)
            {
                case "buttonSouth": return "submit";
                case "buttonEast": return "Esc";
                case "buttonWest": return "E";
                case "buttonNorth": return "G";
                case "rightTrigger": return "mouse_left";
                case "leftTrigger": return "mouse_right";
                case "rightShoulder": return "tools_next";
                case "leftShoulder": return "tools_previous";
                case "start": return "pause";
                case "select": return "Q";
                case "rightStickPress": return "F";
                case "rightStick": return "detail_scroll";
                case "dpad": return "navigate";
                case "dpad/up": return "overdrive";
                case "dpad/down": return "quick_buy";
                default: return null;
            }
        }

        /// <summary>
        /// Chooses the icon for a binding path by its device prefix: keyboard, then mouse, and
        /// anything else is treated as a gamepad. Null means no icon, and callers then draw text.
        /// </summary>
        public static string BindingResourcePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string control = ControlName(path);
            if (path.StartsWith("<Keyboard>"))
            {
                string key;
                // Matching is done in lowercase, so the casing of the path does not matter here.
                // Left and right Shift, Ctrl and Alt each share one icon. Unlisted names pass
                // through unchanged; for example, "tab" ends up as "keyboard_tab".
                switch (control.ToLowerInvariant())
                {
                    case "leftshift":
                    case "rightshift": key = "shift"; break;
                    case "rightctrl":
                    case "leftctrl": key = "ctrl"; break;
                    case "rightalt":
                    case "leftalt": key = "alt"; break;
                    case "numpadenter": key = "enter"; break;
                    case "uparrow": key = "arrow_up"; break;
                    case "downarrow": key = "arrow_down"; break;
                    case "leftarrow": key = "arrow_left"; break;
                    case "rightarrow": key = "arrow_right"; break;
                    case "pageup": key = "page_up"; break;
                    case "pagedown": key = "page_down"; break;
                    case "backquote": key = "tilde"; break;
                    default: key = control.ToLowerInvariant(); break;
                }
                // ResourceName adds the "keyboard_" prefix and also renames some keys. For
                // example, a "pause" control resolves to the escape icon.
                return DefaultResourcePath(key);
            }
            if (path.StartsWith("<Mouse>"))
            {
                string key;
                // Matching here is case-sensitive. Mouse buttons that are not listed return null
                // and are drawn as text.
                switch (control)
                {
                    case "leftButton": key = "mouse_left"; break;
                    case "rightButton": key = "mouse_right"; break;
                    case "middleButton": key = "mouse_scroll"; break;
                    case "forwardButton": key = "mouse_side_forward"; break;
                    case "backButton": key = "mouse_side_back"; break;
                    case "scroll/up": key = "mouse_scroll_up"; break;
                    case "scroll/down": key = "mouse_scroll_down"; break;
                    default: key = null; break;
                }
                return key == null ? null : DefaultResourcePath(key);
            }

            string gamepadKey = GamepadGlyphKey(control);
            if (gamepadKey != null) return DefaultResourcePath(gamepadKey, true);
            // These controls have no glyph key, so the left stick and the left and right d-pad are
            // built directly from the family folder name.
            string family = ControllerFamily;
            string folder = family == "PlayStation" ? "playstation" : family == "Switch" ? "switch" : family == "Xbox" ? "xbox" : "generic";
            string typeFolder = family == "PlayStation" ? "PlayStation Series" : family == "Switch" ? "Nintendo Switch" : family == "Xbox" ? "Xbox Series" : "Generic";
            string button;
            switch (control)
            {
                case "leftStick": button = folder + "_stick_l"; break;
                case "leftStickPress": button = folder + "_stick_l_press"; break;
                case "dpad/left": button = folder + "_dpad_left"; break;
                case "dpad/right": button = folder + "_dpad_right"; break;
                default: button = null; break;
            }
            // On a Generic pad every remaining control, including unmatched ones, gets the plain
            // square shape. DrawBinding then prints the label over it.
            if (family == "Generic") button = "generic_button_square_fill";
            return button == null ? null : "UI/InputPrompts/" + typeFolder + "/Default/" + button;
        }

        /// <summary>
        /// Produces short text for a binding path, or "Unbound" for null or empty.
        /// </summary>
        public static string BindingLabel(string path)
        {
            if (string.IsNullOrEmpty(path)) return "Unbound";
            string control = ControlName(path);
            if (path.StartsWith("<Keyboard>"))
            {
                // Matching is case-sensitive against the control name. Single characters are
                // uppercased, so "<Keyboard>/r" gives "R". Other unlisted keys use the Input
                // System's readable name without the device.
                switch (control)
                {
                    case "escape": return "Esc";
                    case "space": return "Space";
                    case "enter": return "Enter";
                    case "numpadEnter": return "Numpad Enter";
                    case "shift":
                    case "leftShift":
                    case "rightShift": return "Shift";
                    case "upArrow": return "Up";
                    case "downArrow": return "Down";
                    case "leftArrow": return "Left";
                    case "rightArrow": return "Right";
                    default: return control.Length == 1 ? control.ToUpperInvariant() : InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
                }
            }
            if (path.StartsWith("<Mouse>"))
            {
                switch (control)
                {
                    case "leftButton": return "LMB";
                    case "rightButton": return "RMB";
                    case "middleButton": return "MMB";
                    case "scroll/up": return "Wheel up";
                    case "scroll/down": return "Wheel down";
                    default: return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
                }
            }
            string gamepadKey = GamepadGlyphKey(control);
            // Goes through the same glyph key as BindingResourcePath, so the text and the icon
            // name the same button.
            if (gamepadKey != null) return DefaultLabel(gamepadKey);
            switch (control)
            {
                case "leftStick": return "LS";
                case "leftStickPress": return ControllerFamily == "PlayStation" ? "L3" : "LS";
                case "dpad/left": return "D-pad left";
                case "dpad/right": return "D-pad right";
                default: return InputControlPath.ToHumanReadableString(path, InputControlPath.HumanReadableStringOptions.OmitDevice);
            }
        }

        /// <summary>
        /// Gives display text for a prompt key from its current binding. Keys with no action come
        /// back as typed.
        /// </summary>
        public static string Label(string key)
        {
            string action = ActionForKey(key);
            // On keyboard the quick-buy prompt is a two-key combination. For example, if the
            // modifier is bound to leftShift and the button to r, the result is "Shift + R".
            if (!GameInput.UsesController && key == "quick_buy")
                return BindingLabel(GameInput.BindingPath("QuickBuy", false, "Modifier")) + " + " + BindingLabel(PathForKey(key));
            // Custom keyboard navigation is listed in Up/Left/Down/Right order. A WASD setup would
            // read "W / A / S / D".
            if (!GameInput.UsesController && action == "Navigate")
                return DefaultNavigation()
                    ? "Arrows"
                    : string.Join(" / ", BindingLabel(GameInput.BindingPath("Navigate", false, "Up")),
                        BindingLabel(GameInput.BindingPath("Navigate", false, "Left")),
                        BindingLabel(GameInput.BindingPath("Navigate", false, "Down")),
                        BindingLabel(GameInput.BindingPath("Navigate", false, "Right")));
            return action != null ? BindingLabel(PathForKey(key)) : key;
        }

        /// <summary>
        /// Draws the icon for an explicit binding path, tinted by VaultUI.Cream, and restores
        /// GUI.color afterwards. A null path yields no resource, so it falls through to the text
        /// "Unbound".
        /// </summary>
        public static void DrawBinding(Rect rect, string path)
        {
            string resource = BindingResourcePath(path);
            Texture2D icon = null;
            if (resource != null && !Icons.TryGetValue(resource, out icon))
                Icons[resource] = icon = Resources.Load<Texture2D>(resource);
            if (icon != null)
            {
                Color oldColor = GUI.color;
                GUI.color *= VaultUI.Cream;
                GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
                GUI.color = oldColor;
                // The generic gamepad art is a blank shape, so the button name is printed on top
                // of it.
                if (path.StartsWith("<Gamepad>") && ControllerFamily == "Generic")
                {
                    GUI.Label(rect, BindingLabel(path), new GUIStyle(VaultUI.Center)
                    { fontSize = 10, normal = { textColor = VaultUI.Ink } });
                }
            }
            else
            {
                GUI.Label(rect, BindingLabel(path), VaultUI.Small);
            }
        }

        /// <summary>
        /// Classifies the active pad as PlayStation, Switch, Xbox or Generic, and returns Generic
        /// when there is no pad.
        /// </summary>
        public static string ControllerFamily
        {
            get
            {
                // GameInput's active pad is preferred. With no pad at all, the method returns
                // early and leaves the cache as it was.
                Gamepad pad = GameInput.ActiveGamepad ?? Gamepad.current;
                if (pad == null) return "Generic";
                // The cache holds only while the same pad object stays active. Any other pad
                // triggers a new detection.
                if (ReferenceEquals(pad, _familyPad) && _family != null) return _family;
                _familyPad = pad;
                // Layout, product, manufacturer and interface name are lowercased and joined, then
                // searched for substrings. PlayStation is tested before Switch and Switch before
                // Xbox, so a description that contains words from several families takes the first
                // match.
                string text = (pad.layout + " " + pad.description.product + " " +
                               pad.description.manufacturer + " " + pad.description.interfaceName)
                               .ToLowerInvariant();
                // Set before any return. DefaultResourcePath and DefaultLabel read
                // ControllerFamily before they read _dualSense, so the flag always belongs to the
                // current pad.
                _dualSense = text.Contains("dualsense");
                if (text.Contains("dualshock") || text.Contains("dualsense") ||
                    text.Contains("playstation") || text.Contains("sony"))
                    return _family = "PlayStation";
                if (text.Contains("switch") || text.Contains("nintendo"))
                    return _family = "Switch";
                if (text.Contains("xinput") || text.Contains("xbox") || text.Contains("microsoft"))
                    return _family = "Xbox";
                return _family = "Generic";
            }
        }

        /// <summary>
        /// Collapses prompt keys into the category names used by the per-family tables. Unlisted
        /// keys are only lowercased. For example, "tree_focus", "reset_tree" and "1" match no
        /// named-family entry, so DefaultResourcePath returns null for them.
        /// </summary>
        private static string Control(string key)
        {
            switch (key.ToLowerInvariant())
            {
                case "mouse_left": return "primary";
                case "mouse_right": return "secondary";
                case "e": return "interact";
                case "f": return "relocate";
                case "g": return "grenade";
                case "q": return "proficiencies";
                case "esc":
                case "escape": return "cancel";
                case "tree_learn":
                case "return":
                case "submit":
                case "enter":
                // Space and jump share the submit glyph on controllers, even though ActionForKey
                // gives them a separate Jump action.
                case "space":
                case "jump": return "submit";
                case "arrows":
                case "navigate": return "navigate";
                case "tree_pin": return "pin";
                case "tree_prerequisite": return "prerequisite";
                case "menu_focus": return "menu";
                case "overdrive":
                case "r": return "overdrive";
                case "quick_buy": return "quick";
                case "pause": return "pause";
                case "tools_previous": return "previous";
                case "tools_next": return "next";
                case "detail_scroll": return "scroll";
                default: return key.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Builds keyboard-and-mouse icon file names. Semantic keys become a concrete key:
        /// "quick_buy" gives "r" and then "keyboard_r", while "tools_next" gives "mouse_scroll_up",
        /// which is kept without a prefix.
        /// </summary>
        private static string ResourceName(string key)
        {
            string name;
            switch (key.ToLowerInvariant())
            {
                case "cancel":
                case "pause": name = "escape"; break;
                case "submit": name = "enter"; break;
                case "tree_learn": name = "mouse_left"; break;
                case "jump": name = "space"; break;
                case "navigate": name = "arrows"; break;
                case "tree_pin": name = "mouse_right"; break;
                case "tree_prerequisite": name = "p"; break;
                case "menu_focus": name = "tab"; break;
                case "quick_buy":
                case "overdrive": name = "r"; break;
                case "tools_previous": name = "mouse_scroll_down"; break;
                case "tools_next":
                case "detail_scroll": name = "mouse_scroll_up"; break;
                default: name = key.ToLowerInvariant(); break;
            }
            // These run after the switch so that "esc" and "return" arriving through the default
            // branch, including from BindingResourcePath, also reach the shared escape and enter
            // icons.
            if (name == "esc") name = "escape";
            if (name == "return") name = "enter";
            return name.StartsWith("mouse_") ? name : "keyboard_" + name;
        }

        /// <summary>
        /// Without the controller flag the key is treated as a keyboard/mouse name. With it, the
        /// key is mapped through Control to the glyph for the detected family.
        /// </summary>
        private static string DefaultResourcePath(string key, bool controller = false)
        {
            if (!controller)
                return "UI/InputPrompts/Keyboard & Mouse/Default/" + ResourceName(key);
            string control = Control(key);
            string family = ControllerFamily;
            string button;
            switch (family)
            {
                case "PlayStation":
                    switch (control)
                    {
                        case "primary": button = "playstation_trigger_r2"; break;
                        case "secondary": button = "playstation_trigger_l2"; break;
                        case "submit": button = "playstation_button_cross"; break;
                        case "cancel": button = "playstation_button_circle"; break;
                        case "interact":
                        case "pin": button = "playstation_button_square"; break;
                        case "grenade":
                        case "prerequisite": button = "playstation_button_triangle"; break;
                        // The DualSense flag chooses PS5 art for the Create and Options buttons,
                        // and every other PlayStation pad gets PS4 art.
                        case "proficiencies": button = _dualSense ? "playstation5_button_create" : "playstation4_button_share"; break;
                        case "pause": button = _dualSense ? "playstation5_button_options" : "playstation4_button_options"; break;
                        case "previous": button = "playstation_trigger_l1"; break;
                        case "next":
                        case "menu": button = "playstation_trigger_r1"; break;
                        case "relocate": button = "playstation_stick_r_press"; break;
                        case "scroll": button = "playstation_stick_r"; break;
                        case "navigate": button = "playstation_dpad"; break;
                        case "overdrive": button = "playstation_dpad_up"; break;
                        case "quick": button = "playstation_dpad_down"; break;
                        default: button = null; break;
                    }
                    break;
                case "Switch":
                    switch (control)
                    {
                        case "primary": button = "switch_button_zr"; break;
                        case "secondary": button = "switch_button_zl"; break;
                        case "submit": button = "switch_button_b"; break;
                        case "cancel": button = "switch_button_a"; break;
                        case "interact":
                        case "pin": button = "switch_button_y"; break;
                        case "grenade":
                        case "prerequisite": button = "switch_button_x"; break;
                        case "proficiencies": button = "switch_button_minus"; break;
                        case "pause": button = "switch_button_plus"; break;
                        case "previous": button = "switch_button_l"; break;
                        case "next":
                        case "menu": button = "switch_button_r"; break;
                        case "relocate": button = "switch_stick_r_press"; break;
                        case "scroll": button = "switch_stick_r"; break;
                        case "navigate": button = "switch_dpad"; break;
                        case "overdrive": button = "switch_dpad_up"; break;
                        case "quick": button = "switch_dpad_down"; break;
                        default: button = null; break;
                    }
                    break;
                case "Xbox":
                    switch (control)
                    {
                        case "primary": button = "xbox_rt"; break;
                        case "secondary": button = "xbox_lt"; break;
                        case "submit": button = "xbox_button_a"; break;
                        case "cancel": button = "xbox_button_b"; break;
                        case "interact":
                        case "pin": button = "xbox_button_x"; break;
                        case "grenade":
                        case "prerequisite": button = "xbox_button_y"; break;
                        case "proficiencies": button = "xbox_button_view"; break;
                        case "pause": button = "xbox_button_menu"; break;
                        case "previous": button = "xbox_lb"; break;
                        case "next":
                        case "menu": button = "xbox_rb"; break;
                        case "relocate": button = "xbox_stick_r_press"; break;
                        case "scroll": button = "xbox_stick_r"; break;
                        case "navigate": button = "xbox_dpad"; break;
                        case "overdrive": button = "xbox_dpad_up"; break;
                        case "quick": button = "xbox_dpad_down"; break;
                        default: button = null; break;
                    }
                    break;
                // Generic art has only three shapes and never returns null: triggers, face-button
                // actions, and the square for everything else.
                default:
                    switch (control)
                    {
                        case "primary":
                        case "secondary": button = "generic_button_trigger_a_fill"; break;
                        case "submit":
                        case "cancel":
                        case "interact":
                        case "pin":
                        case "grenade":
                        case "prerequisite": button = "generic_button_circle_fill"; break;
                        default: button = "generic_button_square_fill"; break;
                    }
                    break;
            }
            // Named families return null for unlisted categories, so callers draw the text label
            // instead.
            if (button == null) return null;
            string folder = family == "PlayStation" ? "PlayStation Series" : family == "Switch" ? "Nintendo Switch" : family == "Xbox" ? "Xbox Series" : "Generic";
            return "UI/InputPrompts/" + folder + "/Default/" + button;
        }

        /// <summary>
        /// True only when the key currently resolves to a path that has already been stored, even
        /// if the stored texture is null.
        /// </summary>
        internal static bool IsCached(string key)
        {
            string resource = ResourcePath(key);
            return resource != null && Icons.ContainsKey(resource);
        }

        /// <summary>
        /// Lets callers place textures in the cache ahead of time. A later Get for the same path
        /// uses this texture and does not call Resources.Load.
        /// </summary>
        internal static void CachePath(string path, Texture2D icon)
        {
            if (path != null) Icons[path] = icon;
        }

        /// <summary>
        /// The key is resolved through the current device and bindings, so the stored entry serves
        /// it only while the key keeps resolving to the same path.
        /// </summary>
        internal static void Cache(string key, Texture2D icon)
        {
            CachePath(ResourcePath(key), icon);
        }
        /// <summary>
        /// Loads on first use and then reuses the cached result, including a null result, without
        /// loading again.
        /// </summary>
        public static Texture2D Get(string key)
        {
            string resource = ResourcePath(key);
            if (resource == null) return null;
            if (!Icons.TryGetValue(resource, out Texture2D icon))
                Icons[resource] = icon = Resources.Load<Texture2D>(resource);
            return icon;
        }

        /// <summary>
        /// Draws the key's icon with the same tint handling as DrawBinding. When there is no icon,
        /// it shows Label(key) centered and wrapped at size 12.
        /// </summary>
        public static void Draw(Rect rect, string key)
        {
            Texture2D icon = Get(key);
            if (icon != null)
            {
                Color oldColor = GUI.color;
                GUI.color *= VaultUI.Cream;
                GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
                GUI.color = oldColor;
                // Unlike DrawBinding, the overlay depends on the active device rather than on the
                // path, because a key has no path of its own.
                if (GameInput.UsesController && ControllerFamily == "Generic")
                {
                    GUI.Label(rect, Label(key), new GUIStyle(VaultUI.Center)
                    { fontSize = 10, wordWrap = true, normal = { textColor = VaultUI.Ink } });
                }
            }
            else
            {
                GUI.Label(rect, Label(key), new GUIStyle(VaultUI.Center)
                { fontSize = 12, wordWrap = true });
            }
        }

        /// <summary>
        /// Gives the button name for a category in the detected family. Xbox and Generic share the
        /// trigger and bumper names ("RT", "LB"), while Generic face buttons use compass names. For
        /// example, submit gives "South" on Generic and "Cross" on PlayStation. Unknown keys are
        /// returned as given.
        /// </summary>
        private static string DefaultLabel(string key)
        {
            string control = Control(key);
            string family = ControllerFamily;
            switch (control)
            {
                case "primary": return family == "PlayStation" ? "R2" : family == "Switch" ? "ZR" : "RT";
                case "secondary": return family == "PlayStation" ? "L2" : family == "Switch" ? "ZL" : "LT";
                case "submit": return family == "PlayStation" ? "Cross" : family == "Switch" ? "B" : family == "Generic" ? "South" : "A";
                case "cancel": return family == "PlayStation" ? "Circle" : family == "Switch" ? "A" : family == "Generic" ? "East" : "B";
                case "interact": case "pin": return family == "PlayStation" ? "Square" : family == "Switch" ? "Y" : family == "Generic" ? "West" : "X";
                case "grenade": case "prerequisite": return family == "PlayStation" ? "Triangle" : family == "Switch" ? "X" : family == "Generic" ? "North" : "Y";
                case "proficiencies": return family == "PlayStation" ? (_dualSense ? "Create" : "Share") : family == "Switch" ? "Minus" : family == "Generic" ? "Select" : "View";
                case "pause": return family == "PlayStation" ? "Options" : family == "Switch" ? "Plus" : family == "Generic" ? "Start" : "Menu";
                case "previous": return family == "PlayStation" ? "L1" : family == "Switch" ? "L" : "LB";
                case "next": case "menu": return family == "PlayStation" ? "R1" : family == "Switch" ? "R" : "RB";
                case "relocate": return family == "PlayStation" ? "R3" : "RS";
                case "scroll": return "RS";
                case "navigate": return "D-pad";
                case "overdrive": return "D-pad up";
                case "quick": return "D-pad down";
                default: return key;
            }
        }

        public static string FormatText(string text) { return FormatBindingsText(text); }

        /// <summary>
        /// Shows the Select/Back/Navigate row, plus an optional Scroll hint, on controllers only.
        /// Each hint is a 30px icon followed by a label at +36, in slots starting at 0, 112, 224
        /// and 364.
        /// </summary>
        public static void MenuHints(float x, float y, bool scroll = false)
        {
            if (!GameInput.UsesController) return;
            Draw(new Rect(x, y, 30, 30), "submit");
            GUI.Label(new Rect(x + 36, y, 72, 30), "Select", VaultUI.Small);
            Draw(new Rect(x + 112, y, 30, 30), "Esc");
            GUI.Label(new Rect(x + 148, y, 72, 30), "Back", VaultUI.Small);
            Draw(new Rect(x + 224, y, 30, 30), "navigate");
            GUI.Label(new Rect(x + 260, y, 100, 30), "Navigate", VaultUI.Small);
            if (scroll)
            {
                Draw(new Rect(x + 364, y, 30, 30), "detail_scroll");
                GUI.Label(new Rect(x + 400, y, 100, 30), "Scroll", VaultUI.Small);
            }
        }

        /// <summary>
        /// When the text begins with an interact marker, draws a 38px "E" icon centered on the
        /// rect's vertical middle and places the caption 42px to the right. Otherwise it draws the
        /// formatted text on its own.
        /// </summary>
        public static void ActionLabel(Rect rect, string text, GUIStyle style)
        {
            string caption = GetActionCaption(text);
            if (caption == null) { GUI.Label(rect, FormatText(text), style); return; }
            Draw(new Rect(rect.x, rect.center.y - 19f, 38, 38), "E");
            GUI.Label(new Rect(rect.x + 42f, rect.y, rect.width - 42f, rect.height), FormatText(caption), style);
        }

        /// <summary>
        /// Must match ActionLabel's layout: at least the 38px icon height, with the caption
        /// measured in the width left after the 42px offset. Mathf.Max(1f, …) keeps that width
        /// positive for very narrow rects.
        /// </summary>
        public static float ActionLabelHeight(float width, string text, GUIStyle style)
        {
            string caption = GetActionCaption(text);
            return caption == null ? style.CalcHeight(new GUIContent(FormatText(text)), width)
                                   : Mathf.Max(38f, style.CalcHeight(new GUIContent(FormatText(caption)), Mathf.Max(1f, width - 42f)));
        }

        /// <summary>
        /// Recognises three case-sensitive forms: "[E] Open" gives "Open", "E • Open" gives "Open",
        /// and "HOLD E • Open" gives "Hold · Open". The "[E]" form is checked first. Any other text
        /// returns null.
        /// </summary>
        private static string GetActionCaption(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int separator = text.IndexOf('•');
            if (text.StartsWith("[E]")) return text.Substring(3).TrimStart();
            if (separator >= 0 && text.Substring(0, separator).Trim() == "E") return text.Substring(separator + 1).TrimStart();
            if (separator >= 0 && text.Substring(0, separator).Trim() == "HOLD E") return "Hold · " + text.Substring(separator + 1).TrimStart();
            return null;
        }
    }
}
