// Stand-in for UnityEngine.UI (the uGUI package): the Canvas scaler settings the game sets.
namespace UnityEngine.UI
{
    public class CanvasScaler : Object
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
    }
}
