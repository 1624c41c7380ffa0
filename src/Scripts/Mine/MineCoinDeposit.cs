/*
 * Describes one coin deposit's footprint in local X/Z metres, rotated by heading around its
 * transform. A Bowl is a stretched circle of 0.84 × radius; other forms use the outline, or a
 * preset scaled by radius when fewer than three points are set, and Spill outlines are smoothed
 * twice. SignedDistance gives the depth inside the footprint, StartingWeight turns that depth into
 * a relative coin weight, and SamplingBounds gives a flat world box covering the footprint plus
 * its apron. The preset and the smoothed contour are cached and rebuilt when their inputs change.
 */
using System;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed class MineCoinDeposit : MonoBehaviour
    {
        public string stableId;
        [Min(0.5f)] public float radius = 2.8f;
        [Min(0.01f)] public float weight = 1f;
        public Vector2 stretch = Vector2.one;
        [Min(.03f), Tooltip("Relative starting depth. The field scales all deposits together to exactly one million coins.")]
        public float depth = 1f;
        public float heading;
        [Tooltip("Local X/Z polygon in metres for carpets, spills and ridges. Empty uses the form's preset. Rotate with Heading.")]
        public Vector2[] outline = Array.Empty<Vector2>();
        [Min(0f), Tooltip("Small edge irregularity in metres for polygon footprints.")]
        public float edgeVariation = 0.2f;
        public int shapeSeed;
        public MineDepositForm form;
        /// <summary>
        /// The preset cache is rebuilt whenever form or radius differs from the values it was built
        /// with.
        /// </summary>
        Vector2[] _preset;
        MineDepositForm _presetForm;
        float _presetRadius;

        /// <summary>
        /// Extra margin around the footprint. A Bowl with radius 2.8 and stretch 1 gives 2.8 × 0.81
        /// = 2.268; other forms use 1.6 × depth but at least 1.2, so depth 1 gives 1.6.
        /// </summary>
        public float Apron => form == MineDepositForm.Bowl ? radius * .81f * Mathf.Max(stretch.x, stretch.y) : Mathf.Max(1.2f, depth * 1.6f);
        Vector2[] _contour;
        Vector2[] _contourSource;

        public Vector2[] Contour
        {
            get
            {
                // Only Spill outlines are rounded; every other form returns its outline as-is.
                var source = Outline;
                if (form != MineDepositForm.Spill) return source;
                // The cache is keyed on array identity, and OnValidate clears it after inspector
                // edits.
                if (_contour != null && _contourSource == source) return _contour;
                _contourSource = source;
                for (int smoothing = 0; smoothing < 2; smoothing++)
                {
                    var smoothed = new Vector2[source.Length * 2];
                    for (int i = 0; i < source.Length; i++)
                    {
                        var next = source[(i + 1) % source.Length];
                        // Corner cutting keeps the points at 1/4 and 3/4 along each edge, wrapping
                        // from the last point to the first. Each pass doubles the count, so the
                        // 13-point preset becomes 52 points.
                        smoothed[i * 2] = Vector2.Lerp(source[i], next, .25f);
                        smoothed[i * 2 + 1] = Vector2.Lerp(source[i], next, .75f);
                    }
                    source = smoothed;
                }
                return _contour = source;
            }
        }

        void OnValidate() => _contour = null;

        /// <summary>Portable omitted-outline footprint offsets in metres.</summary>
        public Vector2[] Outline
        {
            get
            {
                if (outline != null && outline.Length >= 3) return outline;
                if (_preset == null || _presetForm != form || _presetRadius != radius)
                {
                    _preset = Preset(form, radius); _presetForm = form; _presetRadius = radius;
                }
                return _preset;
            }
        }

        public Vector2 ToLocal(Vector3 world)
        {
            // Undoes the heading rotation and drops height, so local points can be compared with
            // the outline; ToWorld is the inverse.
            var offset = Quaternion.Euler(0, -heading, 0) * (world - transform.position);
            return new Vector2(offset.x, offset.z);
        }

        public Vector3 ToWorld(Vector2 local) => transform.position + Quaternion.Euler(0, heading, 0) * new Vector3(local.x, 0, local.y);

        public Bounds SamplingBounds
        {
            get
            {
                // Expand grows the total size, so expanding a zero-size box by 2 × safeRim gives
                // half-extents of safeRim. For radius 2.8 and stretch 1 that is 2.352 + 2.268 =
                // 4.62. The height stays zero.
                var result = new Bounds(transform.position, Vector3.zero);
                if (form == MineDepositForm.Bowl)
                {
                    var safeRim = radius * .84f * Mathf.Max(SafeStretch.x, SafeStretch.y) + Apron;
                    result.Expand(new Vector3(safeRim * 2, 0, safeRim * 2));
                }
                else foreach (var point in Outline) result.Encapsulate(ToWorld(Vector2.Scale(point, SafeStretch)));
                if (form != MineDepositForm.Bowl)
                    result.Expand(new Vector3((Apron + edgeVariation) * 2, 0, (Apron + edgeVariation) * 2));
                return result;
            }
        }

        /// <summary>
        /// Clamping to 0.1 keeps the divisions and scaling in SignedDistance away from zero or
        /// negative stretch.
        /// </summary>
        Vector2 SafeStretch => new Vector2(Mathf.Max(.1f, stretch.x), Mathf.Max(.1f, stretch.y));

        /// <summary>Positive inside local form; negative outside.</summary>
        public float SignedDistance(Vector2 point)
        {
            if (form == MineDepositForm.Bowl)
            {
                var safeStretch = SafeStretch;
                // Measures the distance in unstretched space, then scales it by the smaller
                // stretch. With radius 2.8 and stretch 1, the centre scores 2.352 and the rim
                // scores 0.
                return (radius * .84f - new Vector2(point.x / safeStretch.x, point.y / safeStretch.y).magnitude) * Mathf.Min(safeStretch.x, safeStretch.y);
            }
            var contour = Contour; var safe = SafeStretch;
            bool inside = false; float best = float.PositiveInfinity;
            for (int i = 0, previous = contour.Length - 1; i < contour.Length; previous = i++)
            {
                var a = Vector2.Scale(contour[previous], safe); var b = Vector2.Scale(contour[i], safe);
                var delta = b - a;
                // The projection is clamped to the segment, and the 1e-6 floor prevents dividing
                // by zero for repeated points.
                float t = Mathf.Clamp01(Vector2.Dot(point - a, delta) / Mathf.Max(1e-6f, delta.sqrMagnitude));
                best = Mathf.Min(best, (point - a - delta * t).sqrMagnitude);
                // Even-odd ray crossing: each edge crossing the horizontal line through the point
                // on its left toggles inside.
                if ((a.y > point.y) != (b.y > point.y) && point.x < (b.x - a.x) * (point.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            // Perlin noise offset by shapeSeed shifts the edge by roughly ±edgeVariation, so
            // deposits with the same outline still differ.
            float edge = (Mathf.PerlinNoise(point.x * .8f + shapeSeed * .173f, point.y * .8f + 71.1f) - .5f) * edgeVariation * 2;
            return Mathf.Sqrt(best) * (inside ? 1 : -1) + edge;
        }

        public float StartingWeight(Vector2 local, float inside)
        {
            // Points on or outside the edge start with no coins.
            if (inside <= 0) return 0;
            if (form == MineDepositForm.Bowl)
            {
                var safeStretch = SafeStretch;
                var rim = inside / (Mathf.Min(safeStretch.x, safeStretch.y) * radius * .84f);
                float noise = Mathf.PerlinNoise(local.x * .9f + shapeSeed * .173f, local.y * .9f + 17.3f);
                // Rises from 0 at the rim to depth × weight at the centre, curved by the exponent
                // 1.45, and varies by noise between 0.65× and 1.35×.
                return Mathf.Pow(rim, 1.45f) * depth * weight * Mathf.Lerp(.65f, 1.35f, noise);
            }
            float polygonNoise = Mathf.PerlinNoise(local.x * .32f + shapeSeed * .173f, local.y * .32f + 17.3f);
            // Ramps up linearly from the edge, then plateaus at about depth. With depth 1, the
            // plateau starts roughly 2.08 m inside the edge.
            return Mathf.Min(depth * Mathf.Lerp(.9f, 1.1f, polygonNoise), inside * .48f) * weight;
        }

        /// <summary>
        /// Carpet is a 2 × 6 rectangle and Ridge is 4 × 3; any other form gets the irregular
        /// 13-point shape. Each is scaled by size × 0.65, so size 2.8 makes a Carpet 3.64 × 10.92
        /// m.
        /// </summary>
        public static Vector2[] Preset(MineDepositForm shape, float size = 2.8f) => shape switch
        {
            MineDepositForm.Carpet => new[] { new Vector2(-1, -3), new Vector2(1, -3), new Vector2(1, 3), new Vector2(-1, 3) },
            MineDepositForm.Ridge => new[] { new Vector2(-2, -1.5f), new Vector2(2, -1.5f), new Vector2(2, 1.5f), new Vector2(-2, 1.5f) },
            _ => new[]
            {
                new Vector2(-1.6f,-1.8f), new Vector2(-.2f,-2.5f), new Vector2(.8f,-1.7f), new Vector2(.45f,-.5f),
                new Vector2(2f,-.2f), new Vector2(2.3f,.8f), new Vector2(.7f,1.4f), new Vector2(.2f,2.5f), new Vector2(-1.2f,2.1f),
                new Vector2(-.6f,.5f), new Vector2(-1.8f,.7f), new Vector2(-2.3f,-.2f), new Vector2(-1.1f,-.7f)
            },
        } is Vector2[] points ? Scaled(points, size) : default;

        static Vector2[] Scaled(Vector2[] source, float size)
        {
            // Scaling in place is harmless here, because Preset builds a new array on every call.
            for (int i = 0; i < source.Length; i++) source[i] *= size * .65f;
            return source;
        }

        void OnDrawGizmosSelected()
        {
            // 48 steps of π/24 make a full turn around the stretched bowl rim.
            Vector2 Circle(int n) => Vector2.Scale(new Vector2(Mathf.Cos(n * Mathf.PI / 24), Mathf.Sin(n * Mathf.PI / 24)) * radius * .84f, SafeStretch);
            Gizmos.color = new Color(1, .7f, .15f, .8f);
            if (form == MineDepositForm.Bowl)
                for (int i = 0; i < 48; i++) Gizmos.DrawLine(ToWorld(Circle(i)), ToWorld(Circle(i + 1)));
            else foreach (var (a, b) in Segments(Contour)) Gizmos.DrawLine(ToWorld(Vector2.Scale(a, SafeStretch)), ToWorld(Vector2.Scale(b, SafeStretch)));
            Gizmos.color = new Color(1, .7f, .15f, .25f);
            var bounds = SamplingBounds; Gizmos.DrawWireCube(bounds.center, bounds.size + Vector3.up * .02f);
        }

        static System.Collections.Generic.IEnumerable<(Vector2, Vector2)> Segments(Vector2[] points)
        {
            // The last segment wraps back to the first point, closing the outline.
            for (int i = 0; i < points.Length; i++) yield return (points[i], points[(i + 1) % points.Length]);
        }
    }
}
