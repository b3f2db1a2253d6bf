// Stand-in for Unity's UI layout (UnityEngine: Canvas, RectTransform, RectTransformUtility;
// UnityEngine.UI: CanvasScaler, Text, Image, RawImage, GraphicRaycaster). Each element's screen
// rectangle is computed from its anchors, pivot, offsets and the root canvas's scale.
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;

        internal float ScaleFactor
        {
            get
            {
                var scaler = GetComponent<UI.CanvasScaler>();
                // Only ScaleWithScreenSize changes the factor here, so ConstantPhysicalSize also
                // gives 1, whereas Unity's CanvasScaler scales that mode by the screen's DPI.
                if (scaler == null || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize)
                    return 1f;
                double logWidth = Math.Log(Engine.ScreenWidth / scaler.referenceResolution.x, 2);
                double logHeight = Math.Log(Engine.ScreenHeight / scaler.referenceResolution.y, 2);
                return (float)Math.Pow(2, logWidth + (logHeight - logWidth) * scaler.matchWidthOrHeight);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition = Vector2.zero;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        internal void CopyLayout(RectTransform other)
        {
            anchorMin = other.anchorMin;
            anchorMax = other.anchorMax;
            pivot = other.pivot;
            anchoredPosition = other.anchoredPosition;
            sizeDelta = other.sizeDelta;
        }

        // In canvas units, relative to the pivot.
        public Rect rect
        {
            get
            {
                var screen = ScreenRect();
                float scale = ScaleFactor();
                float width = screen.width / scale, height = screen.height / scale;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        // Screen pixels: bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = ScreenRect();
            corners[0] = new Vector3(r.x, r.y, 0f);
            corners[1] = new Vector3(r.x, r.y + r.height, 0f);
            corners[2] = new Vector3(r.x + r.width, r.y + r.height, 0f);
            corners[3] = new Vector3(r.x + r.width, r.y, 0f);
        }

        private Canvas RootCanvas()
        {
            Canvas root = null;
            for (Transform t = this; !(t is null); t = t.parent)
            {
                var canvas = t.GetComponent<Canvas>();
                if (canvas != null)
                    root = canvas;
            }
            return root;
        }

        internal float ScaleFactor() => RootCanvas()?.ScaleFactor ?? 1f;

        internal Rect ScreenRect()
        {
            var root = RootCanvas();
            // The rectangle ignores rotation, localScale and the canvas's renderMode, so
            // ScreenSpaceCamera and WorldSpace canvases are laid out like overlays; Unity places
            // those through their camera and transform.
            if (root == null || ReferenceEquals(root.transform, this) || !(parent is RectTransform parentRect))
                return new Rect(0f, 0f, Engine.ScreenWidth, Engine.ScreenHeight);
            var area = parentRect.ScreenRect();
            float scale = root.ScaleFactor;
            var anchorLow = new Vector2(area.x + area.width * anchorMin.x, area.y + area.height * anchorMin.y);
            var anchorHigh = new Vector2(area.x + area.width * anchorMax.x, area.y + area.height * anchorMax.y);
            var size = anchorHigh - anchorLow + sizeDelta * scale;
            var pivotPoint = new Vector2(
                anchorLow.x + (anchorHigh.x - anchorLow.x) * pivot.x,
                anchorLow.y + (anchorHigh.y - anchorLow.y) * pivot.y) + anchoredPosition * scale;
            return new Rect(pivotPoint.x - size.x * pivot.x, pivotPoint.y - size.y * pivot.y, size.x, size.y);
        }

        internal Vector2 ScreenPivot()
        {
            var r = ScreenRect();
            return new Vector2(r.x + r.width * pivot.x, r.y + r.height * pivot.y);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        // The camera is null for a ScreenSpaceOverlay canvas, whose world space is the screen.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.ScreenRect().Contains(screenPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and true is always returned, whereas Unity projects through
            // the camera for non-overlay canvases and returns false when the rectangle's plane
            // can't be reached.
            localPoint = (screenPoint - rect.ScreenPivot()) / rect.ScaleFactor();
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public ScaleMode uiScaleMode = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : Behaviour
    {
    }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment = TextAnchor.UpperLeft;
        public string text = string.Empty;
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow = VerticalWrapMode.Truncate;
    }
}
