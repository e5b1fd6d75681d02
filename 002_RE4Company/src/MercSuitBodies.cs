/*
 * Swaps the native bodies of player corpses and masked enemies for an RE4 character model chosen
 * by suit id, then poses that model from the native skeleton. Two Harmony postfixes record suit
 * ids into static dictionaries. Each Tick prunes destroyed keys, captures new corpses, calls
 * Present for every corpse and spawned masked enemy, and then calls Apply on every bound body.
 * Present builds the model and pairs its bones with native ones, trying at most three times two
 * seconds apart. Apply copies the native pose and hides native renderers; Restore and Clear undo
 * this, and Clear runs whenever the session is disconnected.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace RE4Company;

internal static class MercSuitBodies
{
    /// <summary>
    /// Keys are Unity objects, so destroyed owners compare equal to null and Tick restores and
    /// drops them.
    /// </summary>
    private static readonly Dictionary<Component, Body> bodies = new();
    /// <summary>
    /// Retry state for owners not yet bound; an entry is removed once its owner binds or its
    /// character becomes null.
    /// </summary>
    private static readonly Dictionary<Component, Attempt> attempts = new();
    /// <summary>
    /// Suit ids from the SetSuit postfix take priority over the mimicked player's current suit.
    /// </summary>
    private static readonly Dictionary<MaskedPlayerEnemy, int> maskedSuits = new();
    /// <summary>
    /// The suit is captured once per corpse, so later suit changes by the player do not re-dress an
    /// existing corpse.
    /// </summary>
    private static readonly Dictionary<DeadBodyInfo, int> corpseSuits = new();

    /// <summary>
    /// Rest rotations are stored relative to the basis and model root rotations, so per-frame
    /// deltas do not depend on which way the owner faces.
    /// </summary>
    private sealed class Pair
    {
        public int Id;
        public Transform Native;
        public Transform Merc;
        public Quaternion NativeRest, MercRest;
    }

    /// <summary>
    /// Hidden keeps each native renderer's original forceRenderingOff, and Culling keeps the
    /// animator's mode, so Restore can put both back.
    /// </summary>
    private sealed class Body
    {
        public Component Owner;
        public Transform Basis;
        public GameObject Root;
        public PlayableCharacter Character;
        public Vector3 HipOffset;
        public Re4Rig Rig;
        public List<NativeArmRetarget> Arms;
        public Animator Animator;
        public AnimatorCullingMode Culling;
        public readonly List<Pair> Pairs = [];
        public readonly Dictionary<Renderer, bool> Hidden = new();
        public Dictionary<int, Transform> Sources = new();
        public Transform[] SourceBones = [];
    }

    /// <summary>
    /// Count caps tries at three, and Next is the unscaled time before which no retry happens.
    /// </summary>
    private sealed class Attempt
    {
        public PlayableCharacter Character;
        public int Count;
        public float Next;
    }

    public static void MaskedSuit(MaskedPlayerEnemy enemy, int suit)
    {
        maskedSuits[enemy] = suit;
    }

    /// <summary>
    /// Renderers destroyed since hiding are skipped; Culling is only restored when an animator was
    /// captured, which is the only case where Present set it.
    /// </summary>
    private static void Restore(Body b)
    {
        foreach (var item in b.Hidden)
        {
            if (item.Key != null) item.Key.forceRenderingOff = item.Value;
        }

        if (b.Animator != null) b.Animator.cullingMode = b.Culling;
        if (b.Root != null) Object.Destroy(b.Root);
    }

    /// <summary>
    /// The first recorded suit wins, and a corpse without a playerScript is never recorded.
    /// </summary>
    public static void Corpse(DeadBodyInfo body)
    {
        if (body.playerScript != null && !corpseSuits.ContainsKey(body))
            corpseSuits[body] = body.playerScript.currentSuitID;
    }

    public static void Tick()
    {
        if (!Session.Connected)
        {
            Clear(); return;
        }

        var round = StartOfRound.Instance;
        if (round == null) return;
        // The null test uses Unity's overloaded equality to catch destroyed objects, and ToArray
        // is needed because removing keys while enumerating would throw.
        foreach (var key in bodies.Keys.Where(k => k == null).ToArray())
        {
            Restore(bodies[key]);
            bodies.Remove(key);
        }
        foreach (var key in attempts.Keys.Where(k => k == null).ToArray()) attempts.Remove(key);
        foreach (var key in maskedSuits.Keys.Where(k => k == null).ToArray()) maskedSuits.Remove(key);
        foreach (var key in corpseSuits.Keys.Where(k => k == null).ToArray()) corpseSuits.Remove(key);
        foreach (var player in round.allPlayerScripts)
        {
            // This catches corpses that the Start postfix did not record; Corpse ignores any that
            // are already recorded.
            if (player != null && player.deadBody != null && !bodies.ContainsKey(player.deadBody)) Corpse(player.deadBody);
        }

        // Present returns immediately once a corpse is bound to the same character, so repeating
        // this each tick only costs a lookup.
        foreach (var pair in corpseSuits)
            Present(pair.Key, PlayableCharacters.Suit(pair.Value), pair.Key.transform, null);

        if (RoundManager.Instance != null)
        {
            foreach (MaskedPlayerEnemy masked in RoundManager.Instance.SpawnedEnemies.OfType<MaskedPlayerEnemy>().Where(e => e != null))
            {
                // If there is neither a SetSuit value nor a mimicked player, character is null,
                // which makes Present remove any existing model.
                PlayableCharacter character = maskedSuits.TryGetValue(masked, out int suit)
                    ? PlayableCharacters.Suit(suit)
                    : masked.mimickingPlayer != null
                        ? PlayableCharacters.Suit(masked.mimickingPlayer.currentSuitID)
                        : null;
                Present(masked, character, masked.transform, masked.creatureAnimator);
            }
        }

        // Apply runs after all Present calls, so a body bound during this tick is posed twice in
        // the same tick.
        foreach (var body in bodies.Values) Apply(body);
    }

    /// <summary>
    /// A character with a non-negative ReferenceKind is redirected to that entry of All. A null
    /// character unbinds the owner, the same character returns early, and a different character
    /// rebuilds the model.
    /// </summary>
    private static void Present(Component owner, PlayableCharacter character, Transform basis, Animator animator)
    {
        if (character != null && character.ReferenceKind >= 0)
            character = PlayableCharacters.All[character.ReferenceKind];

        if (character == null)
        {
            attempts.Remove(owner);
            if (bodies.TryGetValue(owner, out var old)) { Restore(old); bodies.Remove(owner); }
            return;
        }
        if (bodies.TryGetValue(owner, out var current))
        {
            if (current.Character == character) return;
            Restore(current); bodies.Remove(owner);
        }
        if (!attempts.TryGetValue(owner, out var state) || state.Character != character)
            attempts[owner] = state = new Attempt { Character = character };
        // For example, a failed try at t=10 sets Count 1 and Next 12, so later tries happen at 12
        // and 14. After the third failure nothing more happens until the character changes, which
        // creates a fresh Attempt.
        if (state.Count >= 3 || Time.unscaledTime < state.Next) return;
        state.Count++;
        state.Next = Time.unscaledTime + 2f;
        SkinnedMeshRenderer skin = null;
        Dictionary<int, Transform> sources = null;
        foreach (var renderer in owner.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Renderers under an Re4Rig are the model itself and must not be chosen as the native
            // source.
            if (renderer.sharedMesh == null || renderer.GetComponentInParent<Re4Rig>() != null) continue;
            var map = Sources(renderer, owner);
            if (!map.ContainsKey(0) || map.Count < 10) continue;
            // For example, a renderer with 15 mapped bones all under the animator scores 1015,
            // which beats one with 30 bones outside it.
            int Score(SkinnedMeshRenderer r, Dictionary<int, Transform> b)
            {
                return b.Count + (animator != null && b.Values.All(t => t.IsChildOf(animator.transform)) ? 1000 : 0);
            }
            if (sources == null || Score(renderer, map) > Score(skin, sources)) { skin = renderer; sources = map; }
        }
        if (skin == null || sources == null)
        {
            // Only the first failure is logged, so retries stay silent.
            if (state.Count == 1)
                Plugin.Log("RE4 suit body has no supported native skeleton yet: " + owner.name + "; will retry twice, then keep the native body.");
            return;
        }

        var root = Assets.Character(character);
        Assets.SizeCharacter(root, MotionRules.StandingHeight);
        WeaponHands.Apply(root, character.Key, new ActorPose(), true);
        root.name = "RE4 suit body: " + character.Name;
        // The model faces opposite the basis; Apply uses the same 180-degree yaw.
        root.transform.rotation = basis.rotation * Quaternion.Euler(0, 180, 0);
        root.transform.SetParent(owner.transform, true);
        var rig = root.GetComponent<Re4Rig>();
        var merc = root.GetComponent<SkinnedMeshRenderer>();
        var body = new Body
        {
            HipOffset = NativePoseBridge.HipOffset(skin, merc, rig, sources),
            Owner = owner, Basis = basis, Root = root, Rig = rig, Character = character, Animator = animator
        };
        // Pairs are only made for ids found both in the native map and in the rig.
        foreach (var n in NativeBoneNames.All)
        {
            if (!sources.TryGetValue(n.Id, out var nb)) continue;
            var mb = rig.Bone(n.Id); if (mb == null) continue;
            body.Pairs.Add(new Pair { Id = n.Id, Native = nb, Merc = mb, NativeRest = Quaternion.Inverse(basis.rotation) * NativePoseBridge.Rest(skin, nb), MercRest = Quaternion.Inverse(root.transform.rotation) * NativePoseBridge.Rest(merc, mb) });
        }
        body.Sources = sources;
        body.SourceBones = skin.bones;
        // Apply looks up the hip pair with First, so binding is refused unless the hip (id 0) and
        // at least ten pairs exist.
        if (body.Pairs.All(p => p.Id != 0) || body.Pairs.Count < 10)
        {
            Object.Destroy(root);
            if (state.Count == 1)
                Plugin.Log("RE4 suit body could not bind character skeleton: " + owner.name + "; keeping native body.");
            return;
        }
        // Copying the native skin's layer and rendering layer mask lets the same cameras and
        // lights see the model.
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            renderer.renderingLayerMask = skin.renderingLayerMask;
            renderer.gameObject.layer = skin.gameObject.layer;
        }
        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            renderer.updateWhenOffscreen = true;
        // AlwaysAnimate keeps the native bones moving after their renderers are hidden, because
        // culling that depends on visibility could otherwise freeze the pose being copied.
        if (animator != null) { body.Culling = animator.cullingMode; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
        attempts.Remove(owner);
        bodies[owner] = body;
        Apply(body);
    }

    /// <summary>
    /// For each native id, the first candidate name found in skin.bones wins, so the order of Names
    /// sets the priority.
    /// </summary>
    private static Dictionary<int, Transform> Sources(SkinnedMeshRenderer skin, Component owner)
    {
        var map = new Dictionary<int, Transform>();
        Transform[] bones = skin.bones;
        foreach (var n in NativeBoneNames.All)
        {
            Transform bone = n.Names
                .Select(name => bones.FirstOrDefault(t => t != null && t.name == name))
                .FirstOrDefault(t => t != null);
            if (bone != null) map[n.Id] = bone;
        }
        // A found corpse exposes the complete human set but not the Hips root.
        // Game code spawns the body at that root and addresses it by index zero.
        var root = skin.rootBone;
        if (!map.ContainsKey(0) && owner is DeadBodyInfo && root != null && root == owner.transform &&
            bones.Contains(root) && map.TryGetValue(18, out var leftLeg) && leftLeg.parent == root &&
            map.TryGetValue(22, out var rightLeg) && rightLeg.parent == root)
            map[0] = root;
        return map;
    }

    /// <summary>
    /// The order is fixed: place the root, reset the bind pose, rotate the bones, move the pelvis,
    /// solve the legs, apply the arms, then hide native renderers.
    /// </summary>
    private static void Apply(Body b)
    {
        if (b.Root == null || b.Owner == null) return;
        // Native driver deltas are representation-neutral (see NativePose).
        b.Root.transform.SetPositionAndRotation(b.Basis.position, b.Basis.rotation * Quaternion.Euler(0, 180, 0));
        // Scalar/Y-up/mirrored glTF imports record different conversions on
        // their joint nodes. Restore the rig's validated first-pose convention
        // before applying native deltas: rotation, translation, then children.
        b.Rig.ResetBindPose(false);
        foreach (var p in b.Pairs)
        {
            if (p.Native != null && p.Merc != null)
                p.Merc.rotation = NativePoseMath.Rotation(b.Basis.rotation, b.Root.transform.rotation, p.Native.rotation, p.NativeRest, p.MercRest);
        }
        var hip = b.Pairs.First(p => p.Id == 0);
        // Native representation-neutral pelvis recipe — see NativePose.
        b.Root.transform.position = b.Basis.position + (hip.Native.position + hip.Merc.rotation * b.HipOffset - hip.Merc.position);
        // The left and right leg chains are solved toward the native foot and knee positions. The
        // retargeted foot rotation is saved first and put back after the solver runs.
        foreach (var chain in new[] { new[] { 18, 19, 20 }, new[] { 22, 23, 24 } })
        {
            var upper = b.Pairs.FirstOrDefault(p => p.Id == chain[0]);
            var lower = b.Pairs.FirstOrDefault(p => p.Id == chain[1]);
            var foot = b.Pairs.FirstOrDefault(p => p.Id == chain[2]);
            if (upper == null || lower == null || foot == null) continue;
            var orientation = foot.Merc.rotation;
            Re4Rig.SolveLimb(upper.Merc, lower.Merc, foot.Merc, foot.Native.position, lower.Native.position);
            foot.Merc.rotation = orientation;
        }
        // Hand bones come from the native source's parallel weapon/arm
        // chains (see NativeArmRetarget) rather than thigh-relative aim.
        b.Arms ??= NativeArmRetarget.Bind(b.Rig, b.Sources, b.SourceBones);
        foreach (var arm in b.Arms) arm.Apply();

        // Native renderers are hidden again on every tick, which also catches ones created later.
        // The original flag is recorded only on first sight, so Restore returns the pre-hiding
        // value. Particle renderers stay visible.
        foreach (var renderer in b.Owner.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.transform.IsChildOf(b.Root.transform) || renderer is ParticleSystemRenderer) continue;
            if (!b.Hidden.ContainsKey(renderer)) b.Hidden[renderer] = renderer.forceRenderingOff;
            renderer.forceRenderingOff = true;
        }
        if (b.Owner is DeadBodyInfo corpse)
        {
            // The model's active state follows the corpse's deactivated flag.
            b.Root.SetActive(!corpse.deactivated);
            // With a detached head, model renderers whose names start with a head, hair or face
            // part are hidden.
            if (corpse.detachedHead)
            {
                foreach (var renderer in b.Root.GetComponentsInChildren<Renderer>(true))
                    if (b.Character.Parts.Where(p => p.Contains("head") || p.Contains("hair") || p.Contains("face")).Any(p => renderer.name.StartsWith(p, System.StringComparison.Ordinal)))
                        renderer.forceRenderingOff = true;
            }
        }
    }

    public static void Clear()
    {
        foreach (var b in bodies.Values) Restore(b);
        bodies.Clear(); attempts.Clear(); maskedSuits.Clear(); corpseSuits.Clear();
    }

}

[HarmonyPatch(typeof(DeadBodyInfo), "Start")]
internal static class MercCorpseSuit
{
    [HarmonyPostfix]
    static void After(DeadBodyInfo __instance) => MercSuitBodies.Corpse(__instance);
}

[HarmonyPatch(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.SetSuit))]
internal static class MercMaskedSuit
{
    [HarmonyPostfix]
    static void After(MaskedPlayerEnemy __instance, int __0) => MercSuitBodies.MaskedSuit(__instance, __0);
}
