using System;
using UnityEngine;

namespace RE4Company;

/// <summary>One static UI quad per case occupant; vertex positions are the only per-frame update.</summary>
public sealed class InventoryImage : IDisposable
{
    private readonly RectTransform root;
    private readonly Mesh quad;
    private readonly CanvasRenderer renderer;
    private readonly Material material;
    private readonly CaseItem item;
    private readonly CaseArtworkEntry? framing;
    private readonly Texture? fallback;
    private readonly float fallbackAspect;
    private readonly Vector2[] baseUv;
    private Texture? current;
    private TMPro.TextMeshProUGUI? placeholder;

    public InventoryImage(Transform parent, CaseItem item, bool shop = false)
    {
        this.item = item;
        // Only case items get catalogue framing. Native items are always sized by aspect.
        framing = item.IsNative ? null : CaseArtwork.Get(item.Kind);
        root = UiArt.Rect("Inventory image: " + item.Kind, parent, 0, 0, 1, 1);
        root.anchorMin = root.anchorMax = new Vector2(0,1); root.pivot = Vector2.zero; root.anchoredPosition = Vector2.zero;
        // Native items use their in-game icon. Case items use their named sprite, or the treasure
        // sprite.
        Sprite? sprite = item.IsNative ? NativeInventory.Resolve(item.NativeId)?.itemProperties.itemIcon :
            UiArt.Item(item.Kind) is { } name ? UiArt.Sprite(name) :
            item.Kind == "Treasure" ? UiArt.Sprite("treasure") : null;
        int weapon = Array.FindIndex(WeaponSpec.All, w => w.Name == item.Kind);
        // A shop storefront owns its authentic weapon photography located by catalogue key.
        if (shop && weapon >= 0 && UiArt.Sprite("shop_previews/" + WeaponSpec.All[weapon].Icon) is { } pack) sprite = pack;
        fallback = sprite?.texture; fallbackAspect = sprite != null ? sprite.rect.width / sprite.rect.height : 1;
        if (sprite == null)
        {
            // A vital item must never vanish because an atlas is unavailable. Its exact name remains legible.
            placeholder = UiArt.Text(parent, ItemNames.Display(item.Kind), 0, 0, 100, 40, 12, null);
            placeholder.enableWordWrapping = true; placeholder.alignment = TMPro.TextAlignmentOptions.Center;
            var r = placeholder.rectTransform; r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
        }
        // UVs select the sprite's rectangle within its atlas texture. The corner order (top-left,
        // top-right, bottom-right, bottom-left) must match the vertex order and triangles. Without
        // a sprite the whole texture is used.
        baseUv = sprite != null ? new[] { new Vector2(sprite.rect.xMin / sprite.texture.width, sprite.rect.yMax / sprite.texture.height),
            new Vector2(sprite.rect.xMax / sprite.texture.width, sprite.rect.yMax / sprite.texture.height),
            new Vector2(sprite.rect.xMax / sprite.texture.width, sprite.rect.yMin / sprite.texture.height),
            new Vector2(sprite.rect.xMin / sprite.texture.width, sprite.rect.yMin / sprite.texture.height) }
            : new[] { Vector2.up, Vector2.one, Vector2.right, Vector2.zero };
        // Each image owns its material and mesh. Dispose destroys them, since destroying the
        // GameObject alone does not.
        material = new Material(Shader.Find("UI/Default"));
        renderer = root.gameObject.AddComponent<CanvasRenderer>();
        renderer.materialCount = 1; renderer.SetMaterial(material, 0);
        quad = new Mesh { name = "Static inventory image quad", vertices = new Vector3[4], uv = baseUv, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        Refresh();
    }

    private void Refresh()
    {
        // Native items prefer the wiki texture and fall back to the sprite. The placeholder shows
        // only when neither exists, and alpha 0 hides the empty quad.
        Texture? texture = item.IsNative ? WikiIcons.Get(item.Kind, true) : fallback;
        if (texture is null) texture = fallback;
        if (placeholder != null) placeholder.enabled = texture == null;
        renderer.SetAlpha(texture != null ? 1 : 0);
        // Texture and UVs are reassigned only when the texture actually changes.
        if (texture == current) return;
        current = texture; material.mainTexture = texture; renderer.SetTexture(texture);
        // Wiki textures are whole images, so they take full-range UVs. The fallback keeps its
        // atlas rectangle.
        quad.uv = texture == fallback ? baseUv : new[] { Vector2.up, Vector2.one, Vector2.right, Vector2.zero };
    }

    public void DrawCase(CaseItem item, int caseWidth, int caseHeight, Vector2 origin)
    {
        Refresh();
        var (w, h) = item.Size;
        float aspect = current == fallback ? fallbackAspect : current != null ? (float)current.width/current.height : 1;
        if (item.Rotated) aspect = 1 / aspect;
        // The wiki adds transparent margins, so native gems get a larger visible icon than framed weapons, herbs and treasure.
        // Native art has wiki-specific transparent margins and is not necessarily the framed catalogue ratio.
        float cell = item.IsNative ? 0.098f : 0.09f;
        // The width is limited by either the slot width or the slot height times aspect. For a 2x1
        // slot with aspect 3: min(0.18, 0.27) gives 0.18 wide and 0.06 high.
        float fitted = Mathf.Min(w * cell, h * cell * aspect);
        float fittedHeight = fitted / aspect;
        // Uniformly scale whole-frame padding while preserving authentic transparent slot width and height.
        if (framing != null)
        {
            (fitted, fittedHeight) = InventoryLayout.FramedImage(framing.width, framing.height, framing.pixelsPerCell, framing.padding, w, h, item.Rotated);
        }
        // One cell is 0.1 world units, x is centred on the case and y grows downward. For example,
        // X 2 and width 2 in a 10-wide case give x (2+1-5)*0.1 = -0.2.
        var position = new Vector3((item.X + w*.5f - caseWidth*.5f) * 0.1f, -(item.Y + h*.5f) * 0.1f, -0.025f);
        var center = CaseModel.CenteredCell(item.X, item.Y, caseWidth, caseHeight, origin);
        var corners = new[] { new Vector3(-fitted*.5f, fittedHeight*.5f, 0), new Vector3(fitted*.5f, fittedHeight*.5f, 0), new Vector3(fitted*.5f, -fittedHeight*.5f, 0), new Vector3(-fitted*.5f, -fittedHeight*.5f, 0) };
        // Corners are projected, then made relative to the item's projected cell so the quad sits
        // under root.
        for (int i = 0; i < 4; i++) corners[i] = CaseModel.CenteredProject(position + corners[i], caseWidth, caseHeight, origin) - center;
        quad.vertices = corners;
        var uv = current == fallback ? baseUv : new[] { Vector2.up, Vector2.one, Vector2.right, Vector2.zero };
        // Shifting the UV ring by one corner turns the picture 90 degrees to match a rotated
        // footprint.
        quad.uv = item.Rotated ? new[] { uv[3], uv[0], uv[1], uv[2] } : uv;
        quad.RecalculateBounds();
        renderer.SetMesh(quad);
    }

    public void DrawPreview(float width, float height, float angle)
    {
        Refresh();
        float aspect = current == fallback ? fallbackAspect : current != null ? (float)current.width/current.height : 1;
        // Keeps an 8% margin. For width 100, height 50 and aspect 1 the size is 46, inset by 27
        // and 2.
        float fitted = Mathf.Min(width, height*aspect) * .92f;
        float fittedHeight = fitted / aspect;
        float x = (width-fitted) * .5f, y = -(height-fittedHeight) * .5f;
        quad.vertices = new[] { new Vector3(x,y,0), new Vector3(x+fitted,y,0), new Vector3(x+fitted,y-fittedHeight,0), new Vector3(x,y-fittedHeight,0) };
        quad.RecalculateBounds(); renderer.SetMesh(quad);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(quad); UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(root.gameObject);
        // The placeholder is parented to parent, not root, so it must be destroyed separately.
        if (placeholder != null) UnityEngine.Object.Destroy(placeholder.gameObject);
    }
}

/// <summary>Pure inventory UI math kept independent of Unity controls.</summary>
public static class InventoryLayout
{
    /// <summary>
    /// Stroke widths keep a floor of 0.65. At 1 pixel per unit the result is 1.25; at 4 it clamps
    /// up to 0.65.
    /// </summary>
    public static float GridStroke(float pixelsPerUnit) => Math.Max(0.65f, 1.25f / Math.Max(0.01f, pixelsPerUnit));
    public static (float x, float y) Project(float x, float y, int width, int height)
    {
        // RE4 cells are 0.1 world units. Keep the whole case layout inside a fixed 430x230 canvas.
        float scale = Math.Min(430 / (width * 0.1f + 0.16f), 230 / (height * 0.1f + 0.16f));
        // Adding height*0.05, half the case height in world units, moves y from the case top to
        // its centre before scaling. The +25 pixels is applied after scaling.
        return (x*scale, (y + height*.05f)*scale + 25);
    }

    // Each authentic case picture carries padding on all four sides. Size the whole transparent frame because the
    // vanilla camera may compress an expanded slot; keep the full item silhouette and align the slot's authentic corner.
    public static (float width, float height) FramedImage(int sourceWidth, int sourceHeight, int pixelsPerCell, int padding, int slotWidth, int slotHeight, bool rotated)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0 || pixelsPerCell <= 0) throw new ArgumentOutOfRangeException();
        int availableWidth = rotated ? slotHeight : slotWidth;
        int availableHeight = rotated ? slotWidth : slotHeight;
        // For a 200x100 picture in a 2x1 slot the scale is 0.01 on both axes, so the size is
        // exactly the slot times 0.1. Padding 10 at 100 pixels per cell adds an overscan of 0.2
        // cells, giving 0.22 by 0.12.
        float scale = Math.Min(availableWidth / (float)sourceWidth, availableHeight / (float)sourceHeight);
        float overscan = 2f * padding / pixelsPerCell;
        float width = (sourceWidth * scale + overscan) * .1f, height = (sourceHeight * scale + overscan) * .1f;
        // Width and height are computed for the unrotated picture and swapped for a rotated slot.
        return rotated ? (height, width) : (width, height);
    }
}
