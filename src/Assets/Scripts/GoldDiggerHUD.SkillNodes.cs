/*
 * Draws the skill-tree part of the HUD with Unity's immediate-mode GUI: trial-build buttons, the
 * fitting of the tree into its viewport, the vault start marker, each skill node with state tints
 * and a learn animation, and an icon credits panel. Applying a build resets the view and calls
 * FitProficiencyView, which sets zoom, width scale, pan and per-node clearance, then records the
 * tree and viewport size the fit belongs to. Node drawing reads that fitted state through
 * SkillScreenPosition and the _skillLabels cache. Icons come from a per-skill cache tied to the
 * current tree id; in play mode a cache miss starts a coroutine that loads textures asynchronously
 * in batches of 24 instead of loading during the draw.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        /// <summary>
        /// Lays out two button rows to the right of a fixed label column; in the first row, indices
        /// 0–2 become tool trials and 3–4 become hybrid trials, where index 4 asks for the
        /// late-power variant.
        /// </summary>
        void DrawToolTrials()
        {
            float left = 12f, labelWidth = 112f, gap = 8f;
            // Five equal columns share what is left after 12px margins on both sides, the label
            // column and four gaps; with _uiWidth 900 each is (900 - 24 - 112 - 32) / 5 = 146.4px.
            float width = (_uiWidth - 24f - labelWidth - gap * 4f) / 5f;
            // Trials are offered only with an empty bag, meaning both carried and reserved coins
            // are zero; otherwise the label changes to a prompt and both rows are disabled.
            bool testable = _progress.CarriedCoins == 0 &&
                            _progress.ReservedCarryCoins == 0;
            GUI.Label(new Rect(left, 100f, labelWidth, 28f),
                testable ? "Test builds" : "Empty bag first", VaultUI.Small);
            GUI.Label(new Rect(left, 140f, labelWidth, 28f), "Late builds", VaultUI.Small);
            // ANDing with the saved value keeps an already disabled surrounding GUI disabled, and
            // restoring it at the end stops later controls from inheriting the greyed state.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && testable;
            string[] names = { "Hands", "Shovel", "Magnet", "Hybrid", "Late power" };
            for (int i = 0; i < names.Length; i++)
            {
                var rect = new Rect(left + labelWidth + i * (width + gap), 94f, width, 32f);
                if (BrowserButton(rect, names[i]))
                {
                    // The cast requires ToolId values 0–2 to be in the same order as the first
                    // three names.
                    bool applied = i < 3
                        ? _progress.TryApplyToolTrial((ToolId)i)
                        : _progress.TryApplyHybridTrial(i == 4);
                    // The view is reset and refitted only when the manager reports the build was
                    // applied, so a rejected click leaves the camera where it is.
                    if (applied)
                    {
                        ResetSkillView();
                        FitProficiencyView();
                    }
                }
            }
            for (int i = 0; i < GameProgressManager.LateTestingBuildNames.Length; i++)
            {
                var rect = new Rect(left + labelWidth + i * (width + gap), 134f, width, 32f);
                // Short-circuiting means the build is attempted only on a click, and the cast
                // requires LateTestingBuildNames to be in LateTestingBuild enum order.
                if (BrowserButton(rect, GameProgressManager.LateTestingBuildNames[i]) &&
                    _progress.TryApplyLateTestingBuild((LateTestingBuild)i))
                {
                    ResetSkillView();
                    FitProficiencyView();
                }
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Fits the whole tree into TreeViewport, then derives per-node clearance from the new
        /// screen positions, so the zoom and pan must be set before the clearance loop runs.
        /// </summary>
        void FitProficiencyView()
        {
            // Frame the generated tree's layout bounds.
            var bounds = new Bounds(SkillTreeLayout.VaultPosition, Vector3.zero);
            // The bounds start at the vault position with zero size, so the vault is always inside
            // the framed area even if every node lies to one side of it.
            foreach (SkillDefinition skill in _progress.SkillTree.All)
                bounds.Encapsulate(SkillTreeLayout.For(_progress.SkillTree).Position(skill.Id));
            // Keep the full layout width in view, with headroom above the tree.
            bounds.Encapsulate(new Vector3(
                -SkillTreeLayout.For(_progress.SkillTree).TotalWidth * 0.5f,
                bounds.min.y, 0f));
            bounds.Encapsulate(new Vector3(
                SkillTreeLayout.For(_progress.SkillTree).TotalWidth * 0.5f,
                bounds.max.y + 100f, 0f));
            // Zoom is the smaller of the width and height ratios, with each extent floored at 400
            // so a tiny tree is not magnified past that size, then clamped to 0.1–1; a 2000×800
            // tree in an 824×444 viewport gives min(800/2000, 400/800) = 0.4.
            _treeZoom = Mathf.Clamp(Mathf.Min(
                (TreeViewport.width - 24f) /
                Mathf.Max(400f, bounds.size.x),
                (TreeViewport.height - 44f) /
                Mathf.Max(400f,
                    bounds.size.y)), 0.1f, 1f);
            // Extend the normal zoom by width alone.
            _treeWidthScale = Mathf.Max(
                1f,
                (TreeViewport.width - 24f) /
                    (bounds.size.x * _treeZoom));
            // When height limits the zoom, the width scale stretches horizontally to fill the
            // width; a 1000×800 tree in the viewport above zooms to 0.5 and scales width by
            // 800/500 = 1.6. Pan then moves the scaled bounds center to the origin.
            _treePan = -(Vector2)bounds.center * _treeZoom;
            // For each node, clearance is its distance to the nearest node on the same branch,
            // times 0.88, split by weight; at distance 50 with weights 2 and 1 the heavier node
            // gets 50 × 0.88 × 2/3 ≈ 29.3. A node alone on its branch keeps float.MaxValue.
            _treeClearance.Clear();
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                float clearance = float.MaxValue;
                foreach (SkillDefinition neighbour in _progress.SkillTree.All)
                    if (skill.Id != neighbour.Id && skill.Branch == neighbour.Branch)
                        clearance = Mathf.Min(clearance,
                            Vector2.Distance(SkillScreenPosition(skill.Id),
                                SkillScreenPosition(neighbour.Id)) *
                            0.88f *
                            SkillTreeLayout.NodeWeight(skill) /
                            (SkillTreeLayout.NodeWeight(skill) +
                                SkillTreeLayout.NodeWeight(neighbour)));
                _treeClearance[skill.Id] = clearance;
            }
            // These fields record the tree and viewport size the fit was made for. Cleared label
            // rects mean DrawSkillNode draws no names until _skillLabels is filled again.
            _treeFitted = true;
            _treeFitSize = TreeViewport.size;
            _treeFitTree = _progress.SkillTree;
            _treeColumnTree = null;
            _skillLabels.Clear();
            _skillTooltipRect = default;
        }

        /// <summary>
        /// The prompt icon takes a fixed 36×34 box, and the label starts 42px in and uses the rest
        /// of the rect.
        /// </summary>
        static void DrawTreeInput(Rect rect, string key, string label)
        {
            InputPrompts.Draw(new Rect(rect.x, rect.y, 36f, 34f), key);
            GUI.Label(new Rect(rect.x + 42f, rect.y, rect.width - 42f, rect.height),
                label, VaultUI.Small);
        }

        /// <summary>
        /// The radius grows sublinearly with zoom and stays between 13 and 18; at zoom 0.25 it is
        /// 44 × 0.33 ≈ 14.5, at zoom 1 it clamps from 44 to 18, and at zoom 0.1 it clamps up to 13.
        /// </summary>
        float StartingVaultRadius => Mathf.Clamp(
            44f * Mathf.Pow(_treeZoom, 0.8f),
            13f,
            18f);

        // Drawn from live primitives every repaint; nothing is rasterized.
        void DrawStartingVault(Vector2 center)
        {
            // Layout and input events draw nothing, so each layer is painted only once per frame.
            if (Event.current.type != EventType.Repaint) return;
            float radius = StartingVaultRadius;
            // The marker is built from concentric layers: an ink outline 3px beyond the radius, a
            // brass ring, a paper face inset by 2px, and a gold hub at 48% of the radius with an
            // ink center inset by 2px.
            VaultUI.Fill(new Rect(center.x - radius - 3f, center.y - radius - 3f,
                radius * 2f + 6f, radius * 2f + 6f), BrowserInk, 5f);
            VaultUI.Fill(new Rect(center.x - radius, center.y - radius,
                radius * 2f, radius * 2f), BrowserBrass, 3f);
            VaultUI.Fill(new Rect(center.x - radius + 2f, center.y - radius + 2f,
                radius * 2f - 4f, radius * 2f - 4f), BrowserPaper, 2f);
            float hubRadius = radius * 0.48f;
            VaultUI.Fill(new Rect(center.x - hubRadius, center.y - hubRadius,
                hubRadius * 2f, hubRadius * 2f), VaultTheme.GoldLight, hubRadius);
            VaultUI.Fill(new Rect(center.x - hubRadius + 2f, center.y - hubRadius + 2f,
                hubRadius * 2f - 4f, hubRadius * 2f - 4f), BrowserInk, hubRadius);
            // Three spokes keep the Start readable.
            for (int index = 0; index < 3; index++)
            {
                // Angles start at -90°, which points up because GUI y grows downward, and step
                // 120°, so the spokes point up, lower right and lower left.
                float angle = index * Mathf.PI * 2f / 3f - Mathf.PI * 0.5f;
                SkillLink(center, center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) *
                    (hubRadius - 1f), VaultTheme.GoldLight, 2f);
            }
            // Two gold bars, 4px wide and 40% of the radius tall, sit on the left rim above and
            // below the center.
            VaultUI.Fill(new Rect(center.x - radius - 1f, center.y - radius * 0.65f,
                4f, radius * 0.4f), VaultTheme.GoldLight, 1f);
            VaultUI.Fill(new Rect(center.x - radius - 1f, center.y + radius * 0.25f,
                4f, radius * 0.4f), VaultTheme.GoldLight, 1f);
        }

        // Nodes are tinted by availability; a freshly learned node plays a
        // one-shot entry ignition, and labels are drawn from cached rects.
        void DrawSkillNode(SkillDefinition skill)
        {
            // The screen position depends on the zoom and pan set by FitProficiencyView, so the
            // node is placed wrong until a fit has run.
            Vector2 position = SkillScreenPosition(skill.Id);
            // Broad cull.
            float cullMargin = 100f;
            // The test uses only the center, so a node is skipped entirely, including its label
            // and learn animation, once its center is more than 100px outside the UI area.
            if (position.x < -cullMargin || position.y < -cullMargin ||
                position.x > _uiWidth + cullMargin || position.y > _uiHeight + cullMargin) return;
            _progress.IsSkillDiscovered(skill.Id);
            float radius = TreeNodeRadius(skill);

            bool learned = _progress.HasSkill(skill.Id);
            bool hovered = _selectedSkill == skill.Id || _hoveredSkill == skill.Id;
            var state = _progress.GetSkillAvailability(skill.Id);
            bool affordable = state == SkillAvailability.Affordable;
            bool parentMet = !skill.Parent.HasValue || _progress.HasSkill(skill.Parent.Value);
            // Shortfall applies only to unlearned nodes whose parent is learned or absent and for
            // which SkillResourceShortfall returns something.
            bool shortfall = !learned && parentMet && SkillResourceShortfall(skill) != null;
            bool requirement = IsHoveredRequirement(skill.Id);
            // Rejections are understandably scoped to one node; the one QoL aura
            // communicates that the whole line is an ordered requirement.
            bool qolChain = skill.Type == SkillType.QoL;

            _skillDeniedUntil.TryGetValue(skill.Id, out float denied);
            // A missing deny entry reads as 0, which clamps shake to 0. Otherwise shake falls from
            // 1 to 0 over RejectionFeedbackDuration, and the offset makes three decaying
            // oscillations of up to 2px; at shake 0.75 it is sin(1.5π) × 2 × 0.75 = -1.5px.
            float shake = learned ? 0f : Mathf.Clamp01((denied - Time.unscaledTime) / RejectionFeedbackDuration);
            float shakeOffset = Mathf.Sin((1f - shake) * Mathf.PI * 6f) * 2f * shake;
            position.x += shakeOffset;
            bool blocked = skill.Excludes.HasValue && _progress.HasSkill(skill.Excludes.Value);
            // Nodes that are not animating get popTime 10, which fails every animation test below.
            // Pop eases in over 0.3 s, and firing is true only for a learned node during that
            // window.
            float popTime = _animatedSkill == skill.Id ? Time.realtimeSinceStartup - _skillLearnedAt : 10f;
            float pop = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(popTime / 0.3f));
            bool firing = learned && pop < 1f;
            // For 1.1 s after learning, a bloom grows 38px per second as its alpha fades from
            // 0.32, the radius bulges up to 8px at 0.325 s, and ten sparks 36° apart move out at
            // 48px per second. The enlarged radius is also used by the frame, icon and lock drawn
            // later.
            if (popTime < 1.1f)
            {
                float ignite = Mathf.Clamp01(popTime / 0.65f);
                float flare = 1f - popTime / 1.1f;
                float bloom = radius + popTime * 38f;
                VaultUI.Fill(new Rect(position.x - bloom, position.y - bloom,
                    bloom * 2f, bloom * 2f),
                    new Color(0.96f, 0.72f, 0.29f, flare * 0.32f), bloom);
                radius += Mathf.Sin(ignite * Mathf.PI) * 8f;
                for (int spark = 0; spark < 10; spark++)
                {
                    float angle = spark * Mathf.PI / 5f;
                    Vector2 edge = position + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) *
                        (radius + popTime * 48f);
                    VaultUI.Fill(new Rect(edge.x - 2f, edge.y - 2f, 4f, 4f),
                        new Color(1f, 0.82f, 0.42f, 1f - popTime / 1.1f), 2f);
                }
            }
            // The HasValue check is needed because comparing two null nullables gives true, which
            // would make every root look like a revealed child. A child of the node just learned
            // fades in from 0.25 to full alpha over 0.5 s through GUI.color.
            bool parentReveal = skill.Parent == _animatedSkill && _animatedSkill.HasValue;
            float connectionReveal = parentReveal ? Time.realtimeSinceStartup - _skillLearnedAt : 10f;
            Color previousColor = GUI.color;
            if (connectionReveal < 0.5f)
                GUI.color = new Color(1f, 1f, 1f, Mathf.Lerp(0.25f, 1f,
                    connectionReveal / 0.5f));
            // The aura color is chosen in order: requirement, then QoL, then mint. Hover raises
            // its alpha from 0.14 to 0.22.
            if (hovered || affordable || requirement || qolChain)
            {
                Color aura = requirement ? VaultTheme.Requirement :
                    qolChain ? VaultTheme.GoldLight : VaultUI.Mint;
                aura.a = hovered ? 0.22f : 0.14f;
                VaultUI.Fill(new Rect(position.x - radius - 6f, position.y - radius - 6f,
                    radius * 2f + 12f, radius * 2f + 12f), aura, radius + 6f);
            }
            Color accent = BranchAccent(skill);
            Color milestoneTint = MilestoneTint(skill.IsKeystone, skill.IsMilestone, accent);
            // After this base choice, the later steps override in order, so the last one that
            // applies wins: locked dims toward ink, shortfall turns it red, affordable turns it
            // mint, requirement uses the requirement color, shake blends toward red, and firing
            // flashes from white to gold as pop rises.
            Color fill = learned ? BrowserBrass :
                affordable ? Color.Lerp(VaultUI.Cream, Color.white, 0.2f) :
                skill.Type == SkillType.QoL ? QolNodePresentation.ReadyFill(state) :
                skill.IsMilestone ? Color.Lerp(BrowserPaper, milestoneTint, 0.8f) :
                    Color.Lerp(BrowserPaper, accent, 0.7f);
            if (state == SkillAvailability.Locked)
                fill = Color.Lerp(BrowserInk, fill, hovered || requirement || qolChain ? 0.65f : 0.32f);
            if (shortfall)
                fill = Color.Lerp(BrowserInk, VaultTheme.Danger, 0.72f);
            if (affordable)
                fill = VaultUI.Mint;
            if (requirement)
                fill = VaultTheme.Requirement;
            fill = Color.Lerp(fill, new Color(0.88f, 0.28f, 0.18f), shake);
            if (firing)
                fill = Color.Lerp(VaultTheme.GoldLight, Color.white, 1f - pop);
            bool chuteOverdrive = skill.Id == SkillCatalog.ChuteOverdrive;
            // While the ChuteOverdrive node is firing, its rim blends from white toward gold, but
            // the call below passes plain white instead, so only the other branches of this choice
            // reach the frame.
            Color rim = chuteOverdrive && firing ? Color.Lerp(Color.white, VaultTheme.GoldLight, pop) :
                learned ? Color.Lerp(BrowserInk, BrowserBrass, 0.22f) :
                affordable ? Color.Lerp(VaultTheme.Navigation, VaultUI.Cream, 0.06f) :
                qolChain ? QolNodePresentation.ReadyBorder(state) : VaultTheme.Navigation;
            // Shake darkens the fill once more here, and affordable nodes get a thicker 3.7px
            // border.
            DrawSkillFrame(position, radius,
                chuteOverdrive && firing ? Color.white : rim,
                Color.Lerp(fill, new Color(0.38f, 0.1f, 0.07f), shake), skill,
                affordable ? 3.7f : 3f);
            // The pinned skill gets a centered 96px label 24px above its top edge.
            if (_progress.PinnedSkill == skill.Id)
            {
                _skillStateStyle.normal.textColor = VaultTheme.GoldLight;
                GUI.Label(new Rect(position.x - 48f, position.y - radius - 24f, 96f, 22f),
                    "QUICK BUY", _skillStateStyle);
            }

            // Icons are drawn only at radius 7 or more; smaller nodes show a plain dot, and only
            // when they are learned or milestones.
            if (radius >= 7f)
                DrawProficiencyIcon(new Rect(position.x - radius * 0.65f, position.y - radius * 0.65f,
                    radius * 1.3f, radius * 1.3f), skill.Id,
                    learned ? VaultTheme.GoldLight :
                    requirement ? VaultTheme.Requirement :
                    shortfall ? Color.Lerp(VaultUI.Muted, VaultTheme.Danger, 0.4f) :
                    state == SkillAvailability.Locked ? Color.Lerp(BrowserInk, VaultUI.Muted, hovered ? 0.8f : 0.55f) :
                    VaultUI.Cream);
            else if (learned || skill.IsMilestone)
                VaultUI.Fill(new Rect(position.x - radius * 0.4f, position.y - radius * 0.4f,
                    radius * 0.8f, radius * 0.8f),
                    learned ? BrowserBrass : accent, radius);

            // The padlock sits at the lower right of the node, and its size is 70% of the radius
            // clamped to 9–16; radius 10 gives 9, and radius 30 gives 16.
            if (state == SkillAvailability.Locked && (hovered || requirement || qolChain))
            {
                float lockSize = Mathf.Clamp(radius * 0.7f, 9f, 16f);
                Vector2 lockCorner = new Vector2(position.x + radius * 0.6f, position.y + radius * 0.55f);
                VaultUI.Fill(new Rect(lockCorner.x - 2f, lockCorner.y - lockSize * 0.5f - 2f,
                    lockSize + 4f, lockSize * 1.5f + 4f), BrowserInk, lockSize * 0.3f);
                VaultUI.Fill(new Rect(lockCorner.x + lockSize * 0.2f, lockCorner.y - lockSize * 0.45f,
                    lockSize * 0.6f, lockSize * 0.7f), VaultUI.Cream, lockSize * 0.25f);
                VaultUI.Fill(new Rect(lockCorner.x + lockSize * 0.34f, lockCorner.y - lockSize * 0.24f,
                    lockSize * 0.32f, lockSize * 0.5f), BrowserInk, lockSize * 0.15f);
                VaultUI.Fill(new Rect(lockCorner.x, lockCorner.y, lockSize, lockSize * 0.7f),
                    VaultUI.Cream, 2f);
                VaultUI.Fill(new Rect(lockCorner.x + lockSize * 0.44f, lockCorner.y + lockSize * 0.2f,
                    lockSize * 0.12f, lockSize * 0.24f), BrowserInk, 1f);
            }

            // The cached label rect is shifted by the same offset as the node, so the name shakes
            // with it.
            if (_skillLabels.TryGetValue(skill.Id, out var labelRect))
            {
                labelRect.x += shakeOffset;
                _skillNameStyle.normal.textColor = learned ? VaultTheme.GoldLight : VaultUI.Cream;
                VaultUI.Fill(labelRect, new Color(0.025f, 0.034f, 0.07f), 3f);
                GUI.Label(labelRect, SkillText.DisplayName(skill), _skillNameStyle);
            }
            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws an optional drop shadow when the radius is 10 or more, then a rim square, then the
        /// fill inset by borderWidth. A corner radius equal to gemRadius makes a circle, and
        /// milestones use 6px corners. Keystones shrink to 80% and rotate 45° about the center, so
        /// their diagonal is about 0.8 × √2 ≈ 1.13 radii. GUI.matrix is restored afterwards so
        /// later draws are not rotated.
        /// </summary>
        static void DrawSkillFrame(Vector2 center, float radius, Color rim, Color fill, SkillDefinition skill, float borderWidth = 3f)
        {
            if (Event.current.type != EventType.Repaint)
                return;
            Matrix4x4 previousMatrix = GUI.matrix;
            float gemRadius = skill.IsKeystone ? radius * 0.8f : radius;
            // Rotation sets keystones apart; milestones get rounded corners.
            if (skill.IsKeystone)
                GUI.matrix = previousMatrix *
                    Matrix4x4.TRS(center, Quaternion.Euler(0f, 0f, 45f), Vector3.one) *
                    Matrix4x4.Translate(-center);
            float cornerRadius = skill.IsMilestone ? 6f : gemRadius;
            // The shadow extends 2px on each side, 1px above and 3px below, which gives a slight
            // downward offset.
            if (radius >= 10f)
                VaultUI.Fill(new Rect(center.x - gemRadius - 2f,
                    center.y - gemRadius - 1f,
                    gemRadius * 2f + 4f,
                    gemRadius * 2f + 4f),
                    VaultTheme.Ink, cornerRadius + 2f);
            VaultUI.Fill(new Rect(center.x - gemRadius, center.y - gemRadius,
                gemRadius * 2f, gemRadius * 2f), rim, cornerRadius);
            VaultUI.Fill(new Rect(center.x - gemRadius + borderWidth, center.y - gemRadius + borderWidth,
                (gemRadius - borderWidth) * 2f, (gemRadius - borderWidth) * 2f), fill, cornerRadius);
            GUI.matrix = previousMatrix;
        }

        // Cached per skill.
        void DrawProficiencyIcon(Rect rect, SkillId id, Color tint)
        {
            // This runs before the lookup so that entries cached for a previous tree are never
            // returned.
            EnsureProficiencyArtTree();
            // Try the exact asset first, then the node's source art.
            if (!_proficiencyIcons.TryGetValue(id, out var icon))
            {
                // In play mode a miss draws nothing this frame and starts the batched warmup.
                // Outside play mode the exact id and then the SourceId are loaded at once, and the
                // result is cached even when null so missing art is not looked up again.
                if (Application.isPlaying)
                {
                    BeginProficiencyIconWarmup();
                    return;
                }
                string folder = _progress != null && _progress.UsesLegacySkillTree ?
                    "ProficiencyIconsV10/" : "ProficiencyIcons/";
                icon = Resources.Load<Texture2D>(folder + (int)id);
                if (icon == null)
                    icon = Resources.Load<Texture2D>(folder + (int)(_progress.SkillTree.Get(id)?.SourceId ?? id));
                _proficiencyIcons[id] = icon;
            }
            if (icon == null)
            {
                // Proficiency art has no procedural fallback.
                return;
            }
            Color previousColor = GUI.color;
            // Only the tint's RGB is used; the current GUI alpha is kept so the parent-reveal fade
            // also applies to the icon.
            GUI.color = new Color(tint.r, tint.g, tint.b, previousColor.a);
            GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
            GUI.color = previousColor;
        }

        void EnsureProficiencyArtTree()
        {
            // When the tree id changes, any running warmup is stopped and every cached icon is
            // dropped, because ids index art that is specific to each tree.
            if (_progress == null || _proficiencyArtTree == _progress.SkillTree.Id) return;
            if (_proficiencyIconWarmup != null) StopCoroutine(_proficiencyIconWarmup);
            _proficiencyIconWarmup = null;
            _proficiencyIcons.Clear();
            _chuteOverdriveIcon = null;
            _proficiencyArtTree = _progress.SkillTree.Id;
        }

        void BeginProficiencyIconWarmup()
        {
            EnsureProficiencyArtTree();
            // A warmup starts only in play mode on an active component, when none is running and
            // the cache holds fewer entries than the tree has skills.
            if (_progress == null || !Application.isPlaying || !isActiveAndEnabled ||
                _proficiencyIconWarmup != null ||
                _proficiencyIcons.Count >= _progress.SkillTree.All.Length) return;
            _proficiencyIconWarmup = StartCoroutine(WarmProficiencyTreeArt());
        }

        System.Collections.IEnumerator WarmProficiencyTreeArt()
        {
            // Move reads off the launch frame; late readiness is deliberate.
            yield return null;
            var cardRequest = Resources.LoadAsync<Texture2D>("UI/VaultComic/UpgradeCard");
            // Load the generic input prompts alongside the card texture.
            string[] genericPassivePrompts = { "mouse_left", "arrows", "mouse_right" };
            // These arrays run parallel to the prompt names; a prompt that is already cached
            // leaves a null request, which both the wait loop and the caching loop skip.
            var promptRequests = new ResourceRequest[genericPassivePrompts.Length];
            var promptPaths = new string[genericPassivePrompts.Length];
            for (int promptIndex = 0; promptIndex < genericPassivePrompts.Length; promptIndex++)
            {
                if (InputPrompts.IsCached(genericPassivePrompts[promptIndex])) continue;
                promptPaths[promptIndex] = InputPrompts.ResourcePath(genericPassivePrompts[promptIndex]);
                if (promptPaths[promptIndex] != null)
                    promptRequests[promptIndex] = Resources.LoadAsync<Texture2D>(promptPaths[promptIndex]);
            }
            yield return null;
            bool chromePending;
            // Polls once per frame until the card and every prompt load that was started are done.
            do
            {
                chromePending = !cardRequest.isDone;
                for (int promptIndex = 0; promptIndex < promptRequests.Length; promptIndex++)
                    chromePending |= promptRequests[promptIndex] != null &&
                        !promptRequests[promptIndex].isDone;
                if (chromePending) yield return null;
            } while (chromePending);
            _browserCardTexture = cardRequest.asset as Texture2D;
            // The texture is set on the card style only if that style already exists.
            if (_browserCard != null) _browserCard.normal.background = _browserCardTexture;
            for (int promptIndex = 0; promptIndex < promptRequests.Length; promptIndex++)
            {
                if (promptRequests[promptIndex] != null)
                    InputPrompts.CachePath(promptPaths[promptIndex],
                        promptRequests[promptIndex].asset as Texture2D);
            }
            // Branch roots are queued first and the HashSet removes duplicates, so root icons
            // arrive in the first batch and no id is requested twice.
            var pending = new System.Collections.Generic.List<SkillId>(_progress.SkillTree.All.Length);
            var candidates = new System.Collections.Generic.HashSet<SkillId>();
            for (int branch = 0; branch < SkillCatalog.BranchNames.Length; branch++)
            {
                SkillId root = SkillCatalog.RootId(branch);
                if (!_proficiencyIcons.ContainsKey(root) && candidates.Add(root))
                    pending.Add(root);
            }
            foreach (SkillDefinition skill in _progress.SkillTree.All)
            {
                if (!_proficiencyIcons.ContainsKey(skill.Id) && candidates.Add(skill.Id))
                    pending.Add(skill.Id);
            }
            int offset = 0;
            while (offset < pending.Count)
            {
                // Batches hold at most 24 ids; 60 pending ids load as 24, 24 and 12, and the final
                // offset step past the end stops the loop.
                int count = Mathf.Min(24,
                    pending.Count - offset);
                var requests = new ResourceRequest[count];
                for (int index = 0; index < count; index++)
                    requests[index] = Resources.LoadAsync<Texture2D>(
                        (_progress != null && _progress.UsesLegacySkillTree
                            ? "ProficiencyIconsV10/" : "ProficiencyIcons/")
                        + (int)pending[offset + index]);
                yield return null;
                bool batchPending;
                do
                {
                    batchPending = false;
                    for (int index = 0; index < count; index++)
                        batchPending |= !requests[index].isDone;
                    if (batchPending) yield return null;
                } while (batchPending);
                var fallbackIds = new System.Collections.Generic.List<SkillId>();
                var fallbackRequests = new System.Collections.Generic.List<ResourceRequest>();
                for (int index = 0; index < count; index++)
                {
                    SkillId id = pending[offset + index];
                    var icon = requests[index].asset as Texture2D;
                    SkillId source = _progress.SkillTree.Get(id)?.SourceId ?? id;
                    // A found icon is stored, and so is null when the skill has no distinct
                    // source; otherwise a second load by source id is queued and waited on before
                    // the next batch starts.
                    if (icon != null || source == id)
                        _proficiencyIcons[id] = icon;
                    else
                    {
                        fallbackIds.Add(id);
                        fallbackRequests.Add(Resources.LoadAsync<Texture2D>(
                            (_progress != null && _progress.UsesLegacySkillTree
                                ? "ProficiencyIconsV10/" : "ProficiencyIcons/")
                            + (int)source));
                    }
                }
                if (fallbackRequests.Count > 0)
                {
                    yield return null;
                    bool fallbackPending;
                    do
                    {
                        fallbackPending = false;
                        for (int index = 0; index < fallbackRequests.Count; index++)
                            fallbackPending |= !fallbackRequests[index].isDone;
                        if (fallbackPending) yield return null;
                    } while (fallbackPending);
                    for (int index = 0; index < fallbackRequests.Count; index++)
                        _proficiencyIcons[fallbackIds[index]] =
                            fallbackRequests[index].asset as Texture2D;
                }
                offset += 24;
            }
            // Clearing the handle lets a later cache miss start a new warmup.
            _proficiencyIconWarmup = null;
        }

        void DrawProficiencyIconCredits()
        {
            // Centers a 560×400 panel. The first two buttons open the icon site and license pages
            // through Application.OpenURL, and Back clears _iconCreditsOpen.
            var rect = new Rect((_uiWidth - 560f) * 0.5f, (_uiHeight - 400f) * 0.5f, 560f, 400f);
            BrowserPanel(rect, BrowserBrass);
            GUI.Label(new Rect(rect.x + 26f, rect.y + 22f, 500f, 40f), "Icon credits", VaultUI.Title);
            GUI.Label(new Rect(rect.x + 26f, rect.y + 86f, rect.width - 52f, 210f),
                "Proficiency and tool icons from Game-icons.net by Pat Example, Sam Example and other contributors.\n\nLicensed under Creative Commons Attribution 3.0. Original white icons are tinted for this interface.",
                VaultUI.Body);
            if (BrowserButton(new Rect(rect.x + 26f, rect.y + 330f, 155f, 42f), "Game-icons.net"))
                Application.OpenURL("https://game-icons.net/");
            if (BrowserButton(new Rect(rect.x + 196f, rect.y + 330f, 144f, 42f), "CC BY 3.0"))
                Application.OpenURL("https://creativecommons.org/licenses/by/3.0/");
            if (BrowserButton(new Rect(rect.x + 356f, rect.y + 330f, 178f, 42f), "Back"))
                _iconCreditsOpen = false;
        }
    }
}
