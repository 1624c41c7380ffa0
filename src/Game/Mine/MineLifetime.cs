/*
 * Destroys a Unity object in the way the current mode allows, skipping null.
 */
using UnityEngine;

namespace GoldDigger.Mine
{
    internal static class MineLifetime
    {
        internal static void Release(Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }
    }
}
