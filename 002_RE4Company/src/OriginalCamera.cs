/*
 * Positions the player's gameplay camera each frame from three tables of camera, close and target
 * points: travel, handgun and long gun. Apply blends those tables by pitch and aim, then maps the
 * points into the world around the player's position and yaw. It sphere-casts from the close point
 * to keep the camera in front of geometry, smooths the position with a frame-rate-independent
 * blend, and narrows the field of view while aiming. The owner, aim, position and lastAnchor
 * values persist between calls, and Reset clears owner and aim so the next Apply snaps instead of
 * smoothing.
 */
using GameNetcodeStuff;
using UnityEngine;
using static RE4Company.CameraMath;

namespace RE4Company;

/// Original table data for the native world-space camera.
public static class OriginalCamera
{
    public static float ModelScale = 1.3600353f;
    private static readonly Site[] travel =
    {
        new(new(-500, 885, -1050), new(-240, 1550, -150), new(0, 2585, 1390)),
        new(new(-500, 1765, -1190), new(-180, 1700, -110), new(0, 1340, 1480)),
        new(new(-500, 2420, -680), new(-200, 1870, -185), new(0, 780, 1250))
    };
    private static readonly Site[] handgun =
    {
        new(new(-527, 600, -680), new(-265, 1280, -350), new(-220, 4080, 1100)),
        new(new(-530, 1765, -590), new(-260, 1630, -130), new(-65, 1340, 1480)),
        new(new(-393, 2058, -5), new(-250, 1860, -65), new(-179, 365, 943))
    };
    private static readonly Site[] longGun =
    {
        new(new(-470, 250, -700), new(-265, 1280, -350), new(-385, 3500, 800)),
        new(new(-560, 1618, -1140), new(-260, 1630, -130), new(-370, 1338, 1285)),
        new(new(-563, 2339, -254), new(-250, 1860, -65), new(-205, 381, 1010))
    };
    private static PlayerControllerB owner;
    /// Smoothed camera position and the player anchor it was last rebased on.
    private static Vector3 position, lastAnchor;
    private static float aim;

    public static void Reset()
    {
        owner = null;
        aim = 0;
    }

    public static void Apply(PlayerControllerB player, Controller controller, float inputPitch)
    {
        Camera cam = player.gameplayCamera;
        float seconds = Time.unscaledDeltaTime;
        bool claimed = owner != player;
        owner = player;
        // The blend is 1 - 0.8^(seconds*30). At 1/30 s it is 0.2 and at 1/60 s about 0.106, which
        // gives the same smoothing per second at any frame rate.
        float blend = 1 - Mathf.Pow(.8f, seconds * 30);
        // A newly claimed player snaps aim straight to 0 or 1.
        aim = claimed ? (controller.Aiming ? 1 : 0)
            : Mathf.Lerp(aim, controller.Aiming ? 1 : 0, blend);
        // An input pitch of -45 gives 1, and +22.5 gives -0.5, with the result clamped to [-1, 1].
        float pitch = Mathf.Clamp(-inputPitch / 45, -1, 1);
        // Row 1 of each table is the level pose. Positive pitch blends toward row 0 and negative
        // pitch toward row 2, weighted by the absolute pitch.
        Site Pitch(Site[] table) => Site.Mix(table[1], table[pitch >= 0 ? 0 : 2], Mathf.Abs(pitch));
        // Weapons with Motion 1 or 2 use the long-gun table, and every other weapon uses the
        // handgun table.
        Site s = Site.Mix(Pitch(travel), Pitch(WeaponSpec.All[controller.State.Weapon].Motion is 1 or 2
            ? longGun : handgun), aim);
        // Converts table units into world units.
        float scale = ModelScale * .001f;
        Quaternion rotation = Quaternion.Euler(0, player.thisPlayerBody.eulerAngles.y, 0);
        // Crouching subtracts these offsets from the y and z of every point before rotation.
        float drop = player.isCrouching ? .4f * ModelScale : 0, back = player.isCrouching ? .6f * ModelScale : 0;
        // Colliders in the hangar move with the ship; sync them before casting.
        if (player.isInHangarShipRoom) Physics.SyncTransforms();
        Vector3 camera = World(s.Camera), close = World(s.Close), target = World(s.Target);
        Vector3 delta = camera - close;
        float distance = delta.magnitude;
        // Casts a 0.12 sphere from the close point toward the camera. On a hit, the camera sits
        // 0.035 short of the hit, and never behind the close point.
        if (distance > .001f && Physics.SphereCast(close, .12f, delta.normalized,
                out RaycastHit hit, distance, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            camera = close + delta.normalized * Mathf.Max(0, hit.distance - .035f);
        // For the same player, the smoothed position is passed to Rebase together with the
        // previous and current anchors before it is blended.
        if (!claimed)
        {
            Vector3 anchor = player.transform.position;
            System.Numerics.Vector3 rebased = Rebase(
                new System.Numerics.Vector3(position.x, position.y, position.z),
                new System.Numerics.Vector3(lastAnchor.x, lastAnchor.y, lastAnchor.z),
                new System.Numerics.Vector3(anchor.x, anchor.y, anchor.z));
            position = new(rebased.X, rebased.Y, rebased.Z);
        }
        lastAnchor = player.transform.position;
        // The position snaps when the player is newly claimed or when it is more than 4 units off
        // the target position; otherwise it lerps.
        position = claimed || Vector3.Distance(position, camera) > 4
            ? camera : Vector3.Lerp(position, camera, blend);
        // The smoothed position can lag into geometry, so the same cast is repeated on it.
        delta = position - close;
        distance = delta.magnitude;
        if (distance > .001f && Physics.SphereCast(close, .12f, delta.normalized,
                out hit, distance, Controller.WorldMask, QueryTriggerInteraction.Ignore))
            position = close + delta.normalized * Mathf.Max(0, hit.distance - .035f);
        cam.transform.position = position;
        // Skips the rotation when the target nearly coincides with the camera, because a near-zero
        // look direction has no usable rotation.
        if ((target - position).sqrMagnitude > .001f)
            cam.transform.rotation = Quaternion.LookRotation(target - position, Vector3.up);
        // The field of view goes from 50 at no aim to 45 at full aim.
        cam.fieldOfView = Mathf.Lerp(50, 45, aim);

        Vector3 World(Vector3 v)
            => player.transform.position + rotation * new Vector3(-v.x * scale,
                v.y * scale - drop, v.z * scale - back);
    }

    /// <summary>
    /// One pose made of three model-space points; Mix interpolates each point separately.
    /// </summary>
    private readonly struct Site
    {
        public readonly Vector3 Camera, Close, Target;
        public Site(Vector3 camera, Vector3 close, Vector3 target)
            => (Camera, Close, Target) = (camera, close, target);
        public static Site Mix(Site a, Site b, float t)
            => new(Vector3.Lerp(a.Camera, b.Camera, t), Vector3.Lerp(a.Close, b.Close, t),
                Vector3.Lerp(a.Target, b.Target, t));
    }
}
