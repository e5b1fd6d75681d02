using UnityEngine;

namespace RE4Company
{
    // The Default flashlight is yellow whether it is unowned or an active lease.
    // Because the immutable adapter always names that same game item, carriage
    // status is the complete distinction. This path is CPU/UI-only and never
    // replaces the mesh's shared yellow Standard material.
    internal static class FlashlightSilhouette
    {
        /// <summary>
        /// Single-entry cache of one source icon and its gray copy. A different icon destroys the
        /// previous pair first.
        /// </summary>
        static Sprite source, silhouette;
        static Texture2D texture;

        internal static Sprite Get(Sprite icon)
        {
            // After a failure silhouette is null, so the same icon returns itself without retrying
            // the conversion.
            if (source == icon) return silhouette ?? icon;
            Clear();
            var full = icon.texture;
            var target = RenderTexture.GetTemporary(full.width, full.height, 0,
                RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            try
            {
                // Going through a RenderTexture lets ReadPixels work even when the icon texture is
                // not CPU-readable.
                Graphics.Blit(full, target);
                RenderTexture.active = target;
                var rect = icon.textureRect;
                texture = new Texture2D((int)rect.width, (int)rect.height,
                    TextureFormat.RGBA32, false);
                // Reads only the sprite's own rect, since the icon may sit inside a larger atlas.
                texture.ReadPixels(rect, 0, 0);
                var pixels = texture.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The weights sum to 256, so the shift divides exactly. White stays 255
                    // because (255*256)>>8 = 255.
                    var c = pixels[i];
                    // Luma, not an average: preserve perceived brightness.
                    byte v = (byte)((c.r * 54 + c.g * 183 + c.b * 19) >> 8);
                    pixels[i] = new Color32(v, v, v, c.a);
                }
                texture.SetPixels32(pixels);
                // Passing true frees the CPU copy. The pixels cannot be read back after this.
                texture.Apply(false, true);
                silhouette = Sprite.Create(texture, new Rect(0, 0, texture.width,
                    texture.height), new Vector2(0.5f, 0.5f));
                source = icon;
                return silhouette;
            }
            catch (System.Exception ex)
            {
                Clear();
                source = icon;
                Plugin.Log("Default flashlight grayscale unavailable: " + ex.Message);
                return icon;
            }
            finally
            {
                // Runs on success and failure alike, so the active target is restored and the
                // temporary is never leaked.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        internal static void Clear()
        {
            if (silhouette != null) Object.Destroy(silhouette);
            if (texture != null) Object.Destroy(texture);
            silhouette = null; source = null; texture = null;
        }
    }
}
