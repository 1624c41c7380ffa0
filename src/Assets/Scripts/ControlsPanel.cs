/*
 * Draws the controls-rebinding panel with IMGUI. A device toggle (keyboard-and-mouse or
 * controller) and a category tab (gameplay or menus) filter GameInput.Bindings into a scrollable
 * list, and each row has a Change button that starts a rebind. Three modal states can cover that
 * list: a live key capture and a pending conflict, both held by GameInput, and a reset
 * confirmation held in _reset. While any of them is active, the base panel is drawn disabled and
 * outside navigation, and the matching popup is drawn last in its own navigation scope. HandleBack
 * and NavigationScope check the modes in the same order as Draw: capture, then conflict, then
 * reset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    // Rebinding has several mutually exclusive IMGUI modes. Drawing order enforces
    // that only one remains interactive and keeps keyboard navigation inside it.
    public static class ControlsPanel
    {
        /// <summary>
        /// Reused on every pass: it is cleared and refilled with the slots for the current device
        /// and category before the rows are laid out.
        /// </summary>
        static readonly List<GameInput.BindingSlot> Rows = new List<GameInput.BindingSlot>();
        /// <summary>
        /// Selects which device's bindings are listed: true for controller, false for keyboard and
        /// mouse.
        /// </summary>
        static bool _controller;
        /// <summary>
        /// Selects which category tab is shown: true for menus and skill tree, false for gameplay.
        /// </summary>
        static bool _menus;
        /// <summary>
        /// Set by the Reset all bindings button and cleared by the popup's buttons or by Back.
        /// While it is true, the reset confirmation is drawn.
        /// </summary>
        static bool _reset;
        static Vector2 _scroll;
        static GUIStyle _categoryTab, _selectedCategoryTab;

        /// <summary>
        /// Gives each mode its own scope, and gives the base list one scope per device and tab. For
        /// example, controller on the gameplay tab yields "bindings-True-False", because bool
        /// formats as True or False, so changing tab or device changes the scope string.
        /// </summary>
        public static string NavigationScope => GameInput.IsRebinding
            ? "binding-capture" : GameInput.PendingBinding != null ? "binding-conflict"
            : _reset ? "binding-reset"
            : "bindings-" + _controller + "-" + _menus;

        public static void Open()
        {
            // Starts on the device matching GameInput.UsesController and on the gameplay category,
            // scrolled to the top.
            _controller = GameInput.UsesController;
            _menus = _reset = false;
            _scroll = Vector2.zero;
        }

        /// <summary>
        /// Closes one modal layer per call, checking capture, then conflict, then reset. It returns
        /// false only when none is open, leaving a Back press with nothing modal to the caller.
        /// </summary>
        public static bool HandleBack()
        {
            if (GameInput.IsRebinding) { GameInput.CancelRebind(); return true; }
            if (GameInput.PendingBinding != null) { GameInput.CancelPendingBinding(); return true; }
            if (_reset) { _reset = false; return true; }
            return false;
        }

        public static bool Draw(Rect panel)
        {
            VaultUI.Ensure();
            VaultTheme theme = VaultUI.Theme;
            // Sampled once before anything is drawn, so a mode started by a button during this
            // pass only takes effect on the next pass.
            bool modal = GameInput.IsRebinding || GameInput.PendingBinding != null || _reset;
            // Base navigation is only entered when nothing modal is open, so keyboard navigation
            // cannot reach the list behind a popup.
            if (!modal) MenuNavigation.Begin(NavigationScope, true);
            theme.Panel(panel, 78f);
            GUI.Label(new Rect(panel.x + 40f, panel.y + 24f, panel.width - 80f, 45f),
                      "Controls", theme.Title);

            bool oldEnabled = GUI.enabled;
            // Disables every control of the base panel, Back included, while a popup shows. The
            // old state is restored before the popups are drawn.
            GUI.enabled = oldEnabled && !modal;
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 85f, 248f, 40f), "Keyboard & mouse",
                                     _controller ? theme.Compact : theme.CompactPrimary))
            {
                // Switching device or tab resets the scroll, because the row list changes.
                _controller = false; _scroll = Vector2.zero;
            }
            if (VaultUI.ActionButton(new Rect(panel.x + 304f, panel.y + 85f, 256f, 40f), "Controller",
                                     _controller ? theme.CompactPrimary : theme.Compact))
            {
                _controller = true; _scroll = Vector2.zero;
            }
            if (CategoryTab(new Rect(panel.x + 56f, panel.y + 140f, 216f, 30f),
                            "Gameplay", !_menus, theme)) { _menus = false; _scroll = Vector2.zero; }
            if (CategoryTab(new Rect(panel.x + 324f, panel.y + 140f, 216f, 30f),
                            "Menus & skill tree", _menus, theme)) { _menus = true; _scroll = Vector2.zero; }

            Rows.Clear();
            // A slot is listed only if it is marked available in controls and matches both the
            // device flag and the category flag.
            foreach (GameInput.BindingSlot slot in GameInput.Bindings)
                if (slot.AvailableInControls && slot.Controller == _controller &&
                    slot.Menu == _menus) Rows.Add(slot);
            Rect visible = new Rect(panel.x + 36f, panel.y + 195f, panel.width - 70f, 378f);
            // Each row takes 43 plus 8 of padding: six rows give 266, which fits the 378-high
            // viewport without scrolling.
            float contentHeight = Rows.Count * 43 + 8;
            _scroll = MenuNavigation.ScrollButtons(visible, _scroll, contentHeight);
            GUISkin oldSkin = GUI.skin;
            GUI.skin = theme.ScrollSkin;
            // The content rect is 22 narrower than the viewport to leave room for the vertical
            // scrollbar, which is always shown.
            _scroll = GUI.BeginScrollView(visible, _scroll,
                                          new Rect(0, 0, visible.width - 22f, contentHeight), false, true);
            MenuNavigation.BeginScrollButtons(visible, _scroll);
            var action = new GUIStyle(theme.Body) { fontSize = 16 };
            for (int i = 0; i < Rows.Count; i++)
            {
                GameInput.BindingSlot slot = Rows[i];
                // Row tops start at 4 and step by 43, matching the height used for contentHeight.
                float y = 4 + i * 43f;
                GUI.Label(new Rect(4, y, 235, 38), slot.Label, action);
                // Unbound slots skip the icon but still get a text label from BindingLabel.
                if (!string.IsNullOrEmpty(slot.Path))
                    InputPrompts.DrawBinding(new Rect(248, y + 3, 30, 30), slot.Path);
                GUI.Label(new Rect(285, y, 118, 38), InputPrompts.BindingLabel(slot.Path), action);
                if (VaultUI.ActionButton(new Rect(403, y + 2, 100, 34), "Change", theme.Compact))
                    GameInput.BeginRebind(slot);
            }
            MenuNavigation.EndScrollButtons();
            GUI.EndScrollView();
            GUI.skin = oldSkin;

            GUI.Label(new Rect(panel.x + 40f, panel.y + 586f, panel.width - 80f, 38f),
                      GameInput.BindingMessage ?? "Changes save automatically. Mouse pointer and wheel remain available.", theme.Small);
            if (VaultUI.ActionButton(new Rect(panel.x + 40f, panel.y + 630f, 248f, 48f),
                                     "Reset all bindings", theme.Compact))
                _reset = true;
            bool back = VaultUI.ActionButton(new Rect(panel.x + 304f, panel.y + 630f, 256f, 48f),
                                             "Back  [Esc]", theme.Compact);
            // Popups are drawn after the base panel and after its navigation ends, so they paint
            // over it and open their own scope. At most one popup is drawn per pass, in the same
            // priority as HandleBack.
            GUI.enabled = oldEnabled;
            if (!modal) MenuNavigation.End();
            if (GameInput.IsRebinding) { DrawCapture(panel); return back; }
            if (GameInput.PendingBinding != null) { DrawConflict(panel); return back; }
            if (_reset) DrawReset(panel);
            return back;
        }

        static bool CategoryTab(Rect rect, string label, bool selected, VaultTheme theme)
        {
            // Styles are built from the theme on first use and reused afterward.
            if (_categoryTab == null)
            {
                _categoryTab = new GUIStyle(theme.Compact) { fontSize = 16 };
                _selectedCategoryTab = new GUIStyle(theme.ToggleOn) { fontSize = 16 };
            }
            return VaultUI.ActionButton(rect, label, selected
                ? _selectedCategoryTab : _categoryTab);
        }

        /// <summary>
        /// Shared popup frame over the middle of the panel; the capture popup shortens it to 190.
        /// </summary>
        static Rect Popup(Rect panel) => new Rect(panel.x + 24f, panel.y + 205f, panel.width - 48f, 280f);

        static void DrawCapture(Rect panel)
        {
            Rect rect = Popup(panel); rect.height = 190f;
            VaultTheme t = VaultUI.Theme; t.Panel(rect, 78f);
            MenuNavigation.Begin("binding-capture", false);
            // The prompt depends on the slot being captured. Vector slots ask for a stick or
            // D-pad, controller slots ask for a button, the Submit action asks for a key only, and
            // all others ask for a key or mouse button.
            GUI.Label(new Rect(rect.x + 28f, rect.y + 24f, rect.width - 56f, 38f),
                      GameInput.CapturingBinding.Vector ? "Move a stick or D-pad"
                      : GameInput.CapturingBinding.Controller ? "Press a controller button"
                      : GameInput.CapturingBinding.Action == "Submit" ? "Press a key"
                      : "Press a key or mouse button", t.Heading);
            GUI.Label(new Rect(rect.x + 28f, rect.y + 72f, rect.width - 56f, 46f),
                      GameInput.CapturingBinding.Label, t.Body);
            Rect cancelRect = new Rect(rect.x + 28f, rect.y + 129f, rect.width - 56f, 42f);
            string cancelBinding = GameInput.CaptureCancelPath;
            // A mouse-down inside the Cancel rect cancels immediately and consumes the event,
            // instead of waiting for the button's normal click handling.
            if (Event.current.type == EventType.MouseDown && cancelRect.Contains(Event.current.mousePosition))
            {
                GameInput.CancelRebind(); Event.current.Use();
            }
            else if (VaultUI.ActionButton(cancelRect,
                $"Cancel [{GameInput.RebindSecondsRemaining}s]", t.Compact, true, false))
                GameInput.CancelRebind();
            // The icon for GameInput.CaptureCancelPath sits at the right end of the Cancel button,
            // over a small filled square.
            Rect icon = new Rect(cancelRect.xMax - 38f, cancelRect.center.y - 16f, 32f, 32f);
            VaultUI.Fill(new Rect(icon.x + 6f, icon.y + 6f, 20f, 20f), VaultUI.Ink, 3f);
            InputPrompts.DrawBinding(icon, cancelBinding);
            MenuNavigation.End();
        }

        static void DrawConflict(Rect panel)
        {
            Rect rect = Popup(panel);
            VaultTheme t = VaultUI.Theme; t.Panel(rect, 78f);
            MenuNavigation.Begin("binding-conflict", true);
            GUI.Label(new Rect(rect.x + 28f, rect.y + 24f, rect.width - 56f, 38f),
                      "Input already used", t.Heading);
            var names = new List<string>();
            foreach (GameInput.BindingSlot slot in GameInput.PendingConflicts) names.Add(slot.Label);
            // Lists the label of every conflicting slot after the pending input. The hint text
            // matches which of the actions below are enabled.
            GUI.Label(new Rect(rect.x + 28f, rect.y + 72f, rect.width - 56f, 110f),
                InputPrompts.BindingLabel(GameInput.PendingPath) + " is used by " + string.Join(", ", names) + ".\n"
                + (GameInput.CanUsePending
                   ? "Swap the inputs, keep both actions on this input, or cancel."
                   : "These controls need different inputs. Swap them or cancel."),
                t.Body);
            bool oldEnabled = GUI.enabled;
            // Swap is enabled only when CanSwapPending allows it, and Use anyway only when
            // CanUsePending does. Cancel keeps the enabled state the popup was drawn with.
            GUI.enabled = oldEnabled && GameInput.CanSwapPending;
            if (VaultUI.ActionButton(new Rect(rect.x + 28f, rect.y + 214f, 148f, 42f), "Swap", t.Compact))
                GameInput.AcceptPendingBinding(true);
            GUI.enabled = oldEnabled;
            GUI.enabled = oldEnabled && GameInput.CanUsePending;
            // Passing false keeps both actions on the input; passing true above is the swap path.
            if (VaultUI.ActionButton(new Rect(rect.x + 194f, rect.y + 214f, 148f, 42f), "Use anyway", t.Compact))
                GameInput.AcceptPendingBinding(false);
            GUI.enabled = oldEnabled;
            if (VaultUI.ActionButton(new Rect(rect.x + 360f, rect.y + 214f, 164f, 42f), "Cancel", t.Compact))
                GameInput.CancelPendingBinding();
            MenuNavigation.End();
        }

        static void DrawReset(Rect panel)
        {
            Rect rect = Popup(panel);
            VaultTheme t = VaultUI.Theme; t.Panel(rect, 78f);
            MenuNavigation.Begin("binding-reset", true);
            GUI.Label(new Rect(rect.x + 28f, rect.y + 24f, rect.width - 56f, 38f),
                      "Reset controls?", t.Heading);
            GUI.Label(new Rect(rect.x + 28f, rect.y + 80f, rect.width - 56f, 96f),
                "Restore default gameplay and menu bindings for keyboard, mouse, and controller?",
                t.Body);
            // Resets the bindings through GameInput and closes the popup in the same click.
            if (VaultUI.ActionButton(new Rect(rect.x + 28f, rect.y + 214f, 230f, 42f), "Reset", t.Primary))
            {
                GameInput.ResetBindings(); _reset = false;
            }
            if (VaultUI.ActionButton(new Rect(rect.x + 280f, rect.y + 214f, 244f, 42f), "Cancel", t.Compact))
                _reset = false;
            MenuNavigation.End();
        }
    }
}
