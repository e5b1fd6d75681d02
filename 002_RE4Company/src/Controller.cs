/*
 * Drives the local player's RE4 controls each frame. Tick reads keyboard and mouse bindings,
 * checks what the player may do, and turns presses into named requests through Session.Request.
 * The checks run in a fixed priority, and each early return stops later bindings from being read
 * that frame. Menu handling saves and restores the cursor around the attaché case and Merchant
 * screens, closing in two steps through ClosingMenu and FinishMenuClose. UpdateGun keeps a
 * fallback weapon model attached to the camera, and LateTick aims the laser from the first weapon
 * model it finds.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Linq; using GameNetcodeStuff; using Newtonsoft.Json; using UnityEngine; using UnityEngine.InputSystem; using UnityEngine.UI; using Unity.Netcode;
namespace RE4Company;
/// <summary>
/// Instance points at the most recently constructed controller; StateRevision counts session
/// resets; ReloadUntil and nextRequest are Time.time deadlines.
/// </summary>
public sealed class Controller{public static Controller? Instance;public bool Aiming,CaseOpen,MerchantOpen,ManualUnequipped;public int StateRevision;public float HitUntil,Recoil,ReloadUntil;
private CursorLockMode oldLock;private bool oldCursor;private GameObject? gun;private float nextRequest;
/// <summary>
/// Prefers the network manager's local player and falls back to the round's.
/// </summary>
public static PlayerControllerB? Player=>GameNetworkManager.Instance?.localPlayerController??StartOfRound.Instance?.localPlayerController;
public bool MenuOpen=>CaseOpen||MerchantOpen||ClosingMenu;
public bool ClosingMenu{get;private set;}
public bool InputOverlay=>MenuOpen||PickupReveal.Active;
/// <summary>
/// The first matching reason wins, so this order decides which blocker is reported; an empty string
/// means Ready.
/// </summary>
public string BlockReason{get{var p=Player;if(p==null)return"waiting for local player";if(!p.isPlayerControlled)return"player control not assigned";if(!LeonSuit.IsLeon(p))return"normal suit equipped";if(p.isPlayerDead)return"player dead";if(p.isGrabbingObjectAnimation)return"picking up item";if(p.inTerminalMenu)return"terminal open";if(p.isTypingChat)return"chat open";if(NativeInteractions.For(p).BlocksActions)return"native "+NativeInteractions.For(p).Kind.ToString().ToLowerInvariant();if(p.inSpecialInteractAnimation)return"interacting";if(p.isClimbingLadder)return"climbing ladder";if(p.inSpecialMenu)return"native special menu open";if(p.inAnimationWithEnemy||MercRestraints.Held(p.actualClientId)>=0f)return"enemy animation";if(p.quickMenuManager?.isMenuOpen==true)return"pause menu open";return"";}}
public bool Ready=>BlockReason.Length==0;
/// <summary>
/// NoticeUntil is compared with unscaled time, so the startup notice lasts until 20 seconds of
/// unscaled time, and each Toast shows for 5 seconds.
/// </summary>
public bool Armed=true;public Loadout State=new();public string Notice="RE4 GAMEPLAY  |  F6 outfit mode  •  I attaché case  •  E Merchant";public float NoticeUntil=20f;
private readonly AimLaser laser=new();
public Controller(){Instance=this;}
/// <summary>
/// Closes an open menu first so the cursor is restored, and sets visibleWeapon to -1 so UpdateGun
/// rebuilds the gun model.
/// </summary>
internal void ResetSession(){if(MenuOpen)FinishMenuClose();State=new();StateRevision++;Armed=true;Aiming=false;ManualUnequipped=false;ReloadUntil=HitUntil=Recoil=nextRequest=0;visibleWeapon=-1;if(gun!=null){UnityEngine.Object.Destroy(gun);gun=null;}PlayerPatches.ResetCameraState();}
private int visibleWeapon=-1;
public void Toast(string text){Notice=text;NoticeUntil=UnityEngine.Time.unscaledTime+5f;}
public void SetMenu(bool inventory,bool merchant){
  // A Merchant request is dropped unless the player is near a Merchant and it is the current
  // interaction target.
  if(merchant&&(Player==null||!MerchantWorld.Nearby(Player)||InteractionSelection.Resolve(Player,false).Kind!=InteractionTargetKind.Merchant))return;
  // Closing only sets ClosingMenu and returns; the menu stays open until FinishMenuClose runs, and
  // a second close request does not replay the cancel sound.
  if(!inventory&&!merchant&&MenuOpen){if(!ClosingMenu)UiAudio.Play("cancel");ClosingMenu=true;return;}
  // Cursor state is saved only on a change from closed to open, so switching between case and
  // Merchant keeps the state from before either was opened.
  if(!MenuOpen&&(inventory||merchant)){MenuCamera.Begin(Player);UiAudio.Play("open");oldLock=UnityEngine.Cursor.lockState;oldCursor=UnityEngine.Cursor.visible;}
  ClosingMenu=false;CaseOpen=inventory;MerchantOpen=merchant;
  if(MenuOpen&&UnityEngine.Application.isFocused){UnityEngine.Cursor.lockState=UnityEngine.CursorLockMode.Confined;UnityEngine.Cursor.visible=true;}}
/// <summary>
/// Restores the saved cursor only while still connected with a live, controlled player; otherwise
/// the cursor is left unlocked and visible.
/// </summary>
public void FinishMenuClose(){SharedStorage.Close();MenuCamera.End();ClosingMenu=false;CaseOpen=MerchantOpen=false;bool restore=Session.Connected&&Player!=null&&Player.isPlayerControlled&&!Player.isPlayerDead;UnityEngine.Cursor.lockState=restore?oldLock:UnityEngine.CursorLockMode.None;UnityEngine.Cursor.visible=!restore||oldCursor;}

/// <summary>
/// Recoil decays toward 0 at 4 units per second; while a binding is being captured, no other input
/// is read.
/// </summary>
public void Tick(){var k=Keyboard.current;var m=Mouse.current;if(k==null||m==null)return;Recoil=Mathf.MoveTowards(Recoil,0,Time.deltaTime*4);var p=Player;if(NativeBindings.Capturing){Aiming=false;return;}
// Outfit toggle: when CanToggle refuses, only a notice is shown, and otherwise the opposite mode
// is requested; either way the rest of Tick is skipped.
if(p!=null&&OutfitMode.CanUseSuit(p.currentSuitID)&&!NativeInteractions.For(p).BlocksActions&&p.isPlayerControlled&&!p.isPlayerDead&&!p.isGrabbingObjectAnimation&&!MenuOpen&&!PickupReveal.Active&&!p.isTypingChat&&!p.inTerminalMenu&&!p.inSpecialInteractAnimation&&!p.inAnimationWithEnemy&&!p.isClimbingLadder&&p.quickMenuManager?.isMenuOpen!=true&&!KickAction.Active(p)&&ModBindings.Pressed("OutfitMode")){if(!OutfitMode.CanToggle(p.isInHangarShipRoom,p.isInsideFactory))Toast("Return to the ship to change RE4 outfit mode");else Session.Request("outfitmode",OutfitMode.Enabled(p)?0:1);return;}
// Quick turn rotates the player 180° and drops aim, then input handling continues.
if(p!=null&&Ready&&!InputOverlay&&!KickAction.Active(p)&&!p.isClimbingLadder&&!p.inSpecialInteractAnimation&&ModBindings.Pressed("QuickTurn")){p.transform.Rotate(0,180,0);Aiming=false;}
// A pickup reveal or lever pose stops further input but keeps the weapon visibility up to date.
if(PickupReveal.Active){Aiming=false;RefreshWeaponVisibility();return;}
if(p!=null&&NativeLeverPose.Active(p)){Aiming=false;RefreshWeaponVisibility();return;}
if(p!=null&&!NativeInteractions.For(p).BlocksActions&&LeonSuit.IsLeon(p)&&!p.isPlayerDead&&!MenuOpen&&!p.isTypingChat&&!p.inTerminalMenu&&p.quickMenuManager?.isMenuOpen!=true&&ModBindings.Pressed("Flashlight"))Session.Request("flashlight",0);
// With a melee attachment present, Kick and Attack map straight to kick and knife, and the normal
// combat path below is skipped.
if(p!=null&&LeonSuit.IsLeon(p)&&!p.isPlayerDead&&!MenuOpen&&NativeMelee.Attached(p)!=null&&!p.isTypingChat&&!p.inTerminalMenu&&p.quickMenuManager?.isMenuOpen!=true){if(ModBindings.Pressed("Kick"))SendCombat("kick");if(ModBindings.Pressed("Attack"))SendCombat("knife");Aiming=false;return;}
// When input is blocked, any open menu is closed and the gun is hidden.
if(!Ready){Aiming=false;if(MenuOpen)FinishMenuClose();if(gun!=null)gun.SetActive(false);return;}
if(ModBindings.Pressed("Voice")&&!AshleyCompanion.Input(Player))LeonVoice.Request(3,Player);
if(ModBindings.Pressed("FirstPerson")){Plugin.FirstPersonCamera.Value=!Plugin.FirstPersonCamera.Value;OriginalCamera.Reset();}
if(!NativeModalInput.Consumed&&ModBindings.Pressed("Inventory"))SetMenu(!CaseOpen,false);
// Escape first lets NativeMenus step back one level, and closes the menu only when no step was
// taken.
if(k.escapeKey.wasPressedThisFrame&&MenuOpen){if(!(NativeMenus.Instance?.Back()??false))SetMenu(false,false);return;}
if(MenuOpen){Aiming=false;if(UnityEngine.Application.isFocused){UnityEngine.Cursor.lockState=UnityEngine.CursorLockMode.Confined;UnityEngine.Cursor.visible=true;}return;}
// Aiming needs a weapon or a grenade; holding Aim sets it, and an armed player also stays aiming
// until the reload ends.
Aiming=(Armed||State.Grenade.Length>0)&&!NativeInteractions.For(p).BlocksCombat&&(ModBindings.Held("Aim")||(Armed&&Time.time<ReloadUntil));
QuickSlots.Input(k,m);
// Drop priority: the grenade first, then the armed weapon unless a native tool HUD is shown,
// otherwise the native held object, sent by its network id formatted in invariant culture.
if(ModBindings.Pressed("Drop")){if(State.Grenade.Length>0){var g=State.Items.FirstOrDefault(i=>!i.IsNative&&i.Kind==State.Grenade);if(g!=null)Session.Request("drop",0,default,g.CaseId);}else if(Armed&&!NativeInteractions.For(p).ToolHud){int i=State.Items.FindIndex(x=>!x.IsNative&&x.Kind==WeaponSpec.All[State.Weapon].Name);if(i>=0)Session.Request("drop",i,default,State.Items[i].CaseId);}else{var held=Player.currentlyHeldObjectServer;if(held!=null)Session.Request("nativedrop",0,default,held.NetworkObjectId.ToString(System.Globalization.CultureInfo.InvariantCulture));}return;}
// While aiming with a grenade, Attack throws along the camera's forward direction and skips
// firing.
if(Aiming&&State.Grenade.Length>0&&ModBindings.Pressed("Attack")){var g=State.Items.FirstOrDefault(i=>!i.IsNative&&i.Kind==State.Grenade);if(g!=null)Session.Request("throwgrenade",0,Player.gameplayCamera.transform.forward,g.CaseId);return;}
if(ModBindings.Pressed("Heal"))Session.Request("heal",0);
if(!NativeInteractions.For(p).BlocksCombat&&ModBindings.Pressed("Kick"))SendCombat("kick");
// Attack without aim uses the knife only when armed or holding nothing, so native held items keep
// their own use.
if(!NativeInteractions.For(p).BlocksCombat&&ModBindings.Pressed("Attack")&&!Aiming){if(Armed||Player.currentlyHeldObjectServer==null)SendCombat("knife");}
if(Armed){
 if(!NativeInteractions.For(p).BlocksCombat&&State.Weapon>=0&&State.Weapon<WeaponSpec.All.Length){
  if(Aiming&&ModBindings.Pressed("Reload")&&Time.time>=ReloadUntil)Session.Request("reload",1);
  bool semi=!WeaponSpec.All[State.Weapon].Automatic;
  // Semi-automatic weapons fire once per press and automatic ones on every held frame. nextRequest
  // spaces requests by the weapon's interval (an interval of 0.25 allows at most four per second),
  // and nothing fires during a reload.
  if(Aiming&&(semi?ModBindings.Pressed("Attack"):ModBindings.Held("Attack"))&&Time.time>=nextRequest&&Time.time>=ReloadUntil){nextRequest=Time.time+State.Interval(State.Weapon);SendCombat("fire");}
 }
}
UpdateGun();}
/// <summary>
/// Kick is sent only while its prompt shows. The target starts 150 units along the camera, moves to
/// the first world hit (triggers ignored), and then Medallions.Aim and ExplorationAim.Target may
/// redirect it, in that order.
/// </summary>
private void SendCombat(string op){PlayerControllerB player=Player;if(op=="kick"&&!KickAction.PromptVisible(player,this))return;Camera camera=player.gameplayCamera;Vector3 target=camera.transform.position+camera.transform.forward*150f;if(Physics.Raycast(camera.transform.position,camera.transform.forward,out var hit,150f,WorldMask,QueryTriggerInteraction.Ignore))target=hit.point;target=Medallions.Aim(camera.transform.position,camera.transform.forward,150f,target);target=ExplorationAim.Target(camera,target);Session.Request(op,State.Weapon,target);}
/// <summary>
/// The local player uses its CharacterController height; other players use the fixed crouching or
/// standing height.
/// </summary>
public static float BodyHeight(PlayerControllerB player)=>player==Player&&player.thisController!=null?player.thisController.height:player.isCrouching?MotionRules.CrouchingHeight:MotionRules.StandingHeight;
/// <summary>
/// Combat origin sits at 90% of body height above the feet.
/// </summary>
public static Vector3 CombatOrigin(PlayerControllerB player)=>player.transform.position+Vector3.up*(BodyHeight(player)*.9f);
public static int WorldMask=>StartOfRound.Instance!=null?StartOfRound.Instance.collidersAndRoomMaskAndDefault:-5;
private bool WorldWeaponPresentation=>Avatars.LocalVisualRoot!=null||Avatars.LocalWeaponVisible;
/// <summary>
/// This check also requires Ready, and the fallback gun hides whenever a world or avatar weapon is
/// being shown.
/// </summary>
public void RefreshWeaponVisibility(){ if(gun!=null)gun.SetActive(Ready&&Armed&&!NativeInteractions.For(Player).BlocksCombat&&!InputOverlay&&!NativeLeverPose.Active(Player)&&!WorldWeaponPresentation); }
/// <summary>
/// Rebuilds the model only when the weapon index changes. Position blends from hip to aim, and
/// recoil lifts and pulls the gun back. A reload dips it by sin(progress × π), so halfway through
/// it is 0.18 lower and pitched by 25°.
/// </summary>
private void UpdateGun(){var p=Player;if(gun==null||visibleWeapon!=State.Weapon){if(gun!=null)UnityEngine.Object.Destroy(gun);visibleWeapon=State.Weapon;gun=Assets.Weapon(State.Weapon);gun.transform.SetParent(p.gameplayCamera.transform,false);gun.transform.localScale=Vector3.one*1.36003526f;}gun.SetActive(Armed&&!NativeInteractions.For(Player).BlocksCombat&&!InputOverlay&&!NativeLeverPose.Active(Player)&&!WorldWeaponPresentation);gun.transform.localPosition=Vector3.Lerp(new Vector3(.24f,-.25f,.48f),new Vector3(.17f,-.17f,.48f),Aiming?1:0)+new Vector3(0,Recoil*.03f,-Recoil*.08f);float reload=Time.time<ReloadUntil?Mathf.Sin(Mathf.Clamp01(1-(ReloadUntil-Time.time)/State.ReloadTime(State.Weapon))*Mathf.PI):0;gun.transform.localPosition+=Vector3.down*(reload*.18f);gun.transform.localRotation=Quaternion.Euler(-Recoil*13+reload*25,0,reload*-12);}
internal GameObject FallbackWeapon=>gun;
/// <summary>
/// The laser uses the first-person model first, then the avatar weapon, then this fallback gun.
/// </summary>
public void LateTick()=>laser.Tick(this,FirstPersonViewModel.Weapon??Avatars.LocalWeapon??gun);

/// <summary>
/// Closes an open menu after destroying the gun, so the cursor state is restored on teardown.
/// </summary>
public void Dispose(){laser.Dispose();if(gun!=null)UnityEngine.Object.Destroy(gun);if(MenuOpen)FinishMenuClose();}}
