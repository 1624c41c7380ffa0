// Stand-in for the UnityEngine.EventSystems namespace: the game imports it but calls nothing in it; EventSystem keeps the namespace in being.
namespace UnityEngine.EventSystems
{
    public class EventSystem : Object { }
}
