/*
 * Redirects the native hover and grab ray checks so that a playable character targets what
 * InteractionSelection has chosen rather than what the camera ray happens to hit. The transpiler
 * swaps Physics.Raycast, Physics.Linecast, Component.tag and GetComponent<GrabbableObject> in
 * those two methods for the static methods below. Raycast records the chosen collider and point in
 * shared static fields. The WallLinecast that follows in the same native method uses them once,
 * with a visibility test, and clears them. Any other player falls through to the plain physics
 * calls.
 */
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RE4Company
{
    public static class LeonReach
    {
        static readonly MethodInfo hover = AccessTools.Method(typeof(PlayerControllerB),
            "SetHoverTipAndCurrentInteractTrigger");
        static Collider selected;
        static Vector3 selectedPoint;

        /// <summary>
        /// True when nothing solid lies between the view origin and the point. Hits on the target
        /// or its parents and children, on any player, or on another collider of the same grabbable
        /// are skipped. For Re4PickupTarget colliders, dead enemies do not block either.
        /// </summary>
        public static bool Visible(PlayerControllerB player, Collider collider, Vector3 point)
        {
            var ray = InteractionSelection.View(player);
            var delta = point - ray.origin;
            float distance = delta.magnitude;
            // Points closer than 0.02 count as visible, which also avoids dividing by an
            // almost-zero distance.
            if (distance < 0.02f) return true;
            // The cast stops 0.015 short of the point, so the surface of the target itself is not
            // reported as a blocker. It uses WorldMask plus layer 30 and ignores triggers.
            foreach (var hit in Physics.RaycastAll(ray.origin, delta / distance,
                Mathf.Max(0f, distance - 0.015f),
                Controller.WorldMask | (1 << 30),
                QueryTriggerInteraction.Ignore))
            {
                if (collider.GetComponentInParent<Re4PickupTarget>() != null)
                {
                    var enemy = hit.collider.GetComponentInParent<EnemyAI>();
                    if (enemy != null && enemy.isEnemyDead) continue;
                }
                if (hit.collider == collider || hit.transform.IsChildOf(collider.transform) ||
                    collider.transform.IsChildOf(hit.transform) ||
                    hit.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                var item = collider.GetComponentInParent<GrabbableObject>();
                if (item != null && hit.collider.GetComponentInParent<GrabbableObject>() == item) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same signature as Physics.Raycast so the transpiler can swap the call. On the
        /// playable-character path the distance and mask arguments are not used.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int mask)
        {
            selected = null;
            var player = Controller.Player;
            if (player == null || !LeonSuit.IsLeon(player))
                return Physics.Raycast(ray, out hit, distance, mask);
            var target = InteractionSelection.Resolve(player, false);
            var collider = target.Collider;
            if (collider != null &&
                (target.Kind == InteractionTargetKind.Native || target.Kind == InteractionTargetKind.Object))
            {
                // Reuses the selector's own hit when it already lies on the chosen collider.
                if (target.Pointed && target.Hit.collider == collider)
                {
                    hit = target.Hit;
                    selected = collider;
                    selectedPoint = hit.point;
                    return true;
                }
                var origin = InteractionSelection.View(player);
                var bounds = collider.bounds;
                // Otherwise it probes seven points: the bounds centre, then ±0.75 of the extents
                // along world x, y and z, in that order. The first ray that hits the collider
                // wins.
                for (int dir = 0; dir < 7; dir++)
                {
                    var offset = dir == 0 ? Vector3.zero :
                        dir <= 2 ? Vector3.right * bounds.extents.x * (dir == 1 ? .75f : -.75f) :
                        dir <= 4 ? Vector3.up * bounds.extents.y * (dir == 3 ? .75f : -.75f) :
                        Vector3.forward * bounds.extents.z * (dir == 5 ? .75f : -.75f);
                    var reachVector = bounds.center + offset - origin.origin;
                    // The ray length adds the bounds diagonal plus 1 to the centre distance, so an
                    // off-centre probe can still reach the far side of the collider.
                    if (collider.Raycast(new Ray(origin.origin, reachVector.normalized), out hit,
                        reachVector.magnitude + bounds.size.magnitude + 1f)) { selected = collider; selectedPoint = hit.point; return true; }
                }
            }
            // Leaves selected null, so WallLinecast falls back to the real linecast.
            hit = default;
            return false;
        }

        /// <summary>
        /// Reports every collider under a GrabbableObject as "PhysicsProp" for a playable
        /// character, so child colliders pass the native tag test.
        /// </summary>
        public static string GrabTag(Component source)
        {
            var player = Controller.Player;
            if (player != null && LeonSuit.IsLeon(player) &&
                source.GetComponentInParent<GrabbableObject>() != null) return "PhysicsProp";
            return source.tag;
        }

        /// <summary>
        /// Looks in parents only for a playable character, so a grab on a child collider still
        /// finds its object.
        /// </summary>
        public static GrabbableObject GrabOwner(GameObject source)
        {
            var direct = source.GetComponent<GrabbableObject>();
            var player = Controller.Player;
            if (direct == null && player != null && LeonSuit.IsLeon(player)) return source.GetComponentInParent<GrabbableObject>();
            return direct;
        }

        /// <summary>
        /// Returns -1 unless the local controller is aiming.
        /// </summary>
        public static int AimedPickup(PlayerControllerB player)
        {
            if (!Controller.Instance.Aiming) return -1;
            return PointedPickup(player, true);
        }

        public static int PointedPickup(PlayerControllerB player, bool laser = false)
        {
            var target = InteractionSelection.Resolve(player, false);
            // A pickup id is returned only when the selection is a pickup under the view ray.
            // Otherwise the result is -1.
            return target.Kind == InteractionTargetKind.Pickup && target.Pointed ? target.PickupId : -1;
        }

        public static void Refresh(PlayerControllerB player)
        {
            // Calls the private native hover method by reflection, so the hover tip and trigger
            // are refreshed at once.
            hover.Invoke(player, null);
        }

        public static bool WallLinecast(Vector3 from, Vector3 to, int mask, QueryTriggerInteraction query)
        {
            var player = Controller.Player;
            // Uses up the selection made by the preceding Raycast. Clearing it means a later
            // linecast in the same frame goes back to physics.
            if (player != null && LeonSuit.IsLeon(player) && selected != null)
            {
                var collider = selected; selected = null;
                return !Visible(player, collider, selectedPoint);
            }
            selected = null;
            return Physics.Linecast(from, to, mask, query);
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB))]
    internal static class LeonReachPatches
    {
        /// <summary>
        /// The grab method has to contain one Physics.Raycast and the hover method two, and only
        /// the first one is replaced. Each needs exactly one Linecast. The throw happens after all
        /// instructions have been yielded, so a changed native layout makes the patch fail instead
        /// of being applied partly.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Rewrite(
            System.Collections.Generic.IEnumerable<CodeInstruction> source, bool grab)
        {
            var ray = AccessTools.Method(typeof(Physics), "Raycast", new[]
                { typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
            var wall = AccessTools.Method(typeof(Physics), "Linecast", new[]
                { typeof(Vector3), typeof(Vector3), typeof(int), typeof(QueryTriggerInteraction) });
            int rays = 0, walls = 0;
            foreach (var instruction in source)
            {
                if (instruction.Calls(ray) && ++rays == 1)
                {
                    // The opcode is reset to Call because the replacements are static methods.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LeonReach), "Raycast");
                }
                if (instruction.Calls(wall))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LeonReach), "WallLinecast");
                    walls++;
                }
                if (instruction.Calls(AccessTools.PropertyGetter(typeof(Component), "tag")))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LeonReach), "GrabTag");
                }
                // Matches only GameObject.GetComponent<GrabbableObject>().
                if (instruction.operand is MethodInfo m && m.IsGenericMethod && m.GetGenericMethodDefinition().Name == "GetComponent" &&
                    m.DeclaringType == typeof(GameObject) && m.GetGenericArguments()[0] == typeof(GrabbableObject))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(LeonReach), "GrabOwner");
                }
                yield return instruction;
            }
            if (rays != (grab ? 1 : 2) || walls != 1) throw new System.InvalidOperationException("Native grab/hover ray layout changed");
        }

        [HarmonyPatch("BeginGrabObject"), HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Grab(
            System.Collections.Generic.IEnumerable<CodeInstruction> source) => Rewrite(source, true);

        [HarmonyPatch("SetHoverTipAndCurrentInteractTrigger"), HarmonyTranspiler]
        static System.Collections.Generic.IEnumerable<CodeInstruction> Hover(
            System.Collections.Generic.IEnumerable<CodeInstruction> source) => Rewrite(source, false);
    }
}
