/*
 * Carries the game, acting player, source card and optional target into effect code.
 */
namespace Melranex
{
    /// <summary>カード効果 API の引数。</summary>
    public class Ctx
    {
        public Game G;
        public Player Me;
        public Card Src;
        public object Target;
        public Ctx(Game g, Player me, Card src) { G = g; Me = me; Src = src; }
        public Player Opp => G.Opp(Me);
    }
}
