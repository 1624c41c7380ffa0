// Stand-in for UnityEngine.InputSystem.UI: the game imports the namespace but calls nothing in it; InputSystemUIInputModule keeps it in being.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}
