/*
 * Defines the fixed roster of playable character outfits and picks the one for a given player.
 * Each entry starts with no suit id (-1), so it can only be matched once something assigns it one.
 * For checks the player's current suit first, then falls back to the first roster entry, but only
 * when OutfitMode reports the player enabled.
 */
using System.Linq;
using GameNetcodeStuff;

namespace RE4Company;

public sealed class PlayableCharacter
{
    /// <summary>
    /// In every shown entry, Kind equals its index in All, and Bank is shared across variants, as
    /// with all Leon outfits using "pl00".
    /// </summary>
    public readonly int Kind; public readonly string Key, Name, Bank; public readonly string[] Parts;
    public int SuitId = -1;
    public int ReferenceKind = -1;
    public ResidentEvil.API.CharacterDefinition? Addon;
    public string SuitName => Addon != null ? "RE add-on: " + Addon.Id : Name;
    /// <summary>
    /// Any "pl00" entry yields LeonGC, so Leon (Mafia), with Kind 8, still gives LeonGC; other
    /// entries use ReferenceKind when it is non-negative, else Kind.
    /// </summary>
    public int Persona => Bank == "pl00" ? PlayablePersona.LeonGC : (ReferenceKind >= 0 ? ReferenceKind : Kind);
    public PlayableCharacter(int kind, string key, string name, string bank, params string[] parts) { Kind = kind; Key = key; Name = name; Bank = bank; Parts = parts; }
}

public static class PlayableCharacters
{
    public const float CameraScale = 1.3600353f;
    /// <summary>
    /// Order matters because For falls back to All[0], the Leon entry.
    /// </summary>
    public static PlayableCharacter[] All = {
        new PlayableCharacter(0, "leon", "Leon", "pl00", "leon_head", "leon_face", "leon_hair", "leon_jacket", "leon_right_hand", "leon_left_hand"),
        new PlayableCharacter(1, "ada", "Ada", "pl0b", "ada_head", "ada_face", "ada_hair", "ada_right_hand", "ada_left_hand"),
        new PlayableCharacter(2, "hunk", "HUNK", "pl06", "hunk_head", "hunk_right_hand", "hunk_left_hand"),
        new PlayableCharacter(3, "wesker", "Wesker", "pl0d", "wesker_head", "wesker_face", "wesker_legs", "wesker_right_hand", "wesker_left_hand"),
        new PlayableCharacter(4, "krauser", "Krauser", "pl0a", "krauser_head", "krauser_torso", "krauser_belt", "krauser_right_hand", "krauser_left_hand"),
        new PlayableCharacter(5, "leon_shirt", "Leon (Shirt)", "pl00", "leon_shirt_head", "leon_shirt_face", "leon_shirt_hair", "leon_shirt_right_hand", "leon_shirt_left_hand"),
        new PlayableCharacter(6, "leon_vest", "Leon (Tactical Vest)", "pl00", "leon_vest_head", "leon_vest_face", "leon_vest_hair", "leon_vest_right_hand", "leon_vest_left_hand"),
        new PlayableCharacter(7, "leon_rpd", "Leon (R.P.D.)", "pl00", "leon_rpd_head", "leon_rpd_face", "leon_rpd_hair", "leon_rpd_right_hand", "leon_rpd_left_hand"),
        new PlayableCharacter(8, "leon_mafia", "Leon (Mafia)", "pl00", "leon_mafia_head", "leon_mafia_face", "leon_mafia_hair", "leon_mafia_right_hand", "leon_mafia_left_hand"),
    };
    public static PlayableCharacter? For(PlayerControllerB player)
    {
        if (player == null) return null;
        var suitCharacter = Suit(player.currentSuitID);
        // A suit match wins; without one, the result is Leon with outfit mode on, or null
        // otherwise.
        return suitCharacter ?? (OutfitMode.Enabled(player) ? All[0] : null);
    }

    /// <summary>
    /// The SuitId &gt;= 0 test stops unassigned entries from matching an id of -1; if two entries
    /// share an id, the first wins.
    /// </summary>
    public static PlayableCharacter? Suit(int id) => All.FirstOrDefault(c => c.SuitId >= 0 && c.SuitId == id);
}
