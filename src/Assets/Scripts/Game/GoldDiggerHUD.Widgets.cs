/*
 * Draws the HUD's immediate-mode widgets: the tool shortcut dock with its overdrive slot, timed
 * hints and toasts, aim meters and action rows, the two-handed timing bar, the flow and
 * master-grip plates, ricochet meters, the shop offer panel, and the proficiency browser header
 * and styles. The methods share state through instance fields. DrawActionRow moves _aimReadoutY
 * down after each row so rows stack, and DrawShopOffer moves _hudMessageBottom up so a toast drawn
 * later sits above the offer. GUIStyle fields are built on first use and reused. Several widgets
 * save GUI.color, scale its alpha to fade or dim, and restore it before returning.
 */
using System;
using UnityEngine;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD : MonoBehaviour
    {
        /// <summary>
        /// Places slots left to right from x=24 in 52-pixel steps, on a row 36 pixels above the
        /// dock's bottom. Only slots that are actually drawn are counted, so a hidden Cyclone
        /// leaves no gap. The final count is passed to DrawOverdriveShortcut so the overdrive slot
        /// follows the last tool.
        /// </summary>
        private void DrawToolShortcuts(Rect dock, ItemId current)
        {
            float y = dock.yMax - 36f;
            int visibleSlots = 0;
            for (int i = 0; i < ShortcutTools.Length; i++)
            {
                ItemId item = ShortcutTools[i];
                // The item id is cast directly to a ToolId for the unlock query.
                bool unlocked = _progress.IsToolUnlocked((ToolId)item);
                // A locked Cyclone is skipped entirely, while other locked tools still draw as
                // dimmed slots.
                if (item == ItemId.Cyclone && !unlocked)
                {
                    continue;
                }

                // While a station is deployed, an unlocked Cyclone is treated as locked, so it
                // dims, can show denial feedback and can never be active.
                if (item == ItemId.Cyclone && _progress.StationDeployed)
                {
                    unlocked = false;
                }

                bool active = unlocked && current == item;
                // denied is the fraction of the rejection window still left. It is 1 right after a
                // denial and falls to 0, clamped. For example, with a 0.5 s duration and 0.2 s
                // remaining it is 0.4. Unlocked slots always get 0.
                float denied = unlocked
                    ? 0f
                    : Mathf.Clamp01((_shortcutDeniedUntil[i] - Time.unscaledTime) / RejectionFeedbackDuration);
                // visibleSlots is post-incremented, so the first drawn slot sits at x=24, the
                // second at 76, the third at 128.
                Rect slot = new Rect(24f + visibleSlots++ * 52f, y, 52f, 36f);
                // Shakes the slot sideways. The sine runs three full cycles as denied falls from 1
                // to 0, and its amplitude of 2*denied pixels decays with it, so the offset is
                // exactly 0 once feedback ends.
                slot.x += Mathf.Sin((1f - denied) * Mathf.PI * 6f) * 2f * denied;
                VaultUI.Theme.HudPlate(slot, active);
                // A red wash inset 5 pixels, whose alpha reaches 0.65 at full denial.
                if (denied > 0f)
                {
                    VaultUI.Fill(new Rect(slot.x + 5f, slot.y + 5f, slot.width - 10f, slot.height - 10f),
                        new Color(0.55f, 0.15f, 0.08f, denied * 0.65f), 3f);
                }

                if (denied > 0f)
                {
                    // A 2-pixel underline whose colour blends from gold toward the warning colour
                    // as denied rises.
                    VaultUI.Fill(new Rect(slot.x + 8f, slot.yMax - 2f, slot.width - 16f, 2f),
                        Color.Lerp(VaultUI.Gold, HudWarning, denied), 1f);
                }

                Color previous = GUI.color;
                // Icon opacity: 1 when active, 0.72 when unlocked but idle, and for locked slots
                // 0.28 rising to 0.68 at full denial.
                GUI.color = new Color(previous.r, previous.g, previous.b,
                    previous.a * (unlocked ? (active ? 1f : 0.72f) : (0.28f + 0.4f * denied)));
                DrawItemIcon(new Rect(slot.x + 5f, slot.y + 5f, 25f, 25f), item);
                // Key glyphs are drawn only for keyboard play. With a controller, one shared
                // previous/next prompt row is drawn below the loop instead.
                if (!GameInput.UsesController)
                {
                    DrawShortcutGlyph(slot, ShortcutKeys[i]);
                }

                // Restored before the next slot, so the dimming applies to one slot only and
                // doesn't compound.
                GUI.color = previous;
            }

            DrawOverdriveShortcut(dock, y, visibleSlots);
            if (GameInput.UsesController)
            {
                // The controller prompt row sits 32 pixels above the slot row.
                InputPrompts.Draw(new Rect(24f, y - 32f, 28f, 28f), "tools_previous");
                InputPrompts.Draw(new Rect(58f, y - 32f, 28f, 28f), "tools_next");
                GUI.Label(new Rect(94f, y - 32f, 170f, 28f), "Switch tool", VaultUI.Small);
            }
        }

        private static void DrawShortcutGlyph(Rect slot, string key)
        {
            InputPrompts.Draw(new Rect(slot.x + 30f, slot.y + 5f, 21f, 25f), key);
        }

        /// <summary>
        /// Draws nothing until overdrive is unlocked. Otherwise it uses the same 52-pixel slot grid
        /// as the tool shortcuts, starting after the visibleSlots tool slots already drawn.
        /// </summary>
        private void DrawOverdriveShortcut(Rect dock, float y, int visibleSlots)
        {
            if (!_progress.ChuteOverdriveUnlocked)
            {
                return;
            }

            bool active = _progress.ChuteOverdriveActive;
            bool ready = _progress.ChuteOverdriveReady;
            Rect slot = new Rect(24f + visibleSlots * 52f, y, 52f, 36f);
            // Wraps to a second row 40 pixels higher at x=24 if the slot would come within 12
            // pixels of the dock. For example, after five tool slots it spans 284–336, so it wraps
            // whenever dock.x is below 348.
            if (slot.xMax + 12f > dock.x)
            {
                slot.x = 24f;
                slot.y -= 40f;
            }

            VaultUI.Theme.HudPlate(slot, active);

            // The icon is loaded once and cached. The folder depends on the legacy-tree flag, and
            // the file name is the integer value of the skill node id.
            if (_chuteOverdriveIcon is null)
            {
                string folder = _progress.UsesLegacySkillTree ? "ProficiencyIconsV10/" : "ProficiencyIcons/";
                _chuteOverdriveIcon = Resources.Load<Texture2D>(
                    folder + ((int)SkillCatalog.NodeId(6, 2, 1)).ToString());
            }

            Color previous = GUI.color;
            // Full opacity when the overdrive is active or ready, 0.42 otherwise.
            GUI.color = new Color(previous.r, previous.g, previous.b,
                previous.a * (active || ready ? 1f : 0.42f));
            if (_chuteOverdriveIcon != null)
            {
                GUI.DrawTexture(new Rect(slot.x + 5f, slot.y + 5f, 25f, 25f),
                    _chuteOverdriveIcon, ScaleMode.ScaleToFit, true);
            }
            else
            {
                // A rounded warning-coloured square stands in when no icon texture could be
                // loaded.
                VaultUI.Fill(new Rect(slot.x + 10f, slot.y + 11f, 14f, 14f),
                    HudWarning, 7f);
            }

            // The "R" glyph is drawn whatever the input device, unlike the tool slot glyphs.
            DrawShortcutGlyph(slot, "R");
            GUI.color = previous;

            if (active || ready)
            {
                // The underline uses the warning colour while overdrive is active and dark red
                // while it is only ready.
                VaultUI.Fill(new Rect(slot.x + 7f, slot.yMax - 3f, slot.width - 14f, 2f),
                    active ? HudWarning : new Color(0.8f, 0.12f, 0.08f), 1f);
            }
        }

        /// <summary>
        /// Each hint lives for a fade-in, a hold and a fade-out. With a 0.5 s fade and a 3 s hold,
        /// its lifetime is 4 s.
        /// </summary>
        private void DrawQolHint(float w, float h)
        {
            if (_activeQolHint == null)
            {
                return;
            }

            float elapsed = Time.unscaledTime - _qolHintStartedAt;
            float hold = _activeQolHint.HoldDuration;
            float lifetime = QolHintFadeDuration * 2f + hold;
            // Once the lifetime is over, AdvanceQolHint moves to the next hint. If none is left,
            // drawing stops. Otherwise elapsed is reset locally, so the new hint starts this frame
            // at alpha 0.
            if (elapsed >= lifetime)
            {
                AdvanceQolHint();
                if (_activeQolHint == null)
                {
                    return;
                }

                elapsed = 0f;
            }

            // Piecewise alpha: it ramps 0→1 over the fade, stays 1 during the hold, then falls
            // 1→0. With fade 0.5 and hold 3, elapsed 3.75 gives 1 − (3.75 − 0.5 − 3)/0.5 = 0.5.
            float alpha = elapsed < QolHintFadeDuration
                ? elapsed / QolHintFadeDuration
                : elapsed < QolHintFadeDuration + hold
                    ? 1f
                    : 1f - (elapsed - QolHintFadeDuration - hold) / QolHintFadeDuration;
            if (_qolHintStyle == null)
            {
                _qolHintStyle = new GUIStyle(VaultUI.Heading)
                {
                    fontSize = 20,
                    wordWrap = true,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            Color previous = GUI.color;
            GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * Mathf.Clamp01(alpha));
            // The text box is capped at 680 pixels and kept 100 pixels narrower than the screen on
            // small displays.
            float width = Mathf.Min(680f, w - 100f);
            string text = InputPrompts.FormatText(_activeQolHint.Text);
            float height = Mathf.Max(40f, _qolHintStyle.CalcHeight(new GUIContent(text), width));
            float y = h * 0.34f - height * 0.5f;
            if (string.IsNullOrEmpty(_activeQolHint.InputKey))
            {
                OutlinedText(new Rect(w * 0.5f - width * 0.5f, y, width, height), text, _qolHintStyle, VaultUI.Cream);
            }
            else
            {
                // With an input key, the label is measured on one line and capped to leave 50
                // pixels for the 40-pixel prompt plus a 10-pixel gap. Height is recomputed for
                // that narrower width, and the prompt and label are centred together as one unit.
                Vector2 labelSize = _qolHintStyle.CalcSize(new GUIContent(text));
                labelSize.x = Mathf.Min(labelSize.x, width - 50f);
                height = Mathf.Max(40f, _qolHintStyle.CalcHeight(new GUIContent(text), labelSize.x));
                float totalWidth = 50f + labelSize.x;
                float x = w * 0.5f - totalWidth * 0.5f;
                InputPrompts.Draw(new Rect(x, y, 40f, 40f), _activeQolHint.InputKey);
                OutlinedText(new Rect(x + 50f, y, labelSize.x, height), text, _qolHintStyle, VaultUI.Cream);
            }

            GUI.color = previous;
        }

        private void DrawAimReadout(float w)
        {
            if (_tools == null)
            {
                return;
            }

            ToolController.EquipmentReadout readout = _tools.Readout;
            // While a shop preview is shown, the readout is hidden unless it carries a warning.
            if (_shopPreview != null && !readout.Warning)
            {
                return;
            }

            if (_aimStateStyle == null)
            {
                _aimStateStyle = new GUIStyle(VaultUI.Heading)
                {
                    fontSize = 20,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
            }

            if (_aimHintStyle == null)
            {
                _aimHintStyle = new GUIStyle(VaultUI.Heading)
                {
                    fontSize = 16,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false
                };
            }

            // The state colour is orange-red for warnings, mint while active and cream otherwise.
            // Both the meter and the primary row use it.
            Color stateColor = readout.Warning
                ? new Color(1f, 0.43f, 0.27f)
                : readout.Active ? VaultUI.Mint : VaultUI.Cream;
            // The suction meter replaces the normal meter only for the vacuum, and only when no
            // suction repair time remains.
            bool suctionMeter = readout.Item == ItemId.Vacuum && _tools.SuctionRepairRemaining <= 0f;
            // A negative Progress means the readout has no meter.
            bool meterVisible = readout.Progress >= 0f;
            // && binds tighter than ||, so this is (key present and not the left mouse button) or
            // the item is the Cyclone. The Cyclone's row shows even without a key.
            bool primaryRelevant = !string.IsNullOrEmpty(readout.Key)
                                   && readout.Key != "mouse_left"
                                   || readout.Item == ItemId.Cyclone;
            if (meterVisible)
            {
                Rect meter = NextAimMeter(w);
                if (suctionMeter)
                {
                    VaultUI.Fill(meter, VaultUI.Raised, 3f);
                    // The target band is centred on SuctionTarget and is SuctionTargetWidth wide,
                    // clamped to 0..1. For example, target 0.9 with width 0.3 gives 0.75..1.
                    float lower = Mathf.Clamp01(_tools.SuctionTarget - _tools.SuctionTargetWidth * 0.5f);
                    float upper = Mathf.Clamp01(_tools.SuctionTarget + _tools.SuctionTargetWidth * 0.5f);
                    VaultUI.Fill(new Rect(meter.x + meter.width * lower, meter.y - 2f,
                            meter.width * (upper - lower), meter.height + 4f),
                        VaultUI.Mint, 2f);
                    // A 4-pixel cursor centred on the clamped progress, drawn taller than the
                    // meter so it stays visible over the band.
                    VaultUI.Fill(new Rect(meter.x + meter.width * Mathf.Clamp01(readout.Progress) - 2f,
                            meter.y - 4f, 4f, meter.height + 8f),
                        VaultUI.Cream, 2f);
                    // Overload gets its own bar from a further NextAimMeter call, drawn only while
                    // it is positive.
                    if (_tools.SuctionOverload > 0f)
                    {
                        VaultUI.Progress(NextAimMeter(w), _tools.SuctionOverload,
                            new Color(1f, 0.35f, 0.18f));
                    }
                }
                else if (readout.Segments > 0)
                {
                    float segmentGap = 5f;
                    // The gaps are subtracted before dividing. For example, a 200-pixel meter with
                    // 4 segments gives (200 − 15)/4 = 46.25 pixels each.
                    float segmentWidth = (meter.width - (readout.Segments - 1) * segmentGap) / readout.Segments;
                    for (int i = 0; i < readout.Segments; i++)
                    {
                        Rect segment = new Rect(meter.x + i * (segmentWidth + segmentGap), meter.y,
                            segmentWidth, meter.height);
                        // Segment i is lit once Progress*Segments reaches i+1. Progress 0.6 over 4
                        // segments gives 2.4, which lights segments 0 and 1 only.
                        bool earned = readout.Progress * readout.Segments >= i + 1;
                        VaultUI.Fill(segment,
                            earned ? stateColor : new Color(0.3f, 0.32f, 0.32f, 0.7f), 2f);
                    }
                }
                else
                {
                    VaultUI.Progress(meter, Mathf.Clamp01(readout.Progress), stateColor);
                }
            }

            // The primary row is drawn for warnings even when its key is empty or the left mouse
            // button.
            if (readout.Warning || primaryRelevant)
            {
                DrawActionRow(w, readout.Key, readout.Label, _aimHintStyle, stateColor);
            }
            if (!string.IsNullOrEmpty(readout.SecondaryKey))
            {
                DrawActionRow(w, readout.SecondaryKey, readout.SecondaryLabel, _aimHintStyle, VaultUI.Cream);
            }
        }

        /// <summary>
        /// cursor, lower and upper are used as fractions of the track width. Nothing is drawn
        /// unless the tool controller reports an active two-handed timing window.
        /// </summary>
        private void DrawTwoHandedTiming(float w, float h)
        {
            if (_tools == null ||
                !_tools.TryGetTwoHandedTiming(out float cursor, out float lower, out float upper))
            {
                return;
            }

            Rect plate = new Rect(w * 0.5f - 178f, h * 0.5f - 74f, 356f, 42f);
            DrawQuietHudPlate(plate);
            Rect track = new Rect(plate.x + 14f, plate.y + 14f, plate.width - 28f, 14f);
            VaultUI.Fill(track, VaultTheme.Ink, 5f);

            float bandX = track.x + track.width * lower;
            // The window is drawn at least 8 pixels wide so a tiny window stays visible, and
            // bandEnd follows this widened width.
            float bandWidth = Mathf.Max(8f, track.width * (upper - lower));
            float bandEnd = bandX + bandWidth;
            // The track before the window is tinted amber and the track after it red. Both widths
            // are clamped at 0 when the window touches an end.
            VaultUI.Fill(new Rect(track.x + 2f, track.y + 2f,
                    Mathf.Max(0f, bandX - track.x - 2f), track.height - 4f),
                new Color(0.53f, 0.38f, 0.18f, 0.72f), 3f);
            VaultUI.Fill(new Rect(bandEnd, track.y + 2f,
                    Mathf.Max(0f, track.xMax - bandEnd - 2f), track.height - 4f),
                new Color(0.72f, 0.19f, 0.12f, 0.72f), 3f);
            // The inside test uses the raw lower and upper fractions, not the drawn, widened band.
            bool inside = cursor >= lower && cursor <= upper;
            Color band = inside ? new Color(0.63f, 1f, 0.72f) : VaultUI.Mint;
            VaultUI.Fill(new Rect(bandX - 3f, track.y - 4f, bandWidth + 6f, track.height + 8f),
                new Color(band.r, band.g, band.b, 0.24f), 5f);
            VaultUI.Fill(new Rect(bandX, track.y, bandWidth, track.height), band, 4f);
            VaultUI.Fill(new Rect(bandX, track.y - 3f, 2f, track.height + 6f), VaultUI.Cream, 1f);
            VaultUI.Fill(new Rect(bandEnd - 2f, track.y - 3f, 2f, track.height + 6f), VaultUI.Cream, 1f);

            float cursorX = track.x + track.width * cursor;
            // The cursor line is white inside the window, warning-coloured past it, and light gold
            // before it.
            Color handCue = inside
                ? Color.white
                : cursor > upper ? HudWarning : VaultTheme.GoldLight;
            // A dark 4-pixel backing under a 2-pixel coloured line keeps the cursor readable over
            // any band colour.
            VaultUI.Fill(new Rect(cursorX - 2f, track.y - 7f, 4f, track.height + 14f),
                VaultTheme.Ink, 2f);
            VaultUI.Fill(new Rect(cursorX - 1f, track.y - 6f, 2f, track.height + 12f), handCue, 1f);
        }

        /// <summary>
        /// Centres an optional 22-pixel key prompt plus an 8-pixel gap (30 in all) and a label
        /// capped at 400 pixels. Each call moves _aimReadoutY down 28 pixels, so rows drawn in one
        /// pass stack.
        /// </summary>
        private void DrawActionRow(float width, string key, string label, GUIStyle style, Color color)
        {
            bool hasKey = !string.IsNullOrEmpty(key);
            float labelWidth = Mathf.Min(400f,
                style.CalcSize(new GUIContent(label)).x + 4f);
            float totalWidth = labelWidth + (hasKey ? 30 : 0);
            float x = (width - totalWidth) * 0.5f;
            if (hasKey)
            {
                InputPrompts.Draw(new Rect(x, _aimReadoutY, 22f, 22f), key);
            }

            AimText(new Rect(x + (hasKey ? 30 : 0), _aimReadoutY, labelWidth, 22f), label, style, color);
            _aimReadoutY += 28f;
        }

        private string MasterGripReadout
        {
            get
            {
                // No readout, and so no plate, when progress is missing or the bonus level is 0 or
                // below.
                if (_progress == null || _progress.MasterGripBonusLevel <= 0)
                {
                    return null;
                }

                // Invariant culture keeps '.' as the decimal mark in every locale, and "0.#" shows
                // 1.5 as "1.5" and 2.0 as "2".
                return "Master grip ×" + _progress.MasterGripMultiplier
                    .ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        private void DrawMasterGripBonus(float w, float h)
        {
            string readout = MasterGripReadout;
            if (readout == null)
            {
                return;
            }

            if (_masterGripLabel == null)
            {
                _masterGripLabel = new GUIStyle(VaultUI.Heading)
                {
                    fontSize = 16,
                    alignment = TextAnchor.MiddleCenter
                };
            }

            // With flow unlocked, the plate moves up to h−196 so its 30-pixel height ends above
            // the flow plate at h−158.
            Rect plate = new Rect(w * 0.5f - 112f, h - (_progress.FlowStateUnlocked ? 196 : 158), 224f, 30f);
            DrawQuietHudPlate(plate);
            AimText(new Rect(plate.x + 8f, plate.y + 3f, plate.width - 16f, 24f), readout, _masterGripLabel,
                VaultTheme.GoldLight);
        }

        private string FlowSpeedReadout
        {
            get
            {
                // The bonus is a fraction. 0.15 is shown as "+15% speed", rounded to a whole
                // percent.
                float speed = _progress.FlowSpeedBonus(_progress.EquippedTool,
                    _progress.HandRhythmStacks);
                return string.Format("+{0:0}% speed", speed * 100f);
            }
        }

        private static void DrawQuietHudPlate(Rect rect)
        {
            Color previous = GUI.color;
            // Quiet plates are drawn at 72% of the current alpha.
            GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * 0.72f);
            VaultUI.Theme.HudPlate(rect, false);
            GUI.color = previous;
        }

        private void DrawPersistentFlow(float w, float h)
        {
            if (!_progress.FlowStateUnlocked)
            {
                return;
            }

            if (_flowLabel == null)
            {
                _flowLabel = new GUIStyle(VaultUI.Heading)
                {
                    fontSize = 16,
                    alignment = TextAnchor.MiddleLeft
                };
            }

            if (_flowValue == null)
            {
                _flowValue = new GUIStyle(VaultUI.Small)
                {
                    fontSize = 13,
                    alignment = TextAnchor.MiddleRight
                };
            }

            int stacks = _progress.HandRhythmStacks;
            int maximum = GameProgressManager.MaximumHandRhythmStacks;
            Rect plate = new Rect(w * 0.5f - 112f, h - 158f, 224f, 46f);
            // The bar and label switch to light gold only when the stacks are at the maximum.
            Color state = stacks == maximum ? VaultTheme.GoldLight : VaultUI.Gold;
            DrawQuietHudPlate(plate);
            AimText(new Rect(plate.x + 12f, plate.y + 5f, 85f, 22f),
                stacks == maximum ? "FULL FLOW" : "FLOW", _flowLabel, stacks > 0 ? state : VaultUI.Muted);
            AimText(new Rect(plate.x + 90f, plate.y + 5f, 122f, 22f),
                FlowSpeedReadout, _flowValue, stacks > 0 ? VaultUI.Cream : VaultUI.Muted);

            Rect track = new Rect(plate.x + 12f, plate.y + 32f, 200f, 5f);
            VaultUI.Fill(track, VaultTheme.Ink, 1f);
            // The fill width is proportional to the stacks. With a 200-pixel track, 3 of 8 stacks
            // fill 75 pixels.
            VaultUI.Fill(new Rect(track.x, track.y + 1f, track.width * stacks / maximum, 3f),
                state, 1f);
            // Three fixed ticks at 50, 100 and 150 pixels split the track into quarters, whatever
            // the stack maximum is.
            for (int i = 1; i < 4; i++)
            {
                VaultUI.Fill(new Rect(track.x + i * 50f, track.y, 1f, 5f), VaultTheme.Ink, 0f);
            }
        }

        /// <summary>
        /// Draws a near-black copy 1 pixel down and right as a shadow, then the coloured text. The
        /// shared style is left with its text colour set to color, unlike OutlinedText, which
        /// restores it.
        /// </summary>
        private static void AimText(Rect r, string text, GUIStyle style, Color color)
        {
            style.normal.textColor = new Color(0f, 0f, 0f, 0.88f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
            style.normal.textColor = color;
            GUI.Label(r, text, style);
        }

        private void DrawRicochetReadouts(float w)
        {
            if (_tools == null)
            {
                return;
            }

            // The reused _orbReadouts list is filled by the tool controller. Each readout gets its
            // own meter of four 44-pixel segments on a 48-pixel pitch, lit for each contact up to
            // four.
            _tools.GetRicochetReadouts(_orbReadouts);
            for (int i = 0; i < _orbReadouts.Count; i++)
            {
                ToolController.RicochetReadout readout = _orbReadouts[i];
                Rect meter = NextAimMeter(w);
                for (int segment = 0; segment < 4; segment++)
                {
                    VaultUI.Fill(new Rect(meter.x + segment * 48f, meter.y, 44f, meter.height), readout.Contacts > segment
                            ? VaultUI.Gold : new Color(0.3f, 0.32f, 0.32f, 0.7f), 2f);
                }
            }
        }

        /// <summary>
        /// Reads _shopPreview without a null check. A description taller than 52 pixels grows the
        /// panel upward. For example, 80 pixels of text adds 28 pixels, giving a 178-pixel frame.
        /// </summary>
        private void DrawShopOffer(float w)
        {
            ShopOffer offer = _shopPreview.Offer;
            ItemDefinition definition = ItemCatalog.Get(offer.Item);
            float descriptionHeight = Mathf.Max(52f, VaultUI.Small.CalcHeight(new GUIContent(offer.Description), 390f));
            float extraHeight = descriptionHeight - 52f;
            Rect frame = new Rect(w * 0.5f - 250f, _hudMessageBottom - 150f - extraHeight, 500f,
                150f + extraHeight);
            // Moves the shared message baseline 10 pixels above this frame, so a toast drawn
            // afterwards stacks above the offer.
            _hudMessageBottom = frame.y - 10f;
            DrawHudSurface(frame);
            DrawItemIcon(new Rect(frame.x + 12f, frame.y + 15f, 64f, 76f), definition.Id);
            GUI.Label(new Rect(frame.x + 92f, frame.y + 12f, 260f, 30f),
                VaultUI.Name(definition), VaultUI.Heading);
            GUI.Label(new Rect(frame.x + 370f, frame.y + 12f, 114f, 30f),
                string.Format("{0:N0} coins", offer.Price), VaultUI.Body);
            GUI.Label(new Rect(frame.x + 92f, frame.y + 49f, 390f, descriptionHeight),
                offer.Description, VaultUI.Small);
            GUI.Label(new Rect(frame.x + 16f, frame.y + 112f + extraHeight, 156f, 24f),
                string.Format("{0:N0} banked", _progress.Money), VaultUI.Small);
            string requirement = _shopPreview.PurchaseHint;
            Rect actionArea = new Rect(frame.x + 184f, frame.y + 106f + extraHeight, 300f, 36f);
            // A hint starting with "Bank " is treated as a shortfall message. It is drawn in the
            // danger colour, and no action prompt is shown.
            if (requirement != null && requirement.StartsWith("Bank ", StringComparison.Ordinal))
            {
                if (_shopShortfallStyle == null)
                {
                    _shopShortfallStyle = new GUIStyle(VaultUI.Body)
                    {
                        fontSize = 20,
                        wordWrap = false,
                        alignment = TextAnchor.MiddleLeft
                    };
                }

                OutlinedText(actionArea, requirement, _shopShortfallStyle, VaultTheme.Danger);
                return;
            }

            if (_shopPromptStyle == null)
            {
                _shopPromptStyle = new GUIStyle(_promptStyle)
                {
                    alignment = TextAnchor.MiddleLeft
                };
            }

            InputPrompts.ActionLabel(actionArea, requirement, _shopPromptStyle);
        }

        /// <summary>
        /// Four dark copies offset 1 pixel left, right, up and down form the outline. The coloured
        /// text goes on top, and the style's original text colour is restored.
        /// </summary>
        private static void OutlinedText(Rect rect, string text, GUIStyle style, Color color)
        {
            Color previous = style.normal.textColor;
            style.normal.textColor = new Color(0.015f, 0.012f, 0.008f, 0.95f);
            GUI.Label(new Rect(rect.x - 1f, rect.y, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x + 1f, rect.y, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x, rect.y - 1f, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x, rect.y + 1f, rect.width, rect.height), text, style);
            style.normal.textColor = color;
            GUI.Label(rect, text, style);
            style.normal.textColor = previous;
        }

        private void DrawToast()
        {
            // No toast while the inventory or upgrade tree is open, after it expires, or when the
            // text is empty.
            if (_inventoryOpen || _upgradeTreeOpen || Time.unscaledTime >= _notificationUntil
                || string.IsNullOrEmpty(_notification))
            {
                return;
            }

            string text = InputPrompts.FormatText(_notification);
            // Width is the one-line text width plus 28 pixels of padding, clamped to 200–440.
            // Height is the text wrapped at width−28 plus 16, with a minimum of 38.
            float width = Mathf.Clamp(VaultUI.Center.CalcSize(new GUIContent(text)).x + 28f,
                200f, 440f);
            float height = Mathf.Max(38f, VaultUI.Center.CalcHeight(new GUIContent(text), width - 28f) + 16f);
            // While gameplay is blocked, the toast is pinned at y=32. Otherwise it sits just above
            // _hudMessageBottom.
            Rect toast = new Rect((_uiWidth - width) / 2f, BlocksGameplay ? 32f : _hudMessageBottom - height,
                width, height);
            Color previous = GUI.color;
            // Fades out over the last QolHintFadeDuration seconds before _notificationUntil. The
            // colour is set to white with that alpha, replacing the previous GUI.color instead of
            // scaling it.
            GUI.color = new Color(1f, 1f, 1f,
                Mathf.Clamp01((_notificationUntil - Time.unscaledTime) / QolHintFadeDuration));
            DrawHudSurface(toast);
            GUI.Label(new Rect(toast.x + 14f, toast.y + 8f, toast.width - 28f,
                toast.height - 16f), text, _centerStyle);
            GUI.color = previous;
        }

        /// <summary>
        /// The accent is picked from BrowserAccents by the current _browserBranch index.
        /// </summary>
        private Color BrowserAccent => BrowserAccents[_browserBranch];

        private Rect ProficiencyPointsRect => new Rect(_uiWidth - 400f, 24f, 200f, 40f);

        private void DrawProficiencyHeader()
        {
            VaultUI.Fill(new Rect(0f, 0f, _uiWidth, 88f), BrowserInk, 0f);
            VaultTheme.DrawPanel(new Rect(12f, 10f, _uiWidth - 24f, 72f), VaultTheme.Gold, false);
            // The final-build view shows spent points and a Stats button that leaves this view for
            // the stats panel. Back only closes this view.
            if (_finalBuildTreeOpen)
            {
                GUI.Label(new Rect(BrowserLeft, 22f, 380f, 44f), "Your final build", VaultUI.Title);
                if (BrowserButton(new Rect(_uiWidth - 688f, 24f, 104f, 40f), "Stats"))
                {
                    _finalBuildTreeOpen = false;
                    _proficiencyStatsOpen = true;
                }
                GUI.Box(ProficiencyPointsRect, GUIContent.none, VaultUI.Theme.PanelStyle);
                GUI.Label(new Rect(ProficiencyPointsRect.x + 14f, 27f, ProficiencyPointsRect.width - 28f, 32f),
                    $"{_progress.SpentSkillPoints} POINTS SPENT", _browserPoints);

                if (BrowserButton(new Rect(_uiWidth - 175f, 24f, 151f, 40f), "Back  [Esc]"))
                {
                    _finalBuildTreeOpen = false;
                }
                VaultUI.Rule(BrowserLeft, 86f, _uiWidth - BrowserLeft - 24f);
                return;
            }

            GUI.Label(new Rect(BrowserLeft, 22f, 380f, 44f),
                _progress.UsesLegacySkillTree ? "Proficiencies · v1.0" : "Proficiencies",
                VaultUI.Title);
            if (BrowserButton(new Rect(_uiWidth - 688f, 24f, 104f, 40f), _proficiencyStatsOpen ? "Back" : "Stats"))
            {
                ToggleBuildStats();
            }
            GUI.Box(ProficiencyPointsRect, GUIContent.none, VaultUI.Theme.PanelStyle);
            VaultUI.Coin(new Rect(ProficiencyPointsRect.x + 10f, ProficiencyPointsRect.y + 7f, 26f, 26f));
            // Pluralises the label, so 1 gives "1 POINT" and 0 gives "0 POINTS".
            GUI.Label(new Rect(ProficiencyPointsRect.x + 46f, 27f, 150f, 32f),
                $"{_progress.AvailableSkillPoints} POINT{(_progress.AvailableSkillPoints == 1 ? "" : "S")}",
                _browserPoints);

            if (BrowserButton(new Rect(_uiWidth - 175f, 24f, 151f, 40f), "Close  [" + SkillBinding + "]"))
            {
                CloseUpgradeTree();
            }
            VaultUI.Rule(BrowserLeft, 86f, _uiWidth - BrowserLeft - 24f);
        }

        /// <summary>
        /// _browserButton serves as the marker that every browser style is already built. All
        /// styles, plus the icon warmup, are created together on the first call only.
        /// </summary>
        private void EnsureBrowserArt()
        {
            if (_browserButton != null)
            {
                return;
            }

            BeginProficiencyIconWarmup();
            _browserBody = new GUIStyle(VaultUI.Body) { fontSize = 18, alignment = TextAnchor.UpperLeft };
            _browserTitle = new GUIStyle(VaultUI.Heading) { fontSize = 24, wordWrap = true };
            _browserSmall = new GUIStyle(VaultUI.Small) { fontSize = 16 };
            _browserButton = new GUIStyle(VaultUI.Theme.Compact)
            {
                fontSize = 18,
                wordWrap = false,
                padding = new RectOffset(10, 10, 0, 0)
            };
            _browserPrimaryButton = new GUIStyle(VaultUI.Theme.CompactPrimary)
            {
                fontSize = 18,
                wordWrap = false,
                padding = new RectOffset(10, 10, 0, 0)
            };
            _browserButton.hover.textColor = Color.white;
            _browserButton.active.textColor = Color.white;
            _browserLabel = new GUIStyle(VaultUI.Caption) { fontSize = 16 };
            _browserNavTitle = new GUIStyle(VaultUI.Heading) { fontSize = 20 };
            _browserNavSub = new GUIStyle(VaultUI.Small) { fontSize = 13, wordWrap = false };
            _browserHeroTitle = new GUIStyle(VaultUI.Title) { fontSize = 36 };
            _browserPoints = new GUIStyle(VaultUI.Heading) { font = VaultUI.Body.font };
            // The 14-pixel border lets the card background stretch as a nine-slice without
            // distorting its corners.
            _browserCard = new GUIStyle { border = new RectOffset(14, 14, 14, 14) };
            // The card texture is loaded only outside play mode.
            if (_browserCardTexture == null && !Application.isPlaying)
            {
                _browserCardTexture = Resources.Load<Texture2D>("UI/VaultComic/UpgradeCard");
            }

            _browserCard.normal.background = _browserCardTexture;
            // The card variants copy the base browser styles and switch their text to ink or muted
            // colours.
            _browserCardBody = new GUIStyle(_browserBody);
            _browserCardBody.normal.textColor = BrowserInk;
            _browserCardSmall = new GUIStyle(_browserSmall);
            _browserCardSmall.normal.textColor = BrowserCardMuted;
            _browserCardTitle = new GUIStyle(_browserTitle);
            _browserCardTitle.normal.textColor = BrowserInk;
            _browserCardHero = new GUIStyle(_browserHeroTitle);
            _browserCardHero.normal.textColor = BrowserInk;
            _browserCardLabel = new GUIStyle(_browserLabel);
            _browserCardLabel.normal.textColor = BrowserCardMuted;
        }

        private void BrowserUpgradeCard(Rect rect)
        {
            // A dark copy offset 3 pixels right and 5 down acts as a drop shadow. The card itself
            // is drawn only on Repaint events.
            VaultUI.Fill(new Rect(rect.x + 3f, rect.y + 5f, rect.width, rect.height), BrowserInk, 8f);
            if (Event.current.type == EventType.Repaint)
            {
                _browserCard.Draw(rect, GUIContent.none, false, false, false, false);
            }
        }

        private void BrowserPanel(Rect rect, Color accent, bool emphasized = false)
        {
            VaultTheme.DrawPanel(rect, accent, emphasized);
        }

        private bool BrowserButton(Rect rect, string label, bool primary = false)
        {
            return VaultUI.ActionButton(rect, label, primary ? _browserPrimaryButton : _browserButton,
                !primary, true);
        }

        private void BrowserEmblem(Rect rect, SkillId id, Color accent)
        {
            VaultTheme.DrawSeal(rect);
            // The icon is inset 24% on each side of the seal, so a 100-pixel seal holds a 52-pixel
            // icon.
            float inset = rect.width * 0.24f;
            DrawProficiencyIcon(new Rect(rect.x + inset, rect.y + inset,
                    rect.width - inset * 2f, rect.height - inset * 2f), id, accent);
        }

        /// <summary>
        /// Centres a 1220-pixel layout with a 24-pixel minimum margin. At a UI width of 1920,
        /// BrowserLeft is 350, content starts at 558, and content width is min(980, 1338) = 980.
        /// </summary>
        private float BrowserLeft => Mathf.Max(24f, (_uiWidth - 1220f) * 0.5f);
        private float BrowserContentX => BrowserLeft + 208f;
        private float BrowserContentWidth => Mathf.Min(980f, _uiWidth - BrowserContentX - 24f);
    }
}
