using System;
using System.Collections.Generic;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // 演出確認（App.StartFxCheck）の操作パネルのボタンが流す演出
    public partial class GameScreen3D : MonoBehaviour
    {
        // 演出確認パネルのボタン（FxCheckUpdate が並べる）
        readonly List<Button> fxGridBtns = new List<Button>();

        /// <summary>
        /// Summons a creature of p with its landing effect (Ev.Enter), as the game does. Without f
        /// it is the card SummonFromDeck takes (the deck's first creature); with f, the deck's first
        /// creature matching f, or a new such card when the deck has none.
        /// </summary>
        void FxSummon(Player p, Func<CardDef, bool> f)
        {
            Card c;
            lock (g.Sync) c = p.Deck.FirstOrDefault(x => x.Def.Type == CardType.Creature && (f == null || f(x.Def)));
            if (c == null && f != null) c = TestCard(p, d => d.Type == CardType.Creature && f(d));
            if (c == null) { Toast("山札にブレイカーがいません"); return; }
            // The effect waits for the card's board object, which the move below brings a frame
            // later.
            if (f == null) FxThen(c, k => new GameEvent { Kind = Ev.Enter, C = k, P = p }, 0f, k => SummonFromDeck(p));
            else FxThen(c, k => new GameEvent { Kind = Ev.Enter, C = k, P = p }, 0f, k =>
            {
                if (p.Battle.Count >= 6) g.MoveTo(p.Battle[0], Zone.Grave);
                g.MoveTo(k, Zone.Battle);
                k.SummonTurn = -1;
            });
        }

        /// <summary>Charges p's first hand card to mana with the charge effect (Ev.Energy), as Game.Charge does.</summary>
        void FxCharge(Player p)
        {
            Card c;
            lock (g.Sync) c = p.Hand.FirstOrDefault();
            if (c == null) { Toast("手札がありません"); return; }
            FxThen(c, k => new GameEvent { Kind = Ev.Energy, P = p, C = k }, 0.2f, k => g.MoveTo(k, Zone.Mana));
        }

        /// <summary>Draws p's top card with the turn-draw effect (Ev.Draw "turn"), then moves it to the hand.</summary>
        void FxDraw(Player p)
        {
            Card c;
            lock (g.Sync) c = p.Deck.FirstOrDefault();
            if (c == null) { Toast("山札がありません"); return; }
            FxThen(c, k => new GameEvent { Kind = Ev.Draw, P = p, C = k, Text = "turn" }, 0f, k => g.MoveTo(k, Zone.Hand));
        }

        /// <summary>
        /// Stops p's creature (Pick) with the on effect and sets Frozen, then 3 s later plays the
        /// off effect and clears it: "freeze" with フリーズした / 解けた, "timestop" with 時間が止まった /
        /// 時間停止が解除された (the texts the game's Activate events carry).
        /// </summary>
        void FxStatus(Player p, string frozen, string on, string off)
        {
            Card c = Pick(p);
            if (c == null) { Toast("場にブレイカーがいません"); return; }
            FxThen(c, k => new GameEvent { Kind = Ev.Activate, C = k, P = p, Cards = new List<Card> { k }, Text = on }, 0f, k => k.Frozen = frozen);
            StartCoroutine(Later(3f, () =>
                FxThen(c, k => new GameEvent { Kind = Ev.Activate, C = k, P = p, Cards = new List<Card> { k }, Text = off }, 0f, k => k.Frozen = "")));
        }
    }
}
