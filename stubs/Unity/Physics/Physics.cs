// Stand-in for UnityEngine.Physics, PhysicsScene, RaycastHit and QueryTriggerInteraction: ray and sphere queries over the live colliders.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Ray and sphere queries scan every collider the engine finds, skip disabled, masked-out or
    /// unwanted trigger colliders, prune by bounds grown by the sphere's diameter, then let each
    /// collider's own Cast report a hit, sorted nearest first.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>
        /// This is a constant here, whereas Unity's Physics.queriesHitTriggers is a settable
        /// property that defaults to true.
        /// </summary>
        const bool QueriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        /// <summary>
        /// Does nothing in this stub, while Unity applies pending transform changes to its physics
        /// engine.
        /// </summary>
        public static void SyncTransforms() { }

        // Every hit, nearest first, one per collider: enabled colliders on active objects in the layer mask, triggers as asked.
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            bool hitTriggers = triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && QueriesHitTriggers;
            var ray = new Ray(origin, d);
            foreach (Collider collider in UnityStandIn.Engine.Find<Collider>(false))
            {
                if (!collider.enabled || (layerMask & 1 << collider.gameObject.layer) == 0 || collider.isTrigger && !hitTriggers) continue;
                Bounds bounds = collider.bounds;
                bounds.Expand(radius * 2f + 1e-4f);
                if (!bounds.IntersectRay(ray, out float near) || near > maxDistance) continue;
                if (collider.Cast(origin, d, maxDistance, radius, out RaycastHit hit)) hits.Add(hit);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // The colliders a moving controller or body meets inside the zone: solid, enabled, active, simulated and not skipped.
        internal static List<Collider> Solids(Bounds zone, Func<Collider, bool> skip)
        {
            var found = new List<Collider>();
            foreach (Collider collider in UnityStandIn.Engine.Find<Collider>(false))
                if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody is not { detectCollisions: false } && !skip(collider) && collider.bounds.Intersects(zone))
                    found.Add(collider);
            return found;
        }
    }

    public struct PhysicsScene
    {
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Physics.Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), raycastHits);
        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = Physics.DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Physics.Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        static int Fill(List<RaycastHit> hits, RaycastHit[] into)
        {
            int count = Math.Min(hits.Count, into.Length);
            hits.CopyTo(0, into, 0, count);
            return count;
        }
    }

    public static class PhysicsSceneExtensions
    {
        public static PhysicsScene GetPhysicsScene(this Scene scene) => default;
    }
}
