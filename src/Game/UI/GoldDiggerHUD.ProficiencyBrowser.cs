/*
 * Draws the proficiency browser screen of the HUD with Unity's immediate-mode GUI: a left column
 * of branch buttons, a header for the selected branch, and then either one entry card for an
 * unlearned branch root or one to three route cards, each showing a track's next upgrade. Fields
 * such as _browserBranch, _browserTrack, _browserFocus and _browserInspect carry the selection
 * from frame to frame and are shared with the keyboard handler. Each purchase button records its
 * rect in _browserBuyRects before the card's own click handling runs, so a click on the button
 * does not also select the card. A skill inspection overlay is drawn last, over a view whose
 * controls are disabled. TreeColumnRect keeps per-branch column rectangles for the tree view and
 * reuses them until the tree, viewport, pan, zoom or width scale changes.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD
    {
        private void DrawProficiencyBrowser()
        {
            EnsureBrowserArt();
            // The style is built on first use and then kept for later frames.
            if (_skillStateStyle == null)
                _skillStateStyle = new GUIStyle(VaultUI.Center) { fontSize = 14 };
            // Buy-button rects are registered again by every card drawn this pass. Clearing them
            // first keeps a rect left over from another branch or card from blocking clicks in
            // HandleCardSelection.
            _browserBuyRects.Clear();
            VaultTheme.DrawBackdrop(new Rect(0f, 0f, _uiWidth, _uiHeight), true);
            VaultTheme.DrawPanel(new Rect(BrowserLeft - 12f, 100f, BrowserContentX + BrowserContentWidth - BrowserLeft + 28f, _uiHeight - 120f), VaultTheme.Gold);
            VaultUI.Fill(new Rect(BrowserContentX - 20f, 116f, BrowserContentWidth + 20f, _uiHeight - 152f), VaultTheme.Navigation, 4f);
            VaultUI.Fill(new Rect(BrowserContentX - 28f, 122f, 1f, _uiHeight - 166f), VaultUI.Line, 0f);

            // The credits view takes the place of the navigation and cards. It returns before
            // GUI.enabled is changed, so there is nothing to restore.
            if (_iconCreditsOpen)
            {
                DrawProficiencyIconCredits();
                return;
            }

            bool wasEnabled = GUI.enabled;
            // While a skill is inspected, everything under the overlay is drawn disabled. The
            // saved state is put back before the overlay is drawn, so the overlay's own buttons
            // still respond.
            GUI.enabled = wasEnabled && !_browserInspect.HasValue;
            DrawProficiencyHeader();
            DrawBrowserNavigation();

            float x = BrowserContentX;
            float width = BrowserContentWidth;
            BrowserEmblem(new Rect(x + 8f, 129f, 60f, 60f), BrowserBranchSymbol(_browserBranch), BrowserAccent);
            _browserLabel.normal.textColor = BrowserAccent;
            GUI.Label(new Rect(x + 88f, 124f, width - 112f, 24f), BrowserSpecialties[_browserBranch].ToUpperInvariant(), _browserLabel);
            GUI.Label(new Rect(x + 88f, 148f, width - 112f, 42f), BrowserNames[_browserBranch], _browserHeroTitle);
            // On the legacy tree, branch 6 replaces its normal introduction with fixed text.
            GUI.Label(new Rect(x + 8f, 197f, width - 24f, 30f),
                _browserBranch == 6 && _progress.UsesLegacySkillTree
                    ? "Build automatic drainage, timed flushes and Overdrive with the original v1.0 tree."
                    : BrowserIntroductions[_browserBranch], _browserSmall);
            VaultUI.Rule(x + 8f, 238f, width - 16f);

            float entryY;
            // Until the branch root is learned, only the root's entry card is shown. After that,
            // the route cards take its place.
            if (!_progress.HasSkill(SkillCatalog.RootId(_browserBranch)))
            {
                DrawBrowserEntry(x, 256f, width);
            }
            else
            {
                // Branch 6 on the current tree shows a single card for track 1. Every other
                // branch, and branch 6 on the legacy tree, shows tracks 0 to 2.
                int visible = _browserBranch == 6 && !_progress.UsesLegacySkillTree ? 1 : 3;
                float gap = 16f;
                // Three cards share the width minus two 16 px gaps, so a width of 1200 gives (1200
                // - 32) / 3 ≈ 389.3 each. A lone card is capped at 780 px and centred below.
                float cardWidth = visible == 1 ? Mathf.Min(780f, width) : (width - gap * (visible - 1)) / visible;
                if (visible == 1)
                {
                    x += (width - cardWidth) * 0.5f;
                    // With only one card shown, the keyboard track is pinned to 1 so Enter acts on
                    // that card.
                    _browserTrack = 1;
                }
                // With the testing loadout active, the cards move up 8 px to make room for the two
                // rows of trial buttons.
                float cardY = _progress.TestingLoadoutActive ? 248 : 256;
                for (int slot = 0; slot < visible; slot++)
                    DrawBrowserUpgrade(new Rect(x + slot * (cardWidth + gap), cardY, cardWidth, 452f),
                        _browserBranch == 6 && !_progress.UsesLegacySkillTree ? 1 : slot);
            }

            entryY = _uiHeight - 58f;
            // When trials are shown, the rule sits above both trial rows, which start at _uiHeight
            // - 94. Otherwise it sits 12 px above the footer text.
            VaultUI.Rule(BrowserContentX, _progress.TestingLoadoutActive ? _uiHeight - 99f : entryY - 12f, BrowserContentWidth);
            if (!_progress.TestingLoadoutActive)
                GUI.Label(new Rect(BrowserContentX, entryY, BrowserContentWidth, 28f),
                    _progress.IsFreeplay
                        ? "Freeplay · Keep your build and earn more points. Leaderboards are disabled."
                        : $"{_progress.SkillTree.RunPointBudget} points in the first vault. Keep Playing after completion to earn more.", _browserSmall);
            if (_progress.TestingLoadoutActive)
                DrawBrowserTrials();
            GUI.enabled = wasEnabled;
            // The overlay comes after GUI.enabled is restored, so it is drawn on top and is the
            // only part that accepts clicks.
            if (_browserInspect.HasValue)
                DrawBrowserInspection(_progress.SkillTree.Get(_browserInspect.Value));
        }
        /// <summary>
        /// Lays out the navigation in two groups: branches 0, 4 and 5 as 58 px buttons spaced 70 px
        /// apart, then branches 1, 2, 3 and 6 as 46 px buttons spaced 54 px apart. The credits
        /// button is pinned 70 px above the bottom edge.
        /// </summary>
        private void DrawBrowserNavigation()
        {
            float x = BrowserLeft;
            float y = 108f;
            GUI.Label(new Rect(x, y, 180f, 24f), "COLLECTION", VaultUI.Caption); y += 34f;
            foreach (int branch in new[] { 0, 4, 5 })
            {
                DrawBrowserBranchButton(new Rect(x, y, 180f, 58f), branch); y += 70f;
            }
            y += 18f;
            GUI.Label(new Rect(x, y, 180f, 38f), "BAGS & SUPPORT", VaultUI.Caption); y += 50f;
            foreach (int branch in new[] { 1, 2, 3, 6 })
            {
                DrawBrowserBranchButton(new Rect(x, y, 180f, 46f), branch); y += 54f;
            }
            if (BrowserButton(new Rect(x, _uiHeight - 70f, 180f, 32f), "Icon credits", false))
                _iconCreditsOpen = true;
        }
        /// <summary>
        /// The highlight is drawn when the button is selected or hovered. An invisible ActionButton
        /// covering the whole rect, drawn after the icon and labels, handles the click.
        /// </summary>
        private void DrawBrowserBranchButton(Rect rect, int branch)
        {
            bool selected = _browserBranch == branch;
            Color accent = BrowserAccents[branch];
            if (selected || rect.Contains(Event.current.mousePosition))
                VaultUI.Theme.Selection(rect, accent, selected, rect.Contains(Event.current.mousePosition));
            DrawProficiencyIcon(new Rect(rect.x + 13f, rect.center.y - 14f, 28f, 28f), BrowserBranchSymbol(branch), selected ? accent : VaultUI.Muted);
            GUI.Label(new Rect(rect.x + 52f, rect.y + 3f, rect.width - 55f, 27f), BrowserNames[branch], _browserNavTitle);
            GUI.Label(new Rect(rect.x + 52f, rect.y + 28f, rect.width - 55f, 18f), BrowserSpecialties[branch], _browserNavSub);
            if (VaultUI.ActionButton(rect, "", GUIStyle.none))
            {
                // Switching branch resets the track and clears both the inspection and the
                // prerequisite focus. Without this, a focus left from an earlier jump could
                // replace a card on the new branch.
                _browserBranch = branch; _browserTrack = 0; _browserInspect = null; _browserFocus = null;
            }
        }
        /// <summary>
        /// Branch 0 uses the Hands tool symbol, cast to SkillId, as its emblem. Every other branch
        /// uses its root skill.
        /// </summary>
        private static SkillId BrowserBranchSymbol(int branch) =>
            branch == 0 ? (SkillId)VaultUI.ToolSymbol(ItemId.Hands) : SkillCatalog.RootId(branch);
        /// <summary>
        /// The entry card is at most 780 px wide and centred. It is also centred vertically in the
        /// space between y and _uiHeight - 106, with at least 16 px below y. For example, with
        /// _uiHeight 900, y 256 and height 288, the offset is (900 - 106 - 256 - 288) / 2 = 125,
        /// which places the card at 381.
        /// </summary>
        private void DrawBrowserEntry(float x, float y, float width)
        {
            SkillDefinition root = _progress.SkillTree.Get(SkillCatalog.RootId(_browserBranch));
            string lockReason = _progress.SkillLockReason(root.Id);
            float cardWidth = Mathf.Min(780f, width - 32f);
            // A locked root gets 40 px more height for the prerequisite row drawn at y + 273.
            float cardHeight = lockReason == null ? 288 : 328;
            x += (width - cardWidth) * 0.5f;
            y += Mathf.Max(16f, (_uiHeight - 106f - y - cardHeight) * 0.5f);
            var card = new Rect(x, y, cardWidth, cardHeight);
            // The card is drawn inside a BrowserCardReveal scope. Its scale stays 1 except while
            // the root is the focused skill during its reveal.
            using (new BrowserCardReveal(card, CardRevealScale(root.Id)))
            {
                BrowserUpgradeCard(card);
                if (_progress.PinnedSkill == root.Id || _browserFocus == root.Id)
                    DrawCardSelection(card);
            // "START HERE" is shown only on branch 0 before any skill point has been spent.
            GUI.Label(new Rect(x + 32f, y + 24f, cardWidth - 64f, 25f),
                _progress.SpentSkillPoints == 0 && _browserBranch == 0 ? "START HERE" : "BRANCH ENTRY", _browserCardLabel);
            BrowserEmblem(new Rect(x + 32f, y + 83f, 136f, 136f), root.Id, BrowserAccent);
            GUI.Label(new Rect(x + 200f, y + 58f, cardWidth - 232f, 54f), root.Name, _browserCardHero);
            GUI.Label(new Rect(x + 200f, y + 126f, cardWidth - 232f, 78f), _progress.SkillDescription(root, false), _browserCardBody);
            DrawBrowserPurchase(root, new Rect(x + 200f, y + 220f, 220f, 42f));
            if (BrowserButton(new Rect(x + 432f, y + 220f, 120f, 42f), "Details", false)) InspectBrowserSkill(root.Id);
            if (lockReason != null) DrawPrerequisiteLink(root, new Rect(x + 200f, y + 273f, cardWidth - 232f, 42f), _browserCardSmall);
                // Selection handling runs after DrawBrowserPurchase has registered the buy rect,
                // so clicks on the buy button are excluded.
                HandleCardSelection(card, root);
            }
        }
        /// <summary>
        /// Normally shows the next upgrade on the track. A focused skill replaces it when the skill
        /// is on this branch, its lane plus one equals the track, and it is not yet learned.
        /// </summary>
        private void DrawBrowserUpgrade(Rect rect, int track)
        {
            SkillDefinition skill = ProficiencyBrowser.NextUpgrade(_progress, _browserBranch, track);
            SkillDefinition focus = _browserFocus.HasValue ? _progress.SkillTree.Get(_browserFocus.Value) : null;
            if (focus != null && focus.Branch == _browserBranch && focus.Lane + 1 == track && !_progress.HasSkill(focus.Id))
                skill = focus;
            using (new BrowserCardReveal(rect, skill == null ? 1f : CardRevealScale(skill.Id)))
            {
            // Moving the mouse over a card makes its track the keyboard track, so Enter then buys
            // that card's upgrade.
            if (Event.current.type == EventType.MouseMove && rect.Contains(Event.current.mousePosition))
                _browserTrack = track;
            BrowserUpgradeCard(rect);
            // A pinned skill is always outlined. A focused skill is outlined only until
            // _prerequisiteHighlightUntil, which RevealPrerequisite sets 4 s ahead; && binds
            // tighter than || here.
            if (skill != null && (_progress.PinnedSkill == skill.Id || _browserFocus == skill.Id && Time.unscaledTime < _prerequisiteHighlightUntil))
                DrawCardSelection(rect);

            int learned = ProficiencyBrowser.LearnedRanks(_progress, _browserBranch, track);
            int total = ProficiencyBrowser.RankCount(_browserBranch, track, _progress.SkillTree);
            // The legacy branch 6 tree has its own three track names in place of BrowserTracks.
            string[] legacyTracks = { "Drainage", "Automatic flush", "Overdrive" };
            GUI.Label(new Rect(rect.x + 20f, rect.y + 16f, rect.width - 65f, 28f),
                _browserBranch == 6 && _progress.UsesLegacySkillTree ? legacyTracks[track] : BrowserTracks[_browserBranch, track], _browserCardLabel);
            GUI.Label(new Rect(rect.xMax - 54f, rect.y + 17f, 38f, 24f), learned + "/" + total, _browserCardSmall);
            // Splits the bar area into equal segments with 5 px gaps. For example, a 389 px card
            // with 5 ranks gives (389 - 40 - 20) / 5 = 65.8 px per segment.
            float segment = (rect.width - 40f - (total - 1) * 5) / total;
            // currentRank is the position of the shown skill among the route's ranked steps. It
            // stays -1 when there is no skill or the skill is not on the route.
            int currentRank = -1, rankIndex = 0;
            foreach (var route in _progress.SkillTree.DevelopmentRoute(_browserBranch, track))
            {
                // Optional synergies are skipped so the index matches the ranks counted in total.
                if (ProficiencyBrowser.IsOptionalSynergy(route)) continue;
                if (skill != null && route.Id == skill.Id) currentRank = rankIndex;
                rankIndex++;
            }
            for (int index = 0; index < total; index++)
            {
                var bar = new Rect(rect.x + 20f + index * (segment + 5f), rect.y + 52f, segment, 7f);
                // Learned ranks are filled with the accent blended 28% toward ink and marked with
                // a small centre tick. Unlearned ranks are drawn in a flat olive-grey.
                VaultUI.Fill(bar, index < learned ? Color.Lerp(BrowserAccent, BrowserInk, 0.28f) : new Color(0.55f, 0.55f, 0.45f), 1f);
                if (index < learned)
                {
                    VaultUI.Fill(new Rect(bar.center.x - 1f, bar.y + 1f, 2f, 5f), BrowserInk, 0f);
                }
                // The shown skill's rank gets an ink outline, an accent fill and its 1-based
                // number below it.
                if (index == currentRank)
                {
                    VaultUI.Fill(new Rect(bar.x - 1f, bar.y - 2f, bar.width + 2f, bar.height + 4f), BrowserInk, 1f);
                    VaultUI.Fill(new Rect(bar.x, bar.y - 1f, bar.width, bar.height + 2f), BrowserAccent, 1f);
                    // ??= builds the number style once and keeps it in the field.
                    GUI.Label(new Rect(bar.center.x - 12f, bar.yMax + 3f, 24f, 16f), (index + 1).ToString(),
                        _browserRankNumber ??= new GUIStyle(_browserCardSmall) { alignment = TextAnchor.UpperCenter, fontSize = 11 });
                }
            }
            // No next skill means the route has nothing left to learn.
            if (skill == null)
            {
                GUI.Label(new Rect(rect.x + 20f, rect.y + 98f, rect.width - 40f, 42f), "Route complete", _browserCardTitle);
                GUI.Label(new Rect(rect.x + 20f, rect.y + 160f, rect.width - 40f, 90f), "These upgrades are working for you. Explore another route when you are ready.", _browserCardBody);
            }
            else
            {
                var medallion = new Vector2(rect.x + 39f, rect.y + 100f);
                // The frame colour is brass for keystone milestones, teal for other milestones and
                // the branch accent for ordinary skills.
                DrawSkillFrame(medallion, 23f, skill.IsMilestone ? (skill.IsKeystone ? BrowserBrass : new Color(0.32f, 0.76f, 0.81f)) : BrowserAccent, BrowserPaper, skill, 3f);
                DrawProficiencyIcon(new Rect(medallion.x - 17f, medallion.y - 17f, 34f, 34f), skill.Id, VaultUI.Cream);
                GUI.Label(new Rect(rect.x + 76f, rect.y + 74f, rect.width - 92f, 61f), skill.Name, _browserCardTitle);
                bool prerequisiteLocked = _progress.GetSkillAvailability(skill.Id) == SkillAvailability.Locked;
                // The description box shrinks from 152 px to 108 px when the row at y + 252 is
                // needed for a prerequisite link or an exclusion note.
                var descriptionRect = new Rect(rect.x + 20f, rect.y + 142f, rect.width - 40f, prerequisiteLocked || skill.Excludes != null ? 108 : 152);
                string description = _progress.SkillDescription(skill, true);
                // The text is measured 18 px narrower than the box to leave room for a scrollbar.
                float contentHeight = _browserCardBody.CalcHeight(new GUIContent(description), descriptionRect.width - 18f);
                // Scroll offsets are kept per track. Each is reset to the top when its card starts
                // showing a different skill.
                if (_cardSkill[track] != skill.Id) { _cardScroll[track] = Vector2.zero; _cardSkill[track] = skill.Id; }
                // Text that fits is drawn as a plain label. Longer text goes into a scroll view,
                // with the theme's scroll skin swapped in and the previous skin restored
                // afterward.
                if (contentHeight <= descriptionRect.height)
                {
                    GUI.Label(descriptionRect, description, _browserCardBody);
                }
                else
                {
                    var previousSkin = GUI.skin;
                    GUI.skin = VaultUI.Theme.ScrollSkin;
                    _cardScroll[track] = GUI.BeginScrollView(descriptionRect, _cardScroll[track],
                        new Rect(0f, 0f, descriptionRect.width - 18f, contentHeight));
                    GUI.Label(new Rect(0f, 0f, descriptionRect.width - 18f, contentHeight), description, _browserCardBody);
                    GUI.EndScrollView();
                    GUI.skin = previousSkin;
                }
                if (prerequisiteLocked)
                    DrawPrerequisiteLink(skill, new Rect(rect.x + 20f, rect.y + 252f, rect.width - 40f, 43f), _browserCardSmall);
                else if (skill.Excludes != null)
                    GUI.Label(new Rect(rect.x + 20f, rect.y + 252f, rect.width - 40f, 43f), $"Locks {_progress.SkillTree.Get(skill.Excludes.Value).Name}.", _browserCardLabel);
                // A first step shown from an earned milestone may still be
                // Locked while its origin milestone is unchosen; the card
                // keeps its route but does not offer an unaffordable purchase.
                if (_progress.GetSkillAvailability(skill.Id) != SkillAvailability.Locked)
                    DrawBrowserPurchase(skill, new Rect(rect.x + 16f, rect.y + 302f, rect.width - 128f, 38f));
                // Details opens the inspection overlay for this skill.
                if (BrowserButton(new Rect(rect.xMax - 96f, rect.y + 302f, 80f, 38f), "Details", false)) InspectBrowserSkill(skill.Id);
            }
            // An optional synergy is looked up only for track 2, the rightmost card.
            var optionalSynergy = track == 2 ?
                ProficiencyBrowser.OptionalSynergy(_progress, _browserBranch) : null;
            var milestone = ProficiencyBrowser.NextMilestone(_progress, _browserBranch, track);
            if (milestone != null)
            {
                VaultUI.Fill(new Rect(rect.x + 20f, rect.y + 355f, rect.width - 40f, 1f), new Color(0.55f, 0.55f, 0.45f), 0f);
                // When a synergy button is also present, the milestone label and button move up so
                // the synergy button fits at y + 414 inside the 452 px card.
                GUI.Label(new Rect(rect.x + 20f, rect.y + (optionalSynergy != null ? 356 : 362), rect.width - 40f, 20f), "WORKING TOWARD", _browserCardLabel);
                if (BrowserButton(new Rect(rect.x + 16f, rect.y + (optionalSynergy != null ? 378 : 389), rect.width - 32f, 32f), milestone.Name, false))
                    InspectBrowserSkill(milestone.Id);
            }
            if (optionalSynergy != null && BrowserButton(new Rect(rect.x + 16f, rect.y + 414f, rect.width - 32f, 30f),
                "Synergy: " + optionalSynergy.Name, false))
                InspectBrowserSkill(optionalSynergy.Id);
            // Selection is handled last, after every button on the card has had the chance to take
            // the event.
            if (skill != null)
                HandleCardSelection(rect, skill);
            }
        }

        /// <summary>
        /// Draws a 2 px outline inset 7 px from each edge. Its colour is the branch accent blended
        /// 60% toward brass.
        /// </summary>
        private void DrawCardSelection(Rect rect)
        {
            Color selection = Color.Lerp(BrowserAccent, BrowserBrass, 0.6f);
            VaultUI.Fill(new Rect(rect.x + 7f, rect.y + 7f, rect.width - 14f, 2f), selection, 0f);
            VaultUI.Fill(new Rect(rect.x + 7f, rect.yMax - 7f - 2f, rect.width - 14f, 2f), selection, 0f);
            VaultUI.Fill(new Rect(rect.x + 7f, rect.y + 7f, 2f, rect.height - 14f), selection, 0f);
            VaultUI.Fill(new Rect(rect.xMax - 7f - 2f, rect.y + 7f, 2f, rect.height - 14f), selection, 0f);
        }

        /// <summary>
        /// Returns 1 unless this skill is the focused one and a reveal has started; a negative
        /// start means no reveal. During the feedback duration, the scale follows half a sine wave:
        /// 1.035 at the midpoint and 1 at both ends.
        /// </summary>
        private float CardRevealScale(SkillId id)
        {
            if (_browserFocus != id || _cardRevealStarted < 0d) return 1f;
            float elapsed = (float)(Time.realtimeSinceStartupAsDouble - _cardRevealStarted);
            if (elapsed < 0f || elapsed >= RejectionFeedbackDuration) return 1f;
            return 1f + 0.035f * Mathf.Sin(Mathf.PI * elapsed / RejectionFeedbackDuration);
        }

        /// <summary>
        /// Selects a card for quick buy only when the left button is pressed and released on the
        /// same card. A drag in between cancels the press. Input is ignored while the GUI is
        /// disabled, while another control is hot, outside the card, or over the card's registered
        /// buy button.
        /// </summary>
        private void HandleCardSelection(Rect rect, SkillDefinition skill)
        {
            Event current = Event.current;
            if (!GUI.enabled || GUIUtility.hotControl != 0 || !rect.Contains(current.mousePosition)
                || _browserBuyRects.TryGetValue(skill.Id, out Rect buttonRect) && buttonRect.Contains(current.mousePosition))
                return;
            if (current.type == EventType.MouseDown && current.button == 0)
            {
                // Use() consumes the press so controls drawn later this frame do not also react to
                // it.
                _cardPressed = skill.Id; current.Use(); return;
            }
            if (current.type == EventType.MouseDrag) { _cardPressed = null; return; }
            if (current.type == EventType.MouseUp && current.button == 0 && _cardPressed == skill.Id)
            {
                _progress.SelectQuickBuy(skill.Id); _cardPressed = null; current.Use();
            }
        }
        /// <summary>
        /// When a prerequisite is missing, shows a clickable "Requires … →" link coloured for its
        /// context: tree overview, inspection overlay or card. Otherwise shows, in order of
        /// priority, a resource shortfall in the danger colour, "Learned", the lock reason, or
        /// nothing.
        /// </summary>
        private void DrawPrerequisiteLink(SkillDefinition skill, Rect rect, GUIStyle style)
        {
            SkillId? lockedBy = _progress.MissingPrerequisite(skill.Id);
            if (lockedBy != null)
            {
                // The style passed in is shared by other labels, so its colour is changed only for
                // this button and then put back.
                var previous = style.normal.textColor;
                style.normal.textColor = _skillOverview ? VaultTheme.Requirement
                    : _browserInspect.HasValue ? VaultUI.Gold
                    : new Color(0.10f, 0.28f, 0.31f);
                if (VaultUI.ActionButton(rect, "Requires " + _progress.SkillTree.Get(lockedBy.Value).Name + "  →", style))
                    RevealPrerequisite(lockedBy.Value);
                style.normal.textColor = previous;
            }
            else
            {
                string shortfall = SkillResourceShortfall(skill);
                // A copy takes the danger colour, so the shared style keeps its own colour.
                var lockedStyle = new GUIStyle(style);
                if (shortfall != null) lockedStyle.normal.textColor = VaultTheme.Danger;
                GUI.Label(rect, shortfall ?? (_progress.HasSkill(skill.Id)
                    ? "Learned" : _progress.SkillLockReason(skill.Id) ?? ""), lockedStyle);
            }
        }
        /// <summary>
        /// In the tree overview, the reveal is handed to InspectTreePrerequisite. Otherwise the
        /// inspection closes, the prerequisite becomes the focused skill, the view switches to its
        /// branch and track, and the reveal animation and 4 s highlight start.
        /// </summary>
        private void RevealPrerequisite(SkillId id)
        {
            if (_skillOverview) { InspectTreePrerequisite(id); return; }
            var skill = _progress.SkillTree.Get(id);
            _browserInspect = null;
            _browserFocus = id;
            _cardRevealStarted = Time.realtimeSinceStartupAsDouble;
            _browserBranch = skill.Branch;
            // Tracks are lane + 1, as in DrawBrowserUpgrade. A lane of -1 or lower clamps to track
            // 0.
            _browserTrack = Mathf.Max(0, skill.Lane + 1);
            _selectedSkill = id;
            // Keyboard/controller focus is separate, but a mouse hover elsewhere
            // may still be detected this frame and would otherwise take priority.
            _hoveredSkill = null;
            // Unscaled time keeps the highlight running even when the game's time scale is changed
            // or paused.
            _prerequisiteHighlightUntil = Time.unscaledTime + 4f;
            if (_skillOverview) { _skillTooltipRect = default; _skillTooltipBridge = default; _treeNavigationSelection = true; }
        }
        /// <summary>
        /// Records the button rect for HandleCardSelection and enables the button only when the
        /// skill is Affordable. The label is "Learn · cost", "Learned", "Costs cost" for an
        /// unaffordable skill, or "Locked".
        /// </summary>
        private void DrawBrowserPurchase(SkillDefinition skill, Rect rect)
        {
            _browserBuyRects[skill.Id] = rect;
            bool wasEnabled = GUI.enabled;
            bool affordable = _progress.GetSkillAvailability(skill.Id) == SkillAvailability.Affordable;
            GUI.enabled = wasEnabled && affordable;
            // Builds "1 point" for a cost of 1 and "N points" for any other cost.
            string cost = $"{skill.Cost} point{(skill.Cost == 1 ? "" : "s")}";
            string label = affordable ? "Learn · " + cost
                : _progress.HasSkill(skill.Id) ? "Learned"
                : _progress.GetSkillAvailability(skill.Id) == SkillAvailability.Unaffordable ? "Costs " + cost : "Locked";
            if (BrowserButton(rect, label, true)) TryLearnSelectedSkill(skill.Id);
            GUI.enabled = wasEnabled;
        }
        /// <summary>
        /// Resetting the detail scroll makes every newly inspected skill open at the top of its
        /// text.
        /// </summary>
        private void InspectBrowserSkill(SkillId id) { _browserInspect = id; _browserDetailScroll = Vector2.zero; }
        /// <summary>
        /// Dims the whole screen and centres a card of at most 600 × 650 px with a 40 px margin on
        /// each side. The text combines the milestone label, the description, the parent and other
        /// requirements, and any exclusion.
        /// </summary>
        private void DrawBrowserInspection(SkillDefinition skill)
        {
            VaultUI.Fill(new Rect(0, 0, _uiWidth, _uiHeight), new Color(0f, 0f, 0f, 0.72f), 0f);
            float w = Mathf.Min(600f, _uiWidth - 80f), h = Mathf.Min(650f, _uiHeight - 80f);
            Rect card = new Rect((_uiWidth - w) * 0.5f, (_uiHeight - h) * 0.5f, w, h);
            BrowserPanel(card, BrowserAccent, true);
            GUI.Label(new Rect(card.x + 28f, card.y + 22f, w - 170f, 66f), skill.Name, _browserTitle);
            if (BrowserButton(new Rect(card.xMax - 116f, card.y + 24f, 88f, 36f), "Back", false)) _browserInspect = null;
            string text = (skill.IsMilestone ? skill.MilestoneLabel + "\n\n" : "") + _progress.SkillDescription(skill, true);
            if (skill.Parent != null) text += "\n\nRequires: " + _progress.SkillTree.Get(skill.Parent.Value).Name + ".";
            foreach (var required in skill.Requires) text += "\nRequires: " + _progress.SkillTree.Get(required).Name + ".";
            if (skill.Excludes != null) text += "\n\nChoosing this locks " + _progress.SkillTree.Get(skill.Excludes.Value).Name + " for this run.";
            var scroll = new Rect(card.x + 28f, card.y + 108f, w - 56f, h - 264f);
            float contentHeight = _browserBody.CalcHeight(new GUIContent(text), scroll.width - 22f);
            var previousSkin = GUI.skin;
            GUI.skin = VaultUI.Theme.ScrollSkin;
            _browserDetailScroll = GUI.BeginScrollView(scroll, _browserDetailScroll,
                new Rect(0f, 0f, scroll.width - 22f, Mathf.Max(scroll.height, contentHeight)));
            GUI.Label(new Rect(0f, 0f, scroll.width - 22f, contentHeight), text, _browserBody);
            GUI.EndScrollView();
            GUI.skin = previousSkin;
            DrawPrerequisiteLink(skill, new Rect(card.x + 28f, card.yMax - 137f, w - 56f, 56f), _browserSmall);
            DrawBrowserPurchase(skill, new Rect(card.x + 28f, card.yMax - 70f, 240f, 42f));
            if (BrowserButton(new Rect(card.x + 288f, card.yMax - 70f, w - 316f, 42f), "Select quick buy", false)) _progress.SelectQuickBuy(skill.Id);
        }

        /// <summary>
        /// Splits the width into five columns with 8 px gaps. Top-row buttons 0 to 2 apply the tool
        /// trial with that index cast to ToolId, button 3 applies the hybrid trial, and button 4
        /// applies the hybrid trial with late power. Every trial button is disabled while any coins
        /// are carried or reserved.
        /// </summary>
        private void DrawBrowserTrials()
        {
            float x = BrowserContentX, top = _uiHeight - 94f, bottom = _uiHeight - 54f, gap = 8f;
            float width = (BrowserContentWidth - gap * 4f) / 5f;
            string[] names = { "Test hands", "Test shovel", "Test magnet", "Hybrid", "Late power" };
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && _progress.CarriedCoins == 0 && _progress.ReservedCarryCoins == 0;
            for (int index = 0; index < names.Length; index++)
            {
                if (BrowserButton(new Rect(x + index * (width + gap), top, width, 34f), names[index], false))
                {
                    if (index < 3) _progress.TryApplyToolTrial((ToolId)index);
                    else _progress.TryApplyHybridTrial(index == 4);
                }
            }
            // Late-testing builds go in the bottom row, one per name, using the same column width
            // and indexed into LateTestingBuildNames.
            for (int index = 0; index < GameProgressManager.LateTestingBuildNames.Length; index++)
            {
                if (BrowserButton(new Rect(x + index * (width + gap), bottom, width, 34f),
                    GameProgressManager.LateTestingBuildNames[index], false))
                    _progress.TryApplyLateTestingBuild((LateTestingBuild)index);
            }
            GUI.enabled = wasEnabled;
        }
        /// <summary>Arrow-key and Enter navigation while the proficiency browser is open.</summary>
        private void HandleBrowserNavigation()
        {
            // Keyboard.current is null when no keyboard is present, and the handler then does
            // nothing.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || _iconCreditsOpen) return;
            // While a skill is inspected, Enter tries to learn that skill, and the arrow keys are
            // ignored.
            if (_browserInspect.HasValue)
            {
                if (!GameInput.DisplayModeShortcutActive && keyboard.enterKey.wasPressedThisFrame)
                    TryLearnSelectedSkill(_browserInspect.Value);
                return;
            }
            // Branch 6 on the current tree keeps the track at 1. Everywhere else the arrows move
            // between tracks 0 and 2 and stop at the ends.
            if (keyboard.leftArrowKey.wasPressedThisFrame)
                _browserTrack = _browserBranch == 6 && !_progress.UsesLegacySkillTree
                    ? 1 : Mathf.Max(0, _browserTrack - 1);
            if (keyboard.rightArrowKey.wasPressedThisFrame)
                _browserTrack = _browserBranch == 6 && !_progress.UsesLegacySkillTree
                    ? 1 : Mathf.Min(2, _browserTrack + 1);
            // Track 0 is used in place of the selected track until the branch root is learned.
            int visibleTrack = _progress.HasSkill(SkillCatalog.RootId(_browserBranch)) ? _browserTrack : 0;
            var next = ProficiencyBrowser.NextUpgrade(_progress, _browserBranch, visibleTrack);
            if (next != null && !GameInput.DisplayModeShortcutActive && keyboard.enterKey.wasPressedThisFrame)
                TryLearnSelectedSkill(next.Id);
        }
        /// <summary>
        /// Returns the cached column rect for a branch. All columns are rebuilt together when the
        /// tree, viewport, pan, zoom or width scale differs from the values saved on the last
        /// rebuild.
        /// </summary>
        private Rect TreeColumnRect(int branch)
        {
            SkillTreeDefinition tree = _progress.SkillTree;
            Rect viewport = TreeViewport;
            if (_treeColumnTree == tree && _treeColumnViewport == viewport && _treeColumnPan.Equals(_treePan)
                && _treeColumnZoom == _treeZoom && _treeColumnWidthScale == _treeWidthScale)
                return _treeColumns[branch];

            SkillTreeMap map = SkillTreeLayout.For(tree);
            float bottom = float.MinValue;
            // bottom is the lowest node edge among all skills, plus 32 px of padding.
            foreach (var skill in tree.All)
                bottom = Mathf.Max(bottom, SkillScreenPosition(skill.Id).y + TreeNodeRadius(skill) + 32f);
            float rootRadius = 0f;
            // The largest root radius is used for every column, so all columns share the same top
            // offset.
            foreach (int candidate in SkillTreeLayout.BranchOrder)
                rootRadius = Mathf.Max(rootRadius, TreeNodeRadius(tree.Get(SkillCatalog.RootId(candidate))));
            foreach (int candidate in SkillTreeLayout.BranchOrder)
            {
                Vector2 root = SkillScreenPosition(SkillCatalog.RootId(candidate));
                // The column width is the branch's layout width scaled by zoom and width scale,
                // minus a 10 px gap. For example, 200 × 1.5 × 1 - 10 = 290.
                float width = map.BranchWidth(candidate) * _treeZoom * _treeWidthScale - 10f;
                // Each column starts 43 px above the largest root edge and ends 6 px below bottom,
                // or below the root if the root is lower.
                _treeColumns[candidate] = new Rect(root.x - width / 2f, root.y - rootRadius - 43f,
                    width, Mathf.Max(root.y, bottom) - root.y + rootRadius + 49f);
            }
            // The cache keys are saved only after every column has been filled.
            _treeColumnTree = tree; _treeColumnViewport = viewport; _treeColumnPan = _treePan;
            _treeColumnZoom = _treeZoom; _treeColumnWidthScale = _treeWidthScale;
            return _treeColumns[branch];
        }
    }
}
