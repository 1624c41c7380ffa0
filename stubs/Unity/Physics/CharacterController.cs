// Stand-in for UnityEngine.CharacterController and CollisionFlags: an upright capsule that Move slides against the other solid colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        /// <summary>
        /// Step offset, slope limit, radius, height and skin width are fixed at Unity's defaults
        /// here, while Unity's CharacterController exposes each as a settable property.
        /// </summary>
        const float StepOffset = .3f, SlopeLimit = 45f;
        readonly float _radius = .5f, _height = 2f, _skinWidth = .08f;

        public bool isGrounded { get; private set; }
        public Vector3 center { get; set; }

        // As PhysX's controller does: a rise (with the step offset when walking on ground), the sideways slide, then the fall,
        // which takes the step offset back (landing on a ledge's edge too steep to stand on, the move is made again without it).
        // Contacts in the slide set Sides; in the rise and fall, Below or Above by the push.
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live)
            {
                Debug.LogWarning("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            Vector3 start = transform.position, side = new Vector3(motion.x, 0f, motion.z), pos = start;
            Bounds zone = ShapeBounds();
            zone.Expand((motion.magnitude + StepOffset) * 2f + .1f);
            List<Collider> others = Physics.Solids(zone, c => c.transform.IsChildOf(transform));
            var flags = CollisionFlags.None;
            for (float lift = isGrounded && side != Vector3.zero ? StepOffset : 0f; ; lift = 0f)
            {
                pos = start;
                flags = CollisionFlags.None;
                Slide(ref pos, Vector3.up * (Mathf.Max(motion.y, 0f) + lift), others, ref flags, motion.y > 0f);
                float lifted = Mathf.Clamp(pos.y - start.y - Mathf.Max(motion.y, 0f), 0f, lift);
                Slide(ref pos, side, others, ref flags, true);
                if (!Slide(ref pos, Vector3.up * (Mathf.Min(motion.y, 0f) - lifted), others, ref flags, true) || lift == 0f) break;
            }
            // No OnControllerColliderHit message is sent for the contacts found, which Unity's
            // Move does.
            transform.position = pos;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        bool Slide(ref Vector3 pos, Vector3 move, List<Collider> others, ref CollisionFlags flags, bool report)
        {
            bool steep = false;
            Segment(pos, _skinWidth, out _, out _, out float r);
            int steps = Mathf.Clamp(Mathf.CeilToInt(move.magnitude / (r * .25f)), 1, 256);
            float walkable = Mathf.Cos(SlopeLimit * Mathf.Deg2Rad);
            Vector3 step = move / steps;
            for (int i = 0; i < steps; i++)
            {
                pos += step;
                for (int pass = 0, pushed = 1; pass < 4 && pushed > 0; pass++)
                {
                    pushed = 0;
                    foreach (Collider other in others)
                    {
                        Segment(pos, _skinWidth, out Vector3 a, out Vector3 b, out r);
                        if (!other.Penetrate(a, b, r, out Vector3 n, out float depth, out _) || depth < 1e-5f) continue;
                        pos += move.y < 0f && n.y >= walkable ? Vector3.up * (depth / n.y) : n * depth;
                        steep |= n.y > .05f && n.y < walkable;
                        pushed++;
                        if (report) flags |= move.y == 0f || Mathf.Abs(n.y) <= .05f ? CollisionFlags.Sides : n.y > 0f ? CollisionFlags.Below : CollisionFlags.Above;
                        Vector3 wall = move.y == 0f && n.y > 0f && n.y < walkable ? new Vector3(n.x, 0f, n.z).normalized : n;
                        float into = Vector3.Dot(step, wall);
                        if (into < 0f) step -= wall * into;
                    }
                }
            }
            return steep;
        }

        void Segment(Vector3 position, float skin, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 scale = Abs(transform.lossyScale);
            r = _radius * Mathf.Max(scale.x, scale.z);
            Vector3 half = Vector3.up * Mathf.Max(_height * .5f * scale.y - r, 0f);
            r += skin;
            position += Vector3.Scale(center, transform.lossyScale);
            a = position - half; b = position + half;
        }

        private protected override void Capsule(out Vector3 a, out Vector3 b, out float r) => Segment(transform.position, 0f, out a, out b, out r);
        private protected override Bounds ShapeBounds() { Segment(transform.position, _skinWidth, out Vector3 a, out Vector3 b, out float r); return Shapes.CapsuleBounds(a, b, r); }
    }
}
