/*
 * Keeps a granular pile of coins, stacked in layers over a staggered grid of columns, and keeps a
 * collision mesh and instanced render data in step with the model's revision counters. Initialize
 * builds the GranularPileModel, optionally from static scene colliders sampled into per-cell floor
 * and ceiling gaps. It then allocates persistent native buffers and builds collision and
 * instances; Shutdown frees them. Update ticks the model at a fixed 30 Hz, and LateUpdate
 * refreshes poses, throttled collision and instances before Draw issues one instanced call per
 * batch. Extraction methods gather candidate layers, filter them against static blockers, take
 * coins from layer tops and return world-space poses. A presentation-only copy shares support
 * geometry, skips simulation and collision, and draws a falling coin rain while its ending fill
 * rises.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace GoldDigger
{
    [RequireComponent(typeof(MeshCollider))]
    public sealed class GranularCoinPile : MonoBehaviour
    {
        /// <summary>
        /// Fixed capacity of _endingRain; SetEndingFill writes at most this many rain matrices per
        /// call.
        /// </summary>
        public const int EndingRainBudget = 160;
        Matrix4x4[] _endingRain;
        int _endingRainCount;
        /// <summary>
        /// -1 lies outside the Clamp01 range, so the first SetEndingFill call always pushes its
        /// fraction into the model. Shutdown restores it.
        /// </summary>
        float _endingFraction = -1;
        /// <summary>
        /// Initialize reads these serialized values when it builds the model. The default mask
        /// clears bit 2, so colliders on layer 2 are never sampled as supports.
        /// </summary>
        [SerializeField] Mesh coinMesh; [SerializeField] Material coinMaterial; [SerializeField] Vector3 coinScale = Vector3.one*.7f; [SerializeField] Vector3 meshEuler = new Vector3(270,0,0); [SerializeField] int gridSize=56; [SerializeField] float pitch=.245f; [SerializeField] float coinRise=.055f; [SerializeField] int initialCoins=1000000; [SerializeField] int firstCoinId; [SerializeField] bool respectStaticGeometry = true; [SerializeField] LayerMask staticGeometryLayers = ~(1 << 2);
        readonly PlayerWorldRaycast _exposedVisibility = new PlayerWorldRaycast();
        /// <summary>
        /// -1 means no instances are built yet. _staticColliders is filled only by
        /// SampleStaticSupports; _pickupBlockers is rebuilt for each extraction request;
        /// _columnBlockers is reused by every EligiblePocketDepth call so the per-column filtering
        /// does not allocate.
        /// </summary>
        int _renderRevision = -1; readonly List<Collider> _staticColliders = new List<Collider>(); readonly List<StaticBlocker> _pickupBlockers = new List<StaticBlocker>(); readonly List<StaticBlocker> _columnBlockers = new List<StaticBlocker>(8);
        int _collisionRevision = -1;
        readonly Stopwatch _updateWatch = new Stopwatch();
        /// <summary>
        /// Shared scratch list for Extract, ExtractWallCoins and ExtractRay. Candidate.cell holds a
        /// layer index in two of them and a cell index in ExtractWallCoins, and -1 marks a retired
        /// entry.
        /// </summary>
        readonly List<Candidate> _candidates = new List<Candidate>(2048);
        /// <summary>
        /// Non-null only on copies made by CreateEndingRefill; it disables Update ticking and
        /// collision rebuilds and takes priority over scene sampling in Initialize.
        /// </summary>
        PileSupportGeometry _presentationGeometry;
        static readonly ProfilerMarker SimulationMarker = new ProfilerMarker("GoldDigger.Pile.Simulate"), CollisionMarker = new ProfilerMarker("GoldDigger.Pile.Collision"), InstancesMarker = new ProfilerMarker("GoldDigger.Pile.Instances"), DrawMarker = new ProfilerMarker("GoldDigger.Pile.Draw");
        NativeList<PileRenderInstance> _instances;
        NativeList<PileRenderBatch> _renderBatches;
        /// <summary>
        /// Two ints written by the PickPileInstance job, a layer and a coin id, which are then
        /// passed to ExtractExposedCoin.
        /// </summary>
        NativeArray<int> _pickedCoin;
        NativeList<ExposedPickupCandidate> _nearbyExposed;
        public const int ExposedCandidatesPerPickup = 24;
        /// <summary>
        /// Rotating start index into _nearbyExposed, so successive calls test different candidates
        /// when more than ExposedCandidatesPerPickup are found. It is reset to 0 after a pickup or
        /// when nothing is found.
        /// </summary>
        int _exposedSearchCursor;

        /// <summary>
        /// Inputs of the last instance build; RefreshInstances skips the job when the pose revision
        /// and all of these still match.
        /// </summary>
        Matrix4x4 _renderTransform;
        Vector3 _renderScale;
        Vector3 _renderEuler;
        Mesh _renderMesh;
        Mesh _collisionMesh;
        static readonly ProfilerMarker ChuteExtractionMarker = new ProfilerMarker("GoldDigger.Chutes.Extract");
        static readonly ProfilerMarker ExtractionMarker = new ProfilerMarker("GoldDigger.Pile.Extract");
        /// <summary>
        /// Output buffers of the BuildPileCollision job, sized from the layer count and reused on
        /// every rebuild.
        /// </summary>
        NativeList<int> _surfaceTriangles;
        NativeList<Vector3> _collisionVertices;
        NativeArray<int> _triangleCoverage;
        /// <summary>
        /// Unspent simulation time, consumed in fixed 1/30 s steps by Simulate.
        /// </summary>
        float _accumulator;
        /// <summary>
        /// Unscaled time before which a changed revision does not trigger a collision rebuild;
        /// RefreshCollision sets it 0.08 s ahead.
        /// </summary>
        float _nextCollision;
        /// <summary>
        /// Bulk extraction: the remaining budget is split evenly across live candidates, and each
        /// takes a whole run of coins from its layer top in one ExtractLayerTopRange call. A
        /// candidate is retired (cell -1) once it gives fewer than asked or empties. The outer loop
        /// ends when the budget is met, no candidate has coins, or a full pass removes nothing.
        /// </summary>
        int ExtractPocketRemainder(Matrix4x4 world,Vector3 center,Vector3 origin,float radiusSquared,int maximum,float minimumWorldY,Vector3? rangeOrigin,float maximumRange)
        {
            int total=0;
            while(total<maximum)
            {
                int active=0;
                // Only live, non-empty candidates count toward the share. For example, 300
                // remaining over 3 live candidates asks each for 100.
                for(int i=0;i<_candidates.Count;i++) if(_candidates[i].cell>=0 && Model.LayerCounts[_candidates[i].cell]>0)active++;
                if(active==0)break;
                // Max(1, …) keeps the share at least one coin when fewer coins remain than
                // candidates, e.g. 2 remaining over 5 candidates gives 1 each.
                int advance=Mathf.Max(1,(maximum-total)/active), before=total;
                for(int i=0;i<_candidates.Count && total<maximum;i++)
                {
                    Candidate candidate=_candidates[i]; if(candidate.cell<0)continue;
                    int wanted=Mathf.Min(advance,maximum-total);
                    int eligible=EligiblePocketDepth(candidate.cell,world,center,origin,radiusSquared,wanted,minimumWorldY,rangeOrigin,maximumRange);
                    if(eligible>0)total+=Model.ExtractLayerTopRange(candidate.cell,eligible);
                    // A shortfall means the pocket, range or a blocker cut this column off, so
                    // later passes would get nothing more from it.
                    if(eligible<wanted || Model.LayerCounts[candidate.cell]==0){candidate.cell=-1;_candidates[i]=candidate;}
                }
                // Stops the loop if no candidate gave a coin, even though some still report stock.
                if(total==before)break;
            }
            return total;
        }


        /// <summary>
        /// Counts how many coins, from the top of one layer down, can be removed. Point(depth) is
        /// the world position of the depth-th coin from the top: local y = base + (stock - depth +
        /// 1) * rise. With stock 10, base 0 and rise 0.055, depth 1 sits at 0.55 and depth 10 at
        /// 0.055. The top coin must pass InPocket. A binary search then finds the deepest coin that
        /// still passes, treating the test as true for a prefix of depths, and static blockers can
        /// shorten the result further.
        /// </summary>
        int EligiblePocketDepth(int layer,Matrix4x4 world,Vector3 center,Vector3 origin,float radiusSquared,int maximumCount,float minimumWorldY,Vector3? rangeOrigin,float maximumRange)
        {
            int stock=Model.LayerCounts[layer], count=Mathf.Min(stock,maximumCount);
            if(count==0)return 0;
            Vector3 local=Model.LayerCenter(layer);
            Vector3 Point(int depth){Vector3 p=local;p.y=Model.LayerBase(layer)+(stock-depth+1)*Model.PackedRise;return world.MultiplyPoint3x4(p);}
            bool InPocket(Vector3 point){return point.y>=minimumWorldY && (point-center).sqrMagnitude<=radiusSquared && (!rangeOrigin.HasValue || (point-rangeOrigin.Value).sqrMagnitude<=maximumRange*maximumRange);}
            // If the top coin is outside the pocket, nothing in this layer can be taken.
            Vector3 lower=Point(1); if(!InPocket(lower))return 0;
            int low=1,high=count;
            // Fast path for a whole run inside the pocket. Otherwise middle rounds up so low
            // always advances; with low 1 and high 4 the first probe is depth 3.
            if(InPocket(Point(count)))low=count;
            else while(low<high){int middle=low+(high-low+1)/2;if(InPocket(Point(middle)))low=middle;else high=middle-1;}
            count=low;
            Vector3 highPoint=Point(count);
            // Every coin lies on the vertical segment between lower and highPoint, so this box
            // around the two ends and the origin encloses every path from origin to any of them.
            Vector3 minimum=Vector3.Min(origin,Vector3.Min(lower,highPoint)),maximum=Vector3.Max(origin,Vector3.Max(lower,highPoint));
            // Only blockers overlapping that box can affect this column, which keeps the per-coin
            // path tests below to a few colliders.
            _columnBlockers.Clear();
            foreach(StaticBlocker blocker in _pickupBlockers)
            {
                var bounds=blocker.bounds;
                if(bounds.max.x<minimum.x||bounds.min.x>maximum.x||bounds.max.y<minimum.y||bounds.min.y>maximum.y||bounds.max.z<minimum.z||bounds.min.z>maximum.z)continue;
                _columnBlockers.Add(blocker);
            }
            if(_columnBlockers.Count==0)return count;
            // Coins are tested top down and the count stops before the first blocked one, so a
            // blocked upper coin also protects everything under it.
            for(int v=1;v<=count;v++) if(StaticPathBlockedBy(_columnBlockers,origin,Point(v)))return v-1;
            return count;
        }

        public int EndingRainCount=>_endingRainCount;
        /// <summary>
        /// Presentation copies only, since the method returns while _presentationGeometry is null.
        /// A changed fraction is pushed to the model and instances are rebuilt. Then each of the
        /// 160 rain slots respawns every 0.72 s with a per-slot phase offset, and its height falls
        /// with age. For example, at 1 s slot 0 has spawnAge 0.28, so it sits about 0.84 + 1.10 =
        /// 1.94 below its spawn height. Slots born before the refill began, or already at the fill
        /// surface, are skipped.
        /// </summary>
        public void SetEndingFill(float fraction,float secondsSinceRefill)
        {
            if(_presentationGeometry==null)return;
            fraction=Mathf.Clamp01(fraction);
            if(_endingFraction!=fraction){Model.SetEndingFill(fraction);RefreshInstances();_endingFraction=fraction;}
            // The count is reset on every call, so a fraction of 0 or 1 clears the rain.
            _endingRainCount=0; if(fraction<=0 || fraction>=1)return;
            if(_endingRain==null)_endingRain=new Matrix4x4[EndingRainBudget];
            // rise is the time over which the feed ramps up through SmoothStep from zero to the
            // full initial surface height.
            float fillHeight=Model.InitialSurfaceHeight*fraction,rise=3.9999998f;
            for(int i=0;i<EndingRainBudget;i++)
            {
                float spawnAge=Mathf.Repeat(secondsSinceRefill+i*.618034f,.72f),born=secondsSinceRefill-spawnAge;if(born<0)continue;
                float feed=Mathf.SmoothStep(0,1,Mathf.Clamp01(born/rise))*Model.InitialSurfaceHeight;
                // The spawn height follows the feed level plus 7 but is capped 2 above the initial
                // surface. The age terms add a linear and a quadratic fall.
                float y=Mathf.Min(Model.InitialSurfaceHeight+2,feed+7)-spawnAge*3-spawnAge*spawnAge*14;
                if(y<=fillHeight+.1f)continue;
                // Horizontal slot positions are fixed per index and spread over 94% of the
                // footprint, centred on the volume's origin.
                float x=(Mathf.Repeat(i*.7548777f,1)-.5f)*Model.Width*.94f;
                float z=(Mathf.Repeat(i*.5698403f,1)-.5f)*Model.Depth*.94f;
                // The tumble grows with age and varies per slot. The mesh correction is applied
                // last, just as in the pose conversions of the extraction methods.
                Quaternion orientation=transform.rotation*Quaternion.Euler(i*71+spawnAge*370,i*29+spawnAge*260,spawnAge*190)*Quaternion.Euler(meshEuler);
                _endingRain[_endingRainCount++]=Matrix4x4.TRS(transform.TransformPoint(new Vector3(x,y,z)),orientation,coinScale);
            }
        }
        /// <summary>
        /// The explicit worldBounds spans the footprint plus 1 on each side and the initial height
        /// plus 16, scaled to world, so the culling volume covers every rain coin.
        /// </summary>
        void DrawEndingRain(Camera camera)
        {
            if(_endingRainCount==0)return;
            var parameters=new RenderParams(coinMaterial){camera=camera,layer=gameObject.layer,shadowCastingMode=ShadowCastingMode.Off,receiveShadows=true,worldBounds=new Bounds(transform.TransformPoint(Vector3.up*Model.InitialSurfaceHeight*.5f),Vector3.Scale(new Vector3(Model.Width+2,Model.InitialSurfaceHeight+16,Model.Depth+2),transform.lossyScale))};
            Graphics.RenderMeshInstanced(parameters,coinMesh,0,_endingRain,_endingRainCount);
        }
        public int InitialCoins => initialCoins;
        public int FirstCoinId => firstCoinId;
        public GranularPileModel Model { get; private set; }
        public int RenderedInstances { get; private set; }
        public int RenderedBatches { get; private set; }
        public float LastUpdateMilliseconds { get; private set; }
        public bool ManualRendering { get; set; }
        /// <summary>
        /// Builds a presentation-only copy that shares this pile's support geometry, so the scene
        /// is not sampled again. The child stays inactive while the component is added and its
        /// fields are copied, because Unity defers Awake on an inactive object until activation.
        /// The explicit Initialize then uses the copied values, and the later Awake returns early
        /// because the model already exists. Its collider is disabled, and Initialize empties its
        /// ending fill.
        /// </summary>
        public GranularCoinPile CreateEndingRefill(Transform parent)
        {
            Initialize();
            var child=new GameObject("Curse refill — presentation only");child.SetActive(false);child.transform.SetParent(parent,false);
            child.transform.SetPositionAndRotation(transform.position,transform.rotation);child.transform.localScale=transform.lossyScale;
            var copy=child.AddComponent<GranularCoinPile>();
            copy.gridSize=gridSize;copy.pitch=pitch;copy.coinRise=coinRise;copy.initialCoins=initialCoins;copy.firstCoinId=firstCoinId;copy.coinMesh=coinMesh;copy.coinMaterial=coinMaterial;copy.coinScale=coinScale;copy.meshEuler=meshEuler;copy._presentationGeometry=Model.Geometry;copy.Initialize();
            copy.GetComponent<MeshCollider>().enabled=false;child.SetActive(true);return copy;
        }
        /// <summary>
        /// Horizontal cell pitch in world units, using the larger of the x and z scales, with a 12%
        /// margin.
        /// </summary>
        public float MinimumPickupRadius => pitch * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z) * 1.12f;
        /// <summary>
        /// 1000000 * coinRise / gridSize² is the height of that many coins spread evenly over the
        /// grid. With the defaults this is 55000 / 3136 ≈ 17.54, giving 16.64 here and 18.24 for
        /// WorkshopHeight.
        /// </summary>
        public float FirstLandingHeight => 1000000f * coinRise / (gridSize * gridSize) - 0.9f;
        public float WorkshopHeight => 1000000f * coinRise / (gridSize * gridSize) + 0.7f;
        public int LastExposedVisibilityChecks { get; private set; }


        /// <summary>
        /// No Shutdown is needed here; RefreshInstances notices the changed mesh, scale or rotation
        /// through its cached inputs and rebuilds.
        /// </summary>
        public void Configure(Mesh mesh, Material material, Vector3 scale, Vector3 euler)
        { coinMesh = mesh; coinMaterial = material; coinScale = scale; meshEuler = euler; }
        /// <summary>
        /// Shuts the model down first so the next Initialize rebuilds the grid with the new size,
        /// pitch and rise.
        /// </summary>
        public void ConfigureVolume(int size, float spacing, float rise)
        { Shutdown(); gridSize = size; pitch = spacing; coinRise = rise; }
        public void ConfigureInventory(int count, int firstId)
        { Shutdown(); initialCoins = count; firstCoinId = firstId; }
        void Awake() => Initialize();
        /// <summary>
        /// Does nothing while a created model exists, and frees leftovers first if the model was
        /// disposed elsewhere. Buffers are sized from the model's layer count, so the model must be
        /// built before them. Collision and instances are built last because they read the new
        /// model.
        /// </summary>
        public void Initialize()
        {
            if (Model != null && Model.IsCreated) return;
            if (Model != null) Shutdown();
            // Shared presentation geometry wins; otherwise scene supports are sampled only when
            // respectStaticGeometry is set, and null leaves the model without them.
            PileSupportGeometry geometry=_presentationGeometry ?? (respectStaticGeometry ? SampleStaticSupports() : null);
            Model = new GranularPileModel(gridSize, pitch, coinRise, initialCoins, firstCoinId,null,geometry);
            // Presentation copies start empty and are filled only through SetEndingFill.
            if(_presentationGeometry!=null)Model.SetEndingFill(0);
            if (coinMaterial != null) coinMaterial.enableInstancing = true;
            // Initial capacities grow with the layer count; the jobs' NativeLists can still grow
            // beyond them.
            _instances = new NativeList<PileRenderInstance>(Model.LayerCount * 5, Allocator.Persistent);
            _renderBatches = new NativeList<PileRenderBatch>(256, Allocator.Persistent);
            _pickedCoin = new NativeArray<int>(2, Allocator.Persistent);
            _nearbyExposed=new NativeList<ExposedPickupCandidate>(64,Allocator.Persistent);
            // 32-bit indices allow collision meshes above 65535 vertices; the mesh is marked
            // dynamic because it is rewritten on every collision rebuild.
            _collisionMesh = new Mesh
            {
                name = "Granular pile collision only",
                hideFlags = HideFlags.DontSave,
                indexFormat = IndexFormat.UInt32
            };
            _collisionMesh.MarkDynamic();
            GetComponent<MeshCollider>().cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation |
                MeshColliderCookingOptions.UseFastMidphase;
            _triangleCoverage = new NativeArray<int>(Model.LayerCount, Allocator.Persistent);
            _collisionVertices = new NativeList<Vector3>(Model.LayerCount * 4, Allocator.Persistent);
            _surfaceTriangles = new NativeList<int>(Model.LayerCount * 12, Allocator.Persistent);
            // Presentation copies never build collision; their collider is disabled anyway.
            if(_presentationGeometry==null)RefreshCollision();
            RefreshInstances();
        }

        /// <summary>
        /// Bounds are cached with the collider so the per-path tests do not re-read collider.bounds
        /// for every coin.
        /// </summary>
        struct StaticBlocker
        {
            public Collider collider;
            public Bounds bounds;
        }
        struct Candidate { public int cell; public float distance; }
        /// <summary>
        /// Turns scene colliders into per-cell vertical free gaps stored as floors and ceilings,
        /// indexed by starts[cell]..starts[cell+1]. For each cell a ray runs down from the initial
        /// surface height through each collider and collects broad upward-facing tops. A second ray
        /// runs up from just below the base and collects downward-facing undersides. Each top is
        /// paired with the highest underside below it as a solid interval, and sorting and sweeping
        /// these leaves the gaps between them. A shelf with underside 2 and top 2.5 yields floors
        /// [0, 2.5] and ceilings [2, ∞].
        /// </summary>
        PileSupportGeometry SampleStaticSupports()
        {
            // SyncTransforms makes the bounds and raycasts below see transforms moved since the
            // last physics step.
            _staticColliders.Clear();Physics.SyncTransforms();
            foreach(GameObject root in gameObject.scene.GetRootGameObjects())
            foreach(Collider collider in root.GetComponentsInChildren<Collider>(false))
            {
                // Skips disabled or trigger colliders, anything with a rigidbody, character
                // controllers, colliders off the mask, and colliders under the listed moving or
                // interactive components, including any pile.
                if(!collider.enabled || collider.isTrigger || collider.attachedRigidbody!=null || collider is CharacterController || (staticGeometryLayers.value & (1<<collider.gameObject.layer))==0 || collider.GetComponentInParent<GranularCoinPile>()!=null || collider.GetComponentInParent<FirstPersonController>()!=null || collider.GetComponentInParent<ThrowableObject>()!=null || collider.GetComponentInParent<CargoElevator>()!=null || collider.GetComponentInParent<ElevatorLandingGate>()!=null)continue;
                _staticColliders.Add(collider);
            }
            int cellCount=gridSize*gridSize;var starts=new int[cellCount+1];var floors=new List<float>();var ceilings=new List<float>();var supportSamples=new List<Vector2>();var upEntries=new List<RaycastHit>();var downExits=new List<float>();
            // Rows are pitch·sin 60° ≈ 0.866·pitch apart, and the width adds half a pitch for the
            // odd-row stagger. surface is the height of the initial inventory spread evenly over
            // every cell.
            float rowPitch=pitch*Mathf.Sin(Mathf.PI/3),width=(gridSize+.5f)*pitch,depth=gridSize*rowPitch,surface=initialCoins*coinRise/(gridSize*gridSize);
            float entryRadius=pitch*.4f;
            // Eight world-space offsets at 45° steps on an ellipse of 0.4 pitch by 0.4 row pitch,
            // used by HasBroadSupport to test the area around a hit.
            Vector3[] supportCircle=new Vector3[8];for(int q=0;q<supportCircle.Length;q++){float angle=q*Mathf.PI*.25f;supportCircle[q]=transform.TransformVector(new Vector3(Mathf.Cos(angle)*entryRadius,0,Mathf.Sin(angle)*rowPitch*.4f));}
            for(int cell=0;cell<cellCount;cell++)
            {
                supportSamples.Clear();starts[cell]=floors.Count;
                // Odd rows shift half a pitch along x, matching the staggered layout of the model.
                int column=cell%gridSize,row=cell/gridSize;float rowOffset=(row&1)*.5f;
                Vector3 localSample=new Vector3((column+.5f+rowOffset)*pitch-width*.5f,surface,(row+.5f)*rowPitch-depth*.5f);
                // The local surface height is converted to a world distance along -up by the y
                // scale.
                Ray ray=new Ray(transform.TransformPoint(localSample),-transform.up);float worldSurface=surface*transform.lossyScale.y;
                foreach(Collider collider in _staticColliders)
                {
                    // The cheap bounds test skips colliders this ray cannot reach within the
                    // sampled height.
                    if(!collider.bounds.IntersectRay(ray,out float nearDistance) || nearDistance>worldSurface)continue;
                    upEntries.Clear();downExits.Clear();Ray upRay=ray;
                    // Each hit moves the origin 2 mm past itself, so successive casts find every
                    // surface on the ray. The loop stops at 128 hits or once it reaches the pile's
                    // base plane.
                    for(int guard=0;guard<128 && collider.Raycast(upRay,out RaycastHit hit,worldSurface);guard++)
                    {
                        if(transform.InverseTransformPoint(hit.point).y<=0)break;
                        // Only surfaces within about 45.6° of up (dot ≥ 0.7) that also have broad
                        // support count as tops a coin can rest on.
                        if(Vector3.Dot(hit.normal,transform.up)>=.7f && HasBroadSupport(collider,hit,supportCircle))upEntries.Add(hit);
                        upRay.origin=hit.point-transform.up*.002f;
                    }
                    if(upEntries.Count==0)continue;
                    // The reverse ray is only needed for entries whose broad support passed.
                    Ray downRay=new Ray(transform.TransformPoint(new Vector3(localSample.x,-.01f,localSample.z)),transform.up);
                    // The upward ray starts 1 cm below the base and runs 2 cm further than the
                    // downward one. Hits facing down past dot -0.35 are undersides, recorded as
                    // heights clamped to 0.
                    for(int guard=0;guard<128 && collider.Raycast(downRay,out RaycastHit hit,worldSurface+.02f);guard++)
                    {
                        float y=transform.InverseTransformPoint(hit.point).y;
                        if(y>surface)break;
                        if(Vector3.Dot(hit.normal,transform.up)<-.35f)downExits.Add(Mathf.Max(0,y));
                        downRay.origin=hit.point+transform.up*.002f;
                    }
                    foreach(RaycastHit hit in upEntries)
                    {
                        float top=transform.InverseTransformPoint(hit.point).y;
                        // Without an underside ray, allow the coin to begin its short push
                        // through the nearest top. With a ray, keep the true cavity base.
                        float emerged=downExits.Count==0 && collider is MeshCollider?Mathf.Max(0,top-.02f):0;
                        // The highest underside below this top becomes the lower end of the solid
                        // interval.
                        foreach(float exit in downExits)if(exit<top-.001f)emerged=Mathf.Max(emerged,exit);
                        supportSamples.Add(new Vector2(emerged,top));
                    }
                }
                // Sorting by lower end lets one sweep merge overlapping solids. A gap is recorded
                // only when the next solid starts more than 2 cm above the current base.
                supportSamples.Sort((a,b)=>a.x.CompareTo(b.x));float cavityBase=0;
                foreach(Vector2 support in supportSamples)
                {
                    if(support.x>cavityBase+.02f){floors.Add(cavityBase);ceilings.Add(support.x);}
                    cavityBase=Mathf.Max(cavityBase,support.y);
                }
                // Every cell ends with a gap open upward from the highest top, so each cell has at
                // least one gap.
                floors.Add(cavityBase);ceilings.Add(float.PositiveInfinity);
            }
            // The final start entry lets the last cell's range be read as
            // starts[cell]..starts[cell+1].
            starts[cellCount]=floors.Count;return new PileSupportGeometry(starts,floors.ToArray(),ceilings.ToArray());
        }
        /// <summary>
        /// A hit counts as broad support only if at least 4 of the 8 offset probes land on the same
        /// collider with normals within about 25.8° (dot &gt; 0.9) of the centre normal. Each probe
        /// casts 5 cm down from 2.5 cm above the projected point.
        /// </summary>
        bool HasBroadSupport(Collider collider,RaycastHit center,Vector3[] offsets)
        {
            int supported=0;
            foreach(Vector3 offset in offsets)
            {
                // Slides the offset point along the up axis onto the hit's tangent plane. On a
                // flat horizontal hit, dot(offset, normal) is 0 and the point is unchanged.
                Vector3 point=center.point+offset;point-=transform.up*(Vector3.Dot(offset,center.normal)/Vector3.Dot(transform.up,center.normal));
                if(collider.Raycast(new Ray(point+transform.up*.025f,-transform.up),out RaycastHit hit,.05f) && Vector3.Dot(hit.normal,center.normal)>.9f)supported++;
            }
            return supported>=4;
        }

        bool StaticPathBlocked(Vector3 from,Vector3 to) => StaticPathBlockedBy(_pickupBlockers,from,to);
        /// <summary>
        /// A segment is blocked if any cached blocker intersects it. Tests go from cheapest to
        /// dearest: an axis-aligned overlap, a bounds ray test, a start inside a convex collider,
        /// then collider raycasts from both ends. A ray starting inside a collider does not hit
        /// that collider, so the reverse cast catches one that encloses the start. Both casts stop
        /// 5 mm short of the far end.
        /// </summary>
        static bool StaticPathBlockedBy(List<StaticBlocker> blockers,Vector3 from,Vector3 to)
        {
            // Segments shorter than 1 cm are never treated as blocked.
            Vector3 delta=to-from;float distance=delta.magnitude;if(distance<.01f)return false;
            Ray ray=new Ray(from,delta/distance);
            Vector3 segmentMin=Vector3.Min(from,to),segmentMax=Vector3.Max(from,to);
            foreach(StaticBlocker entry in blockers)
            {
                var bounds=entry.bounds;
                if(bounds.max.x<segmentMin.x||bounds.min.x>segmentMax.x||bounds.max.y<segmentMin.y||bounds.min.y>segmentMax.y||bounds.max.z<segmentMin.z||bounds.min.z>segmentMax.z)continue;
                Collider collider=entry.collider;
                if(!bounds.IntersectRay(ray,out float nearDistance) || nearDistance>distance)continue;
                bool convex=collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || (collider is MeshCollider mesh && mesh.convex);
                // For a convex collider, ClosestPoint returns the query point itself when it is
                // inside, so a near-zero offset means from is embedded.
                if(convex && bounds.Contains(from) && (collider.ClosestPoint(from)-from).sqrMagnitude<1e-6f)return true;
                if(collider.Raycast(ray,out _,Mathf.Max(0,distance-.005f)) || collider.Raycast(new Ray(to,-ray.direction),out _,Mathf.Max(0,distance-.005f)))return true;
            }
            return false;
        }

        /// <summary>
        /// The regular loop ticks only the inventory, without pose refresh; LateUpdate then applies
        /// poses, collision and instances once per frame.
        /// </summary>
        void Update()
        {
            if(_presentationGeometry!=null)return;
            if (Model == null || Time.deltaTime <= 0) return;
            Simulate(Time.deltaTime, false);
        }

        /// <summary>
        /// Public entry that runs full ticks and refreshes everything straight away.
        /// </summary>
        public void Simulate(float dt)
        {
            Simulate(dt, true);
        }

        /// <summary>
        /// Fixed 30 Hz steps, with input capped at 0.1 s and at most 3 steps per call, so the rest
        /// carries over. dt 0.05 runs one step and keeps about 0.0167. With refresh and no full
        /// step, poses still advance by dt.
        /// </summary>
        void Simulate(float dt, bool refresh)
        {
            using (SimulationMarker.Auto())
            {
                Initialize();
                _updateWatch.Restart();
                _accumulator += Mathf.Min(dt, .1f);
                int steps = 0;
                while (_accumulator >= 1f / 30f && steps < 3)
                {
                    if (refresh) Model.Tick(1f / 30f);
                    else Model.TickInventory();
                    _accumulator -= 1f / 30f;
                    steps++;
                }
                if(refresh && steps==0)Model.UpdatePoses(dt);
                if (refresh) RefreshPendingChanges();
                LastUpdateMilliseconds = (float)_updateWatch.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Poses advance by the given time, or by 1/60 s when the inventory changed without a pose
        /// update. Collision rebuilds only on a new revision and after the throttle time. Instances
        /// come last because they read the updated poses.
        /// </summary>
        void RefreshPendingChanges(float poseDeltaTime = -1)
        {
            if(poseDeltaTime>0)Model.UpdatePoses(poseDeltaTime);
            else if(Model.PosedInventoryRevision!=Model.Revision)Model.UpdatePoses(1f / 60f);
            if(_presentationGeometry==null && Model.Revision!=_collisionRevision && Time.unscaledTime>=_nextCollision)RefreshCollision();
            RefreshInstances();
        }

        /// <summary>
        /// In play mode the next LateUpdate picks up changes; outside it there is no update loop,
        /// so the refresh runs immediately.
        /// </summary>
        void CompleteExtraction()
        {
            if(!Application.isPlaying){Model.UpdatePoses(1f / 60f);RefreshCollision();RefreshInstances();}
        }

        /// <summary>
        /// Runs the collision job over the layer arrays, uploads vertices and triangles, and
        /// reassigns the collider. It then records the revision and the next allowed rebuild time.
        /// </summary>
        public void RefreshCollision()
        {
            if(_collisionRevision==Model.Revision)return;
            using (CollisionMarker.Auto())
            {
                var job = new BuildPileCollision
                {
                    Starts = Model.ColumnLayerStarts, Counts = Model.LayerCounts,
                    Columns = Model.LayerColumns,
                    Bases = Model.LayerBases, Ceilings = Model.LayerCeilings,
                    Coverage = _triangleCoverage, Vertices = _collisionVertices,
                    Triangles = _surfaceTriangles, Size = gridSize,
                    Pitch = pitch, Rise = Model.PackedRise
                };
                job.Schedule().Complete();
                _collisionMesh.Clear();
                _collisionMesh.SetVertices(_collisionVertices.AsArray());
                _collisionMesh.SetIndices(_surfaceTriangles.AsArray(), MeshTopology.Triangles, 0);
                MeshCollider collider = GetComponent<MeshCollider>();
                // Clearing sharedMesh first makes the collider re-read the same mesh object. An
                // empty surface leaves the collider with no mesh.
                collider.sharedMesh = null;
                if (_surfaceTriangles.Length > 0) collider.sharedMesh = _collisionMesh;
                _collisionRevision = Model.Revision;
                _nextCollision = Time.unscaledTime + 0.08f;
            }
        }

        /// <summary>
        /// Returns 0 or 1 coin. A job finds the coin instance hit by the ray and writes its layer
        /// and id, the model removes that coin, and its pose is converted to world space.
        /// </summary>
        public int ExtractExposedFromRay(Ray ray, float distance, List<GranularCoinPose> feedback)
        {
            feedback.Clear();
            if (distance <= 0 || ray.direction.sqrMagnitude < 1e-6f || coinMesh == null) return 0;
            Initialize();
            if (Model.Remaining == 0) return 0;
            // The pick job reads poses, so they must match the current inventory revision first; a
            // zero delta updates them without advancing time.
            if(Model.PosedInventoryRevision!=Model.Revision)Model.UpdatePoses(0);
            new PickPileInstance
            {
                Poses = Model.Poses, Sides=Model.SidePoses,SideStarts=Model.SideStarts,Result = _pickedCoin,
                World = transform.localToWorldMatrix, WorldRotation=transform.rotation,MeshRotation=Quaternion.Euler(meshEuler),
                Scale = coinScale, Origin = ray.origin, Direction = ray.direction.normalized, Distance = distance,
                MeshCenter = coinMesh.bounds.center, MeshExtents = coinMesh.bounds.extents
            }.Schedule().Complete();
            // Returns 0 when the job found nothing or the model refuses that layer and id.
            if(!Model.ExtractExposedCoin(_pickedCoin[0],_pickedCoin[1],out GranularCoinPose pose))return 0;
            pose.Position=transform.TransformPoint(pose.Position);
            pose.Rotation=transform.rotation*pose.Rotation*Quaternion.Euler(meshEuler);
            feedback.Add(pose);CompleteExtraction();return 1;
        }


        /// <summary>
        /// Returns 0 or 1 coin. A job lists exposed coins near focus and within reach of the eye.
        /// At most 24 are tested per call, starting at the rotating cursor. Each is probed with up
        /// to 8 points for a line of sight from the eye, and the first visible coin that the model
        /// can remove is taken.
        /// </summary>
        public int ExtractExposedNearPoint(Transform player,Vector3 eye,float reach,Vector3 focus,float radius,List<GranularCoinPose> feedback)
        {
            feedback.Clear();LastExposedVisibilityChecks=0;
            if(reach<=0 || radius<=0 || coinMesh==null)return 0;
            Initialize();
            if(Model.Remaining==0){_exposedSearchCursor=0;return 0;}
            if(Model.PosedInventoryRevision!=Model.Revision)Model.UpdatePoses(0);
            Bounds bounds=coinMesh.bounds;
            new FindExposedCoinsNearPoint
            {
                Poses=Model.Poses,Sides=Model.SidePoses,SideStarts=Model.SideStarts,Candidates=_nearbyExposed,
                World=transform.localToWorldMatrix,WorldRotation=transform.rotation,MeshRotation=Quaternion.Euler(meshEuler),
                Scale=coinScale,Focus=focus,Radius=radius,Eye=eye,Reach=reach,MeshCenter=bounds.center,MeshExtents=bounds.extents
            }.Schedule().Complete();
            int count=_nearbyExposed.Length;if(count==0){_exposedSearchCursor=0;return 0;}
            // The cursor may exceed a smaller new candidate count, so it is wrapped first.
            _exposedSearchCursor%=count;
            int checks=Mathf.Min(count,ExposedCandidatesPerPickup);
            for(int attempt=0;attempt<checks;attempt++)
            {
                ExposedPickupCandidate candidate=_nearbyExposed[_exposedSearchCursor];
                _exposedSearchCursor=(_exposedSearchCursor+1)%count;
                Matrix4x4 world=Matrix4x4.TRS(candidate.Position,candidate.Rotation,coinScale);
                bool visible=false;
                // Closest point, the mesh center, then the six face centers.
                for(int probe=0;probe<8 && !visible;probe++)
                {
                    Vector3 local=bounds.center;
                    // Probes 2–7 move the mesh centre to face centres: probe 2 to +x, 3 to -x, 4
                    // to +y, 5 to -y, 6 to +z, 7 to -z.
                    if(probe>=2)local[(probe-2)/2]+=bounds.extents[(probe-2)/2]*((probe&1)==0?1:-1);
                    Vector3 point=probe==0?(Vector3)candidate.ClosestPoint:world.MultiplyPoint3x4(local);
                    Vector3 delta=point-eye;float distance=delta.magnitude;
                    // Probes outside the focus sphere, beyond reach or at the eye itself do not
                    // count as visibility checks.
                    if((point-focus).sqrMagnitude>radius*radius || distance>reach || distance<.001f)continue;
                    LastExposedVisibilityChecks++;
                    // The cast stops 5 mm short of the probe point.
                    visible=!_exposedVisibility.CastCoinBlocker(player,new Ray(eye,delta/distance),Mathf.Max(0,distance-.005f),out _);
                }
                if(!visible || !Model.ExtractExposedCoin(candidate.Layer,candidate.Id,out GranularCoinPose pose))continue;
                // The candidate's position and rotation are already world-space and replace the
                // model's local pose.
                _exposedSearchCursor=0;pose.Position=candidate.Position;pose.Rotation=candidate.Rotation;feedback.Add(pose);CompleteExtraction();return 1;
            }
            return 0;
        }

        /// <summary>
        /// Removes up to maximum coins from layers whose centres lie within radius of worldCenter.
        /// Only cells under the local bounding rectangle, plus a one-cell margin, are scanned.
        /// Candidates are sorted nearest first and take one coin each per pass, round-robin, so the
        /// nearest columns sink together. A candidate that fails a filter is retired for good.
        /// surfaceOnly stops after one pass, and only the first 24 poses are returned.
        /// </summary>
        public int Extract(Vector3 worldCenter, float radius, int maximum, List<GranularCoinPose> feedback, bool surfaceOnly = false, float minimumWorldY=float.NegativeInfinity, Vector3? rangeOrigin = null, float maximumRange=float.PositiveInfinity, bool followSlope = true)
        {
            using(ExtractionMarker.Auto())
            {
            feedback.Clear();
            if (maximum <= 0) return 0;
            Initialize();
            if (Model.Remaining == 0) return 0;
            _candidates.Clear();
            float radiusSquared = radius * radius;
            Matrix4x4 world = transform.localToWorldMatrix;
            // The same fixed lower-sphere entry origin is also used for line-of-sight
            // prescreening, so a nearby blocker cannot make the smallest cell pass and
            // the outward sweep then stop against that same blocker.
            Vector3 pathOrigin=worldCenter+transform.up*.02f;
            // A few resident blockers are valid for the whole request. Checking each
            // candidate against this small set is much cheaper than repeating the scene
            // query, while still keeping the measured route line-of-sight.
            _pickupBlockers.Clear();float blockerRangeSquared=(radius+.03f)*(radius+.03f);
            foreach(Collider collider in _staticColliders)
                if(collider!=null && collider.enabled && collider.gameObject.activeInHierarchy)
                {
                    Bounds bounds=collider.bounds;
                    // A remote solid slab can still overlap this local volume's bounds.
                    // Resident blockers must be within the radius too; otherwise its
                    // narrow line test can reject a normal coin still within range.
                    if(bounds.SqrDistance(worldCenter)>blockerRangeSquared || PlayerWorldRaycast.IsPickupFixture(collider))continue;
                    _pickupBlockers.Add(new StaticBlocker{collider=collider,bounds=bounds});
                }
            Matrix4x4 worldToLocal = transform.worldToLocalMatrix;
            Vector3 localCenter = worldToLocal.MultiplyPoint3x4(worldCenter);
            // The length of each worldToLocal row converts the world radius to local units on that
            // axis; an x scale of 2 gives 0.5, so radius 1 becomes 0.5.
            float localRadiusX = radius * new Vector3(worldToLocal.m00, worldToLocal.m01, worldToLocal.m02).magnitude;
            float localRadiusZ = radius * new Vector3(worldToLocal.m20, worldToLocal.m21, worldToLocal.m22).magnitude;
            // Shifting by half the depth gives grid-space z, and dividing by the row pitch gives a
            // row index, widened by one row below.
            int startRow = Mathf.Max(0, Mathf.FloorToInt((localCenter.z - localRadiusZ + Model.Depth * .5f) / Model.RowPitch) - 1);
            int endRow = Mathf.Min(Model.Size - 1,
                Mathf.CeilToInt((localCenter.z + localRadiusZ + Model.Depth * .5f) / Model.RowPitch));
            for (int row = startRow; row <= endRow; row++)
            {
                float rowStagger = (row & 1) * .5f;
                // The odd-row stagger is subtracted so column bounds stay correct on shifted rows.
                int startColumn = Mathf.Max(0, Mathf.FloorToInt((localCenter.x - localRadiusX + Model.Width * .5f) / Model.Pitch - rowStagger) - 1);
                int endColumn = Mathf.Min(Model.Size - 1,
                    Mathf.CeilToInt((localCenter.x + localRadiusX + Model.Width * .5f) / Model.Pitch - rowStagger));
                for (int column = startColumn; column <= endColumn; column++)
                {
                    int cell = column + row * Model.Size;
                    for (int layer = Model.ColumnLayerStarts[cell]; layer < Model.ColumnLayerStarts[cell + 1]; layer++)
                    {
                        if (Model.LayerCounts[layer] == 0) continue;
                        float distance = (world.MultiplyPoint3x4(Model.LayerCenter(layer)) - worldCenter).sqrMagnitude;
                        if (distance <= radiusSquared)
                            _candidates.Add(new Candidate { cell = layer, distance = distance });
                    }
                }
            }
            _candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            int extracted = 0;
            bool advanced = true;
            while (extracted < maximum && advanced)
            {
                // After at least 24 round-robin coins, a large remainder switches to bulk pocket
                // extraction. With maximum 1000, 50 candidates and 24 taken, 976 ≥ max(256, 100)
                // switches.
                if(!surfaceOnly && extracted>=ExposedCandidatesPerPickup && maximum-extracted>=Mathf.Max(256,_candidates.Count*2))
                {
                    extracted+=ExtractPocketRemainder(world,worldCenter,pathOrigin,radiusSquared,maximum-extracted,minimumWorldY,rangeOrigin,maximumRange);break;
                }
                advanced = false;
                for (int index = 0; index < _candidates.Count && extracted < maximum; index++)
                {
                    Candidate candidate = _candidates[index];
                    if (candidate.cell < 0) continue;
                    Vector3 layerPoint=world.MultiplyPoint3x4(Model.LayerCenter(candidate.cell));
                    // Bounds, height, range and line of sight are rechecked before every coin; a
                    // failure retires the candidate.
                    if (Model.LayerCounts[candidate.cell] == 0 || layerPoint.y < minimumWorldY || (layerPoint-worldCenter).sqrMagnitude>radiusSquared || (rangeOrigin.HasValue && (layerPoint-rangeOrigin.Value).sqrMagnitude>maximumRange*maximumRange) || StaticPathBlocked(pathOrigin,layerPoint)) { candidate.cell = -1; _candidates[index] = candidate; continue; }
                    if (Model.ExtractLayerTop(candidate.cell,out GranularCoinPose pose))
                    {
                        if(feedback.Count<ExposedCandidatesPerPickup)
                        {
                            pose.Position=transform.TransformPoint(pose.Position);
                            pose.Rotation=transform.rotation*pose.Rotation*Quaternion.Euler(meshEuler);
                            feedback.Add(pose);
                        }
                        extracted++;
                        advanced=true;
                    }
                }
                // Surface-only requests take at most one coin per candidate.
                if (surfaceOnly) break;
            }
            if(extracted>0)CompleteExtraction();
            return extracted;
            }
        }
        /// <summary>
        /// Takes coins by cell rather than by layer, using Model.Counts and Model.Center. Cells
        /// whose centre height lies in [floorY, ceilingY) are sorted by horizontal distance to
        /// intake. It runs round-robin passes until the budget is met or a pass removes nothing,
        /// with no blocker tests, and returns at most 8 poses.
        /// </summary>
        public int ExtractWallCoins(Vector3 intake,float floorY,float ceilingY,int maximum,List<GranularCoinPose> feedback)
        {
            using(ChuteExtractionMarker.Auto())
            {
            Initialize();
            feedback.Clear();_candidates.Clear();if(maximum<=0 || Model.Remaining==0)return 0;
            for(int cell=0;cell<Model.Counts.Length;cell++)if(Model.Counts[cell]>0)
            {
                // Zeroing both heights makes the sort key purely horizontal; intake is a local
                // copy, so callers are unaffected.
                Vector3 local=Model.Center(cell),world=transform.TransformPoint(local);if(world.y<floorY || world.y>=ceilingY)continue;world.y=0;intake.y=0;
                _candidates.Add(new Candidate{cell=cell,distance=(world-intake).sqrMagnitude});
            }
            _candidates.Sort((a,b)=>a.distance.CompareTo(b.distance));
            int extracted=0;bool usedWork=true;
            while(extracted<maximum && usedWork)
            {
                usedWork=false;
                foreach(Candidate candidate in _candidates)
                {
                    if(extracted>=maximum)break;if(Model.Counts[candidate.cell]==0)continue;
                    Vector3 world=transform.TransformPoint(Model.Center(candidate.cell));
                    // The centre is re-read each pass, so a cell drops out of the band as its
                    // height changes.
                    if(world.y<floorY || world.y>=ceilingY || !Model.ExtractTop(candidate.cell,out GranularCoinPose pose))continue;
                    if(feedback.Count<8){pose.Position=transform.TransformPoint(pose.Position);pose.Rotation=transform.rotation*pose.Rotation*Quaternion.Euler(meshEuler);feedback.Add(pose);}
                    extracted++;usedWork=true;
                }
            }
            if(extracted>0)CompleteExtraction();return extracted;
            }
        }
        /// <summary>
        /// Removes coins near a ray, either within a cylinder or a cone. The cone radius grows from
        /// 0.12 at the origin to radius at reach; with reach 4 and radius 0.6, a layer 2 along gets
        /// 0.36. Layers are taken nearest along the ray first, and each one is drained until it
        /// leaves the region, is blocked or the budget ends. Every active non-fixture static
        /// collider counts as a blocker.
        /// </summary>
        public int ExtractRay(Ray ray, float reach, float radius, int maximum, List<GranularCoinPose> feedback, bool cone=false)
        {
            Initialize();
            feedback.Clear();_candidates.Clear();
            _pickupBlockers.Clear();
            if(maximum<=0 || reach<=0 || Model.Remaining==0)return 0;
            ray.direction=ray.direction.normalized;

            foreach(Collider collider in _staticColliders)
            {
                if(collider!=null && collider.enabled && collider.gameObject.activeInHierarchy && !PlayerWorldRaycast.IsPickupFixture(collider))_pickupBlockers.Add(new StaticBlocker{collider=collider,bounds=collider.bounds});
            }
            bool IncludeCandidate(Vector3 point,out float along)
            {
                Vector3 delta=point-ray.origin;along=Vector3.Dot(delta,ray.direction);
                float candidateRadius=cone?Mathf.Lerp(.12f,radius,Mathf.Clamp01(along/reach)):radius;
                return along>=0 && along<=reach && (delta-ray.direction*along).sqrMagnitude<=candidateRadius*candidateRadius;
            }
            for(int layer=0;layer<Model.LayerCount;layer++)
            {
                if(Model.LayerCounts[layer]<=0 || !IncludeCandidate(transform.TransformPoint(Model.LayerCenter(layer)),out float distance))continue;
                _candidates.Add(new Candidate{cell=layer,distance=distance});
            }
            _candidates.Sort((a,b)=>a.distance.CompareTo(b.distance));
            int extracted=0;
            foreach(Candidate candidate in _candidates)
            {
                while(extracted<maximum && Model.LayerCounts[candidate.cell]>0)
                {
                    Vector3 world=transform.TransformPoint(Model.LayerCenter(candidate.cell));
                    // Any failure ends this layer only; the next candidate is tried.
                    if(!IncludeCandidate(world,out _) || StaticPathBlocked(ray.origin,world) || !Model.ExtractLayerTop(candidate.cell,out GranularCoinPose pose))break;
                    extracted++;
                    if(feedback.Count<ExposedCandidatesPerPickup)
                    {
                        pose.Position=transform.TransformPoint(pose.Position);
                        pose.Rotation=transform.rotation*pose.Rotation*Quaternion.Euler(meshEuler);
                        feedback.Add(pose);
                    }
                }
                if(extracted>=maximum)break;
            }
            if(extracted>0)CompleteExtraction();
            return extracted;
        }
        /// <summary>
        /// Checks a 3×3 probe grid, ±0.6 in x and ±0.45 in z, around the point in local space. A
        /// probe off the grid fails. A non-empty layer starting below standing + 2 whose centre is
        /// above standing + 0.12 also fails.
        /// </summary>
        public bool IsLandingClear(Vector3 point,float standingHeight)
        {
            Vector3 local=transform.InverseTransformPoint(point);
            foreach(float x in new float[]{-.6f,0,.6f})foreach(float z in new float[]{-.45f,0,.45f})
            {
                Vector3 probe=local+new Vector3(x,0,z);if(!Model.TryCell(probe,out int index))return false;
                float standing=standingHeight-transform.position.y;
                for(int layer=Model.LayerStart(index);layer<Model.LayerEnd(index);layer++)
                    if(Model.LayerCounts[layer]>0 && Model.LayerBase(layer)<standing+2 && Model.LayerCenter(layer).y>standing+.12f)return false;
            }
            return true;
        }
        /// <summary>
        /// Finds the layer at the point's height and calls DislodgeLayer toward each orthogonal
        /// neighbour inside the grid, with the amount capped at 3.
        /// </summary>
        public void Agitate(Vector3 point,int amount)
        {
            Vector3 local=transform.InverseTransformPoint(point);if(!Model.TryCell(local,out int cell))return;
            int layer=Model.FindLayer(cell,local.y);if(layer<0)return;
            int column=cell%Model.Size,row=cell/Model.Size;
            if(column>0)Model.DislodgeLayer(layer,cell-1,Mathf.Min(3,amount));
            if(column+1<Model.Size)Model.DislodgeLayer(layer,cell+1,Mathf.Min(3,amount));
            if(row>0)Model.DislodgeLayer(layer,cell-Model.Size,Mathf.Min(3,amount));
            if(row+1<Model.Size)Model.DislodgeLayer(layer,cell+Model.Size,Mathf.Min(3,amount));
            CompleteExtraction();
        }
        /// <summary>
        /// Prefers the collision mesh, casting 2000 down from a local height of 1000. Otherwise it
        /// falls back to the cell centre height with an up normal, or 0 outside the grid.
        /// </summary>
        public float SampleSurface(float x,float z,out Vector3 normal)
        {
            Vector3 start=transform.TransformPoint(new Vector3(x,1000,z));
            if(GetComponent<MeshCollider>().Raycast(new Ray(start,-transform.up),out RaycastHit hit,2000)){normal=transform.InverseTransformDirection(hit.normal);return transform.InverseTransformPoint(hit.point).y;}
            normal=Vector3.up;if(!Model.TryCell(new Vector3(x,0,z),out int cell))return 0;return Model.Center(cell).y;
        }
        /// <summary>
        /// False for any rotated pile, and for volumes not inside the footprint. A non-empty layer
        /// starting below the volume's top, with a centre inside the volume widened by one pitch
        /// and row pitch and within 0.015 of min.y or above, blocks.
        /// </summary>
        public bool IsVolumeClear(Bounds volume)
        {
            Vector3 min=transform.InverseTransformPoint(volume.min), max=transform.InverseTransformPoint(volume.max);
            if(Quaternion.Angle(transform.rotation,Quaternion.identity)>.01f || min.x<-Model.Width*.5f || max.x>Model.Width*.5f || min.z<-Model.Depth*.5f || max.z>Model.Depth*.5f)return false;
            for(int layer=0;layer<Model.LayerCount;layer++)
            {
                if(Model.LayerCounts[layer]==0 || Model.LayerBase(layer)>=max.y)continue;
                Vector3 point=Model.LayerCenter(layer);
                if(point.x>=min.x-pitch && point.x<=max.x+pitch && point.z>=min.z-Model.RowPitch && point.z<=max.z+Model.RowPitch && point.y+.015f>min.y)return false;
            }
            return true;
        }
        /// <summary>
        /// Averages the counts of cells inside a horizontal disc and divides by the initial
        /// per-cell average. With 1000000 coins over 3136 cells, about 318.9 per cell, 10 cells
        /// holding 1594 give 0.5.
        /// </summary>
        public float DensityFraction(Vector3 point, float radius)
        {
            long count=0;int active=0;
            for(int index=0;index<Model.Counts.Length;index++)
            {
                Vector3 center=transform.TransformPoint(Model.Center(index));center.y=point.y;
                if((center-point).sqrMagnitude>radius*radius)continue;
                count+=Model.Counts[index];active++;
            }
            return active==0?0:Mathf.Clamp01(count/(active*((float)InitialCoins/Model.Counts.Length)));
        }
        /// <summary>
        /// Brute-force scan of all non-empty layers; returns false with a zero direction when every
        /// layer is empty.
        /// </summary>
        public bool TryNearestDirection(Vector3 point, out Vector3 direction)
        {
            float best=float.PositiveInfinity;direction=Vector3.zero;
            for(int index=0;index<Model.LayerCount;index++)
            {
                if(Model.LayerCounts[index]==0)continue;
                Vector3 delta=transform.TransformPoint(Model.LayerCenter(index))-point;
                if(delta.sqrMagnitude<best){best=delta.sqrMagnitude;direction=delta.normalized;}
            }
            return !float.IsPositiveInfinity(best);
        }
        /// <summary>
        /// Rebuilds instance matrices and batch ranges only when the pose revision, transform,
        /// scale, mesh rotation or mesh changed. A missing mesh falls back to unit bounds.
        /// </summary>
        public void RefreshInstances()
        {
            if(Model.PosedInventoryRevision!=Model.Revision)Model.UpdatePoses(0);
            Matrix4x4 world=transform.localToWorldMatrix;
            if(_renderRevision==Model.PoseRevision && world==_renderTransform && coinScale==_renderScale
               && meshEuler==_renderEuler && coinMesh==_renderMesh)return;
            using (InstancesMarker.Auto())
            {
            Bounds meshBounds=coinMesh!=null?coinMesh.bounds:new Bounds(Vector3.zero,Vector3.one);
            new BuildPileInstances
            {
                Poses = Model.Poses, Sides=Model.SidePoses, Columns=Model.LayerColumns,
                SideStarts=Model.SideStarts,
                Starts = Model.ColumnLayerStarts, Counts=Model.LayerCounts, Bases = Model.LayerBases,
                Ceilings = Model.LayerCeilings, Rise = Model.PackedRise,
                Instances = _instances, Batches=_renderBatches, Size = gridSize, World=world,
                WorldRotation=transform.rotation, MeshRotation=Quaternion.Euler(meshEuler),
                Scale = coinScale, MeshCenter = meshBounds.center, MeshExtents = meshBounds.extents
            }.Schedule().Complete();
            _renderRevision=Model.PoseRevision;_renderTransform=world;_renderScale=coinScale;
            _renderEuler=meshEuler;_renderMesh=coinMesh;
            }
        }

        /// <summary>
        /// Runs every frame, including for presentation copies, and adds its cost to the figure
        /// from Update.
        /// </summary>
        void LateUpdate()
        {
            // Another component may have changed a pose after this volume's own update.
            // Reassert the current simulation state before any manual or Unity-owned
            // rendering of this frame.
            if(Model==null)return;
            _updateWatch.Restart();
            // Passes the frame time so poses advance even when Update ran no full tick.
            RefreshPendingChanges(Time.deltaTime);
            LastUpdateMilliseconds+=(float)_updateWatch.Elapsed.TotalMilliseconds;
            if(!ManualRendering)Draw(null);
        }

        /// <summary>
        /// Draws the ending rain, then issues one instanced call per batch range with that batch's
        /// bounds for culling. A null camera renders in all cameras.
        /// </summary>
        public void Draw(Camera camera)
        {
            if (coinMesh == null || coinMaterial == null || Model == null) return;
            using (DrawMarker.Auto())
            {
            DrawEndingRain(camera);
            RenderedInstances=0;RenderedBatches=0;
            NativeArray<PileRenderInstance> rendered=_instances.AsArray();
            for(int batch=0;batch<_renderBatches.Length;batch++)
            {
                PileRenderBatch range=_renderBatches[batch];
                var parameters=new RenderParams(coinMaterial){worldBounds=range.Bounds,camera=camera,shadowCastingMode=ShadowCastingMode.Off,receiveShadows=true,layer=gameObject.layer};
                Graphics.RenderMeshInstanced(parameters,coinMesh,0,rendered,range.Count,range.Start);
                RenderedInstances+=range.Count;RenderedBatches++;
            }
            }
        }

        void OnDestroy() => Shutdown();
        /// <summary>
        /// Each native container is disposed only if created, so this can run more than once or
        /// before Initialize. Revisions and caches are reset so the next Initialize rebuilds
        /// everything from scratch.
        /// </summary>
        public void Shutdown()
        {
            Model?.Dispose();
            Model = null;
            if (_collisionMesh != null)
                Object.DestroyImmediate(_collisionMesh);
            if (_instances.IsCreated) _instances.Dispose();
            if (_renderBatches.IsCreated) _renderBatches.Dispose();
            if (_pickedCoin.IsCreated) _pickedCoin.Dispose();
            if(_nearbyExposed.IsCreated)_nearbyExposed.Dispose();
            _staticColliders.Clear();_pickupBlockers.Clear();_exposedSearchCursor=0;LastExposedVisibilityChecks=0;
            if (_surfaceTriangles.IsCreated) _surfaceTriangles.Dispose();
            if (_collisionVertices.IsCreated) _collisionVertices.Dispose();
            if (_triangleCoverage.IsCreated) _triangleCoverage.Dispose();
            _renderRevision=-1;_renderMesh=null;_endingFraction=-1;_endingRainCount=0;
            _accumulator = 0;
            _nextCollision = 0;
            _collisionRevision = -1;
        }
    }
}
