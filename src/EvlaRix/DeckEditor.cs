/*
 * Runs the deck-editing screen: a working copy of one deck is edited against the card collection
 * and written back into a deck list on save. Init clones the deck and starts OpenWithLoading,
 * which shows a loading overlay and builds the layout in time-sliced steps (BuildSteps, then
 * BuildPoolSteps). It then streams card art into thumbnails from two queues before fading the
 * overlay out, and afterwards Update keeps draining those queues within a per-frame budget. Add,
 * Remove, SetMaster and Dropped change `deck`, set `dirty` and call Refresh, which redraws the
 * deck grid and updates the pool's badges; Save writes a clone into Store. The filter and sort
 * fields feed Pass and Sorted, which decide what the pool shows, and every popup is drawn into
 * overlayRoot after it is cleared. The static Diag fields collect timing figures, and the public
 * static helpers (SkyBtn, TopBand, Background, MarkIllegal, GlassPanel and the generated sprites)
 * build the same look from outside this class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix
{
    /// <summary>デッキ編集：所持カードからデッキを組み、保存する画面</summary>
    public partial class DeckEditor : MonoBehaviour
    {
        /// <summary>
        /// The App passed to Init. It supplies the saved deck list, saving, screen changes, the
        /// AutoTest flag and the deck list used by ShowLoad outside story mode.
        /// </summary>
        private App app;
        /// <summary>⑰ 計測：Update の最大と、30ms を超えた回数</summary>
        public static double DiagUpdateMaxMs;
        /// <summary>⑰ 絵の取り出し1回の最大ms</summary>
        public static double DiagThumbMaxMs;
        /// <summary>⑰ 箔UI差し替えの1回の最大ms</summary>
        public static double DiagMatMaxMs;
        /// <summary>⑰ 絵の取り出し／箔差し替えの合計ms</summary>
        public static double DiagThumbSumMs, DiagMatSumMs;
        /// <summary>
        /// Incremented by Update whenever one UpdateBody call takes more than 30 ms;
        /// DiagUpdateMaxMs holds the worst single call.
        /// </summary>
        public static int DiagUpdateSlow;
        /// <summary>⑰ 絵を差し込んだ枚数</summary>
        public static int DiagItems;
        /// <summary>⑰ 組み立て（BuildSteps）にかかったms</summary>
        public static double DiagBuildMs;
        /// <summary>
        /// The working copy being edited: a Clone of the chosen deck, or a fresh deck. The entry in
        /// Store is only replaced when Save runs, so leaving without saving keeps the stored
        /// version.
        /// </summary>
        private DeckList deck;
        /// <summary>
        /// Layout pieces created in BuildSteps. LateUpdate moves nameFrame and detailScroll every
        /// frame from the height of detailCard, so none of them may be null once building is done.
        /// </summary>
        private RectTransform poolContent, deckContent, deckPanel, detailCard, root, overlayRoot, nameFrame, detailScroll, powerRow;
        private Text nameText, infoText, powerText, flavorText, deckHead, msgText, detailText, poolCount, filterText, sortText;
        private InputField nameField;
        /// <summary>
        /// Card currently in the detail pane. ShowDetail returns early when it is given this same
        /// card, so callers set it to null first when the pane must be redrawn (SetMaster, the load
        /// popup).
        /// </summary>
        private CardDef shown;
        /// <summary>
        /// Set by every edit (name, cards, master, AI settings) and cleared by Save, NewDeck and
        /// loading another deck; Leave asks for confirmation only while it is true.
        /// </summary>
        private bool dirty;
        private Image msgBg;
        /// <summary>
        /// Static, so the unowned-cards toggle keeps its state when the editor is opened again.
        /// </summary>
        private static bool showUnowned;
        private Image unownedBtn;
        private Text unownedText;
        static Material grayMat;
        /// <summary>
        /// Creates one shared material on first use. Thumbnail code tests `img.material == GrayMat`
        /// to tell whether a card was made gray, so this single instance must be the one assigned
        /// everywhere.
        /// </summary>
        private static Material GrayMat => grayMat ? grayMat : (grayMat = new Material(Resources.Load<Shader>("Shaders/UIGray")));
        /// <summary>
        /// Shared palette, also used by the public static helpers below and by other screens that
        /// call them.
        /// </summary>
        public static readonly Color Ink = new Color(0.04f, 0.18f, 0.32f);
        public static readonly Color InkSub = new Color(0.18f, 0.38f, 0.55f);
        public static readonly Color PanelCol = new Color(0.84f, 0.95f, 1f, 0.66f);
        /// <summary>発光する縁取り（青い水晶の輪郭）</summary>
        public static readonly Color Edge = new Color(0.30f, 0.72f, 0.95f, 0.95f);
        public static readonly Color Sky = new Color(0.36f, 0.78f, 0.98f);
        /// <summary>読める濃さの青（黄色地に乗るのはこちらだけ）</summary>
        public static readonly Color SkyDeep = new Color(0.12f, 0.55f, 0.88f);
        private static readonly Color Gold = new Color(1f, 0.78f, 0.2f);

        /// <summary>編集画面の遅延ロードで、時間を食った工程。空なら無し</summary>
        public static string DiagSlow = "";
        /// <summary>⑰ 画面を開くまでにかかった秒数</summary>
        public static float DiagLoadSec;
        public static double DiagBigMs;
        public static string DiagBuildLaps = ""; // 組む工程ごとのms
        public static string DiagPhase = ""; // 組み立ての工程名（どこで止まったか見る）
        private static readonly Color IllegalCol = new Color(0.8f, 0.15f, 0.15f, 0.95f);
        /// <summary>
        /// Position in Store of the deck being edited, or -1 when it has never been saved there.
        /// Store can shrink, so every use checks it against Store.Count before indexing.
        /// </summary>
        private int editingIndex = -1;
        /// <summary>
        /// Thumbnails still showing the card back, waiting for their art. Thumb fills pendingFirst
        /// for the deck grid and pending for the pool and popups; both loaders empty pendingFirst
        /// before touching pending.
        /// </summary>
        private readonly Queue<(RawImage img, CardDef def)> pending = new Queue<(RawImage, CardDef)>();
        private readonly Queue<(RawImage img, CardDef def)> pendingFirst = new Queue<(RawImage, CardDef)>();
        /// <summary>
        /// Filter state read by Pass. For the four numeric bounds, 0 means that side has no limit.
        /// </summary>
        private string search = "";
        private readonly HashSet<Civ> fCiv = new HashSet<Civ>();
        private readonly HashSet<CardType> fType = new HashSet<CardType>();
        private readonly HashSet<string> fRarity = new HashSet<string>();
        private readonly HashSet<string> fRace = new HashSet<string>();
        private readonly HashSet<string> fKw = new HashSet<string>();
        /// <summary>
        /// In normal mode, filled by Collection.TakeNew when the screen opens; those ids get a NEW
        /// badge in the pool.
        /// </summary>
        private HashSet<int> newCards = new HashSet<int>();
        private int fCostMin, fCostMax, fPowMin, fPowMax;
        /// <summary>
        /// Index into SortNames; 1 (colour) is the default and SortGot (7) is the acquisition-order
        /// key that Sorted and SortDirName treat specially.
        /// </summary>
        private int sortKey = 1; // 色
        private const int SortGot = 7;
        private bool sortDesc;
        private static readonly string[] SortNames = { "コスト", "色", "パワー", "レアリティ", "種別", "名前", "No", "入手順" };
        /// <summary>
        /// Pool thumbnail per card id, with its deck-count badge and label (both null until that
        /// card is in the deck). UpdatePoolBadges uses it to update badges without rebuilding the
        /// pool.
        /// </summary>
        private readonly Dictionary<int, (RawImage img, Image badge, Text deckCount)> poolItems = new Dictionary<int, (RawImage, Image, Text)>();
        /// <summary>
        /// One chip per civilisation for the colour bar, filled by BuildCivBar and updated by
        /// RefreshCivBar.
        /// </summary>
        private readonly Dictionary<Civ, (RawImage orb, Text val, Image bg, OrbSpin spin)> civChips = new Dictionary<Civ, (RawImage, Text, Image, OrbSpin)>();
        /// <summary>
        /// Fixes the left-to-right order of the colour chips and the set of keys RefreshCivBar
        /// counts.
        /// </summary>
        private static readonly Civ[] CivOrder = { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature };

        /// <summary>テスト用に未入手扱いにするカード</summary>
        private static readonly HashSet<int> testUnowned = new HashSet<int>();

        /// <summary>
        /// When true, Store is StoryData.Decks, the AI-setting and open/new buttons are added, the
        /// name has no length limit and no tutorial is shown.
        /// </summary>
        private bool storyMode; // ストーリー用の編集
        // 操作説明で矢印を向ける目印
        private RectTransform tutPool, tutSearch, tutDetail, tutUnder, tutTop;
        public DeckEditTutorial Tutorial;
        public Button tutHelpBtn;
        public static bool ForceTutorialNext;

        /// <summary>
        /// The master card's cell in the deck grid, rebuilt by every Refresh; null while the deck
        /// has no master.
        /// </summary>
        public RectTransform MasterCell { get; private set; }
        /// <summary>
        /// Counts still waiting in the deck queue and the pool queue.
        /// </summary>
        public int PendingDeck => pendingFirst.Count;
        public int PendingPool => pending.Count;

        /// <summary>
        /// The list that Save, Delete and the load popup work on; it changes with storyMode.
        /// </summary>
        private List<DeckList> Store => storyMode ? StoryData.Decks : app.Saved;
        /// <summary>
        /// Persists whichever list Store currently points at.
        /// </summary>
        private void SaveStore()
        {
            if (storyMode) { StoryData.SaveDecks(); return; }
            app.SaveDecks();
        }

        /// <summary>
        /// Lets the tutorial point at parts of the layout by key. "deck" returns deckPanel, and an
        /// unknown key returns null.
        /// </summary>
        public RectTransform TutRect(string key)
        {
            switch (key)
            {
                case "pool": return tutPool;       // 左側のカードたち
                case "search": return tutSearch;   // 検索・並び替え
                case "detail": return tutDetail;   // カードの情報
                case "deck": return deckPanel;     // デッキの中身
                case "under": return tutUnder;     // 初期化、マスター選択
                case "top": return tutTop;         // デッキの名前、保存
                default: return null;
            }
        }
        private Button typeButton, levelButton, ownerButton;
        /// <summary>
        /// An empty owner means the owner is taken from the deck's name, as the owner button's
        /// message explains.
        /// </summary>
        private string OwnerLabel() => string.IsNullOrEmpty(deck.Owner) ? "持ち主：名前から" : "持ち主：" + Avatars.DisplayName(deck.Owner);
        /// <summary>
        /// Levels below 1 count as "not decided"; the level button cycles through 0 to 5.
        /// </summary>
        private string LevelLabel() => deck.AiLevel < 1 ? "CPUの強さ：決めない" : "CPUの強さ：" + App.LevelName(deck.AiLevel);
        /// <summary>
        /// The three AI buttons exist only in story mode, so each one is null-checked.
        /// </summary>
        private void RefreshAiButtons()
        {
            if (typeButton != null) U.SetBtnText(typeButton, "CPUの戦い方：" + Melranex.AiStyle.TypeName(deck.AiType));
            if (levelButton != null) U.SetBtnText(levelButton, LevelLabel());
            if (ownerButton != null) U.SetBtnText(ownerButton, OwnerLabel());
        }

        /// <summary>
        /// Call once after the component is added. `d` may be null for a new deck. Taking the
        /// new-card set happens here, before building, so the NEW badges show only cards gained
        /// before the screen opened.
        /// </summary>
        public void Init(App app, DeckList d, bool story = false)
        {
            this.app = app;
            storyMode = story;
            if (!storyMode) newCards = Collection.TakeNew(); // この画面に入る前に増えていた分だけ
            if (d == null) deck = new DeckList { Name = "新しいデッキ" };
            else
            {
                // IndexOf gives -1 when `d` is not an entry of Store, in which case Save adds a
                // new entry instead of overwriting one.
                editingIndex = Store.IndexOf(d);
                deck = d.Clone();
                // A preset is edited as a renamed copy, so saving never overwrites it under its
                // own name.
                if (d.Preset) deck.Name = d.Name + "（コピー）";
            }
            root = (RectTransform)transform;

            StartCoroutine(OpenWithLoading()); // 遅延ロード：組み立ててから見せる
        }
        /// <summary>
        /// True while the loading overlay exists; DetailUpgrade waits on it.
        /// </summary>
        public bool Loading => loadingRoot != null; // ロード画面を出している途中か

        // ---------------- Update ----------------
        private void Update()
        {
            // Times the whole UpdateBody, including thumbnail loading, and records the worst time
            // and the number of frames over 30 ms.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            UpdateBody();
            double ms = sw.Elapsed.TotalMilliseconds;
            if (ms > DiagUpdateMaxMs) DiagUpdateMaxMs = ms;
            if (ms > 30) DiagUpdateSlow++;
        }
        private void UpdateBody()
        {
            // The message backing shows only while there is message text.
            if (msgBg != null) msgBg.enabled = msgText != null && !string.IsNullOrEmpty(msgText.text);
            if (deckGrid != null && deckContent.rect.width > 100)
            {
                // Fits eight cells and seven gaps into the deck panel width. For a width of 700,
                // padding 16 and spacing 6: (700 - 16 - 42) / 8 = 80.25, floored to 80, height
                // round(80 × 1.397) = 112. The cell size is set only when it differs by more than
                // half a pixel, which avoids a relayout every frame.
                var w = Mathf.Floor((deckContent.rect.width - deckGrid.padding.horizontal - deckGrid.spacing.x * 7) / 8);
                if (Mathf.Abs(deckGrid.cellSize.x - w) > 0.5f) deckGrid.cellSize = new Vector2(w, Mathf.Round(w * 1.397f));
            }
            // どこかでドラッグを離したまま戻れなかったカードは、残してはドロップを横取りするので回収する
            if (root != null && !UnityEngine.Input.GetMouseButton(0))
                for (int i = root.childCount - 1; i >= 0; i--)
                {
                    // Destroy takes effect only at the end of the frame. Deactivating first stops
                    // the leftover card from catching drops right away, and the activeSelf test
                    // keeps a card from being destroyed twice.
                    var t = root.GetChild(i);
                    if (t.name == "drag" && t.gameObject.activeSelf) { t.gameObject.SetActive(false); UnityEngine.Object.Destroy(t.gameObject); }
                }
            // While the overlay is up, OpenWithLoading owns both queues; from then on this loop
            // loads art within about 7 ms a frame. The budget is checked before each item, so one
            // slow item can still run over it.
            if (loadingRoot != null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while ((pendingFirst.Count > 0 || pending.Count > 0) && sw.ElapsedMilliseconds < 7) LoadOne();
        }
        private void LoadOne()
        {
            // Deck-grid items come first so the deck fills in before the pool.
            var item = pendingFirst.Count > 0 ? pendingFirst.Dequeue() : pending.Dequeue();
            LoadItem(item);
        }

        // ---------------- 遅延ロード ----------------
        private RectTransform loadingRoot;
        /// <summary>
        /// Per-frame time budget for the art-loading loop in OpenWithLoading.
        /// </summary>
        private const int LoadBudgetMs = 8;
        /// <summary>
        /// Opening sequence: overlay, collect garbage, build the layout in steps, build the pool in
        /// steps, load every queued art item behind hidden canvases, collect garbage again, keep
        /// the overlay up at least 0.7 s in total, fade it out over 0.25 s, then maybe start the
        /// tutorial. Each yield hands a frame back so the loading bar keeps drawing.
        /// </summary>
        private IEnumerator OpenWithLoading()
        {
            float t0 = Time.realtimeSinceStartup;
            // The overlay is built before any heavy work, and two frames pass so it is actually
            // shown before the stalls begin.
            var (lr, bar, count) = BuildLoading(); loadingRoot = lr; // ⑰ ロード画面（負荷を下げる前に出す）
            yield return null; yield return null;
            // Paired with LoadingGc.EndAssist after the art loop.
            LoadingGc.BeginAssist();
            { // 先に積もったゴミを片づけてから組みに入る
                float gt0 = Time.realtimeSinceStartup;
                while (UnityEngine.Scripting.GarbageCollector.CollectIncremental(3_000_000UL) && Time.realtimeSinceStartup - gt0 < 1.5f) yield return null;
            }
            var diagSw = System.Diagnostics.Stopwatch.StartNew();
            // With deferPool set, the Refresh near the end of BuildSteps skips building the pool;
            // the pool is built afterwards in its own time-sliced loop. The finally clears the
            // flag when stepping ends, even if Staged.Step throws.
            deferPool = true;
            DiagPhase = "組み立て";
            var buildJob = Staged.Start(BuildSteps());
            try { while (Staged.Step(buildJob)) yield return null; }
            finally { deferPool = false; }
            DiagBuildMs = diagSw.Elapsed.TotalMilliseconds;
            yield return null;

            DiagPhase = "一覧"; // 一覧の作成も時刻上限で区切って進める
            var poolSteps = BuildPoolSteps();
            // Steps the pool builder one frame at a time (it yields itself after about 5 ms of
            // work) and logs any step over 10 ms to Staged.DiagLong.
            for (; ; ) { var sw = System.Diagnostics.Stopwatch.StartNew(); bool more = poolSteps.MoveNext(); if (sw.ElapsedMilliseconds > 10) Staged.DiagLong += $"pool:{sw.ElapsedMilliseconds} "; if (!more) break; yield return null; }
            // Raises the overlay above everything else, then turns off every other enabled canvas
            // under this screen so the half-built screen behind costs nothing to draw. The list is
            // kept so exactly those canvases are switched back on later.
            loadingRoot.SetAsLastSibling();
            List<Canvas> hiddenCanvases = GetComponentsInChildren<Canvas>(true).Where(c => c.enabled && !c.transform.IsChildOf(loadingRoot)).ToList();
            foreach (var c in hiddenCanvases) c.enabled = false; // ロード中は裏の画面を描かない
            // Hands FaceCache every distinct card still queued. The prefetch is cleared once all
            // art is in.
            FaceCache.PrefetchThumbs(pendingFirst.Concat(pending).Select(x => x.Item2).Distinct());
            var big = new Queue<CardDef>();
            // At least 1, so the progress fraction below never divides by zero.
            int total = Math.Max(1, pendingFirst.Count + pending.Count + big.Count);
            DiagPhase = "絵";
            Stack<IEnumerator> job = null;
            (RawImage img, CardDef def) jobItem = default;
            string lastAct = ""; DiagSlow = "";
            // One pass per frame. Inside the 8 ms budget it either advances the current staged
            // job, loads a queued item whose art is ready, or starts a staged job for an item that
            // is not.
            while (pendingFirst.Count > 0 || pending.Count > 0 || big.Count > 0 || job != null)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < LoadBudgetMs)
                {
                    if (job != null)
                    {
                        // A job step only starts if less than 1 ms of this frame is used, and
                        // after a step the frame ends once 2 ms are used, so a staged preparation
                        // gets little of each frame.
                        if (sw.ElapsedMilliseconds > 1) break; // 重い処理に入ってからは、残りを見ずにフレームを返す
                        if (Staged.Step(job)) { lastAct = "job"; if (sw.ElapsedMilliseconds >= 2) break; continue; }
                        job = null;
                        // When the job finishes, the thumbnail that waited on it is filled.
                        if (jobItem.img != null) { var isw = System.Diagnostics.Stopwatch.StartNew(); LoadItem(jobItem); if (isw.ElapsedMilliseconds > 10) Staged.DiagLong += $"jobitem{jobItem.def.Id}:{isw.ElapsedMilliseconds} "; }
                        jobItem = default;
                    }
                    else if (pendingFirst.Count > 0 || pending.Count > 0)
                    {
                        var item = pendingFirst.Count > 0 ? pendingFirst.Dequeue() : pending.Dequeue();
                        // Items whose image has been destroyed, or which have no card, are
                        // dropped.
                        if (item.img == null || item.def == null) continue;
                        // A gray thumbnail needs only its art; a coloured one also needs its foil
                        // ready. Items that pass are loaded at once, the rest wait on a staged
                        // PrepareStaged job.
                        var wantGray = item.img.material == GrayMat;
                        bool cheap = wantGray ? Assets3D.ThumbReady(item.def.Id) : Assets3D.ThumbReady(item.def.Id) && Assets3D.FoilReady(item.def, true);
                        if (cheap) { var isw = System.Diagnostics.Stopwatch.StartNew(); LoadItem(item); lastAct = "item"; if (isw.ElapsedMilliseconds > 10) Staged.DiagLong += $"item{item.def.Id}{Melranex.CustomCards.LookRarity(item.def)}:{isw.ElapsedMilliseconds} "; }
                        else { jobItem = item; job = Staged.Start(Assets3D.PrepareStaged(item.def, true)); } // 重いものは段階に分けて進める
                    }
                    else if (big.Count > 0)
                    {
                        var bd = big.Dequeue();
                        if (!Assets3D.FaceCached(bd.Id) || !Assets3D.FoilReady(bd, false)) { job = Staged.Start(Assets3D.PrepareStaged(bd, false)); jobItem = default; }
                    }
                    else break;
                }
                // When a frame runs over 30 ms, the last kind of work done in it is recorded in
                // DiagSlow.
                if (sw.ElapsedMilliseconds > 30) DiagSlow += $"{lastAct}:{sw.ElapsedMilliseconds} "; // ⑰ 重い工程を名付けて抜き出す
                // A running job counts as half an item. With 200 items in total, 50 still queued
                // and a job running: 1 - 50.5 / 200 = 0.7475, so the bar is at about 75% and the
                // label reads "75%".
                float frac = 1f - (pendingFirst.Count + pending.Count + big.Count + (job != null ? 0.5f : 0f)) / total;
                bar.anchorMax = new Vector2(Mathf.Clamp01(frac), 1); count.text = $"{Mathf.RoundToInt(frac * 100)}%";
                yield return null;
            }
            bar.anchorMax = Vector2.one; count.text = "100%";
            FaceCache.ClearPrefetch();
            yield return null;

            DiagPhase = "片付け";
            {
                var gsw = System.Diagnostics.Stopwatch.StartNew();
                while (UnityEngine.Scripting.GarbageCollector.CollectIncremental(2_000_000UL) && gsw.ElapsedMilliseconds < 1500) yield return null;
            }
            LoadingGc.EndAssist();
            // Re-enables only the canvases this method turned off, skipping any destroyed since.
            foreach (var c in hiddenCanvases) if (c != null) c.enabled = true;
            yield return null; yield return null;
            while (Time.realtimeSinceStartup - t0 < 0.7f) yield return null;
            DiagLoadSec = Time.realtimeSinceStartup - t0;
            var cg = loadingRoot.GetComponent<CanvasGroup>(); float f0 = Time.realtimeSinceStartup;
            // Fades the overlay from opaque to clear over 0.25 s before destroying it.
            while (Time.realtimeSinceStartup - f0 < 0.25f) { cg.alpha = 1 - (Time.realtimeSinceStartup - f0) / 0.25f; yield return null; }
            Destroy(loadingRoot.gameObject); loadingRoot = null;
            // ForceTutorialNext is consumed here, so it applies to one opening only.
            bool nextTutorial = ForceTutorialNext; ForceTutorialNext = false;
            // The tutorial never opens in story mode. A forced request opens it even under
            // AutoTest; a pending one only without AutoTest.
            if (!storyMode && (nextTutorial || (DeckEditTutorial.Pending && !app.AutoTest))) // AutoTest は出さない
                Tutorial = DeckEditTutorial.Show(this, root, !app.AutoTest);
        }
        /// <summary>
        /// The overlay gets its own canvas with overrideSorting and order 50 so it draws in front
        /// of other overlays, and a nearly invisible full-screen image that still catches clicks,
        /// so nothing behind can be operated while loading.
        /// </summary>
        private (RectTransform root, RectTransform bar, Text count) BuildLoading()
        {
            var ov = U.Rect("loading", root); U.Stretch(ov, 0f, 0f, 0f, 0f);
            ov.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = true; OwnCanvas(ov.gameObject);
            ov.GetComponent<Canvas>().overrideSorting = true; ov.GetComponent<Canvas>().sortingOrder = 50; // 他に出た幕を越えて必ず前
            var block = U.Panel(ov, new Color(0, 0, 0, 0.001f), "block"); U.Stretch(block.rectTransform, 0f, 0f, 0f, 0f); // 操作を止める（当たり判定あり）・見た目は素通し
            var (bar, count) = PrayerLoading.Build(ov, true);
            return (ov, bar, count);
        }
        /// <summary>
        /// Puts the thumbnail art into a queued image, then its material: gray stays gray, anything
        /// else gets the light foil material. It also tracks timings, and writes a breakdown from
        /// the Assets3D counter deltas, GC count and memory change to Staged.DiagLong only when the
        /// item took more than 10 ms.
        /// </summary>
        private void LoadItem((RawImage img, CardDef def) item)
        {
            var (img, def) = item;
            if (img == null) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            img.texture = Assets3D.CardThumb(def);
            double a = sw.Elapsed.TotalMilliseconds, da = Assets3D.DiagBRMs, db = Assets3D.DiagEraseMs, dc = Assets3D.DiagRubyMs, dn = Assets3D.DiagNewMatMs;
            int gc0 = System.GC.CollectionCount(0);
            long mem0 = System.GC.GetTotalMemory(false);
            // 灰色用の材質は箔へ通さない（通すとカードごとの新しい材質を積むことになる）
            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            bool wantGray = img.material == GrayMat;
            double b0 = sw2.Elapsed.TotalMilliseconds;
            var mat = wantGray ? GrayMat : (Material)Assets3D.FoilUILite(def);
            double c0 = sw2.Elapsed.TotalMilliseconds;
            img.material = mat;
            double c = sw.Elapsed.TotalMilliseconds;
            if (c > 10) Staged.DiagLong += $"[load{def.Id} 絵{a:F0} 光{c - a:F0}（作る{c0:F0} 灰{b0:F0} gc+{System.GC.CollectionCount(0) - gc0} mem{(System.GC.GetTotalMemory(false) - mem0) / 1024}KB 箔{Assets3D.DiagBRMs - da:F0} 消{Assets3D.DiagEraseMs - db:F0} ルビ{Assets3D.DiagRubyMs - dc:F0} 新{Assets3D.DiagNewMatMs - dn:F0}）] ";
            DiagItems++;
            DiagThumbMaxMs = Math.Max(DiagThumbMaxMs, a); DiagMatMaxMs = Math.Max(DiagMatMaxMs, c - a); DiagThumbSumMs += a; DiagMatSumMs += c - a;
        }

        // ---------------- 表示 ----------------
        private string SortDirName(bool desc)
        {
            // In acquisition order the ascending direction lists the newest cards first (see
            // Sorted), so the direction labels are newest/oldest instead of small/large.
            if (sortKey == SortGot) return desc ? "古い順" : "新しい順";
            return desc ? "大きい順" : "小さい順";
        }
        private static Font fontDB, fontM;
        /// <summary>
        /// Falls back to U.Font when the font resource cannot be loaded.
        /// </summary>
        public static Font FontDB => fontDB ? fontDB : (fontDB = Resources.Load<Font>("Fonts/NiiroMaruGothic-DB") ?? U.Font);
        public static Font FontM => fontM ? fontM : (fontM = Resources.Load<Font>("Fonts/NiiroMaruGothic-M") ?? U.Font);
        /// <summary>
        /// Label in this screen's fonts: the DB weight when bold, the M weight otherwise.
        /// </summary>
        private Text Lbl(Transform p, string s, int size, Color c, TextAnchor a = TextAnchor.MiddleLeft, bool bold = false)
        {
            var t = U.Label(p, s, size, c, a);
            t.font = bold ? FontDB : FontM;
            return t;
        }
        private static Sprite roundSprite;
        /// <summary>
        /// Every button in this screen goes through SkyBtn.
        /// </summary>
        private Button Btn(Transform p, string s, Action act, float w, float h, int size = 20, Color? col = null)
            => SkyBtn(p, s, act, w, h, size, col);

        /// <summary>水晶風の丸ボタン</summary>
        public static Button SkyBtn(Transform p, string s, Action act, float w, float h, int size = 20, Color? col = null, string se = null)
        {
            var bg = col ?? Sky;
            var btn = U.Panel(p, bg, "btn"); btn.sprite = RoundSprite; btn.type = Image.Type.Sliced; btn.pixelsPerUnitMultiplier = 1f; U.Fixed(btn.rectTransform, w, h); U.LE(btn.gameObject, w, h);
            var hi = U.Panel(btn.transform, new Color(1, 1, 1, 0.3f), "hi");
            hi.sprite = RoundSprite; hi.type = Image.Type.Sliced; hi.raycastTarget = false;
            U.Stretch(hi.rectTransform, 3f, 3f, 3f, h * 0.48f);
            MD.WaRound(btn.transform, 3f, 0.9f, h >= 44f && w >= 100f ? new Color(1f, 1f, 1f, 0.13f) : (Color?)null, new Vector2(w, h), -1, 0.6f);
            var edge = new Color(bg.r * bg.r * 0.9f, bg.g * bg.g * 0.9f, bg.b * bg.b * 0.9f, 1f);
            var t = U.Label(btn.transform, s, size, Color.white, TextAnchor.MiddleCenter, true, 10);
            U.Stretch(t.rectTransform, 6f, 2f, 6f, 2f);
            t.font = FontDB;
            U.Outline(t.gameObject, edge, 1.6f);
            t.gameObject.AddComponent<Shadow>().effectColor = new Color(Ink.r, Ink.g, Ink.b, 0.6f);
            var b = btn.gameObject.AddComponent<Button>();
            // Button tints above 1 brighten the button on hover; the pressed tint darkens it.
            var c = b.colors; c.highlightedColor = new Color(1.12f, 1.12f, 1.12f); c.pressedColor = new Color(0.8f, 0.85f, 0.9f); b.colors = c;
            // The click sound plays before the action; without an explicit sound the label picks
            // one through SFX.ButtonSound.
            if (act != null) b.onClick.AddListener(() => { SFX.Play(se ?? SFX.ButtonSound(s), 0.7f, 1f); act(); });
            btn.gameObject.AddComponent<MDHover>().Accent = Color.white;
            return b;
        }

        /// <summary>半透明の窓パネル</summary>
        private Image Glass(Transform parent, string name, float x0, float y0, float x1, float y1)
        {
            var g = U.Panel(parent, PanelCol, name);
            U.Anchor(g.rectTransform, x0, y0, x1, y1, 8f);
            U.Outline(g.gameObject, Edge, 2f);
            MD.WaPattern(g.transform, new Color(0.2f, 0.55f, 0.9f, 0.13f), new Vector2(700, 1000), 1f).gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            MD.WaFrame(g.transform, 2f, 0.9f, 9f).gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            MenuDeco.Gloss(g.transform);
            MenuDeco.Enter(g, 0.04f * parent.childCount, 0.985f, 0.28f);
            return g;
        }
        /// <summary>
        /// White text box with an outline. Rich text is off so typed markup shows as plain
        /// characters, `number` limits input to integers, and `hint` becomes the italic
        /// placeholder.
        /// </summary>
        private InputField Input(Transform parent, string value, float w, float h, string hint = null, bool number = false)
        {
            var bg = U.Panel(parent, new Color(1, 1, 1, 0.95f), "input");
            U.Fixed(bg.rectTransform, w, h); U.LE(bg.gameObject, w, h);
            U.Outline(bg.gameObject, Edge, 1.5f);
            var t = U.Label(bg.transform, "", 20, Ink, TextAnchor.MiddleLeft, false);
            t.font = FontM;
            U.Stretch(t.rectTransform, 10, 2, 10, 2);
            t.supportRichText = false;
            var inp = bg.gameObject.AddComponent<InputField>();
            inp.textComponent = t;
            if (number) inp.contentType = InputField.ContentType.IntegerNumber;
            inp.text = value ?? "";
            if (hint != null)
            {
                var ht = U.Label(bg.transform, hint, 16, new Color(0.45f, 0.6f, 0.72f), TextAnchor.MiddleLeft, false);
                ht.font = FontM; ht.fontStyle = FontStyle.Italic;
                U.Stretch(ht.rectTransform, 10, 2, 10, 2);
                inp.placeholder = ht;
            }
            return inp;
        }

        // ---------------- 構築 ----------------
        private void Build() => Staged.RunAll(BuildSteps());
        /// <summary>スクロールに縦のスクロールバーを付ける</summary>
        public static void AddScrollbar(ScrollRect sr)
        {
            var vp = sr.viewport;
            vp.offsetMax = new Vector2(-22f, vp.offsetMax.y);
            var track = U.Panel(sr.transform, new Color(1f, 1f, 1f, 0.55f), "scrollbar");
            var tr = track.rectTransform;
            tr.anchorMin = new Vector2(1, 0); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(1, 0.5f);
            tr.sizeDelta = new Vector2(16, -8); tr.anchoredPosition = new Vector2(-3, 0);
            var area = U.Rect("area", track.transform);
            U.Stretch(area, 2f, 2f, 2f, 2f);
            var handle = U.Panel(area, new Color(0.2f, 0.6f, 0.92f, 0.95f), "handle");
            U.Stretch(handle.rectTransform, 0f, 0f, 0f, 0f);
            var bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform;
            bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = bar;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
        /// <summary>
        /// Anchors a control at one point, with its pivot on the left or right edge, then offsets
        /// it.
        /// </summary>
        private static void Place(Component c, Vector2 anchor, Vector2 pos, bool rightPivot = false)
        {
            var r = (RectTransform)c.transform;
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = new Vector2(rightPivot ? 1 : 0, 0.5f);
            r.anchoredPosition = pos;
        }
        /// <summary>
        /// Builds the whole layout, yielding after each section so Staged can spread the work over
        /// frames. Lap records each section's milliseconds into DiagBuildLaps. The order matters:
        /// Refresh at the end needs deckContent, msgText, civRing, the pool pieces and overlayRoot
        /// to exist.
        /// </summary>
        private IEnumerator BuildSteps()
        {
            root = (RectTransform)transform;
            var bsw = System.Diagnostics.Stopwatch.StartNew();
            DiagBuildLaps = "";
            void Lap(string w) { DiagBuildLaps += $"{w}:{bsw.ElapsedMilliseconds} "; bsw.Restart(); }
            Background(root); Lap("背景");

            // ---- 最上段：帯（白地に細い線）
            var topbar = U.Panel(root, new Color(0.92f, 0.98f, 1f, 0.88f), "top");
            { var r = topbar.rectTransform; r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1); r.pivot = new Vector2(0.5f, 1);
              r.sizeDelta = new Vector2(0, 84); r.anchoredPosition = Vector2.zero; }
            // 下縁：青い線
            var tline = U.Panel(topbar.transform, Edge, "line"); tline.raycastTarget = false;
            tline.rectTransform.anchorMin = new Vector2(0, 0); tline.rectTransform.anchorMax = new Vector2(1, 0);
            tline.rectTransform.sizeDelta = new Vector2(0, 3); tline.rectTransform.pivot = new Vector2(0.5f, 0);
            var totalBar = MD.Raw(topbar.transform, MD.HGrad, new Color(Sky.r, Sky.g, Sky.b, 0.3f), "tint");
            U.Stretch(totalBar.rectTransform, 0f, 0f, 0f, 0f);
            totalBar.transform.SetAsFirstSibling();
            MenuDeco.EdgeRun(tline.transform); // 帯の下縁：青い光が流れる
            MD.WaLine(topbar.transform, false, 2f, 0.95f, 6f);
            MD.WaPattern(topbar.transform, new Color(0.2f, 0.55f, 0.9f, 0.14f), new Vector2(1920, 84), 0.6f);
            // Back button. It goes through Leave, so unsaved edits prompt first; it then opens the
            // debug screen in story mode, or the deck list with the edited deck when editingIndex
            // is still valid.
            Place(Btn(topbar.transform, "◀", () => Leave(() => { if (storyMode) app.ShowDebug(); else app.ShowDeckList(editingIndex >= 0 && editingIndex < Store.Count ? Store[editingIndex] : null); }), 70, 56, 26, SkyDeep), new Vector2(0, 0.5f), new Vector2(20, 0));
            var ttl = Lbl(topbar.transform, storyMode ? "ストーリー用" : "デッキ編集", 36, Ink, TextAnchor.MiddleLeft, true);
            ttl.font = CardArt.Mincho; ttl.fontStyle = FontStyle.Bold;
            var tr = ttl.rectTransform; tr.anchorMin = new Vector2(0, 0); tr.anchorMax = new Vector2(0, 1); tr.pivot = new Vector2(0, 0.5f); tr.sizeDelta = new Vector2(220, 0);
            tr.anchoredPosition = new Vector2(108, 0); // ◀ボタンから離しておく
            // The 15-character limit in normal mode matches the truncation in Save.
            nameField = Input(topbar.transform, deck.Name, storyMode ? 340 : 420, 52f, "デッキの名前");
            Place(nameField, new Vector2(0, 0.5f), new Vector2(330, 0));
            if (!storyMode) nameField.characterLimit = 15;
            // Each keystroke updates the deck name and marks the deck as changed.
            nameField.onValueChanged.AddListener(s => { deck.Name = s; dirty = true; });
            Place(Btn(topbar.transform, "保存", Save, 170, 56, 24, new Color(1f, 0.7f, 0.2f)), new Vector2(1, 0.5f), new Vector2(-24, 0), true);
            if (!storyMode)
            {
                tutHelpBtn = Btn(topbar.transform, "操作説明", () => YesNo("「操作説明」を見ますか？", () => Tutorial = DeckEditTutorial.Show(this, root, !app.AutoTest)), 190, 56, 22, new Color(0.62f, 0.55f, 0.95f));
                Place(tutHelpBtn, new Vector2(0, 0.5f), new Vector2(780, 0));
            }
            if (storyMode) // CPUの戦い方
            {
                // Declared as null first so the click handler can capture the button and rewrite
                // its label.
                Button typeBtn = null;
                typeBtn = Btn(topbar.transform, "CPUの戦い方：" + Melranex.AiStyle.TypeName(deck.AiType), () =>
                {
                    // Cycles the AI type. An unknown or null type gives -1, raised to 0, so the
                    // next value is Types[1], not Types[0].
                    int p = System.Array.IndexOf(Melranex.AiStyle.Types, deck.AiType ?? "");
                    deck.AiType = Melranex.AiStyle.Types[(Mathf.Max(0, p) + 1) % Melranex.AiStyle.Types.Length];
                    dirty = true; U.SetBtnText(typeBtn, "CPUの戦い方：" + Melranex.AiStyle.TypeName(deck.AiType));
                    msgText.text = deck.AiType == "aggro" ? "攻撃型：相手のシールドを削って勝つ"
                        : deck.AiType == "control" ? "防御型：相手の場を抑えて、安全になってから一気に攻める" : "バランス型：状況に応じて攻めと守りを切り替える";
                    SFX.Play("tick", 0.6f, 1f);
                }, 210, 56, 16, new Color(0.62f, 0.55f, 0.95f));
                Place(typeBtn, new Vector2(0, 0.5f), new Vector2(680, 0));
                typeButton = typeBtn;
            }
            if (storyMode) // CPUの強さと持ち主
            {
                Button lvBtn = null;
                lvBtn = Btn(topbar.transform, LevelLabel(), () =>
                {
                    // Cycles 0, 1, ..., 5, 0; 0 means "not decided".
                    deck.AiLevel = (deck.AiLevel + 1) % 6; dirty = true;
                    U.SetBtnText(lvBtn, LevelLabel());
                    msgText.text = deck.AiLevel == 0 ? "強さを決めない：Lv3（ストーリーの歩で強さを決めていれば、そちら）" : "このデッキの CPU は " + App.LevelName(deck.AiLevel) + "（フリーデュエルでも。ストーリーの歩で強さを決めていれば、そちらが先）";
                    SFX.Play("tick", 0.6f, 1f);
                }, 240, 56, 16, new Color(0.95f, 0.45f, 0.5f));
                Place(lvBtn, new Vector2(0, 0.5f), new Vector2(898, 0));
                levelButton = lvBtn;
                Button owBtn = null;
                owBtn = Btn(topbar.transform, OwnerLabel(), () =>
                {
                    // The list starts with the empty owner, so the cycle passes through "decided
                    // from the name". A missing or unknown owner gives -1, raised to 0, so the
                    // next click picks the first opponent.
                    var names = new List<string> { "" }; names.AddRange(Avatars.Opponents); // 空は「決めない」（名前から推す）
                    int p = names.IndexOf(deck.Owner ?? "");
                    deck.Owner = names[(Mathf.Max(0, p) + 1) % names.Count]; dirty = true;
                    U.SetBtnText(owBtn, OwnerLabel());
                    msgText.text = string.IsNullOrEmpty(deck.Owner) ? "持ち主はデッキの名前から決めます（「〇〇のデッキ」）" : Avatars.DisplayName(deck.Owner) + "が、フリーデュエルでこのデッキを使います";
                    SFX.Play("tick", 0.6f, 1f);
                }, 210, 56, 16, new Color(0.35f, 0.7f, 0.55f));
                Place(owBtn, new Vector2(0, 0.5f), new Vector2(1146, 0));
                ownerButton = owBtn;
            }
            if (storyMode) Place(Btn(topbar.transform, "デッキを開く", ShowLoad, 200, 56, 20), new Vector2(1, 0.5f), new Vector2(-210, 0), true);
            if (storyMode) Place(Btn(topbar.transform, "新規", () => Leave(NewDeck), 120, 56, 20), new Vector2(1, 0.5f), new Vector2(-426, 0), true);
            Lap("上の帯"); yield return null;

            // ---- 左の窓：カードの情報
            var detailGlass = Glass(root, "detail", 0f, 0f, 0.215f, 0.92f);
            tutDetail = detailGlass.rectTransform; tutTop = topbar.rectTransform;
            detailCard = U.Rect("card", detailGlass.transform);
            detailCard.anchorMin = new Vector2(0, 1); detailCard.anchorMax = new Vector2(1, 1);
            detailCard.pivot = new Vector2(0.5f, 1); // 上端から詰める
            detailCard.offsetMin = new Vector2(6, 0); detailCard.offsetMax = new Vector2(-6, -6);
            // The card's height follows the window's width at the card's aspect ratio; LateUpdate
            // reads that height to place the name frame and the text below it.
            var cardFit = detailCard.gameObject.AddComponent<UnityEngine.UI.AspectRatioFitter>();
            cardFit.aspectMode = UnityEngine.UI.AspectRatioFitter.AspectMode.WidthControlsHeight;
            cardFit.aspectRatio = (float)CardArt.W / CardArt.H;
            var nameFrame = U.Panel(detailGlass.transform, new Color(1, 1, 1, 0.92f), "nameFrame");
            nameFrame.raycastTarget = false;
            this.nameFrame = nameFrame.rectTransform;
            this.nameFrame.anchorMin = new Vector2(0, 1); this.nameFrame.anchorMax = new Vector2(1, 1);
            this.nameFrame.pivot = new Vector2(0.5f, 1);
            this.nameFrame.sizeDelta = new Vector2(-12, 50);
            U.Outline(nameFrame.gameObject, Edge, 2f); // 水晶の飾り枠
            U.Stretch(MD.Raw(nameFrame.transform, MD.HGrad, new Color(Sky.r, Sky.g, Sky.b, 0.35f), "tint").rectTransform, 0, 0, 0, 0);
            nameText = Lbl(nameFrame.transform, "", 22, Ink);
            nameText.resizeTextForBestFit = true; nameText.resizeTextMinSize = 12; nameText.resizeTextMaxSize = 22;
            U.Stretch(nameText.rectTransform, 12, 2, 8, 2);
            Lap("左1"); yield return null;
            var detailScroll = U.Scroll(detailGlass.transform, true, out var dbody, new Color(1, 1, 1, 0.55f));
            this.detailScroll = detailScroll.transform as RectTransform;
            this.detailScroll.anchorMin = new Vector2(0, 0); this.detailScroll.anchorMax = new Vector2(1, 1);
            // Only a starting value; LateUpdate overwrites the top offset every frame.
            this.detailScroll.offsetMin = new Vector2(6, 6); this.detailScroll.offsetMax = new Vector2(-6, -600);
            U.VL(dbody.gameObject, 6f, 10, TextAnchor.UpperLeft, true);
            infoText = Lbl(dbody, "", 18, Ink, TextAnchor.UpperLeft, false);
            infoText.verticalOverflow = VerticalWrapMode.Overflow;
            infoText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            powerRow = U.Rect("power", dbody);
            U.LE(powerRow.gameObject, -1, 40); U.HL(powerRow.gameObject, 8f, 0, TextAnchor.MiddleLeft);
            var icon = U.Rect("icon", powerRow).gameObject.AddComponent<RawImage>();
            icon.texture = SwordIcon; icon.raycastTarget = false;
            icon.rectTransform.sizeDelta = new Vector2(38, 38);
            powerText = Lbl(powerRow, "", 22, Ink, TextAnchor.MiddleLeft, false);
            powerText.rectTransform.sizeDelta = new Vector2(220, 34);
            detailText = Lbl(dbody, "カードにマウスを乗せると、ここに詳しく出ます。\n\n・左クリック → デッキに入れる\n・右クリック → デッキから抜く\n・ドラッグ＆ドロップでも出し入れできます\n・マスターは「マスター選択」で選びます", 18, Ink, TextAnchor.UpperLeft, false);
            detailText.verticalOverflow = VerticalWrapMode.Overflow;
            KeywordIconText.Attach(detailText);
            detailText.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            flavorText = MakeFlavor(dbody); // 効果の下の控えめな明朝
            // The power row stays hidden until a creature is shown.
            powerRow.gameObject.SetActive(false);
            Lap("左"); yield return null;

            // ---- 中央の窓：デッキの中身と操作
            var deckGlass = Glass(root, "deck", 0.22f, 0.1f, 0.615f, 0.92f);
            deckPanel = deckGlass.rectTransform;
            U.Anchor(MD.Raw(deckGlass.transform, MD.HGrad, new Color(Sky.r, Sky.g, Sky.b, 0.75f), "head").rectTransform, 0f, 0.9f, 1f, 1f, 0f);
            deckHead = Lbl(deckGlass.transform, "", 22, Ink, TextAnchor.MiddleLeft, true);
            deckHead.resizeTextForBestFit = true; deckHead.resizeTextMinSize = 12; deckHead.resizeTextMaxSize = 24;
            U.Anchor(deckHead.rectTransform, 0f, 0.9f, 1f, 1f, 0f);
            deckHead.rectTransform.offsetMin = new Vector2(20, 0); deckHead.rectTransform.offsetMax = new Vector2(-12, 0);
            var deckScroll = U.Scroll(deckGlass.transform, true, out deckContent, new Color(1, 1, 1, 0.3f));
            // The deck grid gets its own canvas and raycaster, so its thumbnails still take
            // clicks.
            OwnCanvas(deckContent.gameObject);
            U.Anchor((RectTransform)deckScroll.transform, 0f, 0f, 1f, 0.9f, 8f);
            ((RectTransform)deckScroll.transform).offsetMin = new Vector2(8, 76); // 下は色のバーの分あける
            Lap("中1"); yield return null;
            // 色チップ：窓の下にまとめて出す
            BuildCivBar(deckGlass.transform);
            // Starts at DW × DH cells in DeckCols columns; UpdateBody later resizes the cells to
            // the panel width.
            deckGrid = U.Grid(deckContent.gameObject, new Vector2(DW, DH), new Vector2(6, 8), DeckCols);
            deckGrid.childAlignment = TextAnchor.UpperLeft; // 上の段から詰める
            Lap("中2"); yield return null;

            // 窓の下：注意文と操作ボタン
            var under = U.Rect("under", root); U.Anchor(under, 0.22f, 0.005f, 0.615f, 0.095f, 0f); tutUnder = under;
            var msgBg0 = U.Panel(under, new Color(1, 1, 1, 0.75f), "msgbg"); // 注意板（出ているときだけ見える）
            U.Anchor(msgBg0.rectTransform, 0f, 0.1f, 0.6f, 0.9f, 2f); msgBg0.raycastTarget = false; msgBg = msgBg0;
            msgText = Lbl(under, "", 17, new Color(0.75f, 0.3f, 0.05f), TextAnchor.MiddleLeft, true);
            msgText.resizeTextForBestFit = true; msgText.resizeTextMinSize = 10; msgText.resizeTextMaxSize = 17;
            U.Anchor(msgText.rectTransform, 0, 0, 0.6f, 1, 12);
            var ub = U.Rect("ub", under);
            U.Anchor(ub, 0.6f, 0, 1f, 1f, 2);
            U.HL(ub.gameObject, 8f, 2, TextAnchor.MiddleRight);
            Btn(ub, "マスター選択", ShowMasterPick, 160, 52, 18, new Color(1f, 0.7f, 0.2f));
            // Clears both the cards and the master after a yes/no popup.
            Btn(ub, "空にする", () => YesNo("デッキを空にしますか？", () => { deck.Cards.Clear(); deck.Master = 0; dirty = true; SFX.Play("deck_minus", 0.8f, 1f); msgText.text = "デッキを空にしました"; Refresh(); }), 130, 52, 18, new Color(0.95f, 0.45f, 0.5f));
            Lap("中"); yield return null;

            // ---- 右の窓：カードのプール（上に検索の行）
            var poolGlass = Glass(root, "pool", 0.62f, 0, 1f, 0.92f);
            var searchRow = U.Rect("search", poolGlass.transform);
            U.Anchor(searchRow, 0f, 0.92f, 1f, 1f, 6f); tutPool = poolGlass.rectTransform; tutSearch = searchRow;
            U.HL(searchRow.gameObject, 8f, 2);
            var searchInput = Input(searchRow, "", 206, 50f, "名前・本文・種族で検索");
            // Each keystroke rebuilds the whole pool synchronously through BuildPool.
            searchInput.onValueChanged.AddListener(s => { search = s; BuildPool(); });
            searchField = searchInput;
            Btn(searchRow, "検索", ShowSearch, 92, 50f, 20, SkyDeep);
            Btn(searchRow, "並び替え", ShowSort, PW, 50f, 20, SkyDeep);
            // Toggles the static unowned setting and rebuilds the pool.
            var unowned0 = Btn(searchRow, "", () => { showUnowned = !showUnowned; UpdateUnownedBtn(); BuildPool(); }, 136, 50f, 15, SkyDeep);
            unownedBtn = unowned0.GetComponent<Image>(); unownedText = unowned0.GetComponentInChildren<Text>();
            unownedText.lineSpacing = 1f; unownedText.resizeTextForBestFit = false; unownedText.fontSize = 17;
            // Text is left to overflow instead of shrinking to fit.
            unownedText.horizontalOverflow = HorizontalWrapMode.Overflow; // 字が小さくならないように
            U.Stretch((RectTransform)unownedText.transform, 2, 2, 2, 2);
            UpdateUnownedBtn();
            poolCount = Lbl(searchRow, "", 17, InkSub, TextAnchor.MiddleRight, true);
            U.LE(poolCount.gameObject, 64, 50);
            var infoRow = U.Rect("info", poolGlass.transform); // 条件の行
            U.Anchor(infoRow, 0f, 0.865f, 1f, 0.92f, 6f);
            filterText = Lbl(infoRow, "", 17, InkSub, TextAnchor.MiddleLeft, false);
            U.Anchor(filterText.rectTransform, 0, 0, 0.5f, 1, 6);
            // 「検索をリセット」は条件の行の真ん中
            resetBtn = Btn(infoRow, "検索をリセット", ResetSearch, 170, 38, 17, new Color(0.95f, 0.5f, 0.55f));
            var rr = resetBtn.GetComponent<RectTransform>();
            rr.anchorMin = rr.anchorMax = new Vector2(0.61f, 0.5f); rr.pivot = new Vector2(0.5f, 0.5f); rr.anchoredPosition = Vector2.zero;
            filterText.resizeTextForBestFit = true; filterText.resizeTextMinSize = 12; filterText.resizeTextMaxSize = 17; // 条件が長くても読めるように
            sortText = Lbl(infoRow, "", 17, InkSub, TextAnchor.MiddleRight, false);
            U.Anchor(sortText.rectTransform, 0.72f, 0, 1f, 1f, 6f);
            var poolScroll = U.Scroll(poolGlass.transform, true, out poolContent, new Color(1, 1, 1, 0.3f));
            OwnCanvas(poolContent.gameObject);
            U.Anchor((RectTransform)poolScroll.transform, 0f, 0f, 1f, 0.865f, 8f);
            AddScrollbar(poolScroll);
            // Pool cells are PW × PH; the pool has its own canvas like the deck grid.
            var pgrid = U.Grid(poolContent.gameObject, new Vector2(PW, PH), new Vector2(10, 12), 10);
            pgrid.childAlignment = TextAnchor.UpperLeft;

            // オーバーレイ（ポップアップ）
            overlayRoot = U.Rect("overlay", root);
            U.Stretch(overlayRoot, 0, 0, 0, 0);
            Lap("右"); yield return null;

            // deferPool is still true here, so this fills the deck grid, header and colour bar but
            // does not build the pool.
            Refresh();
            Lap("デッキの中身"); yield return null;
            // Shows the master, or else the first card, in the detail pane once its thumbnail is
            // prepared.
            if (deck.Cards.Count > 0) { var sc = CardDB.Get(deck.Master != 0 ? deck.Master : deck.Cards[0]); yield return Assets3D.CardThumbStaged(sc); ShowDetail(sc); }
            Lap("詳細");
        }
        /// <summary>丸ボタンのスプライト（中央を伸ばす9スライス）</summary>
        public static Sprite RoundSprite
        {
            get
            {
                // Builds a 40 × 40 rounded rectangle once: pixels inside the 11..29 core are
                // opaque, outside it alpha falls off with distance from the core, radius 11 with a
                // half-pixel soft edge. At pixel (0, 0) the distance is about 14.85, so alpha is
                // 0; at (20, 20) alpha is 1. The 14 px border makes it 9-sliced, so the corners
                // keep their size when stretched.
                if (roundSprite != null) return roundSprite;
                const int S = 40;
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[S * S];
                for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
                {
                    float cx = Mathf.Clamp(x + 0.5f, 11, 29), cy = Mathf.Clamp(y + 0.5f, 11, 29);
                    float d = 11f - Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    px[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(d + 0.5f));
                }
                tex.SetPixels(px); tex.Apply();
                return roundSprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
            }
        }
        /// <summary>丸い縁だけのリング</summary>
        public static Sprite RingSprite
        {
            get
            {
                // Same shape as RoundSprite, but alpha is multiplied by a second term that fades
                // out about 3 px inside the edge, leaving only a ring: a pixel 1.5 px inside keeps
                // full alpha, one 5 px inside gets 0.
                if (ringSprite != null) return ringSprite;
                const int S = 40;
                var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[S * S];
                for (int y = 0; y < S; y++) for (int x = 0; x < S; x++)
                {
                    float cx = Mathf.Clamp(x + 0.5f, 11, 29), cy = Mathf.Clamp(y + 0.5f, 11, 29);
                    float d = 11f - Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                    px[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(d + 0.5f) * Mathf.Clamp01(3f - d + 0.5f));
                }
                tex.SetPixels(px); tex.Apply();
                return ringSprite = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(14, 14, 14, 14));
            }
        }
        private static Sprite ringSprite;
        private static Texture2D bgTex;
        /// <summary>背景：空のグラデーション＋流れる雲＋淡いヴェール＋日射し</summary>
        public static void Background(RectTransform root)
        {
            var bg = U.Rect("bgLayer", root); U.Stretch(bg, 0f, 0f, 0f, 0f); OwnCanvas(bg.gameObject);
            var img = U.Rect("bg", bg).gameObject.AddComponent<RawImage>();
            U.Stretch(img.rectTransform, 0, 0, 0, 0); img.raycastTarget = true;
            img.texture = SkyTex;
            // 流れる雲（2層）
            foreach (var (scale, speed, alpha) in new[] { (1.1f, new Vector2(0.006f, 0.0015f), 0.35f), (0.75f, new Vector2(0.012f, 0.003f), 0.6f) })
            {
                var cl = U.Rect("clouds", bg).gameObject.AddComponent<RawImage>();
                U.Stretch(cl.rectTransform, 0, 0, 0, 0); cl.raycastTarget = false;
                cl.texture = Board3D.CloudTex; cl.color = new Color(1, 1, 1, alpha);
                var f = cl.gameObject.AddComponent<CloudFlow>(); f.Speed = speed; f.Scale = new Vector2(scale * 16f / 9f, scale);
            }
            // 柔らかい淡ヴェール
            var veilR = U.Panel(bg, new Color(0.75f, 0.92f, 1f, 0.12f), "veil"); U.Stretch(veilR.rectTransform, 0f, 0f, 0f, 0f); veilR.raycastTarget = false;
            // 日射し
            var sun = MD.Raw(bg, MD.Radial, new Color(1f, 0.98f, 0.86f, 0.5f), "sun");
            sun.rectTransform.anchorMin = sun.rectTransform.anchorMax = new Vector2(0.88f, 0.98f); sun.rectTransform.sizeDelta = new Vector2(1500, 1500);
            MenuDeco.Sparkles(bg, 34, null, 7, false);
        }
        /// <summary>空のグラデーション（上が淡く、下が濃い）</summary>
        private static Texture2D skyTex;
        private static Texture2D SkyTex
        {
            get
            {
                // Built once: a 2 × 64 texture, each row lerped from `top` at row 0 to `deep` at
                // row 63, both columns the same.
                if (skyTex != null) return skyTex;
                var t = new Texture2D(2, 64, TextureFormat.RGBA32, false); t.wrapMode = TextureWrapMode.Clamp;
                skyTex = t;
                var deep = new Color(0.25f, 0.55f, 0.92f);
                var top = new Color(0.72f, 0.88f, 1f);
                for (int y = 0; y < 64; y++)
                {
                    var c = Color.Lerp(top, deep, y / 63f);
                    t.SetPixel(0, y, c); t.SetPixel(1, y, c);
                }
                t.Apply();
                return skyTex;
            }
        }

        /// <summary>ほかの画面でも使う上部の帯（戻るボタン＋題）</summary>
        public static RectTransform TopBand(RectTransform root, string title, System.Action back)
        {
            var tb = U.Panel(root, new Color(0.92f, 0.98f, 1f, 0.88f), "top");
            var tr = tb.rectTransform; tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(0.5f, 1);
            tr.sizeDelta = new Vector2(0, 84); tr.anchoredPosition = Vector2.zero;
            var line = U.Panel(tb.transform, Edge, "line"); line.raycastTarget = false;
            line.rectTransform.anchorMin = new Vector2(0, 0); line.rectTransform.anchorMax = new Vector2(1, 0);
            line.rectTransform.sizeDelta = new Vector2(0, 3); line.rectTransform.pivot = new Vector2(0.5f, 0);
            var tint = MD.Raw(tb.transform, MD.HGrad, new Color(Sky.r, Sky.g, Sky.b, 0.3f), "tint");
            U.Stretch(tint.rectTransform, 0, 0, 0, 0); tint.transform.SetAsFirstSibling();
            MenuDeco.EdgeRun(line.transform);
            MD.WaLine(tb.transform, false, 2f, 0.95f, 6f);
            MD.WaPattern(tb.transform, new Color(0.2f, 0.55f, 0.9f, 0.14f), new Vector2(1920, 84), 0.6f);
            Place(SkyBtn(tb.transform, "◀", back, 70, 56, 26, SkyDeep), new Vector2(0, 0.5f), new Vector2(20, 0), false);
            var ttl = U.Label(tb.transform, title, 36, Ink, TextAnchor.MiddleLeft);
            ttl.font = CardArt.Mincho; ttl.fontStyle = FontStyle.Bold;
            var titlePos = new Vector2(108, 0);
            var trt = ttl.rectTransform; trt.anchorMin = new Vector2(0, 0); trt.anchorMax = new Vector2(1, 1);
            trt.offsetMin = titlePos; trt.offsetMax = Vector2.zero;
            return tr;
        }

        /// <summary>違法の印（黒い地＋赤いリング）</summary>
        public static void MarkIllegal(Component c)
        {
            if (c == null) return;
            var bg = c.GetComponent<Image>();
            if (bg != null) bg.color = new Color(0.07f, 0.05f, 0.07f, 0.97f);
            foreach (var g in c.GetComponentsInChildren<Graphic>(true))
            {
                if (g == bg) continue;
                if (g is Text tx) { tx.color = Color.white; foreach (var o in tx.GetComponents<Outline>()) o.effectColor = new Color(0.45f, 0f, 0.05f, 1f); }
                else
                {
                    if (g.name == "hi" || g.name == "waPattern" || g.name == "lo") g.color = new Color(1, 1, 1, g.name == "hi" ? 0.06f : 0.04f);
                    if (g.name == "waRing") g.color = new Color(1f, 0.15f, 0.15f, 0.6f);
                }
            }
            var ring = U.Panel(c.transform, new Color(1f, 0.05f, 0.05f, 1f), "illegalRing");
            ring.raycastTarget = false; ring.sprite = RingSprite; ring.type = Image.Type.Sliced;
            U.Stretch(ring.rectTransform, -2f, -2f, -2f, -2f); // わずかに大きく
            ring.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            foreach (var o in c.GetComponents<Outline>()) o.effectColor = new Color(1f, 0.05f, 0.05f, 1f); // 既存の縁も警告色へ
        }

        /// <summary>丸角の半透明パネル</summary>
        public static Image GlassPanel(Transform parent, string name)
        {
            var g = U.Panel(parent, PanelCol, name);
            g.sprite = RoundSprite; g.type = Image.Type.Sliced;
            U.Outline(g.gameObject, Edge, 2f);
            MD.WaRound(g.transform, 5f, 0.85f, new Color(0.2f, 0.55f, 0.9f, 0.12f), new Vector2(900f, 900f), -1, 1f);
            MenuDeco.Gloss(g.transform);
            return g;
        }
        /// <summary>
        /// Loads the background JPEG from the streaming folder once and caches it; returns null
        /// when the file is missing.
        /// </summary>
        private static Texture2D LoadBg()
        {
            if (bgTex != null) return bgTex;
            string p = System.IO.Path.Combine(Plat.StreamingDir, "bg", "deck_bg.jpg");
            if (!System.IO.File.Exists(p)) return null;
            bgTex = new Texture2D(2, 2, TextureFormat.RGB24, false);
            ImageConversion.LoadImage(bgTex, System.IO.File.ReadAllBytes(p));
            bgTex.wrapMode = TextureWrapMode.Clamp;
            return bgTex;
        }
        /// <summary>
        /// Normalises text for search: hiragana ぁ..ゖ are moved up 0x60 to the matching katakana,
        /// then letters are lower-cased. "ぶれいかー" becomes "ブレイカー" and "ABC" becomes "abc", so the
        /// search ignores both differences.
        /// </summary>
        private static string Kana(string s)
        {
            var a = (s ?? "").ToCharArray();
            for (int i = 0; i < a.Length; i++) if (a[i] >= 'ぁ' && a[i] <= 'ゖ') a[i] = (char)(a[i] + 0x60);
            return new string(a).ToLowerInvariant();
        }

        /// <summary>プールの絞り込み: 未入手の表示、検索語（名前・種族・文面。かなとカナ、大文字小文字は同じに扱う）と検索ポップアップの条件</summary>
        private bool Pass(CardDef d)
        {
            // Unowned cards pass only while showUnowned is on.
            if (!showUnowned && Owned(d) <= 0) return false;
            if (!string.IsNullOrWhiteSpace(search))
            {
                string q = Kana(search.Trim());
                // The query must appear in the name, the race, or any text line, after both sides
                // are normalised by Kana.
                if (!new[] { d.Name, d.Race }.Concat(d.Text).Any(t => Kana(t).Contains(q))) return false;
            }
            // Each set filter is an OR within itself (any civilisation, any keyword, any race) and
            // an AND with the other filters.
            if (fCiv.Count > 0 && !fCiv.Any(d.HasCiv)) return false;
            if (fType.Count > 0 && !fType.Contains(d.Type)) return false;
            if (fCostMin > 0 && d.Cost < fCostMin || fCostMax > 0 && d.Cost > fCostMax) return false;
            // As soon as either power bound is set, non-creatures are excluded. With fPowMin 3000
            // and fPowMax 0, only creatures with at least 3000 power pass.
            if ((fPowMin > 0 || fPowMax > 0) && (!d.IsCreature || fPowMin > 0 && d.Power < fPowMin || fPowMax > 0 && d.Power > fPowMax)) return false;
            if (fRarity.Count > 0 && !fRarity.Contains(d.Rarity)) return false;
            if (fKw.Count > 0 && !fKw.Any(d.Has)) return false;
            if (fRace.Count > 0 && !fRace.Any(d.HasRace)) return false;
            return true;
        }

        private void UpdateUnownedBtn()
        {
            // Called once before the button exists, so a null label means nothing to update yet.
            if (unownedText == null) return;
            unownedText.text = showUnowned ? "未入手：表示" : "未入手：非表示";
            unownedBtn.color = showUnowned ? new Color(1f, 0.7f, 0.2f) : new Color(0.55f, 0.66f, 0.76f);
        }
        /// <summary>
        /// Spells 0, evolutions 1, all else 2, used as a sort key and tie-breaker.
        /// </summary>
        private static int TypeOrder(CardDef d) => d.Type == CardType.Spell ? 0 : d.Type == CardType.Evolution ? 1 : 2; // アクション→EX→ブレイカー
        /// <summary>
        /// Position of the normalised rarity in CustomCards.Rarities, or -1 when it is not in that
        /// list.
        /// </summary>
        private static int RarOrder(CardDef d) => System.Array.IndexOf(CustomCards.Rarities, CustomCards.FixRarity(d.Rarity));
        /// <summary>
        /// Orders by the chosen key, then by cost, type and id, so equal keys always come out in
        /// the same order. Key 2 gives non-creatures -1, placing them before creatures when
        /// ascending.
        /// </summary>
        private IEnumerable<CardDef> Sorted(IEnumerable<CardDef> all)
        {
            // Key 7 negates the acquisition order, so ascending lists the newest cards first.
            // Owned cards without a recorded order get 0, and unowned ones long.MaxValue so they
            // come last; descending reverses all of it, putting unowned cards first.
            System.Func<CardDef, System.IComparable> key = sortKey switch
            {
                1 => d => d.ColorOrder,
                2 => d => d.IsCreature ? d.Power : -1,
                3 => d => RarOrder(d),
                4 => d => TypeOrder(d),
                5 => d => d.Name,
                6 => d => CardArt.NoKey(d),
                7 => d => { long g = Collection.GotOrder(d.Id); return g > 0 ? -g : (Collection.Real(d.Id) > 0 ? 0L : long.MaxValue); }, // 入手順：新しいものから、未入手は最後
                _ => d => d.Cost,
            };
            return (sortDesc ? all.OrderByDescending(key) : all.OrderBy(key))
                .ThenBy(d => d.Cost)
                .ThenBy(TypeOrder)
                .ThenBy(d => d.Id);
        }
        /// <summary>
        /// Adds a Canvas and a GraphicRaycaster, so the object draws in its own canvas and still
        /// takes clicks.
        /// </summary>
        public static void OwnCanvas(GameObject go) { go.AddComponent<Canvas>(); go.AddComponent<GraphicRaycaster>(); }

        /// <summary>プールの「デッキn」の印だけ直す（プール全体は作り直さない）</summary>
        private void UpdatePoolBadges()
        {
            // Copies per card id in the deck.
            var took = deck.Cards.GroupBy(x => x).ToDictionary(gp => gp.Key, gp => gp.Count());
            // Iterates over a copy of the keys because the loop writes back into poolItems, which
            // would break a live enumeration of the dictionary.
            foreach (var id in poolItems.Keys.ToList())
            {
                var (img, badge, deckCount) = poolItems[id];
                if (img == null) continue;
                int used = took.TryGetValue(id, out var u) ? u : 0;
                if (used <= 0) { if (badge != null) badge.gameObject.SetActive(false); continue; }
                var def = CardDB.Get(id);
                // Orange once the deck holds as many copies as the smaller of Rules.MaxCopies and
                // the owned count, meaning no more can be added; blue otherwise.
                var col = used >= Math.Min(Rules.MaxCopies, Owned(def)) ? new Color(0.95f, 0.55f, 0.1f) : SkyDeep;
                // A card entering the deck for the first time has no badge yet; it is created and
                // stored back so later refreshes only update it.
                if (badge == null) // この回だけ作る
                {
                    badge = Badge(img.transform, $"デッキ{used}", col, new Vector2(1, 1), 70);
                    poolItems[id] = (img, badge, badge.GetComponentInChildren<Text>());
                }
                else { badge.gameObject.SetActive(true); badge.color = col; if (deckCount != null) deckCount.text = $"デッキ{used}"; }
            }
        }

        /// <summary>
        /// False until the first BuildPoolSteps; RefreshBody then switches from a full pool build
        /// to updating the badges only.
        /// </summary>
        private bool poolBuilt;
        private bool deferPool; // 組み立て中はプールを作らない
        /// <summary>
        /// Runs the pool builder to the end in one call.
        /// </summary>
        private void BuildPool()
        {
            var e = BuildPoolSteps(); while (e.MoveNext()) { }
        }
        /// <summary>
        /// Rebuilds the pool from the filtered, sorted cards: a thumbnail per card (gray if
        /// unowned), its badges, a DeckCardUI for clicks and drags, and an entry in poolItems. It
        /// yields after every 5 ms of work, and writes the filter and sort summaries when done.
        /// </summary>
        private IEnumerator BuildPoolSteps()
        {
            var psw = System.Diagnostics.Stopwatch.StartNew(); // 一覧の作成も時刻上限で区切る
            U.Clear(poolContent);
            poolItems.Clear(); poolBuilt = true;
            var list = Sorted(CardDB.All.Values.Where(Pass)).ToList();
            poolCount.text = list.Count + "種";
            foreach (var def in list)
            {
                bool unowned = Owned(def) <= 0;
                var thumb = Thumb(poolContent, def, PW, PH, unowned);
                int used = deck.Cards.Count(x => x == def.Id);
                if (unowned) Badge(thumb.transform, "未入手", new Color(0.3f, 0.3f, 0.32f, 0.92f), new Vector2(1, 0), 70);
                // "×n" appears only for owned cards held in fewer copies than Rules.MaxCopies.
                bool capped = !unowned && Owned(def) < Rules.MaxCopies;
                if (capped) Badge(thumb.transform, $"×{Owned(def)}", new Color(0.12f, 0.3f, 0.5f, 0.9f), new Vector2(1, 0), 44);
                // The illegal badge is moved left of whatever badge shares its corner: 74 px past
                // the 70 px "未入手" badge, or 48 px past the 44 px "×n" badge.
                if (CustomCards.IsIllegal(def)) Badge(thumb.transform, "違法", IllegalCol, new Vector2(1, 0), 50, unowned ? -74 : capped ? -48 : 0);
                Image deckBadge = null;
                if (used > 0) deckBadge = Badge(thumb.transform, $"デッキ{used}", used >= Math.Min(Rules.MaxCopies, Owned(def)) ? new Color(0.95f, 0.55f, 0.1f) : SkyDeep, new Vector2(1, 1), 70);
                // Moved to the last sibling so the NEW badge draws over the card's other children.
                if (newCards.Contains(def.Id)) Badge(thumb.transform, "NEW", new Color(0.95f, 0.2f, 0.35f), new Vector2(0.5f, 1), 56, 3f).transform.SetAsLastSibling();
                poolItems[def.Id] = (thumb, deckBadge, deckBadge != null ? deckBadge.GetComponentInChildren<Text>() : null);
                var ui = thumb.gameObject.AddComponent<DeckCardUI>();
                ui.Def = def; ui.FromDeck = false; ui.Editor = this;
                if (psw.ElapsedMilliseconds > 5) { yield return null; psw.Restart(); }
            }
            filterText.text = FilterSummary();
            sortText.text = "並び：" + SortNames[sortKey] + "（" + SortDirName(sortDesc) + "）";
            // With no filter active the reset button is disabled and drawn at 60% opacity.
            if (resetBtn != null) { bool on = AnyFilter; resetBtn.interactable = on; var cg = resetBtn.GetComponent<CanvasGroup>(); if (cg == null) cg = resetBtn.gameObject.AddComponent<CanvasGroup>(); cg.alpha = on ? 1f : 0.6f; }
        }
        /// <summary>
        /// True when any search text or filter is set; the sort order does not count.
        /// </summary>
        private bool AnyFilter =>
            !string.IsNullOrEmpty(search)
            || fCiv.Count > 0 || fType.Count > 0 || fRarity.Count > 0 || fRace.Count > 0 || fKw.Count > 0
            || fCostMin > 0 || fCostMax > 0 || fPowMin > 0 || fPowMax > 0;
        private void ResetSearch()
        {
            fCiv.Clear(); fType.Clear(); fRarity.Clear(); fRace.Clear(); fKw.Clear();
            fCostMin = fCostMax = fPowMin = fPowMax = 0;
            search = "";
            // SetTextWithoutNotify avoids the field's change handler, which would rebuild the pool
            // a second time.
            if (searchField != null) searchField.SetTextWithoutNotify("");
            ClosePopup();
            BuildPool();
            msgText.text = "検索の条件を消しました";
        }

        private InputField searchField; private Button resetBtn;
        /// <summary>テスト用：条件をかける／消す</summary>
        public void TestFilterAndReset(bool reset) { if (reset) { ResetSearch(); return; } fCiv.Add(Civ.Fire); fCostMin = 3; search = "の"; if (searchField != null) searchField.SetTextWithoutNotify("の"); BuildPool(); }
        public string TestFilterSummary => filterText != null ? filterText.text : "";
        /// <summary>プールに出ているカード数</summary>
        public int TestPoolCount => poolContent != null ? poolContent.childCount : 0;
        /// <summary>検索の条件を書き出す</summary>
        private string FilterSummary()
        {
            var parts = new List<string>();
            if (fCiv.Count > 0) parts.Add(string.Join("", fCiv.Select(Names.Civ)));
            if (fType.Count > 0) parts.Add(string.Join("・", fType.Select(TypeName)));
            if (fCostMin > 0 || fCostMax > 0) parts.Add("コスト" + (fCostMin > 0 ? fCostMin.ToString() : "") + "〜" + (fCostMax > 0 ? fCostMax.ToString() : ""));
            if (fPowMin > 0 || fPowMax > 0) parts.Add("パワー" + (fPowMin > 0 ? fPowMin.ToString() : "") + "〜" + (fPowMax > 0 ? fPowMax.ToString() : ""));
            if (fRarity.Count > 0) parts.Add(string.Join("・", fRarity));
            if (fRace.Count > 0) parts.Add(string.Join("・", fRace));
            if (fKw.Count > 0) parts.Add(string.Join("・", fKw));
            return parts.Count == 0 ? "検索：すべてのカード" : "検索：" + string.Join("／", parts);
        }
        private static string TypeName(CardType t) => t == CardType.Evolution ? "EXブレイカー" : t == CardType.Creature ? "ブレイカー" : "アクション";
        /// <summary>
        /// Creates a thumbnail. When the art is ready it is filled at once; otherwise it shows the
        /// card back and is queued, in pendingFirst when `first`. The gray material is set before
        /// queuing because the loaders read it to decide whether to apply foil.
        /// </summary>
        private RawImage Thumb(RectTransform parent, CardDef def, float w, float h, bool gray = false, bool first = false)
        {
            var raw = U.Rect("card", parent).gameObject.AddComponent<RawImage>();
            raw.rectTransform.sizeDelta = new Vector2(w, h);
            var wantGray = gray;
            if (wantGray) raw.material = GrayMat;
            if (Assets3D.ThumbReady(def.Id)) { raw.texture = Assets3D.CardThumb(def); raw.material = wantGray ? GrayMat : (Material)Assets3D.FoilUILite(def); }
            else { raw.texture = Assets3D.Back; (first ? pendingFirst : pending).Enqueue((raw, def)); } // 絵はあとで差し込む
            return raw;
        }
        /// <summary>
        /// 30 px high badge pinned to a corner of the card, with pivot and anchor on that corner, 3
        /// px in from its edges; `dx` moves it sideways so two badges can share a corner.
        /// </summary>
        private Image Badge(Transform card, string text, Color col, Vector2? corner = null, float w = 44, float dx = 0)
        {
            var anchor = corner ?? new Vector2(1, 0);
            var img = U.Panel(card, col, "badge");
            img.raycastTarget = false;
            var r = img.rectTransform; r.anchorMin = r.anchorMax = anchor; r.pivot = anchor;
            r.sizeDelta = new Vector2(w, 30); r.anchoredPosition = new Vector2(-3 + dx, anchor.y > 0.5f ? -3 : 3);
            U.Outline(img.gameObject, Color.white, 1.5f);
            var t = U.FillLabel(img.transform, text, 18, Color.white, TextAnchor.MiddleCenter, 1f, false);
            t.font = FontDB;
            return img;
        }

        private void FixMaster()
        {
            // The master stays only while it is set, still in the deck and a creature; otherwise
            // DeckList.PickMaster chooses again, which may yield 0.
            if (deck.Master != 0 && deck.Cards.Contains(deck.Master) && CardDB.All.TryGetValue(deck.Master, out var d) && d.IsCreature) return;
            deck.Master = DeckList.PickMaster(deck.Cards, 0);
        }

        /// <summary>
        /// Deck grid columns and starting cell size, and pool cell size. PW also sets the sort
        /// button's width.
        /// </summary>
        private const int DeckCols = 8;
        private const float DW = 80f, DH = 112f;
        private UnityEngine.UI.GridLayoutGroup deckGrid;
        private const float PW = 116f, PH = 162f;

        private RawImage civRing;
        private Texture2D civRingTex;
        private Text civSummary;
        /// <summary>色の枚数バー（円グラフ＋色ごとのチップ）</summary>
        private void BuildCivBar(Transform parent)
        {
            var bar = U.Panel(parent, new Color(1f, 1f, 1f, 0.72f), "civbar");
            bar.raycastTarget = false;
            var br = bar.rectTransform; // 横幅いっぱい
            br.anchorMin = new Vector2(0, 0); br.anchorMax = new Vector2(1, 0); br.pivot = new Vector2(0.5f, 0);
            br.offsetMin = new Vector2(10, 8); br.offsetMax = new Vector2(-10, 70);
            U.Outline(bar.gameObject, Edge, 1.5f);
            bar.gameObject.AddComponent<RectMask2D>(); // 帯のふちでクリップする
            OwnCanvas(bar.gameObject);
            var tint = MD.Raw(bar.transform, MD.HGrad, new Color(Sky.r, Sky.g, Sky.b, 0.3f), "tint");
            U.Stretch(tint.rectTransform, 0f, 0f, 0f, 0f); tint.raycastTarget = false;
            // 右端の陰陽玉の透かし
            var wmr = U.Rect("watermark", bar.transform);
            wmr.anchorMin = new Vector2(1, 0.5f); wmr.anchorMax = new Vector2(1, 0.5f);
            wmr.sizeDelta = new Vector2(120, 120); wmr.anchoredPosition = new Vector2(-40, 0);
            var watermark = wmr.gameObject.AddComponent<RawImage>();
            watermark.texture = Assets3D.YinYang;
            watermark.color = new Color(1f, 1f, 1f, 0.13f); watermark.raycastTarget = false;
            wmr.gameObject.AddComponent<OrbSpin>().Speed = 6f;
            // 円グラフ（大）
            var pRect = U.Rect("ring", bar.transform);
            pRect.anchorMin = new Vector2(0, 0.5f); pRect.anchorMax = new Vector2(0, 0.5f);
            pRect.sizeDelta = new Vector2(56, 56); pRect.anchoredPosition = new Vector2(34, 0);
            civRing = pRect.gameObject.AddComponent<RawImage>();
            civRing.raycastTarget = false;
            pRect.gameObject.AddComponent<OrbSpin>().Speed = 18f;
            civSummary = Lbl(bar.transform, "", 17, Ink, TextAnchor.MiddleLeft, true);
            var sr = civSummary.rectTransform;
            sr.anchorMin = sr.anchorMax = new Vector2(0, 0.5f); sr.pivot = new Vector2(0, 0.5f);
            sr.sizeDelta = new Vector2(100, 56); sr.anchoredPosition = new Vector2(68, 0);
            civSummary.lineSpacing = 0.9f;
            // 色ごとのチップ：陰陽玉（回転）＋色名＋枚数
            for (int i = 0; i < CivOrder.Length; i++)
            {
                var c = CivOrder[i];
                var chip = U.Panel(bar.transform, new Color(1f, 1f, 1f, 0.5f), "chip_" + c.ToString());
                chip.raycastTarget = false;
                var cr = chip.rectTransform;
                cr.anchorMin = cr.anchorMax = new Vector2(0, 0.5f); cr.pivot = new Vector2(0, 0.5f);
                cr.sizeDelta = new Vector2(92, 46); cr.anchoredPosition = new Vector2(172 + i * 98, 0);
                U.Outline(chip.gameObject, Color.Lerp(Assets3D.ColorOf(c), Color.white, 0.2f), 1.5f);
                // 陰陽玉はチップの左端に据えて回る
                var orbRect = U.Rect("orb", chip.transform);
                orbRect.anchorMin = new Vector2(0, 0.5f); orbRect.anchorMax = new Vector2(0, 0.5f);
                orbRect.sizeDelta = new Vector2(38, 38);
                orbRect.anchoredPosition = new Vector2(24, 0);
                var orb = orbRect.gameObject.AddComponent<RawImage>();
                orb.texture = Assets3D.YinYangOf(c);
                orb.raycastTarget = false;
                var spin = orbRect.gameObject.AddComponent<OrbSpin>();
                spin.Speed = 30f;
                var val = Lbl(chip.transform, "", 20, Ink, TextAnchor.MiddleLeft, true);
                var vr = val.rectTransform;
                vr.anchorMin = new Vector2(0, 0); vr.anchorMax = new Vector2(1, 1);
                vr.offsetMin = new Vector2(46, 0); vr.offsetMax = new Vector2(-2, 0);
                civChips[c] = (orb, val, chip, spin);
            }
        }

        private void RefreshCivBar()
        {
            // Nothing to update before BuildCivBar has run.
            if (civRing == null) return;
            var cnt = new Dictionary<Civ, int>();
            foreach (var c in CivOrder) cnt[c] = 0;
            // A card with several civilisations counts once for each, so the totals can exceed the
            // number of cards.
            foreach (var id in deck.Cards)
                foreach (var c in CardDB.Get(id).Civs) cnt[c]++;
            // Colours actually in the deck, most cards first; ties keep CivOrder's order.
            var used = CivOrder.Where(c => cnt[c] > 0).OrderByDescending(c => cnt[c]).ToList();
            foreach (var c in CivOrder)
            {
                var (orb, val, _, spin) = civChips[c];
                bool u = cnt[c] > 0;
                orb.color = u ? Color.white : new Color(1, 1, 1, 0.22f);
                spin.enabled = u;
                // A stopped orb is reset upright so it does not freeze at an angle.
                if (!u) orb.rectTransform.localRotation = Quaternion.identity; // 枚数0の玉は回さない
                var oc = Assets3D.ColorOf(c);
                civChips[c].bg.color = u ? new Color(Mathf.Lerp(oc.r, 1f, 0.75f), Mathf.Lerp(oc.g, 1f, 0.75f), Mathf.Lerp(oc.b, 1f, 0.75f), 0.85f) : new Color(1f, 1f, 1f, 0.25f);
                val.text = "<size=14>" + Names.Civ(c) + "</size>" + (u ? cnt[c].ToString() : "-");
                val.color = u ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.3f);
            }
            // Lists the colours by name when there are one or two, otherwise only the count.
            civSummary.text = used.Count == 0 ? "デッキの色\n<size=14>なし</size>"
                            : used.Count <= 2 ? $"デッキの色\n<size=15>{string.Join("", used.Select(Names.Civ))}\u3000{used.Count}色</size>"
                            : $"デッキの色\n<size=15>{used.Count}色</size>";
            // Each refresh makes a new ring texture, so the previous one is destroyed first.
            if (civRingTex != null) Destroy(civRingTex);
            civRingTex = MakeCivRing(used.Select(c => (c, cnt[c])).ToList());
            civRing.texture = civRingTex;
        }

        /// <summary>
        /// Draws a 128 px badge: an outer ring split by card count per colour, a dark border, and
        /// inside a two-colour yin-yang of the two largest colours with a highlight. With no parts,
        /// the ring is gray and the inside uses fixed gray and cream.
        /// </summary>
        private static Texture2D MakeCivRing(List<(Civ c, int n)> parts)
        {
            int S = 128;
            var t = new Texture2D(S, S, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            float outer = S / 2f - 1;
            // Sum of all counts; the ring's angle scale is at least 1, so an empty list still
            // works.
            float total = parts.Sum(p => p.n);
            // 闇は紫、光は淡い黄、ほかは色どおり
            Color OC(Civ z) => z == Civ.Darkness ? new Color(0.5f, 0.22f, 0.75f) : z == Civ.Light ? new Color(1f, 0.82f, 0.3f) : Assets3D.ColorOf(z);
            Color cA = parts.Count > 0 ? OC(parts[0].c) : new Color(0.75f, 0.8f, 0.85f);
            Color cB = parts.Count > 1 ? OC(parts[1].c) : new Color(1f, 0.99f, 0.96f);
            Color border = new Color(0.12f, 0.1f, 0.16f);
            var px = new Color[S * S];
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float a = x + 0.5f - S / 2f, b = y + 0.5f - S / 2f;
                float r = Mathf.Sqrt(a * a + b * b);
                if (r > outer + 0.5f) { px[y * S + x] = new Color(0, 0, 0, 0); continue; }
                Color col;
                float rOut = outer * 0.66f, rOutBorder = outer * 0.74f;
                // Outside 0.74 of the radius is the pie ring, between 0.66 and 0.74 a dark border
                // band, inside that the yin-yang.
                if (r > rOutBorder)
                {
                    // 外リング：色ごとの枚数の割合
                    float ang = Mathf.Repeat(Mathf.Atan2(a, b) / (2 * Mathf.PI), 1f) * Mathf.Max(1, total);
                    col = new Color(0.82f, 0.86f, 0.9f);
                    float s = 0;
                    foreach (var (c, n) in parts)
                    {
                        s += n;
                        if (ang <= s) { col = OC(c); break; }
                    }
                    float t2 = (r - rOutBorder) / (outer - rOutBorder);
                    col = Color.Lerp(col, Color.white, Mathf.Clamp01(1f - Mathf.Abs(t2 - 0.35f) * 2.2f) * 0.3f); // 帯の中ほどを少しだけ明るく
                    // Dark lines along both edges of the ring.
                    if (r > outer - 2.5f || r < rOutBorder + 2f) col = border;
                }
                else if (r > rOut)
                {
                    col = border;
                }
                else
                {
                    // 内側：上位2色の陰陽玉
                    col = a > 0 ? cA : cB;
                    float rBase = rOut, bulb = rOut / 2f;
                    float dTop = Mathf.Sqrt(a * a + (b - rBase / 2f) * (b - rBase / 2f));
                    float dBot = Mathf.Sqrt(a * a + (b + rBase / 2f) * (b + rBase / 2f));
                    if (dTop < bulb) col = cB;
                    if (dBot < bulb) col = cA;
                    if (dTop < rBase / 7) col = cA;
                    if (dBot < rBase / 7) col = cB;
                    // 球状のハイライト
                    float hl = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(a, b), new Vector2(-rBase * 0.35f, rBase * 0.4f)) / (rBase * 0.4f));
                    col = new Color(Mathf.Min(1f, col.r + hl * 0.4f), Mathf.Min(1f, col.g + hl * 0.4f), Mathf.Min(1f, col.b + hl * 0.4f));
                }
                // Soft outer edge: alpha falls from 1 to 0 across the last pixel of the radius.
                col.a = Mathf.Clamp01(outer - r + 0.5f);
                px[y * S + x] = col;
            }
            // The texture was created with mipmaps, so Apply(true) fills them.
            t.SetPixels(px); t.Apply(true);
            return t;
        }

        // ---------------- 更新 ----------------
        private void Refresh()
        {
            // Times each refresh into DiagRefreshMs.
            var swr = System.Diagnostics.Stopwatch.StartNew(); RefreshBody();
            DiagRefreshMs = swr.Elapsed.TotalMilliseconds;
        }
        /// <summary>⑰ 直近の Refresh にかかったms</summary>
        public static double DiagRefreshMs;
        /// <summary>
        /// Rebuilds the deck grid from scratch, puts the master in its own cell first, updates the
        /// pool (full build the first time, badges after), then the header counts, the colour bar
        /// and the validation message.
        /// </summary>
        private void RefreshBody()
        {
            if (!poolBuilt) { if (!deferPool) BuildPool(); } else UpdatePoolBadges();
            U.Clear(deckContent);
            FixMaster();
            var main = deck.Cards.ToList();
            // Removes only one copy of the master. A deck with three copies of it shows the master
            // cell plus two more in the grid.
            if (deck.Master != 0) main.Remove(deck.Master);
            // マスターはカードの並びの外に出す
            var cards = main.OrderBy(id => TypeOrder(CardDB.Get(id))).ThenBy(id => CardDB.Get(id).Cost).ThenBy(id => id).ToList();
            MasterCell = null;
            if (deck.Master != 0) // マスター：左上
            {
                var def = CardDB.Get(deck.Master);
                var hc = U.Rect("masterCell", deckContent);
                MasterCell = hc;
                var glow = MD.Raw(hc, MD.Radial, new Color(1f, 0.85f, 0.3f, 0.9f), "glow"); // 金の光を外へ淡く広げる
                glow.rectTransform.anchorMin = Vector2.zero; glow.rectTransform.anchorMax = Vector2.one;
                glow.rectTransform.offsetMin = new Vector2(-18, -18); glow.rectTransform.offsetMax = new Vector2(18, 18);
                glow.gameObject.AddComponent<MDMasterGlow>(); // ゆっくり息づく
                var th = Thumb(hc, def, DW, DH, false, true);
                U.Stretch(th.rectTransform, 0, 0, 0, 0);
                U.Outline(th.gameObject, Gold, 3f);
                var top = U.Panel(th.transform, Gold, "master");
                top.raycastTarget = false;
                var tr = top.rectTransform; tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1);
                tr.pivot = new Vector2(0.5f, 1); tr.sizeDelta = new Vector2(8, 20); tr.anchoredPosition = new Vector2(0, 6);
                U.Outline(top.gameObject, new Color(0.45f, 0.25f, 0f), 1.5f);
                var t = U.FillLabel(top.transform, "MASTER", 14, new Color(0.35f, 0.18f, 0f), TextAnchor.MiddleCenter, 0f, true);
                t.font = FontDB;
                var ui = th.gameObject.AddComponent<DeckCardUI>();
                ui.Def = def; ui.FromDeck = true; ui.Editor = this;
            }
            foreach (var id in cards)
            {
                var def = CardDB.Get(id);
                var thumb = Thumb(deckContent, def, DW, DH, false, true);
                if (CustomCards.IsIllegal(def)) Badge(thumb.transform, "違法", IllegalCol, new Vector2(1, 0), 50);
                var ui = thumb.gameObject.AddComponent<DeckCardUI>();
                ui.Def = def; ui.FromDeck = true; ui.Editor = this;
            }
            int cr = deck.Cards.Count(id => CardDB.Get(id).Type == CardType.Creature);
            int ev = deck.Cards.Count(id => CardDB.Get(id).Type == CardType.Evolution);
            int sp = deck.Cards.Count(id => CardDB.Get(id).Type == CardType.Spell);
            // Counts cards that have the "食らいボム" keyword.
            int boms = deck.Cards.Count(id => CardDB.Get(id).Has("食らいボム"));
            // The count is blue when it equals Rules.DeckSize exactly and orange when it is short
            // or over.
            string cnt = deck.Cards.Count == Rules.DeckSize ? $"<color=#0a64b4>{deck.Cards.Count}</color>" : $"<color=#d0601a>{deck.Cards.Count}</color>";
            string masterTxt = deck.Master != 0 ? "<color=#a06000>★マスター：" + CardDB.Get(deck.Master).Name + "</color>" : "<color=#6a86a0>マスター：ブレイカーを入れると決まります</color>";
            if (deck.HasIllegal) masterTxt += "　<color=#c0302a><b>⚠ 違法カードが入っています（違法デッキ：獲得賞金が" + GameRules.RateText(GameRules.IllegalPrizeRate) + "）</b></color>";
            deckHead.text = $"メインデッキ <size=30>{cnt}</size>/{Rules.DeckSize}　<size=16>ブレイカー{cr}・EX{ev}・アクション{sp}・食らいボム{boms}</size>\n<size=17>{masterTxt}</size>";
            RefreshCivBar();

            string deckWarn = deck.Validate();
            // A validation warning is shown only when nothing else, or an earlier warning, is on the
            // message line, so it never overwrites a fresher message from Add, Save or a button.
            if (deckWarn != null && (string.IsNullOrEmpty(msgText.text) || msgText.text.StartsWith("デッキは"))) msgText.text = deckWarn;
            // Once the deck is valid again, a leftover validation warning is cleared; other
            // messages stay.
            if (deckWarn == null && msgText.text.StartsWith("デッキは")) msgText.text = "";
        }

        /// <summary>詳細表示：カードの絵と本文・種族を並べる</summary>
        public void ShowDetail(CardDef d)
        {
            if (d == null || d == shown) return;
            shown = d; U.Clear(detailCard);
            var img = U.Rect("img", detailCard).gameObject.AddComponent<RawImage>();
            U.Stretch(img.rectTransform, 0, 0, 0, 0); img.raycastTarget = false;
            if (Assets3D.FaceCached(d.Id) && Assets3D.FoilReady(d, false))
            {
                img.texture = Assets3D.CardFace(d);
                img.material = Assets3D.FoilUI(d);
            }
            else
            {
                if (Assets3D.ThumbReady(d.Id)) { img.texture = Assets3D.CardThumb(d); img.material = Assets3D.FoilReady(d, true) ? (Material)Assets3D.FoilUILite(d) : null; }
                detailWant = d; detailImg = img;
                if (detailJob == null) detailJob = StartCoroutine(DetailUpgrade()); // 高精細の絵はあとで差し替える
            }
            nameText.text = (d.Id == deck.Master ? "<color=#b07000>★</color> " : "") + d.Name;
            infoText.text = $"{Names.CivOf(d)}色　コスト{d.Cost}\n{Names.Type(d.Type)}{(!string.IsNullOrEmpty(d.Race) ? "：" + d.Race : "")}" + (d.Id == deck.Master ? "\n<color=#a06000>このデッキのマスター</color>" : "") + (CustomCards.IsIllegal(d) ? "\n<color=#c0302a><b>違法カード</b></color>" : "");
            powerRow.gameObject.SetActive(d.IsCreature);
            if (d.IsCreature) powerText.text = d.PowerString;
            detailText.text = BodyText(d);
            SetFlavor(flavorText, d);
        }
        /// <summary>詳細に出ている絵の横幅（計測用）</summary>
        public int DetailTexWidth
        {
            get
            {
                // Width of the texture in the detail pane, or 0 when there is none.
                var img = detailCard != null ? detailCard.GetComponentInChildren<RawImage>() : null;
                return img != null && img.texture != null ? img.texture.width : 0;
            }
        }

        // ⑰ 詳細の高精細の絵は、準備ができてから差し替える
        private Coroutine detailJob;
        private CardDef detailWant; private RawImage detailImg;
        /// <summary>
        /// Waits for loading to end, then prepares each requested card in turn. It replaces the
        /// image only if the pane still shows that card and the image still exists, so a card
        /// hovered past during preparation is not put up over a newer one.
        /// </summary>
        private IEnumerator DetailUpgrade()
        {
            while (Loading) yield return null; // ロードが終わってから
            while (detailWant != null)
            {
                var d = detailWant; detailWant = null;
                if (!Assets3D.FaceCached(d.Id) || !Assets3D.FoilReady(d, false)) yield return Assets3D.PrepareStaged(d, false);
                if (detailImg != null && shown == d)
                {
                    detailImg.texture = Assets3D.CardFace(d);
                    detailImg.material = Assets3D.FoilUI(d);
                }
            }
            detailJob = null;
        }
        /// <summary>
        /// Adds one copy after three checks in order: the copy limit, ownership, and copies owned.
        /// With one copy owned and one already in the deck, the third check rejects it with a
        /// message and the cancel sound.
        /// </summary>
        public void Add(CardDef def)
        {
            if (deck.Cards.Count(x => x == def.Id) >= Rules.MaxCopies) { msgText.text = $"同じカードは{Rules.MaxCopies}枚までです"; SFX.Play("cancel", 0.6f, 1f); return; }
            if (Owned(def) <= 0) { msgText.text = "まだ持っていないカードです（デッキには入れられません）"; SFX.Play("cancel", 0.6f, 1f); return; }
            if (deck.Cards.Count(x => x == def.Id) >= Owned(def)) { msgText.text = $"このカードは{Owned(def)}枚しか持っていません"; SFX.Play("cancel", 0.6f, 1f); return; }
            deck.Cards.Add(def.Id); dirty = true; msgText.text = "";
            SFX.Play("deck_plus", 0.8f, 1f);
            Refresh();
        }
        public void Remove(CardDef def)
        {
            // Removes one copy; a card not in the deck does nothing.
            if (!deck.Cards.Remove(def.Id)) return;
            // The master is cleared only when its last copy leaves.
            if (deck.Master == def.Id && !deck.Cards.Contains(def.Id)) deck.Master = 0; // 最後の1枚になったら解除
            dirty = true; SFX.Play("deck_minus", 0.8f, 1f); Refresh();
        }

        public void SetMaster(CardDef def)
        {
            // Only creatures already in the deck can become master.
            if (!def.IsCreature) { msgText.text = "マスターにできるのはブレイカーだけです"; SFX.Play("cancel", 0.6f, 1f); return; }
            if (!deck.Cards.Contains(def.Id)) return;
            deck.Master = def.Id; dirty = true;
            msgText.text = "「" + def.Name + "」をマスターにしました";
            SFX.Play("decide", 0.9f, 1f);
            // Clearing `shown` forces ShowDetail to redraw the card, now with the master star.
            shown = null; ShowDetail(def);
            Refresh();
        }

        /// <summary>ドロップ受け口（プール枠・デッキ枠）から呼ばれる</summary>
        public void Dropped(CardDef def, bool fromDeck, Vector2 screen)
        {
            // A card dragged from the pool onto the deck panel is added, and one dragged from the
            // deck to anywhere outside it is removed; any other drop does nothing.
            bool inDeck = RectTransformUtility.RectangleContainsScreenPoint(deckPanel, screen);
            if (!fromDeck && inDeck) Add(def);
            else if (fromDeck && !inDeck) Remove(def);
        }
        /// <summary>
        /// Parent for dragged cards; UpdateBody removes any leftover child named "drag" under this
        /// same root once the mouse is released.
        /// </summary>
        public RectTransform DragLayer => root;

        /// <summary>本文を出す（キーワードは先頭の語で判別する）</summary>
        public static string BodyText(CardDef def)
        {
            var sb = new StringBuilder();
            foreach (var line in def.Text)
            {
                var k = CardArt.KindOf(def, line);
                if (k == CardArt.LineKind.Flavor) continue; // 説明文は下の欄で出す
                string tag = k == CardArt.LineKind.Static ? "【永】" : k == CardArt.LineKind.Auto ? "【自】" : "";
                // A line counts as a keyword line when it starts with a keyword's part before any
                // '+'.
                bool isKw = def.Keywords.Any(k2 => line.StartsWith(k2.Split('+')[0]));
                // Keeps only what KeywordLine adds after the original line, which means its result
                // has to begin with the line and be at least as long.
                string extra = CustomCards.KeywordLine(line).Substring(line.Length);
                if (!isKw) foreach (var an in CustomCards.ActionNotes) if (line.Contains(an.Item1)) extra += an.Item2;
                var icon = isKw && CardArt.KeywordIcon(line) != null ? "　" : ""; // アイコンの分をあける
                sb.AppendLine(isKw ? icon + "<color=#c03000>" + line + "</color>" + (extra.Length > 0 ? "<size=15>" + extra + "</size>" : "") : tag + line + (extra.Length > 0 ? "<size=15>" + extra + "</size>" : ""));
            }
            return sb.ToString().TrimEnd('\n', '\r');
        }
        /// <summary>説明文（斜体の行）だけを取り出す</summary>
        public static string FlavorText(CardDef def) => string.Join("\n", def.Text.Where(l => l.StartsWith("<i>")).Select(l => l.Replace("<i>", "").Replace("</i>", "")));
        /// <summary>
        /// Flavour label in Mincho that grows to fit its text; it starts hidden.
        /// </summary>
        public static UnityEngine.UI.Text MakeFlavor(Transform parent)
        {
            var f = U.Label(parent, "", 17, InkSub, TextAnchor.UpperLeft, false);
            f.font = CardArt.Mincho; f.verticalOverflow = VerticalWrapMode.Overflow;
            f.gameObject.AddComponent<UnityEngine.UI.ContentSizeFitter>().verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.PreferredSize;
            f.gameObject.SetActive(false); return f;
        }
        public static void SetFlavor(UnityEngine.UI.Text t, CardDef def)
        {
            // A null card or a card without flavour hides the label; otherwise the text starts
            // with a blank line to separate it from the body.
            string f = def != null ? FlavorText(def) : "";
            t.gameObject.SetActive(f.Length > 0);
            t.text = f.Length > 0 ? "\n" + f : "";
        }
        public static int Owned(CardDef def)
        {
            // Cards marked by TestUnowned count as unowned here, regardless of the collection.
            if (testUnowned.Contains(def.Id)) return 0;
            return Collection.Owned(def);
        }

        /// <summary>「未入手：表示↔非表示」のテスト用（6枚を未入手に見せる）</summary>
        public void TestUnowned(bool on)
        {
            ClosePopup();
            testUnowned.Clear();
            // Takes the first six cards in the current sort order.
            if (on) foreach (var d in Sorted(CardDB.All.Values).Take(6)) testUnowned.Add(d.Id);
            showUnowned = on; UpdateUnownedBtn(); BuildPool();
            if (!on) testUnowned.Clear();
        }

        private void LateUpdate()
        {
            // Does nothing until the layout exists.
            if (detailCard == null || nameFrame == null || detailScroll == null) return;
            // 名前の枠と本文は、カードの絵の高さに合わせて下へずらす
            float h = detailCard.rect.height;
            // With a card 300 px high, the name frame sits at -314, and the text area's top edge
            // at -(6 + 300 + 8 + 50 + 8) = -372, just below the 50 px name frame.
            nameFrame.anchoredPosition = new Vector2(0, -6 - h - 8);
            detailScroll.offsetMax = new Vector2(-6, -(6 + h + 8 + 50 + 8));
        }

        // ---------------- 剣のアイコン（パワー） ----------------
        private static Texture2D swordTex;
        public static Texture2D SwordIcon => swordTex ? swordTex : (swordTex = MakeSword());
        /// <summary>
        /// Draws a 96 px round blue badge with a darker rim (beyond 0.86 of the radius) and a white
        /// sword. Coordinates run from -1 to 1 and are turned 45 degrees, so the sword runs
        /// diagonally. The edge alpha drops over about one pixel.
        /// </summary>
        private static Texture2D MakeSword()
        {
            int S = 96;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
            var fill = new Color(0.1f, 0.42f, 0.75f);
            var blade = Color.white;
            var rim = new Color(0.04f, 0.18f, 0.32f);
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                var p = new Vector2((x + 0.5f) / S * 2f - 1f, (y + 0.5f) / S * 2f - 1f);
                float r = p.magnitude;
                float alpha = Mathf.Clamp01((1f - r) * S * 0.5f);
                const float k = 0.7071f; // 45度回した座標で剣を描く
                var q = new Vector2(p.x * k + p.y * k, -p.x * k + p.y * k);
                // The blade narrows over its last 0.2: at q.y = 0.62 the factor is (0.72 - 0.62) /
                // 0.2 = 0.5, so the half-width is 0.065 instead of 0.13.
                float bladeM = q.y > -0.18f && q.y < 0.62f && Mathf.Abs(q.x) < 0.13f * Mathf.Clamp01((0.72f - q.y) / 0.2f) ? 1f : 0f;
                float guard = Mathf.Abs(q.y + 0.24f) < 0.065f && Mathf.Abs(q.x) < 0.34f ? 1f : 0f;
                float grip = q.y < -0.24f && q.y > -0.52f && Mathf.Abs(q.x) < 0.07f ? 1f : 0f;
                float pommel = Vector2.Distance(q, new Vector2(0f, -0.58f)) < 0.1f ? 1f : 0f;
                float m = Mathf.Max(Mathf.Max(bladeM, guard), Mathf.Max(grip, pommel));
                var col = r > 0.86f ? rim : fill;
                col = Color.Lerp(col, blade, m);
                col.a = alpha;
                tex.SetPixel(x, y, col);
            }
            tex.Apply();
            return tex;
        }

        // ---------------- ポップアップ ----------------
        private RectTransform Popup(string title, float w, float h, out RectTransform body)
        {
            U.Clear(overlayRoot);
            var ov = U.Panel(overlayRoot, new Color(0.05f, 0.2f, 0.35f, 0.45f), "ov");
            U.Stretch(ov.rectTransform, 0f, 0f, 0f, 0f);
            var box = U.Panel(ov.transform, new Color(0.93f, 0.98f, 1f, 0.97f), "box");
            box.rectTransform.anchorMin = box.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            box.rectTransform.sizeDelta = new Vector2(w, h);
            U.Outline(box.gameObject, Edge, 3f);
            var head = MD.Raw(box.transform, MD.HGrad, new Color(Sky.r, Sky.g, Sky.b, 0.85f), "head");
            head.rectTransform.anchorMin = new Vector2(0, 1); head.rectTransform.anchorMax = new Vector2(1, 1);
            head.rectTransform.pivot = new Vector2(0.5f, 1); head.rectTransform.sizeDelta = new Vector2(0, 64);
            var ttl = Lbl(box.transform, title, 28, Ink, TextAnchor.MiddleLeft, true);
            ttl.rectTransform.anchorMin = new Vector2(0, 1); ttl.rectTransform.anchorMax = new Vector2(1, 1);
            ttl.rectTransform.pivot = new Vector2(0.5f, 1); ttl.rectTransform.sizeDelta = new Vector2(-40, 64);
            ttl.rectTransform.anchoredPosition = Vector2.zero;
            var sc = U.Scroll(box.transform, true, out body, new Color(0, 0, 0, 0)).GetComponent<RectTransform>();
            sc.anchorMin = Vector2.zero; sc.anchorMax = Vector2.one;
            sc.offsetMin = new Vector2(16, 84); sc.offsetMax = new Vector2(-16, -70);
            var vl = U.VL(body.gameObject, 8f, 4, TextAnchor.UpperLeft, true);
            vl.childForceExpandHeight = false; vl.childControlHeight = false;
            var bottom = U.Rect("bottom", box.transform); // 下のボタン列
            bottom.anchorMin = new Vector2(0, 0); bottom.anchorMax = new Vector2(1, 0);
            bottom.pivot = new Vector2(0.5f, 0); bottom.sizeDelta = new Vector2(0, 80);
            bottom.anchoredPosition = Vector2.zero;
            U.HL(bottom.gameObject, 14f, 10, TextAnchor.MiddleCenter);
            return bottom;
        }
        /// <summary>
        /// Closes whichever popup is open.
        /// </summary>
        private void ClosePopup() => U.Clear(overlayRoot);

        // ---------------- テスト用 ----------------
        public void TestSearch()
        {
            // Test hook: sets fire, cost 3 or more and power 3000 or more, then opens the search
            // popup and rebuilds the pool.
            fCiv.Add(Civ.Fire); fCostMin = 3; fPowMin = 3000;
            ShowSearch(); BuildPool();
        }
        public void TestMaster() { ClosePopup(); ShowMasterPick(); }
        public void TestSortGot() { sortKey = SortGot; sortDesc = false; BuildPool(); }
        public void TestSort() { sortKey = 2; sortDesc = true; ShowSort(); BuildPool(); }
        public List<CardDef> TestColorSorted()
        {
            sortKey = 1; sortDesc = false;
            ClosePopup(); BuildPool();
            return Sorted(CardDB.All.Values.Where(Pass)).ToList();
        }

        /// <summary>
        /// Popup row with a 130 px bold label on the left; callers add controls after it.
        /// </summary>
        private RectTransform Row(RectTransform body, string label, float h = 50f)
        {
            var r = U.Rect("row", body);
            U.LE(r.gameObject, -1, h);
            r.sizeDelta = new Vector2(0, h);
            U.HL(r.gameObject, 6f, 2, TextAnchor.MiddleLeft);
            U.LE(Lbl(r, label, 19, Ink, TextAnchor.MiddleLeft, true).gameObject, 130f, h);
            return r;
        }
        /// <summary>
        /// Toggle button for popups: clicking runs `toggle` and then `re`, which redraws the whole
        /// popup so the chip shows its new state. Selected chips are orange with a brown outline;
        /// the others get dark text and no shadow.
        /// </summary>
        private void Chip(RectTransform parent, string label, bool on, Action toggle, Action re, float w, Color? col = null)
        {
            var bg = on ? new Color(1f, 0.7f, 0.2f) : (col ?? new Color(0.62f, 0.84f, 0.95f));
            var b = Btn(parent, label, () => { toggle(); re(); }, w, 44, 17, bg);
            if (on) U.Outline(b.gameObject, new Color(0.6f, 0.3f, 0f), 2.5f);
            else
            {
                var dark = b.GetComponentInChildren<Text>();
                dark.color = Ink;
                var sh = dark.GetComponent<Shadow>();
                if (sh) Destroy(sh);
            }
        }

        // ---------------- 検索・並び替え ----------------
        private void ShowSearch()
        {
            // Each chip click redraws the popup through this same method, but the pool is only
            // rebuilt by "決定" or by clearing the conditions.
            var rebuild = new Action(ShowSearch);
            var pop = Popup("検索", 1100f, 980f, out var body);
            var civRow = Row(body, "色");
            foreach (var c in new[] { Civ.Light, Civ.Water, Civ.Darkness, Civ.Fire, Civ.Nature })
            {
                var cc = c;
                Chip(civRow, Names.Civ(c), fCiv.Contains(c), () => { if (!fCiv.Remove(cc)) fCiv.Add(cc); }, rebuild, DW,
                    Color.Lerp(CardArt.CivColor(c), Color.white, 0.25f));
            }
            var typeRow = Row(body, "種別");
            foreach (var t in new[] { CardType.Creature, CardType.Evolution, CardType.Spell })
            {
                var tt = t;
                Chip(typeRow, TypeName(t), fType.Contains(t), () => { if (!fType.Remove(tt)) fType.Add(tt); }, rebuild, 140f);
            }
            // The bounds are written on end-edit only; the matching count is worked out when the
            // popup is drawn.
            NumRange(Row(body, "コスト"), () => fCostMin, v => fCostMin = v, () => fCostMax, v => fCostMax = v, DW);
            var powRow = Row(body, "パワー");
            NumRange(powRow, () => fPowMin, v => fPowMin = v, () => fPowMax, v => fPowMax = v, 140f);
            var pNote = Lbl(powRow, "（数値を入力。ブレイカーだけ）", 15, InkSub, TextAnchor.MiddleLeft, false);
            U.LE(pNote.gameObject, 260f, 44f);
            pNote.rectTransform.sizeDelta = new Vector2(260f, 44f);
            var rarRow = Row(body, "レアリティ");
            foreach (var r in Melranex.CustomCards.Rarities.Reverse())
            {
                var rr = r;
                Chip(rarRow, r, fRarity.Contains(r), () => { if (!fRarity.Remove(rr)) fRarity.Add(rr); }, rebuild, 90f);
            }
            // 能力・特性のキーワードで絞る
            Row(body, "キーワード", 34f);
            var kwRow = U.Rect("keywords", body);
            // Six chips per row, rounded up: 13 keywords give (13 + 5) / 6 = 3 rows, 156 px.
            var kwRows = Mathf.Max(1, (Melranex.CustomCards.KeywordList.Length + 5) / 6);
            U.LE(kwRow.gameObject, -1, kwRows * 50f + 6f);
            kwRow.sizeDelta = new Vector2(0, kwRows * 50f + 6f);
            U.Grid(kwRow.gameObject, new Vector2(170f, 44f), new Vector2(6, 6), 2);
            foreach (var k in Melranex.CustomCards.KeywordList)
            {
                var kk = k;
                Chip(kwRow, k, fKw.Contains(k), () => { if (!fKw.Remove(kk)) fKw.Add(kk); }, rebuild, 170f);
            }
            Row(body, "種族", 34f);
            // Every distinct race across all cards, sorted, becomes a chip.
            var races = CardDB.All.Values.SelectMany(d => d.Races).Distinct().OrderBy(x => x).ToList();
            var raceRow = U.Rect("races", body);
            var raceRows = Mathf.Max(1, (races.Count + 5) / 6);
            U.LE(raceRow.gameObject, -1, raceRows * 50f + 6f);
            raceRow.sizeDelta = new Vector2(0, raceRows * 50f + 6f);
            U.Grid(raceRow.gameObject, new Vector2(170f, 44f), new Vector2(6, 6), 2);
            foreach (var r in races)
            {
                var rr = r;
                Chip(raceRow, r, fRace.Contains(r), () => { if (!fRace.Remove(rr)) fRace.Add(rr); }, rebuild, 170f);
            }
            // Counts with Pass, so the search text and the unowned setting count too.
            int n = CardDB.All.Values.Count(Pass);
            Lbl(pop, "該当：" + n + "種", 20, Ink, TextAnchor.MiddleCenter, true).rectTransform.sizeDelta = new Vector2(160f, 50f);
            Btn(pop, "条件をすべて消す", () =>
            {
                // Clears the popup's conditions but keeps the search text, unlike ResetSearch.
                fCiv.Clear(); fType.Clear(); fRarity.Clear(); fRace.Clear(); fKw.Clear();
                fCostMin = fCostMax = fPowMin = fPowMax = 0;
                ShowSearch(); BuildPool();
            }, 220f, 56f, 19, new Color(0.95f, 0.5f, 0.55f));
            Btn(pop, "決定", () => { ClosePopup(); BuildPool(); }, 200f, 56f, 22, new Color(1f, 0.7f, 0.2f));
        }
        /// <summary>
        /// Two number boxes for a range. A box left empty or unreadable, or a negative value,
        /// becomes 0, meaning no bound; a bound of 0 also shows as an empty box.
        /// </summary>
        private void NumRange(RectTransform row, Func<int> getMin, Action<int> setMin, Func<int> getMax, Action<int> setMax, float w)
        {
            var min = Input(row, getMin() > 0 ? getMin().ToString() : "", w, 44f, "下限", true);
            min.onEndEdit.AddListener(v => setMin(int.TryParse(v, out int x) ? Mathf.Max(0, x) : 0));
            Lbl(row, "〜", 20, Ink, TextAnchor.MiddleCenter, false).rectTransform.sizeDelta = new Vector2(30, 44);
            var max = Input(row, getMax() > 0 ? getMax().ToString() : "", w, 44f, "上限", true);
            max.onEndEdit.AddListener(v => setMax(int.TryParse(v, out int x) ? Mathf.Max(0, x) : 0));
        }

        /// <summary>
        /// Picking a key or direction only changes the field and redraws the popup; the pool is
        /// re-sorted on "決定".
        /// </summary>
        private void ShowSort()
        {
            var pop = Popup("並び替え", 760f, 520f, out var body);
            Row(body, "並べる順", 34f);
            var keys = U.Rect("keys", body);
            U.LE(keys.gameObject, -1, 126f);
            keys.sizeDelta = new Vector2(0, 126f);
            U.Grid(keys.gameObject, new Vector2(160f, 52f), new Vector2(8f, 8f), 2);
            for (int i = 0; i < SortNames.Length; i++)
            {
                int k = i;
                // Chips follow SortNames' indexes, so SortNames and the keys in Sorted must stay
                // in step.
                Chip(keys, SortNames[i], sortKey == i, () => sortKey = k, ShowSort, 160f);
            }
            var dir = Row(body, "向き");
            Chip(dir, SortDirName(false), !sortDesc, () => sortDesc = false, ShowSort, 160f);
            Chip(dir, SortDirName(true), sortDesc, () => sortDesc = true, ShowSort, 160f);
            Btn(pop, "決定", () => { ClosePopup(); BuildPool(); }, 200f, 56f, 22, new Color(1f, 0.7f, 0.2f));
        }

        // ---------------- デッキ操作 ----------------
        private void NewDeck()
        {
            // Starts an unsaved deck, so the next Save adds a new entry instead of overwriting
            // one.
            editingIndex = -1;
            deck = new DeckList { Name = "新しいデッキ" };
            nameField.text = deck.Name;
            RefreshAiButtons();
            dirty = false;
            msgText.text = "";
            Refresh();
        }
        private void Save()
        {
            // A blank name becomes "名無しのデッキ", and in normal mode names are cut to 15 characters.
            deck.Name = string.IsNullOrWhiteSpace(nameField.text) ? "名無しのデッキ" : nameField.text;
            if (!storyMode && deck.Name.Length > 15) deck.Name = deck.Name.Substring(0, 15);
            FixMaster();
            // Store receives a clone, so further edits in this screen do not touch the saved
            // entry.
            var saved = deck.Clone();
            string oldName = null;
            // A rename saves a new entry and keeps the old one. Editing "A" at index 2 and saving
            // as "B" appends B, moves editingIndex to the last position, and leaves A at index 2.
            if (editingIndex >= 0 && editingIndex < Store.Count && Store[editingIndex].Name != deck.Name)
            {
                oldName = Store[editingIndex].Name;
                Store.Add(saved); editingIndex = Store.Count - 1; // 別名なので増やす
            }
            else if (editingIndex >= 0 && editingIndex < Store.Count) Store[editingIndex] = saved;
            else { Store.Add(saved); editingIndex = Store.Count - 1; }
            SaveStore();
            dirty = false;
            // Saving still goes ahead when validation fails; the warning is added to the message.
            string warn = deck.Validate();
            msgText.text = warn == null ? "「" + deck.Name + "」を保存しました" : "保存しました（注意：" + warn + "）";
            if (oldName != null) msgText.text = "名前が変わったので、「" + deck.Name + "」を新しいデッキとして保存しました（「" + oldName + "」はそのまま残っています）" + (warn == null ? "" : "\n（注意：" + warn + "）");
            if (deck.HasIllegal) msgText.text += "\n⚠ 違法カードが入っています。このデッキで勝っても、獲得賞金は" + GameRules.RateText(GameRules.IllegalPrizeRate) + "になります";
        }
        private void Delete()
        {
            // Only a deck that is an entry of Store can be deleted.
            if (editingIndex < 0 || editingIndex >= Store.Count) { msgText.text = "保存済みのデッキではありません"; return; }
            Confirm("「" + deck.Name + "」を削除しますか？", "削除する", () =>
            {
                Store.RemoveAt(editingIndex);
                SaveStore(); editingIndex = -1; dirty = false;
                msgText.text = "削除しました";
            });
        }
        private void DeleteStored(DeckList d)
        {
            // In story mode, counts the story steps that name this deck as either side's deck, to
            // warn before deleting.
            int uses = storyMode ? StoryData.Chapters.Sum(c => c.Steps.Count(s => s.OppDeck == d.Name || s.MyDeck == d.Name)) : 0;
            Confirm("「" + d.Name + "」を削除しますか？" + (uses > 0 ? "\n（ストーリーの " + uses + " か所で使っています）" : ""), "削除する", () =>
            {
                // The deck is looked up again on confirmation, since Store may have changed while
                // the popup was open.
                int i = Store.IndexOf(d);
                if (i < 0) return;
                Store.RemoveAt(i); SaveStore();
                // Deleting the deck being edited turns it into an unsaved one and marks it
                // changed, so leaving prompts a save; deleting an earlier entry shifts the index,
                // for example 4 to 3 after deleting index 2.
                if (editingIndex == i) { editingIndex = -1; dirty = true; }
                else if (editingIndex > i) editingIndex--;
                msgText.text = "「" + d.Name + "」を削除しました";
                ShowLoad();
            });
        }
        /// <summary>未保存の変更があれば確認してから次へ進む</summary>
        private void Leave(Action next)
        {
            // With changes pending, asks whether to save first; the save option runs Save and then
            // continues.
            if (!dirty) { next(); return; }
            Confirm("保存していない変更があります。", "保存しないで進む", next, ("保存して進む", () => { Save(); next(); }));
        }
        /// <summary>
        /// Confirmation popup with the optional extra button first, then the action, then cancel.
        /// Each button closes the popup before running its action, so that action may open a new
        /// popup.
        /// </summary>
        private void Confirm(string text, string yes, Action act, (string, Action)? extra = null)
        {
            var pop = Popup("確認", 760f, 320f, out var body);
            var lbl = Lbl(body, text, 24, Ink, TextAnchor.MiddleCenter, true);
            U.LE(lbl.gameObject, -1, 120);
            lbl.rectTransform.sizeDelta = new Vector2(0, 120);
            if (extra != null)
                Btn(pop, extra.Value.Item1, () => { ClosePopup(); extra.Value.Item2(); }, 200f, 56f, 19, new Color(1f, 0.7f, 0.2f));
            Btn(pop, yes, () => { ClosePopup(); act(); }, 200f, 56f, 19, new Color(0.95f, 0.45f, 0.5f));
            Btn(pop, "やめる", ClosePopup, 150f, 56f, 19);
        }
        /// <summary>
        /// Yes/no popup; "いいえ" only closes it.
        /// </summary>
        private void YesNo(string text, Action yes)
        {
            var pop = Popup("確認", 700f, 300f, out var body);
            var lbl = Lbl(body, text, 26, Ink, TextAnchor.MiddleCenter, true);
            U.LE(lbl.gameObject, -1, 110);
            lbl.rectTransform.sizeDelta = new Vector2(0, 110);
            Btn(pop, "はい", () => { ClosePopup(); yes(); }, 200f, 56f, 22, new Color(0.95f, 0.45f, 0.5f));
            Btn(pop, "いいえ", ClosePopup, 200f, 56f, 22);
        }

        // ---------------- マスター選択 ----------------
        private void ShowMasterPick()
        {
            // Each distinct creature in the deck once, by cost then id; with none there is only a
            // message.
            var crs = deck.Cards.Distinct().Select(CardDB.Get).Where(d => d.IsCreature).OrderBy(d => d.Cost).ThenBy(d => d.Id).ToList();
            if (crs.Count == 0) { msgText.text = "デッキにブレイカーがいません。先にブレイカーを入れてください"; SFX.Play("cancel", 0.6f, 1f); return; }
            var pop = Popup("マスター選択", 1180f, 840f, out var body);
            var info = Lbl(body, "マスターにするブレイカーをクリックしてください（デッキの左上に置かれます）", 18, InkSub, TextAnchor.MiddleLeft, false);
            U.LE(info.gameObject, -1, 34);
            info.rectTransform.sizeDelta = new Vector2(0, 34);
            var grid = U.Rect("grid", body);
            // Popup height comes from seven cards per row: 8 creatures give (8 + 6) / 7 = 2 rows,
            // 2 × 222 + 10 = 454 px.
            var rows = (crs.Count + 6) / 7;
            U.LE(grid.gameObject, -1, rows * 222f + 10f); grid.sizeDelta = new Vector2(0, rows * 222f + 10f);
            U.Grid(grid.gameObject, new Vector2(146f, 204f), new Vector2(12, 18), 4);
            foreach (var d in crs)
            {
                var dd = d;
                var th = Thumb(grid, d, 146f, 204f, false, false);
                if (d.Id == deck.Master)
                {
                    U.Outline(th.gameObject, Gold, 4f);
                    var tag = U.Panel(th.transform, Gold, "now");
                    tag.raycastTarget = false;
                    var tr2 = tag.rectTransform;
                    tr2.anchorMin = new Vector2(0, 1); tr2.anchorMax = new Vector2(1, 1); tr2.pivot = new Vector2(0.5f, 1);
                    tr2.sizeDelta = new Vector2(0, 26); tr2.anchoredPosition = new Vector2(0, 8);
                    U.FillLabel(tag.transform, "今のマスター", 15, new Color(0.35f, 0.18f, 0f), TextAnchor.MiddleCenter, 0f, true).font = FontDB;
                }
                // The Hover handlers show the card in the detail pane and, through OnLeft, close
                // the popup and make that card master.
                var h = Hover.On(th.gameObject);
                h.OnEnter = () => ShowDetail(dd);
                h.OnLeft = () => { ClosePopup(); SetMaster(dd); };
            }
            Btn(pop, "やめる", ClosePopup, 200f, 56f, 20);
        }

        // ---------------- 一覧選択 ----------------
        private void ShowLoad()
        {
            // Story mode lists Store; normal mode lists app.AllDecks, which can include presets.
            var pop = Popup("デッキを開く", 760f, 820f, out var body);
            foreach (var d in storyMode ? Store : (IEnumerable<DeckList>)app.AllDecks())
            {
                var dd = d;
                // Picking a deck goes through Leave, so unsaved edits prompt first. The chosen
                // deck's index comes from Store.IndexOf, which is -1 for one not in Store; presets
                // open as a renamed copy, and the detail pane is reset and shows the master or
                // first card.
                var b = Btn(body, d.Name + (d.Preset ? "（プリセット）" : "") + "　" + d.Cards.Count + "枚" + (d.Validate() != null ? " ⚠" : "") + (d.HasIllegal ? "　違法" : ""),
                    () => { ClosePopup(); Leave(() => { editingIndex = Store.IndexOf(dd); deck = dd.Clone(); if (dd.Preset) deck.Name = dd.Name + "（コピー）"; nameField.text = deck.Name; RefreshAiButtons(); dirty = false; msgText.text = ""; shown = null; Refresh(); if (deck.Cards.Count > 0) ShowDetail(CardDB.Get(deck.Master != 0 ? deck.Master : deck.Cards[0])); }); }, storyMode ? 560 : 680, 58, 20);
                var lbl = b.GetComponentInChildren<Text>(); lbl.alignment = TextAnchor.MiddleLeft; lbl.rectTransform.offsetMin = new Vector2(24, 2);
                if (storyMode)
                {
                    // ストーリーのデッキは、ここからも消せる
                    var line = U.Rect("row", body);
                    U.LE(line.gameObject, 680, 58); U.HL(line.gameObject, 8f, 0, TextAnchor.MiddleCenter);
                    // In story mode the deck button moves into a row beside its delete button.
                    b.transform.SetParent(line, false);
                    Btn(line, "削除", () => { ClosePopup(); DeleteStored(dd); }, 110, 58, 20, new Color(0.9f, 0.4f, 0.45f));
                }
            }
            Btn(pop, "閉じる", ClosePopup, 200f, 54f, 20);
        }
    }
}
