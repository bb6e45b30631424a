namespace PocketCart.Core
{
    /// <summary>Rarity ranking, higher is rarer. Any other value reads as 0.</summary>
    internal static class RarityOrder
    {
        /// <summary>
        /// Matching is exact and case-sensitive: null or "rare" ranks 0, the same as an unknown
        /// value.
        /// </summary>
        internal static int Rank(string rarity)
        {
            switch (rarity)
            {
                case "UltraRare":
                    return 4;
                case "Rare":
                    return 3;
                case "Uncommon":
                    return 2;
                case "Common":
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
