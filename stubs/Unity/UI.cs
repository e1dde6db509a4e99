// Part of a stand-in for Unity's engine (its uGUI package), written for IxraTia from what its code calls.
// It is not Unity. The UI is kept, never drawn.
namespace UnityEngine
{
    /// <summary>A transform with a 2D rectangle for UI.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    /// <summary>Holds UI elements; kept.</summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }
}

namespace UnityEngine.UI
{
    /// <summary>A UI element that can be drawn.</summary>
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    /// <summary>A coloured rectangle.</summary>
    public sealed class Image : Graphic { }

    /// <summary>UI text.</summary>
    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }
}
