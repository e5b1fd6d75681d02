// Stand-in for UnityEngine.UI (engine UI): Graphic, MaskableGraphic, Image, RawImage, VertexHelper, CanvasScaler, GraphicRaycaster, RectMask2D.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly HashSet<Graphic> dirty = new();
        /// <summary>Runs after Canvas.willRenderCanvases: every dirty, active graphic rebuilds its mesh and material.</summary>
        internal static void RebuildDirty()
        {
            var list = dirty.ToArray(); dirty.Clear();
            foreach (var g in list) if (g != null && g.isActiveAndEnabled) g.Rebuild();
        }

        Color tint = Color.white;
        Material own;
        Mesh work;
        public virtual Color color { get => tint; set { tint = value; SetVerticesDirty(); } }
        /// <summary>
        /// With nothing assigned, the material stays null, so null reaches the CanvasRenderer.
        /// Unity returns the default UI material instead.
        /// </summary>
        public virtual Material material { get => own; set { own = value; SetMaterialDirty(); } }
        public virtual Material materialForRendering => material;
        /// <summary>
        /// A missing texture gives null throughout these stubs. Unity falls back to a shared white
        /// texture for Graphic, Image and RawImage.
        /// </summary>
        public virtual Texture mainTexture => null;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>();

        protected override void OnEnable() => SetAllDirty();
        public virtual void SetVerticesDirty() => dirty.Add(this);
        public virtual void SetMaterialDirty() => dirty.Add(this);
        public virtual void SetAllDirty() => dirty.Add(this);
        /// <summary>
        /// There is no pixel snapping. Unity rounds this rectangle to whole pixels on a
        /// pixel-perfect canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);

        public virtual void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            vh.FillMesh(work ??= new Mesh { name = "UI graphic" });
            canvasRenderer.SetMesh(work);
            UpdateMaterial();
        }
        protected virtual void UpdateMaterial()
        {
            var r = canvasRenderer; r.materialCount = 1; r.SetMaterial(materialForRendering, 0); r.SetTexture(mainTexture);
        }
        /// <summary>Default mesh: one quad over the rectangle in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.AddQuad(GetPixelAdjustedRect(), color);
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        Sprite art;
        float fill = 1;
        public Sprite sprite { get => art; set { art = value; SetAllDirty(); } }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get => fill; set { fill = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool preserveAspect { get; set; }
        public override Texture mainTexture => art != null ? art.texture : null;

        /// <summary>Horizontal and vertical fills shorten the quad; preserveAspect fits the sprite's aspect inside the rectangle.</summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            if (preserveAspect && art != null && art.rect.height > 0 && r.height > 0)
            {
                float aspect = art.rect.width / art.rect.height, w = Math.Min(r.width, r.height * aspect), h = w / aspect;
                r = new Rect(r.center.x - w / 2, r.center.y - h / 2, w, h);
            }
            if (type == Type.Filled && fillMethod == FillMethod.Horizontal) r.width *= fill;
            if (type == Type.Filled && fillMethod == FillMethod.Vertical) r.height *= fill;
            vh.AddQuad(r, color);
        }
    }

    public class RawImage : MaskableGraphic
    {
        Texture image;
        public Texture texture { get => image; set { image = value; SetMaterialDirty(); } }
        public override Texture mainTexture => image;
    }

    /// <summary>Vertex, colour, uv and index lists that a graphic fills and copies into a mesh.</summary>
    public class VertexHelper
    {
        readonly List<Vector3> positions = new();
        readonly List<Color> colors = new();
        readonly List<Vector2> uvs = new();
        readonly List<int> indices = new();
        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); colors.Clear(); uvs.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color color, Vector2 uv0) { positions.Add(position); colors.Add(color); uvs.Add(uv0); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        internal void AddQuad(Rect r, Color c)
        {
            int n = currentVertCount;
            AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0, 0)); AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0, 1));
            AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1, 1)); AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1, 0));
            AddTriangle(n, n + 1, n + 2); AddTriangle(n + 2, n + 3, n);
        }
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.vertices = positions.ToArray(); mesh.colors = colors.ToArray(); mesh.uv = uvs.ToArray(); mesh.triangles = indices.ToArray();
        }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }

        /// <summary>Scale for the current screen: Expand fits the reference inside, Shrink covers it, Match blends width and height logarithmically.</summary>
        internal float Factor(float constant)
        {
            // ConstantPixelSize and ConstantPhysicalSize both fall back to the canvas's own
            // factor. Unity uses the scaler's own scaleFactor for the first and the screen DPI for
            // the second.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0 || referenceResolution.y <= 0) return constant;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            if (w <= 0 || h <= 0) return constant;
            return screenMatchMode switch
            {
                ScreenMatchMode.Expand => Math.Min(w, h),
                ScreenMatchMode.Shrink => Math.Max(w, h),
                _ => MathF.Pow(2, MathF.Log2(w) + (MathF.Log2(h) - MathF.Log2(w)) * matchWidthOrHeight)
            };
        }
    }

    public class GraphicRaycaster : UIBehaviour
    {
        /// <summary>Appends this canvas's raycast-target graphics under the pointer, topmost (last drawn) first.</summary>
        public virtual void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.enabled) return;
            var graphics = GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                var g = graphics[i];
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                if (g.GetComponentsInParent<CanvasGroup>().Any(group => !group.blocksRaycasts)) continue;
                if (RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position))
                    resultAppendList.Add(new RaycastResult { gameObject = g.gameObject });
            }
        }
    }

    /// <summary>
    /// Empty here, so nothing is clipped. Unity masks child graphics to this rectangle.
    /// </summary>
    public class RectMask2D : UIBehaviour { }
}
