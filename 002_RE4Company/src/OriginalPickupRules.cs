/*
 * Maps item names to numeric IDs and back, and from those IDs derives grid sizes, healing amounts,
 * the health cap, whether an item can be used and which herbs combine. Every rule except Egg and
 * the blue-herb case in Herb goes through Id, so an unlisted name gets -1 and falls to each
 * default branch: 0 healing, null size, or an empty combine result. OriginalShop holds three
 * parallel per-slot tables of price, power and capacity that line up by index.
 */
using System;

namespace RE4Company;

/// <summary>RE4 ITEM.RDT IDs and sizes from decompiled Align/SHOPPING/DLG logic.</summary>
public static class OriginalPickupRules
{
    public static bool Egg(string kind) => kind is "Chicken egg" or "Brown chicken egg" or "Gold chicken egg";
    /// <summary>
    /// Any name not listed, including "Blue herb" and null, gets -1, which the callers below treat
    /// as an unknown item.
    /// </summary>
    public static int Id(string kind) => kind switch
    {
        "Infrared scope" => 197,
        "Green herb" => 6,
        "Red herb" => 25,
        "Yellow herb" => 28,
        "Mixed herbs (G+G)" => 18,
        "Mixed herbs (G+G+G)" => 19,
        "Mixed herbs" => 20,
        "Mixed herbs (G+R+Y)" => 21,
        "Mixed herbs (G+Y)" => 22,
        "Mixed herbs (R+Y)" => 168,
        "Chicken egg" => 8,
        "Brown chicken egg" => 9,
        "Gold chicken egg" => 10,
        "Black bass" => 149,
        "Black bass (L)" => 151,
        "First aid spray" => 5,
        _ => -1
    };

    /// <summary>
    /// Covers only the herb IDs, since herbs are the only results Combine can produce; any other ID
    /// gives an empty string.
    /// </summary>
    public static string Kind(int id) => id switch
    {
        6 => "Green herb",
        25 => "Red herb",
        28 => "Yellow herb",
        18 => "Mixed herbs (G+G)",
        19 => "Mixed herbs (G+G+G)",
        20 => "Mixed herbs",
        21 => "Mixed herbs (G+R+Y)",
        22 => "Mixed herbs (G+Y)",
        168 => "Mixed herbs (R+Y)",
        _ => ""
    };

    /// <summary>
    /// CanUse lets these two mixes be used even at full health while the upgrade count is below 20.
    /// </summary>
    public static bool YellowMix(string kind) => Id(kind) is 21 or 22;
    /// <summary>
    /// Blue herb counts as a herb here even though Id gives it -1, so NativeHealing returns 0 for
    /// it and CanUse rejects it.
    /// </summary>
    public static bool Herb(string kind) => kind == "Blue herb" || Id(kind) is 6 or 18 or 19 or 20 or 21 or 22 or 25 or 28 or 168;
    public static int NativeHealing(string kind) => Id(kind) switch
    {
        6 or 22 => 600,
        18 => 1300,
        5 or 10 or 19 or 20 or 21 or 151 => 2400,
        8 => 400,
        9 => 800,
        149 => 900,
        _ => 0,
    };
    // Shipping INTERP raises the second MIX6 bar by 70 * 100 / (R_EQP(18,1) * 12).
    public static int Healing(string kind, int maximum) =>
        Math.Min(maximum, (int)Math.Round(NativeHealing(kind) / 12.0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Upgrades are clamped to 0..20, so the cap runs from 100 to 200; 3 upgrades give 115, and 25
    /// are treated as 20, giving 200.
    /// </summary>
    public static int Maximum(int upgrades) => 100 + Math.Clamp(upgrades, 0, 20) * 5;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a healing item is usable when health is below the cap,
    /// or when it is a yellow mix and upgrades are below 20.
    /// </summary>
    public static bool CanUse(string kind, int health, int upgrades) =>
        NativeHealing(kind) > 0 && (health < Maximum(upgrades) || YellowMix(kind) && upgrades < 20);

    /// <summary>
    /// Size in grid cells as (X, Y); every other item gets null.
    /// </summary>
    public static (int X, int Y)? Size(string kind) => Id(kind) switch
    {
        197 => (3, 1),
        8 or 9 or 10 => (1, 1),
        149 => (1, 3),
        151 => (2, 6),
        _ => null
    };

    public static readonly string[] Foods = { "Chicken egg", "Brown chicken egg", "Gold chicken egg", "Black bass", "Black bass (L)" };

    /// <summary>
    /// Order of the two arguments does not matter, and an unknown name on either side returns an
    /// empty string before any pair is checked.
    /// </summary>
    public static string Combine(string a, string b)
    {
        int x = Id(a), y = Id(b);
        if (x < 0 || y < 0)
        {
            return "";
        }

        // Each tuple is two input IDs and the result ID; Green (6) with Red (25) gives 20, and 20
        // with Yellow (28) then gives 21.
        foreach ((int left, int right, int result) in new[]
        {
            (6, 6, 18), (18, 6, 19), (6, 25, 20), (6, 28, 22), (25, 28, 168), (20, 28, 21), (22, 25, 21), (168, 6, 21),
        })
        {
            if (x == left && y == right || y == left && x == right)
            {
                return Kind(result);
            }
        }

        return "";
    }
}

/// <summary>Original SAT_SHOP power/capacity generated from Purchase[], Power[][] and Capacity[][].</summary>
public static class OriginalShop
{
    /// <summary>
    /// One price per shop slot; some slots hold 0.
    /// </summary>
    public static readonly int[] Purchase =
    {
        8000, 20000, 12000, 10000, 20000, 14000, 24000, 70000, 38000, 77700, 0, 32000,
        43000, 35000, 1000000, 9800, 30000, 1000000, 0, 0, 70000, 0, 21440, 300000,
    };
    /// <summary>
    /// Three tiers per slot in the same order as Purchase; slots with no tiers are zero-filled
    /// arrays of length 3.
    /// </summary>
    public static readonly int[][] Power =
    {
        new[] { 7000, 10000, 15000 }, new[] { 15000, 20000, 25000 }, new[] { 10000, 12000, 20000 }, new[] { 7000, 14000, 18000 },
        new[] { 10000, 15000, 20000 }, new[] { 15000, 20000, 24000 }, new[] { 15000, 18000, 24000 }, new[] { 15000, 17000, 20000 },
        new[] { 25000, 30000, 35000 }, new[] { 62000, 78000, 0 }, new[] { 40000, 50000, 70000 }, new[] { 20000, 24000, 28000 },
        new[] { 25000, 28000, 32000 }, new[] { 15000, 18000, 24000 }, new int[3], new[] { 25000, 45000, 30000 }, new int[3], new int[3],
        new int[3], new int[3], new int[3], new int[3], new int[3], new int[3],
    };
    public static readonly int[][] Capacity =
    {
        new[] { 4000, 6000, 8000 }, new[] { 8000, 10000, 12000 }, new[] { 6000, 8000, 12000 }, new[] { 7000, 15000, 20000 },
        new[] { 8000, 10000, 15000 }, new[] { 6000, 8000, 12000 }, new[] { 8000, 10000, 15000 }, new[] { 7000, 10000, 12000 },
        new[] { 15000, 20000, 25000 }, new[] { 30000, 40000, 0 }, new[] { 15000, 20000, 25000 }, new[] { 10000, 12000, 15000 },
        new[] { 10000, 12000, 16000 }, new[] { 10000, 12000, 15000 }, new int[3], new[] { 25000, 40000, 0 }, new int[3], new int[3],
        new int[3], new int[3], new int[3], new int[3], new int[3], new int[3],
    };
}
