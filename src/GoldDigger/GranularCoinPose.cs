using Unity.Mathematics;

namespace GoldDigger
{
    // One pile coin as drawn or handed out: its id (-1 for an empty slot), local position and rotation.
    public struct GranularCoinPose
    {
        public int Id;
        public float3 Position;
        public quaternion Rotation;
    }
}
