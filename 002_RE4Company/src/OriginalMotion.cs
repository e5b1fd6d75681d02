/*
 * Loads FCV motion clips from the plugin's motions folder, caches them, and poses a rig's bones
 * from them. Player picks one clip from the pose, checking in order gait, crouch, holster, action,
 * fire, aim, airborne and ladder, with later checks taking priority. When the chosen clip changes,
 * it restarts the clip's frame and blend. It takes the frame from elapsed timers or from measured
 * ground travel. It then resets the bones to bind, samples through Apply, which also solves
 * two-bone limbs, and layers pitch, crouch-leg and grenade overlays. Last it eases from the
 * previous posture and places the held weapon. Scene poses a single clip at a given frame. Both
 * capture the bind pose on their first call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RE4Company;

/// <summary>Plays the game's PLxx.fcv motions on any mapped transform chain.</summary>
public sealed class OriginalMotion
{
    /// <summary>
    /// Each name is read from disk once and then kept. Names that may be missing are checked
    /// through Exists first.
    /// </summary>
    private static readonly Dictionary<string, FcvClip> clips = new();

    public static FcvClip Clip(string name)
    {
        if (!clips.TryGetValue(name, out var clip))
        {
            clip = new FcvClip(File.ReadAllBytes(Path.Combine(Plugin.AssetPath, "motions", name + ".fcv")));
            clips[name] = clip;
        }
        return clip;
    }

    /// <summary>
    /// Stores negative answers too, so a missing bank costs one disk check.
    /// </summary>
    private static readonly Dictionary<string, bool> motionExists = new(StringComparer.Ordinal);

    public static bool Exists(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // A loaded clip proves its file was read, so the disk is skipped.
        if (clips.ContainsKey(name)) return true;
        if (motionExists.TryGetValue(name, out var cached)) return cached;
        bool exists = File.Exists(Path.Combine(Plugin.AssetPath, "motions", name + ".fcv"));
        motionExists[name] = exists;
        return exists;
    }

    /// <summary>Captures can miss a peculiar bank; the shared bank still says what the body is doing.</summary>
    private string Core(string role)
    {
        // With MotionBank pl0a and role kick, this returns pl0a_kick if that file exists,
        // otherwise pl00_kick.
        string bank = rig.MotionBank + "_" + role;
        return Exists(bank) ? bank : "pl00_" + role;
    }

    /// <summary>
    /// False only for the bow while BowMotionRules forbids aim correction. Other weapons report
    /// true after each Player call.
    /// </summary>
    public bool AimReady { get; private set; } = true;

    private readonly Re4Rig rig;
    /// <summary>
    /// World position from the previous call. Until tracked is set, the first frame measures zero
    /// vertical speed and zero travel.
    /// </summary>
    private Vector3 last;
    private bool tracked;
    /// <summary>
    /// Sample position in the playing clip, in 30 fps frames.
    /// </summary>
    private float frame;
    private string playing = "";
    private bool wasAiming;
    private bool wasCrouching;
    /// <summary>
    /// NaN means no heading has been seen yet, so the first turn rate is zero.
    /// </summary>
    private float lastHeading = float.NaN;
    private float crouchPhase;
    private float airAt;
    private bool wasAirborne;
    private bool wasClimbing;
    private bool ladderDown;
    /// <summary>
    /// Filled on the first call. rest holds bind local positions. fromPosition and fromRotation
    /// hold the posture the current blend starts from.
    /// </summary>
    private Vector3[] rest = Array.Empty<Vector3>();
    private Vector3[] fromPosition = Array.Empty<Vector3>();
    private Quaternion[] fromRotation = Array.Empty<Quaternion>();
    /// <summary>
    /// Blend progress from the old posture (0) to the new clip (1).
    /// </summary>
    private float transition = 1f;
    /// <summary>
    /// Starting at -100 s makes every timer begin already expired.
    /// </summary>
    private float stanceAt = -100f, crouchAt = -100f;
    private string stanceClip = "";
    /// <summary>
    /// Bind positions in body space, keyed by rig bone id. Apply uses them to pick which side the
    /// IK limbs bend toward.
    /// </summary>
    private readonly Dictionary<int, Vector3> bind = new();
    private float ladderAt = -100f, ladderExitAt = -100f;

    public OriginalMotion(Re4Rig rig)
    {
        this.rig = rig;
    }

    public void Player(ActorPose pose, GameObject weapon, float drop)
    {
        Transform[] bones = rig.Bones;
        if (bones.Length == 0) return;
        if (rest.Length == 0)
        {
            // bind is keyed by rig id, while rest and the blend arrays are indexed by bone
            // position. All of them are sized from the bone list seen on this first call.
            foreach (var b in bones) bind[rig.Ids[Array.IndexOf(bones, b)]] = rig.transform.InverseTransformPoint(b.position);
            rest = bones.Select(b => b.localPosition).ToArray();
            fromPosition = (Vector3[])rest.Clone();
            fromRotation = bones.Select(b => b.localRotation).ToArray();
        }
        // Airborne and descent use the body's measured vertical motion.
        float vertical = tracked ? (rig.transform.position.y - last.y) / Mathf.Max(UnityEngine.Time.deltaTime, .001f) : 0f;
        // Horizontal travel only. A step of one unit or more counts as no movement, so teleports
        // do not advance the gait.
        var motionStep = rig.transform.position - last;
        motionStep.y = 0f;
        float measuredMove = tracked && motionStep.magnitude < 1f ? motionStep.magnitude : 0f;
        last = rig.transform.position;
        tracked = true;
        float dt = Mathf.Max(UnityEngine.Time.deltaTime, .001f);
        // Clamped so a zero scale cannot divide the ladder, gait and crouch distances by zero.
        float actorScale = Mathf.Max(.01f, rig.transform.lossyScale.y);
        float speed = measuredMove / dt;
        // Drop is scaled into world units. For example, drop 0.2 at scale 2 gives 0.4, which
        // crouches. Climbing never crouches.
        bool crouching = !pose.Climbing && drop * actorScale > .25f;
        string bank = WeaponSpec.All[pose.Weapon].AnimationBank;
        // wep28 owns both the dedicated bow clips and the object timeline.
        bool bow = bank == "wep28";
        var weaponSpec = WeaponSpec.All[pose.Weapon];
        // Unarmed poses use the wep00 bank.
        string armed = pose.Armed ? bank : "wep00";
        // Speed above 0.08 units/s picks a moving state, and 2.7 splits walk from run. For
        // example, 3 units/s gives run unless the backward test matches.
        string state = speed > .08f
            ? Vector3.Dot(motionStep, -rig.transform.forward) < -.001f
                ? "back"
                : speed > 2.7f ? "run" : "walk"
            : "idle";
        // Each aim toggle restarts the stance timer. Starting to aim queues the draw clip;
        // stopping queues the holster clip.
        if (pose.Aiming != wasAiming)
        {
            wasAiming = pose.Aiming;
            stanceAt = UnityEngine.Time.time;
            stanceClip = armed + (pose.Aiming ? "_draw" : "_holster");
        }
        if (crouching != wasCrouching) { wasCrouching = crouching; crouchAt = UnityEngine.Time.time; }
        float heading = rig.transform.eulerAngles.y;
        // Turning in place faster than thirty degrees per second plays a turn clip.
        float turn = float.IsNaN(lastHeading) ? 0f : Mathf.DeltaAngle(lastHeading, heading) / dt;
        lastHeading = heading;
        // A 2 degree heading change in a 1/30 s frame is 60 degrees/s, so a positive change plays
        // turn_right.
        if (speed <= .08f && Mathf.Abs(turn) > 30f) state = turn > 0f ? "turn_right" : "turn_left";
        string clip = crouching ? Core("crouch") : armed + "_" + state;
        // For one crouch_down or crouch_up clip length after a crouch change, that transition
        // replaces the crouch loop. MaxFrame / 30 converts frames to seconds.
        if (UnityEngine.Time.time - crouchAt < Clip(Core(crouching ? "crouch_down" : "crouch_up")).MaxFrame / 30f)
            clip = Core(crouching ? "crouch_down" : "crouch_up");
        // Non-bow weapons play only the holster here, because draw is queued only while aiming.
        // The bow plays both.
        bool holster = pose.Armed && (bow || !pose.Aiming)
            && Exists(stanceClip) && UnityEngine.Time.time - stanceAt < Clip(stanceClip).MaxFrame / 30f;
        if (holster && !crouching) clip = stanceClip;
        bool reaction = pose.Acting && MercDamageReactions.IsReaction(pose.Action);
        bool acting = pose.Acting && (reaction || pose.Action == "knife" || pose.Action == "kick" || pose.Action == "reload");
        // Order of priority: action, then recent shot, then aim. The pl0a bank borrows pl06_kick.
        if (acting)
            clip = reaction ? Core(pose.Action) : pose.Action == "kick" ? rig.MotionBank == "pl0a" ? "pl06_kick"
                : Core("kick") : pose.Action == "knife" ? Core("knife") : bank + "_reload";
        else if (pose.Armed && UnityEngine.Time.time - pose.ShotAt < (bow ? weaponSpec.Interval
                 : Clip(armed + "_fire").MaxFrame / 30f))
            clip = armed + "_fire";
        else if (pose.Armed && pose.Aiming && !holster) clip = armed + "_aim";
        if (pose.Airborne && !wasAirborne) airAt = UnityEngine.Time.time;
        wasAirborne = pose.Airborne;
        // Rising or level plays jump; falling plays fall.
        if (pose.Airborne && !acting) clip = Core(vertical >= 0f ? "jump" : "fall");
        // Ladder direction is fixed at entry and then follows any vertical motion beyond 0.02.
        if (pose.Climbing && !wasClimbing) { ladderAt = UnityEngine.Time.time; ladderDown = vertical < -.02f; }
        if (!pose.Climbing && wasClimbing) ladderExitAt = UnityEngine.Time.time;
        if (pose.Climbing && Mathf.Abs(vertical) > .02f) ladderDown = vertical < 0f;
        // Ladder entry and exit are separate captures.
        bool enter = pose.Climbing && UnityEngine.Time.time - ladderAt < .35f;
        bool exit = !pose.Climbing && UnityEngine.Time.time - ladderExitAt < .3f && !acting && !pose.Aiming && !pose.Airborne;
        // Climbing overrides every earlier choice, actions included.
        if (pose.Climbing) clip = Core(enter ? ladderDown ? "ladder_down_enter" : "ladder_enter" : ladderDown ? "ladder_down" : "ladder_up");
        else if (exit) clip = Core(ladderDown ? "ladder_down_exit" : "ladder_exit");
        wasClimbing = pose.Climbing;
        // Each switch restarts the frame and the blend. Without the snapshot, the new clip would
        // pop instead of easing in.
        if (clip != playing)
        {
            playing = clip;
            frame = 0f;
            transition = 0f;
            for (int i = 0; i < bones.Length; i++)
            {
                // Blend every switch from the posture already on screen.
                fromPosition[i] = bones[i].localPosition;
                fromRotation[i] = bones[i].localRotation;
            }
        }
        var motion = Clip(clip);
        // Timed clips take their frame from clocks, not from gait distance. This flag also gates
        // the pitch and crouch overlays.
        bool timedMotion = acting || clip.EndsWith("_aim") || clip.EndsWith("_fire");
        // The first matching branch sets the frame. Entry, exit and airborne clips stretch over
        // fixed durations, so 0.175 s into a 0.35 s entry gives half of MaxFrame. Ladder frames
        // follow body-scaled climb distance. The gait branch advances by travel: RootDistance 1.2,
        // MaxFrame 40 and 0.06 moved at scale 1 gives 2 frames, and the modulo wraps the loop.
        // Anything else plays at 30 fps and loops.
        if (enter)
            frame = Mathf.Clamp01((UnityEngine.Time.time - ladderAt) / .35f) * motion.MaxFrame;
        else if (pose.Climbing)
            frame = MotionRules.AdvanceLadder(frame, vertical * dt / actorScale, motion.RootDistance, motion.MaxFrame);
        else if (exit)
            frame = Mathf.Clamp01((UnityEngine.Time.time - ladderExitAt) / .3f) * motion.MaxFrame;
        else if (pose.Airborne && !acting)
            // 0.4 s rise and 0.8 s descent timers.
            frame = Mathf.Clamp01((UnityEngine.Time.time - airAt) / (vertical >= 0f ? .4f : .8f)) * motion.MaxFrame;
        else if (clip.EndsWith("_crouch_down") || clip.EndsWith("_crouch_up"))
            frame = Mathf.Min(motion.MaxFrame, (UnityEngine.Time.time - crouchAt) * 30f);
        else if (holster && clip == stanceClip)
            frame = Mathf.Min(motion.MaxFrame, (UnityEngine.Time.time - stanceAt) * 30f);
        else if (acting)
            // Interaction timing is authoritative; capture length must not
            // restart the clip before the interaction ends.
            frame = Mathf.Clamp01((UnityEngine.Time.time - pose.Started) / Mathf.Max(.01f, pose.Duration)) * motion.MaxFrame;
        else if (clip.EndsWith("_fire"))
            frame = bow ? BowMotionRules.ReleaseFrame(UnityEngine.Time.time - pose.ShotAt, weaponSpec.Interval, motion.MaxFrame)
                : Mathf.Min(motion.MaxFrame, (UnityEngine.Time.time - pose.ShotAt) * 30f);
        else if (!timedMotion && speed > .08f && !crouching && motion.RootDistance > .01f)
            // Bodily distance, not nominal units, selects the cadence phase.
            frame = (frame + measuredMove / actorScale / motion.RootDistance * motion.MaxFrame)
                % Math.Max(1, motion.MaxFrame);
        else frame = (frame + dt * 30f) % Math.Max(1, motion.MaxFrame);
        // Bow reload replaces the frame chosen above, using action progress from 0 to 1.
        if (bow && acting && pose.Action == "reload")
            frame = BowMotionRules.ReloadFrame(Mathf.Clamp01((UnityEngine.Time.time - pose.Started) / Mathf.Max(.01f, pose.Duration)), motion.MaxFrame);
        // The last argument is time since the shot measured in intervals. For example, 0.5 s with
        // interval 1 passes 0.5.
        AimReady = !bow || BowMotionRules.CanCorrectAim(holster && clip == stanceClip, acting, clip.EndsWith("_fire"),
            (UnityEngine.Time.time - pose.ShotAt) / Mathf.Max(.01f, weaponSpec.Interval));
        // Every bone present in a player capture has an authored transform in
        // this clip family. Reset to bind first, then let only that transform
        // own the rotation; restoring the previous frame accumulated into
        // unrelated limb bones. Absent bones remain at bind.
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localPosition = rest[i];
            bones[i].localRotation = Quaternion.identity;
            bones[i].localScale = Vector3.one;
        }
        Apply(motion, frame);
        // Negative pitch selects the _down variant and positive selects _up. The blend weight is
        // the absolute pitch, so 0.5 mixes halfway.
        float lookPitch = Mathf.Clamp(pose.Direction.y, -1f, 1f);
        string pitchClip = clip + (lookPitch < 0f ? "_down" : "_up");
        if (!reaction
            && (timedMotion || (pose.Action == "knife" && pose.Acting))
            && Mathf.Abs(lookPitch) > .01f && Exists(pitchClip))
            BlendPose(Clip(pitchClip), frame, Mathf.Abs(lookPitch));
        // Leg captures cover one cadence; the upper body keeps the timed action.
        if (!reaction && crouching && !pose.Climbing && timedMotion && pose.Action != "kick")
        {
            // Bones with ids 1 to 17 are restored from this snapshot. The crouch loop keeps only
            // id 0 and ids from 18 up. frame % 40 loops the crouch sample.
            var torso = bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
            Apply(Clip(Core("crouch")), frame % 40f);
            for (int i = 0; i < bones.Length; i++)
                if (rig.Ids[i] is > 0 and < 18) { bones[i].localPosition = torso[i].localPosition; bones[i].localRotation = torso[i].localRotation; }
        }
        // Crouch plays the body clip; the gait steps the feet.
        if (crouching && !pose.Airborne && speed > .08f && !acting)
        {
            // The phase advances by body-scaled travel. The second leg runs half a cycle (pi)
            // behind the first.
            crouchPhase = CrouchGait.Advance(crouchPhase, measuredMove / actorScale);
            var local = rig.transform.InverseTransformDirection(motionStep.normalized);
            for (int leg = 0; leg < 2; leg++)
            {
                // Leg chains use ids 18/19/20 and 22/23/24. A missing bone skips that leg only.
                int thigh = leg == 0 ? 18 : 22, shin = leg == 0 ? 19 : 23, foot = leg == 0 ? 20 : 24;
                var tBone = rig.Bone(thigh); var sBone = rig.Bone(shin); var fBone = rig.Bone(foot);
                if (tBone == null || sBone == null || fBone == null) continue;
                var (along, height) = CrouchGait.Step(crouchPhase + (leg == 0 ? 0f : Mathf.PI));
                var target = fBone.position + rig.transform.TransformVector(local * along + Vector3.up * height);
                // The knee pole sits behind the thigh. The foot is then squared to the body's
                // rotation.
                Re4Rig.SolveLimb(tBone, sBone, fBone, target, tBone.position - rig.transform.forward);
                fBone.rotation = rig.transform.rotation;
            }
        }
        if (pose.Grenade.Length > 0 && !pose.Climbing & !acting)
        {
            // A grenade action picks throw or last; otherwise aiming picks aim and anything else
            // picks draw.
            string phase = pose.Acting && pose.Action.StartsWith("grenade")
                ? pose.Action == "grenadelast" ? "last" : "throw"
                : pose.Aiming ? "aim" : "draw";
            // Throws run on the action age. Draw counts up from GrenadeAt for about 0.53 s and
            // then holds frame 15. Aim loops a 40-frame cycle on global time.
            float grenadeFrame = phase is "throw" or "last" ? pose.Age * 30f
                : phase == "draw" ? (UnityEngine.Time.time - pose.GrenadeAt < .53334f
                    ? (UnityEngine.Time.time - pose.GrenadeAt) * 30f : 15f)
                    : UnityEngine.Time.time * 30f % 40f;
            // Clamp before sampling a held trailing channel.
            string holdClip = "wep19_" + phase;
            float held = Mathf.Min(grenadeFrame, Clip(holdClip).MaxFrame);
            // Ids 18 and up are restored from this snapshot, so the legs keep the body clip.
            var before = bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
            Apply(Clip(holdClip), held);
            if ((phase == "aim" || phase == "throw" || phase == "last")
                && Mathf.Abs(lookPitch) > .01f)
                BlendPose(Clip("wep19_" + phase + (lookPitch < 0f ? "_down" : "_up")), grenadeFrame,
                    Mathf.Abs(lookPitch));
            // The holding clip owns only the upper body.
            for (int i = 0; i < bones.Length; i++)
                if (rig.Ids[i] >= 18) { bones[i].localPosition = before[i].localPosition; bones[i].localRotation = before[i].localRotation; }
        }
        // While aiming, the blend completes at once. Otherwise it finishes in 0.1 s. The
        // smoothstep ease gives 0.5 at 0.5 and 0.15625 at 0.25.
        transition = pose.Aiming ? 1f : Mathf.Min(1f, transition + dt * 10f);
        var ease = transition * transition * (3f - 2f * transition);
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localPosition = Vector3.Lerp(fromPosition[i], bones[i].localPosition, ease);
            bones[i].localRotation = Quaternion.Slerp(fromRotation[i], bones[i].localRotation, ease);
        }
        if (weapon != null && (pose.Armed || (pose.Acting && pose.Action == "knife")) && !pose.Climbing)
        {
            // The knife follows the right hand directly. Other weapons use their configured grip
            // bone.
            var gripId = pose.Acting && pose.Action == "knife" ? RigBones.RightHand : HeldWeaponRules.For(pose.Weapon).GripBone;
            var hand = rig.Bone(gripId);
            if (hand != null)
            {
                if (pose.Acting && pose.Action == "knife")
                {
                    weapon.transform.rotation = hand.rotation;
                    weapon.transform.position = hand.position;
                }
                else
                {
                    // Removes the weapon's configured yaw and a frame that looks down with right
                    // as up, so the model's axes follow the hand.
                    weapon.transform.rotation = hand.rotation
                        * Quaternion.Inverse(Quaternion.Euler(0f, HeldWeaponRules.For(pose.Weapon).Yaw, 0f) * Quaternion.LookRotation(Vector3.down, Vector3.right));
                    // The wrist offset is locked to the captured hand, not re-aimed.
                    var wrist = HeldWeaponRules.Wrist(pose.Weapon);
                    // The wrist offset is in weapon space, so it turns with the weapon.
                    weapon.transform.position = hand.position - weapon.transform.TransformVector(new Vector3(wrist.X, wrist.Y, wrist.Z));
                }
                // Support-hand placement is skipped for reactions and knife use.
                if (!reaction && (!pose.Acting || pose.Action != "knife"))
                    HeldWeaponPlacement.Support(rig, weapon, pose);
                if (bow)
                {
                    // Carrying and aiming keep the bow at its 19-frame draw pose.
                    if (!pose.Acting || pose.Action != "knife")
                    {
                        var bowRig = weapon.GetComponentInChildren<Re4Rig>();
                        if (bowRig != null)
                        {
                            // Fire and reload cycle with the body frame, draw follows it, and aim
                            // holds frame 19. Holster runs from 19 down to 0, so half of MaxFrame
                            // gives 9.5.
                            string objectClip = "wep28_object_rest";
                            float objectFrame = 0f;
                            if (clip == "wep28_fire" || clip == "wep28_reload") { objectClip = "wep28_object_cycle"; objectFrame = frame; }
                            else if (clip == "wep28_draw") { objectClip = "wep28_object_draw"; objectFrame = frame; }
                            else if (clip == "wep28_aim") { objectClip = "wep28_object_draw"; objectFrame = 19f; }
                            else if (clip == "wep28_holster") { objectClip = "wep28_object_draw"; objectFrame = 19f * (1f - frame / Mathf.Max(1, motion.MaxFrame)); }
                            bowRig.Scene(objectClip, objectFrame);
                        }
                    }
                }
            }
        }
        // The grenade hand is hidden during reactions. Weapon object motion runs on every call.
        if (!reaction) GrenadeHand.Present(rig, pose);
        WeaponObjectMotion.Apply(weapon, pose);
    }

    /// <summary>
    /// Poses one clip at the given frame with no clip selection or blending. It shares the same
    /// first-call bind capture as Player.
    /// </summary>
    public void Scene(string name, float at)
    {
        Transform[] bones = rig.Bones;
        if (bones.Length == 0) return;
        if (rest.Length == 0)
        {
            foreach (var b in bones) bind[rig.Ids[Array.IndexOf(bones, b)]] = rig.transform.InverseTransformPoint(b.position);
            rest = bones.Select(b => b.localPosition).ToArray();
            fromPosition = (Vector3[])rest.Clone();
            fromRotation = bones.Select(b => b.localRotation).ToArray();
        }
        for (int i = 0; i < bones.Length; i++)
        {
            bones[i].localPosition = rest[i];
            bones[i].localRotation = Quaternion.identity;
            bones[i].localScale = Vector3.one;
        }
        Apply(Clip(name), at);
    }

    /// <summary>
    /// Weight 0 keeps the current posture and weight 1 takes the clip pose. The frame is clamped so
    /// a shorter clip holds its last sample.
    /// </summary>
    private void BlendPose(FcvClip clip, float at, float weight)
    {
        var start = rig.Bones.Select(b => (b.localPosition, b.localRotation)).ToArray();
        Apply(clip, Mathf.Min(at, clip.MaxFrame));
        for (int i = 0; i < rig.Bones.Length; i++)
        {
            var b = rig.Bones[i];
            b.localPosition = Vector3.Lerp(start[i].Item1, b.localPosition, weight);
            b.localRotation = Quaternion.Slerp(start[i].Item2, b.localRotation, weight);
        }
    }

    /// <summary>
    /// Writes sampled tracks onto bones in this order: rotation flags (2 or 0x30), then translation
    /// (4), then scale (8). Kind 1, kind 0x40 and channels 6 and up are ignored. Chain-end parts
    /// are held back as raw targets. Each limb is then solved from them.
    /// </summary>
    private void Apply(FcvClip clip, float at)
    {
        var rawTranslation = new Dictionary<int, Vector3>();
        var rawRotation = new Dictionary<int, Quaternion>();
        // PL00 IK chains reserve translation samples; the two-bone solver below
        // consumes them as raw FCV targets and publishes the resolved endpoints.
        var tracks = clip.Tracks.Where(t => (t.Kind & 0x30) != 0 && t.Kind != 0x40 && t.Channel < 6).ToArray();
        // Maps each chain root to its end part: 7 to 10, 13 to 16, 18 to 20, 22 to 24. Other roots
        // map to -1.
        var ik = new HashSet<int>(tracks.Select(t => t.Part == 7 ? 10 : t.Part == 13 ? 16 : t.Part == 18 ? 20 : t.Part == 22 ? 24 : -1));
        foreach (var track in clip.Tracks)
        {
            if (track.Kind == 1 || track.Kind == 0x40 || track.Channel >= 6) continue;
            var bone = rig.Bone(track.Part);
            if (bone == null) continue;
            var v = Sample(track, at);
            if ((track.Kind & 2) != 0 || (track.Kind & 0x30) != 0)
            {
                var rotation = Rotation(v);
                if (ik.Contains(track.Part)) rawRotation[track.Part] = rotation;
                else bone.localRotation = rotation;
            }
            else if ((track.Kind & 4) != 0)
            {
                if (ik.Contains(track.Part)) rawTranslation[track.Part] = Position(v);
                else bone.localPosition = Position(v);
            }
            else if ((track.Kind & 8) != 0) bone.localScale = v;
        }
        // Each chain needs all three bones and a raw end translation. The target is converted from
        // body space to world space. The bend pole is the cross of the channel's axis with the
        // bind span, turned through the upper bone.
        foreach (var track in tracks)
        {
            int mid = track.Part == 7 ? 8 : track.Part == 13 ? 14 : track.Part == 18 ? 19 : track.Part == 22 ? 23 : -1;
            int end = track.Part == 7 ? 10 : track.Part == 13 ? 16 : track.Part == 18 ? 20 : track.Part == 22 ? 24 : -1;
            var upper = rig.Bone(track.Part); var lower = rig.Bone(mid); var foot = rig.Bone(end);
            if (upper == null || lower == null || foot == null || !rawTranslation.TryGetValue(end, out var local)) continue;
            var target = rig.transform.TransformPoint(local);
            // Use the bind body side as an actual right-handed facing. Left-handed
            // cross products mirror the knee and invert forearm twist.
            var span = bind[end] - bind[track.Part];
            var outward = -Vector3.Cross(track.Channel switch { 0 => Vector3.up, 1 => Vector3.down, 2 => Vector3.right, 3 => Vector3.left, 4 => Vector3.back, _ => Vector3.forward }, span).normalized;
            var pole = Vector3.Cross(upper.TransformDirection(outward), target - upper.position).normalized;
            // When the target lies almost along the pole axis, the current knee or elbow direction
            // is used instead.
            if (pole.sqrMagnitude < .01f) pole = lower.position - upper.position;
            Re4Rig.SolveLimb(upper, lower, foot, target, upper.position + pole);
            // A raw end rotation is body-relative, so it is composed with the body rotation.
            if (rawRotation.TryGetValue(end, out var footRotation))
                foot.rotation = rig.transform.rotation * footRotation;
            // Bones 6 and 12 take half of the upper bone's local rotation.
            var twist = rig.Bone(track.Part == 7 ? 6 : track.Part == 13 ? 12 : -1);
            if (twist != null)
                twist.localRotation = Quaternion.Slerp(Quaternion.identity, upper.localRotation, 0.5f);
        }
    }

    private static Vector3 Sample(FcvClip.Track track, float at)
    {
        // Reads the three axis curves at the same frame.
        return new Vector3(track.Axes[0].At(at), track.Axes[1].At(at), track.Axes[2].At(at));
    }

    /// <summary>
    /// Scales by 1/1000 and negates Z, which flips handedness. For example, (100, 0, 200) becomes
    /// (0.1, 0, -0.2).
    /// </summary>
    private static Vector3 Position(Vector3 v) => new(v.x * .001f, v.y * .001f, -v.z * .001f);
    private static Quaternion Rotation(Vector3 v)
    {
        // Radians to degrees, composed as Z, then -Y, then -X. The sign flips match the negated Z
        // in Position.
        return Quaternion.AngleAxis(v.z * Mathf.Rad2Deg, Vector3.forward)
            * Quaternion.AngleAxis(-v.y * Mathf.Rad2Deg, Vector3.up)
            * Quaternion.AngleAxis(-v.x * Mathf.Rad2Deg, Vector3.right);
    }
}
