using System;

namespace GoldDigger.Mine
{
    /// <summary>A Mine cart's saved state, matched to the scene cart by its stable id.</summary>
    [Serializable] public sealed class MineCartSave
    {
        public string stableId;
        public bool active;
    }
}
