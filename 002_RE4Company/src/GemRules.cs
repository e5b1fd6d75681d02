/*
 * Defines the gem and treasure table: each entry pairs a lookup kind with a display name, sprite
 * id and value, and the icon path is built from the id. Get and IsGem scan All in order. Pick maps
 * one random roll onto a kind from the first seventeen entries. The order of All is therefore part
 * of the rules, because both Loose and Pick select entries by position.
 */
using System.Linq;

namespace RE4Company
{
    // Ids are sprite ids 0x56...0xDB (86...219); the icon path is derived from them.
    public sealed class GemDefinition
    {
        /// <summary>
        /// Lookup key used by Get and returned by Pick. It can differ from Name: the first entry
        /// has kind Treasure but name Spinel.
        /// </summary>
        public readonly string Kind;
        public readonly string Name;
        public readonly string Icon;
        public readonly int Id;
        /// <summary>
        /// Composite pieces are listed above the sum of their parts. For example, a Beerstein is
        /// 3000 and each catseye is 3000, yet the Beerstein with all three catseyes is 20000.
        /// </summary>
        public readonly int Value;

        public GemDefinition(string kind, string name, int id, int value)
        {
            Kind = kind; Name = name; Id = id; Value = value;
            // The id is written as lowercase hex padded to two digits, so id 0x57 gives
            // "gems/gem_57" and 0xa1 gives "gems/gem_a1".
            Icon = "gems/gem_" + id.ToString("x2");
        }
    }

    public static class GemRules
    {
        /// <summary>
        /// Indices 0 to 16 are the loose pieces Pick can return; later entries are reachable only
        /// through Get. Reordering any of the first seventeen changes both Loose and the odds in
        /// Pick.
        /// </summary>
        public static readonly GemDefinition[] All =
        {
            new GemDefinition("Treasure", "Spinel", 0x57, 2500),
            new GemDefinition("Velvet Blue", "Velvet Blue", 0x56, 2500),
            new GemDefinition("Emerald", "Emerald", 0xa1, 3000),
            new GemDefinition("Ruby", "Ruby", 0x77, 10000),
            new GemDefinition("Green Catseye", "Green Catseye", 0x5f, 3000),
            new GemDefinition("Red Catseye", "Red Catseye", 0x60, 3000),
            new GemDefinition("Yellow Catseye", "Yellow Catseye", 0x61, 3000),
            new GemDefinition("Green Eye", "Green Eye", 0xb9, 1000),
            new GemDefinition("Red Eye", "Red Eye", 0xba, 1500),
            new GemDefinition("Blue Eye", "Blue Eye", 0xbb, 3000),
            new GemDefinition("Green Gem", "Green Gem", 0xc7, 3000),
            new GemDefinition("Red Gem", "Red Gem", 0xc8, 3000),
            new GemDefinition("Purple Gem", "Purple Gem", 0xc9, 3000),
            new GemDefinition("Green Stone Of Judgement", "Green Stone Of Judgement", 0xd2, 3500),
            new GemDefinition("Red Stone Of Faith", "Red Stone Of Faith", 0xd3, 3500),
            new GemDefinition("Blue Stone Of Treason", "Blue Stone Of Treason", 0xd4, 3500),
            new GemDefinition("Crown Jewel", "Crown Jewel", 0x9b, 11000),
            new GemDefinition("Beerstein", "Beerstein", 0x5e, 3000),
            new GemDefinition("Beerstein (Green Catseye)", "Beerstein (Green Catseye)", 0x62, 10000),
            new GemDefinition("Beerstein (Red Catseye)", "Beerstein (Red Catseye)", 0x63, 10000),
            new GemDefinition("Beerstein (Yellow Catseye)", "Beerstein (Yellow Catseye)", 0x64, 10000),
            new GemDefinition("Beerstein (Green Catseye + Red Catseye)", "Beerstein (Green Catseye + Red Catseye)", 0x65, 15000),
            new GemDefinition("Beerstein (Green Catseye + Yellow Catseye)", "Beerstein (Green Catseye + Yellow Catseye)", 0x66, 15000),
            new GemDefinition("Beerstein (Red Catseye + Yellow Catseye)", "Beerstein (Red Catseye + Yellow Catseye)", 0x67, 15000),
            new GemDefinition("Beerstein (Green Catseye + Red Catseye + Yellow Catseye)", "Beerstein (Green Catseye + Red Catseye + Yellow Catseye)", 0x68, 20000),
            new GemDefinition("Crown", "Crown", 0x9a, 9000),
            new GemDefinition("Royal Insignia", "Royal Insignia", 0x9c, 13000),
            new GemDefinition("Crown (Crown Jewel)", "Crown (Crown Jewel)", 0x9d, 25000),
            new GemDefinition("Crown (Royal Insignia)", "Crown (Royal Insignia)", 0x9e, 27000),
            new GemDefinition("Salazar Family Crown", "Salazar Family Crown", 0x9f, 48000),
            new GemDefinition("Butterfly Lamp", "Butterfly Lamp", 0xb8, 4500),
            new GemDefinition("Butterfly Lamp (Green Eye)", "Butterfly Lamp (Green Eye)", 0xbc, 6500),
            new GemDefinition("Butterfly Lamp (Red Eye)", "Butterfly Lamp (Red Eye)", 0xbd, 7000),
            new GemDefinition("Butterfly Lamp (Blue Eye)", "Butterfly Lamp (Blue Eye)", 0xbe, 8500),
            new GemDefinition("Butterfly Lamp (Green Eye + Red Eye)", "Butterfly Lamp (Green Eye + Red Eye)", 0xbf, 11000),
            new GemDefinition("Butterfly Lamp (Green Eye + Blue Eye)", "Butterfly Lamp (Green Eye + Blue Eye)", 0xc0, 13000),
            new GemDefinition("Butterfly Lamp (Red Eye + Blue Eye)", "Butterfly Lamp (Red Eye + Blue Eye)", 0xc1, 15000),
            new GemDefinition("Butterfly Lamp (Green Eye + Red Eye + Blue Eye)", "Butterfly Lamp (Green Eye + Red Eye + Blue Eye)", 0xc2, 32000),
            new GemDefinition("Elegant Mask", "Elegant Mask", 0xc6, 3000),
            new GemDefinition("Elegant Mask (Green Gem)", "Elegant Mask (Green Gem)", 0xca, 10000),
            new GemDefinition("Elegant Mask (Red Gem)", "Elegant Mask (Red Gem)", 0xcb, 10000),
            new GemDefinition("Elegant Mask (Purple Gem)", "Elegant Mask (Purple Gem)", 0xcc, 10000),
            new GemDefinition("Elegant Mask (Green Gem + Red Gem)", "Elegant Mask (Green Gem + Red Gem)", 0xcd, 15000),
            new GemDefinition("Elegant Mask (Green Gem + Purple Gem)", "Elegant Mask (Green Gem + Purple Gem)", 0xce, 15000),
            new GemDefinition("Elegant Mask (Red Gem + Purple Gem)", "Elegant Mask (Red Gem + Purple Gem)", 0xcf, 15000),
            new GemDefinition("Elegant Mask (Green Gem + Red Gem + Purple Gem)", "Elegant Mask (Green Gem + Red Gem + Purple Gem)", 0xd0, 20000),
            new GemDefinition("Golden Lynx", "Golden Lynx", 0xd1, 15000),
            new GemDefinition("Golden Lynx (Green Stone Of Judgement)", "Golden Lynx (Green Stone Of Judgement)", 0xd5, 20000),
            new GemDefinition("Golden Lynx (Red Stone Of Faith)", "Golden Lynx (Red Stone Of Faith)", 0xd6, 20000),
            new GemDefinition("Golden Lynx (Blue Stone Of Treason)", "Golden Lynx (Blue Stone Of Treason)", 0xd7, 20000),
            new GemDefinition("Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith)", "Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith)", 0xd8, 25000),
            new GemDefinition("Golden Lynx (Green Stone Of Judgement + Blue Stone Of Treason)", "Golden Lynx (Green Stone Of Judgement + Blue Stone Of Treason)", 0xd9, 25000),
            new GemDefinition("Golden Lynx (Red Stone Of Faith + Blue Stone Of Treason)", "Golden Lynx (Red Stone Of Faith + Blue Stone Of Treason)", 0xda, 25000),
            new GemDefinition("Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith + Blue Stone Of Treason)", "Golden Lynx (Green Stone Of Judgement + Red Stone Of Faith + Blue Stone Of Treason)", 0xdb, 35000),
            new GemDefinition("Pearl Pendant", "Pearl Pendant", 0x58, 10000),
            new GemDefinition("Dirty Pearl Pendant", "Dirty Pearl Pendant", 0x89, 1000)
        };

        /// <summary>
        /// The first seventeen entries, Spinel through Crown Jewel, which are the same indices Pick
        /// can produce.
        /// </summary>
        public static readonly GemDefinition[] Loose = All.Take(17).ToArray();

        /// <summary>
        /// Linear first-match search on Kind. It returns null for an unknown or null kind, and
        /// IsGem turns that null into false.
        /// </summary>
        public static GemDefinition Get(string kind) => All.FirstOrDefault(g => g.Kind == kind);
        public static bool IsGem(string kind) => Get(kind) != null;

        // The caller supplies one signed 32-bit roll; it is read as unsigned.
        public static string Pick(int roll)
        {
            // unchecked keeps the bit pattern, so a negative roll becomes a large value instead of
            // throwing: -1 becomes 4294967295.
            uint r = unchecked((uint)roll);
            // The last two decimal digits of the roll choose the band. 0-34 gives Treasure, 35-54
            // Velvet Blue, 55-69 Emerald and 70-77 Ruby, while 78-99 falls through to the spread
            // below.
            if (r % 100 < 35) return All[0].Kind;
            if (r % 100 < 55) return All[1].Kind;
            if (r % 100 < 70) return All[2].Kind;
            if (r % 100 < 78) return All[3].Kind;
            // The digits above the last two spread the remaining rolls over indices 4 to 16. For
            // -1: r % 100 is 95, r / 100 is 42949672, and 42949672 % 13 is 12, so the index is 16,
            // Crown Jewel.
            return All[4 + (int)((r / 100) % 13)].Kind;
        }
    }
}
