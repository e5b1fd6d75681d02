// Stand-in for UnityEngine (engine): Mesh geometry kept in memory, bone weights, index and vertex layout types.
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>Geometry in CPU arrays; always readable (nothing here uploads and frees it).</summary>
    public class Mesh : Object
    {
        Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
        Vector4[] tans = Array.Empty<Vector4>();
        Vector2[] uvs = Array.Empty<Vector2>();
        Color[] cols = Array.Empty<Color>();
        BoneWeight[] weights = Array.Empty<BoneWeight>();
        Matrix4x4[] binds = Array.Empty<Matrix4x4>();
        // Replaced, never changed in place, so a memberwise copy (Object.Instantiate) shares nothing mutable.
        (int[] Indices, MeshTopology Topology)[] subs = { (Array.Empty<int>(), MeshTopology.Triangles) };
        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
        public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
        public Vector4[] tangents { get => Copy(tans); set => tans = Copy(value); }
        public Vector2[] uv { get => Copy(uvs); set => uvs = Copy(value); }
        public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
        public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        /// <summary>
        /// Always 0 here, unlike Unity, which reports the blend shapes the mesh holds.
        /// </summary>
        public int blendShapeCount => 0;
        public int subMeshCount
        {
            get => subs.Length;
            set { int old = subs.Length; Array.Resize(ref subs, value); for (int i = old; i < value; i++) subs[i] = (Array.Empty<int>(), MeshTopology.Triangles); }
        }
        public int[] triangles
        {
            get => subs.Where(s => s.Topology == MeshTopology.Triangles).SelectMany(s => s.Indices).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void SetVertices(List<Vector3> v) => verts = v.ToArray();
        public void SetTriangles(int[] t, int submesh) => SetIndices(t, MeshTopology.Triangles, submesh, true);
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (indices.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Mesh index out of the vertex range");
            if (submesh >= subs.Length) subMeshCount = submesh + 1;
            subs = Copy(subs); subs[submesh] = (Copy(indices), topology);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => subs[submesh].Topology == MeshTopology.Triangles ? Copy(subs[submesh].Indices) : Array.Empty<int>();
        public int[] GetIndices(int submesh) => Copy(subs[submesh].Indices);
        public MeshTopology GetTopology(int submesh) => subs[submesh].Topology;
        public SubMeshDescriptor GetSubMesh(int submesh) => new SubMeshDescriptor
        {
            indexStart = subs.Take(submesh).Sum(s => s.Indices.Length), indexCount = subs[submesh].Indices.Length, topology = subs[submesh].Topology,
        };

        public void Clear()
        {
            verts = norms = Array.Empty<Vector3>(); tans = Array.Empty<Vector4>(); uvs = Array.Empty<Vector2>(); cols = Array.Empty<Color>();
            weights = Array.Empty<BoneWeight>(); subs = new[] { (Array.Empty<int>(), MeshTopology.Triangles) }; bounds = default;
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing, so tangents stay as last set, unlike Unity, which computes them from the
        /// normals and uv.
        /// </summary>
        public void RecalculateTangents() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var (ind, top) in subs)
                if (top == MeshTopology.Triangles)
                    for (int i = 0; i + 2 < ind.Length; i += 3)
                    {
                        Vector3 f = Vector3.Cross(verts[ind[i + 1]] - verts[ind[i]], verts[ind[i + 2]] - verts[ind[i]]);
                        n[ind[i]] += f; n[ind[i + 1]] += f; n[ind[i + 2]] += f;
                    }
            norms = n.Select(v => v.normalized).ToArray();
        }

        // GPU-side layout queries. Meshes here never leave the CPU, so these report no GPU streams.
        public bool HasVertexAttribute(VertexAttribute attr) => false;
        public int GetVertexAttributeStream(VertexAttribute attr) => -1;
        public int GetVertexAttributeDimension(VertexAttribute attr) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attr) => -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) => VertexAttributeFormat.Float32;
        public int GetVertexBufferStride(int stream) => 0;
        /// <summary>
        /// Each call gives a new empty handle rather than the mesh's GPU buffer as in Unity, so
        /// reading it back fills nothing.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int stream) => new GraphicsBuffer();
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer();
    }

    /// <summary>A GPU buffer handle; holds no data in this stand-in.</summary>
    public class GraphicsBuffer : IDisposable
    {
        public int count { get; }
        public int stride { get; }
        public void GetData(Array data) { }
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }
}
