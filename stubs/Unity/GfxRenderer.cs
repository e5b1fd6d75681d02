// Stand-in for UnityEngine (engine): renderer components and MeshFilter; nothing is drawn, settings and materials are kept.
#nullable disable
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View, TransformZ }

    public class Renderer : Component
    {
        Material[] mats = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        /// <summary>
        /// Always false in this stub; Unity reports true once a renderer has been combined by
        /// static batching.
        /// </summary>
        public bool isPartOfStaticBatch => false;
        public Transform probeAnchor { get; set; }
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }

        /// <summary>World-space box around the local bounds, placed by BoundsSpace.</summary>
        public Bounds bounds
        {
            // Renderers with no LocalBounds override, such as the line and particle renderers,
            // give a zero-size box at their transform's position here, whereas Unity sizes their
            // bounds to the geometry they draw.
            get
            {
                Bounds local = LocalBounds(); Transform t = BoundsSpace();
                if (t == null) return local;
                Vector3 c = local.center, e = local.extents; Bounds world = new Bounds(t.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++) world.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return world;
            }
        }
        protected virtual Bounds LocalBounds() => default;
        protected virtual Transform BoundsSpace() => transform;
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds LocalBounds() { var f = gameObject ? gameObject.GetComponent<MeshFilter>() : null; return f && f.sharedMesh ? f.sharedMesh.bounds : default; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Bounds? local;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get => local ?? (sharedMesh ? sharedMesh.bounds : default); set => local = value; }
        protected override Bounds LocalBounds() => localBounds;
        protected override Transform BoundsSpace() => rootBone ? rootBone : transform;

        /// <summary>Skins the shared mesh with the bones' current poses into the renderer's local space.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (!sharedMesh) return;
            Vector3[] v = sharedMesh.vertices; BoneWeight[] w = sharedMesh.boneWeights; Matrix4x4[] bind = sharedMesh.bindposes;
            if (w.Length == v.Length && bones.Length > 0)
            {
                var skin = new Matrix4x4[bones.Length];
                Matrix4x4 toLocal = transform.worldToLocalMatrix;
                for (int b = 0; b < bones.Length; b++) skin[b] = bones[b] && b < bind.Length ? toLocal * bones[b].localToWorldMatrix * bind[b] : Matrix4x4.identity;
                Vector3 P(int b, float weight, Vector3 p) => weight > 0 && b < skin.Length ? skin[b].MultiplyPoint3x4(p) * weight : Vector3.zero;
                for (int i = 0; i < v.Length; i++)
                    v[i] = P(w[i].boneIndex0, w[i].weight0, v[i]) + P(w[i].boneIndex1, w[i].weight1, v[i]) + P(w[i].boneIndex2, w[i].weight2, v[i]) + P(w[i].boneIndex3, w[i].weight3, v[i]);
            }
            // Normals are copied from the shared mesh unskinned and blend shapes are not applied,
            // whereas Unity's BakeMesh bakes both into the result.
            mesh.vertices = v; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.colors = sharedMesh.colors;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int s = 0; s < sharedMesh.subMeshCount; s++) mesh.SetIndices(sharedMesh.GetIndices(s), sharedMesh.GetTopology(s), s, false);
            mesh.RecalculateBounds();
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public void SetPosition(int index, Vector3 position) { points = (Vector3[])points.Clone(); points[index] = position; } // copy: clones must not share
    }

    public class ParticleSystemRenderer : Renderer { }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        LOD[] lods = Array.Empty<LOD>();
        public LOD[] GetLODs() => (LOD[])lods.Clone();
        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
    }
}
