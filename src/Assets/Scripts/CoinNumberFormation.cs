/*
 * Lays out a short decimal string as piles of coins under one generated child object. Rebuild
 * checks the settings and gets column footprints from one of two layouts. MakeColumns uses a
 * jittered hexagonal grid inside each glyph. MakeOrganicColumns uses a wobbled grid spaced by
 * DiskGrid, with heights weighted by closeness to the stroke and a few loose outliers. Rebuild
 * then replaces the previous generated root with one pile of mesh-renderer coins per column. Both
 * layouts walk a cursor left to right in glyph units and test points with GlyphDistance against
 * cached polylines. In organic mode OrganicOffsets gives every round above the bottom a small
 * lean; Configure only stores settings, while SetNumber and Rebuild build at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger
{
    /// <summary>
    /// Owns one generated root whose descendants are plain coin objects carrying only a MeshFilter
    /// and a MeshRenderer.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CoinNumberFormation : MonoBehaviour
    {
        /// <summary>
        /// ValidateNumber accepts 1 to 16 characters, digits and full stops only, with at least one
        /// digit.
        /// </summary>
        [SerializeField]
        private string number = "20.000";

        /// <summary>
        /// World size of a coin across its widest side; every layout position is a multiple of it.
        /// </summary>
        [SerializeField, Min(0.02f)]
        private float coinDiameter = 0.28f;

        /// <summary>
        /// MakeColumns draws heights from 1 to this value, while the organic layout weights them by
        /// closeness to the stroke.
        /// </summary>
        [SerializeField, Range(1, 5)]
        private int maximumStack = 3;

        /// <summary>
        /// One seed drives column layout and coin spins, and, xored with 7991, the organic round
        /// offsets, so equal settings rebuild the same formation.
        /// </summary>
        [SerializeField]
        private int seed = 20000;

        [SerializeField]
        private Mesh coinMesh;

        [SerializeField]
        private Material coinMaterial;

        /// <summary>
        /// Selects MakeOrganicColumns with OrganicOffsets instead of the regular MakeColumns grid.
        /// </summary>
        [SerializeField]
        private bool organicPile;

        /// <summary>
        /// Serialized though hidden, so a formation built in the editor is remembered and Awake
        /// does not build it again.
        /// </summary>
        [SerializeField, HideInInspector]
        private Transform generated;

        /// <summary>
        /// Glyph polylines keyed by character, filled lazily by GlyphPath and shared by every
        /// instance.
        /// </summary>
        private static readonly Dictionary<char, Vector2[]> Paths = new Dictionary<char, Vector2[]>();

        public string Number { get { return number; } }
        public float CoinDiameter { get { return coinDiameter; } }
        public Transform Generated { get { return generated; } }
        public bool OrganicPile { get { return organicPile; } }
        /// <summary>
        /// Counts the MeshFilters under the generated root, one per coin; zero before the first
        /// build.
        /// </summary>
        public int CoinCount => generated == null ? 0 : generated.GetComponentsInChildren<MeshFilter>().Length;

        /// <summary>
        /// Builds only when nothing has been generated and both assets are set, so a missing mesh
        /// or material skips building here instead of throwing.
        /// </summary>
        private void Awake()
        {
            if (generated == null && coinMesh != null && coinMaterial != null)
            {
                Rebuild();
            }
        }

        /// <summary>
        /// Stores settings without building, so call Rebuild afterwards. A bad value, asset or
        /// diameter throws before any field changes, while stacks is clamped to 1..5.
        /// </summary>
        public void Configure(Mesh mesh, Material material, string value, float diameter = 0.28f, int stacks = 3, int randomSeed = 20000, bool organic = false)
        {
            ValidateNumber(value);
            if (mesh == null || material == null)
            {
                throw new ArgumentException("Assign the game coin mesh and material.");
            }

            if (float.IsNaN(diameter) || float.IsInfinity(diameter) || diameter < 0.02f)
            {
                throw new ArgumentOutOfRangeException("diameter");
            }

            coinMesh = mesh;
            coinMaterial = material;
            number = value;
            coinDiameter = diameter;
            maximumStack = Mathf.Clamp(stacks, 1, 5);
            seed = randomSeed;
            organicPile = organic;
        }

        /// <summary>
        /// The value is checked before it is stored, so a rejected string keeps the old one. It is
        /// assigned before Rebuild, so if Rebuild throws, the new value stays.
        /// </summary>
        public void SetNumber(string value)
        {
            ValidateNumber(value);
            number = value;
            Rebuild();
        }

        /// <summary>
        /// For example, "20.000" and "7." pass, while "..", "1,5" and strings of 17 characters
        /// throw.
        /// </summary>
        public static void ValidateNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 16)
            {
                throw new ArgumentException("Use 1–16 characters: digits with optional full stops.");
            }

            bool hasDigit = false;
            foreach (char c in value)
            {
                if (c >= '0' && c <= '9')
                {
                    hasDigit = true;
                }
                else if (c != '.')
                {
                    throw new ArgumentException("Coin numbers support digits and full stops only.");
                }
            }

            if (!hasDigit)
            {
                throw new ArgumentException("The number must contain a digit.");
            }
        }

        /// <summary>
        /// One pile footprint. position is on the ground plane (x maps to local x, y to local z)
        /// and height is the coin count. glyph and offset record the character and its cursor in
        /// glyph units, and loose marks a scattered outlier. MakeColumns leaves glyph as '\0'.
        /// </summary>
        public readonly struct Column
        {
            public readonly Vector2 position;
            public readonly int height;
            public readonly char glyph;
            public readonly float offset;
            public readonly bool loose;

            public Column(Vector2 p, int h, char g = '\0', float origin = 0, bool scattered = false)
            {
                position = p; height = h; glyph = g; offset = origin; loose = scattered;
            }
        }

        [ContextMenu("Rebuild coin number")]
        public void Rebuild()
        {
            // Every check and the column layout run before the old formation is destroyed, so an
            // exception leaves the previous coins in place.
            ValidateNumber(number);
            if (coinMesh == null || coinMaterial == null)
            {
                throw new InvalidOperationException("Assign a coin mesh and material before rebuilding.");
            }
            if (!float.IsFinite(coinDiameter) || coinDiameter < 0.02f)
            {
                throw new InvalidOperationException("Coin diameter must be finite and at least 0.02.");
            }

            List<Column> columns = organicPile
                ? MakeOrganicColumns(number, coinDiameter, seed, maximumStack)
                : MakeColumns(number, coinDiameter, seed, maximumStack);

            // Orient the thin axis of the supplied mesh to the world's up axis.
            Vector3 size = coinMesh.bounds.size;
            // The smallest bounds extent is taken as the thickness axis, with ties preferring x,
            // then y; a 1 x 0.1 x 1 mesh keeps its y axis up.
            Quaternion meshUp = Quaternion.FromToRotation(
                size.x <= size.y && size.x <= size.z ? Vector3.right
                : size.y <= size.z ? Vector3.up : Vector3.forward, Vector3.up);
            // Scales the widest extent to coinDiameter; for that mesh with diameter 0.28,
            // diskScale is 0.28 and coinThickness 0.028.
            float diskScale = coinDiameter / Mathf.Max(size.x, size.y, size.z);
            float coinThickness = Mathf.Min(size.x, size.y, size.z) * diskScale;
            if (coinThickness <= 0)
            {
                throw new InvalidOperationException("The coin mesh has no thickness.");
            }

            if (generated != null)
            {
                // Destroy in play mode waits until the end of the frame, so the old root is hidden
                // at once to avoid showing two formations. Edit mode needs DestroyImmediate.
                generated.gameObject.SetActive(false);
                if (Application.isPlaying)
                {
                    Destroy(generated.gameObject);
                }
                else
                {
                    DestroyImmediate(generated.gameObject);
                }
            }

            generated = new GameObject("Generated coin number").transform;
            generated.SetParent(transform, false);
            // The generator is consumed in column order and then layer order, so equal settings
            // give equal spins.
            System.Random random = new System.Random(seed);

            // Choose each column's exposed order first, then build low layers first
            // so every lower round is present before a higher one is created.
            var order = organicPile ? OrganicOffsets(columns, coinDiameter, seed) : null;
            for (int c = 0; c < columns.Count; c++)
            {
                Transform pile = new GameObject("Stack " + c).transform;
                pile.SetParent(generated, false);
                pile.localPosition = new Vector3(columns[c].position.x, 0, columns[c].position.y);

                // Each exposed column receives one offset per level, so in organic mode the offset
                // count matches the column height.
                int coinsInColumn = organicPile ? order[c].Count : columns[c].height;
                for (int layer = 0; layer < coinsInColumn; layer++)
                {
                    // Keep the number level, but give rounds a loose random spin.
                    Quaternion spin = Quaternion.AngleAxis((float)random.NextDouble() * 360f, Vector3.up) * meshUp;
                    // Rounds sit flush: round n has its centre at thickness * (n + 0.5), so round
                    // 0 rests on the ground.
                    Vector3 center = new Vector3(0, coinThickness * (layer + 0.5f), 0);
                    if (organicPile)
                    {
                        center += new Vector3(order[c][layer].x, 0, order[c][layer].y);
                    }

                    GameObject coin = new GameObject("Coin " + layer);
                    coin.transform.SetParent(pile, false);
                    // Subtracting the rotated, scaled bounds centre places the mesh's visual
                    // centre on the computed point even when its pivot is off centre.
                    coin.transform.localPosition = center - spin * (coinMesh.bounds.center * diskScale);
                    coin.transform.localRotation = spin;
                    coin.transform.localScale = Vector3.one * diskScale;

                    MeshFilter filter = coin.AddComponent<MeshFilter>();
                    filter.sharedMesh = coinMesh;
                    MeshRenderer renderer = coin.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = coinMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                    renderer.receiveShadows = true;
                }
            }
        }

        /// <summary>
        /// Uses the same glyph coordinates as MakeColumns, scaled to 1.6 diameters per glyph unit
        /// so each glyph holds more coins. DiskGrid keeps every footprint at least 1.025 diameters
        /// from the others, across all characters.
        /// </summary>
        public static List<Column> MakeOrganicColumns(string value, float diameter, int randomSeed, int stacks)
        {
            ValidateNumber(value);
            if (!float.IsFinite(diameter) || diameter < 0.02f)
            {
                throw new ArgumentOutOfRangeException(nameof(diameter));
            }

            stacks = Mathf.Clamp(stacks, 1, 5);
            const float scale = 1.6f;
            List<Column> columns = new List<Column>();
            DiskGrid grid = new DiskGrid(diameter * 1.025f);
            System.Random random = new System.Random(randomSeed);
            float coinSize = diameter * scale;
            float width = 0;
            foreach (char symbol in value)
            {
                // Digits advance 7.6 glyph units and stops 2.8. "20.000" is 40.8 wide; removing
                // the 1.2 trailing gap and halving starts the cursor at -19.8.
                width += symbol == '.' ? 2.8f : 7.6f;
            }
            float cursor = -(width - 1.2f) * 0.5f;

            foreach (char symbol in value)
            {
                if (symbol == '.')
                {
                    // A stop is three single piles in a triangle around glyph point (0.65, 0.65),
                    // capped at three coins. Their gaps of 1.04 and about 1.039 diameters clear
                    // the spacing. If an earlier coin is too close, the build throws rather than
                    // dropping a stop coin.
                    Vector2 stopCenter = new Vector2(cursor + 0.65f, -4.75f) * coinSize;
                    foreach (Vector2 offset in new[] { new Vector2(-.52f, -.3f), new Vector2(.52f, -.3f), new Vector2(0, .6f) })
                    {
                        Vector2 stopPoint = stopCenter + offset * diameter;
                        if (!grid.Clear(stopPoint))
                        {
                            throw new InvalidOperationException("A loose coin blocked the full stop.");
                        }

                        grid.Add(stopPoint);
                        columns.Add(new Column(stopPoint, Mathf.Min(stacks, 3), symbol, cursor));
                    }
                    cursor += 2.8f;
                    continue;
                }

                // Rows -1..20 and columns -1..11 at 1.06 source units, divided by 1.6, cover about
                // 7.6 by 11.5 glyph units. That spans the digit box with a margin, and
                // neighbouring points land about 1.06 diameters apart in the world.
                for (int row = -1; row <= 20; row++)
                {
                    for (int col = -1; col <= 11; col++)
                    {
                        Vector2 source = new Vector2(col * 1.06f + (row & 1) * 0.53f, row * 1.06f * 0.8660254f);
                        // A sine wobble of up to 0.07 source units, phased by seed and position,
                        // bends the rows; the random term adds at most 0.004. The random draws
                        // happen for every grid point, masked or not, so the sequence is fixed for
                        // a given text and seed.
                        source += new Vector2(Mathf.Sin(source.y * 0.4f + randomSeed % 31), Mathf.Sin((source.x + cursor * scale) * 0.4f + 7)) * 0.07f;
                        source += new Vector2((float)random.NextDouble() - .5f, (float)random.NextDouble() - .5f) * 0.008f;
                        Vector2 point = source / scale;
                        // Keeps points within 1.12 glyph units of the stroke and outside the hole
                        // of a zero.
                        if (!OrganicMask(symbol, point, 1.12f))
                        {
                            continue;
                        }

                        Vector2 placed = new Vector2(cursor + point.x, point.y - 5.4f) * coinSize;
                        if (grid.Clear(placed))
                        {
                            // Height follows closeness to the stroke, varied by a slight density wave.
                            float mark = 1 - Mathf.Clamp01(GlyphDistance(symbol, point) / 1.4f);
                            float density = Mathf.PerlinNoise((cursor + point.x) * 0.23f + randomSeed % 71, point.y * 0.30f + 17) ;
                            // With stacks 3: on the stroke (mark 1) with density 0.5 this gives
                            // round(2 * 1 * 0.9) = 2, so height 3. At the mask edge (distance
                            // 1.12, mark 0.2) it gives round(2 * 0.68 * 0.9) = 1, so height 2.
                            int height = 1 + Mathf.Clamp(Mathf.RoundToInt((stacks - 1) * (0.6f + 0.4f * mark) * (0.7f + 0.4f * density)), 0, stacks - 1);
                            grid.Add(placed);
                            columns.Add(new Column(placed, height, symbol, cursor));
                        }
                    }
                }

                // Up to three loose single coins per digit from at most 300 random draws. Each
                // lies 1.22 to 1.50 glyph units from the stroke, just outside the 1.12 body,
                // outside a zero's outer ellipse, and no further right than 6.1.
                int outlierCount = 0;
                for (int attempt = 0; attempt < 300 && outlierCount < 3; attempt++)
                {
                    Vector2 point = new Vector2(Mathf.Lerp(-1.10f, 7.0f, (float)random.NextDouble()), Mathf.Lerp(-1.20f, 12.0f, (float)random.NextDouble()));
                    float distance = GlyphDistance(symbol, point);
                    if (distance < 1.22f || distance > 1.50f || IsCounter(symbol, point) || (symbol == '0' && InsideZero(point)) || point.x > 6.1f)
                    {
                        continue;
                    }

                    Vector2 placed = new Vector2(cursor + point.x, point.y - 5.4f) * coinSize;
                    if (grid.Clear(placed))
                    {
                        grid.Add(placed);
                        columns.Add(new Column(placed, 1, symbol, cursor, true));
                        outlierCount++;
                    }
                }

                cursor += 7.6f;
            }

            return columns;
        }

        /// <summary>
        /// Returns, for each column, one ground-plane offset per round, bottom first. Levels 1 to 4
        /// are filled in turn, so a pile of height h ends with h offsets.
        /// </summary>
        private static List<UnityEngine.Vector2>[] OrganicOffsets(List<Column> columns, float diameter, int randomSeed)
        {
            var stacks = new List<UnityEngine.Vector2>[columns.Count];
            var columnOrder = new int[columns.Count];
            System.Random random = new System.Random(randomSeed ^ 7991);
            for (int c = 0; c < columns.Count; c++)
            {
                stacks[c] = new List<UnityEngine.Vector2>();
                // Every pile has a bottom round at its true x/y.
                stacks[c].Add(UnityEngine.Vector2.zero);
                columnOrder[c] = c;
            }

            for (int level = 1; level < 5; level++)
            {
                // Deeper rounds shift toward a direction that rotates with each level.
                float angle = ((randomSeed % 360) + 30 + (level - 1) * 120) * Mathf.Deg2Rad;
                // The lean is 0.22 diameters. With seed 20000 (20000 % 360 = 200), levels point at
                // 230, 350, 110 and 230 degrees, so a tall pile spirals.
                UnityEngine.Vector2 direction = new UnityEngine.Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * diameter * 0.22f;
                // guide holds where each column's next round is expected: its base plus the lean
                // until placed, then its chosen position.
                UnityEngine.Vector2[] guide = new UnityEngine.Vector2[columns.Count];
                bool[] exposed = new bool[columns.Count];
                for (int c = 0; c < columns.Count; c++)
                {
                    // Only piles still needing a round at this level take part; loose coins and
                    // short piles drop out.
                    exposed[c] = columns[c].height > level && stacks[c].Count == level;
                    guide[c] = columns[c].position + direction;
                }

                // Fisher–Yates shuffle of the shared order at each level, so placement priority
                // among columns changes from level to level.
                for (int i = columnOrder.Length - 1; i > 0; i--)
                {
                    int swap = random.Next(i + 1);
                    int value = columnOrder[i];
                    columnOrder[i] = columnOrder[swap];
                    columnOrder[swap] = value;
                }

                foreach (int column in columnOrder)
                {
                    if (!exposed[column])
                    {
                        continue;
                    }

                    UnityEngine.Vector2 belowOffset = stacks[column][level - 1];
                    UnityEngine.Vector2 bestOffset = direction;
                    // Sixteen candidates are drawn within 0.06 diameters of the lean; the first
                    // that passes every check wins, and otherwise the plain lean is used.
                    for (int attempt = 0; attempt < 16; attempt++)
                    {
                        float candidateAngle = (float)random.NextDouble() * Mathf.PI * 2;
                        float candidateDistance = (float)random.NextDouble() * diameter * 0.06f;
                        UnityEngine.Vector2 candidate = direction + new UnityEngine.Vector2(Mathf.Cos(candidateAngle), Mathf.Sin(candidateAngle)) * candidateDistance;
                        // Keeps the round supported, at most 0.45 diameters off the round below.
                        // At level 1 every candidate passes (at most 0.28 from zero). At level 2
                        // the lean has turned 120 degrees, a chord of about 0.38, so wide jitter
                        // can fail.
                        if ((candidate - belowOffset).magnitude > diameter * 0.45f)
                        {
                            continue;
                        }

                        UnityEngine.Vector2 world = columns[column].position + candidate;
                        float coinSize = diameter * 1.6f;
                        // Undoes the 1.6-diameter scale, the cursor and the -5.4 shift to return
                        // to glyph coordinates, keeping the round within 1.35 glyph units of its
                        // stroke; stop coins skip this test.
                        var local = new UnityEngine.Vector2(world.x / coinSize - columns[column].offset, world.y / coinSize + 5.4f);
                        if (columns[column].glyph != '.' && !OrganicMask(columns[column].glyph, local, 1.35f))
                        {
                            continue;
                        }

                        bool clear = true;
                        for (int other = 0; other < guide.Length; other++)
                        {
                            if (other == column || !exposed[other])
                            {
                                continue;
                            }

                            // Squared distances: 1.002 times diameter squared means centres must
                            // be about 1.001 diameters from every other exposed column's guide.
                            float gap = (world - guide[other]).sqrMagnitude;
                            if (gap < diameter * diameter * 1.002f)
                            {
                                clear = false;
                                break;
                            }
                        }
                        if (clear)
                        {
                            bestOffset = candidate;
                            guide[column] = world;
                            break;
                        }
                    }
                    // Added even when every candidate failed, so each exposed column grows by
                    // exactly one round.
                    stacks[column].Add(bestOffset);
                }
            }
            return stacks;
        }

        private static bool InsideZero(UnityEngine.Vector2 p)
        {
            // True inside the ellipse traced by the zero's stroke, centre (3, 5.4), radii 2.05 and
            // 4.3.
            return Mathf.Pow((p.x - 3) / 2.05f, 2) + Mathf.Pow((p.y - 5.4f) / 4.3f, 2) < 1;
        }

        private static bool IsCounter(char c, UnityEngine.Vector2 p)
        {
            // The zero's hole, a smaller concentric ellipse with radii 1.45 and 3.2; false for
            // every other character.
            return c == '0' && (Mathf.Pow((p.x - 3) / 1.45f, 2) + Mathf.Pow((p.y - 5.4f) / 3.2f, 2)) < 1;
        }

        private static bool OrganicMask(char c, UnityEngine.Vector2 p, float radius)
        {
            return !IsCounter(c, p) && GlyphDistance(c, p) <= radius;
        }

        // Pure model: columns keep one coin below every stacked coin.
        public static List<Column> MakeColumns(string value, float diameter, int randomSeed, int stacks)
        {
            ValidateNumber(value);
            if (!float.IsFinite(diameter) || diameter < 0.02f)
            {
                throw new ArgumentOutOfRangeException(nameof(diameter));
            }

            List<Column> columns = new List<Column>();
            System.Random random = new System.Random(randomSeed);
            float width = 0;
            foreach (char symbol in value)
            {
                width += symbol == '.' ? 2.8f : 7.6f;
            }
            width -= 1.2f;
            float cursor = -width * 0.5f;

            foreach (char symbol in value)
            {
                if (symbol == '.')
                {
                    // A stop here is one pile at glyph point (0.65, 0.65). Heights here and below
                    // are 1 + Next(stacks), uniformly 1 to stacks.
                    columns.Add(new Column(new Vector2(cursor + 0.65f, -4.75f) * diameter, 1 + random.Next(Mathf.Clamp(stacks, 1, 5))));
                    cursor += 2.8f;
                    continue;
                }

                for (int row = -1; row <= 12; row++)
                {
                    for (int col = -1; col <= (symbol == '.' ? 2 : 7); col++)
                    {
                        // Hexagonal grid: odd rows shift half a step and rows are 1.07 * sqrt(3)/2
                        // apart, so all six neighbours sit 1.07 diameters away.
                        float x = col * 1.07f + ((row & 1) == 0 ? 0 : 0.535f);
                        float y = row * 1.07f * 0.8660254f;
                        if (InGlyph(symbol, new Vector2(x, y)))
                        {
                            // Jitter of at most 0.01 diameters per axis brings two neighbours
                            // closer by no more than about 0.028, so piles 1.07 apart never
                            // overlap.
                            Vector2 jitter = new Vector2((float)random.NextDouble() - .5f, (float)random.NextDouble() - .5f) * 0.02f;
                            columns.Add(new Column((new Vector2(cursor + x, y - 5.4f) + jitter) * diameter, 1 + random.Next(Mathf.Clamp(stacks, 1, 5))));
                        }
                    }
                }

                cursor += symbol == '.' ? 2.8f : 7.6f;
            }

            return columns;
        }

        /// <summary>
        /// A 1.05 glyph-unit stroke half-width. For '1', point (2, 5) is 1.1 from the upright,
        /// outside here but inside the organic 1.12 mask.
        /// </summary>
        private static bool InGlyph(char c, Vector2 p)
        {
            return GlyphDistance(c, p) <= 1.05f;
        }

        private static Vector2[] GlyphPath(char c)
        {
            Vector2[] path;
            if (Paths.TryGetValue(c, out path)) return path;
            // A closed ellipse of 41 points, the last repeating the first, giving 40 segments.
            if (c == '0')
            {
                path = new Vector2[41];
                for (int i = 0; i < path.Length; i++)
                {
                    float angle = i * Mathf.PI * 2 / (path.Length - 1);
                    path[i] = new Vector2(3 + 2.05f * Mathf.Cos(angle), 5.4f + 4.3f * Mathf.Sin(angle));
                }
            }
            else
            {
                // Other digits are polylines within about x 0.8..5.5 and y 0.7..10.1; any
                // character without its own entry uses the '9' path.
                path = c switch
                {
                    '1' => Points(1.3f, 8.7f, 3.1f, 10, 3.1f, .8f, 1.2f, .8f, 5, .8f),
                    '2' => Points(.8f, 8.7f, 1.2f, 9.6f, 2.3f, 10.1f, 3.7f, 10.1f, 4.8f, 9.5f, 5.2f, 8.5f, 4.8f, 7.2f, .8f, .8f, 5.3f, .8f),
                    '3' => Points(.9f, 9.7f, 4.8f, 9.7f, 3.1f, 5.6f, 4.8f, 4.7f, 5.1f, 2.8f, 4.5f, 1.2f, 2.8f, .7f, 1, .9f),
                    '4' => Points(4.6f, .8f, 4.6f, 10, .8f, 4, 5.5f, 4),
                    '5' => Points(5.1f, 9.8f, 1.1f, 9.8f, 1.1f, 5.7f, 4.3f, 5.7f, 5.1f, 4.4f, 5.1f, 2.2f, 4, 1, 1, .8f),
                    '6' => Points(4.9f, 9.8f, 2.5f, 9.8f, 1, 7.8f, 1, 2.1f, 2.2f, .8f, 4.1f, .8f, 5.1f, 2.2f, 5.1f, 4.6f, 3.8f, 5.6f, 1.2f, 5.2f),
                    '7' => Points(.8f, 9.8f, 5.2f, 9.8f, 1.7f, .8f),
                    '8' => Points(3, 5.4f, 1.1f, 6.8f, 1.1f, 8.8f, 2.2f, 10, 3.9f, 10, 5, 8.8f, 5, 6.8f, 3, 5.4f, 1, 4.2f, 1, 2.1f, 2.1f, .8f, 4, .8f, 5, 2.1f, 5, 4.2f, 3, 5.4f),
                    '9' => Points(4.9f, 5.4f, 2.1f, 5.4f, 1, 6.7f, 1, 8.6f, 2.2f, 10, 4, 10, 5.1f, 8.5f, 5.1f, 3.6f, 3.6f, .9f, 1.4f, .8f),
                    _ => Points(4.9f, 5.4f, 2.1f, 5.4f, 1, 6.7f, 1, 8.6f, 2.2f, 10, 4, 10, 5.1f, 8.5f, 5.1f, 3.6f, 3.6f, .9f, 1.4f, .8f)
                };
            }
            Paths[c] = path;
            return path;
        }

        /// <summary>
        /// Shortest distance to any segment: t is clamped to 0..1, so the nearest point may be an
        /// endpoint, with one square root taken at the end. For '1', segment (3.1, 10)–(3.1, 0.8)
        /// and p (2, 5) give t ≈ 0.54, nearest (3.1, 5), distance 1.1.
        /// </summary>
        private static float GlyphDistance(char c, Vector2 p)
        {
            Vector2[] path = GlyphPath(c);
            float distance = float.PositiveInfinity;
            for (int i = 1; i < path.Length; i++)
            {
                Vector2 segment = path[i] - path[i - 1];
                float t = Mathf.Clamp01(Vector2.Dot(p - path[i - 1], segment) / segment.sqrMagnitude);
                distance = Mathf.Min(distance, (p - path[i - 1] - segment * t).sqrMagnitude);
            }
            return Mathf.Sqrt(distance);
        }

        /// <summary>
        /// Reads values as x, y pairs; an odd trailing value is ignored.
        /// </summary>
        private static Vector2[] Points(params float[] values)
        {
            Vector2[] result = new Vector2[values.Length / 2];
            for (int i = 0; i < result.Length; i++) result[i] = new Vector2(values[i * 2], values[i * 2 + 1]);
            return result;
        }

        /// <summary>
        /// Spatial hash with cells as wide as the spacing, so any point closer than the spacing
        /// lies in the same cell or one of its eight neighbours.
        /// </summary>
        private sealed class DiskGrid
        {
            private readonly float _spacing;
            private readonly Dictionary<Vector2Int, List<Vector2>> _cells = new Dictionary<Vector2Int, List<Vector2>>();
            public DiskGrid(float spacing) { _spacing = spacing; }
            private Vector2Int Key(Vector2 p)
            {
                return new Vector2Int(Mathf.FloorToInt(p.x / _spacing), Mathf.FloorToInt(p.y / _spacing));
            }
            /// <summary>
            /// False if any stored point is strictly closer than the spacing, so points exactly one
            /// spacing apart are allowed. Clear does not store p, so callers Add after a successful
            /// check.
            /// </summary>
            public bool Clear(Vector2 p)
            {
                Vector2Int key = Key(p);
                for (int y = -1; y <= 1; y++)
                {
                    for (int x = -1; x <= 1; x++)
                    {
                        List<Vector2> neighbours;
                        if (!_cells.TryGetValue(key + new Vector2Int(x, y), out neighbours)) continue;
                        foreach (Vector2 other in neighbours)
                            if ((p - other).sqrMagnitude < _spacing * _spacing) return false;
                    }
                }
                return true;
            }
            public void Add(Vector2 p)
            {
                Vector2Int key = Key(p);
                List<Vector2> list;
                if (!_cells.TryGetValue(key, out list)) _cells[key] = list = new List<Vector2>();
                list.Add(p);
            }
        }
    }
}
