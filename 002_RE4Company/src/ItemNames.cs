/*
 * Turns item identifiers into display names, wraps an enumerator so it is stepped through and
 * always disposed, and holds a knife's name, art, stat tables, prices and flags as plain fields.
 */
using System;
using System.Collections;
using RuntimeGameApi = ResidentEvil.API.GameApi;

namespace RE4Company;

public static class ItemNames
{
    public static string Display(string name)
    {
        if (!RuntimeGameApi.TryGetCustomItem(name ?? "", out var item))
        {
            var textInfo = System.Globalization.CultureInfo.InvariantCulture.TextInfo;
            // With no custom item, this uses the GemRules entry's name, else the raw name,
            // title-cased invariantly: "red herb" becomes "Red Herb". A null name gives an empty
            // string.
            var baseName = GemRules.Get(name ?? "")?.Name ?? name ?? "";
            return textInfo.ToTitleCase(baseName);
        }
        return item.Name;
    }
}

internal static class JumpTiming
{
    public static IEnumerator Immediate(IEnumerator jump)
    {
        try
        {
            while (jump.MoveNext()) yield return jump.Current;
        }
        finally
        {
            (jump as IDisposable)?.Dispose();
        }
    }
}

public sealed class KnifeSpec
{
    public string Name = "", Icon = "", Model = "";
    public double[] Power = [], Durability = [];
    public int[] PowerPrice = [], DurabilityPrice = [];
    public int ExclusivePrice, RepairPrice;
    public int Width = 1, Height = 3;
    public double Speed = 1.2;
    public float BaseWear = 5;
    public bool Unbreakable, PowerExclusive, Disposable;
}
