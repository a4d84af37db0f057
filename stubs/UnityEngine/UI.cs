// Stand-in for Unity's UI parts that the travel screen builds (RectTransform, CanvasGroup,
// CanvasRenderer, Image, RawImage, AspectRatioFitter). They hold their settings; nothing is laid
// out or drawn.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>
    /// Has no members, unlike Unity's CanvasGroup, which has alpha, interactable and
    /// blocksRaycasts.
    /// </summary>
    public sealed class CanvasGroup : Component
    {
    }

    public sealed class CanvasRenderer : Component
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
    }

    public sealed class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>
    /// Only stores its settings; Unity's fitter resizes its RectTransform.
    /// </summary>
    public sealed class AspectRatioFitter : Component
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }
}
