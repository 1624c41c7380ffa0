/*
 * Builds and caches the IMGUI look of the vault menus: a palette, fonts, styles backed by textures
 * loaded from Resources, and drawing helpers. VaultUI is the static entry point. Its Ensure call
 * loads fonts, builds the base text styles, and then constructs the single VaultTheme, whose
 * constructor copies those text styles, so the order matters. Most helpers paint by tinting
 * Texture2D.whiteTexture through VaultUI.Fill, and several of them draw only during Repaint
 * events. Item icons are resolved once per id and kept in a static cache, which also keeps failed
 * lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
/// <summary>
/// Holds the styled GUIStyles and the runtime-created textures and skin. Dispose destroys the
/// runtime-created objects but leaves the static texture caches untouched.
/// </summary>
public sealed class VaultTheme : IDisposable
{
    /// <summary>
    /// Shared palette. VaultUI re-exposes several of these colors, with Text appearing there as
    /// Cream.
    /// </summary>
    public static readonly Color Ink = new Color(0.043f, 0.043f, 0.033f);
    public static readonly Color Surface = new Color(0.185f, 0.21f, 0.195f);
    public static readonly Color Raised = new Color(0.29f, 0.325f, 0.285f);
    public static readonly Color Navigation = new Color(0.105f, 0.125f, 0.115f);
    public static readonly Color Overlay = new Color(0.035f, 0.035f, 0.025f, 0.72f);
    public static readonly Color HudSurface = new Color(0.065f, 0.076f, 0.068f, 0.82f);
    public static readonly Color Gold = new Color(1f, 0.76f, 0.2f);
    public static readonly Color Danger = new Color(1f, 0.36f, 0.32f);
    public static readonly Color Requirement = new Color(0.72f, 0.52f, 1f);
    public static readonly Color GoldLight = new Color(1f, 0.92f, 0.65f);
    public static readonly Color GoldShadow = new Color(0.58f, 0.36f, 0.14f);
    public static readonly Color Text = new Color(0.99f, 0.94f, 0.8f);
    public static readonly Color Muted = new Color(0.76f, 0.78f, 0.7f);
    public static readonly Color Line = new Color(0.34f, 0.37f, 0.31f);
    /// <summary>
    /// Finish appends a short name to this root, so "Selected" loads "UI/VaultComic/Selected".
    /// </summary>
    public const string FinishResourceRoot = "UI/VaultComic/";
    public const string BackdropResource = "UI/VaultIllustratedBackdrop";
    /// <summary>
    /// These references are fixed after construction, but the style objects themselves can still be
    /// changed by callers.
    /// </summary>
    public readonly GUIStyle Button, Primary, Compact, CompactPrimary, ToggleOn, Body, Small, Caption, Title, Heading, Center, PanelStyle, Slider, Thumb;
    GUISkin _scrollSkin;
    /// <summary>
    /// A single texture shared by every style that DisabledStyle returns.
    /// </summary>
    readonly Texture2D _disabledFace;
    /// <summary>
    /// Only textures created at runtime are tracked here for Dispose. Textures loaded through
    /// Resources are never added.
    /// </summary>
    readonly List<Texture2D> _textures = new List<Texture2D>();
    /// <summary>
    /// Maps each source style to its disabled clone, so a given style is cloned once.
    /// </summary>
    readonly Dictionary<GUIStyle, GUIStyle> _disabledStyles = new Dictionary<GUIStyle, GUIStyle>();
    GUIStyle _housingStyle, _hudStyle, _hudSelectedStyle;
    /// <summary>
    /// Static caches shared across theme instances. Each is loaded the first time it is drawn.
    /// </summary>
    static Texture2D _vaultBackdrop;
    static Texture2D _seal;

    /// <summary>
    /// Requires VaultUI.Body, Small and the other text styles to exist already. VaultUI.Ensure
    /// builds them before calling this constructor.
    /// </summary>
    internal VaultTheme()
    {
        Button = CreateButtonStyle(false);
        Primary = CreateButtonStyle(true);
        // Copies Button, so Compact keeps the steel faces and display font but uses 20px centered
        // text with tighter padding.
        Compact = new GUIStyle(Button) { fontSize = 20, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(14, 14, 0, 0) };
        CompactPrimary = new GUIStyle(Primary) { fontSize = 20, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(14, 14, 0, 0) };
        ToggleOn = new GUIStyle(Compact);
        // Keeps Compact's layout but swaps in the selected faces. The text color stays Text in
        // every state.
        ToggleOn.normal.background = Finish("Selected");
        ToggleOn.hover.background = ToggleOn.focused.background = Finish("SelectedHover");
        ToggleOn.active.background = Finish("SelectedPressed");
        ToggleOn.normal.textColor = ToggleOn.hover.textColor = ToggleOn.active.textColor = Text;
        _disabledFace = Finish("Disabled");
        Body = new GUIStyle(VaultUI.Body);
        Small = new GUIStyle(VaultUI.Small);
        Caption = new GUIStyle(VaultUI.Caption) { wordWrap = false };
        Title = new GUIStyle(VaultUI.Title);
        Heading = new GUIStyle(VaultUI.Heading) { wordWrap = false };
        Center = new GUIStyle(VaultUI.Center) { fontSize = 18 };
        Center.normal.textColor = Muted;
        // The 14px border makes these textures nine-slice, so the corners keep their size while
        // the middle stretches.
        PanelStyle = new GUIStyle { border = new RectOffset(14, 14, 14, 14) };
        PanelStyle.normal.background = Finish("Inset");
        _housingStyle = new GUIStyle { border = new RectOffset(12, 12, 12, 12) };
        _housingStyle.normal.background = Finish("Panel");
        _hudStyle = new GUIStyle { border = new RectOffset(14, 14, 14, 14) };
        _hudStyle.normal.background = Finish("Hud");
        _hudSelectedStyle = new GUIStyle(_hudStyle);
        _hudSelectedStyle.normal.background = Finish("HudSelected");
        // The slider style has no background because SliderControl paints the track itself. The
        // top margin of 9 places the 8px bar under the 28px thumb.
        Slider = new GUIStyle { fixedHeight = 8, margin = new RectOffset(0, 0, 9, 0) };
        Thumb = new GUIStyle { fixedWidth = 28, fixedHeight = 28 };
        Thumb.normal.background = Finish("Knob");
        Thumb.hover.background = Finish("KnobHover");
        Thumb.active.background = Finish("KnobPressed");
    }
    /// <summary>
    /// Styles with no normal background, such as plain labels, come back unchanged. Any other style
    /// is cloned once with the disabled face and Muted text, and repeat calls return that same
    /// clone.
    /// </summary>
    public GUIStyle DisabledStyle(GUIStyle source)
    {
        if (source.normal.background == null) return source;
        if (!_disabledStyles.TryGetValue(source, out GUIStyle style))
        {
            style = new GUIStyle(source);
            style.normal.background = _disabledFace;
            style.normal.textColor = Muted;
            _disabledStyles.Add(source, style);
        }
        return style;
    }
    public GUISkin ScrollSkin
    {
        get
        {
            // Built lazily on first read as a copy of whatever GUI.skin is current at that moment.
            if (_scrollSkin != null) return _scrollSkin;
            _scrollSkin = UnityEngine.Object.Instantiate(GUI.skin); _scrollSkin.hideFlags = HideFlags.HideAndDontSave;
            var track = Finish("ScrollTrack"); var thumb = Finish("ScrollThumb"); var active = Finish("ScrollActive");
            // A 1x1 clear texture used to hide the arrow buttons. It is tracked so that Dispose
            // can destroy it.
            var transparent = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; transparent.SetPixel(0, 0, Color.clear); transparent.Apply(); _textures.Add(transparent);
            _scrollSkin.verticalScrollbar = new GUIStyle(GUI.skin.verticalScrollbar) { fixedWidth = 14, margin = new RectOffset(4, 0, 0, 0), border = new RectOffset(4, 4, 6, 6) };
            _scrollSkin.verticalScrollbar.normal.background = track;
            _scrollSkin.verticalScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
            { fixedWidth = 14, fixedHeight = 0, padding = new RectOffset(0, 0, 14, 14), border = new RectOffset(4, 4, 6, 6) };
            _scrollSkin.verticalScrollbarThumb.normal.background = thumb;
            _scrollSkin.verticalScrollbarThumb.hover.background = active;
            _scrollSkin.verticalScrollbarThumb.active.background = active;
            // Arrow buttons 1px tall with transparent faces in every state, which leaves only the
            // track and thumb visible.
            _scrollSkin.verticalScrollbarUpButton = new GUIStyle { fixedHeight = 1, fixedWidth = 10, normal = { background = transparent }, hover = { background = transparent }, active = { background = transparent } };
            _scrollSkin.verticalScrollbarDownButton = new GUIStyle(_scrollSkin.verticalScrollbarUpButton);
            return _scrollSkin;
        }
    }
    public float SliderControl(Rect rect, float value, float minimum, float maximum, float step = 0)
    {
        // The track is inset by half the thumb on each side so the thumb centre can reach both
        // ends. For example, a 228-wide rect with a 28px thumb gives a 200-wide track starting
        // 14px in.
        Rect track = new Rect(rect.x + Thumb.fixedWidth / 2, rect.center.y - 3, rect.width - Thumb.fixedWidth, 6);
        VaultUI.Fill(new Rect(track.x - 2, track.y - 2, track.width + 4, 10), Ink, 5);
        VaultUI.Fill(track, Line, 3);
        // The gold fill shows the value's share of the range. With min 0, max 10 and value 2.5 on
        // a 200 track, the fill is 50 wide.
        float fill = Mathf.InverseLerp(minimum, maximum, value) * track.width;
        if (fill > 0) VaultUI.Fill(new Rect(track.x, track.y, fill, track.height), Gold, 3);
        // Navigation input is applied before the mouse slider, so a controller change feeds into
        // the slider drawn in the same pass.
        value = MenuNavigation.Slider(rect, value, minimum, maximum, step);
        // The 28px-tall hit area matches the thumb's fixed size and is centred on the track.
        return GUI.HorizontalSlider(new Rect(rect.x, rect.center.y - 14, rect.width, 28), value, minimum, maximum, Slider, Thumb);
    }
    public void Selection(Rect rect, Color accent, bool selected, bool hovered = false)
    {
        // Style priority is selected, then hovered, then the plain inset panel.
        if (Event.current.type == EventType.Repaint)
            (selected ? ToggleOn : hovered ? Compact : PanelStyle).Draw(rect, GUIContent.none, hovered, false, false, false);
        // The accent bar is 3px wide, sits 6px from the left edge, and is inset 10px top and
        // bottom. It is drawn only when selected.
        if (selected) VaultUI.Fill(new Rect(rect.x + 6, rect.y + 10, 3, rect.height - 20), accent, 1);
    }

    public void Panel(Rect rect, float headerHeight = 68)
    {
        DrawPanel(rect, Gold);
        // The header divider is inset 24px on each side. A headerHeight of 0 or less skips it.
        if (headerHeight > 0)
            VaultUI.Fill(new Rect(rect.x + 24, rect.y + headerHeight, rect.width - 48, 1), Line, 0);
    }

    public static void DrawPanel(Rect rect) => DrawPanel(rect, Gold);
    public static void DrawPanel(Rect rect, Color accent, bool emphasized = false)
    {
        // A soft shadow offset by (3,4) is drawn under the housing.
        VaultUI.Fill(new Rect(rect.x + 3, rect.y + 4, rect.width, rect.height), new Color(0.015f, 0.02f, 0.024f, 0.8f), 7);
        // Going through VaultUI.Theme runs Ensure, so this static helper works even before
        // anything else has built the theme.
        if (Event.current.type == EventType.Repaint) VaultUI.Theme._housingStyle.Draw(rect, GUIContent.none, false, false, false, false);
        // The rail blends more strongly toward the accent when emphasized (0.65 against 0.3), but
        // it is drawn only in the emphasized case.
        Color rail = Color.Lerp(Surface, accent, emphasized ? 0.65f : 0.3f);
        if (emphasized) VaultUI.Fill(new Rect(rect.x + 20, rect.y + 5, rect.width - 40, 2), rail, 0);
    }

    public static void DrawSeal(Rect rect)
    {
        // "is null" tests the plain reference, so a missing texture is looked up again on each
        // call. "!= null" uses Unity's overload, so nothing is drawn in that case.
        if (_seal is null) _seal = Finish("Seal");
        if (_seal != null) GUI.DrawTexture(rect, _seal);
    }

    public static void DrawBackdrop(Rect rect, bool planning = false)
    {
        // The dark base fill is always drawn. Planning mode stops here and never loads the
        // illustration.
        VaultUI.Fill(rect, Color.Lerp(Ink, Navigation, 0.65f), 0);
        if (planning) return;
        if (_vaultBackdrop is null) _vaultBackdrop = Resources.Load<Texture2D>(BackdropResource);
        if (_vaultBackdrop == null) return;
        // The 0.28 tint darkens the illustration, and ScaleAndCrop covers the whole rect without
        // distortion.
        GUI.DrawTexture(rect, _vaultBackdrop, ScaleMode.ScaleAndCrop, true, 0, new Color(0.28f, 0.28f, 0.28f, 1), 0, 0);
    }

    public void HudPlate(Rect rect, bool selected = false)
    {
        if (Event.current.type != EventType.Repaint) return;
        // Alpha is scaled by 0.94 only for this draw, and the previous GUI.color is restored
        // afterwards.
        Color old = GUI.color; GUI.color = new Color(old.r, old.g, old.b, old.a * 0.94f);
        (selected ? _hudSelectedStyle : _hudStyle).Draw(rect, GUIContent.none, false, false, false, false);
        GUI.color = old;
    }

    public static void CoinRim(Rect rect, Color accent, int reeds = 24)
    {
        // Rims narrower than 28px are skipped, and rims narrower than 48px use 12 reeds instead of
        // the requested count.
        if (Event.current.type != EventType.Repaint || rect.width < 28) return;
        // A 40px rim, for example, gets 12 reeds 30 degrees apart, each min(4, 20 × 0.1) = 2px
        // long.
        float radius = rect.width * 0.5f;
        int count = rect.width < 48 ? 12 : reeds;
        Matrix4x4 outer = GUI.matrix;
        try
        {
            for (int i = 0; i < count; i++)
            {
                Vector3 center = new Vector3(rect.center.x, rect.center.y, 0);
                // Composes a move to the centre, a rotation, and a move back onto the caller's
                // matrix, so each tick drawn at the top edge is swung around the coin.
                GUI.matrix = outer * Matrix4x4.TRS(center, Quaternion.Euler(0, 0, i * 360f / count), Vector3.one)
                    * Matrix4x4.Translate(-center);
                VaultUI.Fill(new Rect(rect.center.x - 0.75f, rect.y + 2, 1.5f, Mathf.Min(4, radius * 0.1f)), accent, 0);
            }
        }
        finally { GUI.matrix = outer; }
    }

    /// <summary>
    /// Primary buttons use gold faces with Ink text. Others use steel faces with Text that turns
    /// white on hover.
    /// </summary>
    GUIStyle CreateButtonStyle(bool primary)
    {
        var style = new GUIStyle(VaultUI.Body)
        {
            font = VaultUI.DisplayFont,
            fontSize = 26,
            alignment = TextAnchor.MiddleLeft,
            wordWrap = false,
            padding = new RectOffset(26, 26, 0, 0),
            border = new RectOffset(14, 14, 14, 14)
        };
        style.normal.background = Finish(primary ? "Gold" : "Steel");
        style.hover.background = Finish(primary ? "GoldHover" : "SteelHover");
        style.active.background = Finish(primary ? "GoldPressed" : "SteelPressed");
        // Focus copies the hover face and hover text, so keyboard focus looks the same as a mouse
        // hover.
        style.focused.background = style.hover.background;
        style.normal.textColor = primary ? Ink : Text;
        style.hover.textColor = primary ? Ink : Color.white;
        style.active.textColor = style.normal.textColor;
        style.focused.textColor = style.hover.textColor;
        return style;
    }

    static Texture2D Finish(string name)
    { return Resources.Load<Texture2D>(FinishResourceRoot + name); }

    public void Dispose()
    {
        // Destroys only objects this instance created. Textures loaded through Resources are left
        // alone.
        foreach (Texture2D texture in _textures) if (texture != null) UnityEngine.Object.DestroyImmediate(texture);
        _textures.Clear(); _disabledStyles.Clear();
        if (_scrollSkin != null) UnityEngine.Object.DestroyImmediate(_scrollSkin);
    }
}

/// <summary>
/// Static entry point for fonts, text styles, the palette and drawing helpers. Any access to Theme
/// first runs Ensure.
/// </summary>
public static class VaultUI
{
    public static readonly Color Ink = VaultTheme.Ink;
    public static readonly Color Surface = VaultTheme.Surface;
    public static readonly Color Raised = VaultTheme.Raised;
    public static readonly Color Gold = VaultTheme.Gold;
    public static readonly Color Cream = VaultTheme.Text;
    public static readonly Color Muted = VaultTheme.Muted;
    public static readonly Color Line = VaultTheme.Line;
    public static readonly Color Mint = new Color(0.48f, 0.84f, 0.65f);
    public static readonly Color Warning = new Color(0.87f, 0.64f, 0.44f);

    /// <summary>
    /// These stay null until Ensure runs.
    /// </summary>
    public static GUIStyle Title, Heading, Body, Small, Center, Button, Caption, Slider, Thumb;
    static Font _regular, _bold, _display;
    public static Font DisplayFont { get { return _display; } }

    public static VaultTheme Theme { get { Ensure(); return _theme; } }
    static VaultTheme _theme;
    static Texture2D _currency;
    static Material _iconFilter;
    /// <summary>
    /// Keyed by item id. Null results are stored as well, so a missing icon is looked up only once.
    /// </summary>
    static readonly Dictionary<ItemId, Texture2D> Icons = new Dictionary<ItemId, Texture2D>();
    public static void Ensure()
    {
        // Title serves as the "already initialised" marker, which makes repeated calls cheap.
        if (Title != null) return;
        _regular = Resources.Load<Font>("UI/Fonts/Rajdhani-SemiBold");
        _bold = Resources.Load<Font>("UI/Fonts/Rajdhani-Bold");
        _display = Resources.Load<Font>("UI/Fonts/Bangers-Regular");
        Title = Text(32, Cream, true);
        Heading = Text(22, Cream, true);
        Body = Text(19, Cream);
        Small = Text(16, Muted);
        Caption = Text(15, Gold, true);
        Center = Text(20, Cream);
        Center.alignment = TextAnchor.MiddleCenter;
        // Headings, captions and titles are switched to the display font after creation, and the
        // caption size is raised to 16.
        Heading.font = Caption.font = Title.font = _display;
        Caption.fontSize = 16;
        // The theme is built last because its constructor copies the text styles above. Button,
        // Slider and Thumb are then aliased to its styles.
        _theme = new VaultTheme();
        Button = _theme.Compact;
        Slider = _theme.Slider;
        Thumb = _theme.Thumb;
    }

    static GUIStyle Text(int size, Color color, bool bold = false)
    {
        return new GUIStyle
        {
            font = bold ? _bold : _regular,
            fontSize = size,
            wordWrap = true,
            alignment = TextAnchor.MiddleLeft,
            normal = { textColor = color },
            clipping = TextClipping.Clip
        };
    }

    /// <summary>
    /// Tinted solid rectangle. The radius rounds the corners through DrawTexture's border radius.
    /// </summary>
    public static void Fill(Rect r, Color c, float radius = 0)
    { GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, c, 0, radius); }

    public static void Panel(Rect r, bool accented = false)
    {
        // Draws the theme panel with header height 0, so no divider line appears.
        Theme.Panel(r, 0);
    }

    public static void Rule(float x, float y, float width) { Fill(new Rect(x, y, width, 1), Line); }

    public static bool ActionButton(Rect rect, string label, GUIStyle style, bool playClick = true, bool inputHint = true)
    {
        MenuAudio.Hover(GUIUtility.GetControlID(FocusType.Passive, rect), rect.Contains(Event.current.mousePosition));
        // A label ending in a bracket group carries an input prompt. "Buy [Submit]" gives the
        // prompt "Submit" and the visible text "Buy".
        int separator = inputHint ? label.LastIndexOf('[') : -1;
        string prompt = separator >= 0 && label.EndsWith("]")
            ? label.Substring(separator + 1, label.Length - separator - 2) : null;
        // The prompt is shown only when a glyph exists for it or a controller is in use. Otherwise
        // the full label, brackets included, stays visible.
        bool showPrompt = prompt != null && (InputPrompts.Get(prompt) != null || GameInput.UsesController);
        string visibleLabel = showPrompt ? label.Substring(0, separator).TrimEnd() : label;
        bool enabled = GUI.enabled;
        bool navigationPressed = MenuNavigation.Button(rect, label);
        Event current = Event.current;
        // While Alt+Enter or the display-mode shortcut is active, the button is disabled for this
        // event, so the shortcut keystroke cannot also press it.
        bool fullscreenShortcut = GameInput.DisplayModeShortcutActive
            || current.alt && (current.keyCode == KeyCode.Return || current.keyCode == KeyCode.KeypadEnter);
        GUI.enabled = enabled && !fullscreenShortcut;
        // A disabled button still calls GUI.Button with an empty label and GUIStyle.none, which
        // keeps its control slot while drawing nothing.
        bool pressed = GUI.Button(rect, enabled ? visibleLabel : string.Empty,
            enabled ? style : GUIStyle.none) || navigationPressed && !fullscreenShortcut;
        GUI.enabled = enabled;
        if (!enabled && Event.current.type == EventType.Repaint && style != GUIStyle.none)
        {
            // Enables GUI for this single draw so IMGUI's disabled dimming is not stacked on the
            // disabled style's own look.
            GUI.enabled = true;
            Theme.DisabledStyle(style).Draw(rect, new GUIContent(visibleLabel), false, false, false, false);
            GUI.enabled = false;
        }
        if (showPrompt)
        {
            // A 32px glyph sits 6px from the right edge, on a 20px dark backing square.
            Rect promptRect = new Rect(rect.xMax - 38, rect.center.y - 16, 32, 32);
            Fill(new Rect(promptRect.x + 6, promptRect.y + 6, 20, 20), Ink, 3);
            InputPrompts.Draw(promptRect, prompt);
        }
        if (pressed && playClick) MenuAudio.Click();
        return pressed;
    }

    public static void Progress(Rect r, float value, Color color)
    {
        // A radius of half the height gives pill ends. The value is clamped to 0..1 before it sets
        // the fill width.
        Fill(r, Raised, r.height / 2);
        if (value > 0) Fill(new Rect(r.x, r.y, r.width * Mathf.Clamp01(value), r.height), color, r.height / 2);
    }

    public static void Coin(Rect r)
    {
        if (_currency is null) _currency = Resources.Load<Texture2D>("UI/VaultComic/Currency");
        if (_currency != null) GUI.DrawTexture(r, _currency, ScaleMode.ScaleToFit, true);
    }
    public static string Name(ItemDefinition item)
    { return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(item.Name.ToLowerInvariant()); }

    /// <summary>
    /// Returns the resource name used for the tool's symbol texture, or 0 when the item has none.
    /// </summary>
    public static int ToolSymbol(ItemId id)
    {
        switch (id)
        {
            case ItemId.Hands: return 30001;
            case ItemId.Shovel: return 1400;
            case ItemId.Magnet: return 1500;
            case ItemId.TinyMagnet: return 1511;
            case ItemId.Vacuum: return 1611;
            case ItemId.Cyclone: return 1222;
            case ItemId.Vortex: return 1528;
            case ItemId.Singularity: return 1328;
            case ItemId.CoinRake: return 1402;
            case ItemId.CoinRailgun: return 1518;
            case ItemId.DrillVac: return 1403;
            case ItemId.VacuumGrenade: return 1428;
            case ItemId.CoinShotgun: return 1424;
            case ItemId.TeslaFork: return 1507;
            case ItemId.SeismicThumper: return 1408;
            case ItemId.RecallCoil: return 1523;
            case ItemId.PrismRail: return 1311;
            case ItemId.GravityAnchor: return 1508;
            default: return 0;
        }
    }

    /// <summary>
    /// Resolution order is symbol texture, composite royal icons, the drawn plush, the drawn
    /// default id, and finally the filtered item texture or a text label.
    /// </summary>
    public static void Icon(Rect r, ItemId id)
    {
        int symbol = ToolSymbol(id);
        if (symbol != 0)
        {
            if (!Icons.TryGetValue(id, out Texture2D official))
                Icons[id] = official = Resources.Load<Texture2D>("ProficiencyIcons/" + symbol);
            if (official != null)
            {
                // Symbol textures are tinted Cream while keeping the caller's alpha.
                Color old = GUI.color; GUI.color = new Color(Cream.r, Cream.g, Cream.b, old.a);
                GUI.DrawTexture(r, official, ScaleMode.ScaleToFit, true); GUI.color = old;
            }
            // Tools with a symbol return even when their texture is missing, so they never fall
            // through to the item-icon path.
            return;
        }
        if (id == ItemId.RoyalSatchel || id == ItemId.RoyalCoupler)
        {
            // Draws the base item's icon by recursion and then adds a gold bar with three cream
            // ticks along the top.
            Icon(r, id == ItemId.RoyalSatchel ? ItemId.ExpandedGrid : ItemId.SpeedColumns);
            float mark = Mathf.Min(r.width, r.height) * 0.32f;
            Fill(new Rect(r.center.x - mark / 2, r.y + 2, mark, mark * 0.4f), Gold, 2);
            for (int i = 0; i < 3; i++)
                Fill(new Rect(r.center.x - mark / 2 + i * mark * 0.4f, r.y - mark * 0.1f, mark * 0.2f, mark * 0.3f), Cream, 1);
            return;
        }
        if (id == ItemId.VaultPlush)
        {
            // The plush is laid out in a 90×90 space, scaled by the shorter side and centred. A
            // 45×60 rect gives a scale of 0.5.
            Matrix4x4 outer = GUI.matrix; float scale = Mathf.Min(r.width, r.height) / 90;
            GUI.matrix = outer * Matrix4x4.TRS(r.center - new Vector2(45, 45) * scale, Quaternion.identity, Vector3.one * scale);
            Color tan = new Color(0.79f, 0.54f, 0.23f);
            Fill(new Rect(16, 9, 22, 23), Gold, 12); Fill(new Rect(52, 9, 22, 23), Gold, 12);
            Fill(new Rect(7, 46, 23, 28), tan, 12); Fill(new Rect(60, 46, 23, 28), tan, 12);
            Fill(new Rect(22, 43, 46, 42), tan, 19); Fill(new Rect(20, 73, 22, 15), Gold, 8); Fill(new Rect(48, 73, 22, 15), Gold, 8);
            Fill(new Rect(20, 17, 50, 43), Gold, 21); Fill(new Rect(31, 33, 5, 6), Ink, 3); Fill(new Rect(54, 33, 5, 6), Ink, 3);
            Fill(new Rect(35, 42, 20, 12), Cream, 6); Fill(new Rect(42, 43, 6, 4), Ink, 2);
            Coin(new Rect(35, 61, 20, 20));
            for (int i = 0; i < 3; i++) Fill(new Rect(25 + i * 5, 22, 2, 5), Cream, 1);
            // Restores the caller's matrix before returning.
            GUI.matrix = outer; return;
        }

        if (id == default(ItemId))
        {
            // Same 90-unit layout idea, but the unit factor is applied to each rect directly
            // instead of through GUI.matrix.
            float unit = Mathf.Min(r.width, r.height) / 90;
            Vector2 origin = r.center - new Vector2(29, 30) * unit;
            for (int i = 0; i < 4; i++) Fill(new Rect(origin.x + i * 12 * unit, origin.y + (i == 0 || i == 3 ? 6 : 0) * unit, 10 * unit, 42 * unit), Cream, 5 * unit);
            Fill(new Rect(origin.x, origin.y + 27 * unit, 47 * unit, 30 * unit), Cream, 8 * unit);
            Fill(new Rect(origin.x - 10 * unit, origin.y + 26 * unit, 18 * unit, 22 * unit), Cream, 8 * unit);
            Fill(new Rect(origin.x + 4 * unit, origin.y + 56 * unit, 38 * unit, 9 * unit), Gold, 2 * unit);
            return;
        }
        if (!Icons.TryGetValue(id, out Texture2D texture))
        {
            // The first lookup loads "ItemIcons/" plus the enum name. If the filter shader loads
            // and is supported, the texture is passed through it.
            texture = Resources.Load<Texture2D>("ItemIcons/" + id);
            var shader = Resources.Load<Shader>("UI/ToonItemIcon");
            if (texture != null && shader != null && shader.isSupported)
            {
                if (_iconFilter == null) _iconFilter = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // Blits through the filter material into a temporary render texture, then reads
                // the pixels back into a new readable texture.
                var captured = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
                var previous = RenderTexture.active;
                try
                {
                    Graphics.Blit(texture, captured, _iconFilter);
                    RenderTexture.active = captured;
                    texture = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false)
                    { hideFlags = HideFlags.HideAndDontSave };
                    texture.ReadPixels(new Rect(0, 0, captured.width, captured.height), 0, 0);
                    texture.Apply();
                }
                finally
                {
                    // The previous render target is restored and the temporary texture released
                    // even if the copy throws.
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(captured);
                }
            }
            // Caches the filtered copy, the raw texture, or null, so later calls never repeat the
            // load or the filter pass.
            Icons[id] = texture;
        }
        if (texture != null) GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit, true);
        else GUI.Label(r, Name(ItemCatalog.Get(id)), Center);
    }
}
}
