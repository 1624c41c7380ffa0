// Stand-in for UnityEngine.Rigidbody, Collision and ContactPoint: body state (moved by Physics.EngineFixedStep) and the report handed to OnCollisionEnter.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public struct ContactPoint
    {
        internal ContactPoint(Vector3 point) { this.point = point; }
        public Vector3 point { get; }
    }

    // relativeVelocity is the other body's velocity less this one's, so a body falling onto the floor sees it pointing up.
    public class Collision
    {
        readonly ContactPoint[] _contacts;

        internal Collision(Collider collider, Vector3 relativeVelocity, ContactPoint[] contacts)
        {
            this.collider = collider;
            this.relativeVelocity = relativeVelocity;
            _contacts = contacts;
        }

        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public int contactCount => _contacts.Length;
        public ContactPoint GetContact(int index) => _contacts[index];
    }
}
