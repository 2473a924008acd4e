/*
 * Declares an enum of five expressions, Normal through Shock.
 */
namespace EvlaRix
{
    public enum Expr { Normal, Fight, Hurt, Joy, Shock }
}
