// Stand-in for UnityEngine.Animator and AnimationClip: clips made without curves animate nothing; animator state is kept.
namespace UnityEngine
{
    public class Animator : Behaviour { }

    public sealed class AnimationClip : Object
    {
        public float length => 0f;
        public bool legacy { get; set; }
        public void SampleAnimation(GameObject go, float time) { }
    }
}
