/*
 * Serializable art settings for the storage object: a world scale, a model name and size array for
 * the cabinet and typewriter, and a placement position with a yaw angle.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company
{
[Serializable] internal sealed class StorageArt
{
    public float worldScale=1;
    public StoragePart cabinet=new StoragePart();
    public StoragePart typewriter=new StoragePart();
    public StoragePlacement placement=new StoragePlacement();
}
[Serializable] internal sealed class StoragePart
{
    public string model="";
    public float[] size=Array.Empty<float>();
}
[Serializable] internal sealed class StoragePlacement
{
    public float[] position=Array.Empty<float>();
    public float yaw;
}
}
