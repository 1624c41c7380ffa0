// Stand-in for IMGUI's event loop: the engine hands it each frame's OnGUI behaviours.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class GUIUtility
    {
        internal static void EngineReset() { }

        internal static void EngineGui(IList<MonoBehaviour> behaviours, Action<MonoBehaviour> onGui)
        {
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                foreach (MonoBehaviour b in behaviours) if (b.isActiveAndEnabled) onGui(b);
            }
        }
    }
}
