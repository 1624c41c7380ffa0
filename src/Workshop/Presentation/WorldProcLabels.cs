/*
 * Draws up to four floating perk texts from the owner's ProcWidgets on an overlay canvas.
 * Initialize detaches this object to the scene root and adds the canvas and scaler. LateUpdate
 * then calls Present each frame, which projects each widget's world position to the screen and
 * creates a label the first time a slot is shown. Present also animates each label's rise, pop
 * scale and fade from the widget's Started and Updated times.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GoldDigger
{
    /// <summary>
    /// Canvas Screen Space Overlay draws all perk pop text after 3D rendering.
    /// </summary>
    public sealed class WorldProcLabels : MonoBehaviour
    {
        public const float Lifetime = 0.85f;

        private ToolController _owner;
        private UnityEngine.Camera _camera;
        private readonly Text[] _faces = new Text[4];
        private readonly string[] _messages = new string[4];
        private Font _font;
        private RectTransform _canvasRect;

        public void Initialize(ToolController owner, UnityEngine.Camera camera)
        {
            _owner = owner;
            _camera = camera;
            _font = Resources.Load<Font>("UI/Fonts/Bangers-Regular");
            // Detached to the scene root so the overlay does not follow its creator's transform.
            transform.SetParent(null, false);
            name = "Perk pops overlay";
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20;
            canvas.targetDisplay = camera != null ? camera.targetDisplay : 0;
            _canvasRect = (RectTransform)canvas.transform;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout units refer to a 1120×800 screen, scaled with Expand so the whole reference
            // area stays visible.
            scaler.referenceResolution = new Vector2(1120f, 800f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
        }

        private Text CreateLabel()
        {
            var container = new GameObject("Perk pop", typeof(RectTransform));
            container.transform.SetParent(transform, false);
            var label = container.AddComponent<Text>();
            label.font = _font;
            label.fontSize = 36;
            label.supportRichText = true;
            label.alignment = TextAnchor.LowerCenter;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.lineSpacing = 0.82f;
            label.raycastTarget = false;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            label.rectTransform.pivot = new Vector2(0.5f, 0f);
            label.rectTransform.sizeDelta = new Vector2(420f, 92f);
            var shadow = container.AddComponent<Shadow>();
            shadow.effectColor = new Color(0.035f, 0.045f, 0.04f, 0.9f);
            shadow.effectDistance = new Vector2(1f, -1f);
            return label;
        }

        private void LateUpdate()
        {
            Present(Time.time);
        }

        /// <summary>Projects the 4 proc message slots to screen space each frame so text sits above its source entity.</summary>
        public void Present(float now)
        {
            if (_owner == null || _camera == null) return;
            for (int i = 0; i < _faces.Length; i++)
            {
                // Slots beyond the widget count get a default widget, which stays hidden because
                // exists is false.
                bool exists = i < _owner.ProcWidgets.Count;
                var widget = exists ? _owner.ProcWidgets[i] : default;
                // age counts from Started and drives the rise, scale and fade-in. remaining counts
                // from Updated, so refreshing a widget keeps it shown for 0.85 s after its latest
                // update.
                float age = now - widget.Started;
                float remaining = Lifetime - (now - widget.Updated);
                var p = widget.Position + Vector3.up * 0.16f;
                var screenPoint = _camera.WorldToViewportPoint(p);
                // Viewport z is depth in world units, so points behind or closer than the near
                // plane, or outside the 0–1 viewport square, are hidden.
                bool visible = exists && age >= 0f && remaining > 0f && _owner.isActiveAndEnabled
                               && screenPoint.z > _camera.nearClipPlane
                               && screenPoint.x >= 0f && screenPoint.x <= 1f
                               && screenPoint.y >= 0f && screenPoint.y <= 1f;
                if (!visible)
                {
                    if (_faces[i] != null) _faces[i].gameObject.SetActive(false);
                    continue;
                }
                if (_faces[i] == null) _faces[i] = CreateLabel();
                var label = _faces[i];
                label.gameObject.SetActive(true);
                // The text is rebuilt only when the message changes. The first line is wrapped in
                // a size-24 tag while the rest keeps size 36, so "A\nB" becomes
                // "<size=24>A</size>\nB".
                if (_messages[i] != widget.Text)
                {
                    _messages[i] = widget.Text;
                    int split = widget.Text.IndexOf('\n');
                    label.text = split < 0 ? widget.Text : "<size=24>" + widget.Text.Substring(0, split) + "</size>" + widget.Text.Substring(split);
                }
                // A null camera is passed because an overlay canvas maps screen pixels directly.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_canvasRect, _camera.WorldToScreenPoint(p), null, out var anchored);
                // Rises 24 units per second of age, capped at Lifetime, so at most 20.4 units.
                label.rectTransform.anchoredPosition = anchored + Vector2.up * (Mathf.Min(age, Lifetime) * 24f);
                // Scale pops from 0.75 to 1.1 over the first 0.07 s, then settles to 1 over the
                // next 0.11 s.
                float scale = age < 0.07f ? Mathf.Lerp(0.75f, 1.1f, age / 0.07f) : Mathf.Lerp(1.1f, 1f, Mathf.Clamp01((age - 0.07f) / 0.11f));
                label.rectTransform.localScale = Vector3.one * scale;
                var c = widget.Color;
                // Alpha fades in over 0.035 s and out over the last 0.35 s; for example, remaining
                // 0.175 halves it.
                c.a *= Mathf.Clamp01(age / 0.035f) * Mathf.Clamp01(remaining / 0.35f);
                label.color = c;
            }
        }
    }
}
