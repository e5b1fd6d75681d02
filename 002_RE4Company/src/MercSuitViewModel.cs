/*
 * Builds first-person arm views for skinned renderers bound to a rig: each readable mesh is cloned
 * twice, keeping only triangles weighted to forearm bones or to hand bones, and the renderer's
 * shared mesh is swapped to one clone. Prepare caches the clone pair for each renderer, hides the
 * renderer with forceRenderingOff and moves it to the given layer. Show then hands each renderer
 * whose mesh matches the requested variant to a callback. FitGrip moves a rig's bones onto a
 * target limb pose and saves their local transforms, which RestoreGrip replays and clears; Dispose
 * destroys every cached clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RE4Company
{
    internal sealed class MercSuitViewModel : IDisposable
    {
        /// <summary>
        /// The two clones built by ExtractBones for each renderer; either can be null when the mesh
        /// is unreadable or no triangle qualifies. Entries are destroyed in Prepare once their
        /// renderer is gone, and in Dispose.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, (Mesh Arms, Mesh Hands)> skins =
            new Dictionary<SkinnedMeshRenderer, (Mesh, Mesh)>();
        /// <summary>
        /// Original local poses of bones moved by FitGrip, in save order, three per limb that
        /// passes the null checks; RestoreGrip replays and empties it.
        /// </summary>
        private readonly List<(Transform Bone, Vector3 Position, Quaternion Rotation)> adjusted =
            new List<(Transform, Vector3, Quaternion)>(6);
        /// <summary>
        /// Both bone sets are computed from the rig passed to the first Prepare call and are then
        /// reused for every later call.
        /// </summary>
        private HashSet<int> armBones;
        private HashSet<int> handBones;

        internal void Prepare(GameObject root, Re4Rig rig, int layer, Transform camera, bool handsOnly)
        {
            if (armBones == null) armBones = ForearmBones(rig);
            if (handBones == null) handBones = HandBones(rig);
            // Destroyed renderers compare equal to null through Unity's overloaded ==; the ToArray
            // snapshot lets their entries be removed while iterating.
            foreach (KeyValuePair<SkinnedMeshRenderer, (Mesh Arms, Mesh Hands)> dead in
                skins.Where(pair => pair.Key == null).ToArray())
            {
                DestroyMeshes(dead.Value);
                skins.Remove(dead.Key);
            }
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Clones are built only the first time a renderer is seen; later calls only choose
                // between the cached variants.
                if (!skins.TryGetValue(renderer, out var meshes))
                {
                    var skin = renderer.GetComponent<Re4Rig>();
                    // Only renderers whose Re4Rig is the given rig, or shares it through
                    // SharedRig, are taken over.
                    if (skin == null || (skin != rig && skin.SharedRig != rig)) continue;
                    Mesh source = renderer.sharedMesh;
                    HashSet<int> included = handBones;
                    // For these skins the hand set also takes id 9, on a copy so the shared
                    // handBones stays unchanged.
                    if (skin.name.StartsWith("verified_", StringComparison.Ordinal) &&
                        skin.name.Contains("_15_right"))
                        included = new HashSet<int>(handBones) { 9 };
                    meshes = (ExtractBones(source, skin.Ids, armBones), ExtractBones(source, skin.Ids, included));
                    skins.Add(renderer, meshes);
                    // Hidden from normal drawing (Show passes it to the callback instead),
                    // unshadowed, and kept updating off screen so its bounds do not cull it.
                    renderer.forceRenderingOff = true;
                    renderer.gameObject.layer = layer;
                    renderer.probeAnchor = camera;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    renderer.updateWhenOffscreen = true;
                }
                // A null clone leaves the renderer on whatever mesh it already has.
                Mesh desired = handsOnly ? meshes.Hands : meshes.Arms;
                if (desired != null && renderer.sharedMesh != desired) renderer.sharedMesh = desired;
            }
        }

        /// <summary>
        /// Gathers the ids of bones 10 and 16 and of every bone beneath them; rig.Ids[i] is read in
        /// parallel with rig.Bones[i], and a missing wrist is skipped.
        /// </summary>
        private static HashSet<int> HandBones(Re4Rig rig)
        {
            var result = new HashSet<int>();
            foreach (int id in new[] { 10, 16 })
            {
                Transform wrist = rig.Bone(id);
                if (wrist == null) continue;
                for (int i = 0; i < rig.Bones.Length; i++)
                {
                    Transform bone = rig.Bones[i];
                    if (bone == wrist || bone.IsChildOf(wrist)) result.Add(rig.Ids[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects bones 8 and 14 and their descendants. It also takes any sibling under bone id-1
        /// that lies within half that parent-to-forearm offset of the forearm. With a forearm 0.3 away
        /// from its parent, a sibling within 0.15 of the forearm counts.
        /// </summary>
        private static HashSet<int> ForearmBones(Re4Rig rig)
        {
            var result = new HashSet<int>();
            foreach (int id in new[] { 8, 14 })
            {
                Transform forearm = rig.Bone(id);
                Transform upperArm = rig.Bone(id - 1);
                if (forearm == null || upperArm == null) continue;
                for (int i = 0; i < rig.Bones.Length; i++)
                {
                    Transform bone = rig.Bones[i];
                    bool short_twist = bone.parent == upperArm && Vector3.Distance(
                        bone.localPosition, forearm.localPosition) < forearm.localPosition.magnitude * 0.5f;
                    if (bone == forearm || bone.IsChildOf(forearm) || short_twist) result.Add(rig.Ids[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a clone whose submeshes keep only the triangles that ViewModelRules.Triangle
        /// accepts from each corner's weight on kept bones. It returns null for a null or
        /// unreadable mesh or when no submesh keeps a triangle. The bones array maps mesh bone
        /// indices to rig ids.
        /// </summary>
        private static Mesh ExtractBones(Mesh source, int[] bones, HashSet<int> keptBones)
        {
            if (source == null || !source.isReadable) return null;
            BoneWeight[] weights = source.boneWeights;
            // Indices outside the bones array count as not kept.
            bool Included(int bone) => bone >= 0 && bone < bones.Length && keptBones.Contains(bones[bone]);
            float Weight(int v)
            {
                // A vertex with no weight entry weighs 0. With weight0 = 0.7 on a kept bone and
                // weight1 = 0.3 on another, the sum is 0.7.
                if (v >= weights.Length) return 0;
                BoneWeight w = weights[v];
                return (Included(w.boneIndex0) ? w.weight0 : 0) + (Included(w.boneIndex1) ? w.weight1 : 0) +
                    (Included(w.boneIndex2) ? w.weight2 : 0) + (Included(w.boneIndex3) ? w.weight3 : 0);
            }
            var triangles = new List<int>[source.subMeshCount];
            bool any = false;
            for (int s = 0; s < triangles.Length; s++)
            {
                int[] all = source.GetTriangles(s);
                var part = triangles[s] = new List<int>();
                for (int i = 0; i < all.Length; i += 3)
                {
                    int a = all[i], b = all[i + 1], c = all[i + 2];
                    if (ViewModelRules.Triangle(Weight(a), Weight(b), Weight(c)))
                    {
                        part.Add(a); part.Add(b); part.Add(c);
                    }
                }
                any |= part.Count > 0;
            }
            if (!any) return null;
            // The clone keeps the source's vertices and submesh count, so only each submesh's
            // index list has to be replaced.
            Mesh clone = UnityEngine.Object.Instantiate(source);
            clone.name = source.name + " Merc first-person arms";
            for (int s = 0; s < triangles.Length; s++) clone.SetTriangles(triangles[s], s);
            return clone;
        }

        /// <summary>
        /// Only live, active renderers whose current mesh is the requested variant are passed. A
        /// renderer last prepared with the other handsOnly value is skipped, so Prepare and Show
        /// need the same flag.
        /// </summary>
        internal bool Show(Action<Renderer, bool> render, bool handsOnly)
        {
            bool showing = false;
            foreach (KeyValuePair<SkinnedMeshRenderer, (Mesh Arms, Mesh Hands)> pair in skins)
            {
                Mesh selected = handsOnly ? pair.Value.Hands : pair.Value.Arms;
                if (pair.Key == null || selected == null || pair.Key.sharedMesh != selected ||
                    !pair.Key.gameObject.activeInHierarchy) continue;
                render(pair.Key, false);
                showing = true;
            }
            return showing;
        }

        /// <summary>
        /// For each limb, the rotation that turns the bone's middle-to-grip direction onto the
        /// limb's Middle-to-End direction is applied, and the chain is stretched to the limb's
        /// length. For example, with a rear length of 0.5, a limb length of 0.4 and a hand offset
        /// of 0.25, the hand lands 0.2 from the middle along the rotated direction.
        /// </summary>
        internal void FitGrip(Re4Rig source, IReadOnlyList<EmployeeWeaponPose.Limb> limbs, GameObject wristProp)
        {
            if (limbs == null) return;
            // The prop's world position is captured before any bone moves and written back at the
            // end, so the bone moves leave it where it was.
            Vector3 wrist = wristProp != null ? wristProp.transform.position : Vector3.zero;
            foreach (EmployeeWeaponPose.Limb limb in limbs)
            {
                Transform rearMiddle = source.Bone(limb.SourceMiddle);
                Transform rearHand = source.Bone(limb.SourceEnd - 1);
                Transform rearGrip = source.Bone(limb.SourceEnd);
                if (rearMiddle == null || rearHand == null || rearGrip == null || limb.Middle == null ||
                    limb.End == null) continue;
                // Saved before the length check, so a limb skipped at the next check is still
                // recorded and restored unchanged.
                Save(rearMiddle); Save(rearHand); Save(rearGrip);
                Vector3 rearVector = rearGrip.position - rearMiddle.position;
                Vector3 gunVector = limb.End.position - limb.Middle.position;
                // Near-zero vectors would give an undefined rotation and divide by zero in the
                // stretch ratio.
                if (rearVector.sqrMagnitude < 0.00001f || gunVector.sqrMagnitude < 0.00001f) continue;
                Quaternion correction = Quaternion.FromToRotation(rearVector, gunVector);
                // Rotations and the offset are read before any bone is set, since moving one bone
                // can move others beneath it.
                Quaternion middleRotation = rearMiddle.rotation;
                Quaternion handRotation = rearHand.rotation;
                Quaternion gripRotation = rearGrip.rotation;
                Vector3 parentOffset = rearHand.position - rearMiddle.position;
                rearMiddle.SetPositionAndRotation(limb.Middle.position, correction * middleRotation);
                rearHand.SetPositionAndRotation(rearMiddle.position + correction * parentOffset *
                    (gunVector.magnitude / rearVector.magnitude), correction * handRotation);
                // The grip keeps its original world rotation and takes only the limb end's
                // position.
                rearGrip.SetPositionAndRotation(limb.End.position, gripRotation);
            }
            if (wristProp != null) wristProp.transform.position = wrist;
        }

        private void Save(Transform bone) => adjusted.Add((bone, bone.localPosition, bone.localRotation));

        /// <summary>
        /// Restores the saved local poses in save order, skips destroyed bones, then empties the
        /// list; without this call each FitGrip keeps adding entries.
        /// </summary>
        internal void RestoreGrip()
        {
            foreach ((Transform bone, Vector3 position, Quaternion rotation) in adjusted)
                if (bone != null) { bone.localPosition = position; bone.localRotation = rotation; }
            adjusted.Clear();
        }

        private static void DestroyMeshes((Mesh Arms, Mesh Hands) meshes)
        {
            if (meshes.Arms != null) UnityEngine.Object.Destroy(meshes.Arms);
            if (meshes.Hands != null) UnityEngine.Object.Destroy(meshes.Hands);
        }

        /// <summary>
        /// Only the cached clones are destroyed; renderers keep their current shared mesh.
        /// </summary>
        public void Dispose()
        {
            foreach ((Mesh Arms, Mesh Hands) meshes in skins.Values) DestroyMeshes(meshes);
            skins.Clear();
            adjusted.Clear();
        }
    }
}
