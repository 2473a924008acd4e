/*
 * Shows every card in the card database with the value the CPU gives it, highest first, in a
 * scrolling debug list whose top bar leads back to the debug screen.
 */
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    /// <summary>CPU がカードに付ける評価値（AiValue）の一覧（デバッグ）。値の高い順。</summary>
    public class EvalViewer : MonoBehaviour
    {
        public void Init(App app)
        {
            var root = (RectTransform)transform;
            DeckEditor.Background(root);
            MD.TopBar(root, "カードの評価値（デバッグ）", () => app.ShowDebug());
            var panel = U.Panel(root, new Color(1f, 1f, 1f, 0.92f), "panel");
            U.Anchor(panel.rectTransform, 0.04f, 0.02f, 0.96f, 0.88f);
            var scroll = U.Scroll(panel.transform, true, out RectTransform content, new Color(1f, 1f, 1f, 0));
            U.Anchor(scroll.GetComponent<RectTransform>(), 0, 0, 1, 1, 8);
            U.VL(content.gameObject, 4, 16, TextAnchor.UpperLeft);
            DeckEditor.AddScrollbar(scroll);
            // Each card is valued as a fresh Card owned by this one CPU player, with null as the
            // first argument.
            var owner = new Player(0, "CPU");
            // Equal values fall back to ascending Id, so the order is the same on every visit.
            foreach (var (d, v) in CardDB.All.Values.Select(d => (d, AiValue.Of(null, new Card(d, owner)))).OrderByDescending(x => x.Item2).ThenBy(x => x.d.Id))
            {
                // {v,6:0.00} right-aligns the value in six characters with two decimals, so 3.5
                // becomes "  3.50".
                var t = U.Label(content, $"{v,6:0.00}\u3000{Names.Civ(d.Civ)}\u3000コスト{d.Cost}\u3000{d.Name}", 20, new Color(0.12f, 0.2f, 0.3f), TextAnchor.MiddleLeft);
                U.LE(t.gameObject, -1, 30);
            }
        }
    }
}
