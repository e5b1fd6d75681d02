/*
 * Holds one actor's combat pose, weapon choices and action timing; Acting stays true until
 * Duration seconds pass after Started.
 */
using UnityEngine; namespace RE4Company;
public sealed class ActorPose{public bool Armed,Aiming,Airborne,Climbing;public int Weapon;public string KnifeKind="Combat Knife";public int Loaded=-1;public Vector3 Direction=Vector3.forward;public bool ReloadWasEmpty;public string Grenade="";public string Action="";public float GrenadeAt,ShotAt=-10f,Started,Duration;
public float Age=>Time.time-Started;public bool Acting=>Age<Duration;}
