/*
 * Shared enumerations for action kinds, card types and civilizations.
 */
namespace Melranex
{
    public enum ActionKind { Pass, Charge, Play, Attack }
    // カードの種類
    public enum CardType { Creature, Evolution, Spell }
    public enum Civ { Light, Water, Darkness, Fire, Nature }
}
