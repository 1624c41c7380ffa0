// Stand-in for UnityEngine.Font and TextMesh: fonts are named placeholders, 3D text is kept as state (nothing is drawn).
namespace UnityEngine
{
    public sealed class Font : Object { }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
    }
}
