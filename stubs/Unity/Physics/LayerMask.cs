// Stand-in for UnityEngine.LayerMask: a bit mask of layers, interchangeable with int.
namespace UnityEngine
{
    public struct LayerMask
    {
        int _mask;

        public int value { get => _mask; set => _mask = value; }

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
    }
}
