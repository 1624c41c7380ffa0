/*
 * Draws the inventory locker overlay and the in-game HUD with Unity's immediate-mode GUI, so each
 * method redraws from the partial class's fields on every GUI event. DrawInventory lays out a
 * scaled panel with a grid of cards (DrawInventoryCard), a detail column whose stat text comes
 * from ItemCatalog and the effective tool, and an equip dock. A card press stores _dragItem,
 * _dragStart and _lastClickedItem, and HandleInventoryDrag later uses them to turn a drag into an
 * equip. DrawHud draws the coin total and the equipment dock first, then stacks the interaction
 * prompt and save status upward from the dock by moving _hudMessageBottom. The public setters let
 * other components supply automation state, the shop preview and denied-shortcut feedback.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        /// <summary>
        /// Replaces the caller's GUI.matrix with its own centering and scaling transform for the
        /// whole panel, then restores the saved matrix at the end. Every layout number below is in
        /// unscaled panel units.
        /// </summary>
        private void DrawInventory()
        {
            CollectVisibleItems();
            // Three or fewer visible items use the smaller panel and two card columns; more items
            // use the wider panel and three columns. For example, 3 items give an 840x630 panel
            // with 2 columns.
            bool compact = _visibleItems.Count <= 3;
            float panelWidth = compact ? 840 : 1040, panelHeight = compact ? 630 : 680;
            // The detail column starts 360 units from the right edge, so it starts at x = 480 on
            // the compact panel and at x = 680 on the wide one.
            float rightX = panelWidth - 360;
            Matrix4x4 oldMatrix = GUI.matrix;
            // Resetting to identity lets the dimming overlay cover the real screen in pixels,
            // whatever scaling the caller had set.
            GUI.matrix = Matrix4x4.identity;
            VaultUI.Fill(new Rect(0, 0, Screen.width, Screen.height), VaultTheme.Overlay);
            // The scale fits the panel inside a 16 px margin on each side and is capped at 1.5. At
            // 1920x1080 with the 1040x680 panel, the ratios are 1.815 and 1.541, so the cap gives
            // 1.5; at 1280x720 the height ratio wins at about 1.01.
            float scale = Mathf.Min(1.5f, (Screen.width - 32f) / panelWidth, (Screen.height - 32f) / panelHeight);
            // The translation offsets the scaled panel by half the leftover screen space, which
            // centers it.
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - panelWidth * scale) / 2f, (Screen.height - panelHeight * scale) / 2f), Quaternion.identity, Vector3.one * scale);
            VaultUI.Panel(new Rect(0, 0, panelWidth, panelHeight), true);
            VaultUI.Coin(new Rect(28, 28, 38, 38));
            GUI.Label(new Rect(82, 18, 590, 24), "Your personal locker", VaultUI.Small);
            GUI.Label(new Rect(80, 42, 590, 45), "Your equipment", VaultUI.Title);
            GUI.Label(new Rect(rightX + 24, 24, 150, 24), "BANKED GOLD", VaultUI.Caption);
            GUI.Label(new Rect(rightX + 24, 49, 145, 34), _progress.Money.ToString("N0"), VaultUI.Heading);
            if (VaultUI.ActionButton(new Rect(panelWidth - 158, 30, 130, 42), "Close", _buttonStyle, true, true)) CloseInventory();
            VaultUI.Rule(28, 99, panelWidth - 56);
            // Switching tab clears the scroll, any pending drag and the double-click memory, so a
            // click made under one tab can't complete a drag or double-click under another.
            string[] categories = { "Tools" };
            for (int i = 0; i < categories.Length; i++)
            {
                Rect tab = new Rect(28 + i * 126, 116, 120, 40);
                if (VaultUI.ActionButton(tab, categories[i], _buttonStyle, true, true)) { _inventoryCategory = i; _inventoryScroll = Vector2.zero; _dragItem = null; _dragging = false; _lastClickedItem = null; }
                if (_inventoryCategory == i) VaultUI.Fill(new Rect(tab.x, tab.yMax - 2, tab.width, 2), VaultUI.Gold);
            }
            // Collected again because the tab buttons above may have just changed
            // _inventoryCategory.
            CollectVisibleItems();
            // Keeps the inspected item among the visible ones. It falls back to the first card, or
            // to ClassicShovel when the list is empty, so the detail column always has a catalog
            // entry to show.
            if (!_visibleItems.Exists(i => i.Id == _inspectedItem)) _inspectedItem = _visibleItems.Count > 0 ? _visibleItems[0].Id : ItemId.ClassicShovel;
            GUI.Label(new Rect(28, 166, 610, 25), $"{_visibleItems.Count} OWNED  /  {(_inventoryCategory == 0 ? "DOUBLE-CLICK A TOOL TO EQUIP" : _inventoryCategory == 4 ? "YOUR LITTLE TREASURES" : "BONUSES APPLY AUTOMATICALLY")}", VaultUI.Small);

            Rect listRect = new Rect(28, 203, rightX - 56, panelHeight - 294);
            GUISkin oldSkin = GUI.skin;
            GUI.skin = VaultUI.Theme.ScrollSkin;
            // The content width leaves 20 units beside the cards. Its height is the number of card
            // rows at 150 each, but never less than the view: 7 items in three columns give
            // ceil(7/3) = 3 rows, or 450.
            _inventoryScroll = GUI.BeginScrollView(listRect, _inventoryScroll,
                new Rect(0, 0, listRect.width - 20, Mathf.Max(listRect.height - 2, Mathf.Ceil(_visibleItems.Count / (compact ? 2f : 3f)) * 150)), false, false);
            // Each card goes to column i % cols at a 202-unit pitch and row i / cols at 150 units;
            // in three columns, item 4 lands at (202, 150).
            for (int i = 0; i < _visibleItems.Count; i++)
                DrawInventoryCard(new Rect(i % (compact ? 2 : 3) * 202, i / (compact ? 2 : 3) * 150, 190, 138), _visibleItems[i]);
            GUI.EndScrollView();
            // Restores the skin saved before the list so the scroll skin doesn't leak into the
            // labels and buttons that follow.
            GUI.skin = oldSkin;
            if (_visibleItems.Count == 0)
            {
                GUI.Label(new Rect(48, 280, rightX - 76, 56), _inventoryCategory == 0 ? "Your first tool is waiting." : "Room for your next upgrade.", VaultUI.Heading);
                GUI.Label(new Rect(48, 350, rightX - 76, 100), "Unlock the shovel or magnet in the proficiencies [Q].\nBag, movement and deposit upgrades apply automatically.", VaultUI.Body);
            }
            GUI.Label(new Rect(28, panelHeight - 74, rightX - 56, 48), _inventoryCategory == 0 ? "Click to inspect · Double-click to equip" : "Click to inspect. Passive items cannot be equipped.", VaultUI.Small);

            GUI.Box(new Rect(rightX, 116, 332, panelHeight - 252), GUIContent.none, VaultUI.Theme.PanelStyle);
            ItemDefinition selected = ItemCatalog.Get(_inspectedItem);
            DrawItemIcon(new Rect(rightX + 105, 126, 122, selected.IsPassive ? 88 : 110), selected.Id);
            if (selected.IsPassive) DrawPassiveLabel(new Rect(rightX + 20, 216, 292, 20));
            GUI.Label(new Rect(rightX + 20, 239, 292, 34), VaultUI.Name(selected), VaultUI.Heading);
            // Created lazily on first draw and cached, because VaultUI.Small must already exist
            // when it is copied.
            _inventoryDescriptionStyle ??= new GUIStyle(VaultUI.Small) { fontSize = 15, alignment = TextAnchor.UpperLeft };
            string stats;
            // The first matching case sets the stat text: trinket, carry bonus, utility, passive
            // deposit, special collector pattern, then the standard tool. A passive item with a
            // CarryBonus therefore shows bag text, not deposit text.
            if (selected.IsTrinket) stats = "A keepsake for this run.\nNo stat bonus. Just a very good buddy.";
            else if (selected.CarryBonus > 0) stats = $"+{Mathf.RoundToInt(selected.CarryBonus * _progress.SkillCarryMultiplier):N0} bag capacity\n{(selected.DepositMultiplier > 1f ? selected.DepositMultiplier + "x base deposit speed" : "Stacks with your other bags")}";
            else if (selected.IsUtility) stats = "Passive utility / Always active\nWorks alongside your other equipment";
            else if (selected.IsPassive) stats = $"{selected.DepositMultiplier:0}x base deposit speed\n{(selected.DepositMultiplier >= _progress.ItemDepositMultiplier ? "Best owned bonus · Active" : "Stronger gear already active")}";
            else if (selected.Pattern != CollectorPattern.Standard)
            {
                // Special patterns read the ToolDefinition that _tools reports as effective for
                // this item's tool, and each pattern shows its own wording of strength, radius,
                // reach or interval.
                ToolDefinition tool = _tools.GetEffectiveTool(selected.Tool);
                stats = selected.Pattern switch
                {
                    CollectorPattern.Grenade => $"{tool.strength:N0} trap capacity / {tool.radius:0.#}m radius\nG works with any tool equipped",
                    CollectorPattern.PocketBank => $"Up to {tool.strength:N0} coins/sec directly banked\n{tool.radius:0.#}m radius / Hold F nearby to relocate",
                    CollectorPattern.Prism => $"Up to {tool.strength:N0} coins after four bounces\nExplodes on gold or contact five",
                    CollectorPattern.ChargeMagnet => $"Up to {tool.strength:N0} coins on release\n{tool.interval:0.##}s to fully charge",
                    CollectorPattern.Translocator => $"Up to {tool.strength:N0} directly banked / 2s channel\nMovement interrupts transmission",
                    CollectorPattern.Chain => $"{tool.strength:N0} coins per pulse / 4s field\nTwo clicks to place the endpoints",
                    _ => $"Up to {tool.strength:N0} coins/use / {tool.reach:0.#}m\n{tool.interval:0.##}s between uses",
                };
            }
            else
            {
                ToolDefinition tool = _tools.GetEffectiveTool(selected.Tool);
                // Hold-to-use tools show a rate of strength / interval, for example 3 coins every
                // 0.5 s shows 6 coins/sec. Click tools show strength per click.
                stats = $"{(tool.UsesContinuousInput ? $"{tool.strength / tool.interval:0.#} coins/sec" : $"{tool.strength} coins/click")}    /    {tool.reach:0.#}m reach\n{(tool.UsesContinuousInput ? "Hold" : "Click")} left mouse to collect";
                // The per-stack speed is multiplied by 2000 to give the percentage shown; 0.01 per
                // stack reads as up to +20%.
                if (_progress.FlowStateUnlocked) stats += $"\nGlobal momentum: up to +{Mathf.RoundToInt(_progress.CurrentHandRhythmSpeedPerStack * 2000f)}% tool speed.";
                if (_progress.HeavyStrikeUnlocked) stats += "\nHeavy strikes can trigger with this tool.";
                if (_progress.StaticDischargeUnlocked) stats += "\nChain lightning can trigger with this tool.";
                if (selected.Tool == ToolId.Touch && _progress.TwoHandedTechniqueUnlocked)
                    stats += $"\nHold right mouse on gold, then release in the sweet spot: two-handed grip. {_progress.TwoHandedCoinBudget(tool, 0):N0} coin pull; {_progress.TwoHandedCooldown:0.#}s cooldown; {_progress.TwoHandedFumbleCooldown:0.#}s after a miss. Both cooldowns shorten with purchased pickup speed (up to 33%); Flow speed does not affect them.";
                // Jackhammer and power scoop both use right mouse on the shovel, and only one hint
                // line appears, with Jackhammer taking precedence.
                if (selected.Tool == ToolId.Shovel && _progress.JackhammerUnlocked) stats += "\nHold right mouse: Jackhammer.";
                else if (selected.Tool == ToolId.Shovel && _progress.PowerScoopUnlocked) stats += $"\nHold right mouse {_progress.PowerScoopChargeTime:0.##}s, then release: power scoop.";
                if (selected.Tool == ToolId.Magnet && _progress.MagnetPulseUnlocked) stats += "\nRight mouse: pulse around the point you aim at.";
            }
            // Switching the inspected item resets the detail scroll so a new description opens at
            // its top.
            if (_detailScrollItem != selected.Id) { _detailScrollItem = selected.Id; _inventoryDetailScroll = Vector2.zero; }
            Rect detail = new Rect(rightX + 20, 279, 292, panelHeight - 487);
            // Both heights are measured at the 270-unit content width so the scroll view fits its
            // text exactly. The extra 24 holds the gap and rule between description and stats.
            float descHeight = _inventoryDescriptionStyle.CalcHeight(new GUIContent(selected.Description), 270);
            float statsHeight = _inventoryDescriptionStyle.CalcHeight(new GUIContent(stats), 270);
            GUI.skin = VaultUI.Theme.ScrollSkin;
            _inventoryDetailScroll = GUI.BeginScrollView(detail, _inventoryDetailScroll, new Rect(0, 0, 270, descHeight + statsHeight + 24));
            GUI.Label(new Rect(0, 0, 270, descHeight), selected.Description, _inventoryDescriptionStyle);
            VaultUI.Rule(0, descHeight + 11, 270);
            GUI.Label(new Rect(0, descHeight + 24, 270, statsHeight), stats, _inventoryDescriptionStyle);
            GUI.EndScrollView();
            GUI.skin = oldSkin;

            if (!selected.IsPassive)
            {
                // Disabling GUI makes the button inert once this tool is already equipped, and the
                // same flag switches the caption and style; it is re-enabled right after so later
                // controls stay usable.
                GUI.enabled = _progress.EquippedTool != selected.Tool;
                if (VaultUI.ActionButton(new Rect(rightX + 20, panelHeight - 196, 292, 36), GUI.enabled ? "Equip tool" : "Equipped", GUI.enabled ? VaultUI.Theme.CompactPrimary : _buttonStyle))
                    EquipInventoryItem(selected.Id);
                GUI.enabled = true;
            }
            else GUI.Label(new Rect(rightX + 20, panelHeight - 196, 292, 34), selected.IsTrinket ? "OWNED  /  KEEPSAKE" : "OWNED  /  AUTOMATIC BONUS", VaultUI.Caption);

            Rect dock = new Rect(rightX, panelHeight - 124, 332, 96);
            // The dock panel lights up while an item is held and the pointer is over it, to show
            // where a drop will equip.
            VaultUI.Panel(dock, _dragItem.HasValue && dock.Contains(Event.current.mousePosition));
            GUI.Label(new Rect(rightX + 20, dock.y + 10, 292, 22), "CURRENTLY EQUIPPED", VaultUI.Caption);
            ItemDefinition equippedTool = ItemCatalog.Get(_progress.EquippedTool);
            DrawItemIcon(new Rect(rightX + 20, dock.y + 38, 36, 36), equippedTool.Id);
            GUI.Label(new Rect(rightX + 70, dock.y + 31, 242, 30), VaultUI.Name(equippedTool), VaultUI.Body);
            GUI.Label(new Rect(rightX + 70, dock.y + 60, 242, 26), _dragging ? "Release to equip" : "Drop a tool here to equip", VaultUI.Small);
            // Runs after everything else in the panel so the drag preview is drawn over the other
            // controls, and it uses the dock rect as the drop target.
            HandleInventoryDrag(dock);
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// On these cards, "owned" means currently equipped; passive items never count as equipped
        /// or selected.
        /// </summary>
        private void DrawInventoryCard(Rect rect, ItemDefinition item)
        {
            bool owned = !item.IsPassive && _progress.EquippedTool == item.Tool;
            bool selected = !item.IsPassive && _inspectedItem == item.Id;
            bool hover = rect.Contains(Event.current.mousePosition);
            bool draggable = !item.IsPassive && hover;
            VaultUI.Theme.Selection(rect, owned ? VaultUI.Gold : VaultUI.Cream, selected || owned, draggable);
            DrawItemIcon(new Rect(rect.x + 36, rect.y + 8, 118, item.IsPassive ? 76 : 83), item.Id);
            if (item.IsPassive) DrawPassiveLabel(new Rect(rect.x + 10, rect.y + 86, rect.width - 20, 20));
            GUI.Label(new Rect(rect.x + 10, rect.y + (item.IsPassive ? 109 : 94), rect.width - 20, 25), VaultUI.Name(item), VaultUI.Body);
            if (owned) GUI.Label(new Rect(rect.x + 10, rect.y + 117, rect.width - 20, 18), "EQUIPPED", VaultUI.Caption);
            // A left press on a card always inspects it. A second press with clickCount 2 on the
            // same card equips a non-passive item. Any other press records the card for a later
            // double-click and arms a possible drag.
            if (hover && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                _inspectedItem = item.Id;
                if (!item.IsPassive && Event.current.clickCount == 2 && _lastClickedItem == item.Id)
                {
                    EquipInventoryItem(item.Id);
                    _dragItem = null; _dragging = false; _lastClickedItem = null;
                }
                else
                {
                    _lastClickedItem = item.Id;
                    // The drag start is stored in screen coordinates because GUI.matrix scales
                    // this panel; HandleInventoryDrag compares in the same space, so its 5-pixel
                    // threshold is in real pixels.
                    if (!item.IsPassive) { _dragItem = item.Id; _dragStart = GUIUtility.GUIToScreenPoint(Event.current.mousePosition); _dragging = false; }
                }
                // Consuming the press keeps other controls under the cursor from also reacting to
                // it.
                Event.current.Use();
            }
        }

        private void DrawPassiveLabel(Rect rect)
        {
            // Cached after first creation; it is shared by card and detail-column "PASSIVE"
            // labels.
            _passiveItemStyle ??= new GUIStyle(VaultUI.Small) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold };
            GUI.Label(rect, "PASSIVE", _passiveItemStyle);
        }

        /// <summary>
        /// Only moving more than 5 screen pixels from the press point starts a real drag, and
        /// starting one cancels the pending double-click. Releasing the left button clears the drag
        /// state, and it equips only if a real drag ended inside the slot, so a plain click never
        /// equips from here.
        /// </summary>
        private void HandleInventoryDrag(Rect slot)
        {
            Event e = Event.current;
            if (!_dragItem.HasValue) return;
            if (e.type == EventType.MouseDrag && Vector2.Distance(GUIUtility.GUIToScreenPoint(e.mousePosition), _dragStart) > 5f) { _dragging = true; _lastClickedItem = null; e.Use(); }
            // The preview follows the cursor 14 units down and right so it doesn't hide the drop
            // target under the pointer.
            if (_dragging) { Rect preview = new Rect(e.mousePosition.x + 14, e.mousePosition.y + 14, 72, 72); VaultUI.Panel(preview, true); DrawItemIcon(preview, _dragItem.Value); }
            if (e.rawType == EventType.MouseUp && e.button == 0)
            {
                if (_dragging && slot.Contains(e.mousePosition)) EquipInventoryItem(_dragItem.Value);
                _dragItem = null; _dragging = false; e.Use();
            }
        }

        private void DrawItemIcon(Rect rect, ItemId id) => VaultUI.Icon(rect, id);

        public void SetSalvageAutomation(SalvageAutomation automation)
        {
            // ShowBagPump needs this reference to be non-null before the pump row is shown.
            _salvageAutomation = automation;
        }

        /// <summary>
        /// The tool is cast to ItemId to find its shortcut slot. A tool with no slot gives -1 and
        /// is ignored; otherwise the slot shows rejection feedback until unscaled time passes the
        /// stored deadline.
        /// </summary>
        public void ShowToolUnavailable(ToolId tool)
        {
            int slot = System.Array.IndexOf(ShortcutTools, (ItemId)tool);
            if (slot >= 0) _shortcutDeniedUntil[slot] = Time.unscaledTime + RejectionFeedbackDuration;
        }

        public void SetShopPreview(ShopDisplayItem item) => _shopPreview = item;

        /// <summary>
        /// Skipped when there is no progress or gameplay is blocked. The message baseline starts 16
        /// above the dock and each stacked message moves it upward, and the aim readout position is
        /// reset every call so NextAimMeter starts from the same point.
        /// </summary>
        private void DrawHud()
        {
            if (_progress == null || BlocksGameplay) return;
            ShowPendingAbilityHints();
            float w = _uiWidth, h = _uiHeight;
            DrawCoinTotals();
            Rect dock = DrawEquipmentDock(w, h);
            _hudMessageBottom = dock.y - 16f;
            _aimReadoutY = h * 0.5f + 46f;
            DrawAimReadout(w);
            DrawPersistentFlow(w, h);
            DrawMasterGripBonus(w, h);
            DrawRicochetReadouts(w);
            DrawGrenadeHint(w, h);
            DrawQolHint(w, h);
            // Viewport y grows upward while GUI y grows downward, hence 1 - y. The 40-unit prompt
            // is centered horizontally and drawn 44 units above the grenade's point.
            if (_tools != null && _tools.TryGetGrenadeViewport(out Vector3 grenadeViewport))
                InputPrompts.Draw(new Rect(grenadeViewport.x * w - 20, (1 - grenadeViewport.y) * h - 44, 40, 40), "mouse_right");
            DrawTwoHandedTiming(w, h);
            bool interactive = _shopPreview != null || !string.IsNullOrEmpty(_interactionPrompt);
            VaultUI.Fill(new Rect(w * .5f - 3f, h * .5f - 3f, 6f, 6f), new Color(.08f, .06f, .04f, .6f), 3f);
            // The session's range flag is preferred when a session exists; otherwise the tool
            // controller's is used.
            bool targetInRange = _session != null ? _session.CoinTargetInRange : _tools != null && _tools.CoinTargetInRange;
            Color reticleColor = targetInRange || interactive ? VaultUI.Gold : VaultUI.Cream;
            // After a pickup the reticle grows by the kick strength and shrinks back to normal
            // over 0.16 s; halfway through, a strength of 4 turns a 5-unit reticle into 7.
            float reticleSize = (targetInRange ? 5f : 3f) + _pickupKickStrength * Mathf.Clamp01((_pickupKickUntil - Time.unscaledTime) / .16f);
            VaultUI.Fill(new Rect(w * .5f - reticleSize * .5f, h * .5f - reticleSize * .5f, reticleSize, reticleSize), reticleColor, reticleSize * .5f);
            if (interactive)
            {
                VaultUI.Fill(new Rect(w * .5f - 10f, h * .5f - 3f, 2f, 6f), VaultUI.Gold, 1f);
                VaultUI.Fill(new Rect(w * .5f + 8f, h * .5f - 3f, 2f, 6f), VaultUI.Gold, 1f);
            }
            // The pickup text stays opaque until its last 0.25 s, then fades to zero.
            if (Time.unscaledTime < _pickupUntil && _pickupAmount > 0)
            { Color old = GUI.color; GUI.color = new Color(1, 1, 1, Mathf.Clamp01((_pickupUntil - Time.unscaledTime) / .25f)); OutlinedText(new Rect(56, 54, 220, 25), $"+{_pickupAmount:N0} collected", VaultUI.Small, VaultUI.Gold); GUI.color = old; }
            if (!string.IsNullOrEmpty(_interactionPromptOnlyKey)) InputPrompts.Draw(new Rect(w * 0.5f - 20, h * 0.5f - 20, 40, 40), _interactionPromptOnlyKey);
            // A shop offer replaces the text prompt, and the text prompt is also hidden whenever a
            // key-only prompt is shown at the crosshair.
            if (_shopPreview != null && _shopPreview.IsAvailable) DrawShopOffer(w);
            else if (!string.IsNullOrEmpty(_interactionPrompt) && string.IsNullOrEmpty(_interactionPromptOnlyKey))
            {
                // The prompt width follows its text plus 36 padding, limited to 200–480, and its
                // height comes from wrapping the text at that width minus the 32 side padding.
                float width = Mathf.Clamp(_promptStyle.CalcSize(new GUIContent(_interactionPrompt)).x + 36, 200, 480);
                float height = InputPrompts.ActionLabelHeight(width - 32f, _interactionPrompt, _promptStyle) + 18f;
                Rect rect = new Rect(w * 0.5f - width * 0.5f, _hudMessageBottom - height, width, height);
                DrawHudSurface(rect);
                InputPrompts.ActionLabel(new Rect(rect.x + 16, rect.y + 9, rect.width - 32, rect.height - 18), _interactionPrompt, _promptStyle);
                _hudMessageBottom = rect.y - 10f;
            }
            if (!string.IsNullOrEmpty(HudSaveStatus))
            {
                const float statusWidth = 322f;
                // The save status box has a fixed 350 width; its height comes from wrapping the
                // text at 322 plus 20 padding.
                float statusHeight = VaultUI.Small.CalcHeight(new GUIContent(HudSaveStatus), statusWidth) + 20f;
                Rect rect = new Rect(w * 0.5f - 175, _hudMessageBottom - statusHeight, 350, statusHeight);
                DrawHudSurface(rect);
                GUI.Label(new Rect(rect.x + 14, rect.y + 10, statusWidth, statusHeight - 20), HudSaveStatus, VaultUI.Small);
                _hudMessageBottom = rect.y - 10f;
            }
        }

        private void DrawCoinTotals()
        {
            // Word wrap is off so large totals stay on one line.
            _coinTotalStyle ??= new GUIStyle(VaultUI.Heading) { fontSize = 22, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            string money = _progress.Money.ToString("N0");
            VaultUI.Coin(new Rect(26, 28, 22, 22));
            OutlinedText(new Rect(56, 23, 230, 32), money, _coinTotalStyle, VaultUI.Cream);
        }

        private Rect DrawEquipmentDock(float w, float h)
        {
            // Without a tool controller, the shortcut bar shows ClassicShovel as equipped.
            ItemId equipped = _tools != null ? _tools.Readout.Item : ItemId.ClassicShovel;
            _hudLabelStyle ??= new GUIStyle(VaultUI.Heading) { fontSize = 19, wordWrap = false };
            _hudValueStyle ??= new GUIStyle(VaultUI.Body) { fontSize = 18, wordWrap = false, alignment = TextAnchor.MiddleRight };
            // The dock grows by 26 for the pump row and 22 for the spilled line; these match the
            // offsets DrawBagAutomationReadout uses. Its bottom sits 24 above the screen edge.
            float height = 48 + (ShowBagPump ? 26 : 0) + (_progress.SpilledCoins > 0 ? 22 : 0);
            Rect dock = new Rect(w * .5f - 146, h - 24 - height, 292, height);
            // Shortcuts are drawn before the dock surface, so the plate is painted over anything
            // they draw inside the dock rect.
            DrawToolShortcuts(dock, equipped);
            DrawHudSurface(dock);
            DrawBagReadout(dock);
            DrawBagAutomationReadout(dock);
            DrawSkillHints(new Rect(w - 240, h - 68, 216, 44));
            return dock;
        }

        private static void DrawHudSurface(Rect rect) => VaultUI.Theme.HudPlate(rect);

        /// <summary>
        /// Draws the full-width track, then the fill clamped to 0–1, both rounded by half the
        /// height; no fill is drawn at zero or below.
        /// </summary>
        private static void DrawHudMeter(Rect rect, float value, Color color) { VaultUI.Fill(rect, HudTrack, rect.height * .5f); if (value > 0) VaultUI.Fill(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(value), rect.height), color, rect.height * .5f); }

        /// <summary>
        /// Each call returns a meter 22 units below the last one in this frame and draws a dark
        /// backing 2 units larger on every side.
        /// </summary>
        private Rect NextAimMeter(float w)
        {
            Rect meter = new Rect(w * .5f - 94, _aimReadoutY, 188, 6);
            _aimReadoutY += 22;
            VaultUI.Fill(new Rect(meter.x - 2, meter.y - 2, meter.width + 4, meter.height + 4), new Color(.015f, .018f, .02f, .85f), 4f);
            return meter;
        }

        private void DrawBagReadout(Rect dock)
        {
            Rect meter = new Rect(dock.x + 12, dock.y + 36, dock.width - 24, 3);
            // A capacity of zero or less gives an empty meter instead of dividing by zero.
            float ratio = _progress.CarryCapacity > 0 ? Mathf.Clamp01(_progress.CarriedCoins / (float)_progress.CarryCapacity) : 0;
            Color meterColor = _progress.IsBagFull ? HudWarning : VaultUI.Gold;
            DrawHudMeter(meter, ratio, meterColor);
            // Loaded once and cached after the first successful load.
            if (_bagIcon == null) _bagIcon = Resources.Load<Texture2D>("UI/SwapBag");
            if (_bagIcon != null)
            {
                Color old = GUI.color;
                Color label = _progress.IsBagFull ? meterColor : VaultUI.Cream;
                // Only the tint's colour changes; the current GUI alpha is kept so fades applied
                // by callers still work.
                GUI.color = new Color(label.r, label.g, label.b, old.a);
                GUI.DrawTexture(new Rect(dock.x + 12, dock.y + 10, 18, 18), _bagIcon, ScaleMode.ScaleToFit, true);
                GUI.color = old;
            }
            // The title shows, in order of priority, the deposit machine's countdown, the
            // session's deposit countdown, "Bag full", then "Bag".
            string bagTitle = _depositMachine != null && _depositMachine.IsDepositing ? $"Banking · {_depositMachine.SecondsRemaining:0.0}s" : _session != null && _session.IsDepositing ? $"Banking · {_session.DepositSecondsRemaining:0.0}s" : _progress.IsBagFull ? "Bag full" : "Bag";
            Color previousLabelColor = _hudLabelStyle.normal.textColor;
            // The shared label style is recoloured just for this label and restored right after,
            // so other HUD labels keep their colour.
            _hudLabelStyle.normal.textColor = _progress.IsBagFull ? meterColor : VaultUI.Cream;
            GUI.Label(new Rect(dock.x + 38, dock.y + 7, 112, 25), bagTitle, _hudLabelStyle);
            _hudLabelStyle.normal.textColor = previousLabelColor;
            string count = $"{_progress.CarriedCoins:N0} / {_progress.CarryCapacity:N0}";
            _bagCountStyle ??= new GUIStyle(_hudValueStyle);
            // Reset to 18 on every draw and then shrunk one point at a time, down to 14, until the
            // count fits 126 units; a shorter count therefore gets its full size back.
            _bagCountStyle.fontSize = 18;
            while (_bagCountStyle.fontSize > 14 && _bagCountStyle.CalcSize(new GUIContent(count)).x > 126f) _bagCountStyle.fontSize--;
            GUI.Label(new Rect(dock.xMax - 138, dock.y + 7, 126, 25), count, _bagCountStyle);
        }

        private void DrawGrenadeHint(float w, float h)
        {
            if (_tools == null || !_tools.CanThrowGrenade) return;
            DrawItemIcon(new Rect(w * 0.5f - 113, h * 0.5f - 38, 22, 22), ItemId.VacuumGrenade);
            DrawKey(new Rect(w * 0.5f - 123, h * 0.5f - 8, 42, 25), "G");
        }

        /// <summary>
        /// The pump row is shown only when the upgrade is unlocked and an automation component has
        /// been supplied.
        /// </summary>
        private bool ShowBagPump => _progress.BagPumpUnlocked && _salvageAutomation != null;

        private void DrawBagAutomationReadout(Rect dock)
        {
            _bagStatusStyle ??= new GUIStyle(VaultUI.Small)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false,
            };
            float y = dock.y + 44f;
            if (ShowBagPump)
            {
                SalvageAutomation automation = _salvageAutomation;
                // The status follows this priority: connected to a deposit station, a cycle in
                // progress, a recent receipt, an empty bag, then the countdown to the next cycle.
                string text = _progress.ActiveDeposit != null
                    ? "Pump: station connected"
                    : automation.PumpCycleActive
                        ? $"Pumping {automation.PumpCycleAmount:N0} coins"
                        : automation.PumpReceiptVisible
                            ? $"Pump banked {automation.LastPumpDeposited:N0}"
                            : _progress.CarriedCoins == 0
                                ? "Pump: bag empty"
                                : $"Pump in {automation.PumpNextCycleSeconds:0.0}s";
                GUI.Label(new Rect(dock.x + 12f, y, dock.width - 24f, 20f), text, _bagStatusStyle);
                // During a cycle the meter shows the cycle's progress. Otherwise it fills as the
                // countdown runs, so an interval of 10 s with 2.5 s left shows 0.75; it is empty
                // while the bag is empty or a deposit is active.
                float meterRatio = automation.PumpCycleActive
                    ? automation.PumpCycleProgress
                    : _progress.CarriedCoins == 0 || _progress.ActiveDeposit != null
                        ? 0f
                        : 1f - automation.PumpNextCycleSeconds / _progress.BagPumpInterval;
                DrawHudMeter(new Rect(dock.x + 12f, y + 21f, dock.width - 24f, 2f), meterRatio, VaultUI.Mint);
                y += 26f;
            }
            // Sits 26 lower when the pump row is present, matching the extra dock height.
            if (_progress.SpilledCoins > 0)
                GUI.Label(new Rect(dock.x + 12f, y, dock.width - 24f, 20f), $"{_progress.SpilledCoins:N0} spilled · walk over to recover", _bagStatusStyle);
        }
    }
}
