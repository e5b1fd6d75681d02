/*
 * Holds the gameplay camera still while a menu is open. The camera pose is stored relative to the
 * player's transform, so a frozen camera still follows the player's body. Remember records the
 * pose and Begin copies it into the frozen slot. Each Apply then places the camera from that slot
 * until End or Clear.
 */
using GameNetcodeStuff;
using UnityEngine;
using Object=UnityEngine.Object;
namespace RE4Company;
public static class MenuCamera
{
 private static PlayerControllerB owner;
 private static Vector3 position,frozenPosition;
 private static Quaternion rotation,frozenRotation;
 private static float fov,frozenFov;
 private static bool remembered,frozen;
 private static void Capture(PlayerControllerB player,Camera camera){
  owner=player;
  // Position and rotation are stored in the player's local space, so moving or turning the player
  // carries the stored pose along.
  position=player.transform.InverseTransformPoint(camera.transform.position);
  rotation=Quaternion.Inverse(player.transform.rotation)*camera.transform.rotation;
  fov=camera.fieldOfView;remembered=true;
 }
 public static void Remember(PlayerControllerB player){Capture(player,player.gameplayCamera);}
 public static void Begin(PlayerControllerB player){
  // Freezes only when the same player was remembered earlier; otherwise Begin leaves the camera
  // unfrozen.
  frozen=player!=null&&owner==player&&remembered;
  if(!frozen)return;
  frozenPosition=position;frozenRotation=rotation;frozenFov=fov;
 }
 public static void Apply(PlayerControllerB player,Controller controller,float pitch){
  // With no valid freeze, the normal camera runs once and its result is captured and frozen on the
  // spot, so later calls hold that pose.
  if(!frozen||owner!=player){OriginalCamera.Apply(player,controller,pitch);Remember(player);
   frozenPosition=position;frozenRotation=rotation;frozenFov=fov;frozen=true;}
  var camera=player.gameplayCamera;
  camera.transform.position=player.transform.TransformPoint(frozenPosition);
  camera.transform.rotation=player.transform.rotation*frozenRotation;
  camera.fieldOfView=frozenFov;
 }
 public static void End(){frozen=false;}
 public static void Clear(){owner=null;remembered=frozen=false;}
}
