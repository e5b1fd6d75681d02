/*
 * Splits one legacy settings file into separate host and client files. The constructor opens both
 * without saving and records which of them did not yet exist. `Complete` copies legacy values into
 * every entry currently bound on a new file that was missing. It then saves both files, turns on
 * auto-save, backs up the legacy file if it holds any setting lines, and deletes it.
 */
using BepInEx.Configuration;
using System;
using System.IO;
using System.Linq;

namespace RE4Company;

/// <summary>A player's settings file never becomes the server's negotiated ruleset.</summary>
internal sealed class SplitConfig
{
    public readonly ConfigFile Host, Client;
    private readonly ConfigFile legacy;
    private readonly bool migrateHost, migrateClient;

    public SplitConfig(ConfigFile legacy, string directory, string stem)
    {
        this.legacy = legacy;
        // Keeps `Bind` calls in `Complete` from rewriting the legacy file.
        legacy.SaveOnConfigSet = false;
        string hostPath = Path.Combine(directory, stem + ".host.cfg");
        string clientPath = Path.Combine(directory, stem + ".client.cfg");
        // Checked before the `ConfigFile` objects are constructed. Only files absent at this point
        // receive migrated values.
        migrateHost = !File.Exists(hostPath); migrateClient = !File.Exists(clientPath);
        Host = new(hostPath, false);
        Client = new(clientPath, false);
        Host.SaveOnConfigSet = Client.SaveOnConfigSet = false;
    }

    public void Complete()
    {
        if (File.Exists(legacy.ConfigFilePath))
        {
            foreach (var target in new (ConfigFile file, bool migrate)[] { (Host, migrateHost), (Client, migrateClient) })
            {
                if (!target.migrate) continue;
                // Copied to an array before values are changed.
                foreach (var old in target.file.Select(kv => kv.Value).ToArray())
                {
                    // `Bind` returns the legacy value for the same section and key if present.
                    // Otherwise it returns the entry's current value as the default, leaving the
                    // entry unchanged.
                    string legacyValue = legacy.Bind(old.Definition, old.GetSerializedValue(), old.Description).Value;
                    old.SetSerializedValue(legacyValue);
                }
            }
        }

        Host.Save(); Client.Save(); Host.SaveOnConfigSet = Client.SaveOnConfigSet = true;
        if (File.Exists(legacy.ConfigFilePath))
        {
            // Preserve it only when it had genuinely merged edits.
            string[] lines = File.ReadAllText(legacy.ConfigFilePath).Split('\n');
            // Any non-comment line containing '=' counts as a saved setting.
            if (lines.Any(line => !line.TrimStart().StartsWith("#") && line.Contains('=')))
            {
                // Backups go to a folder beside the config file's own directory. Overwrite is
                // false, so a name collision throws.
                string backups = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(legacy.ConfigFilePath)), "RE4ConfigBackups");
                Directory.CreateDirectory(backups);
                File.Copy(legacy.ConfigFilePath, Path.Combine(backups,
                    Path.GetFileName(legacy.ConfigFilePath) + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".legacy"), false);
            }
            // Deleted whether or not a backup was made.
            File.Delete(legacy.ConfigFilePath);
        }
    }
}
