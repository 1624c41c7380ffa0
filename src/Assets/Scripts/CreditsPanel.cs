/*
 * Draws a scrollable credits panel listing fixed attribution entries. Each entry has a heading, a
 * body text, and buttons that open its source and license pages outside the game. Draw builds its
 * text styles on first use, then calls DrawCredits twice: once without drawing to measure the
 * total content height, and once inside the scroll view to paint the same layout. The whole panel
 * runs inside one navigation scope and returns true when Back is clicked.
 */
using UnityEngine;

namespace GoldDigger
{
    public static class CreditsPanel
    {
        public const string NavigationScope = "main-menu-credits";

        /// <summary>
        /// One immutable credit entry. SourceLabel and LicenseLabel are button captions, and Source
        /// and License are the addresses those buttons open.
        /// </summary>
        private readonly struct Credit
        {
            public readonly string Title;
            public readonly string Text;
            public readonly string SourceLabel;
            public readonly string Source;
            public readonly string LicenseLabel;
            public readonly string License;

            public Credit(string title, string text, string sourceLabel,
                          string source, string licenseLabel,
                          string license)
            {
                Title = title;
                Text = text;
                SourceLabel = sourceLabel;
                Source = source;
                LicenseLabel = licenseLabel;
                License = license;
            }
        }

        const string Attribution3 =
            "https://creativecommons.org/licenses/by/3.0/";
        const string Attribution4 =
            "https://creativecommons.org/licenses/by/4.0/";

        /// <summary>
        /// Entries are shown in array order. An entry whose Source is null gets no buttons and no
        /// space for them.
        /// </summary>
        static readonly Credit[] Credits =
        {
            new Credit("Icons",
                       "Icons made by Artist A, Artist B, Artist C, Artist D, Artist E, Artist F, Artist G, Artist H, Artist I and Artist J.\nModified for the game.",
                       "Game-icons.net", "https://game-icons.net/",
                       "CC BY 3.0", Attribution3),
            new Credit("Stylised Magnet", "By Modeler K.", "Original model",
                       "https://sketchfab.com/3d-models/stylised-magnet-47e09cdb7e40484da4298beafceccc07",
                       "CC BY 4.0", Attribution4),
            new Credit("Stylized Pirate Coin",
                       "By Modeler L. Used in the Mine.\nNormalized mesh, baked lower-detail coin and pile textures.",
                       "Original model",
                       "https://sketchfab.com/3d-models/stylized-pirate-coin-9135d081eaa74842a121fc3c81291aa3",
                       "CC BY 4.0", Attribution4)
        };

        static Vector2 _scroll;
        /// <summary>
        /// Created lazily on the first Draw and then reused. DrawCredits needs _heading and _body
        /// to exist before it can measure anything.
        /// </summary>
        static GUIStyle _body, _heading, _link;

        public static void Open()
        {
            // Reopening the panel scrolls back to the top.
            _scroll = Vector2.zero;
        }

        public static bool Draw(Rect panel, VaultTheme theme)
        {
            MenuNavigation.Begin(NavigationScope, true);
            if (_body == null)
                _body = new GUIStyle(theme.Body)
                {
                    fontSize = 17, richText = false, wordWrap = true
                };
            if (_heading == null)
                _heading = new GUIStyle(theme.Heading)
                {
                    fontSize = 22, wordWrap = true
                };
            if (_link == null)
                _link = new GUIStyle(theme.Compact) { fontSize = 16 };

            theme.Panel(panel, 64f);
            GUI.Label(new Rect(panel.x + 30f, panel.y + 18f,
                               panel.width - 60f, 40f),
                      "Credits", theme.Title);

            Rect viewport = new Rect(panel.x + 30f, panel.y + 84f,
                                     panel.width - 60f, panel.height - 166f);
            // 24 is left for the scrollbar. The same width is used for measuring and drawing, so
            // both passes agree on the height.
            float bodyWidth = viewport.width - 24f;
            // The measuring pass must come before BeginScrollView, which needs the content height.
            float contentHeight = DrawCredits(bodyWidth, false);
            GUISkin oldSkin = GUI.skin;
            GUI.skin = theme.ScrollSkin;
            _scroll = MenuNavigation.ScrollButtons(viewport, _scroll, contentHeight);
            _scroll = GUI.BeginScrollView(viewport, _scroll,
                                          new Rect(0, 0, bodyWidth, contentHeight));
            MenuNavigation.BeginScrollButtons(viewport, _scroll);
            DrawCredits(bodyWidth, true);
            MenuNavigation.EndScrollButtons();
            GUI.EndScrollView();
            GUI.skin = oldSkin;

            VaultUI.Rule(panel.x + 30f, panel.yMax - 70f,
                         panel.width - 60f);
            GUI.Label(new Rect(panel.x + 30f, panel.yMax - 57f,
                               panel.width - 210f, 30f),
                      "Thank you to the creators whose work is included here.",
                      theme.Small);
            bool back = VaultUI.ActionButton(
                new Rect(panel.xMax - 166f, panel.yMax - 58f, 136f, 36f),
                "Back  [Esc]", theme.Compact);
            MenuNavigation.End();
            return back;
        }

        /// <summary>
        /// Returns the total height of all entries at the given width, and draws them only when
        /// draw is true; both modes advance y identically. For a title 30 high and text 50 high, an
        /// entry with a source takes 30+6+50+10 = 96, plus 44 for the buttons and 22 of spacing,
        /// for 162 in all.
        /// </summary>
        static float DrawCredits(float width, bool draw)
        {
            float y = 0f;
            foreach (Credit credit in Credits)
            {
                float titleHeight = _heading.CalcHeight(
                    new GUIContent(credit.Title), width);
                float textHeight = _body.CalcHeight(
                    new GUIContent(credit.Text), width);
                if (draw)
                {
                    GUI.Label(new Rect(0f, y, width, titleHeight),
                              credit.Title, _heading);
                    GUI.Label(new Rect(0f, y + titleHeight + 6f, width,
                                       textHeight), credit.Text, _body);
                }
                y += titleHeight + 6f + textHeight + 10f;
                if (credit.Source != null)
                {
                    if (draw)
                    {
                        if (VaultUI.ActionButton(new Rect(0f, y, 184f, 32f),
                                                 credit.SourceLabel, _link))
                            Application.OpenURL(credit.Source);
                        if (VaultUI.ActionButton(new Rect(196f, y, 152f, 32f),
                                                 credit.LicenseLabel, _link))
                            Application.OpenURL(credit.License);
                    }
                    y += 44f;
                }
                y += 22f;
            }
            return y;
        }
    }
}
