/*
 * Links a card view object back to the Card it shows.
 */
using Melranex;
using UnityEngine;

namespace EvlaRix
{
    /// <summary>カードビューに付く参照。ラベルの見出し省略時のフルネーム表示で使う</summary>
    public class CardRefUI : MonoBehaviour
    {
        public Card Card;
    }
}
