/*
 * Poses a weapon's own model rig from the actor pose. Weapons whose template is not 5 only get
 * their bank's rest clip at frame 0, when that clip exists. Template 5 picks a clip through
 * WeaponObjectRules and scrubs it proportionally through a reload or a fire window.
 */
using UnityEngine;

namespace RE4Company;

internal static class WeaponObjectMotion
{
    public static void Apply(GameObject weapon, ActorPose pose)
    {
        if (weapon == null || WeaponSpec.Template(pose.Weapon) == 21 || pose.Acting && pose.Action == "knife") return;
        var rig = weapon.GetComponentInChildren<Re4Rig>(true);
        if (rig == null) return;
        if (WeaponSpec.Template(pose.Weapon) != 5) { string restClip = WeaponSpec.All[pose.Weapon].AnimationBank + "_object_rest"; if (OriginalMotion.Exists(restClip)) rig.Scene(restClip, 0f); return; }
        bool visible = pose.Armed && !pose.Climbing;
        bool reload = pose.Acting && pose.Action == "reload";
        // The window is wep03_fire's last frame divided by 30, so a MaxFrame of 15 gives 0.5 s.
        float fireWindow = OriginalMotion.Clip("wep03_fire").MaxFrame / 30f;
        bool firing = Time.time >= pose.ShotAt && Time.time - pose.ShotAt < fireWindow;
        string clip = WeaponObjectRules.Clip(visible, firing, reload, pose.Loaded == 0, pose.ReloadWasEmpty);
        var animation = OriginalMotion.Clip(clip);
        float frame = 0f;
        if (visible && reload) frame = WeaponObjectRules.Frame(pose.Age, pose.Duration, animation.MaxFrame);
        else if (visible && firing) frame = WeaponObjectRules.Frame(Time.time - pose.ShotAt, fireWindow, animation.MaxFrame);
        rig.Scene(clip, frame);
    }
}
