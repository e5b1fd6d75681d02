/*
 * Reads the cabinet and typewriter furniture profile from storage_furniture.json on first use,
 * repairs missing or out-of-range dimensions with fixed defaults, and caches the result for the
 * rest of the process. Size and Build both read that cached profile, so both use the same scale
 * and placement. ValidateHierarchy logs each collider whose inherited scale or size is degenerate,
 * checking each root object once. A Harmony prefix scales incoming damage for the local player
 * through ArmorRules before the game applies it.
 */
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace RE4Company
{
    static class StorageVisuals
    {
        static StorageArt art; static bool warned;
        static System.Collections.Generic.HashSet<int> diagnosed = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Art is filled only by a successful read, so a read or parse exception is thrown again on
        /// every access. Once it is cached, later edits to the file are not picked up.
        /// </summary>
        static StorageArt Art { get { return art ?? (art = Validate(UiDataJson.Read<StorageArt>(File.ReadAllText(Path.Combine(Plugin.AssetPath,"storage_furniture.json")),"Typewriter furniture"))); } }

        // Report the exact owned ancestry/scale in the gameplay log; do not hide the original Unity warning.
        public static void ValidateHierarchy(Transform root) {
            // Rejects NaN, infinity, zero, negative (mirrored) values and anything at or below
            // 0.0001.
            bool Valid(float x) { return !float.IsNaN(x) && !float.IsInfinity(x) && x > 0.0001f; }
            // HashSet.Add returns false for an instance id already seen, so each root is scanned
            // only once per process.
            if (!diagnosed.Add(root.GetInstanceID())) return;
            foreach (BoxCollider c in root.GetComponentsInChildren<BoxCollider>(true)) {
                var scale=c.transform.lossyScale; var size=c.size;
                if (Valid(scale.x)&&Valid(scale.y)&&Valid(scale.z)&&Valid(size.x)&&Valid(size.y)&&Valid(size.z)) continue;
                // Walks up to the scene root, prepending each parent name, to give a path such as
                // "Root/Furniture/Box".
                string path=c.name; Transform p=c.transform.parent; while (p!=null){path=p.name+"/"+path;p=p.parent;}
                Plugin.Log("Typewriter collider hierarchy requires investigation: "+path+"; size="+size+"; inherited scale="+scale+". Native physics warnings have not been suppressed.");
            }
        }
        /// <summary>
        /// Accepts only finite values from 0.01 to 50. For example, 0 or 60 returns the fallback.
        /// </summary>
        static float Positive(float value,float fallback)
        { return float.IsNaN(value)||float.IsInfinity(value)||value<0.01f||value>50 ? fallback : value; }
        /// <summary>
        /// Unlike Positive, this accepts zero and negative values as long as they are finite and
        /// within ±50.
        /// </summary>
        static float Coordinate(float value,float fallback)
        { return float.IsNaN(value)||float.IsInfinity(value)||Mathf.Abs(value)>50 ? fallback : value; }
        static StorageArt Validate(StorageArt a) {
            // Computed before the defaults below are filled in, so a missing or wrong-length array
            // counts as invalid.
            bool invalid=a.cabinet?.size?.Length!=3||a.typewriter?.size?.Length!=3||a.placement?.position?.Length!=3;
            a.cabinet=a.cabinet??new StoragePart(); a.typewriter=a.typewriter??new StoragePart(); a.placement=a.placement??new StoragePlacement();
            if (a.cabinet.size?.Length!=3) a.cabinet.size=new[]{1.625f,.997f,1.06f};
            if (a.typewriter.size?.Length!=3) a.typewriter.size=new[]{.675f,.5f,.755f};
            if (a.placement.position?.Length!=3) a.placement.position=new[]{.25f,1.002f,.06f};
            // Because NaN != NaN, a NaN scale is replaced and also sets the flag.
            var w=Positive(a.worldScale,1.3600354f); invalid |= w!=a.worldScale; a.worldScale=w;
            float[] defaultCabinet={1.625f,.997f,1.06f},defaultTypewriter={.675f,.5f,.755f},defaultPlacement={.25f,1.002f,.06f};
            for(int i=0;i<3;i++){
                float cabinet=Positive(a.cabinet.size[i],defaultCabinet[i]),typewriter=Positive(a.typewriter.size[i],defaultTypewriter[i]),coordinate=Coordinate(a.placement.position[i],defaultPlacement[i]);
                invalid |= cabinet!=a.cabinet.size[i] || typewriter!=a.typewriter.size[i] || coordinate!=a.placement.position[i];
                a.cabinet.size[i]=cabinet; a.typewriter.size[i]=typewriter; a.placement.position[i]=coordinate;
            }
            // The y coordinate passed Coordinate but must also be positive. Zero or a negative
            // value puts the typewriter 0.005 above the cabinet top, for example 0.997 + 0.005 =
            // 1.002.
            a.placement.position[1]=Positive(a.placement.position[1],a.cabinet.size[1]+.005f);
            a.placement.yaw=Coordinate(a.placement.yaw,-12);
            // warned is static, so the repair is logged at most once per process.
            if (invalid && !warned){warned=true;Plugin.Log("Invalid Typewriter bounds/profile in storage_furniture.json; repaired non-finite/non-positive dimensions using owned retail model bounds.");}
            return a;
        }
        /// <summary>
        /// Width and depth come from the cabinet, and height from the typewriter's base height plus
        /// its own height. With the defaults this gives (1.625, 1.502, 1.06) × 1.3600354 ≈ (2.21,
        /// 2.04, 1.44).
        /// </summary>
        public static Vector3 Size { get { var c=Art.cabinet.size; var p=Art.placement.position; var tw=Art.typewriter.size; return new Vector3(c[0],p[1]+tw[1],c[2]) * Art.worldScale; } }
        public static void Build(Transform parent) {
            var root=new GameObject("Original-proportion Typewriter furniture"); root.transform.SetParent(parent,false);
            // The scale is set on the root, so the unscaled placement values below are scaled with
            // the models. A default x of 0.25 ends up about 0.34 from the root's origin.
            root.transform.localScale=Vector3.one*Art.worldScale;
            var c=Assets.Model(Art.cabinet.model); c.transform.SetParent(root.transform,false);
            var t=Assets.Model(Art.typewriter.model); t.transform.SetParent(root.transform,false);
            var p=Art.placement.position; t.transform.localPosition=new Vector3(p[0],p[1],p[2]);
            t.transform.localRotation=Quaternion.Euler(0,Art.placement.yaw,0);
        }
    }

    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer")]
    static class TacticalVestDamage {
        /// <summary>
        /// Runs before DamagePlayer and rewrites damageNumber by ref. It acts only on the local
        /// owner that passes LeonSuit.IsLeon, and only while a Controller instance exists.
        /// </summary>
        static void Prefix(GameNetcodeStuff.PlayerControllerB __instance,ref int damageNumber) {
            if (__instance==Controller.Player && __instance.IsOwner && Controller.Instance!=null && LeonSuit.IsLeon(__instance))
                damageNumber=ArmorRules.Damage(damageNumber,Controller.Instance.State.TacticalVest);
        }
    }
}
