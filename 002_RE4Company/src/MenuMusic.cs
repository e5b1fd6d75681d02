/*
 * After the menu manager wakes, its menu music is replaced with the looping "title" clip. The init
 * scene, a missing audio source or the setting turned off skip this.
 */
using HarmonyLib;
using UnityEngine;
namespace RE4Company;
[HarmonyPatch(typeof(MenuManager),"Awake")]
static class MenuMusic
{
    [HarmonyPostfix]
    static void Replace(MenuManager __instance)
    {
        // A missing config entry gives null, which is not false, so the music is still replaced.
        if(__instance.isInitScene||!__instance.MenuAudio||Plugin.EnableMenuMusic?.Value==false)return;
        try
        {
            __instance.menuMusic=Assets.Sound("title",1);__instance.MenuAudio.loop=true;
            Plugin.Log("Original RE4 title music assigned to native menu audio.");
        }
        catch(System.Exception exception){Plugin.Error(exception);}
    }
}
