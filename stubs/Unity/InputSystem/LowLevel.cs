// Stand-in for UnityEngine.InputSystem.LowLevel: update state, event pointers and the onEvent listener; the event pump is not yet modelled.
using System;

namespace UnityEngine.InputSystem.LowLevel
{
    [Flags] public enum InputUpdateType { None = 0, Dynamic = 1 << 0 }

    public static class InputState
    {
        public static double currentTime => throw new NotImplementedException();
        public static InputUpdateType currentUpdateType { get; internal set; }
    }

    public struct StateEvent { }
    public struct DeltaStateEvent { }

    public struct InputEventPtr
    {
        public bool IsA<TOtherEvent>() where TOtherEvent : struct => throw new NotImplementedException();
    }

    public struct InputEventListener
    {
        internal static Action<InputEventPtr, InputDevice> Callbacks;
        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback) { Callbacks += callback; return default; }
        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback) { Callbacks -= callback; return default; }
    }
}
