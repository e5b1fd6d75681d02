/*
 * Spawns weapon visuals and sounds, reusing game assets (the round's explosion prefab, a loaded
 * landmine's detonation clip, a stun grenade's explosion) and caching each lookup in static
 * fields. Trail and Beam add short-lived objects to a shared list that Tick must be called every
 * frame to move and expire. Flash falls back to Explosion, and Explosion falls back to its own
 * positional audio when the prefab brings no sound of its own.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;

namespace RE4Company;

public static class WeaponEffects
{
    /// <summary>
    /// A single lazily built glowing material shared by every trail and beam.
    /// </summary>
    static Material? shared;
    static AudioClip? detonation;
    static AudioMixerGroup? explosionMixer;
    static StunGrenadeItem? cachedStunGrenade;
    /// <summary>
    /// Expires is a Time.time deadline, and Move says whether Velocity is applied each tick.
    /// </summary>
    static readonly List<(GameObject Object, Vector3 Velocity, float Expires, bool Move)> effects = new();

    public static Material Material()
    {
        if (shared != null) return shared;
        // Uses HDRP's unlit shader when present, otherwise the built-in transparent unlit one.
        shared = new(Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Transparent"));
        if (shared.HasProperty("_SurfaceType")) shared.SetFloat("_SurfaceType", 1);
        if (shared.HasProperty("_BlendMode")) shared.SetFloat("_BlendMode", 0);
        if (shared.HasProperty("_UnlitColor")) shared.SetColor("_UnlitColor", new Color(1, .7f, .3f, .8f));
        if (shared.HasProperty("_EmissiveColor")) shared.SetColor("_EmissiveColor", new Color(.65f, .43f, .15f));
        // HDRP shaders need ValidateMaterial so their keywords match the properties set above.
        if (shared.shader.name.StartsWith("HDRP/")) HDMaterial.ValidateMaterial(shared);
        shared.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        return shared;
    }

    public static void Explosion(Vector3 point)
    {
        GameObject? source = StartOfRound.Instance?.explosionPrefab;
        if (source != null)
        {
            GameObject? map = RoundManager.Instance?.mapPropsContainer;
            // The visual is parented to the map props container only when that container is
            // active; otherwise it sits at scene root.
            GameObject visual = UnityEngine.Object.Instantiate(source, point, Quaternion.Euler(-90, 0, 0), map != null && map.activeInHierarchy ? map.transform : null);
            foreach (AudioSource audioSource in visual.GetComponentsInChildren<AudioSource>(true)) audioSource.volume *= .5f;
            visual.SetActive(true); UnityEngine.Object.Destroy(visual, 12);
            // When the prefab already carries a sound that plays on awake, no extra audio is
            // created.
            if (visual.GetComponentsInChildren<AudioSource>(true).Any(a => a.clip != null && a.playOnAwake)) return;
        }
        if (detonation == null)
        {
            // The search over loaded landmines runs only until a clip is found, after which the
            // static cache is reused.
            Landmine? mine = Resources.FindObjectsOfTypeAll<Landmine>().FirstOrDefault(m => m.mineDetonate != null);
            if (mine != null)
            {
                detonation = mine.mineDetonate;
                explosionMixer = mine.mineAudio != null ? mine.mineAudio.outputAudioMixerGroup : null;
            }
        }
        if (detonation == null) { Plugin.Log("Native explosion audio is not loaded; landmine detonation clip unavailable."); return; }
        GameObject sound = new("Native weapon explosion audio") { transform = { position = point } };
        AudioSource audio = sound.AddComponent<AudioSource>(); audio.clip = detonation; audio.outputAudioMixerGroup = explosionMixer;
        audio.spatialBlend = 1; audio.volume = .5f; audio.pitch = UnityEngine.Random.Range(.93f, 1.07f);
        // Dividing by .9 leaves room for the slowest pitch of .93: a 2 s clip plays about 2.15 s,
        // and the object lives 2.42 s.
        audio.rolloffMode = AudioRolloffMode.Linear; audio.minDistance = 8; audio.maxDistance = 80; audio.Play(); UnityEngine.Object.Destroy(sound, detonation.length / .9f + .2f);
    }

    public static void Flash(Vector3 point)
    {
        if (cachedStunGrenade == null)
            cachedStunGrenade = Resources.FindObjectsOfTypeAll<StunGrenadeItem>().FirstOrDefault(g => g.stunGrenadeExplosion != null && !g.spawnDamagingShockwave);
        StunGrenadeItem? stun = cachedStunGrenade;
        if (stun == null) { Explosion(point); return; }
        GameObject visual = UnityEngine.Object.Instantiate(stun.stunGrenadeExplosion, point, Quaternion.identity);
        foreach (AudioSource source in visual.GetComponentsInChildren<AudioSource>(true)) source.volume *= .5f;
        visual.SetActive(true); UnityEngine.Object.Destroy(visual, 8);
        if (visual.GetComponentsInChildren<AudioSource>(true).Any(a => a.playOnAwake && a.clip != null)) return;
        if (stun.explodeSFX != null)
        {
            GameObject sound = new("RE4 flash grenade sound") { transform = { position = point } };
            AudioSource audio = sound.AddComponent<AudioSource>();
            // Routes through the local player's item-audio mixer group when one exists; otherwise
            // the source uses the default output.
            if (Controller.Player?.itemAudio != null) audio.outputAudioMixerGroup = Controller.Player.itemAudio.outputAudioMixerGroup;
            audio.spatialBlend = 1; audio.volume = .5f; audio.clip = stun.explodeSFX; audio.Play();
            UnityEngine.Object.Destroy(sound, audio.clip.length + .2f);
        }
    }

    public static void Trail(Vector3 point, Vector3 direction, bool arrow)
    {
        GameObject bolt = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame.
        Collider collider = bolt.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider);
        bolt.transform.position = point; bolt.transform.localScale = Vector3.one * .06f;
        bolt.GetComponent<Renderer>().sharedMaterial = Material();
        // Direction is not normalized, so its length scales the speed of 38 for arrows or 28
        // otherwise; the bolt lasts 1.5 s.
        effects.Add((bolt, direction * (arrow ? 38 : 28), Time.time + 1.5f, true));
    }

    public static void Beam(Vector3 from, Vector3 delta)
    {
        GameObject beam = new("RE4 energy pulse"); LineRenderer line = beam.AddComponent<LineRenderer>();
        line.sharedMaterial = Material(); line.positionCount = 2; line.SetPosition(0, from); line.SetPosition(1, from + delta);
        // Beams taper from .09 to .025 wide, never move and vanish after .15 s.
        line.startWidth = .09f; line.endWidth = .025f; effects.Add((beam, Vector3.zero, Time.time + .15f, false));
    }

    public static void Tick()
    {
        // Iterates over a copy so entries can be removed mid-loop.
        foreach (var item in effects.ToArray())
        {
            // Entries go when destroyed elsewhere, when expired, or all at once when the session
            // disconnects.
            if (item.Object == null || Time.time >= item.Expires || !Session.Connected) { if (item.Object != null) UnityEngine.Object.Destroy(item.Object); effects.Remove(item); continue; }
            if (item.Move) item.Object.transform.position += item.Velocity * Time.deltaTime;
        }
    }
}
