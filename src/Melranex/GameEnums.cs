/*
 * Declares the shared enums for card zones, turn phases and event kinds, and an agent interface
 * that turns a Game and a Request into a Response.
 */
namespace Melranex
{
    public enum Zone
    {
        /// <summary>
        /// None is zero, so an unset Zone defaults to None.
        /// </summary>
        None,
        Deck,
        Hand,
        Battle,
        Mana,
        Shield,
        Grave,
        Casting,
        Exile,
        SpellField,
    }

    public enum Phase { Setup, Start, Draw, Main, Attack, End }

    public enum Ev
    {
        Shuffle,
        Return,
        TurnStart,
        Phase,
        Draw,
        Energy,
        Play,
        Activate,
        Enter,
        Attack,
        Block,
        Strike,
        DmgCard,
        DmgPlayer,
        Shield,
        Trigger,
        Life,
        Destroy,
        Leave,
        Counter,
        Over,
        Intro,
        TurnUntap,
        MasterSupply,
        ManaRecover,
        Finish,
        RevealCard,
    }

    /// <summary>
    /// Implementations return their Response for the given request.
    /// </summary>
    public interface IAgent { Response Decide(Game g, Request r); }
}
