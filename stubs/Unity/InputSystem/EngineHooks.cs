// Stand-in for the Input System's player-loop update: the engine calls these at reset and at the start of every frame.
namespace UnityEngine.InputSystem
{
    public static partial class InputSystem
    {
        internal static void EngineReset() => Reset();
        internal static void EngineUpdate() => Update();
    }
}
