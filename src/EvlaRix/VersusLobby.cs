/*
 * Builds and runs the lobby screen for two-player network matches. The left panel lists only decks
 * that pass validation and takes a player name. The right panel creates or joins a relay room by
 * code, or connects by LAN IP address. Once a session exists in s, Update polls it every frame: it
 * shows the host's room code, sends a single hello after the link is up, and reads hello, start
 * and bye messages. The host draws a seed and sends start, and both sides then call Begin, which
 * builds a NetMatch and hands it to App.StartNetGame. VsLogoPulse separately makes its object
 * scale in a slow pulse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melranex;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace EvlaRix
{
    /// <summary>対人戦の入口。「部屋を作る」か「部屋に入る」だけで遊べます
    /// （IP アドレスをそのまま打ち込む方法も残しています）。気に入ったデッキで勝負です。</summary>
    public partial class VersusLobby : MonoBehaviour
    {
        static readonly Color Ink = DeckEditor.Ink;
        App app;
        RectTransform root;
        RectTransform deckList;
        Text status;
        Text addrText;                 // 部屋番号（大きく表示する）
        InputField ipField, nameField;
        List<DeckList> decks;
        /// <summary>
        /// Index into decks for the chosen deck; Init keeps it at 0 or above even when the saved
        /// name is not found.
        /// </summary>
        int sel;
        /// <summary>
        /// Null means idle; Ready refuses a new host or join while this is set, and Cancel, Fail
        /// and a detected disconnect set it back to null.
        /// </summary>
        NetSession s;
        /// <summary>
        /// sentHello makes sure hello goes out once per connection; started stops Update once the
        /// match has been handed to the game.
        /// </summary>
        bool sentHello, started;
        /// <summary>
        /// The opponent's hello message; Begin reads its deck, avatar, name and chooseMana, and a
        /// guest only accepts start once this is set.
        /// </summary>
        Dictionary<string, object> peer;
        // 部屋番号（インターネットをまたぐ）用
        InputField codeField;
        Button copyBtn;
        // 違法カードの制限（部屋を作る側が決める。参加側は相手の設定に従う）
        Button ruleBtn;
        bool noIllegal;
        string shownCode;              // いま表示している部屋番号（再生成を検出する）

        public void Init(App app)
        {
            this.app = app;
            root = (RectTransform)transform;
            DeckEditor.Background(root);
            DeckEditor.TopBand(root, "対人戦", () => { Cancel(); app.ShowTitle(); });
            decks = app.AllDecks().Where(d => d.Validate() == null).ToList();
            string last = SavePrefs.GetString("pvpDeck", "");
            // FindIndex returns -1 when the saved deck name is missing, so Max turns it into 0 and
            // the first listed deck is selected.
            sel = Mathf.Max(0, decks.FindIndex(d => d.Name == last));

            // ---- 左：デッキと名前 ----
            var left = DeckEditor.GlassPanel(root, "left");
            U.Anchor(left.rectTransform, 0.02f, 0.04f, 0.42f, 0.88f);
            var lt = U.Label(left.transform, "使うデッキ", 28, Ink);
            lt.font = DeckEditor.FontDB;
            lt.rectTransform.anchorMin = new Vector2(0, 1);
            lt.rectTransform.anchorMax = new Vector2(1, 1);
            lt.rectTransform.pivot = new Vector2(0.5f, 1);
            lt.rectTransform.sizeDelta = new Vector2(-40f, 56f);
            lt.rectTransform.anchoredPosition = new Vector2(0, -10);
            var sc = U.Scroll(left.transform, true, out deckList, new Color(1f, 1f, 1f, 0.3f));
            U.Stretch(sc.GetComponent<RectTransform>(), 16f, 70f, 16f, 150f);
            U.VL(deckList.gameObject, 6f, 8, TextAnchor.UpperCenter, true);
            DeckEditor.AddScrollbar(sc);
            var nl = U.Label(left.transform, "あなたの名前（相手に見えます）", 20, Ink);
            nl.font = DeckEditor.FontM;
            nl.rectTransform.anchorMin = nl.rectTransform.anchorMax = new Vector2(0, 0);
            nl.rectTransform.pivot = new Vector2(0, 0);
            nl.rectTransform.sizeDelta = new Vector2(600f, 36f);
            nl.rectTransform.anchoredPosition = new Vector2(20f, 92f);
            nameField = Field(left.transform, SavePrefs.GetString("pvpName", "プレイヤー"), new Vector2(20f, 22f), new Vector2(560f, 62f));
            // Keeps the name sent in hello, and shown to the opponent, to 15 characters at most.
            nameField.characterLimit = 15;
            BuildDecks();

            // ---- 右：げーむをはじめる ----
            var right = DeckEditor.GlassPanel(root, "right");
            U.Anchor(right.rectTransform, 0.44f, 0.04f, 0.98f, 0.88f);
            var col = U.Rect("col", right.transform);
            U.Stretch(col, 30f, 20f, 30f, 20f);
            U.VL(col.gameObject, 12f, 0, TextAnchor.UpperCenter, true);
            var roomBtn = DeckEditor.SkyBtn(col, "<size=40>部屋を作る</size>\n<size=20>部屋番号が出るので、対戦相手に共有する</size>", HostRoom, 900f, 130f, 40,
                new Color(0.30f, 0.62f, 0.98f));
            roomBtn.GetComponentInChildren<Text>().supportRichText = true;
            // ルール：違法カードの制限（部屋を作る側が決める）
            noIllegal = SavePrefs.GetInt("pvpNoIllegal", 0) == 1;
            // Toggling is refused while a session exists, so the rule sent in hello and checked
            // against the peer cannot change during the handshake; saving is skipped under
            // AutoTest.
            ruleBtn = DeckEditor.SkyBtn(col, RuleLabel(), () => {
                if (s != null) { status.text = "部屋を作った後は、ルールを変えられません（やめてから変えてください）"; return; }
                noIllegal = !noIllegal;
                if (!app.AutoTest) { SavePrefs.SetInt("pvpNoIllegal", noIllegal ? 1 : 0); SavePrefs.Save(); }
                U.SetBtnText(ruleBtn, RuleLabel());
                BuildDecks();
            }, 900f, 60f, 22, new Color(0.62f, 0.55f, 0.95f), "cursor");
            ruleBtn.GetComponentInChildren<Text>().supportRichText = true;
            // 部屋番号を出したらコピーできるように（出るまでは隠しておく）
            var codeRow = U.Rect("codeRow", col);
            U.LE(codeRow.gameObject, flex: -1f, h: 78f);
            U.HL(codeRow.gameObject, 14f, 0, TextAnchor.MiddleCenter);
            addrText = U.Label(codeRow, "", 30, Ink, TextAnchor.MiddleCenter);
            addrText.font = DeckEditor.FontDB;
            U.LE(addrText.gameObject, 600f, 76f);
            addrText.rectTransform.sizeDelta = new Vector2(600f, 76f);
            addrText.supportRichText = true;
            copyBtn = DeckEditor.SkyBtn(codeRow, "コピー", CopyCode, 170f, 60f, 24, new Color(0.45f, 0.75f, 0.45f));
            // Stays hidden until Update sees a room code from the relay session.
            copyBtn.gameObject.SetActive(false);
            var jt = U.Label(col, "部屋に入る：相手から届いた部屋番号（6文字）", 22, Ink);
            jt.font = DeckEditor.FontDB;
            U.LE(jt.gameObject, flex: -1f, h: 36f);
            var joinRow = U.Rect("joinRow", col);
            U.LE(joinRow.gameObject, flex: -1f, h: 70f);
            U.HL(joinRow.gameObject, 12f, 0, TextAnchor.MiddleLeft);
            codeField = Field(joinRow, "", Vector2.zero, new Vector2(330f, 64f));
            U.LE(codeField.gameObject, 330f, 64f);
            codeField.characterLimit = 16;
            // 部屋番号は覚えにくいのでコピー→貼り付けにできるように
            DeckEditor.SkyBtn(joinRow, "貼り付け", () => {
                // Pasted text goes through the same NormalizeCode as JoinRoom, so the field shows
                // the form that will be sent.
                codeField.text = NetSession.NormalizeCode(GUIUtility.systemCopyBuffer);
            }, 170f, 64f, 24, new Color(0.62f, 0.66f, 0.75f));
            DeckEditor.SkyBtn(joinRow, "部屋に入る", JoinRoom, 280f, 64f, 28, new Color(0.98f, 0.50f, 0.66f));
            status = U.Label(col, "デッキを選んで、部屋を作るか、部屋番号で入ってください。", 24, Ink, TextAnchor.MiddleCenter);
            status.font = DeckEditor.FontDB;
            U.LE(status.gameObject, flex: -1f, h: 96f);
            status.supportRichText = true;
            DeckEditor.SkyBtn(col, "やめる（接続を切る）", Cancel, 420f, 60f, 24, new Color(0.62f, 0.66f, 0.75f));
            // 下の余裕：同じ Wi-Fi なら IP アドレスで（こんかいは細い予備扱い）
            var lanRow = U.Rect("lanRow", col);
            U.LE(lanRow.gameObject, flex: -1f, h: 56f);
            U.HL(lanRow.gameObject, 10f, 0, TextAnchor.MiddleLeft);
            var lanLabel = U.Label(lanRow, "同じWi-Fi：", 18, DeckEditor.InkSub);
            lanLabel.font = DeckEditor.FontM;
            U.LE(lanLabel.gameObject, 170f, 50f);
            lanLabel.rectTransform.sizeDelta = new Vector2(150f, 50f);
            DeckEditor.SkyBtn(lanRow, "部屋を作る", Host, 170f, 50f, 18, new Color(0.62f, 0.66f, 0.75f));
            ipField = Field(lanRow, SavePrefs.GetString("pvpIp", "192.168."), Vector2.zero, new Vector2(260f, 50f));
            U.LE(ipField.gameObject, 260f, 50f);
            DeckEditor.SkyBtn(lanRow, "入る", Join, 110f, 50f, 18, new Color(0.62f, 0.66f, 0.75f));
            var help = U.Label(col,
                "・部屋番号で、インターネット越しの友達とも遊べます（ルーターの設定はいりません）。\n" +
                "・2人のゲームのバージョンとカードのデータ（custom_cards.json）が同じである必要があります。\n" +
                "・下の「同じWi-Fi」は、同じ家のPCどうしで IP アドレスを使ってつなぐ予備です。",
                17, DeckEditor.InkSub, TextAnchor.UpperLeft); help.font = DeckEditor.FontM;
            U.LE(help.gameObject, flex: -1f, h: 96f);

            if (decks.Count == 0) status.text = "<color=#c0302a>40枚のデッキがありません。デッキ構築で作ってください。</color>";
        }

        /// <summary>
        /// Builds rich text with the rule state in bold and a smaller note; it is used when the
        /// button is made and again after each toggle.
        /// </summary>
        string RuleLabel()
        {
            return "部屋のルール：違法カードの制限　<b>" + (noIllegal ? "あり" : "なし") + "</b>　<size=16>"
                + (noIllegal ? "（違法カードの入ったデッキは使えません）" : "（どのデッキでも使えます）") + "</size>";
        }

        /// <summary>
        /// Starts a relay host and clears shownCode, so that Update's comparison shows the new code
        /// as soon as RoomCode is filled in.
        /// </summary>
        void HostRoom()
        {
            if (!Ready(true)) return;
            s = NetSession.HostRelay();                       // 部屋番号を取って待つ
            shownCode = null;
            addrText.text = "部屋番号を作っています…";
            status.text = s.Step;
            SFX.Play("decide", 0.8f);
        }

        /// <summary>
        /// Normalizes the typed code and rejects anything under 4 characters before any session is
        /// made; the normalized form is written back into the field.
        /// </summary>
        void JoinRoom()
        {
            if (!Ready()) return;
            var code = NetSession.NormalizeCode(codeField.text);
            if (code.Length < 4) { status.text = "相手から届いた部屋番号を入れてください"; return; }
            codeField.text = code;
            s = NetSession.JoinRelay(code);
            status.text = s.Step;
            SFX.Play("decide", 0.8f);
        }

        void CopyCode()
        {
            // Does nothing until Update has set shownCode from a received room code.
            if (string.IsNullOrEmpty(shownCode)) return;
            GUIUtility.systemCopyBuffer = shownCode;
            status.text = "部屋番号 <b>" + shownCode + "</b> をコピーしました。相手に送ってください。";
            SFX.Play("tick", 0.8f);
        }

        /// <summary>
        /// Makes a near-white outlined panel anchored bottom-left at pos with the given size, a
        /// label as its text component, and an InputField on the panel; inside layout rows the
        /// caller's layout element sets the size instead.
        /// </summary>
        InputField Field(Transform parent, string value, Vector2 pos, Vector2 size)
        {
            var p = U.Panel(parent, new Color(1, 1, 1, 0.98f), "input");
            p.rectTransform.anchorMin = p.rectTransform.anchorMax = new Vector2(0, 0);
            p.rectTransform.pivot = new Vector2(0, 0);
            p.rectTransform.sizeDelta = size;
            p.rectTransform.anchoredPosition = pos;
            U.Outline(p.gameObject, DeckEditor.Edge, 1.5f);
            // Rich text is off so that typed tags appear as plain characters.
            var t = U.Label(p.transform, "", 26, Ink); t.font = DeckEditor.FontM; t.supportRichText = false;
            U.Stretch(t.rectTransform, 12f, 4f, 12f, 4f);
            var fi = p.gameObject.AddComponent<InputField>();
            fi.textComponent = t; fi.text = value ?? "";
            return fi;
        }

        /// <summary>
        /// Clears the list and makes one button per deck; the selected one gets an arrow and an
        /// orange colour, and illegal decks are labelled and marked.
        /// </summary>
        void BuildDecks()
        {
            U.Clear(deckList);
            for (int k = 0; k < decks.Count; k++)
            {
                // Copying k gives each click handler its own index instead of the loop variable's
                // final value.
                int i = k;
                var db = DeckEditor.SkyBtn(deckList,
                    (i == sel ? "▶ " : "") + decks[i].Name + $"　{decks[i].Cards.Count}枚" + (decks[i].HasIllegal ? "　違法" : ""), () => {
                        // Deck changes are ignored while a session exists, so the deck sent in
                        // hello stays the one Begin uses.
                        if (s != null) return;
                        sel = i; BuildDecks();
                    }, 560f, 64f, 22, i == sel ? new Color(1f, 0.7f, 0.2f) : (Color?)null);
                db.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
                if (decks[k].HasIllegal) DeckEditor.MarkIllegal(db);
            }
        }

        /// <summary>
        /// Checks in order: any decks at all, no session already, then, for hosts only, the
        /// illegal-card rule; when all pass it saves the deck and name preferences (not under
        /// AutoTest) and returns true.
        /// </summary>
        bool Ready(bool host = false)
        {
            if (decks.Count == 0) { status.text = "<color=#c0302a>40枚のデッキがありません。</color>"; return false; }
            if (s != null) { status.text = "もう部屋を作っているか、入ろうとしています（やめる時は「やめる」）"; return false; }
            // A joiner is not checked here; its deck is checked against the host's flag when the
            // host's hello arrives in Update.
            if (host && noIllegal && decks[sel].HasIllegal)
            { status.text = "<color=#c0302a>違法カードの制限が「あり」なので、違法カードの入ったデッキでは部屋を作れません</color>"; return false; }
            if (!app.AutoTest) { SavePrefs.SetString("pvpDeck", decks[sel].Name); SavePrefs.SetString("pvpName", nameField.text.Trim()); SavePrefs.Save(); }
            return true;
        }

        /// <summary>
        /// Starts a LAN host and lists every local address with the port, or a notice when none are
        /// found.
        /// </summary>
        void Host()
        {
            if (!Ready(true)) return;
            s = NetSession.Host();
            var ips = NetSession.LocalAddresses();
            addrText.text = ips.Count == 0
                ? "（IP アドレスが分かりませんでした）"
                : $"この PC の IP アドレス：<b>{string.Join("　／　", ips)}</b>　（ポート {NetSession.Port}）";
            status.text = "相手が入るのを待っています…";
            SFX.Play("decide", 0.8f);
        }

        void Join()
        {
            if (!Ready()) return;
            var ip = ipField.text.Trim();
            if (ip.Length == 0) { status.text = "相手の IP アドレスを入れてください"; return; }
            if (!app.AutoTest) { SavePrefs.SetString("pvpIp", ip); SavePrefs.Save(); }
            // Saves the address before connecting so the field is prefilled next time.
            s = NetSession.Join(ip);
            status.text = ip + " に接続しています…";
            SFX.Play("decide", 0.8f);
        }

        void Cancel()
        {
            // Closes any session and resets the handshake state so a new attempt can begin; the
            // null checks let this run before the UI fields exist.
            if (s != null) { s.Close(true); s = null; }
            sentHello = false; peer = null; started = false; shownCode = null;
            if (status != null) status.text = "やめました。";
            if (addrText != null) addrText.text = "";
            if (copyBtn != null) copyBtn.gameObject.SetActive(false);
        }

        string MyAvatar()
        {
            var d = decks[sel];
            // An empty or "auto" setting picks an avatar from the deck; any pick not in
            // Avatars.Selectable or not usable falls back to its first entry.
            var pick = string.IsNullOrEmpty(app.MyAvatar) || app.MyAvatar == "auto" ? Avatars.ForDeck(d) : app.MyAvatar;
            if (Array.IndexOf(Avatars.Selectable, pick) < 0 || !App.CharaUsable(pick)) pick = Avatars.Selectable[0];
            return pick;
        }

        /// <summary>
        /// The handshake message; the receiving side compares ver and cards to its own values and
        /// builds the opponent from deck, master, name, avatar and chooseMana.
        /// </summary>
        Dictionary<string, object> Hello()
        {
            var d = decks[sel];
            return new Dictionary<string, object> {
                {"t","hello"}, {"ver",NetSession.Version}, {"cards",NetSession.CardsHash()},
                {"name", string.IsNullOrWhiteSpace(nameField.text) ? "プレイヤー" : nameField.text.Trim()},
                {"deck", d.Cards.Cast<object>().ToList()}, {"master", d.Master}, {"avatar", MyAvatar()},
                {"chooseMana", app.ChooseMana},
                {"noIllegal", s != null && s.IsHost && noIllegal},   // 部屋を作る側が決める
            };
        }

        /// <summary>相手の hello に載ってきたデッキ（"deck" のカード id と "master"）。数は double で届く。</summary>
        static DeckList DeckOf(Dictionary<string, object> m) => new DeckList
        {
            Cards = ((List<object>)m["deck"]).Select(o => (int)(double)o).ToList(),
            Master = m.TryGetValue("master", out object ms) && ms is double md ? (int)md : 0
        };

        void Update()
        {
            // Once started is set the NetMatch owns the session, so the lobby stops reading
            // messages.
            if (s == null || started) return;
            if (s.Closed) {
                status.text = "<color=#c0302a>" + (s.Error ?? "接続が切れました") + "</color>";
                s = null; sentHello = false; peer = null;
                // A code that was already shown stays on screen; other address text is cleared.
                if (shownCode == null) addrText.text = "";   // 部屋番号は相手に送れるかもしれないので、出ていれば残す
                copyBtn.gameObject.SetActive(false);
                return;
            }
            // 部屋番号が取れたら部屋に出す（インターネット越しの参加）
            if (s.IsHost && !string.IsNullOrEmpty(s.RoomCode) && shownCode != s.RoomCode)
            {
                // Runs once per new code, because the condition above compares against shownCode.
                shownCode = s.RoomCode;
                addrText.text = $"部屋番号：<size=46><b>{shownCode}</b></size>";
                copyBtn.gameObject.SetActive(true);
                // 動作確認用：部屋番号をファイルに書き出しておく（相手側の自動接続が読む）
                if (app.AutoTest) File.WriteAllText(Path.Combine(app.AutoTestDir, "room_code.txt"), shownCode);
            }
            // Until the link is confirmed, hello is not sent and the status mirrors the session's
            // Step text whenever it changes.
            if (!s.Connected) { if (!string.IsNullOrEmpty(s.Step) && status.text != s.Step) status.text = s.Step; return; }   // 導通確認中（Wi-Fi が繋がったふりを止める）
            if (!sentHello)
            {
                // Set before Send, so hello goes out once even if later steps return early.
                sentHello = true;
                s.Send(Hello());
                status.text = "つながりました。相手の準備を待っています…";
            }
            // Peek comes before dequeue so that "c" messages stay in the queue for the match; the
            // loop stops at the first one.
            while (s.Inbox.TryPeek(out var m))
            {
                // A missing "t" becomes an empty string, and a non-string value becomes null;
                // neither matches any branch, so such messages are dropped.
                var t = m.TryGetValue("t", out var tv) ? tv as string : "";
                if (t == "c") break;   // 対戦中のは見送る
                s.Inbox.TryDequeue(out m);
                if (t == "bye") { status.text = "<color=#c0302a>相手が部屋を出ました</color>"; s.Close(false); s = null; sentHello = false; peer = null; return; }
                if (t == "hello")
                {
                    // A mismatch ends the attempt through Fail, which closes the session and
                    // resets the state.
                    if (m["ver"] as string != NetSession.Version) { Fail("相手とゲームのバージョンが違います"); return; }
                    if (m["cards"] as string != NetSession.CardsHash()) { Fail("相手とカードのデータ（custom_cards.json）が違います"); return; }
                    // 部屋を作った側が「違法カードの制限」で禁じたカードが、どちらのデッキにも入っていないことを確かめる
                    if (s.IsHost && noIllegal && DeckOf(m).HasIllegal)
                    { s.Send(new Dictionary<string, object> { { "t", "bye" } }); Fail("相手のデッキに違法カードが入っていたので、対戦できませんでした（この部屋は違法カードの制限「あり」）"); return; }
                    // The guest enforces the host's rule on its own deck; only a bool true counts,
                    // so a missing flag from an older peer means no limit.
                    if (!s.IsHost && m.TryGetValue("noIllegal", out var nv) && nv is bool nb && nb && decks[sel].HasIllegal)
                    { s.Send(new Dictionary<string, object> { { "t", "bye" } }); Fail("この部屋は違法カードの制限が「あり」です。違法カードの入っていないデッキを選んで、入り直してください"); return; }
                    // The guest stores the hello and then waits for start; the host goes on to
                    // pick the seed at once.
                    peer = m;
                    if (s.IsHost)
                    {
                        // Next(1, int.MaxValue) yields a value from 1 to int.MaxValue - 1.
                        int seed = new System.Random().Next(1, int.MaxValue);
                        // The guest reads the seed back with an (int)(double) cast, as DeckOf does
                        // for card ids.
                        s.Send(new Dictionary<string, object> { { "t", "start" }, { "seed", seed } });
                        Begin(seed);
                        return;
                    }
                }
                else if (t == "start" && !s.IsHost && peer != null) { Begin((int)(double)m["seed"]); return; }
            }
        }

        /// <summary>動作確認用：IP を打つ欄を使わずに会う操作を再現する。</summary>
        public void TestHost() { Host(); }
        /// <summary>
        /// Fills the IP field and then runs the same path as the "入る" button.
        /// </summary>
        public void TestJoin(string ip) { ipField.text = ip; Join(); }
        /// <summary>動作確認用：「部屋を作る」を再現する（部屋番号が部屋に出たかどうかを見る）。</summary>
        public void TestHostRoom() { HostRoom(); }
        /// <summary>動作確認用：部屋番号で参加する（インターネットをまたぐ参加を再現）。</summary>
        public void TestJoinRoom(string code) { codeField.text = code; JoinRoom(); }

        /// <summary>
        /// Shows the reason in red, closes the session and clears the handshake state, so the
        /// buttons work again.
        /// </summary>
        void Fail(string why)
        {
            status.text = "<color=#c0302a>" + why + "</color>";
            s.Close(true); s = null; sentHello = false; peer = null;
        }

        /// <summary>
        /// Sets started first so Update stops touching the session, then rebuilds hello so this
        /// side's name and avatar match what was sent.
        /// </summary>
        void Begin(int seed)
        {
            started = true;
            var h = Hello();
            // The host always takes seat 0 and the guest seat 1; for a guest, mySeat is 1 and
            // oppSeat is 0.
            int mySeat = s.IsHost ? 0 : 1, oppSeat = 1 - mySeat;
            var m = new NetMatch { Session = s, MySeat = mySeat, Seed = seed };
            // This side's deck is cloned, and the opponent's deck is rebuilt from the ids in their
            // hello.
            m.Decks[mySeat] = decks[sel].Clone();
            m.Decks[oppSeat] = DeckOf(peer);
            m.Avatars[mySeat] = h["avatar"] as string;
            m.Avatars[oppSeat] = peer["avatar"] as string;
            m.Names[mySeat] = h["name"] as string;
            m.Names[oppSeat] = peer["name"] as string;
            m.ChooseMana[mySeat] = app.ChooseMana;
            // A peer whose hello lacks the key or sends a non-bool gets false.
            m.ChooseMana[oppSeat] = peer.TryGetValue("chooseMana", out var pc) && pc is bool pb && pb;   // 古い版は false（既定値）
            SFX.Play("land_high", 0.8f);
            app.StartNetGame(m);
        }
    }

    /// <summary>
    /// Each frame, sets the x and y scale to 1 plus 0.025 times a sine of unscaled time, so the
    /// object swings between 0.975 and 1.025 about every 2.86 seconds (2π/2.2) and keeps moving
    /// while timeScale is 0.
    /// </summary>
    public class VsLogoPulse : MonoBehaviour
    {
        void Update()
        {
            float v = 1f + 0.025f * Mathf.Sin(Time.unscaledTime * 2.2f);
            transform.localScale = new Vector3(v, v, 1f);
        }
    }
}
