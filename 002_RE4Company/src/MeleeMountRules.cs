/*
 * Seats the hatchet and sickle in the palm: the mesh is yawed 33 degrees, then shifted so that the
 * rotated handle point lands on the fixed palm point.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace RE4Company;

public static class MeleeMountRules{public static Vector3 Palm=>new(-0.055805f,-0.0208625f,0.069825f);
 public static Vector3 Handle(string kind)=>kind=="Hatchet"?new Vector3(0.0283f,0,0.335f):new Vector3(.0144f,-.0026f,.3869f);
 public static void AlignWrist(Transform mesh,Transform wrist){mesh.localPosition=-mesh.InverseTransformPoint(wrist.position);}
 /// <summary>
 /// Any other kind returns false and leaves the mesh untouched.
 /// </summary>
 public static bool Apply(string kind,Transform mesh){if(kind!="Hatchet"&&kind!="Sickle")return false;
  // The offset is the palm minus the rotated handle, so rotating and then translating puts the
  // handle's grip point exactly at the palm.
  mesh.localRotation=Quaternion.Euler(0,33,0);mesh.localPosition=Palm-mesh.localRotation*Handle(kind);return true;}
}
