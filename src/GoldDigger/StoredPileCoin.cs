using Unity.Entities;

namespace GoldDigger
{
    // One coin id in a pile column's buffer, bottom to top.
    public struct StoredPileCoin : IBufferElementData
    {
        public int Id;
    }
}
