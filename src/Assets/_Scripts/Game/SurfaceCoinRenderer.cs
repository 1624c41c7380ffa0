/*
 * Lays out a deterministic set of coins over a CoinFieldManager grid, settles each coin's height
 * against the field surface and the coins beneath it, and draws the settled coins with instanced
 * draw calls of at most 1023 matrices, grouped by patches of 4x4 cells. RebuildCoins places coins
 * slot by slot and records, for each coin, the lower coins it touches. BuildRuntimeIndices inverts
 * those contacts into per-coin dependent lists. RefreshStackHeights then re-settles only coins
 * whose ground, contacts or support state changed, and pushes each change upward through those
 * lists. Pickup code reserves coins with TryReserveCoin or ReserveCoinsInRadius and then commits
 * or releases them; committing depletes the slot and bumps its generation, so the coin's id
 * changes. Mutations only set dirty flags; the settling and matrix rebuilds happen lazily in
 * DrawForCamera, which LateUpdate calls every frame, and in play mode depleted slots are refilled
 * once they are out of the view camera's frustum.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger
{
    /// Renders loose, fixed-size coins as instanced batches.
    /// Every coin begins stacked on the grid's bed and is lifted until its
    /// downward projection no longer overlaps the surface, neighbouring coins,
    /// or coins which are already supported.
    [ExecuteAlways]
    public sealed class SurfaceCoinRenderer : MonoBehaviour
    {
        /// <summary>
        /// Upper limit on instances per DrawMeshInstanced call. Every batch array is allocated at
        /// this length, and each patch reserves a whole multiple of it.
        /// </summary>
        private const int BatchSize = 1023;

        /// <summary>
        /// Supplies the grid size, cell size, surface heights, remaining coins per column and the
        /// surface revision. When unset, OnEnable looks for one on this object or a parent.
        /// </summary>
        [SerializeField] private CoinFieldManager field;
        /// Coin mesh; nothing is drawn without both a mesh and a material.
        [SerializeField] private Mesh coinMesh;
        [SerializeField] private Material coinMaterial;
        /// <summary>
        /// Per-axis mesh scale. RebuildCoins combines it with the mesh bounds to derive the coin
        /// radius and half thickness, and batch matrices multiply it by the field's lossy scale.
        /// </summary>
        [SerializeField] private Vector3 meshScale = Vector3.one * 0.2f;
        /// <summary>
        /// Euler angles in degrees for the mesh's own orientation, applied after each coin's
        /// resting tilt.
        /// </summary>
        [SerializeField] private Vector3 meshRotation;
        [SerializeField, Tooltip("Optional matching lower-detail mesh for the many resting coins. Pickup flights retain the imported mesh.")]
        private Mesh restingCoinMesh;

        /// Only coins within this many scene units of the pickup ray are eligible.
        [SerializeField, Min(0.01f)] private float pickupRadius = 0.18f;
        /// <summary>
        /// coinsPerSquareMetre is multiplied by the cell area and clamped to 1..256 to give the
        /// slot count per column; for example, a 0.5 cell gives 0.25 * 192 = 48 slots.
        /// </summary>
        [Header("Scattered, supported gold layers")]
        [SerializeField, Range(8f, 256f)] private int coinsPerSquareMetre = 192;
        /// <summary>
        /// Limit in degrees for the random pitch and roll of the scattered layers. The ordered
        /// bottom layers use at most 2.5.
        /// </summary>
        [SerializeField, Range(0f, 30f)] private float maximumTilt = 10f;
        /// <summary>
        /// Coins above slot 0 whose stacked layout height exceeds this are left out of the layout.
        /// While settling, a coin is also hidden once its top rises more than this plus 0.1 above
        /// the surface.
        /// </summary>
        [SerializeField, Range(0.08f, 0.85f), Tooltip("Maximum decorative stack above the gold bed. Bounds contact chains and keeps the walkable surface close to the visible coins.")]
        private float maximumLayerHeight = 0.6f;
        /// Minimum perpendicular separation between contacting canted disks.
        [SerializeField, Range(0.0001f, 0.01f)] private float contactGap = 0.00035f;
        /// <summary>
        /// Coins in placement order. A coin only finds contacts among coins added before it, so
        /// every support index is lower than the index of the coin it holds up.
        /// </summary>
        private readonly List<VisibleCoin> _coins = new List<VisibleCoin>();
        /// <summary>
        /// Ids from CurrentId for coins handed to a pickup and not yet committed or released.
        /// Reserved coins are neither drawn nor used as support.
        /// </summary>
        private readonly HashSet<int> _reservedIds = new HashSet<int>();
        /// <summary>
        /// Flat slot keys, computed as column index * _coinsPerColumn + slot, for committed coins
        /// waiting to be refilled.
        /// </summary>
        private readonly HashSet<int> _depletedSlots = new HashSet<int>();
        /// <summary>
        /// Scratch list that lets the refill pass remove slots from _depletedSlots after it has
        /// finished enumerating that set.
        /// </summary>
        private readonly List<int> _refillSlots = new List<int>();
        private readonly Plane[] _viewPlanes = new Plane[6];
        /// <summary>
        /// Indexed by patch * batchesPerPatch + batch. Matrix arrays are created on first use and
        /// then kept; counts are reset whenever their patch is rebuilt.
        /// </summary>
        private readonly List<Matrix4x4[]> _batches = new List<Matrix4x4[]>();
        private readonly List<int> _batchCounts = new List<int>();
        private Camera _viewCamera;
        /// <summary>
        /// Set by every mutation. DrawForCamera settles coins and rebuilds batches only while this
        /// is set.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Surface revision of the field at the last settle. A value of -1 forces every coin to
        /// re-settle.
        /// </summary>
        private int _surfaceRevision = -1;
        /// <summary>
        /// Time of the next refill scan, which keeps the scan to at most one per 0.2 seconds.
        /// </summary>
        private float _nextRefillCheck;
        /// <summary>
        /// While set, the next dirty draw rebuilds the whole layout instead of refreshing heights.
        /// </summary>
        private bool _layoutDirty = true;
        /// <summary>
        /// Replaced in RebuildCoins by the value derived from cell area and density.
        /// </summary>
        private int _coinsPerColumn = 36;

        /// Grid cells per side of one batch patch.
        private const int CellsPerPatch = 4;
        /// <summary>
        /// Patch columns across the grid, used to turn a cell into a patch index as x / 4 + (z / 4)
        /// * _patchColumns.
        /// </summary>
        private int _patchColumns;
        /// <summary>
        /// Coin indices for each patch; a patch's batches are refilled from this list alone.
        /// </summary>
        private List<int>[] _patchCoins;
        private bool[] _dirtyPatches;
        private CoinCoverageMesh _coverageMesh;
        [SerializeField] private Material coverageMaterial;

        /// <summary>
        /// Compressed dependent lists: the coins that rest on coin i are
        /// _dependents[_dependentStarts[i]] up to, but not including, _dependentStarts[i + 1].
        /// </summary>
        private int[] _dependentStarts;
        private int[] _dependents;
        private readonly List<Support> _supports = new List<Support>();
        /// <summary>
        /// Maps a flat slot key to its index in _coins, or -1 when the layout left that slot out.
        /// </summary>
        private int[] _slotCoinIndices;
        /// <summary>
        /// Whether each coin could support others at its last settle. A flip of this flag makes the
        /// coins above re-settle.
        /// </summary>
        private bool[] _supportExists;
        /// <summary>
        /// Per-coin flags that force a re-settle in the next RefreshStackHeights, which clears
        /// them.
        /// </summary>
        private bool[] _invalidatedContacts;
        /// <summary>
        /// Commit count per slot, folded into CurrentId. Kept across rebuilds while the slot count
        /// stays the same.
        /// </summary>
        private int[] _slotGenerations;
        private bool _contactsDirty;

        /// <summary>
        /// Per-pass scratch flags. _poseChanged can be raised by InvalidateDependents during the
        /// second settling pass, so a change reaches higher coins in the same pass.
        /// </summary>
        private bool[] _poseChanged;
        private bool[] _orientationChanged;
        /// <summary>
        /// Half extents of the field in local units, plus the oriented coin radius and half
        /// thickness; all of these are set by RebuildCoins.
        /// </summary>
        private float _halfX;
        private float _halfZ;
        private float _radius;
        private float _halfThickness;

        /// Identifies one scattered coin. Its grid position, stack level and
        /// depletion generation together determine its runtime identity.
        public readonly struct CoinHit
        {
            /// <summary>
            /// The CurrentId value when the hit was made. It stops matching the coin once a commit
            /// bumps that slot's generation.
            /// </summary>
            public readonly int Id;
            public readonly int ColumnX;
            public readonly int ColumnZ;
            /// <summary>
            /// Stack level within the column; together with ColumnX and ColumnZ it rebuilds the
            /// flat slot key.
            /// </summary>
            public readonly int Slot;
            /// <summary>
            /// World translation of this coin's instance matrix: the settled position offset by the
            /// rotated, scaled centre of the mesh bounds.
            /// </summary>
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;

            public CoinHit(int id, int columnX, int columnZ, int slot,
                Vector3 position, Quaternion rotation)
            {
                Id = id;
                ColumnX = columnX;
                ColumnZ = columnZ;
                Slot = slot;
                Position = position;
                Rotation = rotation;
            }
        }

        /// A coin below that supports another, with the height offset the
        /// contact requires.
        private struct Support
        {
            /// <summary>
            /// Index in _coins of the lower coin.
            /// </summary>
            public int coin;
            /// <summary>
            /// Minimum amount by which the upper coin's local Y must exceed the lower coin's local
            /// Y to keep them apart.
            /// </summary>
            public float heightDifference;
        }

        /// <summary>
        /// Stored by value in _coins, so every edit copies the coin out, changes it and writes it
        /// back.
        /// </summary>
        private struct VisibleCoin
        {
            public int x;
            public int z;
            public int slot;
            /// <summary>
            /// World position, derived from localPosition through the field transform after each
            /// settle.
            /// </summary>
            public Vector3 position;
            public Quaternion rotation;
            /// <summary>
            /// Random rest tilt in field space, before alignment to the surface; AlignToSurface
            /// rotates it onto the local slope.
            /// </summary>
            public Quaternion restingRotation;
            /// Field-local position; Y is solved from the ground and support contacts.
            public Vector3 localPosition;
            /// Gradients of the downward support offset for the flat disk.
            public Vector2 slope;
            /// Vertical half thickness of the tilted disk.
            public float faceThickness;
            /// Conservative horizontal radius of the disk.
            public float footprint;
            /// Contacts below this one. Supports are stored contiguously so the
            /// global contact list can be refreshed in one sequential pass.
            public int supportStart;
            public int supportCount;
            /// Ground part of the settled height.
            public float groundHeight;
            /// <summary>
            /// Whether the coin is currently shown and can be picked. Set while settling from the
            /// coin's height above the surface.
            /// </summary>
            public bool withinLayer;
            /// <summary>
            /// World bounds that cover the coin, the bed point under it and every coin resting on
            /// it. They are used to check that a refill happens out of view.
            /// </summary>
            public Bounds refillBounds;
        }

        /// <summary>
        /// These read zero when no coverage material was set and so no coverage mesh exists.
        /// </summary>
        public int CoverageCoinCount => _coverageMesh?.CoinCount ?? 0;
        public int CoverageTriangleCount => _coverageMesh?.TriangleCount ?? 0;
        public int CoveragePatchCount => _coverageMesh?.PatchCount ?? 0;
        /// <summary>
        /// Number of coins whose height was re-solved in the most recent RefreshStackHeights.
        /// </summary>
        public int LastUpdatedContactCount { get; private set; }
        public int LastRebuiltPatchCount { get; private set; }

        public Quaternion MeshOrientation => Quaternion.Euler(meshRotation);
        public float CoinRadius => _radius;
        public float CoinHalfThickness => _halfThickness;
        public int VisibleCoinCount => _coins.Count;
        /// <summary>
        /// Falls back to the imported mesh when no lower-detail mesh is assigned.
        /// </summary>
        public Mesh RestingMesh => restingCoinMesh != null ? restingCoinMesh : coinMesh;
        public Mesh CoinMesh => coinMesh;
        public Material CoinMaterial => coinMaterial;
        public Vector3 CoinScale => meshScale;

        public void SetRestingMesh(Mesh mesh) => restingCoinMesh = mesh;

        public void SetViewCamera(Camera camera) => _viewCamera = camera;

        /// <summary>
        /// Inspector edits force a full layout rebuild and resettle on the next draw.
        /// </summary>
        private void OnValidate()
        {
            _surfaceRevision = -1;
            _layoutDirty = true;
            _dirty = true;
        }

        public void Initialize() => RebuildCoins();

        /// Points the renderer at a coin field, mesh and material and rebuilds
        /// the layout.
        public void Configure(CoinFieldManager pile, Mesh mesh, Material material,
            Vector3 normalizedScale, Vector3 rotation)
        {
            // Detaches from the old field first, so its FieldChanged event stops marking this
            // renderer dirty.
            Unsubscribe();
            field = pile;
            coinMesh = mesh;
            coinMaterial = material;
            if (coinMaterial != null)
            {
                // DrawMeshInstanced needs instancing on the material.
                coinMaterial.enableInstancing = true;
            }
            meshScale = normalizedScale;
            meshRotation = rotation;
            Subscribe();
            RebuildCoins();
        }

        private void OnEnable()
        {
            // If no field is set, the component looks for one on this object or a parent.
            if (field == null)
            {
                field = GetComponentInParent<CoinFieldManager>();
            }
            Subscribe();
            _dirty = true;
        }

        /// <summary>
        /// Disposes the coverage mesh and sets _layoutDirty, so enabling again rebuilds the layout
        /// together with a new coverage mesh.
        /// </summary>
        private void OnDisable()
        {
            Unsubscribe();
            _coverageMesh?.Dispose();
            _coverageMesh = null;
            _layoutDirty = true;
        }

        /// <summary>
        /// Refills happen only in play mode. Drawing with a null camera submits the instances to
        /// every camera.
        /// </summary>
        private void LateUpdate()
        {
            if (Application.isPlaying)
            {
                RefillUnobservedSlots();
            }
            DrawForCamera(null);
        }

        /// <summary>
        /// Refills committed coins while they cannot be seen. At most every 0.2 seconds, it tests
        /// each depleted slot's refillBounds, grown by 0.5 on each side, against the view camera's
        /// frustum, and clears depletion for slots entirely outside it. Because refillBounds also
        /// covers the coins resting on a coin, a slot is not refilled while anything it holds up is
        /// in view. Without a view camera, nothing is refilled.
        /// </summary>
        private void RefillUnobservedSlots()
        {
            if (_viewCamera == null || _depletedSlots.Count == 0 ||
                Time.time < _nextRefillCheck)
            {
                return;
            }
            _nextRefillCheck = Time.time + 0.2f;
            GeometryUtility.CalculateFrustumPlanes(_viewCamera, _viewPlanes);
            _refillSlots.Clear();
            foreach (int slot in _depletedSlots)
            {
                // -1 means the layout left that slot out, so there is nothing to test.
                int index = _slotCoinIndices[slot];
                if (index < 0)
                {
                    continue;
                }
                Bounds bounds = _coins[index].refillBounds;
                bounds.Expand(1f);
                if (!GeometryUtility.TestPlanesAABB(_viewPlanes, bounds))
                {
                    _refillSlots.Add(slot);
                }
            }
            // Removal happens in a second loop, because _depletedSlots cannot change while it is
            // being enumerated.
            foreach (int slot in _refillSlots)
            {
                _depletedSlots.Remove(slot);
                int index = _slotCoinIndices[slot];
                // Invalidating the coin makes it re-settle and lets it support again, and the
                // dirty patch puts it back into the batches.
                _invalidatedContacts[index] = true;
                DirtyPatch(_coins[index].x, _coins[index].z);
            }
            if (_refillSlots.Count > 0)
            {
                _dirty = true;
                _contactsDirty = true;
            }
        }

        /// <summary>
        /// Applies pending changes, then issues the draws; passing null draws for all cameras. A
        /// layout rebuild already settles and batches. Otherwise heights are re-solved only when
        /// contacts changed or the field's surface revision moved, and only dirty patches get new
        /// matrices.
        /// </summary>
        public void DrawForCamera(Camera camera)
        {
            if (_dirty)
            {
                if (_layoutDirty)
                {
                    RebuildCoins();
                }
                else
                {
                    if (field != null && (_contactsDirty || _surfaceRevision != field.SurfaceRevision))
                    {
                        RefreshStackHeights();
                    }
                    RebuildBatches();
                }
                _dirty = false;
            }
            // Pending state is still processed without a mesh or material; only the drawing is
            // skipped.
            if (coinMesh == null || coinMaterial == null)
            {
                return;
            }
            // The flag is set again here because DrawMeshInstanced requires it, even if the
            // material was changed elsewhere.
            if (!coinMaterial.enableInstancing)
            {
                coinMaterial.enableInstancing = true;
            }
            _coverageMesh?.Draw(camera, gameObject.layer);
            for (int i = 0; i < _batchCounts.Count; i++)
            {
                int count = _batchCounts[i];
                if (count == 0)
                {
                    continue;
                }
                // Every batch uses RestingMesh. Resting coins cast no shadows but do receive them.
                Graphics.DrawMeshInstanced(RestingMesh, 0, coinMaterial,
                    _batches[i], count, null, ShadowCastingMode.Off, true,
                    gameObject.layer, camera);
            }
        }

        /// Reserves the nearest available coin near the ray within maxDistance.
        /// The caller commits it with CommitCoin or returns it with ReleaseCoin.
        public bool TryReserveCoin(Ray ray, float maxDistance, out CoinHit hit,
            float radiusMultiplier = 1f)
        {
            // Among coins that are unreserved, not depleted and shown, this picks the one whose
            // projection onto the ray is nearest the origin and within maxDistance, and whose
            // perpendicular distance from the ray is no more than the pickup radius. Unity's Ray
            // keeps its direction normalized, so the dot product is a distance along the ray.
            int best = -1;
            float bestDistance = maxDistance;
            // A multiplier below 1 is ignored. For example, radius 0.18 with multiplier 2 gives
            // 0.36, which squares to 0.1296.
            float radius = pickupRadius * Mathf.Max(1f, radiusMultiplier);
            float radiusSquared = radius * radius;
            for (int i = 0; i < _coins.Count; i++)
            {
                VisibleCoin coin = _coins[i];
                if (_reservedIds.Contains(CurrentId(coin)) || IsDepleted(coin) || !SlotExists(coin))
                {
                    continue;
                }
                float distance = Vector3.Dot(coin.position - ray.origin, ray.direction);
                // Coins behind the origin are skipped. Because the test is strict, a later coin at
                // the same distance does not replace an earlier one.
                if (distance < 0f || distance > bestDistance)
                {
                    continue;
                }
                Vector3 closest = ray.origin + ray.direction * distance;
                if ((closest - coin.position).sqrMagnitude > radiusSquared)
                {
                    continue;
                }
                best = i;
                bestDistance = distance;
            }
            if (best < 0)
            {
                hit = default;
                return false;
            }
            VisibleCoin selected = _coins[best];
            // Reserving the coin hides it from its patch and from support. Invalidating it makes
            // the coins above re-settle without it.
            _reservedIds.Add(CurrentId(selected));
            _invalidatedContacts[best] = true;
            _contactsDirty = true;
            DirtyPatch(selected.x, selected.z);
            hit = ToHit(selected);
            _dirty = true;
            return true;
        }

        /// Reserves up to maximum available coins within radius of center,
        /// newest first, into the cleared results list.
        public int ReserveCoinsInRadius(Vector3 center, float radius,
            int maximum, List<CoinHit> results)
        {
            // Walks from the highest index down. Coins are placed slot by slot, so the upper
            // layers are taken first. The radius test is a 3D sphere around center in world space.
            results.Clear();
            float radiusSquared = radius * radius;
            for (int i = _coins.Count - 1; i >= 0 && results.Count < maximum; i--)
            {
                VisibleCoin coin = _coins[i];
                if (_reservedIds.Contains(CurrentId(coin)) || IsDepleted(coin) || !SlotExists(coin))
                {
                    continue;
                }
                if ((coin.position - center).sqrMagnitude > radiusSquared)
                {
                    continue;
                }
                // The coin is reserved inside the loop, so the same coin cannot be returned twice.
                _reservedIds.Add(CurrentId(coin));
                _invalidatedContacts[i] = true;
                DirtyPatch(coin.x, coin.z);
                results.Add(ToHit(coin));
            }
            if (results.Count > 0)
            {
                _contactsDirty = true;
                _dirty = true;
            }
            return results.Count;
        }

        public void CommitCoin(CoinHit hit)
        {
            // Hits that are not currently reserved are ignored, including ones already committed
            // or released.
            if (!_reservedIds.Remove(hit.Id))
            {
                return;
            }
            // Same flat key as IsDepleted. For example, column (2,1) on a grid 8 cells wide, with
            // 48 slots per column and slot 3, gives (2 + 8) * 48 + 3 = 483.
            _depletedSlots.Add((hit.ColumnX + hit.ColumnZ * field.GridSizeX) *
                _coinsPerColumn + hit.Slot);
            int index = _slotCoinIndices[(hit.ColumnX + hit.ColumnZ * field.GridSizeX) *
                _coinsPerColumn + hit.Slot];
            // The index is -1 when the layout left this slot out.
            if (index >= 0)
            {
                _invalidatedContacts[index] = true;
            }
            DirtyPatch(hit.ColumnX, hit.ColumnZ);
            // Bumping the generation changes CurrentId, so the refilled coin gets a new id and the
            // old hit no longer matches it.
            AdvanceSlot(hit);
            _contactsDirty = true;
            _dirty = true;
        }

        /// Commits each of the first count reserved hits.
        public void CommitCoins(CoinHit[] hits, int count)
        {
            for (int i = 0; i < count; i++)
            {
                CommitCoin(hits[i]);
            }
        }

        /// <summary>
        /// Returns reserved coins without depleting their slots or changing their generation, so
        /// the same ids can be reserved again. RefreshStackHeights re-settles the returned coins
        /// when CanSupport no longer matches _supportExists.
        /// </summary>
        public void ReleaseCoins(CoinHit[] hits, int count)
        {
            for (int i = 0; i < count; i++)
            {
                _reservedIds.Remove(hits[i].Id);
                DirtyPatch(hits[i].ColumnX, hits[i].ColumnZ);
            }
            if (count > 0)
            {
                _contactsDirty = true;
                _dirty = true;
            }
        }

        /// <summary>
        /// Unknown ids are simply not found in the reserved set. The coin is redrawn once its patch
        /// is rebuilt.
        /// </summary>
        public void ReleaseCoin(CoinHit hit)
        {
            _reservedIds.Remove(hit.Id);
            _contactsDirty = true;
            DirtyPatch(hit.ColumnX, hit.ColumnZ);
            _dirty = true;
        }

        /// <summary>
        /// Throws away all coins and lays the field out again deterministically, using the same
        /// hashes on every run. It then settles heights, computes refill bounds and builds every
        /// batch. Slot generations, and with them the reservations, survive while the slot count is
        /// unchanged.
        /// </summary>
        private void RebuildCoins()
        {
            _coverageMesh?.Dispose();
            _coverageMesh = null;
            _coins.Clear();
            _supports.Clear();
            _depletedSlots.Clear();
            // Without a field or mesh, nothing is laid out and nothing is drawn.
            if (field == null || coinMesh == null)
            {
                _batchCounts.Clear();
                _dirty = false;
                return;
            }

            // The flag stays set until the end, so settling during the build does not hide coins
            // based on the frustum.
            _layoutDirty = true;
            field.Initialize();
            // For example, a 0.5 cell at 192 per square metre gives round(48) = 48 slots; the
            // result is clamped to the range 1 to 256.
            _coinsPerColumn = Mathf.Clamp(Mathf.RoundToInt(field.CellSize *
                field.CellSize * coinsPerSquareMetre), 1, 256);
            int slotCount = field.CellCount * _coinsPerColumn;
            _slotCoinIndices = new int[slotCount];
            Array.Fill(_slotCoinIndices, -1);
            // When the slot count changes, generations restart and old reservations are dropped,
            // because their ids no longer map to slots.
            if (_slotGenerations == null || _slotGenerations.Length != slotCount)
            {
                _slotGenerations = new int[slotCount];
                _reservedIds.Clear();
            }
            // Each scaled half-extent axis is rotated by the mesh orientation and the absolute
            // components are summed, giving the axis-aligned extents of the oriented box. For
            // example, extents (1, 0.1, 1) scaled by 0.2 with no rotation give radius 0.2 and half
            // thickness 0.02.
            Bounds bounds = coinMesh.bounds;
            Vector3 extents = Vector3.Scale(bounds.extents, meshScale);
            Quaternion orientation = MeshOrientation;
            Vector3 ax = orientation * new Vector3(extents.x, 0f, 0f);
            Vector3 ay = orientation * new Vector3(0f, extents.y, 0f);
            Vector3 az = orientation * new Vector3(0f, 0f, extents.z);
            Vector3 scaledExtents = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            _radius = Mathf.Max(scaledExtents.x, scaledExtents.z);
            _halfThickness = scaledExtents.y;
            _halfX = field.GridSizeX * field.CellSize * 0.5f;
            _halfZ = field.GridSizeZ * field.CellSize * 0.5f;
            if (coverageMaterial != null)
            {
                _coverageMesh = new CoinCoverageMesh(field, _radius, coverageMaterial);
            }
            // Bucket size of the spatial hash: two footprints side by side, so any two overlapping
            // coins lie in the same or adjacent buckets. For example, radius 0.2 and half
            // thickness 0.02 give 0.44.
            float cellDiameter = (_radius + _halfThickness) * 2f;
            // Buckets per row, used for the key x + z * columns.
            int columns = Mathf.CeilToInt(_halfX * 2f / cellDiameter) + 1;
            Dictionary<int, List<int>> cells = new Dictionary<int, List<int>>();
            List<Support> contacts = new List<Support>(24);

            // Slot is the outer loop, so every coin of a lower slot exists before any coin above
            // it that might rest on it.
            for (int slot = 0; slot < _coinsPerColumn; slot++)
            {
                for (int order = 0; order < field.CellCount; order++)
                {
                    // Odd slots visit the cells in reverse order.
                    int cell = (slot & 1) == 0 ? order : field.CellCount - 1 - order;
                    int gridX = cell % field.GridSizeX;
                    int gridZ = cell / field.GridSizeX;
                    // The per-cell, per-slot hash seeds both the position and the tilt, so the
                    // layout is the same on every rebuild.
                    uint h = Hash((uint)(cell * 73856093 ^ slot * 83492791 ^ 1977));
                    uint tilt = Hash(h + 0x9e3779b9u);
                    // Scattered placement: a random point within the cell, clamped so the whole
                    // footprint stays inside the field.
                    float localX = Mathf.Clamp((gridX + Unit(h) - field.GridSizeX * 0.5f) *
                        field.CellSize, -_halfX + _radius + _halfThickness,
                        _halfX - _radius - _halfThickness);
                    float localZ = Mathf.Clamp((gridZ + Unit(Hash(h)) - field.GridSizeZ * 0.5f) *
                        field.CellSize, -_halfZ + _radius + _halfThickness,
                        _halfZ - _radius - _halfThickness);
                    // Number of coins that fit along one side of a cell at a spacing of 2.05
                    // radii. For example, cell 0.5 and radius 0.1 give floor(0.5 / 0.205) = 2,
                    // which is 4 slots per layer.
                    int divisions = Mathf.Max(1, Mathf.FloorToInt(field.CellSize /
                        (_radius * 2.05f)));
                    int cellSlots = divisions * divisions;
                    // The first four layers form an ordered grid. Layer offsets are 0, 0.5, 0.04
                    // and 0.54 of a spacing, and the jitter is at most ±1% of a spacing.
                    if (slot < cellSlots * 4)
                    {
                        int local = slot % cellSlots;
                        int localZi = local / divisions;
                        float spacing = field.CellSize / divisions;
                        int evenLayer = slot / cellSlots;
                        float evenOffset = (evenLayer & 1) * 0.5f +
                            (evenLayer / 2) * 0.04f;
                        localX = (gridX - field.GridSizeX * 0.5f) * field.CellSize +
                            ((local % divisions) + 0.25f + evenOffset) * spacing;
                        localZ = (gridZ - field.GridSizeZ * 0.5f) * field.CellSize +
                            (localZi + 0.25f + evenOffset) * spacing;
                        localX += (Unit(h) - 0.5f) * spacing * 0.02f;
                        localZ += (Unit(Hash(h)) - 0.5f) * spacing * 0.02f;
                        localX = Mathf.Clamp(localX, -_halfX + _radius,
                            _halfX - _radius);
                        localZ = Mathf.Clamp(localZ, -_halfZ + _radius,
                            _halfZ - _radius);
                    }
                    float yaw = Unit(tilt) * 360f;
                    // Ordered layers stay almost flat, at no more than 2.5 degrees; scattered
                    // layers use the full maximumTilt.
                    float tiltLimit = slot < cellSlots * 4
                        ? Mathf.Min(2.5f, maximumTilt) : maximumTilt;
                    float pitch = (Unit(Hash(tilt)) * 2f - 1f) * tiltLimit;
                    float roll = (Unit(Hash(tilt + 71u)) * 2f - 1f) * tiltLimit;
                    Quaternion rest = Quaternion.Euler(pitch, yaw, roll);
                    // The slope is the height gradient of the disk's mid-plane, -n.x / n.y and
                    // -n.z / n.y. Flooring n.y at 0.1 keeps the slope and the face thickness
                    // finite.
                    Vector3 normal = rest * Vector3.up;
                    float normalY = Mathf.Max(0.1f, normal.y);
                    VisibleCoin coin = new VisibleCoin
                    {
                        x = gridX,
                        z = gridZ,
                        slot = slot,
                        localPosition = new Vector3(localX, 0f, localZ),
                        rotation = field.transform.rotation * rest * orientation,
                        restingRotation = rest,
                        slope = new Vector2(-normal.x / normalY, -normal.z / normalY),
                        faceThickness = _halfThickness / normalY,
                        footprint = _radius + _halfThickness
                    };
                    // Lowest centre height that keeps the tilted disk above the flat bed at local
                    // Y = 0. For example, a flat coin with half thickness 0.02 gives 0.02 + 0 +
                    // 0.00035 = 0.02035.
                    float minimumY = coin.faceThickness + coin.slope.magnitude *
                        coin.footprint + contactGap;

                    // Bucket for this coin; it is checked together with the eight buckets around
                    // it.
                    int cellX = Mathf.FloorToInt((localX + _halfX) / cellDiameter);
                    int cellZ = Mathf.FloorToInt((localZ + _halfZ) / cellDiameter);
                    contacts.Clear();
                    // Only the lower bound is clamped; keys that do not exist in the bucket
                    // dictionary are skipped.
                    for (int z = Mathf.Max(0, cellZ - 1);
                        z <= cellZ + 1; z++)
                    {
                        for (int x = Mathf.Max(0, cellX - 1);
                            x <= cellX + 1; x++)
                        {
                            List<int> neighbours;
                            if (!cells.TryGetValue(x + z * columns, out neighbours))
                            {
                                continue;
                            }
                            foreach (int index in neighbours)
                            {
                                VisibleCoin below = _coins[index];
                                Vector2 offset = new Vector2(
                                    localX - below.localPosition.x,
                                    localZ - below.localPosition.z);
                                // Coins whose horizontal footprint circles do not overlap cannot
                                // touch, so they give no contact.
                                float overlap = coin.footprint + below.footprint;
                                if (offset.sqrMagnitude >= overlap * overlap)
                                {
                                    continue;
                                }
                                // Each overlapping lower coin can only raise the height and is
                                // kept as a support, even if another contact ends up higher.
                                float contactHeight = ContactHeightDifference(
                                    below, coin, offset);
                                minimumY = Mathf.Max(minimumY,
                                    below.localPosition.y + contactHeight);
                                contacts.Add(new Support
                                {
                                    coin = index,
                                    heightDifference = contactHeight
                                });
                            }
                        }
                    }
                    // Coins that would start above the layer height are left out, so their slot
                    // keeps -1, but slot 0 is always kept.
                    if (minimumY > maximumLayerHeight && slot > 0)
                    {
                        continue;
                    }
                    coin.localPosition.y = minimumY;
                    // NaN marks the ground height as not yet computed, so the next
                    // RefreshStackHeights settles the coin against the surface.
                    coin.groundHeight = float.NaN;
                    // This coin's contacts go into one contiguous run at the end of _supports.
                    coin.supportStart = _supports.Count;
                    coin.supportCount = contacts.Count;
                    _supports.AddRange(contacts);
                    int key = cellX + cellZ * columns;
                    List<int> members;
                    if (!cells.TryGetValue(key, out members))
                    {
                        members = new List<int>(8);
                        cells.Add(key, members);
                    }
                    members.Add(_coins.Count);
                    // The flat key matches the one used by IsDepleted and CommitCoin.
                    _slotCoinIndices[cell * _coinsPerColumn + slot] = _coins.Count;
                    _coins.Add(coin);
                }
            }
            // The dependent lists and per-coin flags must exist before RefreshStackHeights reads
            // them.
            BuildRuntimeIndices();
            RefreshStackHeights();
            // A box of size 2r + 0.2 around the settled position, stretched down to the bed point
            // under the coin.
            for (int i = 0; i < _coins.Count; i++)
            {
                VisibleCoin coin = _coins[i];
                coin.refillBounds = new Bounds(coin.position,
                    Vector3.one * (_radius * 2f + 0.2f));
                coin.refillBounds.Encapsulate(field.transform.TransformPoint(
                    new Vector3(coin.localPosition.x, 0f, coin.localPosition.z)));
                _coins[i] = coin;
            }
            // Walks in descending order. Dependents have higher indices, so each coin's bounds
            // already include everything resting on it before they are merged into its supporters.
            for (int i = _coins.Count - 1; i >= 0; i--)
            {
                VisibleCoin coin = _coins[i];
                for (int support = coin.supportStart;
                    support < coin.supportStart + coin.supportCount; support++)
                {
                    int below = _supports[support].coin;
                    VisibleCoin belowCoin = _coins[below];
                    belowCoin.refillBounds.Encapsulate(coin.refillBounds);
                    _coins[below] = belowCoin;
                }
            }
            RebuildBatches();
            _layoutDirty = false;
            _dirty = false;
        }

        /// <summary>
        /// Minimum centre-height gap for two overlapping tilted disks. Below's top face at a point
        /// p, relative to its centre, is below.y + below.slope·p + below.faceThickness, and above's
        /// bottom face is above.y + above.slope·(p - offset) - above.faceThickness. Requiring the
        /// second to be at least the first over every shared point gives the maximum of
        /// (below.slope - above.slope)·p over the lens, plus above.slope·offset, plus both face
        /// thicknesses and the gap.
        /// </summary>
        private float ContactHeightDifference(VisibleCoin below, VisibleCoin above,
            Vector2 offset)
        {
            float alongNormal = MaximumOverLens(below.slope - above.slope, offset,
                below.footprint, above.footprint);
            return alongNormal + Vector2.Dot(above.slope, offset) +
                below.faceThickness + above.faceThickness + contactGap;
        }

        /// Returns max(direction . point) over the intersection of a disk of
        /// radius a at the origin and a disk of radius b at offset.
        private static float MaximumOverLens(Vector2 direction, Vector2 offset,
            float a, float b)
        {
            float directionLength = direction.magnitude;
            // Parallel mid-planes have the same rise everywhere, so the lens term is zero.
            if (directionLength < 0.000001f)
            {
                return 0f;
            }
            Vector2 support = direction / directionLength;
            Vector2 aSupport = support * a;
            // If the extreme point of disk a in this direction lies inside disk b, it is the
            // maximum over the lens.
            if ((aSupport - offset).sqrMagnitude <= b * b)
            {
                return Vector2.Dot(direction, aSupport);
            }
            Vector2 bSupport = offset + support * b;
            // In the same way, disk b's extreme point counts when it lies inside disk a.
            if (bSupport.sqrMagnitude <= a * a)
            {
                return Vector2.Dot(direction, bSupport);
            }
            // Otherwise the maximum is at one of the two points where the circles cross. x is the
            // distance along the centre axis to their chord, and height is half the chord. For
            // example, a = b = 1 and distance 1 give x = 0.5 and height ≈ 0.866.
            float distance = offset.magnitude;
            // With the centres together, the lens is the smaller disk.
            if (distance < 0.000001f)
            {
                return Mathf.Min(a, b) * directionLength;
            }
            float x = (a * a - b * b + distance * distance) / (2f * distance);
            float height = Mathf.Sqrt(Mathf.Max(0f, a * a - x * x));
            Vector2 axis = offset / distance;
            Vector2 tangent = new Vector2(-axis.y, axis.x);
            return Vector2.Dot(direction, axis * x) +
                Mathf.Abs(Vector2.Dot(direction, tangent)) * height;
        }

        /// <summary>
        /// Re-solves coin heights in two passes. The first pass decides which coins must re-settle:
        /// those never settled, those in the surface's changed area, those invalidated, and those
        /// whose support state flipped. It re-aligns settling coins to the surface and resamples
        /// their ground height. The second pass walks in index order and rebuilds Y from ground and
        /// supports. Because InvalidateDependents only marks higher indices, a change climbs a
        /// whole stack within one pass.
        /// </summary>
        private void RefreshStackHeights()
        {
            LastUpdatedContactCount = 0;
            // Hiding coins based on the frustum happens only in play mode, and only after the
            // layout has been built.
            bool prioritiseVisible = Application.isPlaying && !_layoutDirty &&
                _viewCamera != null;
            if (prioritiseVisible)
            {
                GeometryUtility.CalculateFrustumPlanes(_viewCamera, _viewPlanes);
            }
            Rect changedArea = field.LatestSurfaceChange;
            // LatestSurfaceChange describes only the newest change, so a gap of more than one
            // revision, or no settle yet, re-settles every coin.
            bool full = _surfaceRevision < 0 ||
                field.SurfaceRevision - _surfaceRevision > 1;
            bool surfaceChanged = field.SurfaceRevision != _surfaceRevision;
            Transform root = field.transform;
            if (_poseChanged == null || _poseChanged.Length != _coins.Count)
            {
                _poseChanged = new bool[_coins.Count];
            }
            if (_orientationChanged == null || _orientationChanged.Length != _coins.Count)
            {
                _orientationChanged = new bool[_coins.Count];
            }
            for (int i = 0; i < _coins.Count; i++)
            {
                VisibleCoin coin = _coins[i];
                // The changed area is in field-local x and z, with a margin of two radii around
                // each coin.
                bool settles = float.IsNaN(coin.groundHeight) || full || (surfaceChanged &&
                    coin.localPosition.x + _radius * 2f >= changedArea.xMin &&
                    coin.localPosition.x - _radius * 2f <= changedArea.xMax &&
                    coin.localPosition.z + _radius * 2f >= changedArea.yMin &&
                    coin.localPosition.z - _radius * 2f <= changedArea.yMax);
                // Catches coins that were reserved, released, committed or refilled since the last
                // pass.
                bool supportChanged = _supportExists[i] != CanSupport(coin);
                _poseChanged[i] = settles || _invalidatedContacts[i] || supportChanged;
                _invalidatedContacts[i] = false;
                _orientationChanged[i] = false;
                if (settles)
                {
                    Vector2 previous = coin.slope;
                    float previousFaceThickness = coin.faceThickness;
                    // A changed slope or face thickness means this coin's contacts must be
                    // recomputed in the second pass.
                    AlignToSurface(ref coin);
                    _orientationChanged[i] = float.IsNaN(coin.groundHeight) ||
                        previous != coin.slope || previousFaceThickness != coin.faceThickness;
                    coin.groundHeight = GroundSupport(coin);
                    _coins[i] = coin;
                }
            }
            for (int i = 0; i < _coins.Count; i++)
            {
                if (!_poseChanged[i])
                {
                    continue;
                }
                VisibleCoin coin = _coins[i];
                // Slots at or above the field's remaining count for this column are absent. They
                // stop supporting, and the coins that rested on them re-settle.
                if (coin.slot >= field.GetRemainingCoins(coin.x, coin.z))
                {
                    if (_supportExists[i])
                    {
                        InvalidateDependents(i);
                    }
                    _supportExists[i] = false;
                    DirtyPatch(coin.x, coin.z);
                    continue;
                }
                LastUpdatedContactCount++;
                float previousY = coin.localPosition.y;
                bool previousLayer = coin.withinLayer;
                // The solve starts from the ground height and takes the maximum over supports.
                // Supports that can no longer hold anything are skipped, so the coins above drop.
                float requiredY = coin.groundHeight;
                for (int support = coin.supportStart;
                    support < coin.supportStart + coin.supportCount; support++)
                {
                    Support contact = _supports[support];
                    VisibleCoin below = _coins[contact.coin];
                    // Contact heights are recomputed only when either coin's orientation changed
                    // during this pass.
                    if (_orientationChanged[i] || _orientationChanged[contact.coin])
                    {
                        contact.heightDifference = ContactHeightDifference(below, coin,
                            new Vector2(coin.localPosition.x - below.localPosition.x,
                                coin.localPosition.z - below.localPosition.z));
                        _supports[support] = contact;
                    }
                    if (CanSupport(below))
                    {
                        requiredY = Mathf.Max(requiredY,
                            below.localPosition.y + contact.heightDifference);
                    }
                }
                coin.localPosition.y = requiredY;
                coin.position = root.TransformPoint(coin.localPosition);
                // Coin normal in field space. The vertical half-extent of the tilted disk is
                // h·|ny| + r·sqrt(1 - ny²), which equals h for a flat coin.
                Vector3 normal = root.InverseTransformDirection(coin.rotation *
                    Quaternion.Inverse(MeshOrientation) * Vector3.up);
                float footprint = _halfThickness * Mathf.Abs(normal.y) + _radius *
                    Mathf.Sqrt(Mathf.Max(0f, 1f - normal.y * normal.y));
                Vector3 normalUnused;
                float groundY = field.SampleLocalSurface(coin.localPosition.x,
                    coin.localPosition.z, out normalUnused);
                // Slot 0 is always shown. Higher coins are shown only while their top stays within
                // maximumLayerHeight + 0.1 of the surface under their centre.
                bool visible = coin.slot == 0 ||
                    requiredY + footprint <= groundY + maximumLayerHeight + 0.1f;
                if (visible && !coin.withinLayer && prioritiseVisible &&
                    GeometryUtility.TestPlanesAABB(_viewPlanes,
                        new Bounds(coin.position, Vector3.one * (_radius * 2f + 1f))))
                {
                    // Do not pop a newly exposed coin into view while the camera can see it.
                    visible = false;
                }
                coin.withinLayer = visible;
                _coins[i] = coin;
                bool supportAppeared = CanSupport(coin);
                // Any change in height, orientation, visibility or support reaches the dependents
                // and this coin's patch.
                if (previousY != requiredY || _orientationChanged[i] ||
                    previousLayer != visible || _supportExists[i] != supportAppeared)
                {
                    InvalidateDependents(i);
                    DirtyPatch(coin.x, coin.z);
                }
                _supportExists[i] = supportAppeared;
            }
            // Records the revision just settled against, which the full and changed-area checks of
            // the next call compare with.
            _surfaceRevision = field.SurfaceRevision;
            _contactsDirty = false;
        }

        /// <summary>
        /// Tilts the resting pose onto the local surface plane. Central differences over ±radius in
        /// x and z give the surface gradient, and the normal (-dx, 1, -dz) rotates the rest tilt.
        /// For example, a height change of 0.1 across 2 × 0.2 gives a gradient of 0.25.
        /// </summary>
        private void AlignToSurface(ref VisibleCoin coin)
        {
            float x = coin.localPosition.x;
            float z = coin.localPosition.z;
            float sample = _radius;
            Vector3 normalUnused;
            float normalX = (field.SampleLocalSurface(x + sample, z, out normalUnused) -
                field.SampleLocalSurface(x - sample, z, out normalUnused)) /
                (2f * sample);
            float normalZ = (field.SampleLocalSurface(x, z + sample, out normalUnused) -
                field.SampleLocalSurface(x, z - sample, out normalUnused)) /
                (2f * sample);
            Vector3 rawNormal = new Vector3(-normalX, 1f, -normalZ);
            Vector3 normal = rawNormal.normalized;
            Quaternion slopeRotation = Quaternion.FromToRotation(Vector3.up, normal) *
                coin.restingRotation;
            Vector3 upAxis = slopeRotation * Vector3.up;
            if (upAxis.y < 0.25f)
            {
                // A near 90 degree tilt makes the flat-disk footprint, slope
                // gradient and normal error explode. Limit it to 75 degrees.
                Vector3 steadyUp = Vector3.RotateTowards(Vector3.up, upAxis,
                    75f * Mathf.Deg2Rad, 0f);
                slopeRotation = Quaternion.FromToRotation(upAxis, steadyUp) *
                    slopeRotation;
                upAxis = steadyUp;
            }
            coin.rotation = field.transform.rotation * slopeRotation *
                MeshOrientation;
            // Slope and face thickness come from the final up axis, after the tilt limit.
            coin.slope = new Vector2(-upAxis.x / upAxis.y, -upAxis.z / upAxis.y);
            coin.faceThickness = _halfThickness / upAxis.y;
            coin.footprint = _radius + _halfThickness;
        }

        /// <summary>
        /// Lowest centre Y that keeps the disk's lower face above the surface over its square
        /// footprint. For each grid cell that the square touches, it samples the corners of the
        /// clipped rectangle and the points where the cell's diagonal enters and leaves it, each
        /// through AccumulateGround.
        /// </summary>
        private float GroundSupport(VisibleCoin coin)
        {
            float left = coin.localPosition.x - coin.footprint;
            float right = coin.localPosition.x + coin.footprint;
            float back = coin.localPosition.z - coin.footprint;
            float front = coin.localPosition.z + coin.footprint;
            float result = float.NegativeInfinity;
            // Cell ranges come from the footprint square in field-local units, with the grid
            // origin at -_halfX and -_halfZ.
            int columnMin = Mathf.FloorToInt((left + _halfX) / field.CellSize);
            int columnMax = Mathf.FloorToInt((right + _halfX) / field.CellSize);
            int rowMin = Mathf.FloorToInt((back + _halfZ) / field.CellSize);
            int rowMax = Mathf.FloorToInt((front + _halfZ) / field.CellSize);

            for (int row = rowMin; row <= rowMax; row++)
            {
                for (int column = columnMin; column <= columnMax; column++)
                {
                    float cellLeft = column * field.CellSize - _halfX;
                    float cellBack = row * field.CellSize - _halfZ;
                    float clippedLeft = Mathf.Max(left, cellLeft);
                    float clippedRight = Mathf.Min(right, cellLeft + field.CellSize);
                    float clippedBack = Mathf.Max(back, cellBack);
                    float clippedFront = Mathf.Min(front, cellBack + field.CellSize);
                    AccumulateGround(coin, clippedLeft, clippedBack, ref result);
                    AccumulateGround(coin, clippedLeft, clippedFront, ref result);
                    AccumulateGround(coin, clippedRight, clippedBack, ref result);
                    AccumulateGround(coin, clippedRight, clippedFront, ref result);

                    // Also sample where the cell's diagonal crosses the clipped rectangle.
                    float diagonalStart = Mathf.Max(clippedLeft - cellLeft, clippedBack - cellBack);
                    float diagonalEnd = Mathf.Min(clippedRight - cellLeft, clippedFront - cellBack);
                    if (diagonalStart <= diagonalEnd)
                    {
                        AccumulateGround(coin, cellLeft + diagonalStart, cellBack + diagonalStart, ref result);
                        AccumulateGround(coin, cellLeft + diagonalEnd, cellBack + diagonalEnd, ref result);
                    }
                }
            }
            // Raise loose coins above the coverage mesh when it is present.
            return result + coin.faceThickness + contactGap +
                (_coverageMesh != null ? 0.028f : 0f);
        }

        /// <summary>
        /// Turns one surface sample into a candidate centre height: the sampled height minus the
        /// disk plane's rise at that point relative to the centre. The largest candidate wins.
        /// </summary>
        private void AccumulateGround(VisibleCoin coin, float x, float z,
            ref float result)
        {
            Vector3 unusedNormal;
            float point = field.SampleLocalSurface(x, z, out unusedNormal);
            // This is the mid-plane rise slope·(p - centre); the caller adds the face thickness
            // afterward.
            float offset = coin.slope.x * (x - coin.localPosition.x) +
                coin.slope.y * (z - coin.localPosition.z);
            result = Mathf.Max(result, point - offset);
        }

        /// <summary>
        /// Takes the low 24 bits over 2^24, giving a value in [0, 1).
        /// </summary>
        private static float Unit(uint hash) => (hash & 0x00ffffffu) / 16777216f;

        /// <summary>
        /// Distinct for each cell, slot and generation: cell + (slot + generation × coinsPerColumn)
        /// × cellCount. For example, 64 cells, 48 slots, cell 10, slot 3 and generation 1 give 10 +
        /// 51 × 64 = 3274.
        /// </summary>
        private int CurrentId(VisibleCoin coin)
        {
            int cell = coin.x + coin.z * field.GridSizeX;
            int slot = cell * _coinsPerColumn + coin.slot;
            int generation = _slotGenerations[slot];
            return cell + (coin.slot + generation * _coinsPerColumn) * field.CellCount;
        }

        /// Constant-time test against the field's remaining coin count.
        private bool SlotExists(VisibleCoin coin) =>
            coin.withinLayer && coin.slot < field.GetRemainingCoins(coin.x, coin.z);

        /// <summary>
        /// A coin holds others up only while it is shown, present in the field, not depleted and
        /// not reserved.
        /// </summary>
        private bool CanSupport(VisibleCoin coin) =>
            SlotExists(coin) && !IsDepleted(coin) &&
            !_reservedIds.Contains(CurrentId(coin));

        /// <summary>
        /// Uses the same flat key as _slotCoinIndices and _slotGenerations.
        /// </summary>
        private bool IsDepleted(VisibleCoin coin) =>
            _depletedSlots.Contains((coin.x + coin.z * field.GridSizeX) *
                _coinsPerColumn + coin.slot);

        /// <summary>
        /// Inverts the support lists by counting sort. Counts go into start + 1 and prefix sums
        /// turn them into start offsets. For example, supports pointing at coins 0, 0 and 2 among
        /// three coins give counts [0, 2, 0, 1] and starts [0, 2, 2, 3]. It also rebuilds the
        /// per-coin flags and the patch membership lists.
        /// </summary>
        private void BuildRuntimeIndices()
        {
            _dependentStarts = new int[_coins.Count + 1];
            _dependents = new int[_supports.Count];
            _supportExists = new bool[_coins.Count];
            _invalidatedContacts = new bool[_coins.Count];
            foreach (Support support in _supports)
            {
                _dependentStarts[support.coin + 1]++;
            }
            for (int i = 1; i < _dependentStarts.Length; i++)
            {
                _dependentStarts[i] += _dependentStarts[i - 1];
            }
            // Fill each supporting coin's dependent list using a running copy
            // of the start offsets.
            int[] next = (int[])_dependentStarts.Clone();
            for (int i = 0; i < _coins.Count; i++)
            {
                VisibleCoin coin = _coins[i];
                for (int support = coin.supportStart;
                    support < coin.supportStart + coin.supportCount; support++)
                {
                    int below = _supports[support].coin;
                    _dependents[next[below]++] = i;
                }
            }
            // For example, a grid 10 cells wide gives 3 patch columns, and the last one covers
            // only 2 cells.
            _patchColumns = Mathf.CeilToInt(field.GridSizeX / (float)CellsPerPatch);
            int patchRows = Mathf.CeilToInt(field.GridSizeZ / (float)CellsPerPatch);
            _patchCoins = new List<int>[_patchColumns * patchRows];
            _dirtyPatches = new bool[_patchCoins.Length];
            for (int i = 0; i < _patchCoins.Length; i++)
            {
                _patchCoins[i] = new List<int>();
                // Every patch starts dirty, so the first RebuildBatches fills them all.
                _dirtyPatches[i] = true;
            }
            for (int i = 0; i < _coins.Count; i++)
            {
                _patchCoins[(_coins[i].x / CellsPerPatch) +
                    (_coins[i].z / CellsPerPatch) * _patchColumns].Add(i);
            }
            // Clearing the counts lets RebuildBatches size them again for the new patch layout.
            _batchCounts.Clear();
        }

        /// <summary>
        /// Marks only coins placed after this one, which the second settling pass has not yet
        /// reached.
        /// </summary>
        private void InvalidateDependents(int index)
        {
            for (int i = _dependentStarts[index]; i < _dependentStarts[index + 1]; i++)
            {
                _poseChanged[_dependents[i]] = true;
            }
        }

        /// <summary>
        /// Does nothing before the first layout has created the patch arrays.
        /// </summary>
        private void DirtyPatch(int x, int z)
        {
            if (_dirtyPatches != null)
            {
                _dirtyPatches[(x / CellsPerPatch) + (z / CellsPerPatch) * _patchColumns] = true;
            }
        }

        /// Rebuilds the instance matrices of dirty patches only.
        private void RebuildBatches()
        {
            // Refills the matrices of dirty patches only. Hidden, depleted and reserved coins are
            // left out, and each patch packs its remaining coins into its own batches in order.
            LastRebuiltPatchCount = 0;
            Vector3 scale = field != null ? Vector3.Scale(meshScale,
                field.transform.lossyScale) : meshScale;
            // For example, 16 cells × 48 slots = 768 gives 1 batch, and 16 × 256 = 4096 gives 5.
            int batchesPerPatch = Mathf.CeilToInt(
                CellsPerPatch * CellsPerPatch * _coinsPerColumn / (float)BatchSize);
            int requestedCount = _patchCoins.Length * batchesPerPatch;
            // Grows both lists to cover every patch. Matrix arrays are allocated only when a coin
            // is written into them.
            while (_batchCounts.Count < requestedCount)
            {
                _batchCounts.Add(0);
                if (_batchCounts.Count > _batches.Count)
                {
                    _batches.Add(null);
                }
            }
            // Subtracting the rotated, scaled bounds centre puts the mesh's bounds centre at the
            // coin's settled position.
            Vector3 centeredOffset = Vector3.Scale(coinMesh.bounds.center, scale);
            for (int patch = 0; patch < _patchCoins.Length; patch++)
            {
                if (!_dirtyPatches[patch])
                {
                    continue;
                }
                _dirtyPatches[patch] = false;
                LastRebuiltPatchCount++;
                for (int batch = 0; batch < batchesPerPatch; batch++)
                {
                    _batchCounts[patch * batchesPerPatch + batch] = 0;
                }
                int coinCount = 0;
                foreach (int index in _patchCoins[patch])
                {
                    VisibleCoin coin = _coins[index];
                    if (_reservedIds.Contains(CurrentId(coin)) || IsDepleted(coin) || !SlotExists(coin))
                    {
                        continue;
                    }
                    // Batch and element come from the running count within the patch; with 1023
                    // per batch, coin 1025 goes into the patch's second batch at element 2.
                    int batch = patch * batchesPerPatch + coinCount / BatchSize;
                    if (_batches[batch] == null)
                    {
                        _batches[batch] = new Matrix4x4[BatchSize];
                    }
                    Vector3 centre = coin.position - coin.rotation * centeredOffset;
                    _batches[batch][coinCount % BatchSize] = Matrix4x4.TRS(
                        centre, coin.rotation, scale);
                    _batchCounts[batch]++;
                    coinCount++;
                }
            }
        }

        /// <summary>
        /// FieldChanged handler. Events arriving while the settled revision already matches the
        /// field are ignored.
        /// </summary>
        private void MarkDirty()
        {
            if (field != null && _surfaceRevision == field.SurfaceRevision)
            {
                return;
            }
            _contactsDirty = true;
            _dirty = true;
        }

        /// <summary>
        /// Out-of-range keys are ignored; nothing happens before the first layout.
        /// </summary>
        private void AdvanceSlot(CoinHit hit)
        {
            if (_slotGenerations == null || field == null)
            {
                return;
            }
            int column = hit.ColumnX + hit.ColumnZ * field.GridSizeX;
            int slot = column * _coinsPerColumn + hit.Slot;
            if (slot >= 0 && slot < _slotGenerations.Length)
            {
                _slotGenerations[slot]++;
            }
        }

        /// <summary>
        /// Uses the same translation as the coin's batch matrix, so a pickup can start exactly
        /// where the coin was drawn.
        /// </summary>
        private CoinHit ToHit(VisibleCoin coin)
        {
            Vector3 scale = Vector3.Scale(meshScale, field.transform.lossyScale);
            Vector3 centre = coin.position - coin.rotation *
                Vector3.Scale(coinMesh.bounds.center, scale);
            return new CoinHit(CurrentId(coin), coin.x, coin.z, coin.slot, centre, coin.rotation);
        }

        private void Subscribe()
        {
            if (field == null)
            {
                return;
            }
            // Removing before adding means repeated enables or configures leave a single
            // subscription.
            field.FieldChanged -= MarkDirty;
            field.FieldChanged += MarkDirty;
        }

        private void Unsubscribe()
        {
            if (field != null)
            {
                field.FieldChanged -= MarkDirty;
            }
        }

        /// Small deterministic integer mixing hash.
        private static uint Hash(uint value)
        {
            value ^= value >> 16;
            value *= 0x7feb352du;
            value ^= value >> 15;
            value *= 0x846ca68bu;
            value ^= value >> 16;
            return value;
        }
    }
}
