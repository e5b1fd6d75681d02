/*
 * Harmony patches that bend the local player's PlayerControllerB frame around this mod's
 * controller. Before Update, they undo last frame's pose and camera changes, freeze movement
 * during a kick or reload, and open an input-override lease that the Update postfix and finalizer
 * restore. The LateUpdate prefix puts back the camera snapshot, and the postfix takes a new one
 * before the menu, capture, scope or third-person view changes it. The input-callback prefixes
 * return false to skip the game's own handler, and two small patches tick the plugin from
 * StartOfRound and keep the quick menu shut while the overlay is open.
 */
using System.Collections.Generic; using BepInEx; using BepInEx.Configuration; using HarmonyLib; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System; using System.Collections; using System.Globalization; using System.Linq; using System.Reflection; using System.Text; using System.Xml; using System.Xml.Serialization; using TMPro; using BepInEx.Logging; using GameNetcodeStuff; using UnityEngine; using UnityEngine.AI; using UnityEngine.Events; using UnityEngine.EventSystems; using UnityEngine.Networking; using UnityEngine.Rendering; using UnityEngine.Rendering.HighDefinition; using UnityEngine.SceneManagement; using UnityEngine.UI; using Unity.Netcode; using UnityEngine.InputSystem; using Object=UnityEngine.Object;
namespace RE4Company;
/// <summary>
/// Pose and camera are released first so Update reads the game's own values; the plugin is ticked
/// only from the owner's instance.
/// </summary>
[HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB))]internal static class PlayerPatches{[HarmonyPatch("Update"),HarmonyPrefix]private static void BeforeUpdate(GameNetcodeStuff.PlayerControllerB __instance,ref Vector3 ___walkForce,out InputOverrideLease __state){__state=default;OutfitAvatars.ReleasePose(__instance);ReleaseCamera(__instance);if(__instance.IsOwner&&Plugin.Instance!=null)Plugin.Instance.Tick();
  Controller c=Controller.Instance;if(c==null||__instance!=Controller.Player)return;
  bool kick=KickAction.Active(__instance);bool reload=LeonSuit.IsLeon(__instance)&&Time.time<c.ReloadUntil;
  // Zeroing both the input vector and the private walk force stops the player in place while a
  // kick or reload runs.
  if(kick||reload){__instance.moveInputVector=Vector2.zero;___walkForce=Vector3.zero;}
  // The lease starts on a kick or reload, or when Ready and either the overlay is open or the
  // player is armed and aiming.
  if(kick||reload||c.Ready&&(c.InputOverlay||c.Armed&&c.Aiming))__state.Begin(ref __instance.disableMoveInput,ref __instance.disableLookInput,c.InputOverlay);}

/// <summary>
/// The same restore also runs in the finalizer below, which Harmony calls even when Update throws.
/// </summary>
[HarmonyPatch("Update"),HarmonyPostfix]private static void AfterUpdate(GameNetcodeStuff.PlayerControllerB __instance,ref InputOverrideLease __state){__state.Restore(ref __instance.disableMoveInput,ref __instance.disableLookInput);}
[HarmonyPatch("Update"),HarmonyFinalizer]private static void FinalizeUpdate(GameNetcodeStuff.PlayerControllerB __instance,ref InputOverrideLease __state){__state.Restore(ref __instance.disableMoveInput,ref __instance.disableLookInput);}
/// <summary>
/// On the native-camera path it returns before any snapshot, so cameraChanged stays false (the
/// prefix cleared it) and the next ReleaseCamera restores nothing.
/// </summary>
[HarmonyPatch("LateUpdate"),HarmonyPostfix]private static void AfterCamera(GameNetcodeStuff.PlayerControllerB __instance,float ___cameraUp){Controller c=Controller.Instance;if(c==null||__instance!=Controller.Player||!LeonSuit.IsLeon(__instance)||__instance.isPlayerDead||__instance.inTerminalMenu||__instance.inAnimationWithEnemy)return;if(NativeInteractions.For(__instance).NativeCamera&&!c.InputOverlay){MenuCamera.Remember(__instance);Plugin.Instance?.LateTick();OutfitAvatars.RefreshVisibility(__instance);return;}Camera cam=__instance.gameplayCamera;
  // The projection counts as default only if all 16 elements lie within 0.0001 of a fresh
  // Perspective matrix built from the same fov, aspect and clip planes; otherwise ReleaseCamera
  // assigns the saved matrix back.
  cameraParent=cam.transform.parent;cameraPosition=cam.transform.localPosition;cameraFov=cam.fieldOfView;cameraRotation=cam.transform.localRotation;cameraProjection=cam.projectionMatrix;{Matrix4x4 expected=Matrix4x4.Perspective(cameraFov,cam.aspect,cam.nearClipPlane,cam.farClipPlane);cameraProjectionDefault=true;for(int i=0;i<16;i++)if(Mathf.Abs(expected[i]-cameraProjection[i])>.0001f)cameraProjectionDefault=false;}cameraChanged=true;
  if(c.InputOverlay){MenuCamera.Apply(__instance,c,___cameraUp);Plugin.Instance?.LateTick();OutfitAvatars.RefreshVisibility(__instance);return;}
  // When a capture view takes the camera, the scope, third-person and feedback steps are all
  // skipped.
  bool captured=CaptureView.Apply(__instance);
  if(!captured){
    // scopedProjection tells ReleaseCamera that the projection matrix was changed too.
    if(ScopeView.Active){scopedProjection=true;ScopeView.Camera(cam);}
    else if(!Plugin.UseFirstPersonView){OriginalCamera.Apply(__instance,c,___cameraUp);}
    else{OriginalCamera.Reset();if(c.Aiming)cam.fieldOfView=StateFov(c.State.Weapon);}}
  if(!captured&&!ScopeView.Active)PresentationFeedback.Apply(cam);
  InteractionSelection.Remember(__instance);if(!ScopeView.Active)MenuCamera.Remember(__instance);Plugin.Instance?.LateTick();OutfitAvatars.RefreshVisibility(__instance);}
/// <summary>
/// Camera snapshot taken in the LateUpdate postfix and put back by ReleaseCamera.
/// </summary>
private static UnityEngine.Vector3 cameraPosition;private static float cameraFov;private static Quaternion cameraRotation;private static bool cameraChanged;private static Matrix4x4 cameraProjection;private static bool scopedProjection,cameraProjectionDefault;private static Transform? cameraParent;
/// <summary>
/// Drops the snapshot without touching the camera.
/// </summary>
internal static void ResetCameraState(){cameraChanged=false;scopedProjection=false;cameraParent=null;}
/// <summary>
/// The transform is restored only under the same parent, because the saved local values mean
/// something else under another parent; clearing cameraChanged makes a second call in the same
/// frame do nothing.
/// </summary>
internal static void ReleaseCamera(GameNetcodeStuff.PlayerControllerB p){if(p!=Controller.Player||!cameraChanged)return;Camera c=p.gameplayCamera;if(c.transform.parent==cameraParent){c.transform.localPosition=cameraPosition;c.transform.localRotation=cameraRotation;c.fieldOfView=cameraFov;}
 if(scopedProjection){if(cameraProjectionDefault)c.ResetProjectionMatrix();else c.projectionMatrix=cameraProjection;scopedProjection=false;}
 cameraChanged=false;}
[HarmonyPatch("LateUpdate"),HarmonyPrefix]private static void BeforeCamera(GameNetcodeStuff.PlayerControllerB __instance)=>ReleaseCamera(__instance);
/// <summary>
/// Every weapon gets 55 degrees; the argument is not read.
/// </summary>
private static float StateFov(int weapon)=>55f;
/// <summary>
/// Returns false to skip the game's handler when the local Leon player has native melee attached,
/// or when the controller is Ready and either the overlay is open or the player is armed without
/// the tool HUD. For example, Ready, Armed, ToolHud false and no overlay gives false, so the item
/// is not used.
/// </summary>
[HarmonyPatch("ActivateItem_performed"),HarmonyPrefix]private static bool BlockWeaponInput(GameNetcodeStuff.PlayerControllerB __instance)=>(__instance!=Controller.Player||!LeonSuit.IsLeon(__instance)||NativeMelee.Attached(__instance)==null)&&(__instance!=Controller.Player||Controller.Instance==null||!Controller.Instance.Ready||((!Controller.Instance.Armed||NativeInteractions.For(__instance).ToolHud)&&!Controller.Instance.InputOverlay));
[HarmonyPatch("ItemSecondaryUse_performed"),HarmonyPrefix]private static bool BlockSecondary(GameNetcodeStuff.PlayerControllerB __instance)=>BlockWeaponInput(__instance);
[HarmonyPatch("ItemTertiaryUse_performed"),HarmonyPrefix]private static bool BlockTertiary(GameNetcodeStuff.PlayerControllerB __instance)=>BlockWeaponInput(__instance);
/// <summary>
/// Scrolling is skipped for the local Leon player unless the terminal menu is open.
/// </summary>
[HarmonyPatch("ScrollMouse_performed"),HarmonyPrefix]private static bool BlockScroll(GameNetcodeStuff.PlayerControllerB __instance)=>__instance!=Controller.Player||!LeonSuit.IsLeon(__instance)||__instance.inTerminalMenu;
/// <summary>
/// Jump, and crouch below, are skipped for the local Leon player while a kick is active or until
/// Time.time reaches ReloadUntil.
/// </summary>
[HarmonyPatch("Jump_performed"),HarmonyPrefix]private static bool BlockKickJump(GameNetcodeStuff.PlayerControllerB __instance)=>__instance!=Controller.Player||Controller.Instance==null||!LeonSuit.IsLeon(__instance)||!KickAction.Active(__instance)&&Time.time>=Controller.Instance.ReloadUntil;
[HarmonyPatch("Crouch_performed"),HarmonyPrefix]private static bool BlockKickCrouch(GameNetcodeStuff.PlayerControllerB __instance)=>BlockKickJump(__instance);
/// <summary>
/// Look input is skipped while the overlay is open.
/// </summary>
[HarmonyPatch("PlayerLookInput"),HarmonyPrefix]private static bool MenuLook(GameNetcodeStuff.PlayerControllerB __instance)=>__instance!=Controller.Player||!LeonSuit.IsLeon(__instance)||Controller.Instance==null||!Controller.Instance.InputOverlay;
[HarmonyPatch("Look_performed"),HarmonyPrefix]private static bool MenuLookEvent(GameNetcodeStuff.PlayerControllerB __instance)=>MenuLook(__instance);

[HarmonyPatch("Interact_performed"),HarmonyPrefix]private static bool BlockMenuInteract(GameNetcodeStuff.PlayerControllerB __instance,UnityEngine.InputSystem.InputAction.CallbackContext __0){
 if(__instance!=Controller.Player||Controller.Instance==null)return true;
 // An open overlay swallows every interact from the local player, Leon or not, before the
 // performed check.
 if(Controller.Instance.InputOverlay)return false;
 if(!__0.performed||!LeonSuit.IsLeon(__instance))return true;
 if(!Controller.Instance.Ready)return true;
 // Reach and door timing are refreshed after the target is chosen and before it is dispatched.
 InteractionTarget target=InteractionSelection.Resolve(__instance,true);
 LeonReach.Refresh(__instance);
 MercDoorTiming.Tick();
 if(target.Kind==InteractionTargetKind.Pickup){RE4Company.Session.Request("pickup",target.PickupId,default,"");return false;}
 if(target.Kind==InteractionTargetKind.Storage){SharedStorage.OpenMenu(__instance);return false;}
 if(target.Kind==InteractionTargetKind.Merchant){MerchantWorld.TryInteract(__instance);return false;}
 // An object target is only swallowed when CaseKeys accepts it; otherwise the game's interact
 // runs.
 if(target.Kind==InteractionTargetKind.Object&&CaseKeys.TryInteract(__instance,true))return false;
 // The hovered trigger is cleared before the game's own interact handler runs.
 if(target.Kind==InteractionTargetKind.Native)__instance.hoveringOverTrigger=null;
 return true;}}

[HarmonyPatch(typeof(StartOfRound),"Update")]internal static class RuntimeLoopPatch{
 /// <summary>
 /// Runs Tick after every StartOfRound update, in addition to the call from the owner's player
 /// update.
 /// </summary>
 [HarmonyPostfix]private static void Postfix()=>Plugin.Instance?.Tick();}
[HarmonyPatch(typeof(QuickMenuManager),"OpenQuickMenu")]internal static class MenuPatch{
 [HarmonyPrefix]private static bool Prefix()=>Controller.Instance==null||!Controller.Instance.InputOverlay;}
