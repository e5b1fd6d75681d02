/*
 * Classifies campaign consumable kind strings: which are grenades or throwables, which model each
 * loads, and which item id each maps to. Any unmatched kind falls through to a default.
 */
namespace RE4Company;

public static class CampaignConsumables
{
    public static bool Grenade(string kind)=>kind is "Hand grenade" or "Incendiary grenade" or "Flash grenade";

    public static bool Throwable(string kind)=>OriginalGrenadeRules.IsThrowable(kind);

    // Grenades use held meshes; eggs use pickup meshes.
    public static string Model(string kind)=>!OriginalPickupRules.Egg(kind)
        ?"held_grenade_"+(kind=="Hand grenade"?"hand":kind=="Incendiary grenade"?"incendiary":"flash")
        :"pickup_"+(kind=="Chicken egg"?"chicken_egg":kind=="Brown chicken egg"?"brown_chicken_egg":"gold_chicken_egg");

    /// <summary>
    /// Kinds not matched above, including flash grenades and eggs, map to id 14.
    /// </summary>
    public static int ItemId(string kind)=>kind switch
    {
        "Hand grenade" => 1,
        "Incendiary grenade" => 2,
        _ => 14
    };
}
