using UnityEngine;

namespace GoldDigger.Mine
{
    /// <summary>One detail coin as the culling shader reads it (_Source, _Near, _Far, _MineInstances).</summary>
    public struct MineRenderInstance
    {
        public Vector3 position;
        public Quaternion rotation;
        public float scale;

        public MineRenderInstance(MineCoinPose pose, float scale)
        {
            position = pose.Position; rotation = pose.Rotation; this.scale = scale;
        }
    }
}
