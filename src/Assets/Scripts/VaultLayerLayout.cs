/*
 * Returns a new array of six ascending vault layer heights each call.
 */
namespace GoldDigger
{
    public static class VaultLayerLayout
    {
        public static float[] CreateHeights()
        {
            return new float[] { .4f, 16.5f, 26.5f, 33.4f, 38.4f, 42.6f };
        }
    }
}
