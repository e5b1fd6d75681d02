/*
 * Carries native player, mesh and ship-save data over to a separately built rig and its supporting
 * code. NativeMeshData copies vertex positions, first UV set and per-submesh triangle lists, using
 * the mesh API when the mesh is readable and decoding the raw GPU vertex and index buffers when it
 * is not. NativePoseBridge keeps one cached Binding per Re4Rig that pairs native bones with rig
 * bones by name; each pose call copies rotations through NativePoseMath, moves the rig into place,
 * solves the legs and runs arm retargets. The Harmony patch around
 * StartOfRound.LoadShipGrabbableItems feeds NativeShipMap, which links saved ship slots to spawned
 * objects.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using GameNetcodeStuff;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Netcode;
using TMPro;
using ResidentEvil.API;

namespace RE4Company
{
    /// <summary>
    /// Holds a CPU copy of a mesh's geometry; Positions and UV always have one entry per vertex,
    /// and Parts holds one index array per submesh.
    /// </summary>
    public sealed class NativeMeshData
    {
        public Vector3[] Positions = Array.Empty<Vector3>();
        public Vector2[] UV = Array.Empty<Vector2>();
        public int[][] Parts = Array.Empty<int[]>();

        /// <summary>
        /// Non-readable meshes are decoded from the graphics buffers, so attribute layout,
        /// per-stream stride and index width all have to be read from the mesh rather than assumed.
        /// </summary>
        public static NativeMeshData Read(Mesh mesh)
        {
            var data = new NativeMeshData();
            if (mesh.isReadable)
            {
                data.Positions = mesh.vertices;
                data.UV = mesh.uv;
                data.Parts = new int[mesh.subMeshCount][];
                for (int part = 0; part < data.Parts.Length; part++) data.Parts[part] = mesh.GetTriangles(part);
                return data;
            }
            int count = mesh.vertexCount;
            // Rejects empty meshes and meshes over one million vertices before any buffer is
            // allocated, which keeps count-based array sizes bounded.
            if (count < 1 || count > 1_000_000) throw new InvalidOperationException("Invalid native item mesh size");
            // Caches each vertex stream's bytes by stream index, so attributes sharing a stream
            // cause only one GPU read.
            var streams = new Dictionary<int, byte[]>();
            byte[] Stream(VertexAttribute attribute)
            {
                int stream = mesh.GetVertexAttributeStream(attribute);
                if (streams.TryGetValue(stream, out byte[] found)) return found;
                using var buffer = mesh.GetVertexBuffer(stream);
                // Buffer size is vertex count times the stream stride; checked makes an
                // overflowing size throw instead of wrapping.
                byte[] bytes = new byte[checked(count * mesh.GetVertexBufferStride(stream))];
                buffer.GetData(bytes);
                streams.Add(stream, bytes);
                return bytes;
            }
            float[] Attribute(VertexAttribute attribute)
            {
                // A missing attribute yields an empty array, which callers use to tell "absent"
                // apart from "present".
                if (!mesh.HasVertexAttribute(attribute)) return Array.Empty<float>();
                byte[] stream = Stream(attribute);
                int dimensions = mesh.GetVertexAttributeDimension(attribute);
                int stride = mesh.GetVertexBufferStride(mesh.GetVertexAttributeStream(attribute));
                int offset = mesh.GetVertexAttributeOffset(attribute);
                VertexAttributeFormat format = mesh.GetVertexAttributeFormat(attribute);
                // Byte width of one component: 4 for 32-bit formats, 2 for 16-bit formats,
                // otherwise 1. Any format not covered by the switch below still throws there.
                int bytesPerValue = format == VertexAttributeFormat.Float32 || format == VertexAttributeFormat.UInt32 || format == VertexAttributeFormat.SInt32 ? 4 : format == VertexAttributeFormat.Float16 || format == VertexAttributeFormat.UNorm16 || format == VertexAttributeFormat.SNorm16 || format == VertexAttributeFormat.UInt16 || format == VertexAttributeFormat.SInt16 ? 2 : 1;
                var values = new float[count * dimensions];
                for (int vertex = 0; vertex < count; vertex++)
                {
                    for (int axis = 0; axis < dimensions; axis++)
                    {
                        // Interleaved layout: for example, with stride 32, offset 12 and Float32,
                        // vertex 2 axis 1 is read at 2*32+12+1*4 = 80.
                        int address = vertex * stride + offset + axis * bytesPerValue;
                        values[vertex * dimensions + axis] = format switch
                        {
                            VertexAttributeFormat.Float32 => BitConverter.ToSingle(stream, address),
                            VertexAttributeFormat.Float16 => Half(BitConverter.ToUInt16(stream, address)),
                            VertexAttributeFormat.UNorm8 => stream[address] / 255f,
                            VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)stream[address] / 127f),
                            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(stream, address) / 65535f,
                            VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(stream, address) / 32767f),
                            VertexAttributeFormat.UInt8 => stream[address],
                            VertexAttributeFormat.SInt8 => (sbyte)stream[address],
                            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(stream, address),
                            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(stream, address),
                            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(stream, address),
                            VertexAttributeFormat.SInt32 => BitConverter.ToInt32(stream, address),
                            _ => throw new InvalidOperationException("Unsupported native mesh vertex format"),
                        };
                    }
                }
                return values;
            }
            float[] position = Attribute(VertexAttribute.Position);
            int positionDimension = mesh.GetVertexAttributeDimension(VertexAttribute.Position);
            data.Positions = new Vector3[count];
            // A two-component position gets z = 0, so 2D vertex data still produces valid
            // Vector3s.
            for (int vertex = 0; vertex < count; vertex++) data.Positions[vertex] = new Vector3(position[vertex * positionDimension], position[vertex * positionDimension + 1], positionDimension > 2 ? position[vertex * positionDimension + 2] : 0f);
            float[] uv = Attribute(VertexAttribute.TexCoord0);
            // When there is no TexCoord0, the dimension stays 0 and every UV keeps its default
            // (0,0).
            int uvDimension = uv.Length == 0 ? 0 : mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0);
            data.UV = new Vector2[count];
            if (uvDimension > 0) for (int vertex = 0; vertex < count; vertex++) data.UV[vertex] = new Vector2(uv[vertex * uvDimension], uvDimension > 1 ? uv[vertex * uvDimension + 1] : 0f);
            var indices = mesh.GetIndexBuffer();
            try
            {
                // Index width follows the mesh's index format: 4 bytes for 32-bit indices,
                // otherwise 2.
                int indexBytes = mesh.indexFormat == IndexFormat.UInt32 ? 4 : 2;
                var indexData = new byte[checked(indices.count * indices.stride)];
                indices.GetData(indexData);
                data.Parts = new int[mesh.subMeshCount][];
                for (int part = 0; part < data.Parts.Length; part++)
                {
                    SubMeshDescriptor sub = mesh.GetSubMesh(part);
                    // Submeshes that are not triangle lists get an empty index array, so Parts
                    // stays aligned with submesh numbers.
                    if (sub.topology != MeshTopology.Triangles) { data.Parts[part] = Array.Empty<int>(); continue; }
                    var result = new int[sub.indexCount];
                    for (int i = 0; i < result.Length; i++)
                    {
                        int address = checked((sub.indexStart + i) * indexBytes);
                        // Each stored index is relative to the submesh, so baseVertex is added;
                        // for example, a raw 5 with baseVertex 100 gives vertex 100+5 = 105.
                        result[i] = checked((int)(indexBytes == 4 ? BitConverter.ToUInt32(indexData, address) : BitConverter.ToUInt16(indexData, address)) + sub.baseVertex);
                        // Any index that lands outside 0..count-1 aborts the whole read rather
                        // than returning triangles that point past Positions.
                        if (result[i] < 0 || result[i] >= count) throw new InvalidOperationException("Native mesh index outside vertex buffer");
                    }
                    data.Parts[part] = result;
                }
                return data;
            }
            finally { indices?.Dispose(); }
        }

        /// <summary>
        /// Decodes an IEEE 754 half-precision value: 0x3C00 has exponent 15 and fraction 0, giving
        /// 1 * 2^0 = 1.0, while 0xC000 gives -2.0.
        /// </summary>
        public static float Half(ushort bits)
        {
            int sign = (bits & 0x8000) == 0 ? 1 : -1;
            int exponent = (bits >> 10) & 0x1F;
            int fraction = bits & 0x3FF;
            // Exponent 0 is the subnormal range with no implicit leading 1; for example, fraction
            // 1 gives 2^-24.
            if (exponent == 0) return (float)(sign * fraction * Math.Pow(2, -24));
            // Exponent 31 encodes infinity when the fraction is zero and NaN otherwise.
            if (exponent == 31) return fraction == 0 ? sign * float.PositiveInfinity : float.NaN;
            return (float)(sign * (1 + fraction / 1024d) * Math.Pow(2, exponent - 15));
        }
    }

    /// <summary>
    /// Decides whether an item's icon is specific to it or is the icon most scrap definitions
    /// share.
    /// </summary>
    public static class NativePickupIcons
    {
        private static Sprite sharedIcon;
        private static AllItemsList source;

        /// <summary>
        /// Returns false for null items or a missing icon. It also returns false when no icon is
        /// shared by two or more scrap definitions, since sharedIcon then stays null.
        /// </summary>
        public static bool HasDistinctIcon(GrabbableObject item)
        {
            if (item == null || item.itemProperties == null || item.itemProperties.itemIcon == null) return false;
            AllItemsList current = StartOfRound.Instance?.allItemsList;
            // The cached shared icon is recomputed whenever StartOfRound's item list object
            // changes. It is also recomputed on every call while no shared icon has been found.
            if (current != source || sharedIcon == null)
            {
                source = current;
                // Groups scrap definitions by icon and takes the icon used by the most
                // definitions, counting only icons used more than once.
                sharedIcon = current == null ? null : current.itemsList
                    .Where(i => i != null && i.isScrap && i.itemIcon != null)
                    .GroupBy(i => i.itemIcon)
                    .Where(g => g.Count() > 1)
                    .OrderByDescending(g => g.Count())
                    .Select(g => g.Key)
                    .FirstOrDefault();
                if (sharedIcon != null) Plugin.Log($"Default native scrap icon excluded from first-pickup previews: {sharedIcon.name}.");
            }
            return sharedIcon != null && item.itemProperties.itemIcon != sharedIcon;
        }
    }

    internal static class NativePoseBridge
    {
        /// <summary>
        /// One binding per rig; an entry is rebuilt when the player or the first-person flag
        /// differs, and it is dropped only through Forget or Clear.
        /// </summary>
        private static readonly Dictionary<Re4Rig, Binding> bindings = new Dictionary<Re4Rig, Binding>();
        internal static readonly (int Id, string[] Names)[] BoneNames = NativeBoneNames.All;

        /// <summary>
        /// Links one native bone to one rig bone, with both rest rotations stored relative to their
        /// own root rotation at bind time.
        /// </summary>
        private sealed class Pair
        {
            public Transform Native;
            public Transform Merc;
            public Quaternion NativeRest;
            public Quaternion MercRest;
            public int Id;
        }

        private sealed class Binding
        {
            public PlayerControllerB Player;
            public bool FirstPerson;
            public Vector3 HipOffset;
            /// <summary>
            /// Built lazily on the first ApplyPose for this binding and then reused until the
            /// binding is replaced.
            /// </summary>
            public List<NativeArmRetarget> Arms;
            public readonly List<Pair> Pairs = new List<Pair>();
            /// <summary>
            /// Native bone transforms keyed by bone id, taken from the bound pairs.
            /// </summary>
            public Dictionary<int, Transform> Sources = new Dictionary<int, Transform>();
            public Transform[] SourceBones = Array.Empty<Transform>();
        }

        /// <summary>
        /// Rebuilds the bone's world transform at bind time as the renderer's localToWorld times
        /// the inverse bind pose. Falls back to the bone's current rotation when the bone is not in
        /// skin.bones or has no bind pose.
        /// </summary>
        internal static Quaternion Rest(SkinnedMeshRenderer skin, Transform bone)
        {
            int index = Array.IndexOf(skin.bones, bone);
            Matrix4x4[] bind = skin.sharedMesh.bindposes;
            return index >= 0 && index < bind.Length ? (skin.transform.localToWorldMatrix * bind[index].inverse).rotation : bone.rotation;
        }

        /// <summary>
        /// Same bind-pose reconstruction as Rest, but returns the bone's rest world position.
        /// </summary>
        internal static Vector3 RestPosition(SkinnedMeshRenderer skin, Transform bone)
        {
            int index = Array.IndexOf(skin.bones, bone);
            Matrix4x4[] bind = skin.sharedMesh.bindposes;
            return index >= 0 && index < bind.Length ? (skin.transform.localToWorldMatrix * bind[index].inverse).MultiplyPoint3x4(Vector3.zero) : bone.position;
        }

        /// <summary>
        /// Works out how far the rig's hips must shift along its rest up axis so both bodies stand
        /// at the same hip height. Returns zero if ids 0, 18 to 20 or 22 to 24 are missing on
        /// either side.
        /// </summary>
        internal static Vector3 HipOffset(SkinnedMeshRenderer native, SkinnedMeshRenderer merc, Re4Rig rig, Dictionary<int, Transform> sources)
        {
            if (!sources.TryGetValue(0, out var nativeHips) || !sources.TryGetValue(20, out var nativeLeft) || !sources.TryGetValue(24, out var nativeRight) || rig.Bone(0) == null || rig.Bone(20) == null || rig.Bone(24) == null) return Vector3.zero;
            float liveLegLength = 0f, restLegLength = 0f;
            // Sums the two segments of each leg chain (18-19-20 and 22-23-24), both live and at
            // rest, so the native rest height can be scaled by the current leg stretch.
            foreach (int[] limb in new[] { new[] { 18, 19, 20 }, new[] { 22, 23, 24 } })
            {
                for (int i = 0; i < 2; i++)
                {
                    if (!sources.ContainsKey(limb[i]) || !sources.ContainsKey(limb[i + 1])) return Vector3.zero;
                    liveLegLength += Vector3.Distance(sources[limb[i]].position, sources[limb[i + 1]].position);
                    restLegLength += Vector3.Distance(RestPosition(native, sources[limb[i]]), RestPosition(native, sources[limb[i + 1]]));
                }
            }
            // Native hip height is the rest distance from id 0 to the midpoint of ids 20 and 24,
            // scaled by live/rest leg length. For example, 0.8 * (1.1/1.0) = 0.88; tiny rest
            // lengths use a factor of 1.
            float nativeDrop = Vector3.Distance(RestPosition(native, nativeHips), (RestPosition(native, nativeLeft) + RestPosition(native, nativeRight)) * .5f) * (restLegLength > .0001f ? liveLegLength / restLegLength : 1f);
            float mercDrop = Vector3.Distance(RestPosition(merc, rig.Bone(0)), (RestPosition(merc, rig.Bone(20)) + RestPosition(merc, rig.Bone(24))) * .5f);
            // The difference is clamped to ±0.5 and expressed in the rig hips' rest frame. For
            // example, mercDrop 0.95 against nativeDrop 0.88 gives a 0.07 shift along up.
            return Quaternion.Inverse(Rest(merc, rig.Bone(0))) * Vector3.up * Mathf.Clamp(mercDrop - nativeDrop, -.5f, .5f);
        }

        /// <summary>
        /// With no rig renderer that has a mesh, this returns a binding with no pairs, so later
        /// pose calls do nothing to bones.
        /// </summary>
        private static Binding Bind(PlayerControllerB p, Re4Rig rig, bool firstPerson)
        {
            var result = new Binding { Player = p, FirstPerson = firstPerson };
            var native = p.thisPlayerModel;
            var merc = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(s => s.sharedMesh != null);
            if (merc == null) return result;
            foreach (var entry in BoneNames)
            {
                // In first person, ids 7 to 17 are looked up on the arms-only model when it
                // exists; every other id comes from the full body model.
                var source = firstPerson && entry.Id >= 7 && entry.Id < 18 && p.thisPlayerModelArms != null ? p.thisPlayerModelArms : native;
                var nativeBone = source.bones.FirstOrDefault(t => t != null && entry.Names.Contains(t.name));
                var mercBone = rig.Bone(entry.Id);
                if (nativeBone == null || mercBone == null) continue;
                // Rest rotations are stored relative to the native animator rotation and the rig
                // rotation. This lets NativePoseMath compare poses after either root has turned.
                result.Pairs.Add(new Pair { Id = entry.Id, Native = nativeBone, Merc = mercBone, NativeRest = Quaternion.Inverse(p.playerBodyAnimator.transform.rotation) * Rest(source, nativeBone), MercRest = Quaternion.Inverse(rig.transform.rotation) * Rest(merc, mercBone) });
            }
            // ToDictionary requires each id to appear at most once among the pairs, otherwise it
            // throws.
            var sources = result.Pairs.ToDictionary(g => g.Id, k => k.Native);
            result.HipOffset = HipOffset(native, merc, rig, sources);
            result.Sources = sources;
            result.SourceBones = firstPerson && p.thisPlayerModelArms != null ? p.thisPlayerModelArms.bones : native.bones;
            return result;
        }

        public static void Apply(PlayerControllerB p, Re4Rig rig, InteractionPolicy state, bool firstPerson = false)
        {
            // No pose is copied when the policy turns off the upper pose, during ladder climbing
            // or ladder trigger animations, or when an Equipment interaction holds a KeyItem.
            if (!state.UpperPose || p.isClimbingLadder || (p.currentTriggerInAnimationWith != null && p.currentTriggerInAnimationWith.isLadder) || (state.Kind == NativeInteractionKind.Equipment && p.currentlyHeldObjectServer is KeyItem)) return;
            ApplyPose(p, rig, state.FullPose, firstPerson);
        }

        /// <summary>
        /// Returns true only when every one of ids 7, 8, 10, 13, 14 and 16 was bound and two arm
        /// retargets exist. A missing arms mesh returns false before anything is rebound.
        /// </summary>
        internal static bool TryFirstPerson(PlayerControllerB player, Re4Rig rig)
        {
            var arms = player.thisPlayerModelArms;
            if (arms == null || arms.sharedMesh == null) return false;
            if (!bindings.TryGetValue(rig, out var state) || state.Player != player || !state.FirstPerson) bindings[rig] = state = Bind(player, rig, true);
            if ((new[] { 7, 8, 10, 13, 14, 16 }).Any(id => !state.Sources.ContainsKey(id))) return false;
            ApplyPose(player, rig, false, true);
            return state.Arms?.Count == 2;
        }

        private static void ApplyPose(PlayerControllerB p, Re4Rig rig, bool fullPose, bool firstPerson)
        {
            if (!bindings.TryGetValue(rig, out var state) || state.Player != p || state.FirstPerson != firstPerson) bindings[rig] = state = Bind(p, rig, firstPerson);
            // In full-pose mode the rig is also turned to face opposite the player body, matching
            // the 180° flip used in NativePoseMath.
            rig.ResetBindPose(!fullPose);
            if (fullPose) rig.transform.rotation = p.thisPlayerBody.rotation * Quaternion.Euler(0, 180, 0);
            var nativeRoot = p.playerBodyAnimator.transform.rotation;
            foreach (var pair in state.Pairs)
            {
                // Partial pose copies only ids 7 to 17 and leaves the other rig bones as
                // ResetBindPose left them.
                if (!fullPose && !(pair.Id >= 7 && pair.Id < 18)) continue;
                // Rotations are set before any position correction, because the rig bone positions
                // read below depend on them.
                pair.Merc.rotation = NativePoseMath.Rotation(nativeRoot, rig.transform.rotation, pair.Native.rotation, pair.NativeRest, pair.MercRest);
            }
            if (firstPerson)
            {
                var left = state.Pairs.FirstOrDefault(x => x.Id == 7);
                var right = state.Pairs.FirstOrDefault(x => x.Id == 13);
                // Shifts the rig so the midpoint of rig bones 7 and 13 matches the midpoint of the
                // native ones.
                if (left != null && right != null) rig.transform.position += (left.Native.position + right.Native.position - left.Merc.position - right.Merc.position) * .5f;
            }
            else if (fullPose)
            {
                var hips = state.Pairs.FirstOrDefault(x => x.Id == 0);
                // Moves the rig so its hips land on the native hips plus HipOffset, turned by the
                // rig hips' current rotation.
                if (hips != null) rig.transform.position += hips.Native.position + hips.Merc.rotation * state.HipOffset - hips.Merc.position;
            }
            // Keep native-adapted feet planted while the rest of the legs follow live foot/knee targets.
            if (fullPose && !firstPerson) foreach (bool right in new[] { true, false })
            {
                int thigh = right ? 18 : 22, knee = right ? 19 : 23, foot = right ? 20 : 24;
                var target = state.Pairs.FirstOrDefault(x => x.Id == foot);
                var pole = state.Pairs.FirstOrDefault(x => x.Id == knee);
                var a = rig.Bone(thigh); var b = rig.Bone(knee); var f = rig.Bone(foot);
                if (target != null && pole != null && a != null && b != null && f != null)
                {
                    // SolveLimb runs with the foot and knee pair as target and pole; the foot
                    // rotation from the rotation pass is saved here and written back afterwards.
                    var locked = f.rotation;
                    Re4Rig.SolveLimb(a, b, f, target.Native.position, pole.Native.position);
                    f.rotation = locked;
                }
            }
            // The arm retargets bind against the bone sources of this binding and run last, after
            // rotations, rig placement and leg solving.
            if (state.Arms == null) state.Arms = NativeArmRetarget.Bind(rig, state.Sources, state.SourceBones);
            foreach (var arm in state.Arms) arm.Apply();
        }

        /// <summary>
        /// Dropping a binding makes the next pose call rebind from scratch.
        /// </summary>
        public static void Forget(Re4Rig rig) { bindings.Remove(rig); }
        public static void Clear() { bindings.Clear(); }
    }

    internal static class NativePoseMath
    {
        /// <summary>
        /// Removes the native root and rest from the evaluated rotation, then turns the remainder
        /// 180° about Y and reapplies it on the rig root and rest. If evaluated equals nativeRoot *
        /// nativeRest, the delta is identity and the result is exactly mercRoot * mercRest.
        /// </summary>
        public static Quaternion Rotation(Quaternion nativeRoot, Quaternion mercRoot, Quaternion evaluated, Quaternion nativeRest, Quaternion mercRest)
        {
            var flip = Quaternion.Euler(0, 180, 0);
            var local = Quaternion.Inverse(nativeRoot) * evaluated * Quaternion.Inverse(nativeRest);
            return mercRoot * flip * local * Quaternion.Inverse(flip) * mercRest;
        }
    }

    /// <summary>
    /// Maps saved ship slots to the objects spawned for them during the last ship load, and is
    /// valid only while the same StartOfRound instance is active.
    /// </summary>
    public static class NativeShipMap
    {
        private static GrabbableObject[] items = Array.Empty<GrabbableObject>();
        private static StartOfRound round;
        public static bool Ready => round != null && round == StartOfRound.Instance;
        public static void Clear() { round = null; items = Array.Empty<GrabbableObject>(); }
        /// <summary>
        /// Returns null when the map is not ready or the index is out of range.
        /// </summary>
        public static GrabbableObject At(int index) { return Ready && index >= 0 && index < items.Length ? items[index] : null; }

        /// <summary>
        /// Matches each spawned object to a saved slot by definition index, a position within 0.01
        /// units, and scrap value and save data where the save holds them. Each slot is used at
        /// most once.
        /// </summary>
        public static Dictionary<ulong, int> ReadSaveIndices(string file)
        {
            var result = new Dictionary<ulong, int>();
            // Without both the id and position arrays there is nothing to match, so the result is
            // empty.
            if (!ES3.KeyExists("shipGrabbableItemIDs", file) || !ES3.KeyExists("shipGrabbableItemPos", file)) return result;
            int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
            Vector3[] positions = ES3.Load<Vector3[]>("shipGrabbableItemPos", file);
            var used = new HashSet<int>();
            int[] scrap = ES3.Load<int[]>("shipScrapValues", file, Array.Empty<int>());
            int[] saved = ES3.Load<int[]>("shipItemSaveData", file, Array.Empty<int>());
            var definitions = StartOfRound.Instance.allItemsList.itemsList;
            // The scrap-value and save-data arrays hold entries only for qualifying definitions,
            // so running counters map slots to them. For example, ids [scrap, tool, scrap] give
            // scrap indices [0, -1, 1].
            int[] scrapIndex = new int[ids.Length], dataIndex = new int[ids.Length];
            int s = 0, d = 0;
            for (int i = 0; i < ids.Length; i++)
            {
                scrapIndex[i] = dataIndex[i] = -1;
                if (ids[i] >= 0 && ids[i] < definitions.Count)
                {
                    if (definitions[ids[i]].isScrap) scrapIndex[i] = s++;
                    if (definitions[ids[i]].saveItemVariable) dataIndex[i] = d++;
                }
            }
            foreach (var item in Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned))
            {
                int def = definitions.IndexOf(item.itemProperties);
                for (int i = 0; i < ids.Length && i < positions.Length; i++)
                {
                    // The squared distance below 0.0001 means a gap under 0.01. Slots already
                    // claimed are skipped, so two identical items on one spot take separate slots.
                    if (used.Contains(i) || ids[i] != def || (positions[i] - item.transform.position).sqrMagnitude >= .0001f) continue;
                    // If the save has fewer scrap values or save entries than the counters expect,
                    // that check is skipped rather than failing the match.
                    if (scrapIndex[i] >= 0 && scrapIndex[i] < scrap.Length && scrap[scrapIndex[i]] != item.scrapValue) continue;
                    if (dataIndex[i] >= 0 && dataIndex[i] < saved.Length && saved[dataIndex[i]] != item.GetItemDataToSave()) continue;
                    used.Add(i); result[item.NetworkObjectId] = i; break;
                }
            }
            return result;
        }

        /// <summary>
        /// Clears any previous map before rebuilding. Only the host collects objects; on other
        /// peers the map stays empty but still reports Ready.
        /// </summary>
        public static void Complete(StartOfRound source, HashSet<int> before)
        {
            round = source; items = Array.Empty<GrabbableObject>();
            if (!source.IsHost) return;
            // New objects are those whose instance id was not in the snapshot taken before the
            // load. At treats position i in this NetworkObjectId order as saved slot i.
            var created = Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned && !before.Contains(g.GetInstanceID())).OrderBy(g => g.NetworkObjectId).ToArray();
            var file = GameNetworkManager.Instance.currentSaveFileName;
            int expected = ES3.KeyExists("shipGrabbableItemIDs", file) ? ES3.Load<int[]>("shipGrabbableItemIDs", file).Length : 0;
            // The direct index map is kept only when the number of new objects equals the saved
            // slot count; otherwise At always returns null.
            if (expected == created.Length) items = created;
            else Plugin.Log("Native ship object count differs from saved array; Merc restore will use validated definition/position matches.");
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "LoadShipGrabbableItems")]
    internal static class NativeShipInventoryMap
    {
        /// <summary>
        /// Snapshots the instance ids of all current grabbable objects before the load runs;
        /// Harmony passes this set to the postfix as __state.
        /// </summary>
        [HarmonyPrefix] static void Before(out HashSet<int> __state) { __state = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Select(g => g.GetInstanceID()).ToHashSet(); }
        [HarmonyPostfix] static void After(StartOfRound __instance, HashSet<int> __state) { NativeShipMap.Complete(__instance, __state); }
    }
}
