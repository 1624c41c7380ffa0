/*
 * Builds the Mine's coin pile once and then keeps it flowing and diggable. Initialize sums weights
 * from every deposit in the scene onto a grid with spacing pitch, adds a hashed loose scatter over
 * scatterArea, and keeps only cells that a downward raycast finds on low, gentle floor. The model
 * is settled, its cells are grouped into square chunks, and the renderer is started. Each frame
 * the model flows within a budget and only the chunks touched by changed cells are rebuilt. Ray
 * digging aims with a physics raycast, collects nearby non-empty stacks nearest first, and takes
 * their top coins in turns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger.Mine
{
    /// <summary>The Mine's million coins: the scene's deposits and a loose floor scatter on the sampled floor, flowing, dug by ray.</summary>
    public sealed class MineCoinField : MonoBehaviour
    {
        /// <summary>
        /// Side length of a chunk in grid cells, so one chunk holds up to 32 by 32 cells.
        /// </summary>
        private const int ChunkCells = 32;
        /// <summary>
        /// Probes start 40 above the field's height and cast 80 down, so floor up to 40 below the
        /// field is found.
        /// </summary>
        private const float ProbeHeight = 40f;
        /// <summary>
        /// Direction indices given to Model.Neighbour: when a cell changes, the chunks of its
        /// neighbours in these directions are rebuilt too, not just its own chunk.
        /// </summary>
        private static readonly int[] QuadOwners = { 2, 3, 6 };
        /// <summary>
        /// World spacing of grid cells; Grid rounds to the nearest cell, so with 0.15 a world x of
        /// 0.31 falls in cell 2.
        /// </summary>
        [SerializeField, Min(0.02f)] private float pitch = 0.15f;
        [SerializeField, Min(0.005f)] private float rise = 0.015f;
        [SerializeField] private LayerMask floorLayers = Physics.DefaultRaycastLayers;
        [SerializeField, Min(0.05f)] private float floorSampling = 0.5f;
        [SerializeField, Tooltip("Floor area that receives the loose scatter; the field's own height is the mine floor level.")]
        private Bounds scatterArea;
        [SerializeField, Min(0.2f)] private float scatterSpacing = 1f;
        [SerializeField] private Material surfaceMaterial;
        [SerializeField, Min(1)] private int flowBudget = 4096;

        private readonly List<MineSurfaceChunk> _chunks = new List<MineSurfaceChunk>();
        /// <summary>
        /// A set, so a chunk with many changed cells is rebuilt only once per refresh.
        /// </summary>
        private readonly HashSet<MineSurfaceChunk> _stale = new HashSet<MineSurfaceChunk>();
        private readonly List<int> _dirty = new List<int>();
        /// <summary>
        /// Filled by Near and used up by ExtractAt; it is reused to avoid allocating on every dig.
        /// </summary>
        private readonly List<int> _nearby = new List<int>();
        /// <summary>
        /// Maps each model cell index to its chunk; filled in BuildChunks.
        /// </summary>
        private MineSurfaceChunk[] _chunkOf;

        public MinePileModel Model { get; private set; }
        public int DepositCount { get; private set; }
        public int InitialScatterCoins { get; private set; }
        public Bounds WorldBounds { get; private set; }
        public IReadOnlyList<MineSurfaceChunk> Chunks => _chunks;

        /// <summary>
        /// Only has effect before Initialize, which is the only place that reads scatterArea and
        /// then builds the chunks with surfaceMaterial.
        /// </summary>
        public void Configure(Bounds scatter, Material surface)
        {
            scatterArea = scatter; surfaceMaterial = surface;
        }

        public void Initialize()
        {
            // A second call returns at once and changes nothing.
            if (Model != null) return;
            MineCoinDeposit[] deposits = FindObjectsByType<MineCoinDeposit>(FindObjectsSortMode.None);
            // Keyed by grid cell, so where deposits overlap their starting weights add up.
            var weights = new Dictionary<Vector2Int, float>();
            foreach (MineCoinDeposit deposit in deposits)
            {
                Bounds area = deposit.SamplingBounds;
                Vector2Int from = Grid(area.min), to = Grid(area.max);
                // ToLocal is affine: three points give every cell's local position.
                Vector2 origin = deposit.ToLocal(new Vector3(from.x * pitch, 0f, from.y * pitch));
                Vector2 alongX = deposit.ToLocal(new Vector3((from.x + 1) * pitch, 0f, from.y * pitch)) - origin;
                Vector2 alongZ = deposit.ToLocal(new Vector3(from.x * pitch, 0f, (from.y + 1) * pitch)) - origin;
                for (int z = from.y; z <= to.y; z++)
                    for (int x = from.x; x <= to.x; x++)
                    {
                        Vector2 local = origin + alongX * (x - from.x) + alongZ * (z - from.y);
                        float inside = deposit.SignedDistance(local);
                        // Cells whose signed distance is below minus the apron are skipped; the
                        // rest, apron included, get weight.
                        if (inside < -deposit.Apron) continue;
                        var grid = new Vector2Int(x, z);
                        weights.TryGetValue(grid, out float weight);
                        weights[grid] = weight + deposit.StartingWeight(local, inside);
                    }
            }
            var scatter = new Dictionary<Vector2Int, int>();
            // Scatter lattice step in cells: a spacing of 1 over a pitch of 0.15 is 6.67, which
            // rounds to 7.
            int spacing = Mathf.Max(1, Mathf.RoundToInt(scatterSpacing / pitch));
            Vector2Int first = Grid(scatterArea.min), last = Grid(scatterArea.max);
            for (int z = first.y; z <= last.y; z += spacing)
                for (int x = first.x; x <= last.x; x += spacing)
                {
                    uint hash = MinePileModel.Hash((uint)x * 73856093u ^ (uint)z * 19349663u);
                    // Moves each lattice point by 0 to spacing−1 cells on each axis, using
                    // separate hash bits, so the scatter does not look like a grid.
                    var grid = new Vector2Int(x + (int)(hash >> 8) % spacing, z + (int)(hash >> 16) % spacing);
                    // Roughly one lattice point in three gets 1 to 3 loose coins, and never on a
                    // cell that already has deposit weight.
                    if (hash % 3 == 0 && !weights.ContainsKey(grid)) scatter[grid] = 1 + (int)(hash >> 24) % 3;
                }
            var seeds = new List<MineCellSeed>(weights.Count + scatter.Count);
            var floor = new Dictionary<Vector2Int, RaycastHit?>();
            // Deposit seeds are added first, so the first depositCells seeds are deposit cells and
            // the loop below counts only scatter coins.
            foreach (KeyValuePair<Vector2Int, float> cell in weights) AddSeed(seeds, floor, cell.Key, cell.Value, 0);
            int depositCells = seeds.Count;
            foreach (KeyValuePair<Vector2Int, int> cell in scatter) AddSeed(seeds, floor, cell.Key, 0f, cell.Value);
            // 2166136261 is the FNV-1 32-bit offset basis; every kept seed's cell, weight in
            // thousandths and loose count is folded into one layout hash.
            uint layout = 2166136261u;
            foreach (MineCellSeed seed in seeds)
                layout = MinePileModel.Hash(layout ^ (uint)seed.Grid.x * 92821u ^ (uint)seed.Grid.y * 68917u ^ (uint)Mathf.RoundToInt(seed.Weight * 1000f) ^ (uint)seed.LooseCoins << 28);
            for (int cell = depositCells; cell < seeds.Count; cell++) InitialScatterCoins += seeds[cell].LooseCoins;
            DepositCount = deposits.Length;
            // The model id joins the seed count with the layout hash in eight hex digits, so a
            // different layout gives a different id.
            Model = new MinePileModel(seeds.ToArray(), pitch, rise, MinePileModel.CoinGoal, $"mine-{seeds.Count}-{layout:x8}");
            // Settles before building chunks, so the first meshes show the settled pile.
            Model.Settle();
            BuildChunks();
            MineCoinRenderer coins = GetComponent<MineCoinRenderer>();
            if (coins != null) coins.Initialize(this);
        }

        // A cell exists only where walkable floor lies at the mine's floor level (not on wall, cart or pillar tops). The floor is probed
        // downward on a lattice of floorSampling metres and each cell lies on the plane of its nearest probe.
        private void AddSeed(List<MineCellSeed> seeds, Dictionary<Vector2Int, RaycastHit?> floor, Vector2Int grid, float weight, int loose)
        {
            var position = new Vector3(grid.x * pitch, 0f, grid.y * pitch);
            // Cells share the nearest probe point: at sampling 0.5 and pitch 0.15, grid x 4 is 0.6
            // m, which rounds to probe 1.
            var key = new Vector2Int(Mathf.RoundToInt(position.x / floorSampling), Mathf.RoundToInt(position.z / floorSampling));
            if (!floor.TryGetValue(key, out RaycastHit? sample))
            {
                var probe = new Vector3(key.x * floorSampling, transform.position.y + ProbeHeight, key.y * floorSampling);
                bool found = Physics.Raycast(probe, Vector3.down, out RaycastHit hit, ProbeHeight * 2f, floorLayers, QueryTriggerInteraction.Ignore)
                    && hit.point.y <= transform.position.y + 0.5f && hit.normal.y >= 0.7f;
                // Misses are cached as null too, so each probe point is cast at most once.
                floor.Add(key, sample = found ? hit : null);
            }
            // A cell with no accepted floor is dropped along with its weight or loose coins.
            if (sample is not RaycastHit ground) return;
            Vector3 offset = position - ground.point;
            // Solves the hit plane for y at the cell's x and z; on flat ground (normal 0,1,0) the
            // height is just the hit point's y.
            float height = ground.point.y - (ground.normal.x * offset.x + ground.normal.z * offset.z) / ground.normal.y;
            seeds.Add(new MineCellSeed(grid, height, weight, loose, ground.normal));
        }

        private void BuildChunks()
        {
            var groups = new Dictionary<Vector2Int, List<int>>();
            for (int cell = 0; cell < Model.Cells.Length; cell++)
            {
                Vector2Int grid = Model.Cells[cell].Grid;
                // Float division and floor put negative grids in chunk −1; for grid x −1, −1/32
                // floors to −1, while integer division would truncate to 0.
                var key = new Vector2Int(Mathf.FloorToInt(grid.x / (float)ChunkCells), Mathf.FloorToInt(grid.y / (float)ChunkCells));
                if (!groups.TryGetValue(key, out List<int> cells)) groups.Add(key, cells = new List<int>());
                cells.Add(cell);
            }
            _chunkOf = new MineSurfaceChunk[Model.Cells.Length];
            foreach (List<int> cells in groups.Values)
            {
                var chunk = new MineSurfaceChunk(transform, cells, surfaceMaterial);
                _chunks.Add(chunk);
                foreach (int cell in cells) _chunkOf[cell] = chunk;
            }
            // Forces every chunk to build once, so the chunk bounds read below reflect built
            // surfaces.
            RefreshSurfaces(true);
            // Starts from a real chunk's bounds rather than an empty Bounds, which would pull the
            // world origin into the union.
            Bounds bounds = _chunks[0].WorldBounds;
            foreach (MineSurfaceChunk chunk in _chunks) bounds.Encapsulate(chunk.WorldBounds);
            WorldBounds = bounds;
        }

        private void Update()
        {
            // While paused, with a delta time of 0, the pile neither flows nor refreshes.
            if (Model == null || Time.deltaTime <= 0f) return;
            Model.Step(flowBudget);
            RefreshSurfaces();
        }

        /// <summary>Rebuilds the chunks whose cells changed since the last refresh (every chunk when forced).</summary>
        public void RefreshSurfaces(bool force = false)
        {
            if (Model == null) return;
            // Fills _dirty with the cells the model reports as changed.
            Model.TakeDirtyCells(_dirty);
            if (force) _stale.UnionWith(_chunks);
            foreach (int cell in _dirty)
            {
                _stale.Add(_chunkOf[cell]);
                foreach (int direction in QuadOwners)
                {
                    int owner = Model.Neighbour(cell, direction);
                    if (owner >= 0) _stale.Add(_chunkOf[owner]);
                }
            }
            foreach (MineSurfaceChunk chunk in _stale) chunk.Rebuild(Model);
            _stale.Clear();
        }

        public bool IsLooseCell(int cell) => Model.Cells[cell].LooseCoins > 0;

        /// <summary>
        /// Near also fills _nearby as a side effect.
        /// </summary>
        public bool HasCoinTarget(Ray ray, float reach, float radius) => Aim(ray, reach, out Vector3 point) && Near(point, radius) > 0;

        public int Collect(Ray ray, float reach, float radius, int maximum, List<MineCoinPose> feedback)
        {
            feedback?.Clear();
            // Feedback is cleared even when the ray hits nothing.
            return Aim(ray, reach, out Vector3 point) ? ExtractAt(point, radius, maximum, feedback) : 0;
        }

        /// <summary>Takes up to <paramref name="maximum"/> top coins, one per cell in turn, from the stacks whose tops lie within the radius.</summary>
        public int ExtractAt(Vector3 point, float radius, int maximum, List<MineCoinPose> feedback)
        {
            feedback?.Clear();
            if (Model == null || maximum <= 0 || Near(point, radius) == 0) return 0;
            int taken = 0;
            // Each pass takes one top coin from each nearby cell, nearest first, then drops
            // emptied cells. With maximum 5 and stacks of 3 and 1, the first pass takes 2, the
            // second and third take 1 each, and the result is 4.
            while (taken < maximum && _nearby.Count > 0)
            {
                for (int i = 0; i < _nearby.Count && taken < maximum; i++)
                {
                    if (!Model.ExtractTop(_nearby[i], out MineCoinPose coin)) continue;
                    feedback?.Add(coin);
                    taken++;
                }
                _nearby.RemoveAll(cell => Model.Count(cell) == 0);
            }
            return taken;
        }

        private bool Aim(Ray ray, float reach, out Vector3 point)
        {
            point = default;
            // Aims at any collider on the default layers within reach, not only floorLayers, and
            // ignores triggers.
            if (Model == null || !Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, reach,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) return false;
            point = hit.point;
            return true;
        }

        // The cells holding coins whose stack tops lie within the radius of the point, nearest first.
        private int Near(Vector3 point, float radius)
        {
            _nearby.Clear();
            // Scans the square of cells around the point, then keeps only cells whose centre is
            // within the radius.
            Vector2Int from = Model.Grid(point - Vector3.one * radius), to = Model.Grid(point + Vector3.one * radius);
            for (int z = from.y; z <= to.y; z++)
                for (int x = from.x; x <= to.x; x++)
                    if (Model.TryCell(new Vector2Int(x, z), out int cell) && Model.Count(cell) > 0
                        && (Model.Center(cell) - point).sqrMagnitude <= radius * radius) _nearby.Add(cell);
            // Nearest first, so a small maximum drains the stacks closest to the aim point.
            _nearby.Sort((a, b) => (Model.Center(a) - point).sqrMagnitude.CompareTo((Model.Center(b) - point).sqrMagnitude));
            return _nearby.Count;
        }

        /// <summary>
        /// Rounds to the nearest cell, so cell i covers world x within half a pitch of i·pitch.
        /// </summary>
        private Vector2Int Grid(Vector3 position) => new Vector2Int(Mathf.RoundToInt(position.x / pitch), Mathf.RoundToInt(position.z / pitch));
    }
}
