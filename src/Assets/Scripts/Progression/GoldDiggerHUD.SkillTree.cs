/*
 * Draws the vault proficiency tree screen, and the HUD's skill-point hint with its quick-buy
 * guide. Every node position comes from the shared layout: the x value is stretched by
 * _treeWidthScale, the result is scaled by _treeZoom, and it is offset by _treePan and the
 * viewport centre. DrawUpgradeTree runs once per IMGUI event. It refreshes hover and pointer state
 * first, then draws columns, links (on Repaint only), nodes, the vault, column headers and the
 * opaque header and footer bands, in that order. Hover, selection and the requirement set built
 * from them are shared between these steps. Skill events queue hints that are shown later as QoL
 * prompts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        /// <summary>
        /// Fills each branch column that overlaps the viewport with two rounded layers: an outer
        /// rim tinted 32% toward the branch accent, and an inner panel inset 2px and tinted only
        /// 7.5%.
        /// </summary>
        private void DrawTreeColumns()
        {
            foreach (int branch in SkillTreeLayout.BranchOrder)
            {
                Rect column = TreeColumnRect(branch);
                if (!TreeViewport.Overlaps(column)) continue;
                // Clips the column to its intersection with the viewport so the fill never spills
                // under the header or footer bands. For example, a column starting at y 50 with
                // the viewport at y 90 is filled from 90.
                column = Rect.MinMaxRect(Mathf.Max(TreeViewport.xMin, column.xMin), Mathf.Max(TreeViewport.yMin, column.yMin), Mathf.Min(TreeViewport.xMax, column.xMax), Mathf.Min(TreeViewport.yMax, column.yMax));
                VaultUI.Fill(column, Color.Lerp(VaultTheme.Navigation, BrowserAccents[branch], .32f), 7f);
                VaultUI.Fill(new(column.x + 2f, column.y + 2f, column.width - 4f, column.height - 4f), Color.Lerp(BrowserInk, BrowserAccents[branch], .075f), 6f);
            }
        }

        /// <summary>
        /// The header is 29px tall and inset 4px on each side. Its y is held at no less than
        /// viewport top + 3, so it sticks to the top while the column is panned upward: with the
        /// viewport at y 90 and the column at y 40, the header sits at 93.
        /// </summary>
        private Rect TreeColumnHeaderRect(int branch)
        {
            Rect column = TreeColumnRect(branch);
            return new Rect(column.x + 4f, Mathf.Max(TreeViewport.y + 3f, column.y + 4f), column.width - 8f, 29f);
        }

        private void DrawTreeColumnHeaders()
        {
            _treeBranchStyle ??= new GUIStyle(VaultUI.Heading) { fontSize = 21, alignment = TextAnchor.MiddleCenter, wordWrap = false, richText = true };
            foreach (int branch in SkillTreeLayout.BranchOrder)
            {
                Rect column = TreeColumnRect(branch);
                Rect header = TreeColumnHeaderRect(branch);
                // The header is pinned, so it would still show after its column scrolls fully
                // above the viewport; the yMax test hides it once the column's bottom edge passes
                // the viewport top.
                if (!TreeViewport.Overlaps(header) || column.yMax < TreeViewport.y) continue;
                VaultTheme.DrawPanel(header, BrowserAccents[branch], false);
                _treeBranchStyle.normal.textColor = BrowserAccents[branch];
                // Branches 0, 4 and 5 get a fixed title with a smaller "(Tool)" suffix through
                // rich text; every other branch uses its BrowserNames entry.
                string heading = branch switch
                {
                    0 => "Hands <size=16>(Tool)</size>",
                    4 => "Shovel <size=16>(Tool)</size>",
                    5 => "Magnet <size=16>(Tool)</size>",
                    _ => BrowserNames[branch]
                };
                GUI.Label(header, heading, _treeBranchStyle);
            }
        }

        /// <summary>
        /// Hit-tests the sticky headers, using the same column-above-viewport cut-off as the
        /// drawing code so a hidden header cannot catch the pointer.
        /// </summary>
        private bool TreeHeaderAt(Vector2 point)
        {
            foreach (int branch in SkillTreeLayout.BranchOrder)
                if (TreeColumnRect(branch).yMax >= TreeViewport.y && TreeColumnHeaderRect(branch).Contains(point)) return true;
            return false;
        }

        /// <summary>
        /// Places name labels in two passes. The first pass records a square obstacle (node radius
        /// + 1) for every node in view. It also collects label candidates: skills above tier 0 that
        /// are discovered at zoom above .65, or are selected, hovered or a milestone. The second
        /// pass tries each candidate in priority order against the obstacles and the labels already
        /// placed. A skill whose six positions all fail gets no label.
        /// </summary>
        private void ArrangeSkillLabels()
        {
            _skillLabels.Clear();
            _labelOrder.Clear();
            _nodeObstacles.Clear();
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                Vector2 position = SkillScreenPosition(skill.Id);
                float padding = TreeNodeRadius(skill) + 1f;
                Rect obstacle = new(position.x - padding, position.y - padding, padding * 2, padding * 2);
                if (!TreeViewport.Overlaps(obstacle)) continue;
                _nodeObstacles.Add(obstacle);
                bool zoomedInDiscovered = _treeZoom > .65f && _progress.IsSkillDiscovered(skill.Id);
                if (skill.Tier > 0 && (zoomedInDiscovered || _selectedSkill == skill.Id || _hoveredSkill == skill.Id || skill.IsMilestone)) _labelOrder.Add(skill);
            }
            // Ties in priority are broken by Id, so label placement stays stable from frame to
            // frame.
            _labelOrder.Sort((a, b) => { int priority = LabelPriority(a).CompareTo(LabelPriority(b)); return priority == 0 ? a.Id.CompareTo(b.Id) : priority; });
            foreach (SkillDefinition skill in _labelOrder)
            {
                Vector2 position = SkillScreenPosition(skill.Id);
                float radius = TreeNodeRadius(skill) + 2f;
                Rect column = TreeColumnRect(skill.Branch);
                // Width is the text width + 10, clamped to 68–136 and capped at the column width −
                // 12. For example, text 150px wide gives 160, which clamps to 136; in a 120px
                // column that becomes 108.
                float width = Mathf.Min(column.width - 12f, Mathf.Clamp(_skillNameStyle.CalcSize(new GUIContent(skill.Name)).x + 10f, 68f, 136f));
                // The height grows when the name wraps at the chosen width, and never drops below
                // 20px.
                float height = Mathf.Max(20f, _skillNameStyle.CalcHeight(new GUIContent(skill.Name), width));
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    // Tries below, above, right and left of the node, then below shifted 12px down
                    // (attempt 4) or up (attempt 5).
                    Rect label = attempt switch
                    {
                        0 => new Rect(position.x - width / 2f, position.y + radius, width, height),
                        1 => new Rect(position.x - width / 2f, position.y - radius - height, width, height),
                        2 => new Rect(position.x + radius, position.y - height / 2f, width, height),
                        3 => new Rect(position.x - radius - width, position.y - height / 2f, width, height),
                        _ => new Rect(position.x - width / 2f, position.y + radius + (attempt == 4 ? 12 : -12), width, height)
                    };
                    // Keeps the label inside its own column with a 6px margin, whichever side it
                    // was tried on.
                    label.x = Mathf.Clamp(label.x, column.x + 6f, column.xMax - width - 6f);
                    // Both corners must lie in the viewport; a partly visible label is rejected
                    // rather than clipped.
                    if (!TreeViewport.Contains(label.min) || !TreeViewport.Contains(label.max)) continue;
                    bool available = true;
                    foreach (Rect obstacle in _nodeObstacles) if (label.Overlaps(obstacle)) { available = false; break; }
                    if (!available) continue;
                    // The 2px padding keeps at least a small gap between neighbouring labels.
                    Rect padded = new(label.x - 2f, label.y - 2f, label.width + 4f, label.height + 4f);
                    foreach (Rect placed in _skillLabels.Values) if (padded.Overlaps(placed)) { available = false; break; }
                    if (available) { _skillLabels[skill.Id] = label; break; }
                }
            }
        }

        /// <summary>
        /// Lower values are placed first and so win contested space: selected 0, tier-0 root 1,
        /// milestone 2, affordable 3, anything else 4.
        /// </summary>
        private int LabelPriority(SkillDefinition skill)
        {
            if (_selectedSkill == skill.Id) return 0;
            if (skill.Tier == 0) return 1;
            if (skill.IsMilestone) return 2;
            return _progress.GetSkillAvailability(skill.Id) == SkillAvailability.Affordable ? 3 : 4;
        }

        /// <summary>
        /// Draws the colour key at fixed coordinates: a 10px round swatch at y 114 with its caption
        /// 18px to the right, then two text-only symbol entries.
        /// </summary>
        private void DrawSkillLegend()
        {
            void Swatch(float x, Color c, string txt)
            {
                VaultUI.Fill(new Rect(x, 114, 10, 10), c, 5);
                GUI.Label(new Rect(x + 18, 105, 142, 28), txt, VaultUI.Small);
            }
            Swatch(28, BrowserBrass, "Learned");
            Swatch(164, VaultUI.Cream, "Can learn");
            Swatch(318, VaultUI.Line, "Future route");
            GUI.Label(new Rect(480, 105, 188, 28), "▣ New mechanic", VaultUI.Small);
            GUI.Label(new Rect(682, 105, 148, 28), "◆ Mastery", VaultUI.Small);
        }

        private bool TreeCaptureIcons => false;

        /// <summary>
        /// Runs on every enable: makes sure GameInput exists and starts warming up the proficiency
        /// icons.
        /// </summary>
        private void OnEnable()
        {
            GameInput.Ensure();
            BeginProficiencyIconWarmup();
        }

        public bool SkillTreeVisible => _upgradeTreeOpen;

        private string SkillBinding => "Q";

        /// <summary>
        /// Resets the displayed meter to 0 so it animates up from empty toward the new progress.
        /// The spend hint fires only when this batch equals the total earned, which is the first
        /// award: count 1 with EarnedSkillPoints 1 shows it.
        /// </summary>
        private void OnSkillPointsEarned(int count)
        {
            _displaySkillProgress = 0f;
            _audio?.PlayProficiencyPoint();
            if (_progress != null && _progress.EarnedSkillPoints == count)
                EnqueueQolHint("Spend your proficiency point", SkillBinding, 5f);
        }

        /// <summary>
        /// Drops the browser focus if it pointed at the skill just learned. It stores the id and
        /// real time for the learn animation; the real clock ignores timeScale. It also queues the
        /// skill's signature hint, if any, for ShowPendingAbilityHints.
        /// </summary>
        private void OnSkillLearned(SkillId id)
        {
            if (_browserFocus == id) _browserFocus = null;
            _animatedSkill = id;
            _skillLearnedAt = Time.realtimeSinceStartup;
            if (SignatureAbilityHint(id) is string hint) _pendingAbilityHints.Enqueue(hint);
        }

        /// <summary>
        /// Returns the how-to text for skills that unlock an active ability, and null for all
        /// others; callers filter the null out with a pattern match.
        /// </summary>
        public static string SignatureAbilityHint(SkillId id) => id switch
        {
            SkillId.HandAutoCollect => "Ghost hands: collect with any tool. Helpers appear over nearby coins.",
            SkillId.HandGrip => "Two-handed technique: equip Hands [1], aim at gold, then hold right mouse and release during the sweet spot. Both grip cooldowns shorten with purchased pickup speed, up to 33%. Flow speed does not reduce them.",
            SkillId.ShovelDrop => "Jackhammer: equip Shovel [2], aim at gold, then hold right mouse for 0.65s to leap and slam on landing.",
            SkillId.ShovelCapacity => "Power scoop: equip Shovel [2], hold right mouse to charge, then release.",
            SkillId.MagnetRadius => "Magnetic Pulse: equip Magnet [3], then right mouse launches violet lightning. Base recharge: 6 seconds; upgrades shorten it.",
            SkillId.PocketBankBuild => "Pocket Bank: press [4]. Hold left mouse to aim; release on green to place.",
            SkillId.PocketBankWithdraw => "Pocket Bank: hold [E] nearby to deposit your bag. Hold [F] to pack up.",
            SkillId.PocketBankHands => "Special delivery: ghost hands bank their grabs when your deployed Pocket Bank is visible and within its range.",
            SkillId.LateralSweep => "Gold Rush: fully empty a bag after banking at least 10% of its capacity at a station. Activates automatically.",
            _ => null
        };

        /// <summary>
        /// Drains every queued ability hint into the QoL hint queue with a 7 second duration and no
        /// key prompt.
        /// </summary>
        private void ShowPendingAbilityHints()
        {
            while (_pendingAbilityHints.Count > 0)
                EnqueueQolHint(_pendingAbilityHints.Dequeue(), null, 7f);
        }

        /// <summary>
        /// Draws the HUD proficiency box: the binding prompt, a status label, the unspent point
        /// count and an eased progress meter. When a skill is pinned and the quick-buy queue is not
        /// empty, it also draws a guide plate above the box for the first queued skill.
        /// </summary>
        private void DrawSkillHints(Rect box)
        {
            bool available = _progress.AvailableSkillPoints > 0;
            DrawHudSurface(box);
            InputPrompts.Draw(new(box.x + 9, box.y + 5, 26, 26), SkillBinding);
            string status = _progress.SkillPointsMaxed ? "Proficiency MAX" : "Proficiencies";
            GUIStyle statusStyle = _progress.SkillPointsMaxed ? new GUIStyle(_hudLabelStyle) { fontSize = 13 } : _hudLabelStyle;
            GUI.Label(new Rect(box.x + 41, box.y + 5, 123, 26), status, statusStyle);
            if (available)
            {
                string availableText = _progress.AvailableSkillPoints.ToString();
                // _hudValueStyle is shared, so its colour is switched to gold only for this label
                // and then restored.
                Color old = _hudValueStyle.normal.textColor;
                _hudValueStyle.normal.textColor = VaultUI.Gold;
                GUI.Label(new Rect(box.xMax - 49, box.y + 5, 37, 26), availableText, _hudValueStyle);
                _hudValueStyle.normal.textColor = old;
            }
            // Eased only on Repaint, so the several IMGUI events in one frame advance it once. At
            // 1.5 per second, a 0.016s frame moves it by 0.024.
            if (Event.current.type == EventType.Repaint) _displaySkillProgress = Mathf.MoveTowards(_displaySkillProgress, _progress.SkillPointProgress, Time.unscaledDeltaTime * 1.5f);
            DrawHudMeter(new(box.x + 12, box.yMax - 8, box.width - 24, 2), _displaySkillProgress, VaultUI.Gold);
            if (_progress.PinnedSkill == null) return;
            List<SkillId> queue = _progress.QuickBuyQueue();
            if (queue.Count == 0) return;
            SkillDefinition skill = _progress.SkillTree.Get(queue[0]);
            GUIStyle nameStyle = new(_hudLabelStyle) { fontSize = 14, wordWrap = true };
            GUIStyle lineStyle = new(VaultUI.Small) { fontSize = 12, wordWrap = true };
            nameStyle.normal.textColor = VaultUI.Cream;
            // A skill counts as affordable when SkillLockReason returns null.
            bool lineAfforded = _progress.SkillLockReason(skill.Id) == null;
            lineStyle.normal.textColor = lineAfforded ? VaultUI.Mint : VaultUI.Muted;
            // A resource shortfall message takes precedence over the general lock reason.
            string blocker = SkillResourceShortfall(skill) ?? _progress.SkillLockReason(skill.Id);
            // Plural suffix: cost 1 reads "1 point", cost 2 reads "2 points".
            string line = lineAfforded ? $"Learn · {skill.Cost} point{(skill.Cost == 1 ? "" : "s")}" : blocker;
            const float contentWidth = 168f;
            float nameHeight = nameStyle.CalcHeight(new(skill.Name), contentWidth);
            float lineHeight = lineStyle.CalcHeight(new(line), contentWidth);
            // The plate height is the two wrapped text heights + 18px padding. The plate is
            // right-aligned to the box, 244px wide, and sits 6px above it.
            float height = nameHeight + lineHeight + 18;
            Rect guide = new(box.xMax - 244, box.y - height - 6, 244, height);
            DrawQuietHudPlate(guide);
            // A controller shows one quick-buy prompt; keyboard shows the shift and quick-buy key
            // prompts side by side.
            if (GameInput.UsesController)
                InputPrompts.Draw(new(guide.x + 18, guide.center.y - 14, 28, 28), "quick_buy");
            else
            {
                InputPrompts.Draw(new(guide.x + 7, guide.center.y - 13, 27, 27), "shift");
                InputPrompts.Draw(new(guide.x + 35, guide.center.y - 11, 22, 22), "quick_buy_key");
            }
            GUI.Label(new(guide.x + 66, guide.y + 7, contentWidth, nameHeight), skill.Name, nameStyle);
            GUI.Label(new(guide.x + 66, guide.y + 10 + nameHeight, contentWidth, lineHeight), line, lineStyle);
        }

        /// <summary>
        /// Shortens the first line of a description until it fits two lines + 4px. Each pass cuts
        /// at the last space, strips trailing dots or ellipses and appends "…". It stops when no
        /// space remains past index 0, so a single long word can stay over the limit.
        /// </summary>
        private static string QuickBuySummary(string description, GUIStyle style, float width)
        {
            string summary = description.Split('\n')[0];
            float maxHeight = style.lineHeight * 2 + 4;
            while (style.CalcHeight(new(summary), width) > maxHeight)
            {
                int space = summary.LastIndexOf(' ');
                if (space <= 0) break;
                summary = summary[..space].TrimEnd('.', '…') + "…";
            }
            return summary;
        }

        /// <summary>
        /// Draws a 40×40 key prompt centred in the given rect.
        /// </summary>
        private static void DrawKey(Rect rect, string text)
        {
            InputPrompts.Draw(new(rect.center.x - 20, rect.center.y - 20, 40, 40), text);
        }

        /// <summary>
        /// Returns the tree to its default view: no pan, zoom .75, width scale 1 and a forced
        /// refit. It also clears every hover, press, selection, denial timer, tooltip and
        /// navigation flag.
        /// </summary>
        private void ResetSkillView()
        {
            _iconCreditsOpen = false;
            _treePan = Vector2.zero;
            _treeZoom = .75f; _treeWidthScale = 1f; _treeFitted = false; _treeColumnTree = null;
            _selectedSkill = _hoveredSkill = _pressedSkill = _soundedSkill = null;
            _skillDeniedUntil.Clear();
            _treePointerDown = _treeDragging = false;
            _skillTooltipRect = _skillTooltipBridge = default;
            _treeNavigationSelection = false;
            _treeTooltipAnchored = false;
            _treeHasHoverPointer = false;
            _treeChromeFocus = false;
        }
        private Vector2 TreeCenter => TreeViewport.center;
        /// <summary>
        /// The vault uses the same pan and zoom transform as the skills, but its layout position is
        /// not stretched by _treeWidthScale.
        /// </summary>
        private Vector2 StartingVaultPosition => TreeCenter + _treePan + SkillTreeLayout.VaultPosition * _treeZoom;
        private Vector2 TreeLayoutPosition(SkillId id)
        {
            Vector2 position = SkillTreeLayout.For(_progress.SkillTree).Position(id);
            position.x *= _treeWidthScale;
            return position;
        }
        /// <summary>
        /// For example, with the centre at (640, 400), no pan, layout (100, −200) and zoom .75, the
        /// node lands at (715, 250).
        /// </summary>
        private Vector2 SkillScreenPosition(SkillId id) => TreeCenter + _treePan + TreeLayoutPosition(id) * _treeZoom;
        /// <summary>
        /// Uses zoom^0.8 so nodes shrink more slowly than distances do: 68px at zoom 1, about 54px
        /// at zoom .75.
        /// </summary>
        private float SkillNodeRadius => 68f * Mathf.Pow(_treeZoom, .8f);
        /// <summary>
        /// Weighted node size, capped by the skill's clearance.
        /// </summary>
        private float TreeNodeRadius(SkillDefinition skill) => Mathf.Min(SkillNodeRadius * SkillTreeLayout.NodeWeight(skill), TreeNodeClearance(skill));
        /// <summary>
        /// A clearance cached in _treeClearance wins; otherwise the layout clearance is scaled by
        /// zoom.
        /// </summary>
        private float TreeNodeClearance(SkillDefinition skill) => _treeClearance.TryGetValue(skill.Id, out float clearance) ? clearance : SkillTreeLayout.For(_progress.SkillTree).NodeClearance(skill.Id) * _treeZoom;
        /// <summary>
        /// The header grows to 174px while the testing loadout is active outside the final-build
        /// view, to make room for the tool trials.
        /// </summary>
        private float TreeHeaderHeight =>
            _progress != null && _progress.TestingLoadoutActive && !_finalBuildTreeOpen ? 174f : 88f;
        /// <summary>
        /// 12px side margins, starting 2px below the header and leaving 40px at the bottom, which
        /// covers the 34px footer band.
        /// </summary>
        private Rect TreeViewport => new(12f, TreeHeaderHeight + 2f, _uiWidth - 24f, _uiHeight - TreeHeaderHeight - 40f);

        /// <summary>
        /// Non-vault trees and the stats view replace this screen entirely and return early.
        /// Otherwise the view is refitted when it was never fitted, the viewport size changed or
        /// the tree instance changed. Hover and pointer handling run before any drawing, so this
        /// event draws the updated state.
        /// </summary>
        private void DrawUpgradeTree()
        {
            if (!_progress.SkillTree.IsVault)
            {
                _levelSkillTreePanel.Draw(new(40, 40, _uiWidth - 80, _uiHeight - 120), _progress);
                if (VaultUI.ActionButton(new(_uiWidth - 240, _uiHeight - 64, 200, 40), "Close", VaultUI.Theme.Compact, true, true)) CloseUpgradeTree();
                return;
            }
            if (_proficiencyStatsOpen)
            {
                DrawBuildStats(false);
                return;
            }
            _skillOverview = true;
            EnsureBrowserArt();
            _skillNameStyle ??= new(VaultUI.Center) { fontSize = 14, wordWrap = true, clipping = TextClipping.Clip };
            _skillStateStyle ??= new(VaultUI.Center) { fontSize = 14 };
            if (!_treeFitted || _treeFitSize != TreeViewport.size || _treeFitTree != _progress.SkillTree) FitProficiencyView();
            VaultTheme.DrawBackdrop(new(0f, 0f, _uiWidth, _uiHeight), true);
            if (_iconCreditsOpen) { DrawProficiencyIconCredits(); return; }
            Vector2 pointer = Event.current.mousePosition;
            UpdateTreeHover(pointer, Event.current.type == EventType.MouseMove);
            HandleTreePointer();
            if (Event.current.type == EventType.Repaint && !_treePointerDown)
            {
                // The hover sound plays once per newly hovered skill and never while the pointer
                // is held. Resetting _soundedSkill to null lets re-hovering the same skill play
                // again.
                if (_hoveredSkill.HasValue && _hoveredSkill != _soundedSkill) MenuAudio.HoverSound();
                _soundedSkill = _hoveredSkill;
            }
            DrawTreeColumns();
            // Collects the hovered or selected skill's learning queue, without the skill itself,
            // before drawing links, because link colours depend on this set.
            _hoveredRequirements.Clear();
            SkillId? route = _hoveredSkill ?? _selectedSkill;
            if (route.HasValue)
                foreach (SkillId id in _progress.SkillLearningQueue(route.Value))
                    if (id != route.Value) _hoveredRequirements.Add(id);
            _skillLabels.Clear();
            // Links are drawn only on Repaint, before the nodes, so the nodes cover their ends.
            if (Event.current.type == EventType.Repaint)
            {
                DrawTreeConnections(route);
            }
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                DrawSkillNode(skill);
            }
            DrawStartingVault(StartingVaultPosition);
            DrawTreeColumnHeaders();
            // Paints the header band opaque after the nodes, hiding nodes and links panned above
            // the viewport. The headers are drawn just before this but start below the band.
            VaultUI.Fill(new(0, 0, _uiWidth, TreeHeaderHeight), BrowserInk, 0f);
            DrawProficiencyHeader();
            if (_progress.TestingLoadoutActive && !_finalBuildTreeOpen) DrawToolTrials();
            VaultUI.Fill(new(0, _uiHeight - 34, _uiWidth, 34), BrowserInk, 0f);
            DrawTreeInput(new(28, _uiHeight - 34, 120, 32), "tree_learn", "Learn");
            DrawTreeInput(new(158, _uiHeight - 34, 150, 32), "navigate", "Navigate");
            DrawTreeInput(new(318, _uiHeight - 34, 150, 32), "tree_pin", "Pin upgrade");
            DrawTreeInput(new(478, _uiHeight - 34, 160, 32), "menu_focus", _treeChromeFocus ? "Menu / tree" : "Menu");
            DrawTreeInput(new(648, _uiHeight - 34, 180, 32), "tree_prerequisite", "Prerequisite");
            if (GameInput.UsesController) DrawTreeInput(new(838, _uiHeight - 34, 160, 32), "detail_scroll", "Scroll details");
            // Details follow the hovered skill first and fall back to the selection; with neither,
            // the tooltip rects are cleared so they no longer block hover.
            SkillId? selected = _hoveredSkill ?? _selectedSkill;
            if (selected.HasValue) DrawSkillDetails(_progress.SkillTree.Get(selected.Value));
            else { _skillTooltipRect = default; _skillTooltipBridge = default; }
        }

        /// <summary>
        /// Draws three link layers: parent links, requirement links and symmetric connections.
        /// Learned links use brass, and links on the route to the inspected skill use the
        /// requirement colour. Links from a learned skill to another branch are skipped.
        /// </summary>
        private void DrawTreeConnections(SkillId? routeTarget)
        {
            DrawTreeRootConnections();
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                Vector2 parentCenter = skill.Parent.HasValue ? SkillScreenPosition(skill.Parent.Value) : StartingVaultPosition;
                Vector2 center = SkillScreenPosition(skill.Id);
                Vector2 direction = (center - parentCenter).normalized;
                bool discovered = _progress.IsSkillDiscovered(skill.Id);
                bool learned = _progress.HasSkill(skill.Id);
                if (learned && skill.Parent.HasValue && _progress.SkillTree.Get(skill.Parent.Value).Branch != skill.Branch) continue;
                // Unlearned parent links are tinted toward the branch accent: 78% when the skill
                // is discovered, 48% otherwise.
                Color line = learned ? BrowserBrass : Color.Lerp(BrowserInk, BrowserAccents[skill.Branch], discovered ? .78f : .48f);
                // A link is on the route when both the skill (or the target itself) and its parent
                // are in the requirement set.
                bool routed = routeTarget.HasValue && (skill.Id == routeTarget.Value || _hoveredRequirements.Contains(skill.Id)) && skill.Parent.HasValue && _hoveredRequirements.Contains(skill.Parent.Value);
                if (routed) line = VaultTheme.Requirement;
                // Root skills hang from a point 34px below their column top to the node's top
                // edge; GUI y grows downward, so subtracting up moves toward the top.
                if (!skill.Parent.HasValue)
                {
                    Rect rootColumn = TreeColumnRect(skill.Branch);
                    Vector2 rootAnchor = new(center.x, rootColumn.y + 34f);
                    SkillLink(rootAnchor, center - Vector2.up * TreeNodeRadius(skill), line, learned ? 3.5f : 2f);
                }
                else
                {
                    float parentRadius = skill.Parent.HasValue ? TreeNodeRadius(_progress.SkillTree.Get(skill.Parent.Value)) : 44f * Mathf.Pow(_treeZoom, .8f);
                    // Trims the link to run from the parent's edge to this node's edge instead of
                    // centre to centre.
                    Vector2 from = parentCenter + direction * parentRadius;
                    Vector2 to = center - direction * TreeNodeRadius(skill);
                    if (!SkillLinkOnScreen(from, to, 4f)) continue;
                    if (learned || routed)
                    {
                        SkillLink(from, to, line, 3.5f);
                        continue;
                    }
                    float length = Vector2.Distance(from, to);
                    // Unlearned, unrouted links are dashed with 6px dashes every 10px. A 25px link
                    // draws 0–6, 10–16 and 20–25.
                    for (float distance = 0f; distance < length; distance += 10f) SkillLink(from + direction * distance, from + direction * Mathf.Min(length, distance + 6f), line, 2.5f);
                }
            }
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                foreach (SkillId required in skill.Requires)
                {
                    // Requirement links appear only once both ends are discovered, and are drawn
                    // centre to centre under the nodes.
                    if (!_progress.IsSkillDiscovered(skill.Id) || !_progress.IsSkillDiscovered(required)) continue;
                    if (_progress.HasSkill(skill.Id) && _progress.SkillTree.Get(required).Branch != skill.Branch) continue;
                    Color requirement = _progress.HasSkill(skill.Id)
                        ? BrowserBrass
                        : (routeTarget == skill.Id || _hoveredRequirements.Contains(skill.Id)) && _hoveredRequirements.Contains(required)
                            ? VaultTheme.Requirement
                            : new Color(.24f, .55f, .52f);
                    SkillLink(SkillScreenPosition(skill.Id), SkillScreenPosition(required), requirement, 2f);
                }
            }
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                foreach (SkillId connected in skill.Connections)
                {
                    // Connections are listed on both skills, so each pair is drawn once, from the
                    // lower id only.
                    if ((int)connected <= (int)skill.Id || !_progress.IsSkillDiscovered(skill.Id) || !_progress.IsSkillDiscovered(connected)) continue;
                    if (_progress.SkillTree.Get(connected).Branch != skill.Branch && _progress.HasSkill(skill.Id) && _progress.HasSkill(connected)) continue;
                    SkillLink(SkillScreenPosition(skill.Id), SkillScreenPosition(connected), _progress.HasSkill(skill.Id) && _progress.HasSkill(connected) ? BrowserBrass : new Color(.24f, .55f, .52f), 2f);
                }
            }
        }

        /// <summary>
        /// Draws the shared bus 14px above column 0: a 7px ink stroke under a 2px line, from the x
        /// of root 0 to the x of root 6. A brass trunk runs from the vault edge below its centre to
        /// the bus. Each branch gets a drop line to its column top with an 8px ink dot under a 4px
        /// coloured junction.
        /// </summary>
        private void DrawTreeRootConnections()
        {
            float rootY = TreeColumnRect(0).y - 14;
            float firstX = SkillScreenPosition(SkillCatalog.RootId(0)).x;
            float lastX = SkillScreenPosition(SkillCatalog.RootId(6)).x;
            SkillLink(new(firstX, rootY), new(lastX, rootY), BrowserInk, 7f);
            SkillLink(new(firstX, rootY), new(lastX, rootY), VaultTheme.Line, 2f);
            Vector2 start = StartingVaultPosition;
            SkillLink(start + Vector2.up * StartingVaultRadius, new(start.x, rootY), BrowserBrass, 3f);
            foreach (int branch in SkillTreeLayout.BranchOrder)
            {
                float x = SkillScreenPosition(SkillCatalog.RootId(branch)).x;
                Color stroke = _progress.HasSkill(SkillCatalog.RootId(branch)) ? BrowserBrass : BrowserAccents[branch];
                SkillLink(new(x, rootY), new(x, TreeColumnRect(branch).y + 4), stroke, 2f);
                VaultUI.Fill(new(x - 4, rootY - 4, 8, 8), BrowserInk, 4f);
                VaultUI.Fill(new(x - 2, rootY - 2, 4, 4), stroke, 2f);
            }
        }

        /// <summary>
        /// Controllers never hover. A navigation selection is kept until the mouse becomes the last
        /// input, the pointer moves or a press or drag arrives. Layout events are ignored.
        /// </summary>
        private void UpdateTreeHover(Vector2 pointer, bool moved)
        {
            if (GameInput.UsesController) { _hoveredSkill = null; return; }
            if (_treeNavigationSelection && !GameInput.MouseWasLastInput && !moved && Event.current.type != EventType.MouseDown && Event.current.type != EventType.MouseDrag) return;
            if (Event.current.type == EventType.Layout) return;
            // A move needs more than 0.5px, and the first call after a reset always counts as one.
            moved |= !_treeHasHoverPointer || Vector2.Distance(pointer, _treeLastHoverPointer) > .5f;
            _treeLastHoverPointer = pointer;
            _treeHasHoverPointer = true;
            if (!moved && Event.current.type is not EventType.MouseDrag and not EventType.MouseDown) return;
            _hoveredSkill = null;
            // While the pointer is inside the open tooltip, hover is cleared but the selection
            // stays, so the player can move into the tooltip.
            if (_selectedSkill.HasValue && _skillTooltipRect.Contains(pointer)) return;
            _treeNavigationSelection = false;
            _treeTooltipAnchored = false;
            // During a drag nothing is hit-tested, so the selection clears as well.
            if (!_treeDragging) _hoveredSkill = SkillAt(pointer);
            _selectedSkill = _hoveredSkill;
            if (!_selectedSkill.HasValue) { _skillTooltipRect = default; _skillTooltipBridge = default; }
        }

        /// <summary>
        /// Turns the selection to a prerequisite. The current tooltip rect is kept as the anchor
        /// when it has width, so the new tooltip opens in the same place. Navigation mode is set so
        /// UpdateTreeHover leaves the selection alone until the mouse is used, and any press or
        /// drag is cancelled.
        /// </summary>
        private void InspectTreePrerequisite(SkillId id)
        {
            _treeTooltipAnchor = _skillTooltipRect;
            _treeTooltipAnchored = _treeTooltipAnchor.width > 0f;
            _selectedSkill = id;
            _hoveredSkill = null;
            _treeNavigationSelection = true;
            _treePointerDown = _treeDragging = false;
            _pressedSkill = null;
            _skillPrerequisiteRect = default;
        }
    }
}
