/*
 * Builds the in-game card editor form for the current card and wires every control so that it
 * edits that card directly. BuildForm clears the form container and recreates all rows from the
 * card's current state. Each change callback writes to the card or its custom settings and then
 * calls Changed, so the form and preview are redrawn to match. The rows shown depend on the card
 * type: breakers get power, keywords and persistent abilities; actions get a single keyword, the
 * named-character free-play option and the enduring-turn setting. An enduring action also gets
 * persistent abilities, and every type except the EX breaker gets the optional alternative cost
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;
using UnityEngine.Networking;

namespace EvlaRix
{
    /// <summary>カード作成（ゲーム内）：ブレイカー・アクションを作る。2色も作れる。</summary>
    public partial class CardCreator : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the whole form from cur each time it is called, which is why every callback
        /// only edits data and calls Changed instead of patching widgets. With resetScroll true the
        /// view jumps to the top. Otherwise the vertical offset read before clearing is restored.
        /// The last step is always RebuildPreview.
        /// </summary>
        void BuildForm(bool resetScroll)
        {
            // 編集を作り変えても、見ている所へ戻す（文を1つ変えるたびに先頭へ戻されて読み直しになる）。
            var saved = formScroll.content.anchoredPosition.y;
            // rowsIn is assigned right after clearing and before the first Row() call below.
            U.Clear(formContent); rowsIn = formContent;
            // Every lambda below captures d and s, so a listener edits the card object that was
            // current when this form was built.
            var d = cur; var s = d.Custom;
            // An action with Endure above zero is an enduring action, and doing marks a plain one.
            // For example, Spell with Endure 0 gives doing true and the effects section title for
            // actions, while Endure 3 gives endure true and the automatic-ability title.
            bool isSpell = d.Type == CardType.Spell;
            bool endure = isSpell && s.Endure > 0;
            bool doing = isSpell && !endure;
            Section("名前");
            var nameRow = Row();
            Lbl(nameRow, "二つ名", 110); Input(nameRow, s.Sub, 330).onValueChanged.AddListener(v => { s.Sub = v; Changed(false); });
            U.Btn(nameRow, "二つ名を探す", () => BuildNamePopup(null), new Color(0.35f, 0.45f, 0.75f), 17, 160);
            U.Btn(nameRow, "ルビを振る", BuildRubyPopup, new Color(0.45f, 0.4f, 0.6f), 17, 130);
            var nr = Row();
            // A blank or whitespace-only main name is replaced with a fixed placeholder, so the
            // stored main name never becomes empty.
            Lbl(nr, isSpell ? "アクション名" : "名前", 110); Input(nr, s.Main, 330).onValueChanged.AddListener(v => { s.Main = string.IsNullOrWhiteSpace(v) ? "名無し" : v; Changed(false); });
            Lbl(nr, "例：紅い悪魔「レミリア」", 230, 15, TextAnchor.MiddleLeft);
            U.LE(U.Label(formContent, "　ルビ：漢字のすぐ後ろに《よみ》（例：博麗霊夢《はくれいれいむ》）。漢字以外は「｜ここから《よみ》」", 15, new Color(1, .8f, .5f)).gameObject, -1, 24);
            // カードNo（保存した時に決まる）。
            var noCh = Characters.Of(d);
            // The number is padded on the right to six characters with '－', so a null number shows
            // as six dashes and "12" shows as "12－－－－". If Characters.Of finds no character, a
            // fixed unknown-character label is shown instead.
            U.LE(U.Label(formContent, "　カードNo：" + (s.No ?? "").PadRight(6, '－') + "　（" + (noCh != null ? Characters.WorkName(noCh.Work) + "・" + noCh.Name : "キャラクター不明") + "。保存した時に決まります）", 15, new Color(.75f, .9f, 1f)).gameObject, -1, 24);
            Section("色・種類");
            var col = Row();
            foreach (var c in new[] { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature })
            {
                Civ c2 = c;
                // Picking a first colour that equals the current second colour clears the second
                // one, so the card never lists the same colour twice. NormalizeCivs then runs on
                // the result.
                Tog(col, Names.Civ(c), d.Civ == c, () => { d.Civ = c2; if (d.Civ2 == c2) d.Civ2 = null; d.NormalizeCivs(); Changed(true); }, 92, Color.Lerp(CardArt.CivColor(c), Color.black, .35f), 18);
            }
            var col2 = Row();
            Lbl(col2, "2色目", 110);
            Tog(col2, "なし", !d.IsMulti, () => { d.Civ2 = null; Changed(true); }, 80);
            // The current first colour is left out of the second-colour choices.
            foreach (var c in new[] { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature }) if (c != d.Civ)
            {
                Civ c2 = c; Tog(col2, Names.Civ(c), d.IsMulti && d.Civ2 == c, () => { d.Civ2 = c2; d.NormalizeCivs(); Changed(true); }, 80, Color.Lerp(CardArt.CivColor(c), Color.black, .35f), 18);
            }
            if (d.IsMulti) U.LE(U.Label(formContent, "　2色のカードは、黒＞青＞白＞赤＞緑 の前の色が1色目になります（例：赤と青 → 青赤）", 14, new Color(.75f, .9f, 1f)).gameObject, -1, 22);
            if (d.IsMulti)
            {
                var col3 = Row();
                Lbl(col3, "2色の霊力", 110);
                // The flag is inverted. ManaGainOk false means the "produces no mana on the turn
                // it is placed" line is on, and true means none.
                Tog(col3, "置かれたターンに霊力を生み出さない", !s.ManaGainOk, () => { s.ManaGainOk = false; Changed(true); }, 300);
                Tog(col3, "なし", s.ManaGainOk, () => { s.ManaGainOk = true; Changed(true); }, 80);
                Lbl(col3, "　2色のカードは初めから付きます（キーワード能力の前に書かれます）", 420, 15);
            }
            var col4 = Row();
            // 種類は「ブレイカー／EXブレイカー／アクション」。
            Tog(col4, "ブレイカー", d.Type == CardType.Creature, () => SetType(CardType.Creature), 160);
            Tog(col4, "EXブレイカー", d.Type == CardType.Evolution, () => SetType(CardType.Evolution), 190);
            Tog(col4, "アクション", d.Type == CardType.Spell, () => SetType(CardType.Spell), 120);
            Section(isSpell ? "コスト" : "コスト・パワー");
            var row = Row();
            Lbl(row, "コスト", 110);
            // Cost is kept between 1 and 20 by the two buttons.
            U.Btn(row, "－", () => { d.Cost = Math.Max(1, d.Cost - 1); Changed(true); }, null, 24, 56);
            Lbl(row, $"<size=30><b>{d.Cost}</b></size>", 70, 20, TextAnchor.MiddleCenter);
            U.Btn(row, "＋", () => { d.Cost = Math.Min(20, d.Cost + 1); Changed(true); }, null, 24, 56);
            if (!isSpell)
            {
                row = Row();
                Lbl(row, "パワー", 110);
                Tog(row, "自動（査定）", s.AutoPower, () => { s.AutoPower = true; Changed(true); }, 150);
                Tog(row, "手動", !s.AutoPower, () => { s.AutoPower = false; Changed(true); }, 90);
                U.Btn(row, "査定表（開発者用）", OpenPowerRules, new Color(0.35f, 0.3f, 0.5f), 15, 200);
                row = Row();
                Lbl(row, "", 110);
                if (s.AutoPower)
                {
                    Lbl(row, $"<size=30><b>{d.Power}</b></size>", 120, 20, TextAnchor.MiddleCenter);
                    Lbl(row, "← 能力を変えると自動で決まります（手動に切り替えると調整できます）", 520, 14);
                    // In automatic mode the power shown above is paired with a breakdown from
                    // PowerRules.Current.Compute. The newline replacement indents wrapped lines
                    // under the heading.
                    var r = PowerRules.Current.Compute(d);
                    var rt = U.Label(formContent, "　査定：" + r.Text().Replace("\n", "\n　　　　"), 14, new Color(.78f, .82f, .9f), TextAnchor.UpperLeft);
                    rt.horizontalOverflow = HorizontalWrapMode.Wrap;
                    // The height gives 20 units to each breakdown line whose amount is at least 1
                    // in absolute value, plus two extra lines and 4 units. For example, three such
                    // lines give 20 × 5 + 4 = 104.
                    U.LE(rt.gameObject, -1, 20 * (r.Lines.Count(x => Math.Abs(x.Amount) >= 1) + 2) + 4);
                }
                else
                {
                    // Manual power stays within 500 and 30000. For example, 1000 minus 1000 gives
                    // Max(500, 0) = 500.
                    U.Btn(row, "－1000", () => { d.Power = Math.Max(500, d.Power - 1000); Changed(true); }, null, 17, 86);
                    U.Btn(row, "－500", () => { d.Power = Math.Max(500, d.Power - 500); Changed(true); }, null, 17, 76);
                    Lbl(row, $"<size=30><b>{d.Power}</b></size>", 120, 20, TextAnchor.MiddleCenter);
                    U.Btn(row, "＋500", () => { d.Power = Math.Min(30000, d.Power + 500); Changed(true); }, null, 17, 76);
                    U.Btn(row, "＋1000", () => { d.Power = Math.Min(30000, d.Power + 1000); Changed(true); }, null, 17, 86);
                    // Shows the computed power next to the manual value for comparison.
                    Lbl(row, $"（査定では {Melranex.PowerRules.Current.Compute(d).Power}）", 200, 15);
                }
            }
            row = Row();
            Lbl(row, "種族", 110);
            // 種族は最大3つ。新しい種族を足す時は、いま並んでいる種族へ、間を置かず足す。
            {
                var races = d.Races;
                foreach (var race in races)
                {
                    var r = race;
                    // Button width grows 20 per character over a base of 24, with a minimum of
                    // 110, so a three-character race gets 110. Removal filters out every entry
                    // equal to that race before passing the list to SetRaces.
                    U.Btn(row, race + "  ×", () => { SetRaces(d, d.Races.Where(x => x != r)); Changed(true); }, On, 17, Mathf.Max(110, 24 + race.Length * 20), 46);
                }
                // The input and list-pick controls appear only while fewer than three races are
                // set; that is the only place the limit is applied here.
                if (races.Count < 3)
                {
                    // Runs on end of edit. Blank input is ignored, and other input is trimmed and
                    // appended.
                    Input(row, "", 170).onEndEdit.AddListener(v => { if (!string.IsNullOrWhiteSpace(v)) { SetRaces(d, d.Races.Append(v.Trim())); Changed(true); } });
                    U.Btn(row, "一覧から追加", PickRace, null, 16, 150);
                }
                U.LE(U.Label(formContent, "　種族は3つまで（入力欄に書いてEnterか、一覧から追加。×で外す）", 14, new Color(.75f, .78f, .85f)).gameObject, -1, 22);
                if (d.Type == CardType.Evolution)
                {
                    // ラストワード元：種族か名前で指定する。
                    row = Row();
                    Lbl(row, "ラストワード元", 110);
                    // Any EvoKind other than "name", including null, counts as race mode. On
                    // switching, if the stored value is not one of the card's races and the card
                    // has at least one race, the first race is taken as the value.
                    Tog(row, "種族で指定", s.EvoKind != "name", () => { s.EvoKind = "race"; if (!d.HasRace(s.EvoValue) && d.Races.Count > 0) s.EvoValue = d.Races[0]; Changed(true); }, 140);
                    // Switching to name mode empties the value so a race name is not carried over
                    // as a name.
                    Tog(row, "名前で指定", s.EvoKind == "name", () => { s.EvoKind = "name"; s.EvoValue = ""; Changed(true); }, 140);
                    Input(row, s.EvoValue, 200).onEndEdit.AddListener(v => { s.EvoValue = v.Trim(); Changed(true); });
                    if (s.EvoKind != "name")
                        foreach (var race in d.Races) { var r = race; Tog(row, race, s.EvoValue == r, () => { s.EvoValue = r; Changed(true); }, Mathf.Max(90, 20 + race.Length * 19), null, 16); }
                    U.LE(U.Label(formContent, s.EvoKind == "name" ? "　※名前にこの言葉を含む自分のブレイカーの上に出します（例：霊夢）" : "　※この種族を持つ自分のブレイカーの上に出します（自分にない種族も書けます）", 15, new Color(1, .8f, .5f)).gameObject, -1, 26);
                }
                row = Row();
                Lbl(row, "レアリティ", 110);
                foreach (var rar in CustomCards.Rarities)
                { string ra = rar; Tog(row, ra, d.Rarity == ra, () => { d.Rarity = ra; Changed(true); }, 70); }
                // The finish row exists only for PR rarity.
                if (d.Rarity == "PR")
                {
                    row = Row();
                    Lbl(row, "PRの加工", 110);
                    foreach (var f in CustomCards.Finishes)
                    { string ff = f; Tog(row, ff == "" ? "ふつう" : ff, (s.Finish ?? "") == ff, () => { s.Finish = ff; Changed(true); }, ff == "" ? 90 : 70); }
                    Lbl(row, "　見た目（枠・箔）だけ。レアリティは PR のまま", 340, 15);
                }
                // 違法カード：違法デッキを作るための設定（デッキの判定では違法デッキ扱いになる）
                row = Row();
                Lbl(row, "違法カード", 110);
                Tog(row, "ふつう", !s.Illegal, () => { s.Illegal = false; Changed(true); }, 110);
                Tog(row, "違法カード", s.Illegal, () => { s.Illegal = true; Changed(true); }, 140);
                Lbl(row, "　デッキに入れると違法デッキ（賞金が減る）", 340, 15);
                row = Row();
                Lbl(row, "弾", 110);
                // Loops to the larger of SeriesCount and the card's series, so a stored series
                // above the count still gets its own selected button. For example, a count of 4
                // and series 6 show six buttons.
                for (int i = 1; i <= Math.Max(SeriesCount, s.Series); i++)
                {
                    int b = i; Tog(row, SeriesName(i), s.Series == i, () => { s.Series = b; Changed(true); }, 100);
                }
                Section("イラスト");
                row = Row();
                string pname = d.Portrait == null ? "なし" : d.Portrait + " " + PortraitName(d.Portrait);
                Lbl(row, "立ち絵：" + pname, 250, 18);
                U.Btn(row, "◀", () => StepPortrait(-1), null, 20, 50);
                U.Btn(row, "▶", () => StepPortrait(1), null, 20, 50);
                U.Btn(row, "一覧から選ぶ", () => StartCoroutine(PickPortrait()), new Color(.2f, .42f, .30f), 17, 160);
                U.Btn(row, "なし", () => { d.Portrait = null; Changed(true); }, null, 17, 70);
                row = Row();
                // インポートした自前イラスト（立ち絵より優先して表示される）
                bool hasIllust = CardArt.IllustPath(d.Id) != null;
                U.Btn(row, "自分の画像を使う…", PickIllust, new Color(.25f, .35f, .55f), 17, 210);
                // Removing the image sets dirty directly and reloads the illustration instead of
                // calling Changed.
                if (hasIllust) U.Btn(row, "画像を外す", () => { CardArt.RemoveIllust(d.Id); ReloadIllust(); dirty = true; Status("画像を外しました"); }, new Color(.4f, .25f, .25f), 17, 150);
                Lbl(row, hasIllust ? "自分の画像を使用中" : "画像を選ぶと立ち絵より優先されます", 300, 15);
                Section("カードテキストを直接書く");
                row = Row();
                Tog(row, s.TextMode ? "☑ 直接書く：ON" : "☐ 直接書く：OFF", s.TextMode, () =>
                {
                    s.TextMode = !s.TextMode;
                    // Turning direct writing on with an empty override seeds it from the card's
                    // current text lines, leaving out lines that begin with an italic tag.
                    if (s.TextMode && string.IsNullOrWhiteSpace(s.TextOverride))
                        s.TextOverride = string.Join("\n", d.Text.Where(l => !l.StartsWith("<i>")));
                    Changed(true);
                }, 230);
                Lbl(row, s.TextMode ? "書いた文がそのままカードに載ります。動きは下の設定で決まります" : "ONにすると、カードの文を自分で書けます", 520, 15);
                if (s.TextMode)
                {
                    TextArea(formContent, s.TextOverride, 180).onValueChanged.AddListener(v => { s.TextOverride = v; Changed(false); });
                    row = Row();
                    // The label reflects aiBusy at build time; the form must be rebuilt for it to
                    // change.
                    U.Btn(row, aiBusy ? "AIが読み取り中…" : "AIで読み取って、下の設定に反映", ReadByAI, new Color(.45f, .3f, .6f), 17, 330);
                    Lbl(row, "モデル", 70, 16);
                    // A blank model name is ignored, so LocalAI.Model is never set to empty from
                    // here.
                    Input(row, LocalAI.Model, 190).onEndEdit.AddListener(v => { if (!string.IsNullOrWhiteSpace(v)) LocalAI.Model = v.Trim(); });
                    U.LE(U.Label(formContent, "　※ローカルAI（Ollama）で読み取ります。読み取り結果は下の設定に入るので、必ず確認してください", 14, new Color(.75f, .78f, .85f)).gameObject, -1, 22);
                    // The suggestion box is drawn only when aiShownFor matches this card's id.
                    if (aiShownFor == d.Id) AiSuggestBox(d);
                }
                if (!isSpell)
                {
                    Section("キーワード能力");
                    row = Row();
                    int n = 0;
                    foreach (var k in new[] { "防御結界", "速攻", "カリスマ", "強襲", "２Hitブレイク", "３Hitブレイク", "死への誘い", "食らいボム", "グレイズ" })
                    {
                        // n counts the buttons placed so far and starts a new row before every
                        // fourth one, so nine keywords lay out as rows of 4, 4 and 1.
                        if (n > 0 && n % 4 == 0) row = Row(); n++;
                        string kk = k;
                        // Remove returns false when the keyword is absent, and that is the case
                        // where it is added. Adding either Hit-break keyword removes the other, so
                        // the two are never set together.
                        Tog(row, k, d.Keywords.Contains(k), () => { if (!d.Keywords.Remove(kk)) { d.Keywords.Add(kk); if (kk == "２Hitブレイク") d.Keywords.Remove("３Hitブレイク"); if (kk == "３Hitブレイク") d.Keywords.Remove("２Hitブレイク"); } Changed(true); }, 150);
                    }
                    row = Row();
                    Lbl(row, "パワーアタッカー", 170);
                    // The power attacker bonus moves in steps of 1000 between 0 and 9000, and 0 is
                    // shown as none.
                    U.Btn(row, "－", () => { s.PowerAttacker = Math.Max(0, s.PowerAttacker - 1000); Changed(true); }, null, 24, 56);
                    Lbl(row, s.PowerAttacker > 0 ? $"<b>+{s.PowerAttacker}</b>" : "なし", 100, 20, TextAnchor.MiddleCenter);
                    U.Btn(row, "＋", () => { s.PowerAttacker = Math.Min(9000, s.PowerAttacker + 1000); Changed(true); }, null, 24, 56);
                    Lbl(row, "（攻撃中だけパワーが上がる）", 260, 15);
                    // 永続能力（場にいる間ずっと働く）：ブレイカー1枚につき3つまで。
                    Section("永続能力（場にいる間ずっと働く）");
                    for (int i = 0; i < s.Statics.Count; i++)
                    {
                        // idx is copied per iteration so each edit and delete closure refers to
                        // its own entry.
                        var a = s.Statics[i]; int idx = i;
                        row = Row();
                        Lbl(row, CustomCards.StaticText(a), 560, 16).color = new Color(.85f, .95f, 1f);
                        U.Btn(row, "編集", () => EditStatic(idx), new Color(.2f, .38f, .45f), 17, 70);
                        U.Btn(row, "×", () => { s.Statics.RemoveAt(idx); Changed(true); }, new Color(.45f, .22f, .22f), 20, 46);
                    }
                    // The add button is hidden once three persistent abilities exist.
                    if (s.Statics.Count < 3)
                    {
                        row = Row();
                        U.Btn(row, "＋ 永続能力を追加", () => EditStatic(-1), new Color(.2f, .45f, .30f), 18, 240);
                        Lbl(row, "①対象 × ②効果　を選んで作ります", 360, 15);
                    }
                }
                else
                {
                    Section("キーワード能力");
                    row = Row();
                    Tog(row, "食らいボム", d.Keywords.Contains("食らいボム"), () => { if (!d.Keywords.Remove("食らいボム")) d.Keywords.Add("食らいボム"); Changed(true); }, 180);
                    Lbl(row, "（シールドから手札に来た時、タダで使える）", 400, 15);
                    // スペカ宣言：自分の場の指定した名前のブレイカーを休息状態にしたら、タダで使える。
                    row = Row();
                    bool hasBomb = !string.IsNullOrWhiteSpace(s.BombName);
                    // The toggle flips between an empty name (off) and a fixed default character
                    // name (on); the text field afterwards edits it.
                    Tog(row, hasBomb ? "スペカ宣言：あり" : "スペカ宣言：なし", hasBomb, () => { s.BombName = hasBomb ? "" : "博麗霊夢"; Changed(true); }, 180);
                    if (hasBomb)
                    {
                        Lbl(row, "キャラ名", 90, 16);
                        Input(row, s.BombName, 220).onEndEdit.AddListener(v => { s.BombName = v.Trim(); Changed(true); });
                        U.Btn(row, "一覧から選ぶ", PickBombName, null, 16, 150);
                    }
                    U.LE(U.Label(formContent, "　スペカ宣言－「名前」：自分の場の「名前」のブレイカーを休息状態にしたら、タダで使える（名前はカード名に含まれていればよい）", 14, new Color(.75f, .78f, .85f)).gameObject, -1, 22);
                    row = Row();
                    Lbl(row, "耐久スペル", 170);
                    // 0＝ふつうのスペル。1〜5＝そのターン数の間、場に残って効果を出し続ける（自分のターンの終わりに数えて、経ったら墓地へ）。
                    bool forever = s.Endure == 99;
                    // Minus from forever drops to 5, and from a count it stops at 0.
                    U.Btn(row, "－", () => { s.Endure = forever ? 5 : Math.Max(0, s.Endure - 1); Changed(true); }, null, 24, 56);
                    Lbl(row, forever ? "<b>ずっと</b>" : s.Endure > 0 ? $"<b>{s.Endure}ターン</b>" : "なし", 100, 20, TextAnchor.MiddleCenter);
                    // Plus goes from 5 straight to 99 and stays there, so the sequence is 4 → 5 →
                    // 99 → 99.
                    U.Btn(row, "＋", () => { s.Endure = s.Endure >= 5 ? 99 : s.Endure + 1; Changed(true); }, null, 24, 56);
                    Lbl(row, forever ? "（「このカードは発動後、場に残り続ける。」消滅しない）" : "（解決したら場に残り、自分のターンの終わりで数えてXターン経つと墓地へ。5の次は「ずっと」）", 520, 15);
                    if (endure)
                    {
                        U.LE(U.Label(formContent, "　耐久スペルは、ブレイカーと同じ自動能力・永続能力を持てます。ブレイカーではないので、バトルに参加せず、ブレイカーへの効果も受けません。\n　解決した時の効果は、自動能力の「自身が・場に出た」で作ります", 14, new Color(.8f, .75f, 1f)).gameObject, -1, 44);
                        // 永続能力（場に残っている間ずっと働く・ブレイカーの永続能力と同じ書き方）
                        Section("永続能力（場に残っている間ずっと働く）");
                        for (int i = 0; i < s.Statics.Count; i++)
                        {
                            var a = s.Statics[i]; int idx = i;
                            row = Row();
                            // The same text as breaker persistent abilities, with the
                            // self-reference changed to refer to the card.
                            Lbl(row, CustomCards.StaticText(a).Replace("このブレイカー", "このカード"), 560, 16).color = new Color(.85f, .95f, 1f);
                            U.Btn(row, "編集", () => EditStatic(idx), new Color(.2f, .38f, .45f), 17, 70);
                            U.Btn(row, "×", () => { s.Statics.RemoveAt(idx); Changed(true); }, new Color(.45f, .22f, .22f), 20, 46);
                        }
                        if (s.Statics.Count < 3)
                        {
                            row = Row();
                            U.Btn(row, "＋ 永続能力を追加", () => EditStatic(-1), new Color(.2f, .45f, .30f), 18, 240);
                            Lbl(row, "①対象 × ②効果　を選んで作ります", 360, 15);
                        }
                    }
                }
                // 自動能力。アクションでは、その効果として並べる。旧形式の能力も並べて出す。
                Section(doing ? "アクションの効果" : "自動能力（特定のタイミングで発動する）");
                for (int i = 0; i < s.Autos.Count; i++)
                {
                    var au = s.Autos[i]; int idx = i;
                    row = Row();
                    // A linked entry after the first is shown indented as a continuation piece.
                    // For an enduring action the text is built as for a breaker with the
                    // self-reference replaced; otherwise isSpell is passed through.
                    Lbl(row, (au.Linked && idx > 0) ? "　└ 連結：" + CustomCards.PieceText(au) : (endure ? CustomCards.AutoText(au, false).Replace("このブレイカー", "このカード") : CustomCards.AutoText(au, isSpell)), 560, 16).color = new Color(1, .93f, .8f);
                    U.Btn(row, "編集", () => EditAuto(idx), new Color(.2f, .38f, .45f), 17, 70);
                    // Moving up removes the captured entry and reinserts it one slot earlier; on
                    // the first entry it does nothing.
                    U.Btn(row, "↑", () => { if (idx > 0) { s.Autos.RemoveAt(idx); s.Autos.Insert(idx - 1, au); Changed(true); } }, null, 18, 40);
                    U.Btn(row, "×", () => { s.Autos.RemoveAt(idx); Changed(true); }, new Color(.45f, .22f, .22f), 20, 46);
                }
                // Old-format abilities are listed and can only be deleted, not edited.
                for (int i = 0; i < s.Abilities.Count; i++)
                {
                    var ab = s.Abilities[i]; int idx = i;
                    row = Row();
                    Lbl(row, "（旧形式）" + CustomCards.Trigger(ab.Trigger).Prefix + CustomCards.Effect(ab.Effect).Format(ab.N), 620, 15).color = new Color(.75f, .75f, .8f);
                    U.Btn(row, "×", () => { s.Abilities.RemoveAt(idx); Changed(true); }, new Color(.45f, .22f, .22f), 20, 46);
                }
                // Automatic and old-format abilities share a combined cap of four entries.
                if (s.Autos.Count + s.Abilities.Count < 4)
                {
                    row = Row();
                    U.Btn(row, doing ? "＋ 効果を追加" : "＋ 自動能力を追加", () => EditAuto(-1), new Color(.2f, .45f, .30f), 18, 240);
                    Lbl(row, doing ? (s.Autos.Count + s.Abilities.Count == 0 ? "アクションには効果を1つ以上付けてください" : "") : "①タイミング（誰が×何をした）× ②効果　を選んで作ります", 420, 15);
                }
                // The alternative cost block is built for every type except the EX breaker.
                if (cur.Type != CardType.Evolution) // EXブレイカーにはCを付けない
                {
                Section("特殊：このカードはCでもプレイできる（任意）");
                U.LE(U.Label(formContent, "　C（コスト）を全部払うと、霊力を使わずにプレイできます。何も入れなければ、この文は付きません。", 14, new Color(.75f, .78f, .85f)).gameObject, -1, 22);
                CostEditor(formContent, () => { Changed(true); }, s.AltCosts, false);
                if (s.AltCosts.Count > 0)
                {
                    // The selection is created with default values the first time costs exist, so
                    // the filter rows below always have an object to bind to.
                    if (s.AltCondSel == null) s.AltCondSel = new Sel { Mode = "all", Owner = "me" };
                    U.LE(U.Label(formContent, "　C でプレイできる条件（任意・永続能力と同じ条件）", 15, new Color(1, .85f, .5f)).gameObject, -1, 26);
                    // 条件を選ぶ列（選んだものに合わせて、いくつ・どれ（F）を聞く）
                    var condKinds = CustomCards.CondKinds.Where(k => k.Key != "prevDone" && k.Key != "perMana" && k.Key != "battleVs").ToList();
                    var altCondRow = U.Rect("altConds", formContent);
                    // Height allows one 52-unit row for every three conditions, rounded up, plus
                    // 6. For example, ten kinds give 4 × 52 + 6 = 214.
                    U.LE(altCondRow.gameObject, -1, ((condKinds.Count + 2) / 3) * 52 + 6);
                    U.Grid(altCondRow.gameObject, new Vector2(400, 46), new Vector2(8, 6), 2);
                    foreach (var k in condKinds)
                    {
                        var kk = k;
                        Tog(altCondRow, k.Label, (s.AltCond ?? "") == k.Key, () => { s.AltCond = kk.Key; Changed(true); }, 400, null, 15);
                    }
                    // The chosen kind is looked up by key, treating a null AltCond as empty. Its
                    // flags decide whether the X and filter rows appear.
                    var ck = CustomCards.CondKinds.FirstOrDefault(k => k.Key == (s.AltCond ?? ""));
                    if (ck.HasX)
                    {
                        var cr = Row();
                        Lbl(cr, "　X", 120, 19);
                        // X is kept between 0 and 40.
                        U.Btn(cr, "－", () => { s.AltCondX = Math.Max(0, s.AltCondX - 1); Changed(true); }, null, 22, 56, 44);
                        Lbl(cr, $"<size=26><b>{s.AltCondX}枚</b></size>", 120, 20, TextAnchor.MiddleCenter);
                        U.Btn(cr, "＋", () => { s.AltCondX = Math.Min(40, s.AltCondX + 1); Changed(true); }, null, 22, 56, 44);
                    }
                    if (ck.HasPlayer)
                    {
                        var cs = s.AltCondSel;
                        // パワー・コスト・色・種族・状態などを選ぶ。
                        U.LE(U.Label(formContent, "　F（どのブレイカーか・すべて任意）", 15, new Color(1, .85f, .5f)).gameObject, -1, 26);
                        // Each getter and setter pair binds one field of the shared selection
                        // object, so edits in the filter rows change s.AltCondSel in place. The
                        // extra rows get a flag that is true only for the "mineHas" condition.
                        FilterRows(formContent, () => Changed(true), true, true, () => cs.PowerMax, v => cs.PowerMax = v,
                            () => cs.CostMax, v => cs.CostMax = v, () => cs.Civ, v => cs.Civ = v, () => cs.Race, v => cs.Race = v,
                            () => cs.CivNot, v => cs.CivNot = v, () => cs.RaceNot, v => cs.RaceNot = v, () => cs.Tap, v => cs.Tap = v, () => cs.NotSameName, v => cs.NotSameName = v,
                            ExOf(cs, s.AltCond == "mineHas"), KwOf(() => cs.Kw, v => cs.Kw = v, () => cs.KwNot, v => cs.KwNot = v));
                    }
                    row = Row();
                    // Shows the combined condition and cost text.
                    Lbl(row, CustomCards.CondTextCore(s.AltCond, s.AltCondX, s.AltCondSel) + CustomCards.AltCostText(s.AltCosts), 760, 16).color = new Color(1, .93f, .8f);
                }
                }
                Section("フレーバーテキスト（任意）");
                row = Row();
                // Flavour is stored on end of edit, with Changed(false).
                Input(row, s.Flavor, 560).onEndEdit.AddListener(v => { s.Flavor = v; Changed(false); });
                U.LE(U.Label(formContent, "・保存するとデッキ編集の一覧に出て、デッキに入れて対戦で使えます\n・保存先：custom_cards.json（ゲームのフォルダ）\n・画像の位置調整は「カード画像メーカー」でもできます", 15, new Color(.7f, .72f, .8f), TextAnchor.UpperLeft).gameObject, -1, 76);
                // 作り直した高さで並べ直してから、見ていた所へ戻す。
                Canvas.ForceUpdateCanvases();
                // With resetScroll the form jumps to the top. Otherwise a coroutine restores the
                // offset saved at the start, after the canvases were forced to update above.
                if (resetScroll) formScroll.verticalNormalizedPosition = 1f;
                else StartCoroutine(RestoreScroll(formScroll, saved));
                // The preview is rebuilt after the form so it reflects the same card state.
                RebuildPreview();
            }
        }
    }
}
