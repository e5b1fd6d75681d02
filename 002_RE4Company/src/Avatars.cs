/*
 * Replaces each player's native body with a character model and keeps it posed, armed and placed
 * every frame. Tick walks every player script in turn: Outfit Mode takes precedence, players
 * outside the Leon suit get their native body back, and living Leon-suited players get an Avatar
 * that is built once and then driven from that client's Presentation state. The static fields
 * publish the local player's root, renderers, weapon and light anchor for other code, and Tick
 * resets them at the start of every call. Restore undoes a replacement by putting back the
 * renderer flags, visor camera and animator culling captured when the avatar was created.
 * RefreshNativePoses, Attachment and HandPoint all read the instance registered by the most recent
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
#pragma warning disable CS0169,CS0414

namespace RE4Company;

public sealed class Avatars
{
    /// <summary>
    /// Keyed by actualClientId, this holds the first rig without a SharedRig for each player.
    /// Attachment falls back to it, and Restore, ForgetPeer and Clear remove its entries.
    /// </summary>
    static readonly Dictionary<ulong,Re4Rig> bodies=new();
    /// <summary>
    /// Set by the constructor. The static helpers consult only this instance, and when it is null
    /// they return early or fall back.
    /// </summary>
    static Avatars current;
    /// <summary>
    /// Reset to null at the start of every Tick and refilled only when the local player has a model
    /// in that frame.
    /// </summary>
    internal static GameObject LocalVisualRoot;
    internal static Renderer[] LocalBody=Array.Empty<Renderer>();
    /// <summary>
    /// Holds the live avatars. Entries are removed through Restore, except entries whose key has
    /// become null; at the end of Tick those only have their root destroyed.
    /// </summary>
    readonly Dictionary<PlayerControllerB,Avatar> players=new();

    public static bool LocalWeaponVisible{get;private set;}
    public static GameObject LocalWeapon{get;private set;}
    public static Transform LocalLightAnchor{get;private set;}

    /// <summary>
    /// Registers this object as the one the static helpers use, so a later construction replaces
    /// it.
    /// </summary>
    public Avatars() { current=this; }

    // Players are updated after model animators. Reapply current native motion before their
    // renderers submit so source idle/turn/movement clips and climbing frames are final.
    internal static void RefreshNativePoses()
    {
        if(current==null) return;
        foreach(var pair in current.players)
        {
            PlayerControllerB player=pair.Key;
            if(player==null) continue;
            var interaction=NativeInteractions.For(player);
            // Only players whose native interaction owns the upper body are re-posed. Their held
            // weapon and knife are hidden for the frame.
            if(!interaction.UpperPose) continue;
            // Rigs that have a SharedRig are skipped both here and in Tick, so only standalone
            // rigs are driven directly.
            foreach(Re4Rig rig in pair.Value.Rigs) if(rig!=null&&rig.SharedRig==null) NativePoseBridge.Apply(player,rig,interaction,false);
            if(pair.Value.Weapon!=null) pair.Value.Weapon.SetActive(false);
            if(pair.Value.Knife!=null) pair.Value.Knife.SetActive(false);
        }
    }

    // Networked attachment anchors. Outfit Mode wins over every original skin.
    public static Transform Attachment(PlayerControllerB player,bool head)
    {
        // External addon models take precedence even over Outfit Mode. If the head or chest anchor
        // is missing, the model root is used instead.
        if(current!=null&&current.players.TryGetValue(player,out Avatar replacement)&&replacement.External)
        {
            Transform selected=head?replacement.CustomHead:replacement.CustomChest;
            return selected==null?replacement.Root.transform:selected;
        }
        if(OutfitMode.Enabled(player)) return OutfitAvatars.Attachment(player,head);
        // Otherwise this returns the registered rig's HeadTop or Spine2 bone, or the rig transform
        // if that bone is missing. It returns null when no rig is recorded for this client.
        if(!bodies.TryGetValue(player.actualClientId,out Re4Rig original)||original==null) return null;
        Transform bone=original.Bone(head?RigBones.HeadTop:RigBones.Spine2);
        return bone==null?original.transform:bone;
    }

    internal static Vector3 HandPoint(PlayerControllerB player)
    {
        // The order differs from Attachment: here Outfit Mode is checked before external avatars.
        if(OutfitMode.Enabled(player)) return OutfitAvatars.HandPoint(player);
        if(current!=null&&current.players.TryGetValue(player,out Avatar avatar))
        {
            if(avatar.External&&avatar.CustomHand!=null) return avatar.CustomHand.position;
            // Non-external avatars use the right-hand bone of the first standalone rig.
            Transform hand=avatar.Rigs.FirstOrDefault(r=>r.SharedRig==null)?.Bone(RigBones.RightHand);
            if(hand!=null) return hand.position;
        }
        // When nothing else is found, the point is 0.35 units ahead of the combat origin along the
        // body's facing.
        return Controller.CombatOrigin(player)+player.thisPlayerBody.forward*0.35f;
    }

    /// <summary>
    /// The local outputs are rebuilt from scratch on each call, so any path that skips the local
    /// player leaves them null or empty.
    /// </summary>
    public void Tick()
    {
        LocalVisualRoot=null;
        LocalBody=Array.Empty<Renderer>();
        LocalWeaponVisible=false;
        LocalWeapon=null;
        LocalLightAnchor=null;
        // When the session is disconnected or no round exists, every avatar is restored and
        // dropped.
        if(!Session.Connected||StartOfRound.Instance==null) {Clear();return;}
        foreach(PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if(player==null) continue;
            // Outfit Mode is an exclusive presentation. Remove legacy Leon gameplay
            // models immediately when it is enabled.
            if(!Plugin.LeonAvatars.Value && !OutfitMode.Enabled(player))
            {
                if(players.TryGetValue(player,out Avatar stale)) { Restore(player,stale); players.Remove(player); }
                OutfitAvatars.Forget(player);
                continue;
            }
            // Only living, controlled outfit players are presented. A dead or uncontrolled outfit
            // player falls through to Forget and the Leon path below.
            if(OutfitMode.Enabled(player)&&player.isPlayerControlled&&!player.isPlayerDead)
            {
                if(players.TryGetValue(player,out Avatar legacy)) { Restore(player,legacy); players.Remove(player); }
                OutfitAvatars.Present(player);
                if(player==Controller.Player)
                {
                    LocalVisualRoot=OutfitAvatars.LocalRoot;
                    OriginalCamera.ModelScale=1.3600353f;
                    LocalWeaponVisible=OutfitAvatars.LocalWeapon!=null;
                    LocalWeapon=OutfitAvatars.LocalWeapon;
                    LocalLightAnchor=OutfitAvatars.Attachment(player,false);
                }
                continue;
            }
            OutfitAvatars.Forget(player);
            // Players who are not wearing the Leon suit get the native body back.
            if(!LeonSuit.IsLeon(player))
            {
                if(players.TryGetValue(player,out Avatar original)) { Restore(player,original); players.Remove(player); }
                continue;
            }
            // Dead or uncontrolled players keep their avatar with its root deactivated, so it can
            // be shown again without a rebuild.
            if(!player.isPlayerControlled||player.isPlayerDead)
            {
                if(players.TryGetValue(player,out Avatar hidden)) hidden.Root.SetActive(false);
                continue;
            }
            PlayableCharacter metadata=PlayableCharacters.For(player);
            // Switching character tears down and rebuilds the model, and also resets the camera
            // for the local player.
            if(players.TryGetValue(player,out Avatar existing)&&existing.Character!=metadata.Key) { Restore(player,existing); players.Remove(player); if(player==Controller.Player) OriginalCamera.Reset(); }
            if(!players.TryGetValue(player,out Avatar avatar))
            {
                GameObject model=Assets.Character(metadata);
                // An addon model counts as external only when it has a CreateModel hook and
                // contains no Re4Rig. External models take the addon's transform instead of being
                // sized to standing height.
                bool external=metadata.Addon?.CreateModel!=null && model.GetComponentsInChildren<Re4Rig>().Length==0;
                if(external) AddonContent.Transform(model.transform,metadata.Addon.ModelTransform);
                else Assets.SizeCharacter(model,MotionRules.StandingHeight);
                // GroundOffset is the model height after sizing. It is reused every frame as the
                // vertical offset above the player.
                avatar=new(){Root=model,Character=metadata.Key,GroundOffset=model.transform.position.y,Rigs=model.GetComponentsInChildren<Re4Rig>()};
                players.Add(player,avatar);
                // The native animator's culling mode is saved for Restore and set to
                // AlwaysAnimate, which keeps it animating while its renderers are forced off.
                avatar.NativeCulling=player.playerBodyAnimator.cullingMode;
                player.playerBodyAnimator.cullingMode=AnimatorCullingMode.AlwaysAnimate;
                avatar.Body=model.GetComponentsInChildren<Renderer>();
                // Head renderers are chosen by name prefix on the character key; for example, key
                // leon matches names starting leon_head, leon_face or leon_hair. The branches
                // below may replace this set.
                avatar.Head=[.. model.GetComponentsInChildren<Renderer>().Where(r=>r.name.StartsWith(metadata.Key+"_head")||r.name.StartsWith(metadata.Key+"_face")||r.name.StartsWith(metadata.Key+"_hair"))];
                avatar.External=external;
                if(external)
                {
                    var definition=metadata.Addon;
                    avatar.CustomHand=AddonContent.Anchor(model,definition.RightHandPath);
                    avatar.CustomHead=AddonContent.Anchor(model,definition.HeadPath);
                    avatar.CustomChest=AddonContent.Anchor(model,definition.ChestPath);
                    // For external models the head set is every renderer under the head anchor, or
                    // empty when the anchor is missing.
                    avatar.Head=avatar.CustomHead==null?Array.Empty<Renderer>():avatar.CustomHead.GetComponentsInChildren<Renderer>();
                }
                else if(metadata.ReferenceKind>=0)
                {
                    // Characters with a ReferenceKind select head renderers by the donor
                    // character's key instead.
                    string donor=PlayableCharacters.All[metadata.ReferenceKind].Key;
                    avatar.Head=[.. model.GetComponentsInChildren<Renderer>().Where(r=>r.name.StartsWith(donor+"_head")||r.name.StartsWith(donor+"_face")||r.name.StartsWith(donor+"_hair"))];
                }
                // The original forceRenderingOff value of each native LOD is recorded once here so
                // that Restore can put it back.
                foreach(SkinnedMeshRenderer source in new[]{player.thisPlayerModel,player.thisPlayerModelLOD1,player.thisPlayerModelLOD2})
                    if(source!=null){avatar.Hidden[source]=source.forceRenderingOff;source.forceRenderingOff=true;}
                if(player==Controller.Player)
                {
                    // Only the local player's visor renderers and visor camera are tracked,
                    // together with their earlier state.
                    if(player.localVisor!=null) foreach(Renderer visor in player.localVisor.GetComponentsInChildren<Renderer>(true)) avatar.VisorRenderers[visor]=visor.forceRenderingOff;
                    avatar.VisorCamera=player.visorCamera;
                    avatar.VisorWasEnabled=player.visorCamera!=null&&player.visorCamera.enabled;
                    Plugin.Log($"{metadata.Name} assembled with original model attachments; {avatar.VisorRenderers.Count} local visor renderers tracked for shoulder view; hand-mounted combat rig enabled at {2.5f:0.00} game-unit standing height.");
                }
            }
            // Native meshes are hidden again on every frame, not only at creation.
            foreach(var source in avatar.Hidden) if(source.Key!=null) source.Key.forceRenderingOff=true;
            Re4Rig rig=avatar.Rigs.FirstOrDefault(r=>r.SharedRig==null);
            if(rig!=null) bodies[player.actualClientId]=rig;
            bool local=player==Controller.Player;
            if(local){LocalBody=avatar.Body;LocalVisualRoot=avatar.Root;}
            // First-person presentation owns the local body.
            bool firstPerson=local;
            foreach(var visor in avatar.VisorRenderers) if(visor.Key!=null) visor.Key.forceRenderingOff=firstPerson||visor.Value;
            if(avatar.VisorCamera!=null)
            {
                // VisorHidden remembers last frame's choice, so the camera is set back to its
                // recorded value only when this player stops hiding it.
                if(firstPerson) avatar.VisorCamera.enabled=false;
                else if(avatar.VisorHidden) avatar.VisorCamera.enabled=avatar.VisorWasEnabled;
            }
            avatar.VisorHidden=firstPerson;
            // The local head is hidden only when the gameplay camera is within 0.65 units of the
            // combat origin.
            bool localHead=local&&Vector3.Distance(player.gameplayCamera.transform.position,Controller.CombatOrigin(player))<0.65f;
            foreach(var head in avatar.Head) head.forceRenderingOff=localHead;
            avatar.Root.SetActive(true);
            if(player.thisPlayerModelArms!=null&&local) player.thisPlayerModelArms.forceRenderingOff=true;
            // Leon rigs sit GroundOffset above the player and are turned 180 degrees about Y.
            // External models use the addon offset in body space and the addon's Euler rotation.
            avatar.Root.transform.position=player.transform.position+(avatar.External
                ?player.thisPlayerBody.TransformDirection(AddonContent.ToVector3(metadata.Addon.ModelTransform.Offset))
                :Vector3.up*avatar.GroundOffset);
            avatar.Root.transform.rotation=Quaternion.Euler(0f,player.thisPlayerBody.eulerAngles.y+(avatar.External?0:180),0f)*(avatar.External?Quaternion.Euler(AddonContent.ToVector3(metadata.Addon.ModelTransform.EulerAngles)):Quaternion.identity);
            var state=Presentation.Get(player.actualClientId);
            if(local)state.Climbing=player.isClimbingLadder;
            // Airborne latches: once set, it stays true until the player is grounded or climbing,
            // even after the falling flags clear.
            state.Airborne=!player.isClimbingLadder&&player.thisController!=null&&!player.thisController.isGrounded&&(state.Airborne||player.isFallingFromJump||player.isFallingNoJump);
            // Only the local client writes the combat fields from Controller; remote states keep
            // whatever Presentation holds for that client.
            if(local)
            {
                Controller state_controller=Controller.Instance;
                state.Armed=state_controller.Armed&&!state_controller.InputOverlay&&!state.Climbing;
                state.Aiming=state_controller.Aiming;
                Presentation.Weapon(state,state_controller.State.Weapon);
                // While any grenade is held, Loaded is 0; otherwise it is the loaded count for the
                // current weapon index.
                state.Loaded=state_controller.State.Grenade.Length>0?0:state_controller.State.Loaded[state.Weapon];
                state.Direction=player.gameplayCamera.transform.forward;
            }
            // Held is negative when the player is not restrained. A restrained player's state is
            // replaced by the restraint pose.
            bool restrained=MercRestraints.Held(player.actualClientId)>=0f;
            if(restrained)state=MercRestraints.Pose(player.actualClientId,state);
            // A native interaction owns the upper body.
            var nativeInteraction=NativeInteractions.For(player);
            // Native interactions and lever poses both clear Armed and Aiming, which later hides
            // the weapon and skips aim correction.
            if(nativeInteraction.UpperPose){state.Armed=false;state.Aiming=false;}
            bool levering=NativeLeverPose.Active(player);
            if(levering){state.Armed=false;state.Aiming=false;}
            // The weapon model is rebuilt only when the weapon index changes. Unless the weapon
            // uses its original mount, its scale is 1.3600353 divided by the root's X scale; for
            // example, a root scale of 0.68 gives about 2.0.
            if(avatar.Weapon==null||avatar.WeaponIndex!=state.Weapon)
            {
                if(avatar.Weapon!=null) UnityEngine.Object.Destroy(avatar.Weapon);
                avatar.Weapon=Assets.Weapon(state.Weapon);
                avatar.Weapon.transform.SetParent(avatar.Root.transform,false);
                avatar.Weapon.transform.localScale=HeldWeaponRules.OriginalMount(state.Weapon)?Vector3.one:Vector3.one*(1.3600353f/Mathf.Max(0.01f,avatar.Root.transform.lossyScale.x));
                avatar.WeaponIndex=state.Weapon;
            }
            // Hand posing for Leon rigs uses the donor key when one exists. External models are
            // animated by AddonContent instead.
            if(!avatar.External)WeaponHands.Apply(avatar.Root,metadata.ReferenceKind>=0?PlayableCharacters.All[metadata.ReferenceKind].Key:metadata.Key,state,nativeInteraction.UpperPose);
            // The knife shows only while the player is acting with action knife and no native
            // upper-body pose. It is rebuilt when its kind changes and is otherwise kept while
            // inactive.
            bool knifeActive=!nativeInteraction.UpperPose&&state.Acting&&state.Action=="knife";
            if(knifeActive)
            {
                if(avatar.Knife==null||avatar.KnifeKind!=state.KnifeKind)
                {
                    if(avatar.Knife!=null) UnityEngine.Object.Destroy(avatar.Knife);
                    avatar.KnifeKind=state.KnifeKind;
                    avatar.Knife=Assets.Knife(state.KnifeKind);
                    avatar.Knife.transform.SetParent(avatar.Root.transform,false);
                }
            }
            if(avatar.External)
            {
                // Velocity is the frame's movement in model-local space. The first tracked frame,
                // or a jump of 3 units or more, gives zero so that the jump does not read as
                // speed.
                Vector3 delta=avatar.Root.transform.position-avatar.LastPosition;
                Vector3 velocity=avatar.PositionTracked&&delta.magnitude<3f
                    ?avatar.Root.transform.InverseTransformDirection(delta/Mathf.Max(0.001f,Time.deltaTime))
                    :Vector3.zero;
                avatar.LastPosition=avatar.Root.transform.position;
                avatar.PositionTracked=true;
                AddonContent.Animate(metadata,avatar.Root,player,state,nativeInteraction.UpperPose|levering,velocity);
                // Held items are parented to the custom hand on every frame with zeroed offsets
                // and unit scale, which overrides the scale set at creation.
                Transform hand=avatar.CustomHand??avatar.Root.transform;
                avatar.Weapon.transform.SetParent(hand,false);
                avatar.Weapon.transform.localPosition=Vector3.zero;
                // Weapons without a CreateHeldModel hook get a fixed corrective rotation; addon
                // held models keep identity.
                avatar.Weapon.transform.localRotation=WeaponSpec.All[state.Weapon].Addon?.CreateHeldModel!=null?Quaternion.identity:Quaternion.Inverse(Quaternion.LookRotation(Vector3.down,Vector3.right));
                avatar.Weapon.transform.localScale=Vector3.one;
                if(avatar.Knife!=null)
                {
                    avatar.Knife.transform.SetParent(hand,false);
                    avatar.Knife.transform.localPosition=Vector3.zero;
                    avatar.Knife.transform.localRotation=Quaternion.identity;
                }
            }
            avatar.Weapon.SetActive(state.Armed&&!knifeActive&&!state.Climbing&&!nativeInteraction.UpperPose);
            if(avatar.Knife!=null) avatar.Knife.SetActive(knifeActive&&!levering);
            // The local body height is sampled immediately; remote heights ease toward it.
            avatar.BodyHeight=local?Controller.BodyHeight(player):Mathf.MoveTowards(avatar.BodyHeight,Controller.BodyHeight(player),Time.deltaTime*8f);
            float deltaHeight=MotionRules.CrouchDrop(avatar.BodyHeight,avatar.Root.transform.lossyScale.y);
            foreach(Re4Rig bodyRig in avatar.Rigs) if(bodyRig.SharedRig==null)
            {
                // Each standalone rig receives the state, the active held object (the knife while
                // knifing, otherwise the weapon) and the crouch drop.
                bodyRig.Player(state,knifeActive?avatar.Knife:avatar.Weapon,deltaHeight);
                if(bodyRig.WeaponAimReady)
                {
                    // Remote clients animate only from networked Presentation, never from
                    // the local camera.
                    if(local||HeldWeaponRules.OriginalMount(state.Weapon))
                    {
                        // The local target is the laser point within the weapon's range, while
                        // remote players aim 100 units along the networked direction. The local
                        // player is skipped until ReloadUntil passes.
                        if(state.Armed&&state.Aiming&&!state.Acting&&!knifeActive&&!state.Climbing&&(!local||Time.time>=Controller.Instance.ReloadUntil)) SourceGripAim.Actor(bodyRig,avatar.Weapon,local?AimLaser.Target(player.gameplayCamera,WeaponSpec.All[state.Weapon].Range):Controller.CombatOrigin(player)+state.Direction*100f,state);
                    }
                }
                if(restrained)
                {
                    // A capture clip takes priority and plays at 30 frames per held second,
                    // clamped to its last frame; for example, 0.5 s held gives frame 15.
                    string impactClip=CombatImpact.CaptureClip?.Invoke(player.actualClientId)??"";
                    if(impactClip.Length>0)
                    {
                        float impactFrame=MercRestraints.Held(player.actualClientId)*30f;
                        bodyRig.Scene(impactClip,Mathf.Min(impactFrame,OriginalMotion.Clip(impactClip).MaxFrame));
                    }
                    else if(!MercRestraints.Escaping(player.actualClientId))
                    {
                        // Unless the player is escaping, the neck hold loops at 30 fps; with 40
                        // frames, 2 s held gives 60 mod 40 = 20. Max(1, …) keeps the modulus from
                        // being zero.
                        float heldSeconds=MercRestraints.Held(player.actualClientId);
                        float end=Mathf.Max(1,OriginalMotion.Clip("player_neck_hold").MaxFrame);
                        bodyRig.Scene("player_neck_hold",heldSeconds*30f%end);
                    }
                }
                // Lever and native-interaction poses are applied after Player, so on this rig they
                // override it.
                if(levering) NativeLeverPose.Apply(player,bodyRig);
                if(nativeInteraction.UpperPose) NativePoseBridge.Apply(player,bodyRig,nativeInteraction,false);
                // When an unarmed player carries an item other than a key, the right arm reaches
                // to the item holder in rig space. For two-handed items the left arm also reaches,
                // 0.15 units to the right.
                if(!nativeInteraction.UpperPose&&!knifeActive&&!levering&&!state.Armed&&!state.Climbing&&player.currentlyHeldObjectServer!=null&&player.currentlyHeldObjectServer is not KeyItem)
                {
                    Transform source=local?player.localItemHolder:player.serverItemHolder;
                    Vector3 holderLocal=bodyRig.transform.InverseTransformPoint(source.position);
                    bodyRig.Arm(true,holderLocal,new Vector3(-0.65f,1.2f,0.1f),source.rotation);
                    if(player.twoHanded) bodyRig.Arm(false,holderLocal+Vector3.right*0.15f,new Vector3(0.6f,1.2f,0.1f),source.rotation);
                }
            }
            if(local)
            {
                OriginalCamera.ModelScale=1.3600353f;
                // The light anchor prefers the custom chest, then the standalone rig's Spine2
                // bone, then the root.
                LocalLightAnchor=avatar.CustomChest??avatar.Rigs.FirstOrDefault(candidate=>candidate.SharedRig==null)?.Bone(RigBones.Spine2)??avatar.Root.transform;
                LocalWeaponVisible=state.Armed;
                // While knifing, LocalWeaponVisible can stay true even though LocalWeapon is null.
                LocalWeapon=LocalWeaponVisible&&!knifeActive?avatar.Weapon:null;
            }
        }
        Controller.Instance.RefreshWeaponVisibility();
        // Destroyed players compare equal to null under Unity's equality operator. Their models
        // are destroyed and their entries dropped without Restore.
        foreach(PlayerControllerB stale in players.Keys.Where(p=>p==null).ToArray()) { if(players[stale].Root!=null) UnityEngine.Object.Destroy(players[stale].Root); players.Remove(stale); }
    }

    /// <summary>
    /// Puts back the recorded native mesh and visor flags, the visor camera and the animator
    /// culling, and turns the arms renderer back on. It then clears the pose caches and destroys
    /// the model. A null player skips the player-side steps.
    /// </summary>
    static void Restore(PlayerControllerB p,Avatar avatar)
    {
        if(p!=null)
        {
            NativeLeverPose.Forget(p);
            bodies.Remove(p.actualClientId);
        }
        foreach(var source in avatar.Hidden) if(source.Key!=null) source.Key.forceRenderingOff=source.Value;
        foreach(var visor in avatar.VisorRenderers) if(visor.Key!=null) visor.Key.forceRenderingOff=visor.Value;
        // The camera is re-enabled only if this avatar was the one hiding it.
        if(avatar.VisorCamera!=null&&avatar.VisorHidden) avatar.VisorCamera.enabled=avatar.VisorWasEnabled;
        if(p!=null&&p.playerBodyAnimator!=null) p.playerBodyAnimator.cullingMode=avatar.NativeCulling;
        if(p!=null&&p.thisPlayerModelArms!=null) p.thisPlayerModelArms.forceRenderingOff=false;
        foreach(Re4Rig rig in avatar.Rigs) NativePoseBridge.Forget(rig);
        if(avatar.Root!=null) UnityEngine.Object.Destroy(avatar.Root);
    }
    // Drops a departing peer's avatar and restores its native renderers.
    internal static void ForgetPeer(PlayerControllerB player)
    {
        // The client's rig entry is dropped even when no avatar exists for the player.
        bodies.Remove(player.actualClientId);
        if(current!=null&&current.players.TryGetValue(player,out Avatar avatar)) { current.players.Remove(player); Restore(player,avatar); }
    }
    /// <summary>
    /// Tears down the outfit, lever and rig caches along with every avatar, and resets the local
    /// weapon and light outputs.
    /// </summary>
    void Clear() { OutfitAvatars.Clear(); NativeLeverPose.Clear(); bodies.Clear(); foreach(var pair in players) Restore(pair.Key,pair.Value); players.Clear(); LocalWeaponVisible=false; LocalWeapon=null; LocalLightAnchor=null; }
    public void Dispose() => Clear();

    /// <summary>
    /// Per-player replacement state: the model, held items and motion tracking, plus the native
    /// values captured for Restore.
    /// </summary>
    sealed class Avatar
    {
        public GameObject Root,Weapon,Knife;
        public string Character="leon",KnifeKind="";
        /// <summary>
        /// WeaponIndex -1 and an empty KnifeKind mean nothing has been built yet.
        /// </summary>
        public int WeaponIndex=-1;
        public float BodyHeight=MotionRules.StandingHeight;
        public Vector3 LastPosition;
        public bool PositionTracked,External;
        public Transform CustomHand,CustomHead,CustomChest;
        public float GroundOffset;
        public Re4Rig[] Rigs=[];
        /// <summary>
        /// Maps each native LOD renderer to its forceRenderingOff value from before the
        /// replacement.
        /// </summary>
        public Dictionary<Renderer,bool> Hidden=[];
        public Renderer[] Body=[],Head=[];
        // Original fps helmet/visor renderers: hidden while the local player is
        // first-person; restored when the model is toggled off.
        public Dictionary<Renderer,bool> VisorRenderers=[];
        public Camera VisorCamera;
        public bool VisorWasEnabled,VisorHidden;
        public AnimatorCullingMode NativeCulling;
    }
}
