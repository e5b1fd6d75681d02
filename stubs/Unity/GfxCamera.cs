// Stand-in for UnityEngine (engine): Camera with perspective projection maths, and Light settings.
#nullable disable

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        float? aspectSet; Matrix4x4? projectionSet;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        /// <summary>Width over height; follows the screen until set.</summary>
        public float aspect { get => aspectSet ?? (Screen.height > 0 ? (float)Screen.width / Screen.height : 1f); set => aspectSet = value; }
        /// <summary>Built from fieldOfView, aspect and clip planes unless one was set.</summary>
        public Matrix4x4 projectionMatrix { get => projectionSet ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => projectionSet = value; }
        public void ResetProjectionMatrix() => projectionSet = null;

        /// <summary>x, y in 0..1 across the view (mirrored behind the camera); z is the depth along the view direction.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            // Camera space looks down -z, as the engine's view matrix does.
            Vector3 v = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse.MultiplyPoint3x4(position);
            v.z = -v.z;
            Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            return new Vector3(clip.x / clip.w * .5f + .5f, clip.y / clip.w * .5f + .5f, -v.z);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
    }
}
