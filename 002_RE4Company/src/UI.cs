/*
 * Builds top-left anchored UI pieces, loads and caches icon sprites from disk, maps item kinds to
 * icon names, plays menu sounds and handles keyframed curves and field-only JSON. Sprite, Image
 * and Ring share one name-keyed sprite cache, so a name is read from disk at most once per
 * session. Item returns a bare icon name that Image passes on to Sprite, which turns it into a
 * file path. UiCurve and UiKey are plain field classes so that UiDataJson can read and write them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RE4Company;

public static class UiArt
{
    public static readonly Color Ink = new(0.8f, 0.77f, 0.64f);
    public static readonly Color Gold = new(0.72f, 0.65f, 0.45f);
    /// <summary>
    /// Failed or missing loads are stored as null too, so Sprite never retries a bad name; Ring
    /// keeps its generated texture here under "ring-mask".
    /// </summary>
    private static readonly Dictionary<string, Sprite> sprites = new();

    /// <summary>
    /// Falls back from OriginalFont to the TextMeshPro default and finally to the first non-null
    /// font on any label currently in the scene.
    /// </summary>
    public static TMP_FontAsset? Font => OriginalFont.Get() ?? TMP_Settings.defaultFontAsset ?? UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstFont();
    private static TMP_FontAsset? FirstFont(this TextMeshProUGUI[] labels) => labels.Select(l => l.font).FirstOrDefault(f => f != null);

    public static RectTransform Rect(string name, Transform? parent, float x, float y, float w, float h)
    {
        GameObject obj = new(name, typeof(RectTransform)); obj.transform.SetParent(parent, false);
        RectTransform rt = obj.GetComponent<RectTransform>();
        // Anchors and pivot sit at the parent's top-left, so x and y are offsets from that corner
        // with y growing downward: y = 40 gives anchoredPosition.y = -40.
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
        rt.anchoredPosition = new(x, -y); rt.sizeDelta = new(w, h);
        return rt;
    }

    public static Sprite? Sprite(string name)
    {
        if (sprites.TryGetValue(name, out Sprite? cached))
            return cached;
        // An addon-supplied path wins; otherwise the name maps to "ui/<name>.png" under
        // Plugin.AssetPath.
        string? path = AddonBridge.IconPath(name) ?? Path.Combine(Plugin.AssetPath, "ui", name + ".png");
        if (!File.Exists(path))
        {
            // Caching null means the next call returns from the dictionary without touching the
            // disk again.
            sprites[name] = null;
            return null;
        }
        Texture2D? texture = null;
        try
        {
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image.
            texture = new(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path)))
            {
                UnityEngine.Object.Destroy(texture);
                sprites[name] = null;
                return null;
            }
            texture.wrapMode = TextureWrapMode.Clamp;
            // Pivot is centred at 100 pixels per unit, so a 200-pixel-wide image spans 2 units.
            Sprite result = UnityEngine.Sprite.Create(texture, new(0, 0, texture.width, texture.height), new(.5f, .5f), 100f);
            return sprites[name] = result;
        }
        catch (Exception error)
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
            Plugin.Log($"UI sprite load failed ({name}): {error.Message}");
            sprites[name] = null;
            return null;
        }
    }

    /// <summary>
    /// Resolution order is knife rules, addon icon, case artwork (file name without extension), gem
    /// rules, weapon specs, then the fixed table; an unknown kind yields null, which Image renders
    /// as a plain panel.
    /// </summary>
    public static string? Item(string kind) =>
        KnifeRules.Get(kind)?.Icon ?? AddonBridge.Icon(kind) ?? (CaseArtwork.Get(kind) is { } art ? Path.ChangeExtension(art.file, null) : GemRules.Get(kind)?.Icon ??
        WeaponSpec.All.FirstOrDefault(w => w.Name == kind)?.Icon ?? (kind switch
        {
            "Infrared scope" => "infrared_scope", "First aid spray" => "first_aid_spray", "Hand grenade" => "hand_grenade",
            "Incendiary grenade" => "incendiary_grenade", "Flash grenade" => "flash_grenade", "Handgun" => "handgun",
            "Shotgun" => "shotgun", "Rifle" => "rifle", "TMP" => "tmp", "Blue herb" => "herb_blue",
            "Green herb" => "herb_green", "Red herb" => "herb_red", "Mixed herbs" => "herbs_mixed",
            "Treasure" or "Pesetas" => "treasure", "Handgun ammo" => "ammo_handgun", "Shotgun shells" => "ammo_shotgun",
            "Rifle ammo" => "ammo_rifle", "TMP ammo" => "ammo_tmp", "Magnum ammo" => "magnum_ammo", "Handcannon ammo" => "handcannon_ammo",
            "Mine darts" => "mine_darts", "Bowgun bolts" => "bowgun_bolts", "Arrows" => "arrows",
            _ => null
        }));

    public static Image Image(Transform parent, string? art, float x, float y, float w, float h, Color? color = null)
    {
        // raycastTarget is switched off below so decorative images never swallow pointer clicks
        // meant for controls beneath them.
        Image image = Rect(art ?? "Panel", parent, x, y, w, h).gameObject.AddComponent<Image>();
        image.sprite = art == null ? null : Sprite(art);
        image.color = color ?? Color.white; image.raycastTarget = false;
        return image;
    }

    public static TextMeshProUGUI Text(Transform parent, string content, float x, float y, float w, float h, int size = 18, Color? color = null)
    {
        TextMeshProUGUI label = Rect("Label", parent, x, y, w, h).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = Font; label.text = content; label.fontSize = size; label.color = color ?? Ink; label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Unlike Sprite, a cached null here is ignored and the ring is rebuilt.
    /// </summary>
    public static Sprite Ring()
    {
        if (sprites.TryGetValue("ring-mask", out Sprite? cached) && cached != null) return cached;
        Texture2D texture = new(256, 256, TextureFormat.RGBA32, false);
        Color[] pixels = new Color[256 * 256];
        for (int y = 0; y < 256; y++)
        {
            for (int x = 0; x < 256; x++)
            {
                // Adding .5 samples pixel centres, keeping the ring symmetric around the 128,128
                // midpoint.
                float dx = x + .5f - 128, dy = y + .5f - 128;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Alpha is zero inside radius 106 and beyond 126, full from 107 to 125, with
                // one-pixel soft edges: distance 106.5 gives .5 times 1 = .5.
                float alpha = Mathf.Clamp01(distance - 106) * Mathf.Clamp01(126 - distance);
                pixels[y * 256 + x] = new(1, 1, 1, alpha);
            }
        }
        texture.SetPixels(pixels); texture.Apply();
        Sprite result = UnityEngine.Sprite.Create(texture, new(0, 0, 256, 256), new(.5f, .5f));
        sprites["ring-mask"] = result; return result;
    }
}

public static class UiAudio
{
    /// <summary>
    /// Unscaled time before which another "move" sound is suppressed.
    /// </summary>
    static float nextMove;

    public static void Play(string action)
    {
        PlayerControllerB? player = Controller.Player;
        // Sounds play only for the local player while LeonSuit.IsLeon holds.
        if (player == null || !LeonSuit.IsLeon(player)) return;
        // Moves are throttled to one every .065 s of unscaled time, so the limit keeps working
        // when Time.timeScale changes.
        if (action == "move" && Time.unscaledTime < nextMove) return;
        if (action == "move") nextMove = Time.unscaledTime + .065f;
        // Index into the "core" sound set; unknown actions share the "cancel" index.
        int sound = action switch
        {
            "confirm" => 16,
            "cancel" => 10,
            "error" => 11,
            "success" => 17,
            "move" => 0,
            "combine" => 6,
            _ => 10
        };
        Assets.Play("core", sound, player.transform.position, 1, true);
    }
}

/// <summary>
/// One curve key, where incoming and outgoing are slopes per unit time that UiCurve.At scales by
/// segment length.
/// </summary>
[Serializable]
public sealed class UiKey
{
    public float time;
    public float value;
    public float incoming;
    public float outgoing;
}

[Serializable]
public sealed class UiCurve
{
    public UiKey[] keys = Array.Empty<UiKey>();
    /// <summary>
    /// Keys are read as sorted by time, so End is the last key's time.
    /// </summary>
    public float End => keys.Length == 0 ? 0 : keys[^1].time;

    public float At(float time, bool loop = false)
    {
        if (keys.Length == 0) return 0;
        // The double modulo also wraps negative times: End 2 and time -0.5 give (-0.5 + 2) % 2 =
        // 1.5.
        if (loop && End > 0) time = (time % End + End) % End;
        // Times before the first key hold its value, and times past the last key fall through to
        // the last value.
        if (time <= keys[0].time) return keys[0].value;
        for (int i = 1; i < keys.Length; i++)
        {
            if (time >= keys[i].time) continue;
            UiKey a = keys[i - 1], b = keys[i];
            // This is cubic Hermite interpolation. Keys at times 1 and 3 with time 2 give u = .5,
            // weights .5 on each value, and tangent terms .125·span·a.outgoing and
            // -.125·span·b.incoming.
            float span = b.time - a.time, u = (time - a.time) / span, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * span * a.outgoing + (-2 * u3 + 3 * u2) * b.value + (u3 - u2) * span * b.incoming;
        }
        return keys[^1].value;
    }
}

public static class UiDataJson
{
    /// <summary>
    /// Replace makes read arrays overwrite field initializers such as Array.Empty; unknown JSON
    /// members are skipped and nesting stops at depth 32.
    /// </summary>
    private static readonly JsonSerializerSettings settings = new()
    {
        ContractResolver = new Fields(),
        TypeNameHandling = TypeNameHandling.None,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        MaxDepth = 32
    };

    public static string Write<T>(T value) => JsonConvert.SerializeObject(value, settings);

    public static T Read<T>(string json, string source)
    {
        try
        {
            // A JSON literal null deserializes to null and is turned into an error here.
            return JsonConvert.DeserializeObject<T>(json, settings) ?? throw new InvalidDataException("Empty UI data");
        }
        catch (Exception error)
        {
            // Every failure, including the empty case above, surfaces as InvalidDataException
            // naming the source.
            throw new InvalidDataException($"Could not read original UI data: {source}", error);
        }
    }

    private sealed class Fields : Newtonsoft.Json.Serialization.DefaultContractResolver
    {
        /// <summary>
        /// Only public, non-readonly instance fields are mapped, so properties such as UiCurve.End
        /// are neither written nor read.
        /// </summary>
        protected override IList<Newtonsoft.Json.Serialization.JsonProperty> CreateProperties(
            Type type, MemberSerialization mode) =>
            type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                .Where(f => !f.IsInitOnly)
                .Select(f => { var p = CreateProperty(f, MemberSerialization.Fields); p.Readable = p.Writable = true; return p; })
                .ToList();
    }
}
