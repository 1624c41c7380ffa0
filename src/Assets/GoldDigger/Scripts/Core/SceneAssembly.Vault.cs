using UnityEngine;

namespace GoldDigger
{
    public static partial class SceneAssembly
    {
        // The GoldBunker scene: GameSceneController and everything it takes.
        private static void Vault()
        {
        }
    }
}
