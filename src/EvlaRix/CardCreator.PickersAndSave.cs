/*
 * Opens the card editor's picker popups (power table, breaker name, race, portrait, illustration
 * file) and validates, saves and deletes the card held in `cur`. Each picker writes its choice
 * into `cur`, closes its popup and calls Changed(true) so the editor redraws. The power table
 * edits the shared PowerRules object live: saving writes it to disk and refreshes every custom
 * card, while closing without saving reloads the file. Portrait ids are collected once into a
 * static cache shared by the stepper and the grid picker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using U = EvlaRix.U;

namespace EvlaRix
{
    public partial class CardCreator : MonoBehaviour
    {
        /// <summary>
        /// Shows each rules section as a three-column grid of label and input pairs; every input
        /// writes back into the live rules object when editing ends.
        /// </summary>
        void OpenPowerRules()
        {
            var rules = PowerRules.Current;
            Popup("パワー査定表（開発者用）", 1500, 940, out var box);
            U.VL(box.gameObject, 6, 12, TextAnchor.UpperLeft, true);

            U.LE(U.Label(box,
                "パワー ＝ 基準パワー（コスト・色・種類） － 能力の値段。値段がマイナスの能力（弱くなる能力）はパワーが上がります。倍率の欄（×）は掛け算です。",
                15, new Color(0.8f, 0.85f, 0.95f), TextAnchor.MiddleLeft, true, 11).gameObject, -1, 44);

            foreach (var sec in PowerRules.Sections())
            {
                var head = U.Label(box, "■ " + sec.Title + "　<size=14><color=#a0a8c0>" + sec.Note + "</color></size>", 20,
                    new Color(1.0f, 0.85f, 0.5f), TextAnchor.LowerLeft, false, 8);
                U.LE(head.gameObject, -1, 34);
                var grid = U.Rect("grid", box);
                // Rounds up to whole rows of three, e.g. 7 items give (7+2)/3 = 3 rows, so the
                // grid is 3*46+6 = 144 high; 46 is the 40-high cell plus 6 spacing.
                int rows = (sec.Items.Count + 2) / 3;
                U.LE(grid.gameObject, -1, rows * 46 + 6);
                U.Grid(grid.gameObject, new Vector2(470, 40), new Vector2(10, 6), 3);
                foreach (var it in sec.Items)
                {
                    var cell = U.Rect("cell", grid);
                    U.HL(cell.gameObject, 4, 0, TextAnchor.MiddleLeft);
                    U.LE(U.Label(cell, it.Label, 14, Color.white, TextAnchor.MiddleLeft, true, 9).gameObject, 330, 40);
                    var key = it.Key;
                    // Multiplier entries show up to two decimals; all others are shown as whole
                    // numbers.
                    var input = Input(cell, rules.Get(key).ToString(it.Mult ? "0.##" : "0"), 120);
                    input.onEndEdit.AddListener(v =>
                    {
                        // Text that does not parse as a number is ignored and the stored value
                        // stays, even though the box keeps the typed text.
                        if (double.TryParse(v, out var d)) { rules.Set(key, d); }
                    });
                }
            }

            var btns = U.Rect("btns", box);
            U.LE(btns.gameObject, -1, 60);
            U.HL(btns.gameObject, 12, 4, TextAnchor.MiddleLeft);
            U.Btn(btns, "保存して閉じる", () =>
            {
                // On a save error the popup stays open and no card is refreshed, so the user can
                // retry.
                try { rules.Save(); }
                catch (Exception e) { Status("<color=#ff8060>査定表を保存できませんでした：" + e.Message + "</color>"); return; }
                // 既に開いているカードへもすぐ反映する
                foreach (var cd in CustomCards.All.ToList())
                {
                    CustomCards.Refresh(cd);
                    Assets3D.Invalidate(cd.Id);
                }
                ClosePopup(); Changed(true);
                Status("査定表を保存しました（" + Path.GetFileName(PowerRules.FilePath) + "）");
            }, new Color(0.6f, 0.4f, 0.12f), 20, 240, 54);
            U.Btn(btns, "初めの値に戻す", () =>
            {
                Ask("査定表をすべて初めの値に戻しますか？（まだ保存はしません）", ("戻す", new Color(0.55f, 0.2f, 0.2f), () =>
                {
                    // Clearing the stored values and rebuilding the popup shows the defaults;
                    // nothing reaches the file until the save button is used.
                    rules.V.Clear();
                    OpenPowerRules();
                }));
            }, new Color(0.45f, 0.22f, 0.22f), 18, 200, 54);
            U.Btn(btns, "閉じる（保存しない）", () =>
            {
                // 画面上で直しただけの値を残さない
                PowerRules.Load(PowerRules.FilePath);
                ClosePopup(); Changed(true);
            }, default, 18, 220, 54);
        }

        /// <summary>
        /// Breaker names come from card character names with half- and full-width spaces removed,
        /// empty names dropped, duplicates merged and the rest sorted.
        /// </summary>
        void PickBombName()
        {
            // ブレイカー名はカードの登場者名から選ぶ
            var names = CardDB.All.Values
                .Select(d => (d.CharName ?? "").Replace(" ", "").Replace("　", ""))
                .Where(n => n.Length > 0).Distinct().OrderBy(n => n).ToList();
            Popup("スペカ宣言で休息状態にするブレイカーを選んでください", 1200, 760, out var box);
            U.Grid(box.gameObject, new Vector2(220, 50), new Vector2(8, 8), 5);
            foreach (var nm in names)
            {
                string name = nm;
                // The loop value is copied so each toggle's callback keeps its own name; the
                // toggle for the current breaker name starts switched on.
                Tog(box, nm, cur.Custom.BombName == nm, () => { cur.Custom.BombName = name; ClosePopup(); Changed(true); }, 220, size: 17);
            }
        }

        void PickRace()
        {
            var list = AllRaces();
            Popup("追加する種族を選んでください（自由に入力もできます）", 1100, 700, out var box);
            U.Grid(box.gameObject, new Vector2(200, 54), new Vector2(8, 8), 8);
            foreach (var nm in list)
            {
                string r = nm;
                // The chosen race is appended to the card's existing races and the whole list is
                // passed to SetRaces.
                Tog(box, nm, cur.HasRace(nm), () => { SetRaces(cur, cur.Races.Append(r)); ClosePopup(); Changed(true); }, 200);
            }
        }

        // ---------- 立ち絵（ファイル名ではなく似顔絵で選ぶ）----------

        static List<string> PortraitIds()
        {
            // Built on the first call and reused afterwards, so image files added later are not
            // listed until the cache is cleared.
            if (portraitIds != null) return portraitIds;
            // The ordinal sorted set merges ids that appear in both folders and gives a stable
            // order for stepping.
            var set = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var dir in new[] { Assets3D.UnitsOverrideDir, Path.Combine(Plat.StreamingDir, "portraits") })
                if (Directory.Exists(dir))
                    foreach (var f in Directory.GetFiles(dir).Where(x => x.EndsWith(".png") || x.EndsWith(".sbi")))
                        set.Add(Path.GetFileNameWithoutExtension(f));
            portraitIds = set.ToList();
            return portraitIds;
        }

        /// <summary>
        /// Prefers the avatar's name unless it starts with "No."; otherwise uses the character name
        /// of a built-in card with this portrait, or an empty string.
        /// </summary>
        static string PortraitName(string id)
        {
            Avatars.Load();
            var av = Avatars.All.FirstOrDefault(x => x.Id == id);
            if (av != null && !av.Name.StartsWith("No."))
                return av.Name;
            var card = CardDB.All.Values.FirstOrDefault(x => x.Custom == null && x.Portrait == id);
            return card == null ? "" : card.CharName;
        }

        void StepPortrait(int dir)
        {
            var ids = PortraitIds();
            if (ids.Count == 0) return;
            // A portrait that is unset or not in the list gives -1, so stepping forward lands on
            // the first id.
            int i = cur.Portrait == null ? -1 : ids.IndexOf(cur.Portrait);
            // Wraps in both directions, e.g. with 5 ids, i=0 and dir=-1 gives ((-1)%5+5)%5 = 4,
            // the last id.
            i = ((i + dir) % ids.Count + ids.Count) % ids.Count;
            cur.Portrait = ids[i];
            Changed(true);
        }

        // 一覧は名前と似顔絵で引く。絵は数枚読むごとに一度返して、画面を止めない。
        System.Collections.IEnumerator PickPortrait()
        {
            // Builds every cell first with an invisible image so the grid appears at once, then
            // fills in textures in a second pass.
            var ids = PortraitIds();
            Popup("立ち絵を選んでください", 1500, 900, out var box);
            U.Grid(box.gameObject, new Vector2(128, 178), new Vector2(8, 8), 8);
            var imgs = new List<(string id, RawImage img)>();
            foreach (var id in ids)
            {
                var cell = U.Panel(box, id == cur.Portrait ? On : new Color(0.2f, 0.2f, 0.28f), "cell");
                var im = U.Rect("img", cell.transform).gameObject.AddComponent<RawImage>();
                U.Stretch(im.rectTransform, 4, 4, 4, 26);
                im.raycastTarget = false; im.color = new Color(1, 1, 1, 0);
                var nm = U.Label(cell.transform, id + " " + PortraitName(id), 14, Color.white, TextAnchor.LowerCenter, true, 9);
                U.Stretch(nm.rectTransform, 2, 2, 2, 2);
                var pid = id;
                var h = Hover.On(cell.gameObject);
                h.OnLeft = () => { cur.Portrait = pid; ClosePopup(); Changed(true); };
                imgs.Add((id, im));
            }
            int loaded = 0;
            foreach (var (id, im) in imgs)
            {
                // A destroyed Unity object compares equal to null, so the loop stops once the
                // popup and its images are gone.
                if (im == null) break; // ポップアップが閉じられた
                var u = Assets3D.Unit(id);
                if (u != null)
                {
                    im.texture = u.Tex; im.uvRect = u.UV; im.color = Color.white;
                    // Fits the texture inside the cell at the unit's own aspect ratio instead of
                    // stretching it.
                    var arf = im.gameObject.AddComponent<AspectRatioFitter>();
                    arf.aspectMode = AspectRatioFitter.AspectMode.FitInParent; arf.aspectRatio = u.Aspect;
                }
                // Yields one frame after every fourth image.
                if (++loaded % 4 == 0) yield return null; // 数枚ごとに返して、止まらせない
            }
        }

        async void PickIllust()
        {
            Status("ファイル選択ダイアログを開いています…");
            string path = await CardArt.PickFileAsync();
            // The component may be destroyed while the file dialog is open; Unity's null check
            // then ends the method before it touches the editor.
            if (this == null) return;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Status(CardArt.PickCancelText);
                return;
            }
            try
            {
                CardArt.ImportIllust(cur.Id, path);
                var s = CardArt.Settings(cur.Id);
                // A newly imported image starts from the default zoom and no offset, and those
                // settings are saved with it.
                s.Zoom = 1; s.Ox = 0; s.Oy = 0;
                CardArt.SaveSettings();
                dirty = true;
                ReloadIllust();
                BuildForm(false); // 画像を配置できるようになったので、欄を出し直す
                Status("画像を読み込みました：" + Path.GetFileName(path));
            }
            catch (Exception e)
            {
                Status("読み込みに失敗しました：" + e.Message);
            }
        }

        /// <summary>足りているかを書式に見る。中身は見ない。</summary>
        string Check()
        {
            // Returns the message for the first rule that fails, or null when the card may be
            // saved.
            var d = cur;
            if (string.IsNullOrWhiteSpace(d.Custom.Main) || d.Custom.Main == "名無し")
                return "名前を入力してください";
            // A durable spell counts its static abilities as well; any other spell needs at least
            // one ability or automatic ability.
            if (d.Type == CardType.Spell && d.Custom.Abilities.Count + d.Custom.Autos.Count
                + (CustomCards.IsDurable(d) ? d.Custom.Statics.Count : 0) == 0)
                return CustomCards.IsDurable(d) ? "耐久スペルには自動能力か永続能力を1つ以上付けてください" : "アクションには効果を1つ以上付けてください";
            if (d.IsCreature && string.IsNullOrWhiteSpace(d.Race)) return "種族を入力してください";
            return null;
        }

        bool Save()
        {
            var err = Check();
            if (err != null) { Status("<color=#ff8060>" + err + "</color>"); return false; }
            try
            {
                // The stored card is a clone of `cur`; the clone is given the number and `cur`
                // takes the same number, so the editor and the stored card agree.
                var saved = CustomCards.Clone(cur);
                CustomCards.AssignNo(saved, false);
                cur.Custom.No = saved.Custom.No;
                CustomCards.Put(saved);
                CustomCards.Save(FilePath);
                Assets3D.Invalidate(saved.Id); CardArt.Invalidate(saved.Id);
                // The card image is rendered again only when one already exists.
                if (CardArt.HasCardImage(saved.Id))
                    CardArt.Render(saved, CardArt.Settings(saved.Id), illust,
                        Path.Combine(CardArt.CardsDir, saved.Id + ".png"));
                dirty = false; isNew = false;
                RefreshList();
                RebuildPreview();
                Status("保存しました：No." + saved.Custom.No + "「" + saved.Name + "」　デッキ編集で使えます");
                return true;
            }
            catch (Exception e) { Status("<color=#ff8060>保存に失敗しました：" + e.Message + "</color>"); return false; }
        }

        /// <summary>
        /// An unsaved new card is only discarded; a saved card is first removed from every saved
        /// deck, then from the custom card store and file.
        /// </summary>
        void Delete()
        {
            int id = cur.Id;
            if (!isNew)
            {
                foreach (var dk in app.Saved) dk.Cards.RemoveAll(x => x == id);
                app.SaveDecks();
                CustomCards.Remove(id);
                // A failed file write is reported, but deletion continues and the card stays
                // removed from memory.
                try { CustomCards.Save(FilePath); } catch (Exception e) { Status("保存に失敗しました：" + e.Message); }
                Assets3D.Invalidate(id);
            }
            dirty = false;
            var first = CustomCards.All.FirstOrDefault();
            // Moves the editor to the first remaining custom card, or to a new blank card if none
            // are left.
            if (first != null) Edit(first, false); else NewCard();
            Status("削除しました（このカードを入れていた自作デッキからも外しました）");
        }
    }
}
