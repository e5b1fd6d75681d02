/*
 * Binds a first-person arm rig to a skeleton and drives it from a source rig. Bind finds bones by
 * numeric id through NativeBoneNames, records every bone's rest rotation, and builds one limb for
 * each arm from ids 7, 8, 10 and 13, 14, 16, each with its own finger pose. Frame first moves the
 * source rig so its grip bone sits inside a box in front of the camera. Apply then passes the
 * limbs to EmployeeWeaponPose.Apply, which records each rotation it changes in the modified map.
 * Reset puts the rest rotations back and clears that map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace RE4Company;
internal sealed class EmployeeViewPose
{
    /// <summary>
    /// AimHand and LoweredOffset are fixed camera-space style offsets exposed to other code;
    /// nothing in this class reads them.
    /// </summary>
    internal static readonly Vector3 AimHand = new(0.025f, -0.18f, 0.5f), LoweredOffset = new(0.12f, -0.12f, 0f);
    private readonly Transform head;
    private readonly Transform camera;
    internal readonly List<EmployeeWeaponPose.Limb> Limbs = new();
    /// <summary>
    /// rest holds the rotations captured at bind time, and Reset restores from it; modified
    /// collects the pre-solve rotations written during Apply.
    /// </summary>
    private readonly Dictionary<Transform, Quaternion> rest = new(), modified = new();
    private EmployeeViewPose(Transform head, Transform camera) { this.head = head; this.camera = camera; }
    internal static EmployeeViewPose Bind(Transform[] bones, Transform camera = null)
    {
        // Finds the first non-null bone whose name is in the name list for that id; First throws
        // if the id has no entry in NativeBoneNames.All.
        Transform BoneById(int id) => bones.FirstOrDefault(t => t != null && NativeBoneNames.All.First(e => e.Item1 == id).Item2.Contains(t.name));
        // Without a head bone, Align has nothing to move toward the eye, so binding fails as a
        // whole.
        Transform head = BoneById(4); if (head == null) return null;
        EmployeeViewPose result = new(head, camera);
        // Rest rotations are stored for all bones, not only the arm chains, so Reset also undoes
        // finger changes.
        foreach (Transform t in bones) if (t != null) result.rest[t] = t.localRotation;
        foreach (int[] chain in new[] { new[] { 7, 8, 10 }, new[] { 13, 14, 16 } })
        {
            Transform upper = BoneById(chain[0]), middle = BoneById(chain[1]), end = BoneById(chain[2]);
            // A single missing bone in either arm makes the whole bind return null, so Limbs
            // always holds both arms or nothing.
            if (upper == null || middle == null || end == null) return null;
            // The flag is true only for the chain ending in bone 10, which selects that side's
            // finger and palm layout.
            EmployeeFingerPose fingers = EmployeeFingerPose.Bind(end, bones, chain[2] == 10, current => current.rotation);
            if (fingers == null) return null;
            // HandOffset is the source palm rotation times the inverse of the bound palm, so that
            // target rotation times HandOffset orients the bound hand the way the source palm is
            // oriented.
            result.Limbs.Add(new()
            {
                Upper = upper, Middle = middle, End = end, SourceUpper = chain[0], SourceMiddle = chain[1], SourceEnd = chain[2],
                Fingers = fingers, HandOffset = EmployeeFingerPose.SourcePalm(chain[2] == 10) * Quaternion.Inverse(fingers.PalmLocal)
            });
        }
        return result;
    }
    internal static void Frame(Re4Rig source, Transform camera, int grip, int weapon = -1)
    {
        Transform nativeGrip = source.Bone(grip);
        if (nativeGrip == null) return;
        Vector3 local = camera.InverseTransformPoint(nativeGrip.position);
        bool rocket = weapon >= 0 && weapon < WeaponSpec.All.Length && WeaponSpec.All[weapon].Mode.Contains("rocket");
        // Example: a grip at local (0.3, -0.05, 0.9) is clamped to (0.22, -0.1, 0.75); for a
        // rocket-mode weapon, x is always 0.4.
        Vector3 goal = new(rocket ? .4f : Mathf.Clamp(local.x, -.22f, .22f), Mathf.Clamp(local.y, -.28f, -.1f), Mathf.Clamp(local.z, .5f, .75f));
        // The camera-space correction is turned into a world vector and added to the whole source
        // rig, which brings the grip bone onto the goal.
        source.transform.position += camera.TransformVector(goal - local);
    }
    internal void Align(Transform root, Vector3 eye) => root.position += eye - head.position;
    internal void Reset() { foreach (KeyValuePair<Transform, Quaternion> rotation in rest) rotation.Key.localRotation = rotation.Value; modified.Clear(); }
    internal void Apply(Re4Rig source, GameObject held, int grip, bool fingers) => EmployeeWeaponPose.Apply(Limbs, source, held, grip, modified, false, fingers, camera);
}
