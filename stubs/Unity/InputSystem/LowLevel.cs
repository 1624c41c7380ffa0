// Stand-in for UnityEngine.InputSystem.LowLevel: update state, state events (a device's whole state after one change) and the onEvent listener.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    [Flags] public enum InputUpdateType { None = 0, Dynamic = 1 << 0 }

    public static class InputState
    {
        public static double currentTime => Time.realtimeSinceStartupAsDouble;
        public static InputUpdateType currentUpdateType { get; internal set; }
    }

    public struct StateEvent { }
    public struct DeltaStateEvent { }

    internal sealed class InputEventData
    {
        internal InputDevice Device;
        internal float[] State;
        internal bool Handled;
    }

    public struct InputEventPtr
    {
        internal InputEventPtr(InputEventData data) { Data = data; }
        internal readonly InputEventData Data;
        /// <summary>
        /// Every event reads as a StateEvent here and never as a DeltaStateEvent; Unity answers by
        /// the event's actual type.
        /// </summary>
        public bool IsA<TOtherEvent>() where TOtherEvent : struct => Data != null && typeof(TOtherEvent) == typeof(StateEvent);
    }

    public struct InputEventListener
    {
        internal static Action<InputEventPtr, InputDevice> Callbacks;
        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback) { Callbacks += callback; return default; }
        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback) { Callbacks -= callback; return default; }
    }
}
