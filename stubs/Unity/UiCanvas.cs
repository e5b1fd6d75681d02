// Stand-in for UnityEngine (engine UI core): Canvas, CanvasGroup, CanvasRenderer, RectTransform, RectTransformUtility.
#nullable disable
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>
    /// RaiseWillRenderCanvases is the only path that fits overlay canvases and rebuilds dirty
    /// graphics here. Unity does both on its own every frame.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        /// <summary>Raised by the host before UI is drawn; after the handlers, overlay canvases fit the screen and dirty graphics rebuild.</summary>
        public static event WillRenderCanvases willRenderCanvases;
        public static void RaiseWillRenderCanvases() { willRenderCanvases?.Invoke(); foreach (var c in FindObjectsOfType<Canvas>()) Fit(c); Graphic.RebuildDirty(); }

        float factor = 1;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>A root canvas with an enabled CanvasScaler takes the scaler's factor.</summary>
        public float scaleFactor
        {
            get { var s = GetComponent<CanvasScaler>(); return s != null && s.enabled && isRootCanvas ? s.Factor(factor) : factor; }
            set => factor = value;
        }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas { get { var c = this; while (!c.isRootCanvas) c = c.transform.parent.GetComponentInParent<Canvas>(); return c; } }

        /// <summary>Screen-space overlay roots sit at the screen centre, scaled by scaleFactor, so world = screen pixels.</summary>
        internal static void Fit(Component c)
        {
            var root = c.GetComponentInParent<Canvas>()?.rootCanvas;
            if (root == null || root.renderMode != RenderMode.ScreenSpaceOverlay) return;
            float s = root.scaleFactor;
            root.transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            root.transform.localScale = new Vector3(s, s, s);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        Material[] materials = new Material[0];
        float alpha = 1;
        public Texture texture { get; private set; }
        public Mesh mesh { get; private set; }
        public int materialCount { get => materials.Length; set => System.Array.Resize(ref materials, value); }
        public void SetMaterial(Material material, int index) { if (index >= materials.Length) materialCount = index + 1; materials[index] = material; }
        public Material GetMaterial(int index) => index < materials.Length ? materials[index] : null;
        public void SetTexture(Texture t) => texture = t;
        public void SetMesh(Mesh m) => mesh = m;
        public void SetAlpha(float a) => alpha = a;
        public float GetAlpha() => alpha;
    }

    public sealed class RectTransform : Transform
    {
        Vector2 min = new(.5f, .5f), max = new(.5f, .5f), piv = new(.5f, .5f), size = new(100, 100);
        // Anchors and pivot keep anchoredPosition, as in the engine; the position itself lives in localPosition.
        public Vector2 anchorMin { get => min; set { var a = anchoredPosition; min = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => max; set { var a = anchoredPosition; max = value; anchoredPosition = a; } }
        public Vector2 pivot { get => piv; set { var a = anchoredPosition; piv = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - Reference();
            set { var r = Reference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(size, piv);
            set { var top = offsetMax; size = top - value; anchoredPosition = value + Vector2.Scale(size, piv); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(size, Vector2.one - piv);
            set { var low = offsetMin; size = value - low; anchoredPosition = low + Vector2.Scale(size, piv); }
        }
        /// <summary>Local rectangle around the pivot; size = parent size × anchor span + sizeDelta (a root canvas covers the screen).</summary>
        public Rect rect
        {
            get
            {
                var canvas = GetComponent<Canvas>();
                Vector2 s = canvas != null && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace
                    ? new Vector2(Screen.width, Screen.height) / canvas.scaleFactor
                    : Vector2.Scale(ParentRect().size, max - min) + size;
                return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y);
            }
        }
        Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 Reference() { var p = ParentRect(); return p.position + Vector2.Scale(p.size, min + Vector2.Scale(max - min, piv)); }
    }

    public static class RectTransformUtility
    {
        // Only overlay canvases are modelled: their world space is screen pixels, so the camera is unused.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Canvas.Fit(rect);
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0));
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p) && rect.rect.Contains(p);
        /// <summary>
        /// The camera is always ignored, and x and y are passed through unchanged. Unity returns
        /// the point's x and y as is only for a null camera; with a camera it projects the point.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
    }
}
