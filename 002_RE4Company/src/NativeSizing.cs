/*
 * Maps an item's name, two-handed flag and weight to a grid footprint (width, height) by testing
 * lowercase name fragments in a fixed order, where the first match wins.
 */
namespace RE4Company;

public static class NativeSizing
{
    public static (int Width, int Height) Size(string name, bool twoHanded, float weight)
    {
        name = name.ToLowerInvariant();
        if (name == "easter egg" || name == "easter eggs") return (1, 1);
        if (name.Contains("flashlight") || name == "key") return (1, 2);
        if (name.Contains("walkie") || name.Contains("remote") || name.Contains("lockpicker")) return (2, 2);
        if (name.Contains("shovel") || name.Contains("sign") || name.Contains("knife")) return (4, 2);
        if (name.Contains("shotgun") || name.Contains("jetpack") || name.Contains("apparatus")) return (4, 3);
        if (name.Contains("ladder")) return (5, 3);
        if (name.Contains("grenade") || name.Contains("spray") || name.Contains("flask")) return (1, 2);
        if (name.Contains("jug") || name.Contains("engine") || name.Contains("axle")) return (3, 3);
        // Names that match nothing fall back on handling: two-handed gives 4x3, otherwise a weight
        // of 1.5 or more gives 3x2 and anything lighter gives 2x2.
        return twoHanded ? (4, 3) : weight >= 1.5f ? (3, 2) : (2, 2);
    }
}
