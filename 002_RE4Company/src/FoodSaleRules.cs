namespace RE4Company
{
    // Non-RE4 fish/eggs use the preserved nine-slot cargo case (36 supports one
    // oversized Black bass); they do not occupy or spoil the money case.
    public static class FoodSaleRules
    {
        // Invariant credit values.
        public static readonly string[] Kinds =
        {
            "Chicken egg", "Brown chicken egg", "Gold chicken egg",
            "Black bass", "Black bass (L)"
        };

        /// <summary>
        /// Unknown kinds sell for 0. Keep this switch and Kinds in step.
        /// </summary>
        public static int Price(string kind) => kind switch
        {
            "Chicken egg" => 300,
            "Brown chicken egg" => 600,
            "Gold chicken egg" => 3000,
            "Black bass" => 750,
            "Black bass (L)" => 2300,
            _ => 0
        };
    }
}
