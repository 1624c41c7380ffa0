// Stand-in for the physics step of Unity's player loop: after each FixedUpdate pass bodies fall, move, stop on colliders and report OnCollisionEnter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Physics
    {
        /// <summary>
        /// Fixed fall acceleration; Unity takes it from the settable Physics.gravity.
        /// </summary>
        static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        /// <summary>
        /// Used for every contact whatever the colliders' physics materials, where Unity combines
        /// the friction of the two materials.
        /// </summary>
        const float Friction = .6f;
        static HashSet<(Collider, Collider)> _touching = new HashSet<(Collider, Collider)>();
        static readonly Dictionary<Type, MethodInfo> Handlers = new Dictionary<Type, MethodInfo>();

        internal static void EngineReset() => _touching.Clear();

        // Each body is a capsule per own collider (see Collider.Proxy), moved in steps no longer than half its radius, pushed out
        // along the contact normal, losing the velocity into the contact and, by Unity's default friction 0.6, some along it.
        internal static void EngineFixedStep()
        {
            float dt = Time.fixedDeltaTime;
            var touching = new HashSet<(Collider, Collider)>();
            foreach (Rigidbody body in UnityStandIn.Engine.Find<Rigidbody>(false))
            {
                if (body.isKinematic || !body) continue;
                Transform t = body.transform;
                // Every non-kinematic body gets gravity here; Unity skips bodies whose useGravity
                // is off.
                body.linearVelocity += Gravity * dt;
                Vector3 spin = body.angularVelocity;
                if (spin != Vector3.zero) t.rotation = Quaternion.AngleAxis(spin.magnitude * dt * Mathf.Rad2Deg, spin.normalized) * t.rotation;
                Collider[] own = body.detectCollisions ? body.GetComponentsInChildren<Collider>().Where(c => c.Live && !c.isTrigger && c.attachedRigidbody == body).ToArray() : Array.Empty<Collider>();
                if (own.Length == 0) { t.position += body.linearVelocity * dt; continue; }
                Bounds zone = own[0].bounds;
                foreach (Collider c in own) zone.Encapsulate(c.bounds);
                zone.Expand(body.linearVelocity.magnitude * dt * 2f + .1f);
                List<Collider> others = Solids(zone, c => c.attachedRigidbody == body);
                float size = own.Min(c => { c.Proxy(out _, out _, out float r); return r; });
                int steps = Mathf.Clamp(Mathf.CeilToInt(body.linearVelocity.magnitude * dt / Mathf.Max(size * .5f, .005f)), 1, 64);
                for (int i = 0; i < steps && body; i++)
                {
                    t.position += body.linearVelocity * (dt / steps);
                    foreach (Collider mine in own)
                        foreach (Collider other in others)
                            if (body && mine.Live && other.Live) Touch(body, mine, other, touching);
                }
            }
            _touching = touching;
        }

        static void Touch(Rigidbody body, Collider mine, Collider other, HashSet<(Collider, Collider)> touching)
        {
            mine.Proxy(out Vector3 a, out Vector3 b, out float r);
            if (!other.Penetrate(a, b, r, out Vector3 n, out float depth, out Vector3 point)) return;
            // Only the moving body is pushed out and slowed; the other body's position and
            // velocity stay as they are whatever the masses, whereas Unity resolves both bodies.
            body.transform.position += n * depth;
            Vector3 v = body.linearVelocity, otherV = other.attachedRigidbody is { isKinematic: false } rb ? rb.linearVelocity : Vector3.zero, relative = v - otherV;
            float into = Vector3.Dot(relative, n);
            if (into < 0f)
            {
                Vector3 slip = relative - n * into;
                float speed = slip.magnitude, keep = speed > 0f ? Mathf.Max(0f, speed + Friction * into) / speed : 0f;
                body.linearVelocity = otherV + slip * keep;
                if (keep == 0f) body.angularVelocity = Vector3.zero;
            }
            bool known = _touching.Contains((mine, other)) || _touching.Contains((other, mine)) || touching.Contains((other, mine));
            if (!touching.Add((mine, other)) || known) return;
            var contacts = new[] { new ContactPoint(point) };
            Send(body.gameObject, new Collision(other, -relative, contacts));
            Send(other.attachedRigidbody is Rigidbody them ? them.gameObject : other.gameObject, new Collision(mine, relative, contacts));
        }

        // Unity sends collision messages to every MonoBehaviour of the object, enabled or not.
        static void Send(GameObject target, Collision collision)
        {
            if (!target) return;
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
            {
                if (!Handlers.TryGetValue(behaviour.GetType(), out MethodInfo method))
                {
                    // Only OnCollisionEnter(Collision) is looked for; Unity also calls a
                    // parameterless OnCollisionEnter and sends OnCollisionStay and
                    // OnCollisionExit, which this step never does.
                    for (Type type = behaviour.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                        method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                            .FirstOrDefault(m => m.Name == "OnCollisionEnter" && m.GetParameters() is { Length: 1 } p && p[0].ParameterType == typeof(Collision));
                    Handlers[behaviour.GetType()] = method;
                }
                try { method?.Invoke(behaviour, new object[] { collision }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
