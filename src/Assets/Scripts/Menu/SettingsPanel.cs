/*
 * Draws the settings screen on each GUI pass and writes every change straight to persisted
 * preferences and presentation settings. While ControlsOpen is set, Draw gives the whole panel to
 * the controls sub-panel. Otherwise it lays out audio sliders, look sensitivity, frame rate,
 * window mode, reset and back at fixed offsets from the panel rectangle. Volume reads each level
 * from PlayerPrefs on every pass and sends changes through SetVolume, which also pushes them to
 * live audio. Flush saves everything when Back is clicked.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GoldDigger
{
    public static class SettingsPanel
    {
        public static bool ControlsOpen { get; private set; }
        /// <summary>
        /// Callers size the panel from this, so it follows the sub-panel: 716 for settings, whose
        /// bottom buttons end at offset 694, and 700 for controls.
        /// </summary>
        public static float Height => ControlsOpen ? 700f : 716f;
        public static string NavigationScope => ControlsOpen ? ControlsPanel.NavigationScope : "settings";
        /// <summary>
        /// Escape only counts while the controls sub-panel is shown and game input is not blocked;
        /// with no keyboard the null-conditional makes it false.
        /// </summary>
        public static bool RecoveryBackPressed => ControlsOpen && !GameInput.InputBlocked && Keyboard.current?.escapeKey.wasPressedThisFrame == true;
        /// <summary>
        /// Returns false on the settings page so the caller handles Back itself; otherwise the
        /// controls panel gets first chance, and if it does not consume Back the sub-panel closes,
        /// with the press still reported as handled.
        /// </summary>
        public static bool HandleBack() { if (!ControlsOpen) return false; if (!ControlsPanel.HandleBack()) ControlsOpen = false; return true; }
        /// <summary>
        /// Built lazily on first draw and kept for the session; the window-mode pair copies
        /// whichever theme was passed first.
        /// </summary>
        private static GUIStyle _valueStyle;
        private static GUIStyle _windowModeStyle;
        private static GUIStyle _windowModeSelectedStyle;

        /// <summary>
        /// Returns true only on the pass where Back is clicked, after settings have been flushed.
        /// </summary>
        public static bool Draw(Rect panel, GameAudio audio = null, VaultTheme theme = null)
        {
            // While the sub-panel is open this call never reports Back; a true result from the
            // sub-panel only returns to the settings page.
            if (ControlsOpen) { if (ControlsPanel.Draw(panel)) ControlsOpen = false; return false; }
            MenuNavigation.Begin("settings");
            VaultUI.Ensure();
            theme ??= VaultUI.Theme;
            _valueStyle ??= new GUIStyle(VaultUI.Body) { alignment = TextAnchor.MiddleRight, wordWrap = false };
            if (theme != null) theme.Panel(panel);
            else VaultUI.Panel(panel);
            GUI.Label(new Rect(panel.x + 40, panel.y + 24, panel.width - 80, 45), "Settings", theme?.Title ?? VaultUI.Title);

            // Rows step by 58, a caption plus a slider 34 lower; these defaults must match the
            // reset values below.
            Volume(panel, 85, "MASTER", "audio.masterVolume", 0.70f, audio, theme);
            Volume(panel, 143, "MUSIC", "audio.musicVolume", 0.18f, audio, theme);
            Volume(panel, 201, "EFFECTS", "audio.effectsVolume", 0.80f, audio, theme);
            VaultUI.Fill(new Rect(panel.x + 48, panel.y + 262, panel.width - 96, 1), theme != null ? VaultTheme.Line : VaultUI.Line);
            GUI.Label(new Rect(panel.x + 48, panel.y + 275, 300, 28), "MOUSE SENSITIVITY", theme?.Caption ?? VaultUI.Body);
            GUI.Label(new Rect(panel.x + 448, panel.y + 275, 104, 28), $"{PresentationSettings.LookMultiplier:0.00}×", _valueStyle);
            PresentationSettings.LookMultiplier = theme.SliderControl(new Rect(panel.x + 48, panel.y + 307, panel.width - 96, 22), PresentationSettings.LookMultiplier, 0.25f, 2.5f);
            GUI.Label(new Rect(panel.x + 48, panel.y + 343, 300, 28), "CONTROLLER SENSITIVITY", theme?.Caption ?? VaultUI.Body);
            GUI.Label(new Rect(panel.x + 448, panel.y + 343, 104, 28), $"{PresentationSettings.ControllerLookMultiplier:0.00}×", _valueStyle);
            PresentationSettings.ControllerLookMultiplier = theme.SliderControl(new Rect(panel.x + 48, panel.y + 375, panel.width - 96, 22), PresentationSettings.ControllerLookMultiplier, 0.25f, 2.5f);
            GUI.Label(new Rect(panel.x + 48, panel.y + 407, 320, 40), "Invert vertical look", theme?.Body ?? VaultUI.Body);
            if (VaultUI.ActionButton(new Rect(panel.x + 384, panel.y + 407, 168, 40), PresentationSettings.InvertLook ? "On" : "Off", theme?.Compact ?? VaultUI.Button))
                PresentationSettings.InvertLook = !PresentationSettings.InvertLook;

            GUI.Label(new Rect(panel.x + 48, panel.y + 461, 320, 28), "Maximum frame rate", theme?.Body ?? VaultUI.Body);
            GUI.Label(new Rect(panel.x + 448, panel.y + 461, 104, 28), $"{PresentationSettings.MaxFrameRate} FPS", _valueStyle);
            var frameRates = PresentationSettings.FrameRateOptions;
            // IndexOf gives -1 when the stored rate is not an option; clamping to 0 puts the
            // handle on the first option without changing the setting until the slider moves.
            int frameRateIndex = Mathf.Max(0, Array.IndexOf(frameRates, PresentationSettings.MaxFrameRate));
            // The slider runs over option indices with step 1, from 0 to the option count minus 1,
            // and the rounded index picks the rate.
            int selected = Mathf.RoundToInt(theme.SliderControl(new Rect(panel.x + 48, panel.y + 491, panel.width - 96, 22), frameRateIndex, 0, frameRates.Length - 1, 1));
            if (selected != frameRateIndex) PresentationSettings.MaxFrameRate = frameRates[selected];
            GUI.Label(new Rect(panel.x + 48, panel.y + 535, 300, 28), "WINDOW MODE", theme?.Caption ?? VaultUI.Body);
            bool supportsExclusive = PresentationSettings.SupportsExclusiveFullscreen;
            // With exclusive fullscreen, three buttons share the row at x 48–188, 196–404 and
            // 412–552; without it, two wider buttons fill the same span.
            WindowModeButton(new Rect(panel.x + 48, panel.y + 569, supportsExclusive ? 140 : 220, 40), "Windowed", FullScreenMode.Windowed, theme);
            WindowModeButton(new Rect(panel.x + (supportsExclusive ? 196 : 280), panel.y + 569, supportsExclusive ? 208 : 272, 40), "Borderless windowed", FullScreenMode.FullScreenWindow, theme);
            if (supportsExclusive) WindowModeButton(new Rect(panel.x + 412, panel.y + 569, 140, 40), "Fullscreen", FullScreenMode.ExclusiveFullScreen, theme);

            if (VaultUI.ActionButton(new Rect(panel.x + 48, panel.y + 646, 220, 48), "Reset settings", theme?.Compact ?? VaultUI.Button))
            {
                SetVolume("audio.masterVolume", 0.70f, audio);
                SetVolume("audio.musicVolume", 0.18f, audio);
                SetVolume("audio.effectsVolume", 0.80f, audio);
                PresentationSettings.Reset();
            }

            bool back = VaultUI.ActionButton(new Rect(panel.x + 332, panel.y + 646, 220, 48), "Back  [Esc]", theme?.Compact ?? VaultUI.Button);
            // Flush runs before returning true, so changes are saved even if the caller drops the
            // panel straight away.
            if (back) Flush();
            if (VaultUI.ActionButton(new Rect(panel.xMax - 210, panel.y + 25, 170, 42), "Controls", theme?.Compact ?? VaultUI.Button)) { ControlsOpen = true; ControlsPanel.Open(); }
            MenuNavigation.End();
            return back;
        }
        /// <summary>
        /// Pending rebinds are cancelled before saving so a half-finished binding is not written.
        /// </summary>
        public static void Flush() { GameInput.CancelRebind(); GameInput.CancelPendingBinding(); ControlsOpen = false; PresentationSettings.Flush(); PlayerPrefs.Save(); }

        private static void WindowModeButton(Rect rect, string label, FullScreenMode mode, VaultTheme theme)
        {
            _windowModeStyle ??= new GUIStyle(theme.Compact) { fontSize = 17 };
            _windowModeSelectedStyle ??= new GUIStyle(theme.CompactPrimary) { fontSize = 17 };
            bool selected = PresentationSettings.WindowMode == mode;
            if (VaultUI.ActionButton(rect, label, selected ? _windowModeSelectedStyle : _windowModeStyle) && !selected)
                PresentationSettings.WindowMode = mode;
        }

        private static void Volume(Rect panel, float offset, string label, string key, float fallback, GameAudio audio, VaultTheme theme)
        {
            // The stored preference is the only state; the slider shows the last saved value, or
            // the fallback when the key is absent.
            var value = PlayerPrefs.GetFloat(key, fallback);
            var y = panel.y + offset;
            GUI.Label(new Rect(panel.x + 48, y, 160, 28), label, theme?.Caption ?? VaultUI.Body);
            // Shown as a whole percentage, so 0.18 reads as 18%.
            GUI.Label(new Rect(panel.x + 448, y, 104, 28), $"{Mathf.RoundToInt(value * 100)}%", _valueStyle);
            var newValue = theme.SliderControl(new Rect(panel.x + 48, y + 34, panel.width - 96, 22), value, 0, 1);
            // Writes only on a real change, so an idle slider does not rewrite preferences on
            // every pass.
            if (!Mathf.Approximately(value, newValue)) SetVolume(key, newValue, audio);
        }
        private static void SetVolume(string key, float value, GameAudio audio)
        {
            PlayerPrefs.SetFloat(key, Mathf.Clamp01(value));
            // The key picks the route: master goes to the global listener, music to the music
            // player, and any other key is treated as effects; each also reaches GameAudio when
            // one is given.
            if (key == "audio.masterVolume")
            {
                AudioListener.volume = value;
                if (audio != null) audio.SetMasterVolume(value);
            }
            else if (key == "audio.musicVolume")
            {
                GameMusic.SetVolume(value);
                if (audio != null) audio.SetMusicVolume(value);
            }
            else audio?.SetEffectsVolume(value);
        }
    }
}
