/*
 * Draws and drives the proficiency tree browser: a skill's detail tooltip, the coin and point
 * shortfall text, mouse clicks and drags on the tree, controller stepping between nodes, and
 * limits on panning. DrawSkillDetails writes the tooltip, connector and prerequisite rectangles
 * into fields. HandleTreePointer reads the tooltip rectangle to leave events over the tooltip
 * alone unless a press is already under way. A mouse press records the skill under the cursor, and
 * the release learns it only when there was no drag and the release lands on the same skill.
 * HandleSkillNavigation moves _selectedSkill to the best node in the pushed direction and clears
 * the tooltip state so the next draw places it again. Learning from both mouse and controller goes
 * through TryLearnSelectedSkill, which records a timed denial in _skillDeniedUntil when learning
 * fails.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;

using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using System.Collections.Generic;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        #region Proficiency tree browser
        private readonly Queue<QolHint> _queuedQolHints = new Queue<QolHint>();

        private readonly LevelSkillTreePanel _levelSkillTreePanel =
            new LevelSkillTreePanel();

        /// <summary>
        /// Immutable hint that pairs display text with an input key and a hold duration.
        /// </summary>
        private sealed class QolHint
        {
            public readonly string Text;
            public readonly string InputKey;
            public readonly float HoldDuration;

            public QolHint(string text, string inputKey,
                float holdDuration)
            {
                Text = text;
                InputKey = inputKey;
                // A negative hold duration is clamped to zero, so -1 becomes 0 and 2.5 stays 2.5.
                HoldDuration = Mathf.Max(0f, holdDuration);
            }
        }
        private readonly List<ItemDefinition> _visibleItems =
            new List<ItemDefinition>();
        private static readonly Color HudTrack = new Color(
            VaultTheme.Muted.r, VaultTheme.Muted.g,
            VaultTheme.Muted.b, 0.18f);
        private static readonly Color HudWarning = new Color(
            1f, 0.48f, 0.3f);
        /// <summary>
        /// Parallel to ShortcutKeys and _shortcutDeniedUntil: index 0 is Hands on key "1", and
        /// index 3 is Cyclone on key "4", so all three arrays must keep four entries in the same
        /// order.
        /// </summary>
        private static readonly ItemId[] ShortcutTools =
        {
            ItemId.Hands, ItemId.Shovel, ItemId.Magnet, ItemId.Cyclone
        };
        private static readonly string[] ShortcutKeys =
            { "1", "2", "3", "4" };
        private readonly float[] _shortcutDeniedUntil =
            new float[4];
        /// <summary>
        /// Preallocated with room for eight readouts, so filling it should not need to grow the
        /// list.
        /// </summary>
        private readonly List<ToolController.RicochetReadout>
            _orbReadouts =
                new List<ToolController.RicochetReadout>(8);

        #region Proficiency tree
        private static readonly Color BrowserInk = VaultTheme.Ink;
        private static readonly Color BrowserPaper = VaultTheme.Surface;
        private static readonly Color BrowserBrass = VaultTheme.Gold;
        /// <summary>
        /// Indexed by skill.Branch when the tooltip and its connector are tinted. The seven entries
        /// follow the same branch order as BrowserNames, BrowserSpecialties, BrowserIntroductions,
        /// BrowserRootEffects and the rows of BrowserTracks.
        /// </summary>
        private static readonly Color[] BrowserAccents =
        {
            new Color(.91f,.72f,.38f), new Color(.73f,.79f,.50f),
            new Color(.54f,.76f,.80f), new Color(.56f,.79f,.66f),
            new Color(.92f,.55f,.35f), new Color(.42f,.78f,.92f),
            new Color(.66f,.65f,.88f)
        };
        private static readonly Color BrowserCardMuted =
            new Color(.29f,.31f,.25f);
        private static readonly string[] BrowserNames =
        { "Hands", "Bags", "Deposits", "Utility", "Shovel", "Magnet",
          "Chutes" };
        private static readonly string[] BrowserSpecialties =
        {
            "Ghost gloves",
            "Carry more",
            "Banks & Gold Rush",
            "Support your tools",
            "Jackhammer",
            "Chain lightning",
            "Automatic banking"
        };
        private static readonly string[] BrowserIntroductions =
        {
            "Build your rhythm and a crew of ghost gloves that collect beside any tool.",
            "Stay in the pile longer, or build a lighter bag for frequent deposits.",
            "Build your deposit network, deploy a Pocket Bank and set off Gold Rush.",
            "Support your favourite tool with gloves, greater coverage and automatic bag pumps.",
            "Hammer through piles with the shovel, and teach every tool to trigger heavy strikes.",
            "Teach every tool to connect coin patches with collecting lightning.",
            "Let wall chutes drain vault coins straight into your bank while you build your other tools."
        };
        private static readonly string[] BrowserRootEffects =
        {
            "Pick up two coins instead of one. Further upgrades develop speed, ghost hands or a timed two-handed pull.",
            "Double your bag capacity. Collect more before returning to a deposit station.",
            "Double your deposit speed. Empty your bag in half the time.",
            "Tool speed increases by 10% with every tool.",
            "Unlock the shovel for larger, close-range scoops. Develop heavy strikes, Jackhammer or wider scoops.",
            "Unlock the magnet for distant surface pickups. Develop lightning, chain power or Magnetic Pulse.",
            "Automatically bank 1 coin per second across all wall chutes."
        };
        /// <summary>
        /// Seven branches by three track names each. The chutes row fills only its middle track;
        /// the other two are empty strings.
        /// </summary>
        private static readonly string[,] BrowserTracks =
        {
            { "Rhythm", "Ghost hands", "Two-handed grip" },
            { "Capacity", "Packing", "Easy unloading" },
            { "Deposit speed", "Station network", "Pocket Bank" },
            { "Support gloves", "Coverage", "Bag pump" },
            { "Heavy strikes", "Jackhammer", "Wider scoops" },
            { "Discharges", "Chain power", "Magnetic Pulse" },
            { "", "Automatic drainage", "" }
        };

        /// <summary>
        /// Scope for a using block: it saves GUI.matrix on creation, scales the GUI around the
        /// rect's centre, and restores the saved matrix on Dispose. Drawing inside the block is
        /// scaled, and drawing after it is not.
        /// </summary>
        private readonly struct BrowserCardReveal : System.IDisposable
        {
            private readonly Matrix4x4 _matrix;

            public BrowserCardReveal(Rect rect, float scale)
            {
                _matrix = GUI.matrix;
                // At scale 1 the matrix is left untouched, and Dispose still writes back the same
                // matrix.
                if (scale != 1f)
                    GUIUtility.ScaleAroundPivot(Vector2.one * scale,
                        rect.center);
            }

            public void Dispose()
            {
                GUI.matrix = _matrix;
            }
        }
        private double _cardRevealStarted = -1d;
        private readonly Vector2[] _cardScroll = new Vector2[3];
        private readonly SkillId?[] _cardSkill = new SkillId?[3];
        private readonly Dictionary<SkillId, UnityEngine.Texture2D> _proficiencyIcons =
            new Dictionary<SkillId, UnityEngine.Texture2D>();
        private float _treeZoom = 1f;
        private float _treeWidthScale = 1f;
        /// <summary>
        /// One rectangle per branch column, matching the seven branch arrays above.
        /// </summary>
        private readonly Rect[] _treeColumns = new Rect[7];
        /// <summary>
        /// Maps a skill to the unscaled time until which its rejection feedback lasts.
        /// TryLearnSelectedSkill sets it to now plus RejectionFeedbackDuration.
        /// </summary>
        private readonly Dictionary<SkillId, float> _skillDeniedUntil =
            new Dictionary<SkillId, float>();
        private readonly Queue<string> _pendingAbilityHints =
            new Queue<string>();
        private readonly Dictionary<SkillId, Rect> _browserBuyRects =
            new Dictionary<SkillId, Rect>();
        /// <summary>
        /// Label rectangles per skill. SkillAt counts a click on a label the same as a click on the
        /// node.
        /// </summary>
        private readonly Dictionary<SkillId, Rect> _skillLabels =
            new Dictionary<SkillId, Rect>();
        private readonly List<SkillDefinition> _labelOrder =
            new List<SkillDefinition>();
        private readonly List<Rect> _nodeObstacles = new List<Rect>();
        private readonly Dictionary<SkillId, float> _treeClearance =
            new Dictionary<SkillId, float>();
        private readonly HashSet<SkillId> _hoveredRequirements =
            new HashSet<SkillId>();

        /// <summary>
        /// Measures the title, description and footer at a fixed 272 px text width inside a 300 px
        /// panel. It then places the panel beside the node, draws it, and stores the tooltip,
        /// connector-bridge and prerequisite rectangles for pointer handling.
        /// </summary>
        private void DrawSkillDetails(SkillDefinition skill)
        {
            // Styles are built once on first use and cached in fields, so later frames reuse them.
            GUIStyle heading = _treeDetailHeading ??
                (_treeDetailHeading = new GUIStyle(VaultUI.Heading)
                {
                    fontSize = 20,
                    wordWrap = true
                });
            GUIStyle body = _treeDetailBody ??
                (_treeDetailBody = new GUIStyle(VaultUI.Body)
                {
                    fontSize = 17,
                    wordWrap = true
                });
            float titleHeight = heading.CalcHeight(
                new GUIContent(skill.Name), 272f);
            bool learned = _progress.HasSkill(skill.Id);
            string status = _progress.SkillLockReason(skill.Id);
            string resourceShortfall = SkillResourceShortfall(skill);
            // When the existing lock reason is missing or is already about coins or points
            // ("Collect " or "Need "), the shortfall replaces it to avoid repeating the same
            // message. Any other reason keeps the shortfall on a second line.
            if (resourceShortfall != null)
            {
                status = status == null ||
                    status.StartsWith("Collect ") ||
                    status.StartsWith("Need ")
                    ? resourceShortfall
                    : status + "\n" + resourceShortfall;
            }
            // In the final-build view only learned or not learned is shown. Otherwise the cost is
            // shown with plural handling, so a cost of 1 reads "1 point · " and a cost of 3 reads
            // "3 points · ", followed by the lock reason or a learn prompt that fits the input
            // device.
            string statusText = _finalBuildTreeOpen
                ? learned
                    ? "Learned"
                    : "Not learned in this build"
                : learned
                    ? "Learned"
                    : $"{skill.Cost} point{(skill.Cost == 1 ? "" : "s")} · " +
                        (status ?? (GameInput.UsesController
                            ? $"Press {InputPrompts.Label("submit")} to learn"
                            : "Click node to learn"));
            GUIStyle statusStyle = _treeDetailStatus ??
                (_treeDetailStatus = new GUIStyle(VaultUI.Small)
                {
                    fontSize = 14,
                    wordWrap = true
                });
            // Colour precedence: a shortfall shows red even when other states apply, then learned
            // shows gold, and anything else shows cream.
            statusStyle.normal.textColor = resourceShortfall != null
                ? VaultTheme.Danger
                : learned ? VaultTheme.GoldLight : VaultUI.Cream;
            float statusHeight = statusStyle.CalcHeight(
                new GUIContent(statusText), 272f);
            SkillId? prerequisite =
                _progress.MissingPrerequisite(skill.Id);
            bool hasPrerequisite = prerequisite != null;
            // The footer holds the status text, a 44 px prerequisite row when one is missing (a 36
            // px link plus spacing), and 24 px of padding. A 20 px status with a prerequisite
            // gives 88 px.
            float footerHeight = statusHeight +
                (hasPrerequisite ? 44f : 0f) + 24f;
            string text = (skill.IsMilestone
                ? skill.MilestoneLabel + "\n\n"
                : "") +
                InputPrompts.FormatText(
                    _progress.SkillDescription(skill, true));
            if (skill.Excludes != null)
            {
                text += "\n\nLocks " +
                    _progress.SkillTree.Get(skill.Excludes.Value).Name +
                    " for this run.";
            }

            float descWidth = 272f;
            float descHeight = body.CalcHeight(
                new GUIContent(text), descWidth);
            // Fixed height around the description: 14 px top inset, title, 10 px gap, 12 px
            // spacing, and the footer.
            float chrome = 14f + titleHeight + 10f + 12f + footerHeight;
            // The tooltip never grows past 440 px or past the viewport height less 16 px.
            float maxHeight = Mathf.Min(440f,
                TreeViewport.height - 16f);
            // When the text overflows, 20 px is taken off its width for the scrollbar. The height
            // is measured again because the narrower width wraps into more lines.
            bool scrollDescription = chrome + descHeight > maxHeight;
            if (scrollDescription)
            {
                descWidth -= 20f;
                descHeight = body.CalcHeight(
                    new GUIContent(text), descWidth);
            }
            // With chrome 150, description 400 and max 440, the height is 440 and the description
            // scrolls inside 290 px.
            float height = Mathf.Min(maxHeight,
                chrome + descHeight);
            Vector2 node = SkillScreenPosition(skill.Id);
            float radius = TreeNodeRadius(skill);
            // The panel goes 18 px to the right of the node's edge. It flips to the left when a
            // 300 px panel would cross within 12 px of the right screen edge.
            float x = node.x + radius + 18f;
            if (x + 300f > _uiWidth - 12f)
                x = node.x - radius - 18f - 300f;
            // Raised by 35% of its height, at most 120 px, so the node lines up with the upper
            // part of the panel.
            float y = node.y - Mathf.Min(height * 0.35f, 120f);
            if (_treeTooltipAnchored)
            {
                x = _treeTooltipAnchor.x;
                y = _treeTooltipAnchor.y;
            }
            // The final position is kept 12 px inside the screen horizontally and inside the tree
            // viewport vertically, which can move the panel away from where it was placed above.
            Rect tooltip = new Rect(
                Mathf.Clamp(x, 12f, _uiWidth - 300f - 12f),
                Mathf.Clamp(y, TreeViewport.yMin + 6f,
                    TreeViewport.yMax - height),
                300f, height);
            // HandleTreePointer reads this to ignore clicks and drags that start over the tooltip.
            _skillTooltipRect = tooltip;
            // The connector side is picked after clamping, because clamping may have pushed the
            // panel past the node.
            bool onRight = tooltip.center.x > node.x;
            _tooltipLinkStart = node +
                Vector2.right * (onRight ? radius : -radius);
            _tooltipLinkEnd = new Vector2(
                onRight ? tooltip.xMin : tooltip.xMax,
                Mathf.Clamp(node.y, tooltip.yMin + 12f,
                    tooltip.yMax - 12f));
            // Bounding box of the connector, padded by 8 px on each side. HandleSkillNavigation
            // clears it along with the tooltip.
            _skillTooltipBridge = Rect.MinMaxRect(
                Mathf.Min(_tooltipLinkStart.x, _tooltipLinkEnd.x) - 8f,
                Mathf.Min(_tooltipLinkStart.y, _tooltipLinkEnd.y) - 8f,
                Mathf.Max(_tooltipLinkStart.x, _tooltipLinkEnd.x) + 8f,
                Mathf.Max(_tooltipLinkStart.y, _tooltipLinkEnd.y) + 8f);
            SkillLink(_tooltipLinkStart, _tooltipLinkEnd,
                BrowserAccents[skill.Branch], 2f);
            BrowserPanel(tooltip, BrowserAccents[skill.Branch],
                false);
            GUI.Label(new Rect(tooltip.x + 14f, tooltip.y + 14f,
                272f, titleHeight), skill.Name, heading);
            float footerTop = tooltip.yMax - footerHeight;
            // The scroll offset is reset when a different skill is shown, so each description
            // starts at the top.
            if (_treeDetailSkill != skill.Id)
            {
                _treeDetailSkill = skill.Id;
                _treeDetailScroll = Vector2.zero;
            }
            // The height is kept at least 1 px so the rect never collapses when chrome fills the
            // whole tooltip.
            Rect descriptionRect = new Rect(tooltip.x + 14f,
                tooltip.y + 14f + titleHeight + 10f,
                272f, Mathf.Max(1f,
                    tooltip.height - chrome));
            if (scrollDescription)
            {
                // The scroll-view skin is swapped in only for this view and restored right after,
                // so other GUI drawing keeps the previous skin.
                GUISkin previousSkin = GUI.skin;
                GUI.skin = VaultUI.Theme.ScrollSkin;
                // MenuNavigation.Scroll can change the offset before the scroll view draws, using
                // the content height and the visible height to set the range.
                _treeDetailScroll = MenuNavigation.Scroll(
                    _treeDetailScroll, descHeight,
                    descriptionRect.height);
                _treeDetailScroll = GUI.BeginScrollView(
                    descriptionRect, _treeDetailScroll,
                    new Rect(0f, 0f, descWidth, descHeight));
                GUI.Label(new Rect(0f, 0f, descWidth, descHeight),
                    text, body);
                GUI.EndScrollView();
                GUI.skin = previousSkin;
            }
            else GUI.Label(descriptionRect, text, body);
            VaultUI.Rule(tooltip.x + 14f, footerTop, 272f);
            GUI.Label(new Rect(tooltip.x + 14f, footerTop + 10f,
                272f, statusHeight), statusText, statusStyle);
            // Cleared on every draw so a skill without a missing prerequisite does not keep the
            // previous skill's clickable rectangle.
            _skillPrerequisiteRect = default;
            if (hasPrerequisite)
            {
                _skillPrerequisiteRect = new Rect(tooltip.x + 14f,
                    footerTop + 16f + statusHeight,
                    272f, 36f);
                DrawPrerequisiteLink(skill, _skillPrerequisiteRect,
                    statusStyle);
            }
        }

        /// <summary>
        /// Returns null for a learned skill or when nothing is missing. The coin check is skipped
        /// while a testing loadout is active. With MinimumCoins 5000, 3200 collected, cost 2 and 1
        /// point available, it returns "Need 1,800 more collected coins" and "Need 1 more
        /// proficiency points" on two lines.
        /// </summary>
        private string SkillResourceShortfall(
            SkillDefinition skill)
        {
            if (_progress.HasSkill(skill.Id)) return null;
            string result = null;
            if (!_progress.TestingLoadoutActive &&
                _progress.CollectedCoins < skill.MinimumCoins)
            {
                result = $"Need {(skill.MinimumCoins - _progress.CollectedCoins):N0} " +
                    "more collected coins";
            }
            if (_progress.AvailableSkillPoints < skill.Cost)
            {
                result = (result == null ? "" : result + "\n") +
                    $"Need {skill.Cost - _progress.AvailableSkillPoints} " +
                    "more proficiency points";
            }
            return result;
        }

        private bool IsHoveredRequirement(SkillId id) =>
            _hoveredRequirements.Contains(id);

        /// <summary>
        /// Returns null outside the viewport or over the tree header. Otherwise it returns the
        /// first skill, in SkillTree.All order, whose node circle (radius plus 3 px of slack) or
        /// label contains the point.
        /// </summary>
        private SkillId? SkillAt(Vector2 point)
        {
            if (!TreeViewport.Contains(point) ||
                TreeHeaderAt(point)) return null;
            foreach (SkillDefinition skill in
                _progress.SkillTree.All)
            {
                Vector2 node = SkillScreenPosition(skill.Id);
                float radius = TreeNodeRadius(skill);
                if (Vector2.Distance(point, node) <= radius + 3f ||
                    _skillLabels.TryGetValue(skill.Id, out Rect label) &&
                    label.Contains(point))
                    return skill.Id;
            }
            return null;
        }

        /// <summary>
        /// Mouse only. Events over the tooltip, or outside the viewport, are skipped unless a press
        /// is already in progress, so a drag that leaves the viewport still reaches its release.
        /// </summary>
        private void HandleTreePointer()
        {
            if (GameInput.UsesController) return;
            Event e = Event.current;
            if (!_treePointerDown && _skillTooltipRect.Contains(e.mousePosition))
                return;
            if (!_treePointerDown && !TreeViewport.Contains(e.mousePosition)) return;
            // The Pin button selects the skill and sets it as the quick buy outside the
            // final-build view. The event is consumed, so it does not also start a press below.
            if (e.type == EventType.MouseDown &&
                GameInput.MatchesMouseButton("Pin", e.button))
            {
                SkillId? skill = SkillAt(e.mousePosition);
                if (skill != null)
                {
                    _selectedSkill = skill;
                    if (!_finalBuildTreeOpen)
                        _progress.SelectQuickBuy(skill.Value);
                }
                e.Use();
            }
            // Wheel events in the tree are consumed so other controls do not scroll as well.
            if (e.type == EventType.ScrollWheel) e.Use();
            // A left or middle press starts a possible click or drag and remembers the start point
            // and the skill under it.
            if (e.type == EventType.MouseDown &&
                (e.button == 0 || e.button == 2))
            {
                _treePointerDown = true;
                _treeDragging = false;
                _treePointerButton = e.button;
                _treeDragStart = _treeLastMouse = e.mousePosition;
                _pressedSkill = SkillAt(e.mousePosition);
                e.Use();
            }
            if (e.type == EventType.MouseDrag && _treePointerDown)
            {
                // Movement over 5 px from the start turns the press into a drag. From then on the
                // selection, hover and tooltip stay cleared for the rest of the press.
                if (Vector2.Distance(_treeDragStart, e.mousePosition) > 5f)
                    _treeDragging = true;
                if (_treeDragging)
                {
                    _hoveredSkill = _selectedSkill = null;
                    _skillTooltipRect = default;
                }
                _treeLastMouse = e.mousePosition;
                e.Use();
            }
            // rawType still reports MouseUp after IMGUI has turned the event into Ignore, so a
            // release outside the clipped area still ends the press. Only the button that started
            // the press ends it.
            if (e.rawType == EventType.MouseUp &&
                _treePointerDown &&
                e.button == _treePointerButton)
            {
                // Learning needs a left-button click with no drag, a release within 5 px of the
                // press, and the same skill under the cursor on release as on press.
                if (!_treeDragging && _treePointerButton == 0 &&
                    _pressedSkill != null &&
                    Vector2.Distance(_treeDragStart,
                        e.mousePosition) <= 5f)
                {
                    SkillId? skill = SkillAt(e.mousePosition);
                    if (skill == _pressedSkill)
                        TryLearnSelectedSkill(_pressedSkill.Value);
                }
                _treePointerDown = _treeDragging = false;
                _pressedSkill = null;
                e.Use();
            }
        }

        /// <summary>
        /// Does nothing in the final-build view or for a skill already learned. A successful learn
        /// plays a click. A failed one records a timed denial for the skill and plays an error
        /// sound.
        /// </summary>
        private void TryLearnSelectedSkill(SkillId id)
        {
            if (_finalBuildTreeOpen) return;
            if (_progress.HasSkill(id)) return;
            if (_progress.TryLearnSkill(id))
            {
                MenuAudio.Click();
            }
            else
            {
                _skillDeniedUntil[id] =
                    Time.unscaledTime + RejectionFeedbackDuration;
                MenuAudio.Error();
            }
        }

        /// <summary>
        /// Horizontal limit: half the layout width, times the width scale, plus a 400 px margin,
        /// all times the zoom. A width of 2000 at width scale 1 and zoom 1.5 gives ±2100. Vertical
        /// limit: at least 1200, or the farthest node's |y| plus 400, times the zoom.
        /// </summary>
        private void ClampTreePan()
        {
            float limitX = (
                SkillTreeLayout.For(_progress.SkillTree).TotalWidth * .5f
                * _treeWidthScale + 400f) * _treeZoom;
            float limitY = 1200f;
            foreach (SkillDefinition skill in
                _progress.SkillTree.All)
                limitY = Mathf.Max(limitY,
                    Mathf.Abs(SkillTreeLayout.For(_progress.SkillTree)
                        .Position(skill.Id).y) + 400f);
            _treePan.x = Mathf.Clamp(_treePan.x, -limitX, limitX);
            _treePan.y = Mathf.Clamp(_treePan.y, -limitY * _treeZoom,
                limitY * _treeZoom);
        }
        #endregion
        #endregion
        /// <summary>
        /// Draws a segment as a filled rect rotated about its start point. The rect runs along the
        /// local x axis for the segment's length and is centred on it by offsetting y by half the
        /// thickness. It draws only during Repaint and when the segment's bounds touch the screen.
        /// </summary>
        private static void SkillLink(Vector2 from, Vector2 to,
            Color color, float thickness)
        {
            if (UnityEngine.Event.current.type != EventType.Repaint ||
                !SkillLinkOnScreen(from, to, thickness)) return;
            // The incoming matrix is composed with the rotation rather than replaced, so any
            // scaling already applied still affects the link. The matrix is restored afterwards.
            Matrix4x4 matrix = GUI.matrix;
            Vector2 vector = to - from;
            GUI.matrix = matrix * Matrix4x4.TRS(from,
                Quaternion.Euler(0f, 0f,
                    Mathf.Atan2(vector.y, vector.x) * Mathf.Rad2Deg),
                Vector3.one);
            VaultUI.Fill(new Rect(0f, -thickness / 2f, vector.magnitude,
                thickness), color, thickness / 2f);
            GUI.matrix = matrix;
        }

        /// <summary>
        /// Bounding-box test against the screen with the thickness as padding. A diagonal segment
        /// can pass this test and still lie fully off screen.
        /// </summary>
        private static bool SkillLinkOnScreen(Vector2 from, Vector2 to,
            float padding) =>
            Mathf.Max(from.x, to.x) >= -padding &&
            Mathf.Min(from.x, to.x) <= _uiWidth + padding &&
            Mathf.Max(from.y, to.y) >= -padding &&
            Mathf.Min(from.y, to.y) <= _uiHeight + padding;

        /// <summary>
        /// A tree that is not the vault forces focus onto the surrounding chrome. The stats and
        /// icon-credits overlays block navigation. Moving the mouse by at least 2 px (squared delta
        /// 4 or more) hands focus back to the tree.
        /// </summary>
        private void HandleSkillNavigation()
        {
            if (_progress != null && !_progress.SkillTree.IsVault)
            {
                _treeChromeFocus = true;
                return;
            }
            if (_proficiencyStatsOpen) return;
            if (_iconCreditsOpen) return;
            if (GameInput.Pressed("MenuFocus"))
                _treeChromeFocus = !_treeChromeFocus;
            if (GameInput.Pressed("TreeFocus"))
                _treeChromeFocus = false;
            if (!GameInput.UsesController && Mouse.current != null &&
                Mouse.current.delta.ReadValue().sqrMagnitude >= 4f)
                _treeChromeFocus = false;
            if (_treeChromeFocus) return;
            if (GameInput.Pressed("ResetTree"))
            {
                ResetSkillView();
                FitProficiencyView();
                return;
            }
            // With a controller there is always a selection, defaulting to the root of branch 0.
            if (GameInput.UsesController)
            {
                _hoveredSkill = null;
                SkillId id = _selectedSkill ?? SkillCatalog.RootId(0);
                _selectedSkill = id;
                _treeNavigationSelection = true;
            }
            if (GameInput.Pressed("Submit") &&
                _selectedSkill != null)
                TryLearnSelectedSkill(_selectedSkill.Value);
            // Mouse-triggered Pin is excluded here because HandleTreePointer already handles it
            // with the skill under the cursor.
            if (GameInput.Pressed("Pin") &&
                !GameInput.PerformedWithMouse("Pin") &&
                _selectedSkill != null && !_finalBuildTreeOpen)
                _progress.SelectQuickBuy(_selectedSkill.Value);
            if (GameInput.Pressed("Prerequisite") &&
                _selectedSkill != null)
            {
                SkillId? prerequisite =
                    _progress.MissingPrerequisite(
                        _selectedSkill.Value);
                if (prerequisite != null)
                    InspectTreePrerequisite(prerequisite.Value);
            }
            Vector2 input = GameInput.NavigationPulse;
            if (input == Vector2.zero) return;
            // With nothing selected, the search starts from the layout origin.
            Vector2 from = _selectedSkill == null
                ? Vector2.zero
                : TreeLayoutPosition(_selectedSkill.Value);
            float best = float.MaxValue;
            SkillId? next = _selectedSkill;
            foreach (SkillDefinition skill in
                _progress.SkillTree.All)
            {
                Vector2 delta =
                    TreeLayoutPosition(skill.Id) - from;
                // Only nodes at least 1 unit ahead along the input direction are considered, which
                // also drops the current node because its delta is zero.
                if (Vector2.Dot(delta, input) < 1f) continue;
                // Score is the distance plus twice the sideways offset, which favours nodes
                // straight ahead. With input (1,0), a node at delta (100,0) scores 100 and one at
                // (60,50) scores about 78 + 100 = 178, so the first one wins.
                float score = delta.magnitude +
                    Mathf.Abs(delta.x * input.y -
                        delta.y * input.x) * 2f;
                if (score < best)
                {
                    best = score;
                    next = skill.Id;
                }
            }
            // The hover sound plays only when the selection actually changes.
            if (next != null && next != _selectedSkill)
                MenuAudio.HoverSound();
            _selectedSkill = next;
            // The tooltip, its bridge and its anchor are reset so the next DrawSkillDetails places
            // the tooltip beside the newly selected node.
            _hoveredSkill = null;
            _skillTooltipRect = default;
            _skillTooltipBridge = default;
            _treeNavigationSelection = true;
            _treeTooltipAnchored = false;
        }
    }
}
