/*
 * Record of one game event; Shown is volatile so its updates are visible across threads.
 */
using System.Collections.Generic;

namespace Melranex
{
    public class GameEvent
    {
        public bool WaitShown;
        public volatile bool Shown;   // 表示済みフラグ
        public Ev Kind;
        public Player P;
        public Card C;
        public object Target;
        public int N;
        public string Text;
        public List<Card> Cards;
    }
}
