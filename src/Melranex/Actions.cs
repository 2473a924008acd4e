/*
 * Request and Response are the data passed between the game and a player's agent. A Request offers
 * actions or candidates with a pick range, and a Response returns the chosen action, a yes/no
 * answer, a cancel flag or the picked objects. Three empty exception types are also declared here.
 */
using System.Collections.Generic;

namespace Melranex
{
    public class GameAction
    {
        public ActionKind Kind;
        public Card Card;
        public object Target;
        public string Label;   // 表示用
        /// <summary>
        /// The label also serves as the action's string form.
        /// </summary>
        public override string ToString() { return Label; }

        /// <summary>
        /// One shared instance stands for passing, with no Card or Target.
        /// </summary>
        public static readonly GameAction Pass = new GameAction { Kind = ActionKind.Pass, Label = "パス" };
    }

    public class Request
    {
        public ReqKind Kind;
        public Player Player;
        public string Prompt;
        public string Tag;    // 誘発等の種別
        /// <summary>選択を発生させたカード。</summary>
        public Card Source;
        /// <summary>攻撃側・攻撃対象。</summary>
        public Card Attacker;
        public object AttackTarget;
        public bool Hidden;
        /// <summary>キャンセル可能な任意ステップか。</summary>
        public bool Cancelable;
        /// <summary>パス時に使うラベル。</summary>
        public string PassLabel = "ターン終了";
        public List<GameAction> Actions = new List<GameAction>();
        public List<object> Candidates = new List<object>();
        /// <summary>
        /// By default exactly one candidate must be picked.
        /// </summary>
        public int Min = 1, Max = 1;
    }

    public class Response
    {
        public GameAction Action;
        public bool Yes;
        public bool Cancel;
        /// <summary>デバッグ用。</summary>
        public System.Action<Game> Debug;
        public List<object> Picks = new List<object>();
    }

    /// <summary>ゲーム終了を知らせる例外。</summary>
    public class GameOverException : System.Exception { }

    public class CastCancelled : System.Exception { }

    public class GameAbortException : System.Exception { }

}
