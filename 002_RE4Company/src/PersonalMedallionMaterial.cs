/*
 * Swaps every renderer material on a model for a new HDRP Unlit copy. Each copy keeps the source's
 * main texture, with a light gray tint and double-siding where the shader supports it. If the
 * shader cannot be found, Apply does nothing. The component owns every material it creates and
 * destroys them when it is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
namespace RE4Company;
sealed class PersonalMedallionMaterial : MonoBehaviour
{
    /// <summary>
    /// Collects materials across every Apply call, so a repeated Apply keeps the earlier ones until
    /// OnDestroy.
    /// </summary>
    readonly List<Material> owned = new();

    public void Apply(GameObject model)
    {
        var shader = Shader.Find("HDRP/Unlit");
        if (shader == null) return;
        foreach (var renderer in model.GetComponentsInChildren<Renderer>())
        {
            var replacements = renderer.sharedMaterials.Select(source =>
            {
                var material = new Material(shader);
                material.SetTexture("_UnlitColorMap", source.mainTexture);
                material.SetColor("_UnlitColor", new(0.8f, 0.8f, 0.8f, 1f));
                if (material.HasProperty("_DoubleSidedEnable"))
                    material.SetFloat("_DoubleSidedEnable", 1f);
                // Validation lets HDRP set up the material's keywords after its properties have
                // been changed.
                HDMaterial.ValidateMaterial(material);
                owned.Add(material);
                return material;
            }).ToArray();
            renderer.sharedMaterials = replacements;
        }
    }

    void OnDestroy()
    {
        foreach (var material in owned)
            if (material != null) Destroy(material);
        owned.Clear();
    }
}
