/*
 * Drives each player's native employee mesh from a hidden RE4 character rig, so the player keeps
 * their own suit while posing like the RE4 character. Present builds a per-player View on first
 * use, plays the rig from the current combat pose, copies limb rotations onto the native bones and
 * moves the held weapon or knife into the native hand. The bone rotations and renderer states it
 * changes are recorded in the View, so ReleasePose and Forget can put the native model back.
 * Forget and Clear also destroy the rig object and restore animator culling.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
namespace RE4Company;
public static class OutfitAvatars {
 /// <summary>
 /// Holds one View per player. Entries whose player object has been destroyed are removed at the
 /// start of Present.
 /// </summary>
 static readonly Dictionary<PlayerControllerB,View> views=new();
 internal static GameObject LocalRoot=>Controller.Player is {} p&&views.TryGetValue(p,out var v)?v.Source:null;
 public static GameObject LocalWeapon{get;private set;}
 /// <summary>
 /// A bone found by the model-replacement compatibility layer wins. Otherwise the native head or
 /// chest cached in the view is used, and null comes back when the player has no view.
 /// </summary>
 public static Transform Attachment(PlayerControllerB p,bool head){var name=head?"spine.004":"spine.003";var t=ModelReplacementCompat.Bone(p,name);return t??(views.TryGetValue(p,out var v)?(head?v.Head:v.Chest):null);}
 /// <summary>
 /// The rig stays invisible and only supplies bone poses. Its starting height becomes Floor, the
 /// offset kept above the player's feet, and it is yawed 180 degrees from the body.
 /// </summary>
 static View Create(PlayerControllerB p){var v=new View{Source=Assets.Character(PlayableCharacters.All[0])};Assets.SizeCharacter(v.Source,2.5f);v.Floor=v.Source.transform.position.y;v.Source.transform.position=p.transform.position+Vector3.up*v.Floor;v.Source.transform.rotation=Quaternion.Euler(0,p.thisPlayerBody.eulerAngles.y+180,0);v.Rig=v.Source.GetComponent<Re4Rig>();v.Invisible=v.Source.GetComponentsInChildren<Renderer>(true);foreach(var r in v.Invisible)r.forceRenderingOff=true;var bones=p.thisPlayerModel.bones.Where(b=>b!=null).ToArray();
  Transform FindBone(string[] names)=>bones.FirstOrDefault(b=>names.Contains(b.name));
  // Maps one rig chain, given as source bone indices, to native bones using the first matching
  // name. HandOffset is the rotation from the rig's rest end bone to the native end bone's bind
  // pose in world space. When the bind pose index is missing, the bone's current rotation is used
  // instead. Only arm chains (first below 18) bind fingers, and when that succeeds the offset is
  // rebuilt from the palm.
  void Limb(int first,int middle,int last,string[] upperNames,string[] middleNames,string[] endNames){var limb=new EmployeeWeaponPose.Limb{Upper=FindBone(upperNames),Middle=FindBone(middleNames),End=FindBone(endNames),SourceUpper=first,SourceMiddle=middle,SourceEnd=last};var rest=v.Rig.Bone(last);if(limb.End&&rest){var skin=p.thisPlayerModel;var index=Array.IndexOf(skin.bones,limb.End);var bind=skin.sharedMesh.bindposes;var native=index>=0&&index<bind.Length?(skin.transform.localToWorldMatrix*bind[index].inverse).rotation:limb.End.rotation;limb.HandOffset=Quaternion.Inverse(rest.rotation)*native;if(first<18){limb.Fingers=EmployeeFingerPose.Bind(limb.End,bones,last==RigBones.RightHand,t=>NativePoseBridge.Rest(skin,t));if(limb.Fingers!=null)limb.HandOffset=EmployeeFingerPose.SourcePalm(last==RigBones.RightHand)*Quaternion.Inverse(limb.Fingers.PalmLocal);}}v.Limbs.Add(limb);}
  // Limbs are added in a fixed order: right arm at 0, left arm at 1, right leg at 2 and left leg
  // at 3. Later code indexes the arms by that position.
  Limb(7,8,10,new[]{"arm.R_upper","arm.R","UpperArm_R","RightArm"},new[]{"arm.R_lower","forearm.R","LowerArm_R","RightForeArm"},new[]{"hand.R","Hand_R","RightHand"});Limb(13,14,16,new[]{"arm.L_upper","arm.L","UpperArm_L","LeftArm"},new[]{"arm.L_lower","forearm.L","LowerArm_L","LeftForeArm"},new[]{"hand.L","Hand_L","LeftHand"});Limb(18,19,20,new[]{"thigh.R","UpperLeg_R","RightUpLeg"},new[]{"shin.R","LowerLeg_R","RightLeg"},new[]{"foot.R","Foot_R","RightFoot"});Limb(22,23,24,new[]{"thigh.L","UpperLeg_L","LeftUpLeg"},new[]{"shin.L","LowerLeg_L","LeftLeg"},new[]{"foot.L","Foot_L","LeftFoot"});
  v.Head=FindBone(new[]{"spine.004","head","Head"})??p.playerGlobalHead;v.Chest=FindBone(new[]{"spine.003","spine.002","Spine2","Chest"})??p.upperSpine;
  // Only the first state seen for a renderer is stored, so Forget restores what it was before the
  // view existed.
  void Track(Renderer r){if(r&&!v.Renderers.ContainsKey(r))v.Renderers[r]=(r.forceRenderingOff,r.enabled,r.shadowCastingMode);}Track(p.thisPlayerModel);Track(p.thisPlayerModelLOD1);Track(p.thisPlayerModelLOD2);
  // The arms and visor renderers are tracked only for the local player. The previous culling mode
  // is saved so Forget can restore it.
  if(p==Controller.Player){Track(p.thisPlayerModelArms);if(p.localVisor)foreach(var r in p.localVisor.GetComponentsInChildren<Renderer>(true))Track(r);v.Visor=p.visorCamera;v.VisorEnabled=v.Visor&&v.Visor.enabled;}v.Culling=p.playerBodyAnimator.cullingMode;p.playerBodyAnimator.cullingMode=AnimatorCullingMode.AlwaysAnimate;Plugin.Log("Current-outfit RE4 presentation attached; native mesh and suit retained.");return v;}
 /// <summary>
 /// Undoes the latest limb overrides by writing back the local rotations captured before they were
 /// applied.
 /// </summary>
 public static void ReleasePose(PlayerControllerB p){if(!views.TryGetValue(p,out var v))return;foreach(var old in v.Rotations)if(old.Key)old.Key.localRotation=old.Value;v.Rotations.Clear();}
 /// <summary>
 /// Removes views whose player Unity reports as destroyed, then creates this player's view on first
 /// use.
 /// </summary>
 public static void Present(PlayerControllerB p) { foreach (var k in views.Keys.Where(k => k == null).ToArray()) Forget(k);
  if (!views.TryGetValue(p, out var v)) views[p] = v = Create(p); bool local = p == Controller.Player;
  if (local) RefreshVisibility(p);
  foreach (var r in v.Invisible) if (r) r.forceRenderingOff = true;
  // For the local player, the pose is filled from live controller state, and a grenade in hand
  // reports 0 loaded rounds. Restraints get the final say over the pose.
  var pose = Presentation.Get(p.actualClientId); if (local) { var controller = Controller.Instance; pose.Climbing = p.isClimbingLadder; pose.Armed = controller.Armed && !controller.InputOverlay && !pose.Climbing; pose.Aiming = controller.Aiming; Presentation.Weapon(pose, controller.State.Weapon); pose.Loaded = controller.State.Grenade.Length > 0 ? 0 : controller.State.Loaded[pose.Weapon]; pose.Direction = p.gameplayCamera.transform.forward; } pose = MercRestraints.Pose(p.actualClientId, pose);
  // The weapon model is rebuilt only when the weapon index changes. Unless the mount rule keeps
  // scale 1, the local scale is divided by the rig's lossy scale so world size stays fixed; a
  // lossy scale of 2 gives 0.68. The divisor is floored at 0.01.
  bool nativeUpper = NativeInteractions.For(p).UpperPose; bool upper = NativeLeverPose.Active(p) || p.inSpecialInteractAnimation || nativeUpper; bool action = pose.Acting && pose.Action == "knife", kicking = pose.Acting && pose.Action == "kick"; if (!v.Weapon || v.WeaponIndex != pose.Weapon) { if (v.Weapon) UnityEngine.Object.Destroy(v.Weapon); v.Weapon = Assets.Weapon(pose.Weapon); v.Weapon.transform.SetParent(v.Source.transform, false); v.Weapon.transform.localScale = HeldWeaponRules.OriginalMount(pose.Weapon) ? Vector3.one : Vector3.one * (1.3600353f / Mathf.Max(.01f, v.Source.transform.lossyScale.x)); v.WeaponIndex = pose.Weapon; } if (action) { if (!v.Knife || v.KnifeKind != pose.KnifeKind) { if (v.Knife) UnityEngine.Object.Destroy(v.Knife); v.KnifeKind = pose.KnifeKind; v.Knife = Assets.Knife(pose.KnifeKind); v.Knife.transform.SetParent(v.Source.transform, false); } }
  // Holding a native item, climbing, knifing, kicking or a native upper-body animation each hide
  // the RE4 weapon.
  var humanLowerRetained = p.currentlyHeldObjectServer != null; bool showWeapon = pose.Armed && !action && !kicking && !upper && !pose.Climbing && !humanLowerRetained;
  var restrained = MercRestraints.Held(p.actualClientId) >= 0f;
  // The holster clip is recomputed only when the carried weapon changes. Duration is the clip's
  // last frame at 30 frames per second, so frame 45 gives 1.5 seconds. It stays 0 when the index
  // is out of range or the motion file is absent.
  var carriedWeapon = v.Release.Weapon; if (v.LowerWeapon != carriedWeapon) { v.LowerWeapon = carriedWeapon; v.LowerClip = carriedWeapon >= 0 && carriedWeapon < WeaponSpec.All.Length ? WeaponSpec.All[carriedWeapon].AnimationBank + "_holster" : ""; v.LowerDuration = v.LowerClip.Length > 0 && File.Exists(Path.Combine(Plugin.AssetPath, "motions", v.LowerClip + ".fcv")) ? OriginalMotion.Clip(v.LowerClip).MaxFrame / 30f : 0; }
  // Each of these states counts as an exclusive action passed to Release.Update.
  var lowerClip = v.LowerClip; bool exclusiveAction = upper || pose.Climbing || action || kicking || restrained || pose.Grenade.Length > 0 || humanLowerRetained || local && Controller.Instance.InputOverlay;
  // A positive lowerAge means the holster motion is playing.
  float lowerAge = v.Release.Update(showWeapon, pose.Weapon, exclusiveAction, Time.time, v.LowerDuration); v.Weapon.SetActive(showWeapon); if (v.Knife) v.Knife.SetActive(action && !upper && !pose.Climbing);
  v.Source.transform.position = p.transform.position + Vector3.up * v.Floor; v.Source.transform.rotation = Quaternion.Euler(0, p.thisPlayerBody.eulerAngles.y + 180, 0);
  // The rig is seeded once with the current weapon's idle clip before its first pose.
  if (!v.PoseReady) { v.Rig.Scene(WeaponSpec.All[pose.Weapon].AnimationBank + "_idle", 0); v.PoseReady = true; }
  float suitScale = v.Source.transform.lossyScale.y;
  v.Rig.Player(pose, action ? v.Knife : v.Weapon, MotionRules.CrouchDrop(Controller.BodyHeight(p), suitScale));
  // Time since release is converted to frames at 30 per second and clamped to the clip's last
  // frame.
  if (lowerAge > 0) v.Rig.Scene(lowerClip, Mathf.Min(OriginalMotion.Clip(lowerClip).MaxFrame, (Time.time - v.Release.ReleasedAt) * 30));
  if (v.Rig.WeaponAimReady && showWeapon && pose.Aiming && !pose.Acting) SourceGripAim.Actor(v.Rig, v.Weapon, local ? AimLaser.Target(p.gameplayCamera, WeaponSpec.All[pose.Weapon].Range) : Controller.CombatOrigin(p) + pose.Direction * 100, pose);
  // Restraint time picks the capture clip's frame the same way: 30 per second, capped at the last
  // frame.
  if (restrained) { string capture = CombatImpact.CaptureClip?.Invoke(p.actualClientId) ?? ""; if (capture.Length > 0) { var clip = OriginalMotion.Clip(capture); v.Rig.Scene(capture, Mathf.Min(MercRestraints.Held(p.actualClientId) * 30, clip.MaxFrame)); } }
  // Rotations is emptied first, so ReleasePose only undoes this call's overrides. During the
  // holster, the weapon is passed as null and the carried weapon's grip bone is used.
  v.Rotations.Clear(); if (!upper && !pose.Climbing) { if (showWeapon || action || kicking || restrained || pose.Grenade.Length > 0 || lowerAge > 0) { int grip = action ? RigBones.RightHand : HeldWeaponRules.For(lowerAge > 0 ? carriedWeapon : pose.Weapon).GripBone; EmployeeWeaponPose.Apply(v.Limbs,v.Rig,lowerAge>0?null:(action?v.Knife:v.Weapon), grip, v.Rotations, kicking || restrained, showWeapon || lowerAge > 0, null); if (lowerAge > 0) EmployeeWeaponPose.Release(v.Rotations, lowerAge); } }
  ModelReplacementCompat.Pose(p);
  // Grip bone 16 selects limb 1, the left arm; any other grip uses limb 0, the right arm. The held
  // object is shifted by the gap between the compatibility layer's hand and the posed native hand.
  if (showWeapon || action) { int grip = action ? RigBones.RightHand : HeldWeaponRules.For(pose.Weapon).GripBone; var end = v.Limbs[grip == 16 ? 1 : 0].End; var native = ModelReplacementCompat.Bone(p, grip == 16 ? "hand.L" : "hand.R"); var held = action ? v.Knife : v.Weapon; if (end && native && held) held.transform.position += native.position - end.position; }
  if(local) LocalWeapon=showWeapon?v.Weapon:null; }
 /// <summary>
 /// Falls back to a point 0.35 units ahead of the combat origin when there is no view or the rig
 /// lacks a right-hand bone.
 /// </summary>
 internal static Vector3 HandPoint(PlayerControllerB p)=>views.TryGetValue(p,out var v)&&v.Rig.Bone(RigBones.RightHand) is {} hand?hand.position:Controller.CombatOrigin(p)+p.thisPlayerBody.forward*.35f;
 /// <summary>
 /// Acts only for the local player in outfit mode. Body meshes are hidden while a replacement model
 /// is present. Otherwise they render with shadows when the camera is 0.65 units or more from the
 /// combat origin, and show only shadows when closer. Other tracked renderers stay hidden, except
 /// the first-person arms while the native camera is active. The visor camera is switched off.
 /// </summary>
 public static void RefreshVisibility(PlayerControllerB p){if(!OutfitMode.Enabled(p)||p!=Controller.Player||!views.TryGetValue(p,out var v))return;bool remotePresent=ModelReplacementCompat.Refresh(p);bool cameraDetached=Vector3.Distance(p.gameplayCamera.transform.position,Controller.CombatOrigin(p))>=.65f;foreach(var pair in v.Renderers){var r=pair.Key;if(!r)continue;bool original=r==p.thisPlayerModel||r==p.thisPlayerModelLOD1||r==p.thisPlayerModelLOD2;if(original){r.forceRenderingOff=remotePresent;if(!remotePresent){r.shadowCastingMode=cameraDetached?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;if(r==p.thisPlayerModel)r.enabled=true;}}else r.forceRenderingOff=r!=p.thisPlayerModelArms||!NativeInteractions.For(p).NativeCamera;}if(v.Visor)v.Visor.enabled=false;}
 /// <summary>
 /// Restores saved renderer states, bone rotations, the visor camera and the culling mode before
 /// destroying the rig.
 /// </summary>
 public static void Forget(PlayerControllerB p){if(!views.TryGetValue(p,out var v))return;foreach(var r in v.Renderers)if(r.Key){r.Key.forceRenderingOff=r.Value.Forced;r.Key.enabled=r.Value.Enabled;r.Key.shadowCastingMode=r.Value.Shadow;}foreach(var old in v.Rotations)if(old.Key)old.Key.localRotation=old.Value;if(v.Visor)v.Visor.enabled=v.VisorEnabled;if(p&&p.playerBodyAnimator)p.playerBodyAnimator.cullingMode=v.Culling;if(v.Source)UnityEngine.Object.Destroy(v.Source);views.Remove(p);if(p==Controller.Player)LocalWeapon=null;}
 public static void Clear(){foreach(var p in views.Keys.ToArray())Forget(p);LocalWeapon=null;}
 /// <summary>
 /// WeaponIndex -1 and LowerWeapon -2 make the first Present build a weapon and compute a holster
 /// clip.
 /// </summary>
 sealed class View{public GameObject Source,Weapon,Knife;public Re4Rig Rig;public float Floor;public bool PoseReady;public float LowerDuration;public Camera Visor;public bool VisorEnabled;public AnimatorCullingMode Culling;public string KnifeKind="";public int WeaponIndex=-1;public Renderer[]Invisible=Array.Empty<Renderer>();public readonly EmployeeWeaponTransition Release=new();public int LowerWeapon=-2;public string LowerClip="";public Transform Head,Chest;public readonly List<EmployeeWeaponPose.Limb>Limbs=new();public readonly Dictionary<Renderer,(bool Forced,bool Enabled,ShadowCastingMode Shadow)>Renderers=new();public readonly Dictionary<Transform,Quaternion>Rotations=new();}
}
