namespace GoldDigger
{
    // One tool's heavy-strike and lightning-chain strength, as GameProgressManager works it out for tools and the stats panel.
    public struct PickupEffectStats
    {
        public float HeavyRadius, HeavyRecovery;
        public int HeavyCoins;
        public float ChainRadius, ChainRange, ChainRecovery;
        public int ChainCoins, ChainJumps, ChainForks;
    }
}
