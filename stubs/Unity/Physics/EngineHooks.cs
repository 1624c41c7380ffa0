// Stand-in for the physics step of Unity's player loop: the engine calls it after each FixedUpdate pass.
namespace UnityEngine
{
    public static partial class Physics
    {
        internal static void EngineReset() { }
        internal static void EngineFixedStep() { }
    }
}
