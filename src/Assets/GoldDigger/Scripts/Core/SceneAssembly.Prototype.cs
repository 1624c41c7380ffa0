using UnityEngine;

namespace GoldDigger
{
    public static partial class SceneAssembly
    {
        // The granular prototype scene: GranularPrototypeGame with its pile and landings.
        private static void Prototype()
        {
        }
    }
}
