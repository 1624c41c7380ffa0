using UnityEngine;

namespace GoldDigger
{
    // One instanced draw of the pile: a run of at most 1023 render instances and their world bounds.
    public struct PileRenderBatch
    {
        public int Start, Count;
        public Bounds Bounds;
    }
}
