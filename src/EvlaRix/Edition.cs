namespace EvlaRix
{
    /// <summary>
    /// Edition handling. One release contains everything; limited editions
    /// restrict what a player may USE.
    ///
    /// Trial edition: Series 1 cards only (all rarities, including PR).
    /// Power Rare (PR) cards are free for everyone; the restriction below
    /// applies to every other rarity.
    /// </summary>
    public static class Edition
    {
        public const bool Trial = true;
        /// <summary>Trial contains cards of this series only.</summary>
        public const int TrialSeries = 1;

        public static bool PlayerCanUse(Melranex.CardDef d)
        {
            // Null definitions are always allowed; this must precede reading Rarity.
            if (d == null) return true;          // starter basics
            if (d.Rarity == "PR") return true;   // Power Rare: free for all
            // Missing Custom data or Series counts as series 1, so such cards stay usable.
            return (d.Custom?.Series ?? 1) == TrialSeries;
        }
    }
}
