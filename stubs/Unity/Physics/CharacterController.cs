// Stand-in for UnityEngine.CharacterController and CollisionFlags: an upright capsule moved by Move.
using System;

namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        readonly float _radius = .5f, _height = 2f, _skinWidth = .08f;

        public bool isGrounded { get; private set; }

        public CollisionFlags Move(Vector3 motion) => throw new NotImplementedException();

        private protected override Bounds ShapeBounds()
        {
            Vector3 scale = Abs(transform.lossyScale);
            float radius = _radius * Mathf.Max(scale.x, scale.z), half = Mathf.Max(_height * .5f * scale.y, radius);
            return new Bounds(transform.position, new Vector3(radius + _skinWidth, half + _skinWidth, radius + _skinWidth) * 2f);
        }
    }
}
