/*
 * Keeps a bounded field of gold coins in one of two modes. When a GranularCoinPile is assigned,
 * most queries and removals are handed to it, and FieldChanged is raised whenever coins actually
 * leave. Otherwise the component runs its own heightfield of per-column coin counts. Initialize
 * generates the stock, and removal methods decrement the counts and the running total. LateUpdate
 * eases the displayed heights toward count-derived targets, then rebuilds a two-submesh mesh and
 * refreshes a separate collider on a slower clock. Save strings encode the count array, and legacy
 * saves can be migrated into the granular model.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    // Owns the complete bounded gold coverage rather than a preset pile of
    // countable instances.
    [ExecuteAlways]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider))]
    public sealed class CoinFieldManager : MonoBehaviour
    {
        /// <summary>
        /// When above zero, GenerateInitialPile replaces every column's starting height with this
        /// value plus the relief term. Coin counts are shared out from the mound profile before
        /// that override, so the stock per column is the same either way.
        /// </summary>
        [SerializeField, Min(0f)]
        [Tooltip("Raise the initial gold surface to cover authored routes without changing the saved coin distribution.")]
        float minimumInitialSurfaceHeight;
        /// <summary>
        /// Assigning a pile switches nearly every public member onto the granular path; a null or
        /// destroyed reference selects the heightfield.
        /// </summary>
        [SerializeField] GranularCoinPile granularPile;

        [Header("Placeable pile volume")]
        [SerializeField, Min(4)] int gridSizeX = DefaultGridSize;
        [SerializeField, Min(4)] int gridSizeZ = DefaultGridSize;
        /// <summary>
        /// Side of one square column in local units; the grid spans gridSize * cellSize centred on
        /// the local origin, e.g. 32 columns of 1 cover -16 to 16.
        /// </summary>
        [SerializeField, Min(0.25f)] float cellSize = DefaultCellSize;
        /// <summary>
        /// Mound height at the grid edge. moundHeight is added in full at the centre and fades to
        /// zero at the rim, so a centre column reaches roughly 8.7 + 4.8 before the small
        /// sinusoidal variation.
        /// </summary>
        [SerializeField, Min(1f)] float baseHeight = 8.7f;
        [SerializeField, Min(0f)] float moundHeight = 4.8f;
        /// <summary>
        /// Phase offset of the per-column sine/cosine variation and the start column for handing
        /// out the rounding remainder; equal settings reproduce the same pile.
        /// </summary>
        [SerializeField] int randomSeed = 1977;

        public const int DefaultGridSize = 32;
        public const float DefaultCellSize = 1f;
        /// <summary>
        /// Rectangles in local space, where Rect.x maps to local X and Rect.y to local Z, tested by
        /// IsInClearArea; nothing in this class lowers coins or heights inside them.
        /// </summary>
        [Header("Legacy service footprints (coin coverage remains continuous)")]
        [SerializeField] Rect[] clearAreas = Array.Empty<Rect>();
        /// <summary>
        /// Clamped to non-negative by ConfigureClearAreas.
        /// </summary>
        [SerializeField] float clearAreaBedHeight = 39.1f;

        [Header("Hidden visual settling")]
        [SerializeField, Min(2)] int coinsPerVisualLayer = 6;
        /// <summary>
        /// LateUpdate collects frame time until it reaches this interval, then applies the whole
        /// collected time as a single settle step.
        /// </summary>
        [SerializeField, Min(0.02f)] float settleInterval = 0.08f;
        /// <summary>
        /// Settle speeds in local units per second; small height gaps move at the minimum and gaps
        /// of 2.5 or more at the maximum.
        /// </summary>
        [SerializeField, Min(0.05f)] float minimumSettleSpeed = 0.14f;
        [SerializeField, Min(0.2f)] float maximumSettleSpeed = 2.6f;
        /// <summary>
        /// Measured against unscaled time, so the collider still catches up while the time scale is
        /// zero.
        /// </summary>
        [SerializeField, Min(0.05f)]
        [Tooltip("Collision follows the animated surface at a lower rate to avoid recooking the mesh every settle tick.")]
        float colliderRefreshInterval = 0.24f;
        /// <summary>
        /// Multiplies a ridge value clamped to 0..1, so the initial heights span
        /// minimumInitialSurfaceHeight to that plus surfaceRelief; it is ignored when no minimum is
        /// set.
        /// </summary>
        [SerializeField, Min(0f)]
        [Tooltip("Height variation of the covered bunker: broad, irregular mounds above the minimum fill.")]
        float surfaceRelief = 1.4f;

        /// <summary>
        /// Current coins per column, indexed x + z * gridSizeX like every per-column array here.
        /// </summary>
        int[] _remainingCoins;
        /// <summary>
        /// Generated stock per column; upper bound for decoded counts and the denominator of
        /// density and height ratios.
        /// </summary>
        int[] _initialCoins;
        /// <summary>
        /// Full-stock height of each column; visual targets scale it by the column's remaining
        /// fraction.
        /// </summary>
        float[] _initialHeights;
        /// <summary>
        /// Heights actually drawn, eased toward the targets each settle tick.
        /// </summary>
        float[] _visualHeights;
        Mesh _mesh;
        /// <summary>
        /// Kept apart from the render mesh so the collider can lag behind the animated surface.
        /// </summary>
        Mesh _colliderMesh;
        MeshFilter _meshFilter;
        MeshCollider _meshCollider;
        /// <summary>
        /// Cleared by every configuration change so the next Initialize regenerates the pile
        /// instead of only rebinding meshes.
        /// </summary>
        bool _initialized;
        float _settleAccumulator;
        /// <summary>
        /// Unscaled time before which a pending collider refresh is deferred.
        /// </summary>
        float _nextColliderRefresh;
        /// <summary>
        /// Set by each rebuild and cleared by RefreshCollider; LateUpdate flushes it once the
        /// interval passes.
        /// </summary>
        bool _colliderDirty;
        /// <summary>
        /// Corner heights written by the last mesh rebuild, (gridSizeX + 1) * (gridSizeZ + 1)
        /// entries indexed x + z * (gridSizeX + 1). SampleLocalSurface, GetCornerSurfaceHeight and
        /// the excavation check read it, so a rebuild must have run first.
        /// </summary>
        float[] _cornerHeights;
        // Running total of remaining coins, kept up to date by every removal
        // path so callers need not scan the whole grid.
        int _totalRemaining;
        /// <summary>
        /// Forces a LateUpdate rebuild even when no height moved, so vertex colours follow coin
        /// removals while the blanket coverage is below full.
        /// </summary>
        bool _coverageDirty;
        // Local coverage is the inverse lerp of the densest neighbouring
        // column's coin count between these thresholds.
        const int LocalCoverageLowThreshold = 8;
        /// <summary>
        /// With these values a column of 36 coins maps to (36 - 8) / 56 = 0.5; 8 or fewer give 0
        /// and 64 or more give 1.
        /// </summary>
        const int LocalCoverageHighThreshold = 64;
        public const float FinalCoverageFraction = 0.02f;

        // Final treasure must not be stranded at an unreachable floor level.
        // Placement publishes a dedicated completion sequence; Play exhausts it
        // independently of either the normal visual storage or raycast feedback.
        public bool ReleaseFinalCoin()
        {
            // Acts only when exactly one coin remains; any other total returns false and leaves
            // all state untouched.
            if (TotalRemaining != 1)
                return false;
            if (UsesGranularPile)
            {
                // In granular mode the release is handed to FinalCoinSequence; if it declines,
                // false is returned without raising FieldChanged.
                if (!GoldDigger.FinalCoinSequence.ReleaseFromPile(Granular))
                    return false;
            }
            else
            {
                // Clearing the whole array empties whichever column held the last coin. The
                // visuals are snapped so no settle animation follows, and the forced rebuild sees
                // a zero total and paints every vertex black.
                Array.Clear(_remainingCoins, 0, _remainingCoins.Length);
                _totalRemaining = 0;
                SnapVisualSurfaceToLogicalState();
                RebuildMesh();
            }
            FieldChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Uses Unity's overloaded null test, so a destroyed pile counts as absent.
        /// </summary>
        public bool UsesGranularPile => granularPile != null;

        /// <summary>
        /// Valid only when a pile is assigned, since the getter dereferences the field directly. It
        /// initializes the pile on every access, so callers never see an uninitialized pile.
        /// </summary>
        public GranularCoinPile Granular
        {
            get
            {
                granularPile.Initialize();
                return granularPile;
            }
        }

        /// <summary>
        /// Replaces the active pile and immediately hides the heightfield renderer.
        /// </summary>
        public void ConfigureGranular(GranularCoinPile pile)
        {
            granularPile = pile;
            InitializeGranular();
        }

        /// <summary>
        /// The renderer is disabled in edit mode and in play mode alike, but the pile itself is
        /// only initialized while playing.
        /// </summary>
        void InitializeGranular()
        {
            // Granular coins are simulated rigidbodies spawned from the pile.
            // The legacy terrain/MeshCollider must never render underneath them.
            GetComponent<MeshRenderer>().enabled = false;
            if (Application.isPlaying)
                granularPile.Initialize();
        }

        /// <summary>
        /// The radius is raised to the pile's MinimumPickupRadius so very small requests still
        /// reach a coin. Taken coins are described in feedback, and FieldChanged fires only when
        /// the count is positive.
        /// </summary>
        public int ExtractGranular(Vector3 point, float radius, int maximum,
            List<GranularCoinPose> feedback, bool surfaceOnly = false,
            float minimumWorldY = float.NegativeInfinity, Vector3? rangeOrigin = null,
            float maximumRange = float.PositiveInfinity)
        {
            int extracted = Granular.Extract(
                point, Mathf.Max(Granular.MinimumPickupRadius, radius), maximum,
                feedback, surfaceOnly, minimumWorldY, rangeOrigin, maximumRange);
            if (extracted > 0) FieldChanged?.Invoke();
            return extracted;
        }

        /// <summary>
        /// Thin wrapper over the pile's ray extraction; FieldChanged fires only when at least one
        /// coin was taken.
        /// </summary>
        public int ExtractGranularRay(Ray ray, float reach, float radius,
            int maximum, List<GranularCoinPose> feedback, bool cone = false)
        {
            int extracted = Granular.ExtractRay(ray, reach, radius, maximum, feedback, cone);
            if (extracted > 0) FieldChanged?.Invoke();
            return extracted;
        }
        /// <summary>
        /// Passes the vertical band between floorY and ceilingY through to the pile and raises
        /// FieldChanged only on a non-zero result.
        /// </summary>
        public int ExtractWallCoins(Vector3 intake, float floorY, float ceilingY,
            int maximum, List<GranularCoinPose> feedback)
        {
            int extracted = Granular.ExtractWallCoins(intake, floorY, ceilingY, maximum, feedback);
            if (extracted > 0) FieldChanged?.Invoke();
            return extracted;
        }
        /// <summary>
        /// Wraps the pile's exposed-coin ray pickup and raises FieldChanged only when a coin was
        /// taken.
        /// </summary>
        public int ExtractExposedGranular(Ray ray, float reach, List<GranularCoinPose> feedback)
        {
            int extracted = Granular.ExtractExposedFromRay(ray, reach, feedback);
            if (extracted > 0) FieldChanged?.Invoke();
            return extracted;
        }
        /// <summary>
        /// Like ExtractGranular, the radius is raised to the pile's minimum pickup radius before
        /// the call.
        /// </summary>
        public int ExtractExposedGranularNearPoint(
            Transform player, Vector3 eye, float reach, Vector3 focus,
            float radius, List<GranularCoinPose> feedback)
        {
            int extracted = Granular.ExtractExposedNearPoint(
                player, eye, reach, focus, Mathf.Max(Granular.MinimumPickupRadius, radius), feedback);
            if (extracted > 0) FieldChanged?.Invoke();
            return extracted;
        }

        // Adapt a saved generation-9 density surface to the continuous carpet by
        // spreading the UNCHANGED logical stock over column ownership. Particles
        // are deliberately not required: only discrete coins already owned by a
        // removed drop are subtracted from each column.
        public void MigrateToCarpet(int collected)
        {
            // The collected count must equal the model's initial stock minus what remains,
            // otherwise the migration throws instead of altering anything.
            var source = Granular.Model;
            if (collected < 0 || collected != source.InitialCoins - source.Remaining)
                throw new ArgumentException("Carpet migration requires matching collected stock.");
            // A fresh model with the same size, pitch, rise, stock and geometry supplies the full
            // per-cell counts that the stock is re-spread over; it is disposed when the block
            // ends.
            using (var carpet = new GranularPileModel(source.Size, source.Pitch, source.Rise,
                source.InitialCoins, source.FirstId, null, source.Geometry))
            {
                // target starts as the full carpet counts; collected coins are subtracted from it
                // until missing reaches zero.
                int[] target = carpet.Counts.ToArray(); var remainder = new double[target.Length];
                double desired = 0; var heights = new double[target.Length]; double shapeSum = 0;
                // Each cell centre is mapped to a heightfield column by normalising over the
                // model's width and depth. A centre at x = 0 on 32 columns lands in column (0 +
                // 0.5) * 32 = 16. The mound formula from GenerateInitialPile then gives that cell
                // a weight, without the minimum-surface override.
                for (int cell = 0; cell < target.Length; cell++)
                {
                    Vector3 center = source.Center(cell);
                    int x = Mathf.Clamp(Mathf.FloorToInt((center.x / source.Width + 0.5f) * gridSizeX), 0, gridSizeX - 1);
                    int z = Mathf.Clamp(Mathf.FloorToInt((center.z / source.Depth + 0.5f) * gridSizeZ), 0, gridSizeZ - 1);
                    float nx = (x + .5f - gridSizeX * .5f) / (gridSizeX * .5f),
                          nz = (z + .5f - gridSizeZ * .5f) / (gridSizeZ * .5f);
                    float edge = Mathf.Clamp01(Mathf.Sqrt(nx * nx + nz * nz));
                    float surface = Mathf.Sin((x + randomSeed) * 0.43f) * 0.22f +
                        Mathf.Cos((z - randomSeed) * 0.37f) * 0.18f;
                    heights[cell] = Mathf.Max(0.25f, baseHeight + (1f - edge) * moundHeight + surface);
                    shapeSum += heights[cell];
                }
                for (int cell = 0; cell < target.Length; cell++)
                {
                    // remainder is how far the cell's current count falls below its
                    // height-weighted share of the stock; cells at or above their share get 0, and
                    // desired totals all the shortfalls.
                    remainder[cell] = Math.Max(0, source.InitialCoins * heights[cell] / shapeSum - source.Counts[cell]);
                    desired += remainder[cell];
                }
                // Take contiguous early stock from each emptied cell, not from a
                // diagonal stride across the carpet.
                int missing = collected;
                // Cells already at zero absorb collected coins first, up to their full target.
                // Their shortfall is then dropped from desired so the proportional pass below
                // skips them.
                for (int cell = 0; cell < target.Length; cell++)
                {
                    if (source.Counts[cell] != 0) continue;
                    int take = Math.Min(missing, target[cell]);
                    target[cell] -= take;
                    missing -= take;
                    desired -= remainder[cell];
                    remainder[cell] = 0;
                }
                // The rest is spread in proportion to each cell's shortfall. Each take is floored
                // and capped by the cell's target and by what is still missing, so a few coins can
                // remain after this loop.
                int distributable = missing;
                for (int cell = 0; cell < target.Length; cell++)
                {
                    int take = desired > 0
                        ? Math.Min(target[cell], (int)Math.Floor(distributable * remainder[cell] / desired)) : 0;
                    take = Math.Min(missing, take);
                    target[cell] -= take; missing -= take;
                }
                // Leftover coins are removed one at a time, stepping 7919 cells at a time from
                // cell 0 and skipping cells with nothing left.
                int probe = 0;
                while (missing > 0)
                {
                    if (target[probe] > 0) { target[probe]--; missing--; }
                    probe = (probe + 7919) % target.Length;
                }
                // The new counts are applied to the live model, and its collision and instances
                // are rebuilt before listeners are told.
                source.RemapCounts(target);
                Granular.RefreshCollision(); Granular.RefreshInstances();
                FieldChanged?.Invoke();
            }
        }

        /// <summary>
        /// In granular mode the model's count is authoritative; BlanketCoverage below always reads
        /// the heightfield total.
        /// </summary>
        public int TotalRemaining => UsesGranularPile ? Granular.Model.Remaining : _totalRemaining;
        /// <summary>
        /// 20000 or more coins give full coverage; 5000 give 0.25.
        /// </summary>
        public float BlanketCoverage => Mathf.Clamp01(_totalRemaining / 20000f);
        /// <summary>
        /// Incremented by every heightfield mesh rebuild, so observers can compare revisions to
        /// detect a changed surface.
        /// </summary>
        public int SurfaceRevision { get; private set; }
        /// <summary>
        /// Local-space rectangle around the corners changed by the last rebuild, or a zero-size
        /// rectangle at float.MaxValue when none changed.
        /// </summary>
        public Rect LatestSurfaceChange { get; private set; }
        public event Action FieldChanged;
        public int GridSizeX => gridSizeX;
        public int GridSizeZ => gridSizeZ;
        public float CellSize => cellSize;
        public int CellCount => gridSizeX * gridSizeZ;
        /// <summary>
        /// World position of the grid's minimum X/Z corner at local height 0.
        /// </summary>
        public Vector3 Origin => transform.TransformPoint(new Vector3(
            -gridSizeX * cellSize * 0.5f, 0f, -gridSizeZ * cellSize * 0.5f));
        /// <summary>
        /// First shared material on the renderer, or null when it has none.
        /// </summary>
        public Material GoldMaterial =>
            GetComponent<MeshRenderer>().sharedMaterials.Length == 0 ?
            null : GetComponent<MeshRenderer>().sharedMaterials[0];

        /// <summary>
        /// With ExecuteAlways this also runs in the editor, so the mesh exists outside play mode.
        /// </summary>
        void OnEnable()
        {
            Initialize();
        }

        /// <summary>
        /// Edit mode only. It re-clamps the grid settings and forces a full regeneration, which
        /// resets every column to the full stock.
        /// </summary>
        void OnValidate()
        {
            if (Application.isPlaying) return;
            gridSizeX = Mathf.Max(4, gridSizeX);
            gridSizeZ = Mathf.Max(4, gridSizeZ);
            cellSize = Mathf.Max(0.25f, cellSize);
            colliderRefreshInterval = Mathf.Max(0.05f, colliderRefreshInterval);
            _initialized = false;
            if (isActiveAndEnabled) Initialize();
        }

        void LateUpdate()
        {
            // The granular pile animates itself, so the heightfield does nothing here.
            if (UsesGranularPile)
                return;
            // Rebinding runs before the play-mode check, so edit-mode reloads also get their
            // meshes reattached.
            RestoreMeshBindings();
            if (!Application.isPlaying || !_initialized || _visualHeights == null) return;
            // A collider refresh deferred by an earlier rebuild is applied once its interval has
            // passed, even on frames where nothing else moves.
            if (_colliderDirty && Time.unscaledTime >= _nextColliderRefresh)
                RefreshCollider();
            // Settling uses scaled frame time, so heights freeze at a time scale of zero while the
            // collider clock keeps running.
            _settleAccumulator += Time.deltaTime;
            if (_settleAccumulator < settleInterval) return;
            // All the collected time is used at once: if 0.09 s built up against a 0.08 s
            // interval, this step advances by 0.09 s.
            float elapsed = _settleAccumulator;
            _settleAccumulator = 0f;
            bool changed = false;
            for (int index = 0; index < _visualHeights.Length; index++)
            {
                float target = GetVisualTargetHeight(index);
                float delta = Mathf.Abs(_visualHeights[index] - target);
                if (delta < 0.0005f) continue;
                // The speed grows with the gap to the target. A gap of 0.04 or less moves at
                // minimumSettleSpeed and 2.5 or more at maximumSettleSpeed. A 1.27 gap sits
                // halfway, giving 0.14 + 0.5 * (2.6 - 0.14) = 1.37 per second.
                float speed = Mathf.Lerp(minimumSettleSpeed, maximumSettleSpeed,
                    Mathf.InverseLerp(0.04f, 2.5f, delta));
                // MoveTowards never overshoots, so each column lands exactly on its target.
                _visualHeights[index] = Mathf.MoveTowards(_visualHeights[index], target, speed * elapsed);
                changed = true;
            }
            // The rebuild does not force the collider, which then follows on its own interval.
            if (!changed && !_coverageDirty) return;
            RebuildMeshInternal(false);
            _coverageDirty = false;
            FieldChanged?.Invoke();
        }

        /// <summary>
        /// Clamps the new dimensions and heights, then regenerates, discarding any coins already
        /// removed.
        /// </summary>
        public void Configure(int sizeX, int sizeZ, float sizePerCell,
            float pileBaseHeight, float pileMoundHeight)
        {
            gridSizeX = Mathf.Max(4, sizeX);
            gridSizeZ = Mathf.Max(4, sizeZ);
            cellSize = Mathf.Max(0.25f, sizePerCell);
            baseHeight = Mathf.Max(1f, pileBaseHeight);
            moundHeight = Mathf.Max(0f, pileMoundHeight);
            _initialized = false;
            Initialize();
        }

        /// <summary>
        /// Also regenerates the full stock; only the cell size and the minimum fill change.
        /// </summary>
        public void ConfigureCoverage(float sizePerCell, float minimumHeight)
        {
            cellSize = Mathf.Max(0.25f, sizePerCell);
            minimumInitialSurfaceHeight = Mathf.Max(0f, minimumHeight);
            _initialized = false;
            Initialize();
        }

        /// <summary>
        /// A null array becomes empty. The pile is regenerated even though clear areas do not
        /// affect counts here.
        /// </summary>
        public void ConfigureClearAreas(Rect[] areas, float bedHeight)
        {
            clearAreas = areas ?? Array.Empty<Rect>();
            clearAreaBedHeight = Mathf.Max(0f, bedHeight);
            _initialized = false;
            Initialize();
        }

        /// <summary>
        /// Bounds are inclusive and padding grows every rectangle on all four sides; a negative
        /// padding shrinks them.
        /// </summary>
        public bool IsInClearArea(float localX, float localZ, float padding = 0f)
        {
            foreach (var area in clearAreas)
                if (localX >= area.xMin - padding && localX <= area.xMax + padding &&
                    localZ >= area.yMin - padding && localZ <= area.yMax + padding)
                    return true;
            return false;
        }

        /// <summary>
        /// Safe to call repeatedly, and most public heightfield members call it first. In granular
        /// mode it only hides the renderer and prepares the pile.
        /// </summary>
        public void Initialize()
        {
            if (UsesGranularPile)
            {
                InitializeGranular();
                return;
            }
            // A grid of the current size is kept as is; a change in column count falls through to
            // a full rebuild.
            if (_initialized && _remainingCoins != null &&
                _remainingCoins.Length == CellCount)
            {
                // Unity may rebuild or clear cached component references around
                // script reloads even though this capped-height heightfield already
                // contains the authoritative serialized coin data. Rebind the
                // visual/collision meshes without resetting any coins or heights.
                RestoreMeshBindings();
                return;
            }

            // The full path allocates fresh arrays, so every column returns to its generated
            // stock.
            _meshFilter = GetComponent<MeshFilter>();
            _meshCollider = GetComponent<MeshCollider>();
            _remainingCoins = new int[CellCount];
            _initialCoins = new int[CellCount];
            _initialHeights = new float[CellCount];
            _visualHeights = new float[CellCount];

            GenerateInitialPile();
            // Matches the sum that GenerateInitialPile hands out, which tops up to exactly the
            // coin goal.
            _totalRemaining = GameProgressManager.TotalCoinGoal;
            // The drawn surface starts at the generated heights, so nothing settles on the first
            // frames.
            Array.Copy(_initialHeights, _visualHeights, CellCount);
            // EnsureMesh assigns to the filter and collider fetched above, so those lookups must
            // come first.
            EnsureMesh();
            RebuildMesh();
            _initialized = true;
        }

        /// <summary>
        /// Does nothing until both meshes and both components exist. Each mesh is reassigned only
        /// when it differs, so the collider is not re-read needlessly.
        /// </summary>
        void RestoreMeshBindings()
        {
            if (_mesh == null || _colliderMesh == null ||
                _meshFilter == null || _meshCollider == null)
                return;

            if (_meshFilter.sharedMesh != _mesh)
                _meshFilter.sharedMesh = _mesh;
            if (_meshCollider.sharedMesh != _colliderMesh)
                _meshCollider.sharedMesh = _colliderMesh;
        }

        /// <summary>
        /// In granular mode the model's flat cell index is split into x and z by its Size. Those
        /// outputs are set even when the point lies outside, in which case false is returned. In
        /// heightfield mode, 32 columns of 1 map local x = -16 to column 0, 15.9 to 31 and 16 to
        /// 32, which is invalid.
        /// </summary>
        public bool TryGetColumn(Vector3 worldPoint, out int x, out int z)
        {
            if (UsesGranularPile)
            {
                bool contains = Granular.Model.TryCell(
                    transform.InverseTransformPoint(worldPoint), out int fieldCell);
                x = fieldCell % Granular.Model.Size;
                z = fieldCell / Granular.Model.Size;
                return contains;
            }
            Vector3 local = transform.InverseTransformPoint(worldPoint);
            x = Mathf.FloorToInt((local.x + gridSizeX * cellSize * 0.5f) / cellSize);
            z = Mathf.FloorToInt((local.z + gridSizeZ * cellSize * 0.5f) / cellSize);
            return IsValidColumn(x, z);
        }

        public bool IsExcavationVolumeClear(Bounds worldVolume)
        {
            Initialize();
            if (UsesGranularPile)
                return Granular.IsVolumeClear(worldVolume);
            // The retained legacy heightfield is axis-aligned. A rotated wrapper
            // would make world-space column maths ambiguous, so refuse placement
            // unless Pile1 is identity-oriented; footprint edits preserve Pile1's
            // authored rotation and therefore remain on the safe fast path.
            if (Quaternion.Angle(transform.rotation, Quaternion.identity) > 0.01f)
                return false;

            // Only the two extreme corners are brought into local space, which describes the box
            // correctly once rotation is identity.
            Vector3 min = transform.InverseTransformPoint(worldVolume.min);
            Vector3 max = transform.InverseTransformPoint(worldVolume.max);
            float halfX = gridSizeX * cellSize * 0.5f;
            float halfZ = gridSizeZ * cellSize * 0.5f;
            // Any part of the volume outside the grid footprint rejects it.
            if (min.x < -halfX || max.x > halfX || min.z < -halfZ || max.z > halfZ)
                return false;

            int minColumnX = Mathf.Clamp(Mathf.FloorToInt((min.x + halfX) / cellSize),
                0, gridSizeX - 1);
            int maxColumnX = Mathf.Clamp(Mathf.FloorToInt((max.x + halfX) / cellSize),
                0, gridSizeX - 1);
            int minColumnZ = Mathf.Clamp(Mathf.FloorToInt((min.z + halfZ) / cellSize),
                0, gridSizeZ - 1);
            int maxColumnZ = Mathf.Clamp(Mathf.FloorToInt((max.z + halfZ) / cellSize),
                0, gridSizeZ - 1);

            // Column c is bounded by corners c and c + 1, so the loops run one past the last
            // column. A volume inside column 3 alone checks X corners 3 and 4. The heights come
            // from the cache filled by the last rebuild.
            for (int z = minColumnZ; z <= maxColumnZ + 1; z++)
            {
                for (int x = minColumnX; x <= maxColumnX + 1; x++)
                {
                    // Any sampled corner of the covered columns above, inside,
                    // or skimming the volume's floor rejects.
                    if (GetCornerSurfaceHeight(x, z) + 0.015f > min.y)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// In granular mode the top coin of the addressed cell is taken and collision and instances
        /// are refreshed for that single coin. In heightfield mode the count drops now, and the
        /// drawn height catches up in LateUpdate.
        /// </summary>
        public int RemoveSingleCoin(int x, int z)
        {
            Initialize();
            if (UsesGranularPile)
            {
                if (x < 0 || z < 0 || x >= Granular.Model.Size ||
                    z >= Granular.Model.Size ||
                    !Granular.Model.ExtractTop(x + z * Granular.Model.Size,
                        out _))
                    return 0;
                Granular.RefreshCollision(); Granular.RefreshInstances();
                FieldChanged?.Invoke();
                return 1;
            }
            if (!IsValidColumn(x, z)) return 0;
            int index = Index(x, z);
            if (_remainingCoins[index] <= 0) return 0;
            _remainingCoins[index]--;
            _totalRemaining--;
            // When the blanket is full, GetLocalCoverage returns 1 everywhere, so colours cannot
            // change and no coverage rebuild is requested.
            _coverageDirty = BlanketCoverage < 1f; FieldChanged?.Invoke();
            return 1;
        }

        public CoinRemovalResult RemoveSphere(Vector3 worldCenter, float radius,
            int strength, int maximumCoins = int.MaxValue)
        {
            Initialize();
            // The strength and allowance collapse into one cap for the pile, the column count is
            // reported as 1, and the reusable feedback list receives the taken coins.
            if (UsesGranularPile)
                return new CoinRemovalResult(
                    ExtractGranular(
                        worldCenter, radius, Mathf.Min(strength, maximumCoins),
                        _granularFeedback),
                    1, worldCenter);
            // A non-positive radius, strength or allowance removes nothing and returns the default
            // result.
            if (radius <= 0f || strength <= 0 || maximumCoins <= 0)
                return default;

            Vector3 local = transform.InverseTransformPoint(worldCenter);
            // The preserved heightfield is uniformly sized in the active carpet
            // setup. Normalizing by the larger horizontal axis scale keeps its cell
            // addressing planar even if the transform vector scale is negative.
            float horizontalScale = Mathf.Max(0.0001f, Mathf.Max(
                Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.z)));
            // The world radius is divided by the larger horizontal scale so the column range is
            // searched in local units.
            float localRadius = radius / horizontalScale;
            float centerX = local.x + gridSizeX * cellSize * 0.5f;
            float centerZ = local.z + gridSizeZ * cellSize * 0.5f;
            // Bounding box of columns the sphere can reach, clamped to the grid; the distance test
            // below trims it to a disc.
            int minX = Mathf.Clamp(Mathf.FloorToInt((centerX - localRadius) / cellSize),
                0, gridSizeX - 1);
            int maxX = Mathf.Clamp(Mathf.FloorToInt((centerX + localRadius) / cellSize),
                0, gridSizeX - 1);
            int minZ = Mathf.Clamp(Mathf.FloorToInt((centerZ - localRadius) / cellSize),
                0, gridSizeZ - 1);
            int maxZ = Mathf.Clamp(Mathf.FloorToInt((centerZ + localRadius) / cellSize),
                0, gridSizeZ - 1);

            int removed = 0;
            int touchedColumns = 0;
            // Half a world cell is added so columns whose centre lies just outside the radius are
            // still touched.
            float coverageRadiusWorld = radius + cellSize * horizontalScale * 0.5f;
            // Both loops stop once the allowance is used, so columns earlier in z-then-x order
            // take priority when the cap binds.
            for (int z = minZ; z <= maxZ && removed < maximumCoins; z++)
            {
                for (int x = minX; x <= maxX && removed < maximumCoins; x++)
                {
                    int index = Index(x, z);
                    if (_remainingCoins[index] <= 0) continue;
                    // Distance is measured in world XZ from the column's current surface point,
                    // ignoring height.
                    Vector3 samplePoint = GetColumnSurfacePosition(x, z);
                    float distanceWorld = Vector2.Distance(
                        new Vector2(samplePoint.x, samplePoint.z),
                        new Vector2(worldCenter.x, worldCenter.z));
                    if (distanceWorld > coverageRadiusWorld) continue;
                    // Columns nearer the centre lose more coins; every touched
                    // column loses at least one.
                    float centerWeight = 1f - Mathf.Clamp01(distanceWorld / coverageRadiusWorld);
                    int wanted = Mathf.Max(1,
                        Mathf.CeilToInt(strength * Mathf.Lerp(0.25f, 1f, centerWeight)));
                    // Never take more than the column holds or the remaining
                    // allowance permits.
                    int extracted = Mathf.Min(wanted, _remainingCoins[index], maximumCoins - removed);
                    _remainingCoins[index] -= extracted;
                    removed += extracted;
                    touchedColumns++;
                }
            }

            if (removed > 0)
            {
                // The running total and dirty flag are updated once after the loops, and
                // FieldChanged fires only when something was taken.
                _totalRemaining -= removed;
                _coverageDirty = BlanketCoverage < 1f; FieldChanged?.Invoke();
            }
            return new CoinRemovalResult(removed, touchedColumns, worldCenter);
        }

        /// <summary>
        /// World position of the column centre at its drawn height, which can lag the target while
        /// settling. The granular branch uses the model's cell centre without a bounds check.
        /// </summary>
        public Vector3 GetColumnSurfacePosition(int x, int z)
        {
            if (UsesGranularPile)
                return transform.TransformPoint(Granular.Model.Center(x + z * Granular.Model.Size));
            return transform.TransformPoint(new Vector3(
                (x + 0.5f - gridSizeX * 0.5f) * cellSize, GetColumnHeight(x, z),
                (z + 0.5f - gridSizeZ * 0.5f) * cellSize));
        }

        /// <summary>
        /// The offsets are local distances from the column centre, clamped to the column. An
        /// invalid column returns the transform's position and up vector.
        /// </summary>
        public Vector3 GetSurfacePoint(int x, int z, float offsetX, float offsetZ, out Vector3 worldNormal)
        {
            Initialize();
            if (UsesGranularPile)
            {
                worldNormal = Vector3.up;
                return GetColumnSurfacePosition(x, z);
            }
            if (!IsValidColumn(x, z))
            {
                worldNormal = transform.up;
                return transform.position;
            }

            // A local quad is two triangles. Choose the half containing (u,v),
            // rather than blending all four corners, so the trajectory and resting
            // position use the same planar surface as the terrain mesh.
            float u = Mathf.Clamp01(offsetX / cellSize + 0.5f);
            float v = Mathf.Clamp01(offsetZ / cellSize + 0.5f);
            float left = (x - gridSizeX * 0.5f) * cellSize;
            float front = (z - gridSizeZ * 0.5f) * cellSize;
            Vector3 a = new(left, GetCornerHeight(x, z), front);
            Vector3 b = new(left + cellSize, GetCornerHeight(x + 1, z), front);
            Vector3 c = new(left + cellSize, GetCornerHeight(x + 1, z + 1), front + cellSize);
            Vector3 d = new(left, GetCornerHeight(x, z + 1), front + cellSize);
            Vector3 local;
            Vector3 localNormal;
            // These are the same two triangles RebuildMeshInternal emits, a-d-c and a-c-b. Zero
            // offsets give u = v = 0.5, which takes this branch and returns the midpoint of the
            // a-c diagonal.
            if (v >= u)
            {
                local = a + (d - a) * v + (c - d) * u;
                localNormal = Vector3.Cross(d - a, c - a).normalized;
            }
            else
            {
                local = a + (b - a) * u + (c - b) * v;
                localNormal = Vector3.Cross(c - a, b - a).normalized;
            }
            // The normal is transformed by the inverse transpose so it stays perpendicular to the
            // surface under non-uniform scale.
            worldNormal = transform.localToWorldMatrix.inverse.transpose.MultiplyVector(localNormal).normalized;
            return transform.TransformPoint(local);
        }

        /// <summary>
        /// Reads the cached corners from the last rebuild, so it matches the mesh currently shown
        /// rather than live visual heights. Points outside the grid are clamped onto its edge.
        /// </summary>
        public float SampleLocalSurface(float localX, float localZ, out Vector3 normal)
        {
            if (UsesGranularPile)
                return Granular.SampleSurface(localX, localZ, out normal);
            // The small epsilon keeps x0 + 1 inside the corner row when the point sits on the far
            // edge.
            float gx = Mathf.Clamp(localX / cellSize + gridSizeX * 0.5f, 0f, gridSizeX - 0.0001f);
            float gz = Mathf.Clamp(localZ / cellSize + gridSizeZ * 0.5f, 0f, gridSizeZ - 0.0001f);
            int x0 = (int)gx, z0 = (int)gz;
            float u = gx - x0, v = gz - z0;
            int stride = gridSizeX + 1;
            float h00 = _cornerHeights[x0 + z0 * stride], h10 = _cornerHeights[x0 + 1 + z0 * stride];
            float h11 = _cornerHeights[x0 + 1 + (z0 + 1) * stride], h01 = _cornerHeights[x0 + (z0 + 1) * stride];
            // Slopes of whichever triangle holds the point. In the upper one, u = 0 and v = 1 give
            // h01 and u = v = 1 give h11, so the result matches the mesh plane at its corners.
            float dx = v >= u ? h11 - h01 : h10 - h00;
            float dz = v >= u ? h01 - h00 : h11 - h10;
            // A height gradient of (dx, dz) per cell gives this upward normal once divided by the
            // cell size.
            normal = new Vector3(-dx / cellSize, 1f, -dz / cellSize).normalized;
            return h00 + dx * u + dz * v;
        }

        /// <summary>
        /// Local height of a column; outside the grid it is 0. Before the visual array exists or
        /// after a resize, the count-derived target is returned instead.
        /// </summary>
        public float GetColumnHeight(int x, int z)
        {
            if (UsesGranularPile)
                return Granular.Model.Center(x + z * Granular.Model.Size).y;
            if (!IsValidColumn(x, z)) return 0f;
            int index = Index(x, z);
            if (_visualHeights == null || _visualHeights.Length != CellCount)
                return GetVisualTargetHeight(index);
            return _visualHeights[index];
        }

        /// <summary>
        /// Both modes bounds-check and report 0 for columns outside the grid.
        /// </summary>
        public int GetRemainingCoins(int x, int z)
        {
            if (UsesGranularPile)
            {
                if (x < 0 || z < 0 || x >= Granular.Model.Size ||
                    z >= Granular.Model.Size)
                    return 0;
                return Granular.Model.Counts[x + z * Granular.Model.Size];
            }
            if (!IsValidColumn(x, z)) return 0;
            return _remainingCoins[Index(x, z)];
        }

        /// <summary>
        /// Scans every column whose surface point lies within radius in world XZ and divides their
        /// remaining coins by their initial stock. Three columns with 30 coins at start and 12 left
        /// give 0.4. When no stocked column is in range the result is 0.
        /// </summary>
        public float GetDensityFraction(Vector3 worldCenter, float radius)
        {
            Initialize();
            if (UsesGranularPile)
                return Granular.DensityFraction(worldCenter, radius);
            int current = 0;
            int initial = 0;
            Vector2 center = new(worldCenter.x, worldCenter.z);
            float radiusSquared = radius * radius;
            for (int z = 0; z < gridSizeZ; z++)
            {
                for (int x = 0; x < gridSizeX; x++)
                {
                    Vector3 sample = GetColumnSurfacePosition(x, z);
                    if ((new Vector2(sample.x, sample.z) - center).sqrMagnitude > radiusSquared) continue;
                    int index = Index(x, z);
                    current += _remainingCoins[index];
                    initial += _initialCoins[index];
                }
            }
            if (initial <= 0) return 0f;
            return current / (float)initial;
        }

        // Direction to the nearest column that still holds coins.
        public bool TryGetNearestCoinDirection(Vector3 worldPosition, out Vector3 direction)
        {
            Initialize();
            if (UsesGranularPile)
                return Granular.TryNearestDirection(worldPosition, out direction);
            float best = float.MaxValue;
            Vector3 bestPoint = default;
            bool found = false;
            for (int z = 0; z < gridSizeZ; z++)
            {
                for (int x = 0; x < gridSizeX; x++)
                {
                    if (GetRemainingCoins(x, z) <= 0) continue;
                    Vector3 point = GetColumnSurfacePosition(x, z);
                    float distance = (point - worldPosition).sqrMagnitude;
                    if (distance >= best) continue;
                    best = distance;
                    bestPoint = point;
                    found = true;
                }
            }
            direction = found ? (bestPoint - worldPosition).normalized : Vector3.zero;
            return found;
        }

        /// <summary>
        /// Four bytes per column copied straight from the int array. Only current counts are
        /// stored, so decoding assumes a pile regenerated with the same grid and settings.
        /// </summary>
        public string EncodeDensity()
        {
            Initialize();
            if (UsesGranularPile)
                return Granular.Model.Capture();

            byte[] bytes = new byte[_remainingCoins.Length * 4];
            Buffer.BlockCopy(_remainingCoins, 0, bytes, 0, bytes.Length);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Granular saves go to the model's Restore together with the remaining count implied by
        /// expectedCollected.
        /// </summary>
        public bool TryDecodeDensity(string encoded, int expectedCollected = -1)
        {
            Initialize();
            if (UsesGranularPile)
            {
                bool restored = Granular.Model.Restore(
                    encoded, GameProgressManager.TotalCoinGoal - expectedCollected);
                if (restored)
                { Granular.RefreshCollision(); Granular.RefreshInstances(); FieldChanged?.Invoke(); }
                return restored;
            }

            // Heightfield saves must match the grid length, and every count must lie between 0 and
            // that column's initial stock.
            if (string.IsNullOrWhiteSpace(encoded)) return false;
            try
            {
                byte[] bytes = Convert.FromBase64String(encoded);
                if (bytes.Length != _remainingCoins.Length * 4) return false;
                int[] decoded = new int[_remainingCoins.Length];
                Buffer.BlockCopy(bytes, 0, decoded, 0, bytes.Length);
                long sum = 0;
                for (int i = 0; i < decoded.Length; i++)
                {
                    if (decoded[i] < 0 || decoded[i] > _initialCoins[i]) return false;
                    sum += decoded[i];
                }
                // A negative expectedCollected skips the total check; otherwise the remaining and
                // collected coins must add up exactly to the goal.
                if (expectedCollected >= 0 && sum + expectedCollected != GameProgressManager.TotalCoinGoal) return false;
                // Live state is overwritten only after every check has passed, so a rejected
                // string leaves the field as it was.
                Array.Copy(decoded, _remainingCoins, decoded.Length);
                _totalRemaining = (int)sum;
                // Snapping skips the settle animation so the restored surface appears at once.
                SnapVisualSurfaceToLogicalState();
                RebuildMesh();
                FieldChanged?.Invoke();
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // Legacy encoding is an EVEN COIN-COUNT subdivision over the old capped
        // mesh silhouette. Bin each retained integer by its source column, then
        // subdivide that source's `initial coins / remaining` ratio uniformly over
        // that column's authoritative drop ownership. No macro grid cell is used,
        // and the generation-9 real-particle markers are ignored entirely.
        public bool MigrateLegacyDensity(string encoded, int collected)
        {
            byte[] bytes;
            int[] source;
            try
            {
                bytes = Convert.FromBase64String(encoded);
                // The legacy array must have exactly one integer per column of the current grid.
                if (bytes.Length != CellCount * 4) return false;
                source = new int[CellCount];
                Buffer.BlockCopy(bytes, 0, source, 0, bytes.Length);
                long retained = 0;
                for (int i = 0; i < source.Length; i++)
                {
                    // Each count must lie within the coin goal, and retained plus collected must
                    // equal the goal exactly.
                    if (source[i] < 0 || source[i] > GameProgressManager.TotalCoinGoal) return false;
                    retained += source[i];
                }
                if (collected < 0 || collected > GameProgressManager.TotalCoinGoal ||
                    retained + collected != GameProgressManager.TotalCoinGoal)
                    return false;
                // Each granular cell is binned to the column containing its centre, using the same
                // normalisation as MigrateToCarpet. Cells are added in index order, so a cell's
                // rank follows its index.
                var columns = new List<int>[CellCount];
                for (int i = 0; i < columns.Length; i++)
                    columns[i] = new List<int>();
                GranularPileModel model = Granular.Model;
                for (int cell = 0; cell < model.Counts.Length; cell++)
                {
                    Vector3 center = model.Center(cell);
                    int x = Mathf.Clamp(Mathf.FloorToInt((center.x / model.Width + 0.5f) * gridSizeX), 0, gridSizeX - 1);
                    int z = Mathf.Clamp(Mathf.FloorToInt((center.z / model.Depth + 0.5f) * gridSizeZ), 0, gridSizeZ - 1);
                    columns[x + z * gridSizeX].Add(cell);
                }
                var counts = new int[model.Counts.Length];
                for (int column = 0; column < columns.Length; column++)
                {
                    // A column that held coins but owns no cells cannot place them, so the whole
                    // migration fails.
                    if (columns[column].Count == 0 && source[column] != 0) return false;
                    // Coins are split evenly with the remainder going to the lowest ranks. For
                    // example, 10 coins over 4 cells give 3, 3, 2 and 2.
                    for (int rank = 0; rank < columns[column].Count; rank++)
                        counts[columns[column][rank]] = source[column] / columns[column].Count +
                            (rank < source[column] % columns[column].Count ? 1 : 0);
                }
                // The model receives the new counts together with the retained total.
                model.ImportCounts(counts, (int)retained);
                Granular.RefreshCollision(); Granular.RefreshInstances();
                FieldChanged?.Invoke();
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException)
            {
                return false;
            }
        }

        // Builds the low mound profile with a small deterministic per-column
        // variation, shares out the coin stock by height, and optionally raises
        // the whole surface to a minimum fill with gentle relief.
        void GenerateInitialPile()
        {
            float total = 0f;
            for (int z = 0; z < gridSizeZ; z++)
            {
                for (int x = 0; x < gridSizeX; x++)
                {
                    // nx and nz run from about -1 to 1 across column centres. Their radial length
                    // is clamped at 1, so corner columns get the same edge factor as mid-edge
                    // ones.
                    float nx = (x + 0.5f - gridSizeX * 0.5f) / (gridSizeX * 0.5f);
                    float nz = (z + 0.5f - gridSizeZ * 0.5f) / (gridSizeZ * 0.5f);
                    float edge = Mathf.Clamp01(Mathf.Sqrt(nx * nx + nz * nz));
                    float surface = Mathf.Sin((x + randomSeed) * 0.43f) * 0.22f +
                        Mathf.Cos((z - randomSeed) * 0.37f) * 0.18f;
                    int index = Index(x, z);
                    // Heights are floored at 0.25. An edge column with factor 1 gets baseHeight
                    // plus at most about 0.4 of variation.
                    _initialHeights[index] = Mathf.Max(0.25f, baseHeight + (1f - edge) * moundHeight + surface);
                    total += _initialHeights[index];
                }
            }

            int allocated = 0;
            for (int i = 0; i < CellCount; i++)
            {
                // Each column gets the floored share of the goal in proportion to its height,
                // which leaves a few coins unplaced.
                int count = Mathf.FloorToInt(GameProgressManager.TotalCoinGoal * (_initialHeights[i] / total));
                _initialCoins[i] = count;
                _remainingCoins[i] = count;
                allocated += count;
            }
            // Hand out the rounding remainder one coin at a time along a prime
            // stride so the full stock is always placed.
            int probe = Mathf.Abs(randomSeed) % CellCount;
            while (allocated < GameProgressManager.TotalCoinGoal)
            {
                _initialCoins[probe]++;
                _remainingCoins[probe]++;
                allocated++;
                probe = (probe + 7919) % CellCount;
            }

            // With a minimum fill, the visual heights become that fill plus a
            // deterministic noise-and-ridge relief; the coin counts are unchanged.
            for (int z = 0; z < gridSizeZ; z++)
            {
                for (int x = 0; x < gridSizeX; x++)
                {
                    // Without a minimum fill the mound heights computed above are kept.
                    if (minimumInitialSurfaceHeight <= 0f) continue;
                    // Measured in cells from the grid's minimum corner, not in scene world space.
                    float worldX = (x + 0.5f) * cellSize;
                    float worldZ = (z + 0.5f) * cellSize;
                    // Two independent continuous fields avoid a regular block
                    // look; a soft bump around a fixed spot lifts the ridge a
                    // little further.
                    float broad = Mathf.PerlinNoise(
                        worldX * 0.13f + 13.7f, worldZ * 0.13f + 47.3f);
                    float detail = Mathf.PerlinNoise(
                        worldX * 0.34f + 91.1f, worldZ * 0.34f + 7.6f);
                    // A Gaussian bump centred at (10, 20) in those units. It is 1 at the centre
                    // and falls to about 0.37 at a distance of sqrt(38), roughly 6.2.
                    float stash = Mathf.Exp(-((worldX - 10f) * (worldX - 10f) +
                        (worldZ - 20f) * (worldZ - 20f)) / 38f);
                    // With broad at 0.22, detail at 0.5 and no bump, the ridge is 0. With broad at
                    // 0.6 it is 0.38 * 1.65, about 0.63.
                    float ridge = Mathf.Clamp01(
                        (broad - 0.22f) * 1.65f +
                        (detail - 0.5f) * 0.22f +
                        stash * 0.18f);
                    // Only heights change here; visual targets later scale this height by each
                    // column's remaining fraction.
                    _initialHeights[Index(x, z)] = minimumInitialSurfaceHeight + surfaceRelief * ridge;
                }
            }
        }

        /// <summary>
        /// Each mesh is created once and bound to its component. DontSave keeps these runtime
        /// meshes out of the saved scene, and MarkDynamic hints at frequent updates.
        /// </summary>
        void EnsureMesh()
        {
            if (_mesh == null)
            {
                _mesh = new Mesh
                {
                    name = "Continuous Coin Pile Surface",
                    hideFlags = HideFlags.DontSave
                };
                _mesh.MarkDynamic();
                _meshFilter.sharedMesh = _mesh;
            }

            if (_colliderMesh == null)
            {
                _colliderMesh = new Mesh
                {
                    name = "Coin Pile Collision Surface",
                    hideFlags = HideFlags.DontSave
                };
                _meshCollider.sharedMesh = _colliderMesh;
            }
        }

        // Reused across rebuilds: cleared and refilled so a rebuild does not
        // allocate new lists.
        readonly List<Vector3> _vertices = new();
        readonly List<int> _topTriangles = new();
        readonly List<int> _sideTriangles = new();
        readonly List<Vector2> _uv = new();
        readonly List<Color> _coverage = new();

        // Reusable for the actual extracted-coin feedback (held/deposited) so that
        // hot-path contact does not allocate a fresh list on every touch frame.
        readonly List<GranularCoinPose> _granularFeedback = new(24);

        /// <summary>
        /// Manual rebuilds push the collider immediately instead of waiting for the interval.
        /// </summary>
        void RebuildMesh()
        {
            RebuildMeshInternal(true);
        }

        void RebuildMeshInternal(bool forceCollider)
        {
            EnsureMesh();
            var vertices = _vertices;
            var topTriangles = _topTriangles;
            var sideTriangles = _sideTriangles;
            var uv = _uv;
            vertices.Clear();
            topTriangles.Clear();
            sideTriangles.Clear();
            uv.Clear();
            _coverage.Clear();

            // The cache is reallocated when the grid size changes. The fresh array is all zeros,
            // so the first rebuild compares against zero heights.
            int cornerCount = (gridSizeX + 1) * (gridSizeZ + 1);
            if (_cornerHeights == null || _cornerHeights.Length != cornerCount)
                _cornerHeights = new float[cornerCount];
            int minimumCornerX = gridSizeX + 1;
            int minimumCornerZ = gridSizeZ + 1;
            int maximumCornerX = -1;
            int maximumCornerZ = -1;
            // The first (gridSizeX + 1) * (gridSizeZ + 1) vertices are the grid corners row by
            // row, matching the cache index. Skirt and floor vertices are appended after them.
            for (int z = 0; z <= gridSizeZ; z++)
            {
                for (int x = 0; x <= gridSizeX; x++)
                {
                    float height = GetCornerHeight(x, z);
                    // Tracks the bounding box of corners whose height differs from the previous
                    // rebuild, which becomes LatestSurfaceChange.
                    if (_cornerHeights[x + z * (gridSizeX + 1)] != height)
                    {
                        minimumCornerX = Mathf.Min(minimumCornerX, x);
                        minimumCornerZ = Mathf.Min(minimumCornerZ, z);
                        maximumCornerX = Mathf.Max(maximumCornerX, x);
                        maximumCornerZ = Mathf.Max(maximumCornerZ, z);
                    }
                    _cornerHeights[x + z * (gridSizeX + 1)] = height;
                    vertices.Add(new Vector3(
                        (x - gridSizeX * 0.5f) * cellSize,
                        height,
                        (z - gridSizeZ * 0.5f) * cellSize));
                    // UVs repeat 8 times across the whole grid.
                    uv.Add(new Vector2((float)x / gridSizeX, (float)z / gridSizeZ) * 8f);
                    // The red channel carries the local coin coverage.
                    _coverage.Add(new Color(GetLocalCoverage(x, z), 0f, 0f, 1f));
                }
            }

            int vertexColumns = gridSizeX + 1;
            for (int z = 0; z < gridSizeZ; z++)
            {
                for (int x = 0; x < gridSizeX; x++)
                {
                    int a = x + z * vertexColumns;
                    int b = a + 1;
                    int c = a + vertexColumns + 1;
                    int d = a + vertexColumns;
                    // Every quad is split along its a-c diagonal, the same split that
                    // GetSurfacePoint and SampleLocalSurface interpolate.
                    AddTriangle(topTriangles, a, d, c);
                    AddTriangle(topTriangles, a, c, b);
                }
            }

            // Walls drop from the edge corner heights to y = 0, one quad per border cell on each
            // of the four sides. They get their own vertices, so the top grid's normals are not
            // averaged with them.
            for (int x = 0; x < gridSizeX; x++)
            {
                AddSkirtQuad(vertices, sideTriangles, uv, x, 0, x + 1, 0);
                AddSkirtQuad(vertices, sideTriangles, uv, x + 1, gridSizeZ, x, gridSizeZ);
            }
            for (int z = 0; z < gridSizeZ; z++)
            {
                AddSkirtQuad(vertices, sideTriangles, uv, 0, z + 1, 0, z);
                AddSkirtQuad(vertices, sideTriangles, uv, gridSizeX, z, gridSizeX, z + 1);
            }

            // A flat floor quad at y = 0 closes the volume and shares submesh 1 with the skirts.
            int floorStart = vertices.Count;
            float halfXWorld = gridSizeX * cellSize * 0.5f;
            float halfZWorld = gridSizeZ * cellSize * 0.5f;
            vertices.Add(new Vector3(-halfXWorld, 0f, -halfZWorld));
            vertices.Add(new Vector3(halfXWorld, 0f, -halfZWorld));
            vertices.Add(new Vector3(halfXWorld, 0f, halfZWorld));
            vertices.Add(new Vector3(-halfXWorld, 0f, halfZWorld));
            uv.Add(Vector2.zero);
            uv.Add(Vector2.right);
            uv.Add(Vector2.one);
            uv.Add(Vector2.up);
            AddTriangle(sideTriangles, floorStart, floorStart + 1, floorStart + 2);
            AddTriangle(sideTriangles, floorStart, floorStart + 2, floorStart + 3);

            // Submesh 0 is the top surface and submesh 1 the skirts and floor, so each can take
            // its own material.
            _mesh.Clear();
            _mesh.SetVertices(vertices);
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(topTriangles, 0);
            _mesh.SetTriangles(sideTriangles, 1);
            _mesh.SetUVs(0, uv);
            // Skirt and floor vertices stay fully covered; once the field is
            // empty every vertex is cleared to black.
            while (_coverage.Count < vertices.Count) _coverage.Add(Color.red);
            if (_totalRemaining == 0)
                for (int i = 0; i < _coverage.Count; i++)
                    _coverage[i] = Color.black;
            _mesh.SetColors(_coverage);
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
            // The collider is updated now when forced, in edit mode, or once the interval has
            // passed; otherwise LateUpdate applies it later.
            _colliderDirty = true;
            if (forceCollider || !Application.isPlaying ||
                Time.unscaledTime >= _nextColliderRefresh)
                RefreshCollider();
            // Padded one cell each way around the changed corners. If only corner (5, 5) changes
            // on a 32-cell grid with cell size 1, the rectangle spans -12 to -10 on both axes.
            LatestSurfaceChange = maximumCornerX < 0 ? new Rect(float.MaxValue, float.MaxValue, 0, 0) :
                Rect.MinMaxRect((minimumCornerX - 1 - gridSizeX * .5f) * cellSize,
                    (minimumCornerZ - 1 - gridSizeZ * .5f) * cellSize,
                    (maximumCornerX + 1 - gridSizeX * .5f) * cellSize,
                    (maximumCornerZ + 1 - gridSizeZ * .5f) * cellSize);
            SurfaceRevision++;
        }

        /// <summary>
        /// Copies the lists from the last rebuild, so the collider shows that geometry even if it
        /// lagged several settle ticks.
        /// </summary>
        void RefreshCollider()
        {
            if (_colliderMesh == null || _meshCollider == null) return;
            _colliderMesh.Clear();
            _colliderMesh.SetVertices(_vertices);
            _colliderMesh.subMeshCount = 2;
            _colliderMesh.SetTriangles(_topTriangles, 0);
            _colliderMesh.SetTriangles(_sideTriangles, 1);
            _colliderMesh.RecalculateBounds();
            // Clearing and reassigning the shared mesh makes the collider re-read the changed
            // geometry.
            _meshCollider.sharedMesh = null;
            _meshCollider.sharedMesh = _colliderMesh;
            _colliderDirty = false;
            _nextColliderRefresh = Time.unscaledTime + colliderRefreshInterval;
        }

        /// <summary>
        /// Columns that never held coins, or indices outside the grid, get height 0.
        /// </summary>
        float GetVisualTargetHeight(int index)
        {
            if (_initialCoins == null || _initialHeights == null || index < 0 || index >= CellCount || _initialCoins[index] <= 0)
                return 0f;

            // Height follows the column's current stock in whole visual layers,
            // never dropping below the blanket coverage height.
            int current = Mathf.Clamp(_remainingCoins[index], 0, _initialCoins[index]);
            // The floor is 0.12 times the blanket coverage; with 10000 coins left it is 0.06, and
            // an emptied column returns exactly this value.
            float coverage = 0.12f * BlanketCoverage;
            if (current == 0) return coverage;
            int removed = _initialCoins[index] - current;
            int consolidated = removed / Mathf.Max(2, coinsPerVisualLayer) * Mathf.Max(2, coinsPerVisualLayer);
            int visible = _initialCoins[index] - consolidated;
            return Mathf.Max(coverage, _initialHeights[index] * (visible / (float)_initialCoins[index]));
        }

        // Coverage of a corner from the densest of its up to four columns, never
        // below the blanket coverage.
        public float GetLocalCoverage(int cornerX, int cornerZ)
        {
            float density = 0f;
            for (int z = -1; z <= 0; z++)
                for (int x = -1; x <= 0; x++)
                {
                    int column = cornerX + x, row = cornerZ + z;
                    if (IsValidColumn(column, row))
                        density = Mathf.Max(density, Mathf.InverseLerp(
                            LocalCoverageLowThreshold, LocalCoverageHighThreshold,
                            _remainingCoins[Index(column, row)]));
                }
            return Mathf.Max(BlanketCoverage, Mathf.Clamp01(density));
        }

        /// <summary>
        /// Returns the cached value from the last rebuild without a bounds check; valid corners run
        /// from 0 to gridSize inclusive on each axis.
        /// </summary>
        public float GetCornerSurfaceHeight(int x, int z)
        {
            return _cornerHeights[x + z * (gridSizeX + 1)];
        }

        /// <summary>
        /// Sets every drawn height straight to its target, leaving LateUpdate nothing to settle.
        /// </summary>
        void SnapVisualSurfaceToLogicalState()
        {
            if (_visualHeights == null || _visualHeights.Length != CellCount)
                _visualHeights = new float[CellCount];
            for (int i = 0; i < CellCount; i++)
                _visualHeights[i] = GetVisualTargetHeight(i);
        }

        /// <summary>
        /// Interior corners average four columns, edge corners two and grid corners one, using the
        /// current drawn heights rather than the cache.
        /// </summary>
        float GetCornerHeight(int cornerX, int cornerZ)
        {
            // Average of the up to four columns sharing this corner.
            float sum = 0f;
            int count = 0;
            for (int z = -1; z <= 0; z++)
            {
                for (int x = -1; x <= 0; x++)
                {
                    int column = cornerX + x;
                    int row = cornerZ + z;
                    if (!IsValidColumn(column, row))
                        continue;
                    sum += GetColumnHeight(column, row);
                    count++;
                }
            }

            if (count <= 0)
                return 0f;
            return sum / count;
        }

        /// <summary>
        /// Adds four fresh vertices: the two edge corners at surface height and the same two points
        /// dropped to y = 0, with UVs spanning 0..1 per quad.
        /// </summary>
        void AddSkirtQuad(List<Vector3> vertices, List<int> triangles, List<Vector2> uv, int ax, int az, int bx, int bz)
        {
            int start = vertices.Count;
            float halfX = gridSizeX * cellSize * 0.5f;
            float halfZ = gridSizeZ * cellSize * 0.5f;
            Vector3 a = new(ax * cellSize - halfX, GetCornerHeight(ax, az), az * cellSize - halfZ);
            Vector3 b = new(bx * cellSize - halfX, GetCornerHeight(bx, bz), bz * cellSize - halfZ);

            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(new Vector3(b.x, 0f, b.z));
            vertices.Add(new Vector3(a.x, 0f, a.z));
            uv.Add(Vector2.up);
            uv.Add(Vector2.one);
            uv.Add(Vector2.right);
            uv.Add(Vector2.zero);
            AddTriangle(triangles, start, start + 1, start + 2);
            AddTriangle(triangles, start, start + 2, start + 3);
        }

        bool IsValidColumn(int x, int z)
        {
            return x >= 0 && x < gridSizeX && z >= 0 && z < gridSizeZ;
        }

        /// <summary>
        /// Row-major layout with x varying fastest, shared by every per-column array.
        /// </summary>
        int Index(int x, int z)
        {
            return x + z * gridSizeX;
        }

        static void AddTriangle(List<int> triangles, int a, int b, int c)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }
    }
}
