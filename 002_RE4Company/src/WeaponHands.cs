/*
 * Swaps a character's retail hand meshes for per-weapon replacement hand models. Apply keeps one
 * WeaponHands component per root and records the original hand renderers on its first call. It
 * rebuilds only when the chosen binding index changes. A rebuild restores the originals and
 * destroys earlier replacements, then attaches the right and left models named by the JSON
 * binding. It hides the matching originals only for a replacement that passes the completeness
 * check.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using ResidentEvil.API;

namespace RE4Company;

internal sealed class WeaponHands : MonoBehaviour
{
    private string character = "";
    /// <summary>
    /// Starts at int.MinValue, which no computed index equals, so the first Apply always proceeds.
    /// </summary>
    private int weapon = int.MinValue;
    private GameObject[] originalRight = Array.Empty<GameObject>(), originalLeft = Array.Empty<GameObject>();
    /// <summary>
    /// Both catalogs are static and read from disk once for all instances; a missing file yields an
    /// empty array, so no binding is found.
    /// </summary>
    private static WeaponHandBinding[] bindings, nativeBindings;
    private GameObject right, left;
    public static void Apply(GameObject root, string character, ActorPose pose, bool native = false)
    {
        var owner = root.GetComponent<WeaponHands>() ?? root.AddComponent<WeaponHands>();
        if (owner.character.Length == 0)
        {
            owner.character = character;
            // Only the outer segments of each original hand are hidden; forearms remain intact.
            var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            owner.originalRight = renderers.Where(r => r.name.StartsWith(character + "_right_hand", StringComparison.Ordinal)).Select(r => r.gameObject).ToArray();
            owner.originalLeft = renderers.Where(r => r.name.StartsWith(character + "_left_hand", StringComparison.Ordinal)).Select(r => r.gameObject).ToArray();
        }
        // -2 selects the native catalog, and -1 means unarmed, climbing or knifing; otherwise the
        // weapon's template index is the key, so an armed pose whose weapon templates to 5 looks
        // up bindings with weapon 5.
        int index = native ? -2 : (pose.Armed && !pose.Climbing && (!pose.Acting || pose.Action != "knife") ? WeaponSpec.Template(pose.Weapon) : -1);
        if (index == owner.weapon) return;
        // Restore runs before any new attach, so a previous weapon's hands never stay visible
        // beside the next ones.
        owner.weapon = index; owner.Restore();
        if (bindings == null)
        {
            string path = Path.Combine(Plugin.AssetPath, "weapon_hands.json");
            bindings = File.Exists(path) ? UiDataJson.Read<WeaponHandCatalog>(File.ReadAllText(path), "weapon hands").bindings : Array.Empty<WeaponHandBinding>();
        }
        if (nativeBindings == null)
        {
            string path = Path.Combine(Plugin.AssetPath, "native_hands.json");
            nativeBindings = File.Exists(path) ? UiDataJson.Read<WeaponHandCatalog>(File.ReadAllText(path), "native suit hands").bindings : Array.Empty<WeaponHandBinding>();
        }
        var binding = (native ? nativeBindings : bindings).FirstOrDefault(b => b.character == character && b.weapon == index);
        if (binding == null) return;
        owner.right = Attach(binding.right); owner.left = Attach(binding.left);
        // Deferred assets must not replace the segments still drawn by the retail model.
        if (Complete(owner.right)) foreach (var g in owner.originalRight) g.SetActive(false);
        else if (owner.right != null) { Destroy(owner.right); owner.right = null; }
        if (Complete(owner.left)) foreach (var g in owner.originalLeft) g.SetActive(false);
        else if (owner.left != null) { Destroy(owner.left); owner.left = null; }
        // A name that is empty or lacks a .r4m file under models yields null, which Complete then
        // rejects.
        GameObject Attach(string name) { return name.Length == 0 || !File.Exists(Path.Combine(Plugin.AssetPath, "models", name + ".r4m")) ? null : Assets.Attach(root, name); }
        // Only an assigned, populated rendering binding may suppress the retail hand;
        // otherwise the game must keep drawing its own hands.
        bool Complete(GameObject hand)
        {
            if (hand == null || !hand.activeSelf) return false;
            var rig = hand.GetComponent<Re4Rig>();
            // The replacement must be driven by the root's own rig, not merely any rig.
            if (rig == null || rig.SharedRig == null || rig.SharedRig != root.GetComponent<Re4Rig>()) return false;
            var renderer = hand.GetComponent<SkinnedMeshRenderer>();
            return renderer != null && renderer.sharedMesh != null && renderer.sharedMesh.vertexCount > 0 && renderer.sharedMaterials.All(m => m != null && m.mainTexture != null);
        }
    }
    private void Restore()
    {
        foreach (var g in originalRight.Concat(originalLeft)) if (g != null) g.SetActive(true);
        foreach (var g in new[] { right, left })
            if (g != null) { g.SetActive(false); Destroy(g); }
        right = left = null;
    }
}
