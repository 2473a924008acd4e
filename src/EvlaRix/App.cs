/*
 * Starts the game and switches between its menu screens. Start builds the camera, the event system
 * and a scaled overlay canvas. On mobile, MobileBoot runs first-run preparation and then calls
 * StartRest; on other platforms StartRest runs straight away. StartRest preloads shaders, loads
 * character, reading, power-rule and custom-card data, restores saved settings, and then runs
 * regeneration, an automated test, or the start screen. NewScreen builds each screen under the
 * canvas, fades out the old one through the Fade coroutine and picks the music. Option values are
 * snapshotted on entry so that leaving without SaveOptions reverts them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Linq;
using Melranex;
using Debug = UnityEngine.Debug;


namespace EvlaRix
{
    /// <summary>
    /// メニュー・画面遷移アプリ。
    /// </summary>
    public partial class App : MonoBehaviour
    {
        /// <summary>
        /// Set in Start. Every static member here is read through the class, while instance state
        /// is reached through this reference.
        /// </summary>
        public static App I;
        /// <summary>
        /// Parent of every screen root and of the fade overlay. It is assigned in Start before
        /// MobileBoot or StartRest can build anything under it.
        /// </summary>
        RectTransform canvasRoot;
        /// <summary>
        /// Root of the screen now shown. NewScreen replaces it and passes the previous one to Fade,
        /// which destroys it.
        /// </summary>
        GameObject current;
        /// <summary>シールドブレイク時の食らいボムの扱い（0〜2）</summary>
        public static int ShieldPickMode = 0;
        public const int NameMax = 15;
        /// <summary>アドバイス提案プレビュー画面（戻ったら開いていた画面で戻す）</summary>
        public static string PendingAdvice;
        public static System.Action AdvicePreviewBack;
        /// <summary>入口で選んだAIの棋風。対戦開始時にAiPlayerへ渡す</summary>
        public static AiStyle NextCpuStyle;
        public bool StopAll;
        public bool AutoTest;
        public bool PvMode;
        public bool ChooseMana;


        /// <summary>
        /// Null unless the options screen is open. RevertOptions and SaveOptions both clear it, so
        /// NewScreen reverts at most once per visit.
        /// </summary>
        OptSnap optSnap;   // オプション画面に入った時の値（戻ったら戻す＝保存もしない）
        string autoTestDir;  // -autotest の出力先フォルダ
        int selMine;
        /// <summary>起動直後のシェーダー先読み ms</summary>
        public static long ShaderWarmMs;

        // 画面遷移するたびにメニューが出入りして見えるので、暗転させてから切り替える
        Image fadeImg;
        /// <summary>
        /// Each Fade run takes the next number. An older run that sees a newer number stops before
        /// it changes the overlay, so only the latest transition brightens it.
        /// </summary>
        int fadeSeq;

        static Texture2D titleSkyTex, titleFgTex;

        public GameObject NewGameConfirm;

        /// <summary>第0章を試験用に読み込んだ時だけ入る（ストーリー本編は null）</summary>
        public static StoryChapter TestMenuChapter;
        int debugTaps;
        float debugTapAt;
        /// <summary>ショップを試験用に出す</summary>
        public static bool TestShopLocked;
        public static bool SkipTutorialAsked;
        public static bool TestCh1Uncleared;
        GameObject skipTutorialPanel;

        // システムロゴ
        static Texture2D logoTex;

        int loadSeq;

        const string RulesText = "<size=32><b>ルール説明</b></size>\n\n<b>■ 勝利条件</b>\n・相手のシールドが0枚の時に、相手プレイヤーを攻撃する（ダイレクトアタック）\n・相手の山札が0枚になったら勝利（カードを引けなくなった時点で負け）\n\n<b>■ デッキ</b>\n・ちょうど40枚、同じカードは4枚まで\n・ゲーム開始時、山札の上から5枚を裏向きのまま<b>シールド</b>として並べ、5枚を手札にする\n・先攻の1ターン目はカードを引かない\n\n<b>■ ターンの流れ</b>\n1. ターンの始め（1つずつ順に）\n\u3000① 休息状態のブレイカーが活動状態になる\n\u3000② マスターが霊力を出し、キャラクターが受け取る（マスターゾーンにカードが無ければしない）\n\u3000③ 霊力が全回復する\n\u3000④ カードを1枚引く\n2. 霊力チャージ：手札を1枚まで霊力ゾーンに置ける（そのカードの色の霊力1つ分）\n3. メイン：霊力を使って、ブレイカーの召喚やアクションを使う\n4. アタック：ブレイカーで攻撃する\n5. ターン終了\n\n<b>■ 霊力とコスト</b>\n・コストと同じ数の霊力を使う。霊力ゾーンに<b>カードと同じ色</b>の霊力が1枚以上必要\n・使った霊力は、次の自分のターンの始めに全回復する（霊力のカードに活動・休息の状態は無い）\n・ゲーム開始時の霊力は0。マスターの霊力は、最初の自分のターンの始めに供給される\n・色は 光・水・闇・火・自然 の5つ\n\n<b>■ ブレイカー</b>\n・出したターンは攻撃できない（<b>少女祈祷中</b>）。次の自分のターンに祈祷が終わり、攻撃できるようになる。EXブレイカーは祈祷不要ですぐ攻撃できる\n・EXブレイカーは、同じ種族の自分のブレイカーの上に重ねて出す（<b>ラストワード</b>）。下のブレイカーの状態は引き継がない：下が休息状態でも、起きた状態で出る\n・攻撃すると休息状態になる。攻撃先は「相手プレイヤー」か「休息状態の相手ブレイカー」\n\n<b>■ バトル</b>\n・パワーが大きい方が勝ち、負けた方は破壊される。同じなら両方破壊\n・<b>防御結界</b>：休息状態になって、相手の攻撃を代わりに受けられる\n・<b>２Hitブレイク</b>：シールドを2枚ブレイクする\n・<b>死への誘い</b>：バトルした相手を勝敗に関係なく破壊する\n・<b>パワーアタッカー</b>：攻撃中だけパワーが上がる\n\n<b>■ マスター</b>\n・デッキ編集で、デッキの中のブレイカーを1枚「マスター」にしておく（未設定なら自動で選ばれる）\n・ゲーム開始時、マスターは表向きでマスターゾーン（墓地の下の □）に置かれる。霊力ゾーンのカードとしても扱う\n・コストを払う時、マスターも休息状態にして霊力を出せる。ただし、カードの効果で霊力ゾーンを離れない\n・マスターをプレイできる時、マスターの右横に「マスターをプレイ」ボタンが出る。押すとコストを払って、マスターゾーンから直接登場する（マスター自身も霊力を出せる）\n\n<b>■ シールドと食らいボム</b>\n・プレイヤーへの攻撃が通ると、シールドがブレイクされて持ち主の手札に加わる\n・ブレイクされたカードが<b>食らいボム</b>を持つアクションなら、コストを払わずにすぐ使える\n\n<b>■ 操作</b>\n・手札を<b>左下の自分のキャラへドラッグ</b> → 霊力チャージ\n・手札を<b>場へドラッグ</b> → 召喚／アクション（ラストワードはラストワード元の上へ）\n・アタックフェイズ：自分のブレイカーを<b>相手のシールドへドラッグ</b>でプレイヤー攻撃、<b>相手の休息状態のブレイカーへ</b>でバトル\n・クリックでも同じ操作をメニューから選べます\n・ブロック：光っている自分の防御結界をクリック（しないなら「ブロックしない」）\n・アタック：自分のブレイカーをクリック → 光っている攻撃先をクリック → もう一度クリック（または「アタック」）\n・同じカードを2回選ぶと決定（攻撃先・防御結界・効果の対象）\n・丸いボタン／Space：次へ進む・決定\n・右クリック：選択のキャンセル（選択中でない時、カードの上なら詳細の表示を固定／解除）";

        public bool TestNoDeckSave;
        bool autoGameOver;
        PvRecorder pvRec;
        string pvDir;
        bool pvWon;

        /// <summary>
        /// The level is clamped to 1..5 before indexing, so 0 reads entry 1 and 9 reads entry 5.
        /// Entry 0 is never used.
        /// </summary>
        public static string LevelName(int lv) => AiStyle.LevelNames[UnityEngine.Mathf.Clamp(lv, 1, 5)];

        /// <summary>
        /// A null deck or an AiLevel below 1 gives 3, and values above 5 are capped. For example,
        /// AiLevel 7 gives 5 and AiLevel 0 gives 3.
        /// </summary>
        public static int FreeDuelLevel(DeckList d) => d != null && d.AiLevel >= 1 ? Mathf.Min(d.AiLevel, 5) : 3;

        public void ApplyVolumes() => ApplyVolumes(true);
        /// <summary>スライダー操作中は保存しない</summary>
        public void ApplyVolumes(bool save)
        {
            // Music is scaled down to a quarter of the sound-effect scale. Level 10 gives 0.25 and
            // level 5 gives 0.125, while sound-effect level 6 gives 0.6.
            BGM.Volume = 0.25f * BgmLevel / 10f;
            BGM.ApplyVolume();
            SFX.Volume = SeLevel / 10f;
            if (save)
            {
                SavePrefs.SetInt("bgmlv", BgmLevel);
                SavePrefs.SetInt("selv", SeLevel);
                SavePrefs.Save();
            }
        }
        /// <summary>
        /// Captures every value the options screen can change; RevertOptions writes back exactly
        /// these fields.
        /// </summary>
        OptSnap TakeOpt() => new(){ Speed=Speed, BgmLevel=BgmLevel, SeLevel=SeLevel, ScreenSize=ScreenSizeIndex,
            ShieldPick=ShieldPickMode, Anim=AnimOn, Units=ShowUnits, Sound=SoundOn, Bgm=BgmOn };
        /// <summary>オプション画面を保存せずに抜けた画面遷移→開いた時点の値に戻す（表示解像度は仮変更を解除）</summary>
        void RevertOptions()
        {
            // The snapshot is cleared before restoring, so a second call returns at once.
            var s = optSnap; optSnap = null;
            if (s == null) return;
            // The resolution is applied again only when the size actually changed, because
            // ApplyScreenSize calls Screen.SetResolution.
            bool shot = ScreenSizeIndex != s.ScreenSize;
            Speed = s.Speed; BgmLevel = s.BgmLevel; SeLevel = s.SeLevel; ScreenSizeIndex = s.ScreenSize;
            ShieldPickMode = s.ShieldPick; AnimOn = s.Anim; ShowUnits = s.Units; SoundOn = s.Sound; BgmOn = s.Bgm;
            // Makes the restored levels audible without writing prefs, which still hold the last
            // saved values.
            ApplyVolumes(false);
            // With fromPrefs left true, ApplyScreenSize reads the index again from saved prefs, so
            // the size SaveOptions last wrote is the one shown.
            if (shot && !AutoTest) ApplyScreenSize();
        }
        /// <summary>オプション画面を出て→保存</summary>
        void SaveOptions()
        {
            // Writes the same set of values TakeOpt captured. Autopass, chooseMana, use3d and
            // avatar are written only in OnApplicationQuit.
            SavePrefs.SetInt("speed", Speed);
            SavePrefs.SetInt("anim", AnimOn ? 1 : 0);
            SavePrefs.SetInt("units", ShowUnits ? 1 : 0);
            SavePrefs.SetInt("sound", SoundOn ? 1 : 0);
            SavePrefs.SetInt("bgm", BgmOn ? 1 : 0);
            SavePrefs.SetInt("bgmlv", BgmLevel);
            SavePrefs.SetInt("selv", SeLevel);
            SavePrefs.SetInt("screenSize", ScreenSizeIndex);
            SavePrefs.SetInt("shieldPick", ShieldPickMode);
            SavePrefs.Save();
            // Clearing the snapshot keeps the next NewScreen from reverting the values just saved.
            optSnap = null;
        }

        /// <summary>-autotest で指定したテスト実行フォルダ。null なら通常プレイ</summary>
        public string AutoTestDir => autoTestDir;

        void Start()
        {
            I = this;
            // The concatenated string is discarded; the line only makes these static getters run
            // at start-up.
            _ = Plat.StreamingDir + Plat.GameDir + Plat.DataDir + FaceCache.AppVersion;
            Application.targetFrameRate = 60;  // ループ本体のある MonoBehaviour 1 個だけ走る（他は Start 1 回で終了）
            Assets3D.StartTableJob();          // アセットの索引＋中核バンドル2本の先読み（ディスク・4コア）

            U.InitFont();
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = BG;
            cam.orthographic = true;     // 2D なので遠近は不要（画面の端が少し遠くに見えるのを防ぐ）
            var es = new GameObject("EventSystem");
            es.AddComponent<EventSystem>();
            es.AddComponent<StandaloneInputModule>();

            // With a 1920x1080 reference and match 0.5, Unity blends the width and height ratios
            // logarithmically. On a 2560x1080 screen the ratios are 1.333 and 1, giving a scale of
            // sqrt(1.333), about 1.155.
            var c = new GameObject("Canvas");
            c.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = c.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            c.AddComponent<GraphicRaycaster>();
            canvasRoot = (RectTransform)c.transform;
            // On a phone the first-run preparation comes first; MobileBoot goes on to the rest of the start.
            if (Plat.Mobile) StartCoroutine(MobileBoot()); else StartRest();
        }

        /// <summary>モバイル：最初だけ準備画面を出す（準備が終わってから起動の続き）</summary>
        IEnumerator MobileBoot()
        {
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            var root = U.Rect("boot", canvasRoot);
            U.Stretch(root);
            U.Stretch(U.Panel(root, new Color(0.06f, 0.08f, 0.16f), "bg").rectTransform);
            U.Anchor(U.Label(root, "スペルカードブレイカーズ", 64, Color.white, TextAnchor.MiddleCenter, false, 8).rectTransform, 0, 0.55f, 1, 0.75f);
            var msg = U.Label(root, "準備中…", 34, new Color(0.8f, 0.9f, 1), TextAnchor.MiddleCenter, false, 8);
            U.Anchor(msg.rectTransform, 0, 0.38f, 1, 0.50f);
            // ゲージ（進み具合に合わせて伸びる）
            var barBg = U.Panel(root, new Color(1, 1, 1, 0.15f), "barBg");
            U.Anchor(barBg.rectTransform, 0.2f, 0.30f, 0.8f, 0.33f);
            var bar = U.Panel(barBg.transform, new Color(0.45f, 0.8f, 1f), "bar");
            var brt = bar.rectTransform;
            // The bar starts at zero width. The progress callback moves anchorMax.x to the clamped
            // fraction, so k = 0.4 fills 40% of barBg.
            brt.anchorMin = Vector2.zero; brt.anchorMax = new Vector2(0, 1);
            brt.offsetMin = brt.offsetMax = Vector2.zero;
            bool first = true;

            string err = null; bool done = false;
            // Prepare reports progress through the first callback, where its first call changes
            // the message, and completion through the second. The loop then waits until the
            // completion callback sets done.
            yield return Plat.Prepare((k, file) =>
            {
                if (first) { first = false; msg.text = "はじめての準備中…（少し時間がかかります）"; }
                brt.anchorMax = new Vector2(Mathf.Clamp01(k), 1);
            }, e => { err = e; done = true; });
            while (!done) yield return null;
            // On failure the boot screen stays up with the error, and StartRest never runs.
            if (err != null) { msg.text = "準備できませんでした：" + err; yield break; }
            Destroy(root.gameObject);
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            StartRest();
        }

        /// <summary>カードデータ読込・設定・実行モード分岐（Start の後半）</summary>
        void StartRest()
        {
            // --- 起動時に全部読む。ゲーム中にシェーダーを初めて使うと200ms超のStallになる ---
            var sw0 = Stopwatch.StartNew();
            // Preloading failures are only logged. ShaderWarmMs is recorded either way.
            try
            {
                Resources.LoadAll<Shader>("Shaders");   // Resources/Shaders を丸ごと（配布に漏れを出さない）
                Resources.LoadAll<Material>("Dordelix");
                foreach (var s in new[] { "Standard", "Sprites/Default", "Legacy Shaders/Particles/Additive",
                    "Legacy Shaders/Particles/Alpha Blended", "Unlit/Texture", "UI/Default" })
                    Shader.Find(s);   // バリアントキーのズレを防ぐ
                Shader.WarmupAllShaders();
            }
            catch (Exception e) { Debug.LogWarning(e); }
            ShaderWarmMs = sw0.ElapsedMilliseconds;
            // カスタムカードの保存先：-autotest 時は試験フォルダ
            var cmd = Environment.GetCommandLineArgs();
            int ai = Array.IndexOf(cmd, "-autotest");
            // The folder given after -autotest redirects CardCreator's file; if none follows,
            // persistentDataPath is used. This must happen before CardCreator.FilePath is read
            // below.
            if (ai >= 0) CardCreator.FileOverride = System.IO.Path.Combine(ai+1<cmd.Length?cmd[ai+1]:Application.persistentDataPath, "custom_cards.json");
            // Each data file loads in its own try, so a missing or broken file logs a warning and
            // the rest still load.
            try { Characters.Load(System.IO.File.ReadAllText(System.IO.Path.Combine(Plat.StreamingDir, "characters.json"))); }
            catch (Exception e) { Debug.LogWarning("characters.json: " + e); }
            try
            {
                Ruby.LoadWords(System.IO.File.ReadAllText(System.IO.Path.Combine(Plat.StreamingDir, "ruby_words.json")));
                // Character readings are learned inside the same try, so a failure reading
                // ruby_words.json skips them too.
                foreach (var c in Characters.All) Ruby.Learn(c.Ruby);
            }
            catch (Exception e) { Debug.LogWarning("ruby_words.json: " + e); }
            // Read from the folder of the custom-card file, so the -autotest redirect applies here
            // as well.
            try { PowerRules.Load(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CardCreator.FilePath), "power_rules.json")); }
            catch (Exception e) { Debug.LogWarning(e); }
            try
            {
                var err = CustomCards.Load(CardCreator.FilePath);
                if (err != null) Debug.LogWarning("custom_cards.json: " + err);
                foreach (var d in CustomCards.All) { Ruby.Learn(d.Custom.Sub); Ruby.Learn(d.Custom.Main); }
                // カード番号が6桁でないカードがあれば、バックアップを取ってから付け直す
                if (err == null && Characters.All.Count > 0 &&
                    CustomCards.All.Any(d => (d.Custom.No ?? "").Length != 6))
                {
                    var back = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CardCreator.FilePath), "バックアップ", "custom_cards_before_cardno.json");
                    // The backup is written only once; an existing copy is never overwritten, so
                    // it keeps the file from before the first renumbering.
                    if (!System.IO.File.Exists(back) && System.IO.File.Exists(CardCreator.FilePath))
                    { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(back)); System.IO.File.Copy(CardCreator.FilePath, back); }
                    int n = CustomCards.MigrateNumbers();
                    // The file is saved only when MigrateNumbers reports that it changed at least
                    // one card.
                    if (n > 0) CustomCards.Save(CardCreator.FilePath);
                    Debug.Log($"カードNo を {n} 枚に付けました");
                }
            }
            catch (Exception e) { Debug.LogWarning(e); }

            // Decks load after the custom cards above.
            LoadDecks();
            try { CardArt.EnsureDirs(); } catch (Exception e) { Debug.LogWarning(e); }
            // シールドブレイク処理：既定=0（0〜2）。-shieldpick で上書き
            ShieldPickMode = Mathf.Clamp(SavePrefs.GetInt("shieldPick", 0), 0, 2);
            { var cm = Environment.GetCommandLineArgs(); int i = Array.IndexOf(cm, "-shieldpick");
              // A numeric -shieldpick argument replaces the saved value and is clamped, so
              // "-shieldpick 5" gives 2. A non-numeric or missing value keeps the saved one.
              if (i >= 0 && i+1 < cm.Length && int.TryParse(cm[i+1], out var v)) ShieldPickMode = Mathf.Clamp(v, 0, 2); }
            // 保存された設定を復元
            Speed = SavePrefs.GetInt("speed", 450) <= 450 ? 450 : 900;
            AutoPassOpp = SavePrefs.GetInt("autopass", 1) == 1;
            AnimOn = SavePrefs.GetInt("anim", 1) == 1;
            ShowUnits = SavePrefs.GetInt("units", 1) == 1;
            ChooseMana = SavePrefs.GetInt("chooseMana", 0) == 1;
            SoundOn = SavePrefs.GetInt("sound", 1) == 1;
            Use3D = SavePrefs.GetInt("use3d", 1) == 1;
            MyAvatar = SavePrefs.GetString("avatar", "auto");
            BgmOn = SavePrefs.GetInt("bgm", 1) == 1;
            BGM.Enabled = BgmOn;
            BgmLevel = SavePrefs.GetInt("bgmlv", 5);
            SeLevel = SavePrefs.GetInt("selv", 6);
            // 音量は設定画面を開く前でも出す（保存値から直接反映）
            BGM.Volume = 0.25f * BgmLevel / 10f;
            SFX.Volume = SeLevel / 10f;
            SFX.Init(gameObject);
            SFX.Enabled = SoundOn;

            var args = Environment.GetCommandLineArgs();
            // -regen replaces the normal start: the screen size is not applied and the start
            // screen is not shown.
            if (args.Contains("-regen")) { StartCoroutine(Regen()); return; }
            try
            {
                var firstCard = CardDB.All.Values.FirstOrDefault();
                if (firstCard != null) FaceCache.Key(firstCard);
            }
            catch (Exception e) { Debug.LogWarning(e); }
            try
            {
                // Builds a PrayerLoading view into a throwaway rect and destroys it in the same
                // frame, so it is never drawn. Failures are only logged.
                var warm = U.Rect("prayerWarm", canvasRoot);
                PrayerLoading.Build(warm, true);
                DestroyImmediate(warm.gameObject);
            }
            catch (Exception e) { Debug.LogWarning(e); }
            int at = Array.IndexOf(args, "-autotest");
            if (at >= 0)
            {
                AutoTest = true;
                // Without a folder argument this defaults to an "autotest" folder under
                // persistentDataPath. The card-face cache and thumbnails are redirected into it.
                autoTestDir = at + 1 < args.Length ? args[at + 1] : System.IO.Path.Combine(Application.persistentDataPath, "autotest");
                FaceCache.Dir = System.IO.Path.Combine(autoTestDir, "card_cache");
                FaceCache.ThumbDir = System.IO.Path.Combine(autoTestDir, "thumbnail");
                System.IO.Directory.CreateDirectory(autoTestDir);
                StartCoroutine(AutoTestRun());
                // Returning here skips ApplyScreenSize and ShowStart, leaving AutoTestRun in
                // control.
                return;
            }
            ApplyScreenSize();
            ShowStart();
        }

        /// <summary>保存された画面サイズを反映（モニターに収まらなければ収まる一番大きいサイズへ）</summary>
        public void ApplyScreenSize(bool fromPrefs = true)
        {
            // The index is read again from saved prefs unless the options screen is trying a new
            // size. An out-of-range saved value is clamped, and the default is 1.
            if (fromPrefs) ScreenSizeIndex = Mathf.Clamp(SavePrefs.GetInt("screenSize", 1), 0, ScreenSizes.Length - 1);
            // Tuple fields hold width, height, a full-screen flag and the display name that
            // ScreenSizeName returns.
            var size = ScreenSizes[ScreenSizeIndex];
            if (size.Item3)
            {
                // The full-screen entry uses the monitor's current resolution as a borderless
                // window.
                var r = Screen.currentResolution;
                Screen.SetResolution(r.width, r.height, FullScreenMode.FullScreenWindow);
                return;
            }
            int maxW = Screen.currentResolution.width, maxH = Screen.currentResolution.height;
            int w = size.Item1, h = size.Item2;
            // Scans downward from the chosen index for the first windowed entry that fits the
            // monitor. If none fits, the requested size is kept. ScreenSizeIndex itself is left
            // unchanged.
            if (w > maxW || h > maxH)
            {
                for (int i = ScreenSizeIndex - 1; i >= 0; i--)
                {
                    var s = ScreenSizes[i];
                    if (!s.Item3 && s.Item1 <= maxW && s.Item2 <= maxH) { w = s.Item1; h = s.Item2; break; }
                }
            }
            Screen.SetResolution(w, h, FullScreenMode.Windowed);
        }

        /// <summary>オプション：画面の大きさを次へ（保存は SaveOptions）</summary>
        public void CycleScreenSize() { ScreenSizeIndex = (ScreenSizeIndex + 1) % ScreenSizes.Length; if (!AutoTest) ApplyScreenSize(false); }

        /// <summary>
        /// The index is clamped, so an out-of-range value still returns a name.
        /// </summary>
        public string ScreenSizeName() => ScreenSizes[Mathf.Clamp(ScreenSizeIndex, 0, ScreenSizes.Length - 1)].Item4;

        void OnApplicationQuit()
        {
            // Volume levels, screen size and shield pick are not written here; ApplyVolumes and
            // SaveOptions save them.
            SavePrefs.SetInt("speed", Speed);
            SavePrefs.SetInt("autopass", AutoPassOpp ? 1 : 0);
            SavePrefs.SetInt("anim", AnimOn ? 1 : 0);
            SavePrefs.SetInt("units", ShowUnits ? 1 : 0);
            SavePrefs.SetInt("chooseMana", ChooseMana ? 1 : 0);
            SavePrefs.SetInt("sound", SoundOn ? 1 : 0);
            SavePrefs.SetInt("use3d", Use3D ? 1 : 0);
            SavePrefs.SetString("avatar", MyAvatar);
            SavePrefs.SetInt("bgm", BgmOn ? 1 : 0);
            SavePrefs.Save();
        }

        /// <summary>新しい画面の根を作り、前の画面は暗転して消す。画面に合わせた BGM を流す</summary>
        RectTransform NewScreen(string name, bool fade = true)
        {
            // Moving from options to rules or credits keeps the snapshot, so changes can still be
            // reverted on return. Moving to any other screen reverts unsaved changes.
            if (optSnap != null && name != "options" && name != "rules" && name != "credits") RevertOptions();
            var old = current;
            var root = U.Rect(name, canvasRoot);
            U.Stretch(root);
            current = root.gameObject;
            // Without a fade, the old screen goes at once and the overlay is not used.
            if (old != null && !fade) Destroy(old);
            else if (old != null)
            {
                // The old screen is raised above the new root, which is hidden by an alpha-0
                // CanvasGroup until Fade has darkened the overlay.
                old.transform.SetAsLastSibling();
                var cg = root.gameObject.AddComponent<CanvasGroup>();
                cg.alpha = 0;
                StartCoroutine(Fade(old, cg));
            }
            else StartCoroutine(Fade(null, null));
            if (name != "game")
                BGM.I.Play(name == "start" ? "title" : name == "shop" ? "shop" : name == "story" || name == "storyPlay" ? "story" : "menu", 1.2f, 1f);
            return root;
        }

        /// <summary>暗転 → 前の画面を消して新しい画面を出す → 明転</summary>
        IEnumerator Fade(GameObject old, CanvasGroup next)
        {
            int seq = ++fadeSeq;
            if (fadeImg == null)
            {
                fadeImg = U.Panel(canvasRoot, new Color(0, 0, 0, 0), "fade");
                U.Stretch(fadeImg.rectTransform);
            }
            fadeImg.transform.SetAsLastSibling();
            // The overlay catches clicks for the whole transition.
            fadeImg.raycastTarget = true;
            fadeImg.gameObject.SetActive(true);
            // Darkening starts from the current alpha, so a fade that interrupts another continues
            // from its shade.
            float a0 = fadeImg.color.a;
            float t0 = Time.unscaledTime;
            if (old != null)
            {
                // Unscaled time makes the 0.2 s timing ignore Time.timeScale.
                while (Time.unscaledTime - t0 < 0.2f)
                {
                    fadeImg.color = new Color(0, 0, 0, Mathf.Lerp(a0, 1f, (Time.unscaledTime - t0) / 0.2f));
                    fadeImg.transform.SetAsLastSibling();
                    yield return null;
                }
            }
            if (old != null) Destroy(old);
            // Removing the CanvasGroup after setting alpha 1 shows the new screen underneath the
            // black overlay.
            if (next != null) { next.alpha = 1; Destroy(next); }
            // A newer transition now owns the overlay. This run has already destroyed its old
            // screen, so it simply stops.
            if (seq != fadeSeq) yield break;
            if (old == null) fadeImg.color = new Color(0, 0, 0, 1);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.2f)
            {
                if (seq != fadeSeq) yield break;
                // Brightens from 1 to 0 over 0.2 s; at 0.05 s the alpha is 0.75.
                fadeImg.color = new Color(0, 0, 0, 1f - (Time.unscaledTime - t0) / 0.2f);
                fadeImg.transform.SetAsLastSibling();
                yield return null;
            }
            fadeImg.color = new Color(0, 0, 0, 0);
            // The overlay is disabled so that clicks reach the new screen.
            fadeImg.raycastTarget = false;
            fadeImg.gameObject.SetActive(false);
        }

        /// <summary>コレクションか、クリア済みの章があれば進行ありとみなす</summary>
        public static bool HasProgress()
        {
            // Chapter data is loaded before the cleared check reads it.
            StoryData.Load(false);
            return ProgressRule(Collection.HasProgress, StoryData.Chapters.Any(StoryData.Cleared));
        }

        /// <summary>
        /// Both values are computed before the call, so the non-short-circuit | only combines them.
        /// It is true if either one is true.
        /// </summary>
        public static bool ProgressRule(bool collectionHasData, bool anyCleared) => collectionHasData | anyCleared;
    }
}
