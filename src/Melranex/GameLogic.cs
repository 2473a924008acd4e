namespace Melranex
{
    /// <summary>
    /// Game 本体（Melranex.cs）を分割した一部。
    /// </summary>
    public partial class Game
    {
        /// <summary>代わりのコストで出す手のマーク</summary>
        public static readonly object AltCostMark = new object();
    }
}
