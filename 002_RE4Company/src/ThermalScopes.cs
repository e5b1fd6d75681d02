/*
 * Holds four static helpers for an item and inventory layer. ThermalPalette maps an RGB sample to
 * a false-colour ramp through a log-to-linear curve and a luminance band lookup. ThermalScopes
 * attaches a scope item to a compatible single rifle in a Loadout, or detaches it, by toggling the
 * rifle's flag and removing or adding a scope entry. TreasureCombinations looks up pairs of
 * treasure names in a symmetric recipe table, swaps two consumed items for one product, and maps
 * an integer roll to a treasure. TreasureGlints creates camera-facing star and ray quads for
 * treasures, keeps them in one static list, and animates them each Tick.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RE4Company
{
    public static class ThermalPalette
    {
        /// <summary>
        /// Five colour stops make four equal bands. Color blends linearly between adjacent stops.
        /// </summary>
        static readonly (double r,double g,double b)[] colors={(.005,.015,.080),(.020,.080,.550),(.900,.025,.080),(1,.800,.050),(1,.980,.900)};
        /// <summary>
        /// Negative results clamp to 0. For example, an input of .386036 makes the power term 1,
        /// giving (1 − .047996) / 5.555556 ≈ 0.171.
        /// </summary>
        public static double Linear(double log) => Math.Max(0,(Math.Pow(10,(log-.386036)/.244161)-.047996)/5.555556);
        public static (float r,float g,float b) Color(double r,double g,double b) {
            // Each channel is converted to linear and combined into a luminance-weighted sum L.
            // Then x = log2(1 + 2L) / 4, clamped to 0–1, so x reaches 1 at L = 7.5.
            double l=Linear(r),m=Linear(g),n=Linear(b),x=Math.Clamp(Math.Log(1+2*(.2126*l+.7152*m+.0722*n),2)/4,0,1);
            // For example, x = 0.6 gives band 2 and f = 0.4, which is 40% of the way from
            // colors[2] to colors[3]. Math.Min keeps x = 1 in band 3 with f = 1, so colors[band +
            // 1] stays in range.
            int band=Math.Min(3,(int)(x*4)); double f=x*4-band;
            var a=colors[band]; var c=colors[band+1];
            return ((float)(a.r+(c.r-a.r)*f),(float)(a.g+(c.g-a.g)*f),(float)(a.b+(c.b-a.b)*f));
        }
    }

    public static class ThermalScopes
    {
        public const string Kind="Infrared scope"; public const int Price=20000;
        public static bool Compatible(int weapon) => new[]{2,13}.Contains(WeaponSpec.Template(weapon));
        /// <summary>
        /// A rifle here is a single, unlocked, non-native case item whose Kind equals the name of a
        /// weapon spec that Compatible accepts.
        /// </summary>
        public static bool Rifle(CaseItem item) => !item.IsNative && !item.Locked && item.Count==1 &&
            Compatible(Array.FindIndex(WeaponSpec.All,w=>w.Name==item.Kind));
        /// <summary>
        /// True only when the loadout holds a qualifying rifle with that weapon's name that has its
        /// scope flag set.
        /// </summary>
        public static bool Equipped(Loadout state,int weapon)=> Compatible(weapon) && state.Items.Any(i=>Rifle(i)&&i.Kind==WeaponSpec.All[weapon].Name&&i.ThermalScope);
        /// <summary>
        /// Needs two different case entries, both non-native and unlocked. One must be a single
        /// scope item and the other an unscoped rifle, in either order.
        /// </summary>
        public static bool CanCombine(CaseItem a,CaseItem b) => a.CaseId!=b.CaseId && !a.IsNative && !b.IsNative && !a.Locked && !b.Locked &&
            ((a.Kind==Kind&&a.Count==1&&Rifle(b)&&!b.ThermalScope)||(b.Kind==Kind&&b.Count==1&&Rifle(a)&&!a.ThermalScope));
        public static bool Combine(Loadout state,string first,string second) {
            var a=state.Items.FirstOrDefault(i=>i.CaseId==first); var b=state.Items.FirstOrDefault(i=>i.CaseId==second);
            if (a==null||b==null||!CanCombine(a,b)) return false;
            // CanCombine guarantees exactly one of the two is the scope, so the other is the
            // weapon.
            var scope= a.Kind==Kind?a:b; var weapon=scope==a?b:a;
            // The scope entry is removed rather than decremented, because CanCombine only accepts
            // a scope entry with count 1.
            weapon.ThermalScope=true; state.Items.Remove(scope); return true;
        }
        public static bool Detach(Loadout state,string id) {
            var weapon=state.Items.FirstOrDefault(i=>i.CaseId==id);
            if (weapon==null||!Rifle(weapon)||!weapon.ThermalScope) return false;
            // The scope is added back to the loadout before the flag is cleared. If Add fails, the
            // rifle keeps its scope and nothing is lost.
            if (!state.Add(Kind,1)) return false; weapon.ThermalScope=false; return true;
        }
    }

    public static class TreasureCombinations
    {
        /// <summary>
        /// Each recipe lists partial states in both orders, so adding the parts in any sequence
        /// reaches the same full-name product. Lookups in Result ignore argument order, for example
        /// Crown with Crown Jewel or Crown Jewel with Crown.
        /// </summary>
        public static readonly (string first,string with,string produces)[] Rows={
            ("Beerstein","Green Catseye","Beerstein (Green Catseye)"),("Beerstein","Red Catseye","Beerstein (Red Catseye)"),("Beerstein","Yellow Catseye","Beerstein (Yellow Catseye)"),
            ("Beerstein (Red Catseye)","Green Catseye","Beerstein (Green Catseye + Red Catseye)"),("Beerstein (Yellow Catseye)","Green Catseye","Beerstein (Green Catseye + Yellow Catseye)"),
            ("Beerstein (Green Catseye)","Red Catseye","Beerstein (Green Catseye + Red Catseye)"),("Beerstein (Yellow Catseye)","Red Catseye","Beerstein (Red Catseye + Yellow Catseye)"),
            ("Beerstein (Green Catseye)","Yellow Catseye","Beerstein (Green Catseye + Yellow Catseye)"),("Beerstein (Red Catseye)","Yellow Catseye","Beerstein (Red Catseye + Yellow Catseye)"),
            ("Beerstein (Red Catseye + Yellow Catseye)","Green Catseye","Beerstein (Green Catseye + Red Catseye + Yellow Catseye)"),
            ("Beerstein (Green Catseye + Yellow Catseye)","Red Catseye","Beerstein (Green Catseye + Red Catseye + Yellow Catseye)"),
            ("Beerstein (Green Catseye + Red Catseye)","Yellow Catseye","Beerstein (Green Catseye + Red Catseye + Yellow Catseye)"),
            ("Crown","Crown Jewel","Crown (Crown Jewel)"),("Crown","Royal Insignia","Crown (Royal Insignia)"),
            ("Crown (Crown Jewel)","Royal Insignia","Salazar Family Crown"),("Crown (Royal Insignia)","Crown Jewel","Salazar Family Crown"),
            ("Butterfly Lamp","Green Eye","Butterfly Lamp (Green Eye)"),("Butterfly Lamp","Red Eye","Butterfly Lamp (Red Eye)"),("Butterfly Lamp","Blue Eye","Butterfly Lamp (Blue Eye)"),
            ("Butterfly Lamp (Red Eye)","Green Eye","Butterfly Lamp (Green Eye + Red Eye)"),("Butterfly Lamp (Blue Eye)","Green Eye","Butterfly Lamp (Green Eye + Blue Eye)"),
            ("Butterfly Lamp (Green Eye)","Red Eye","Butterfly Lamp (Green Eye + Red Eye)"),("Butterfly Lamp (Blue Eye)","Red Eye","Butterfly Lamp (Red Eye + Blue Eye)"),
            ("Butterfly Lamp (Green Eye)","Blue Eye","Butterfly Lamp (Green Eye + Blue Eye)"),("Butterfly Lamp (Red Eye)","Blue Eye","Butterfly Lamp (Red Eye + Blue Eye)"),
            ("Butterfly Lamp (Red Eye + Blue Eye)","Green Eye","Butterfly Lamp (Green Eye + Red Eye + Blue Eye)"),
            ("Butterfly Lamp (Green Eye + Blue Eye)","Red Eye","Butterfly Lamp (Green Eye + Red Eye + Blue Eye)"),
            ("Butterfly Lamp (Green Eye + Red Eye)","Blue Eye","Butterfly Lamp (Green Eye + Red Eye + Blue Eye)"),
            ("Elegant Mask","Green Gem","Elegant Mask (Green Gem)"),("Elegant Mask","Red Gem","Elegant Mask (Red Gem)"),("Elegant Mask","Purple Gem","Elegant Mask (Purple Gem)"),
            ("Elegant Mask (Red Gem)","Green Gem","Elegant Mask (Green Gem + Red Gem)"),("Elegant Mask (Purple Gem)","Green Gem","Elegant Mask (Green Gem + Purple Gem)"),
            ("Elegant Mask (Green Gem)","Red Gem","Elegant Mask (Green Gem + Red Gem)"),("Elegant Mask (Purple Gem)","Red Gem","Elegant Mask (Red Gem + Purple Gem)"),
            ("Elegant Mask (Green Gem)","Purple Gem","Elegant Mask (Green Gem + Purple Gem)"),("Elegant Mask (Red Gem)","Purple Gem","Elegant Mask (Red Gem + Purple Gem)"),
            ("Elegant Mask (Red Gem + Purple Gem)","Green Gem","Elegant Mask (Green Gem + Red Gem + Purple Gem)"),
            ("Elegant Mask (Green Gem + Purple Gem)","Red Gem","Elegant Mask (Green Gem + Red Gem + Purple Gem)"),
            ("Elegant Mask (Green Gem + Red Gem)","Purple Gem","Elegant Mask (Green Gem + Red Gem + Purple Gem)"),
            ("Golden Lynx","Green Stone Of Judgement","Golden Lynx (Green Stone Of Judgement)"),("Golden Lynx","Red Stone Of Faith","Golden Lynx (Red Stone Of Faith)"),("Golden Lynx","Blue Stone Of Treason","Golden Lynx (Blue Stone Of Treason)"),
            ("Golden Lynx (Red Stone Of Faith)","Green Stone Of Judgement","Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith)"),
            ("Golden Lynx (Blue Stone Of Treason)","Green Stone Of Judgement","Golden Lynx (Green Stone Of Judgement + Blue Stone Of Treason)"),
            ("Golden Lynx (Green Stone Of Judgement)","Red Stone Of Faith","Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith)"),
            ("Golden Lynx (Blue Stone Of Treason)","Red Stone Of Faith","Golden Lynx (Red Stone Of Faith + Blue Stone Of Treason)"),
            ("Golden Lynx (Green Stone Of Judgement)","Blue Stone Of Treason","Golden Lynx (Green Stone Of Judgement + Blue Stone Of Treason)"),
            ("Golden Lynx (Red Stone Of Faith)","Blue Stone Of Treason","Golden Lynx (Red Stone Of Faith + Blue Stone Of Treason)"),
            ("Golden Lynx (Red Stone Of Faith + Blue Stone Of Treason)","Green Stone Of Judgement","Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith + Blue Stone Of Treason)"),
            ("Golden Lynx (Green Stone Of Judgement + Blue Stone Of Treason)","Red Stone Of Faith","Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith + Blue Stone Of Treason)"),
            ("Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith)","Blue Stone Of Treason","Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith + Blue Stone Of Treason)")
        };
        public static string Result(string a,string b) {
            // Returns the first matching row's product, checking both (a, b) and (b, a). It
            // returns an empty string when no row matches.
            foreach (var r in Rows) if ((r.first==a&&r.with==b)||(r.first==b&&r.with==a)) return r.produces;
            return "";
        }
        public static bool Combine(Loadout state,string a,string b) {
            var produces=Result(a,b);
            // The int.MaxValue check stops a further Add from overflowing the product's count. No
            // row pairs a name with itself, so checking one of each is enough.
            if (produces.Length==0||state.Count(a)<1||state.Count(b)<1||state.Count(produces)==int.MaxValue) return false;
            if (!state.Consume(a,1)) return false;
            // If the second consume fails, the first item is put back so the loadout is unchanged
            // on failure.
            if (!state.Consume(b,1)) { state.Add(a,1); return false; }
            state.Add(produces,1); return true;
        }
        public static string Discovery(int roll) {
            // The unchecked cast makes negative rolls usable. For example, −1 becomes 4294967295,
            // and % 6 gives 3, which is Golden Lynx.
            switch (unchecked((uint)roll)%6) {
                case 0: return "Beerstein";
                case 1: return "Butterfly Lamp";
                case 2: return "Elegant Mask";
                case 3: return "Golden Lynx";
                case 4: return "Crown";
                default: return "Royal Insignia";
            }
        }
    }

    static class TreasureGlints
    {
        /// <summary>
        /// Root is the object whose lifetime decides when the entry is dropped. Phase offsets the
        /// pulse so nearby glints are out of step.
        /// </summary>
        sealed class Glint { public Transform Root,Star,Ray; public float Phase; }
        static readonly System.Collections.Generic.List<Glint> glints=new System.Collections.Generic.List<Glint>();
        static Material starMaterial,rayMaterial;
        static Material Material(string reference)
        {
            // Uses HDRP/Unlit when that shader exists, otherwise falls back to Unlit/Transparent.
            // Property writes below are guarded by HasProperty so they work with either shader.
            var shader=Shader.Find("HDRP/Unlit")??Shader.Find("Unlit/Transparent"); var m=new Material(shader);
            var t=Assets.Texture(reference,""); m.mainTexture=t; if(m.HasProperty("_UnlitColorMap"))m.SetTexture("_UnlitColorMap",t); if(m.HasProperty("_UnlitColor"))m.SetColor("_UnlitColor",Color.white);
            // Makes the surface transparent, stops depth writes so overlapping glints don't hide
            // each other, and turns off culling so the quad shows from both sides.
            if(m.HasProperty("_SurfaceType"))m.SetFloat("_SurfaceType",1); if(m.HasProperty("_BlendMode"))m.SetFloat("_BlendMode",1); if(m.HasProperty("_ZWrite"))m.SetFloat("_ZWrite",0); if(m.HasProperty("_CullMode"))m.SetFloat("_CullMode",0);
            // ValidateMaterial applies HDRP's keywords for the properties set above. Queue 3000 is
            // Unity's transparent queue.
            if(shader.name.StartsWith("HDRP/"))HDMaterial.ValidateMaterial(m); m.renderQueue=3000; return m;
        }
        static Transform Sprite(Transform parent,Material material)
        {
            // Destroy takes effect only at the end of the frame, so the collider is disabled first
            // to stop it acting before then.
            var o=GameObject.CreatePrimitive(PrimitiveType.Quad); var collider=o.GetComponent<Collider>(); collider.enabled=false; UnityEngine.Object.Destroy(collider);
            o.transform.SetParent(parent,false); var r=o.GetComponent<Renderer>(); r.sharedMaterial=material; r.shadowCastingMode=ShadowCastingMode.Off; r.receiveShadows=false; return o.transform;
        }
        public static GameObject Create(int id)
        {
            var root=new GameObject("Original RE4 ceiling treasure glint"); root.layer=6;
            // Layer 6 and a trigger sphere of radius 0.15 make the glint detectable without
            // blocking movement. The target component carries the id.
            var c=root.AddComponent<SphereCollider>(); c.radius=.15f; c.isTrigger=true; root.AddComponent<Re4HangingTreasureTarget>().Id=id;
            // Both materials are created once and shared by every glint.
            starMaterial??=Material("07000000/0037"); rayMaterial??=Material("07000000/0033");
            glints.Add(new Glint{Root=root.transform,Star=Sprite(root.transform,starMaterial),Ray=Sprite(root.transform,rayMaterial),Phase=id*.73f});
            return root;
        }
        public static void AttachGround(GameObject root,int id)
        {
            starMaterial??=Material("07000000/0037"); rayMaterial??=Material("07000000/0033"); var g=new GameObject("Original RE4 ground gem glint").transform; g.SetParent(root.transform,false);
            // A ground glint is a child placed 0.08 above the gem and has no collider. Its Root is
            // that child, not the gem.
            g.localPosition=Vector3.up*0.08f; glints.Add(new Glint{Root=g,Star=Sprite(g,starMaterial),Ray=Sprite(g,rayMaterial),Phase=id*.73f});
        }
        public static void Tick()
        {
            // Iterates backwards so RemoveAt does not skip entries. Destroyed roots are pruned
            // even when there is no camera, but nothing is animated then.
            var c=Controller.Player?.gameplayCamera; for(int i=glints.Count-1;i>=0;i--){var g=glints[i];
                if(g.Root==null){glints.RemoveAt(i);continue;} if(c==null)continue;
                var p=.5f+.5f*Mathf.Sin(Time.time*3+g.Phase);
                // Copying the camera rotation keeps each quad facing the view. The star then spins
                // at +24°/s and the ray at −12°/s around the view axis.
                g.Star.rotation=c.transform.rotation*Quaternion.Euler(0,0,Time.time*24); g.Ray.rotation=c.transform.rotation*Quaternion.Euler(0,0,-Time.time*12);
                // p runs from 0 to 1 with a period of about 2.09 s. The star grows from 0.13 to
                // 0.25 while the ray shrinks from 0.32 to 0.13, and the reverse, so at p = 1 the
                // star is 0.25 and the ray is 0.13.
                g.Star.localScale=Vector3.one*Mathf.Lerp(.13f,.25f,p); g.Ray.localScale=Vector3.one*Mathf.Lerp(.13f,.32f,1-p);
            }
        }
        /// <summary>
        /// For ground glints this destroys only the glint child, not the gem it was attached to.
        /// </summary>
        public static void Clear() { foreach(var g in glints) if(g.Root!=null)UnityEngine.Object.Destroy(g.Root.gameObject); glints.Clear(); }
    }
}
