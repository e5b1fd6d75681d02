// Stand-in for ES3 (Easy Save 3, the game's save library): a key store kept as one JSON object file per save name.
#nullable disable
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

public static class ES3
{
    /// <summary>Folder holding the save files (a relative save name is a file in it); the host may set it.</summary>
    public static string Directory { get; set; } = Path.Combine(Path.GetTempPath(), "ES3");

    static readonly object sync = new();

    /// <summary>Public fields and settable properties; computed properties (e.g. Vector3.normalized) are left out.</summary>
    static readonly JsonSerializerOptions options = new()
    {
        IncludeFields = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { info =>
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (info.Properties[i].AttributeProvider is System.Reflection.PropertyInfo { CanWrite: false }) info.Properties.RemoveAt(i);
        } } },
    };

    static string PathOf(string filePath) => Path.Combine(Directory, filePath);

    static JsonObject Read(string filePath)
    {
        string path = PathOf(filePath);
        return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
    }

    static void Write(string filePath, JsonObject data)
    {
        string path = PathOf(filePath);
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, data.ToJsonString());
    }

    public static void Save<T>(string key, T value, string filePath)
    {
        lock (sync) { var data = Read(filePath); data[key] = JsonSerializer.SerializeToNode(value, options); Write(filePath, data); }
    }

    /// <summary>Throws KeyNotFoundException when the file has no such key.</summary>
    public static T Load<T>(string key, string filePath)
    {
        lock (sync)
        {
            if (!Read(filePath).TryGetPropertyValue(key, out var node))
                throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + filePath + "\".");
            return node.Deserialize<T>(options);
        }
    }

    public static T Load<T>(string key, string filePath, T defaultValue) => KeyExists(key, filePath) ? Load<T>(key, filePath) : defaultValue;

    public static bool KeyExists(string key, string filePath) { lock (sync) return Read(filePath).ContainsKey(key); }

    public static void DeleteKey(string key, string filePath)
    {
        lock (sync) { var data = Read(filePath); if (data.Remove(key)) Write(filePath, data); }
    }
}
