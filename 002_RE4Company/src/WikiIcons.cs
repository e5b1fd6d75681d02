/*
 * Fetches item thumbnails from two public wikis once and caches them in memory and as PNG files.
 * Get answers from memory or disk; otherwise it queues a page-image API query and returns null.
 * Tick must be called repeatedly. It finishes running requests, turns each query result into a
 * second image request, stores accepted images, and starts queued requests with at most two in
 * flight. A key is tried once until Dispose clears everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RE4Company;

/// <summary>Opt-in, one-time HTTPS cache of canonical item thumbnails from the authoritative public wikis.</summary>
public static class WikiIcons
{
    private static readonly Dictionary<string, Texture2D> cache = new();
    private static readonly Queue<Pending> queue = new();
    private static readonly List<Pending> running = new();
    /// <summary>
    /// Keys already tried; a failed key is not retried before Dispose.
    /// </summary>
    private static readonly HashSet<string> attempted = new();
    private static string Folder => Path.Combine(Paths.CachePath, "re4gameplay-wiki-icons");

    private sealed class Pending { public UnityWebRequest Request; public string Key = "", Path = ""; public bool Image; }

    private static bool AllowedThumbnailHost(string host) => host.Equals("static.wikia.nocookie.net", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".wikia.nocookie.net", StringComparison.OrdinalIgnoreCase) || host.EndsWith(".fandom.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps local kind names to page titles; unmapped kinds are used as titles unchanged.
    /// </summary>
    private static string Title(string kind) => kind switch
    {
        "Handgun" => "Handgun (Resident Evil 4)", "Shotgun" => "Shotgun (Resident Evil 4)", "Rifle" => "Rifle (Resident Evil 4)", "TMP" => "TMP (Resident Evil 4)", "Handgun ammo" => "Handgun Ammo (Resident Evil 4)",
        "Shotgun shells" => "Shotgun Shells (Resident Evil 4)", "Rifle ammo" => "Rifle Ammo (Resident Evil 4)", "TMP ammo" => "TMP Ammo (Resident Evil 4)", "Green herb" => "Green Herb (Resident Evil 4)",
        "Red herb" => "Red Herb (Resident Evil 4)", "Mixed herbs" => "Mixed Herbs (G+R)", "Treasure" => "Spinel (Resident Evil 4)", _ => kind
    };

    public static Texture2D Get(string kind, bool native)
    {
        if (string.IsNullOrEmpty(kind)) return null;
        string key = (native ? "lc_" : "re4_") + kind;
        if (cache.TryGetValue(key, out var image)) return image;
        // At most 256 distinct keys are ever attempted.
        if (attempted.Count >= 256 || !attempted.Add(key)) return null;
        // Unrelated cache keys must not collide merely because the local item
        // names share a retail prefix.
        string stem;
        // The lowercase hex SHA-256 of the prefixed key names the file: 64 characters plus .png.
        using (var hash = SHA256.Create()) stem = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant() + ".png";
        var existing = Path.Combine(Folder, stem);
        if (File.Exists(existing))
        {
            try
            {
                // LoadImage replaces the 2x2 placeholder; an undecodable file is destroyed and the
                // network is tried instead.
                var disk = new Texture2D(2, 2); if (disk.LoadImage(File.ReadAllBytes(existing))) { cache[key] = disk; return disk; }
                UnityEngine.Object.Destroy(disk);
            }
            catch (Exception error) { Plugin.Log("Wiki icon cache: " + error.Message); }
        }
        // When the option is off or 32 queries are waiting, the key stays attempted and is not
        // fetched this session.
        if (Plugin.EnableWikiItemIcons?.Value != true || queue.Count >= 32) return null;
        string host = native ? "https://lethal-company.fandom.com" : "https://residentevil.fandom.com";
        // Asks the MediaWiki API for the page's thumbnail at 320 pixels, following redirects.
        var request = UnityWebRequest.Get(host + "/api.php?action=query&format=json&redirects=1&prop=pageimages&piprop=thumbnail&pithumbsize=320&titles=" + Uri.EscapeDataString(native ? kind : Title(kind)));
        request.timeout = 12;
        queue.Enqueue(new Pending { Key = key, Path = existing, Request = request });
        return null;
    }

    public static void Tick()
    {
        // Iterates backwards so RemoveAt leaves unvisited entries in place.
        for (int index = running.Count - 1; index >= 0; index--)
        {
            var pending = running[index]; if (!pending.Request.isDone) continue;
            running.RemoveAt(index);
            try
            {
                // continue still runs finally, so every finished request is disposed.
                if (pending.Request.result != UnityWebRequest.Result.Success) { Plugin.Log("Wiki icon unavailable: " + pending.Key + " (" + pending.Request.error + ")"); continue; }
                if (!pending.Image)
                {
                    var pages = JObject.Parse(pending.Request.downloadHandler.text)["query"]?["pages"] as JObject;
                    string source = null;
                    // The first page carrying a thumbnail source wins.
                    foreach (var page in pages?.Properties() ?? Array.Empty<JProperty>()) source ??= (string)page.Value["thumbnail"]?["source"];
                    if (source == null || !Uri.TryCreate(source, UriKind.Absolute, out var thumbnail) || thumbnail.Scheme != "https" || !AllowedThumbnailHost(thumbnail.Host)) { Plugin.Log("Wiki page has no allowed item image: " + pending.Key); continue; }
                    var imageRequest = UnityWebRequestTexture.GetTexture(source); imageRequest.timeout = 12;
                    // The image stage bypasses the 32-entry check in Get.
                    queue.Enqueue(new Pending { Key = pending.Key, Path = pending.Path, Request = imageRequest, Image = true });
                }
                else
                {
                    var image = DownloadHandlerTexture.GetContent(pending.Request);
                    // Images over 1024 pixels on either side are dropped.
                    if (image == null || image.width > 1024 || image.height > 1024) { if (image != null) UnityEngine.Object.Destroy(image); continue; }
                    // The memory entry is set before the disk writes, so a failed write is logged
                    // but the texture stays usable.
                    cache[pending.Key] = image; Directory.CreateDirectory(Folder); File.WriteAllBytes(pending.Path, image.EncodeToPNG());
                    // Tabs and line breaks become spaces so each record stays on one tab-separated
                    // line.
                    string key = pending.Key.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                    File.AppendAllText(Path.Combine(Folder, "sources.tsv"), key + "\t" + pending.Request.url + "\n");
                }
            }
            catch (Exception error) { Plugin.Log("Wiki icon unavailable: " + pending.Key + ": " + error.Message); }
            finally { pending.Request.Dispose(); }
        }
        // Canonical thumbnails are tiny; two simultaneous fetches bound link use.
        while (running.Count < 2 && queue.Count > 0) { var next = queue.Dequeue(); next.Request.SendWebRequest(); running.Add(next); }
    }
    /// <summary>
    /// Aborts running requests, disposes queued ones, destroys every cached texture (earlier
    /// returned textures become unusable) and clears attempted so keys may be fetched again.
    /// </summary>
    public static void Dispose()
    {
        foreach (var pending in running) { pending.Request.Abort(); pending.Request.Dispose(); }
        running.Clear(); while (queue.Count > 0) queue.Dequeue().Request.Dispose();
        foreach (var image in cache.Values) UnityEngine.Object.Destroy(image); cache.Clear(); attempted.Clear();
    }
}
