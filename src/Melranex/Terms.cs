/*
 * Terms.Fix rewrites card text written in older wording into this game's terms by applying each
 * pair in Rules, in order, as a plain text replacement. TutStep is a plain record for one tutorial
 * step, and Clone gives an independent copy so a step can be varied without touching the original.
 */
using System;

namespace Melranex
{
    /// <summary>
    /// カードの旧い用語を、このゲームの用語に言い換える。
    /// </summary>
    public static class Terms
    {
        /// <summary>
        /// Order matters because each pair runs on the output of the ones before it. Longer phrases
        /// come before their own substrings, and some outputs are rewritten again later: クリーチャー
        /// becomes キャラ and then ブレイカー, and 進化 becomes オーバードライブ and then ラストワード. The 休息状態のの pair
        /// cleans up the doubled particle that earlier rules produce, as when タップ中の turns into
        /// 休息状態のの.
        /// </summary>
        static readonly string[][] Rules =
        {
            new[]{ "このクリーチャーがバトルゾーンに出た時", "このキャラの登場時" },
            new[]{ "このクリーチャーをバトルゾーンに出した時", "このキャラの登場時" },
            new[]{ "このクリーチャーが墓地に置かれた時", "このキャラが破壊された時" },
            new[]{ "進化クリーチャー", "EXキャラクター" },
            new[]{ "進化", "オーバードライブ" },
            new[]{ "クリーチャー", "キャラ" },
            new[]{ "バトルゾーン", "場" },
            new[]{ "マナゾーン", "エネルギーゾーン" },
            new[]{ "ブロックした後アンタップする", "ブロックした後、活動状態になる" },
            new[]{ "アンタップしている", "活動状態の" },
            new[]{ "アンタップ中", "活動状態" },
            new[]{ "アンタップ状態", "活動状態" },
            new[]{ "アンタップ：", "活動化：" },
            new[]{ "アンタップ", "活動状態に" },
            new[]{ "タップされていない", "活動状態の" },
            new[]{ "タップされている", "休息状態の" },
            new[]{ "タップされた", "休息状態になった" },
            new[]{ "するとタップする", "すると休息状態になる" },
            new[]{ "タップ中を", "休息状態のキャラを" },
            new[]{ "タップ中", "休息状態の" },
            new[]{ "タップ状態", "休息状態" },
            new[]{ "タップ", "休息状態に" },
            new[]{ "スピードアタッカー", "速攻" },
            new[]{ "S・トリガー", "食らいボム" },
            new[]{ "W・ブレイカー", "２Hitブレイク" },
            new[]{ "二連撃", "２Hitブレイク" },
            new[]{ "T・ブレイカー", "３Hitブレイク" },
            new[]{ "三連撃", "３Hitブレイク" },
            new[]{ "スレイヤー", "死への誘い" },
            new[]{ "ブロッカー", "防御結界" },
            new[]{ "オーバードライブ", "ラストワード" },
            new[]{ "ブロックされない", "防御結界に阻まれない" },
            new[]{ "唱えることはできない", "使うことはできない" },
            new[]{ "唱える事はできない", "使う事はできない" },
            new[]{ "唱えることができない", "使うことができない" },
            new[]{ "唱えられない", "使えない" },
            new[]{ "唱えられる", "使える" },
            new[]{ "唱えない", "使わない" },
            new[]{ "唱えます", "使います" },
            new[]{ "唱えた", "使った" },
            new[]{ "唱えて", "使って" },
            new[]{ "唱える", "使う" },
            new[]{ "唱え", "使い" },
            new[]{ "呪文", "アクション" },
            new[]{ "エネルギー", "霊力" },
            new[]{ "ボム－「", "スペカ宣言－「" },
            new[]{ "マナ", "霊力" },
            new[]{ "光文明", "白色" },
            new[]{ "水文明", "青色" },
            new[]{ "闇文明", "黒色" },
            new[]{ "火文明", "赤色" },
            new[]{ "自然文明", "緑色" },
            new[]{ "火のカード", "赤色のカード" },
            new[]{ "火または自然のキャラ", "赤色または緑色のキャラ" },
            new[]{ "文明", "色" },
            new[]{ "このキャラが場に出た時", "このキャラの登場時" },
            new[]{ "このキャラを場に出した時", "このキャラの登場時" },
            new[]{ "休息状態のの", "休息状態の" },
            new[]{ "活性状態", "活動状態" },
            new[]{ "活性化", "活動化" },
            new[]{ "EXキャラクター", "EXブレイカー" },
            new[]{ "EXキャラ", "EXブレイカー" },
            new[]{ "キャラクター", "ブレイカー" },
            new[]{ "キャラ", "ブレイカー" },
            new[]{ "このブレイカーが場に出た時", "このブレイカーの登場時" },
            new[]{ "このブレイカーを場に出した時", "このブレイカーの登場時" },
        };

        /// <summary>文中の用語を言い換える。空ならそのまま返す。</summary>
        public static string Fix(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Each pair replaces every occurrence, ordinally.
            foreach (var r in Rules) s = s.Replace(r[0], r[1]);
            return s;
        }
    }

    public class TutStep
    {
        public int Expr;
        public string Text;
        public string Act;
        public bool Cpu = false;
        public int Card;
        public int Target;
        public string Hint;
        public int Turn;
        public bool Master;
        public bool AtBlock;
        public string Focus, Who = "031";
        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        public TutStep Clone() => (TutStep)MemberwiseClone();
    }
}
