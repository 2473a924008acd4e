/*
 * Runs the per-frame side of the 3D match screen. Update first drains actions queued from other
 * threads, then UpdateCore handles network repair checks and visual follow-ups, and does board
 * work only while holding g.Sync, the lock shared with the engine thread. On leaving the lock it
 * publishes UiBusy and UiVersion, so the engine can see whether the screen has caught up. Rebuilds
 * happen when g.Version changes or dirty is set, at most once per 0.1 s unless the pending request
 * or game-over state changed. StallWatch, EdgeTexts and the phase-bar helpers are all driven from
 * this loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix {
	/// <summary>
	/// 3D卓での対戦画面。盤面は3D（Board3D）で、その上にUIを重ねる。
	/// </summary>
	public partial class GameScreen3D : MonoBehaviour {
		void UpdatePhaseBar() {
			// Maps the engine phase to a chip index 0..4 (Start, Draw, Main, Attack, End). Any
			// other phase gives -1, which means no current chip and an empty badge.
			int pi = g.Phase == Phase.Start ? 0 : g.Phase == Phase.Draw ? 1 :
				g.Phase == Phase.Main ? 2 : g.Phase == Phase.Attack ? 3 : g.Phase == Phase.End ? 4 : -1;
			// Cached so AnimatePhaseBar can recolour every frame without reading the game state
			// again.
			curPhaseIdx = pi;
			curPhaseMine = g.Active == me;
			// A turn of 0 or below counts as setup; for example, turn 3 on the player's side reads
			// "ターン3・あなたのターン".
			phaseSubBase = g.Turn > 0 ? "ターン" + g.Turn + "・" + (curPhaseMine ? "あなたのターン" : "相手のターン") : "準備中";
			phaseSub.text = phaseSubBase;
			phaseSub.color = curPhaseMine ? new Color(0.65f, 0.82f, 1f) : new Color(1f, 0.7f, 0.7f);
			if (phaseBadge != null) {
				if (phaseBg != null) {
					// The badge background stays hidden until the first turn begins.
					phaseBg.gameObject.SetActive(g.Turn > 0);
					phaseBg.color = curPhaseMine ? new Color(0.2f, 0.55f, 0.9f, 0.75f) : new Color(0.9f, 0.25f, 0.35f, 0.7f);
				}
				// The pi < 0 guard keeps an unmapped phase from indexing PhaseEn.
				phaseBadge.text = (g.Turn <= 0 || pi < 0) ? "" : PhaseEn[pi];
				phaseBadge.color = curPhaseMine ? new Color(0.78f, 0.9f, 1f) : new Color(1f, 0.8f, 0.82f);
			}
		}

		// 主ボタンを自分の陣地の上に合わせる
		void FollowMainButton() {
			if (mainBtn == null || board == null || board.Cam == null || me == null) return;
			// The anchor is half of 0.88 card heights along world Z from the player's master card
			// position.
			Vector3 worldAnchor = board.MasterPos(me) + new Vector3(0f, 0f, Board3D.CardSize.y * 0.88f * 0.5f);
			Vector3 screen = board.Cam.WorldToScreenPoint(worldAnchor);
			Vector2 local;
			// A null camera is the convention for a Screen Space Overlay canvas.
			RectTransformUtility.ScreenPointToLocalPointInRectangle(center, screen, null, out local);
			var target = local + new Vector2(0f, 80f);
			// The position is written only when it moved by more than 0.01 squared units, so the
			// layout is not touched every frame.
			if (((Vector3)target - mainBtn.localPosition).sqrMagnitude > 0.01f) mainBtn.localPosition = target;
		}

		// フェイズバッジをカメラ位置・ズームに合わせて動かす。ズーム1の位置と、表示中のズームから座標を作る。
		void FollowPhaseBadge() {
			if (board == null || board.Cam == null || phaseBadge == null) return;
			// シャッフル演出中は隠す
			bool hide = fx != null && Time.time < fx.ShuffleUntil;
			// Enabled is toggled only when it differs from the wanted state.
			if (phaseBadge.enabled == hide) phaseBadge.enabled = !hide;
			if (phaseBg != null && phaseBg.enabled == hide) phaseBg.enabled = !hide;
			// The badge follows how far the world origin's screen position has drifted from
			// phaseRef.
			Vector2 sc = board.Cam.WorldToScreenPoint(Vector3.zero);
			// phaseRef is captured the first time the camera is at zoom 1; until then the badge is
			// never moved.
			if (phaseRef == null) {
				if (Mathf.Abs(board.CamZoom - 1f) < 0.001f) phaseRef = sc;
				else return;
			}
			// Screen pixels are divided by the root scale to get canvas units, with a floor of
			// 0.01 against division by zero. For example, a 40 px drift at scale 2 puts the badge
			// at (20, 70).
			Vector2 shift = (sc - phaseRef.Value) / Mathf.Max(0.01f, rootRT.lossyScale.x);
			var ap = new Vector2(0f, 70f) + shift;
			if ((phaseBadge.rectTransform.anchoredPosition - ap).sqrMagnitude < 0.01f) return;
			phaseBadge.rectTransform.anchoredPosition = ap;
			if (phaseBg != null) phaseBg.rectTransform.anchoredPosition = ap;
		}

		// フェイズチップの色。今のフェイズは脈打つ
		void AnimatePhaseBar() {
			// Only chip 0 is checked before all five chips and texts are indexed.
			if (phaseChips[0] == null || !phaseBarRT.gameObject.activeInHierarchy) return;
			var accent = curPhaseMine ? new Color(0.18f, 0.45f, 1f) : new Color(0.95f, 0.18f, 0.2f);
			// pulse swings between 0 and 1 about every 1.57 s (2π/4).
			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 4f);
			for (int i = 0; i < 5; i++) {
				var chip = phaseChips[i];
				if (i == curPhaseIdx) {
					// Multiplying a Color by 0.75 also scales its alpha, so the next line forces
					// alpha back to 1.
					chip.color = Color.Lerp(accent * 0.75f, Color.Lerp(accent, Color.white, 0.35f), pulse);
					chip.color = new Color(chip.color.r, chip.color.g, chip.color.b, 1f);
					phaseTexts[i].color = Color.white;
					var o = U.Outline(chip.gameObject, Color.Lerp(accent, Color.white, SpotDark), 2f + 2f * pulse);
					o.effectColor = new Color(o.effectColor.r, o.effectColor.g, o.effectColor.b, SpotDark + SpotGap * pulse);
					// The current chip breathes between 1.04 and 1.07 scale.
					chip.transform.localScale = Vector3.one * (1.04f + 0.03f * pulse);
				} else {
					// Chips before the current one count as done. With no current phase (-1), none
					// do; done chips get a quarter-brightness accent.
					bool done = curPhaseIdx >= 0 && i < curPhaseIdx;
					chip.color = done ? new Color(accent.r * 0.25f, accent.g * 0.25f, accent.b * 0.25f, 1f) : new Color(0.13f, 0.13f, 0.18f, 1f);
					phaseTexts[i].color = done ? new Color(0.75f, 0.75f, 0.8f) : new Color(0.5f, 0.5f, 0.56f);
					var o = chip.GetComponent<Outline>();
					// An outline left over from being the current chip is made fully transparent.
					if (o != null) o.effectColor = new Color(0f, 0f, 0f, 0f);
					chip.transform.localScale = Vector3.one;
				}
			}
		}

		// 文明ごとのアイコン（読み込んだものは使い回す）
		static Texture2D CivTag(Civ c) {
			Texture2D t;
			// A cached null entry, from a failed load, is retried on the next call.
			if (civTags.TryGetValue(c, out t) && t != null) return t;
			// Any civ not named here falls back to the "nature" icon.
			var name = c == Civ.Fire ? "fire" : c == Civ.Darkness ? "darkness" : c == Civ.Water ? "water" : c == Civ.Light ? "light" : "nature";
			// The result is cached even when Resources.Load returns null.
			return civTags[c] = Resources.Load<Texture2D>("Icons/civ_" + name);
		}

		// 中央に置くプレート。押すと霊力の一覧を出す
		RectTransform Plate(string name, Vector2 anchor, Vector2 pos) {
			var pl = U.Panel(center, new Color(0.95f, 0.98f, 1f, 0.93f), name);
			var rt = pl.rectTransform;
			// The anchor is also used as the pivot, so pos is measured from the same edge of both
			// the center panel and the plate.
			rt.anchorMin = rt.anchorMax = anchor; rt.pivot = anchor;
			rt.sizeDelta = new Vector2(240f, 138f);
			rt.anchoredPosition = pos;
			pl.raycastTarget = true;
			// プレート全体を押せるボタンに
			var btn = pl.gameObject.AddComponent<Button>();
			btn.transition = Selectable.Transition.None;
			// Only the name "myPlate" shows the local player's mana; any other name shows the
			// CPU's.
			bool mine = name == "myPlate";
			btn.onClick.AddListener(() => {
				// g is read at click time, so clicks before a game exists do nothing.
				if (g == null) return;
				var pp = mine ? me : cpu;
				ShowZone(mine ? "自分の霊力" : "相手の霊力", pp.Mana.ToList());
			});
			return rt;
		}

		/// <summary>指定プレイヤーのアバターの中心のスクリーン座標</summary>
		public Vector2? LifePoint(Player p) {
			// Any player other than me maps to the CPU avatar.
			var av = p == me ? myAv : cpuAv;
			if (av == null) return null;
			var rt = (RectTransform)av.transform;
			// The rect's center goes to world space and then to screen space with a null camera.
			return RectTransformUtility.WorldToScreenPoint(null, rt.TransformPoint(rt.rect.center));
		}

		// ---------------------------------------------------------------- 全体

		void LateUpdate() {
			// 詳細カードの高さに合わせて、名前枠と下のスクロールをずらす
			if (detailCard != null && nameFrame != null) {
				float hh = detailCard.rect.height;
				nameFrame.anchoredPosition = new Vector2(0f, -6f - hh - 8f);
				// The scroll's top sits 6 + card height + 8 + 50 + 8 below the top; a 300-high
				// card gives 372.
				detailScroll.offsetMax = new Vector2(-6f, -(6f + hh + 8f + 50f + 8f));
			}
		}

		// テキストにつける縁。背景が白でも黒でも読めるように
void EdgeTexts() {
			// Runs at most every 0.1 s of unscaled time, so it keeps working when timeScale is 0.
			if (Time.unscaledTime < edgeNext) return;
			edgeNext = Time.unscaledTime + 0.1f;
			// Clearing the skip set once it passes 3000 entries bounds it; the cleared texts are
			// simply checked again.
			if (edgeSkip.Count > 3000) edgeSkip.Clear();
			// Only active texts are gathered.
			GetComponentsInChildren(false, edgeBuf);
			foreach (var t in edgeBuf) {
				t.GetComponents(olBuf);
				// Outline components are converted into SmoothOutline layers. Each layer takes the
				// larger axis distance plus 5%, so (2, -1) gives 2.1, and layers are sorted widest
				// first.
				if (olBuf.Count > 0) {
					var outs = olBuf.ToArray();
					var edge = t.GetComponent<SmoothOutline>();
					if (edge == null) edge = t.gameObject.AddComponent<SmoothOutline>();
					var layers = edge.Layers.Concat(outs.Select(o => (o.effectColor,
						Mathf.Max(Mathf.Abs(o.effectDistance.x), Mathf.Abs(o.effectDistance.y)) * 1.05f))).OrderByDescending(l => l.Item2).ToList();
					// With a single outline and at most one existing layer, that layer is replaced
					// instead of being merged with the new one.
					if (outs.Length == 1 && edge.Layers.Count <= 1) {
						layers = new List<(Color, float)> { (outs[0].effectColor,
							Mathf.Max(Mathf.Abs(outs[0].effectDistance.x), Mathf.Abs(outs[0].effectDistance.y)) * 1.05f) };
					}
					edge.SetLayers(layers);
					// Disabled first because Destroy only takes effect at the end of the frame.
					foreach (var o in outs) { o.enabled = false; Destroy(o); }
					edgeSkip.Add(t);
					continue;
				}
				// Only texts without Outline components reach the cached skip decision and the
				// checks below.
				if (edgeSkip.Contains(t)) continue;
						if (t.GetComponent<SmoothOutline>() != null || t.GetComponent<TextEdge>() != null) {
							edgeSkip.Add(t); continue;
						}
				if (t.GetComponentInParent<SpeechBubble>() != null || t.GetComponentInParent<CardRefUI>() != null) {
					edgeSkip.Add(t); continue;
				}
				// 詳細パネルの中の字には縁をつけない
				if (detailPanel != null && t.transform.IsChildOf(detailPanel.transform)) { edgeSkip.Add(t); continue; }
				// ドラッグヒント・トーストの中の字にも縁をつけない
				if ((dragHint != null && t.transform.IsChildOf(dragHint.transform))
					|| (toastRT != null && t.transform.IsChildOf(toastRT))) { edgeSkip.Add(t); continue; }
				var c = t.color;
				// Weighted luminance (0.3, 0.59, 0.11).
				float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
				// The default edge cubes each channel, so a red of 0.5 gives 0.069.
				var ec = new Color(c.r * c.r * c.r * 0.55f, c.g * c.g * c.g * 0.55f, c.b * c.b * c.b * SpotDark, 1f);
				float ea = 1f;
				// Fonts of 28 or more get a 2-unit edge; others get 1.5.
				float dist = t.fontSize >= 28 ? 2f : 1.5f;
				if (lum > 0.85f) { ec = new Color(c.r * 0.45f, c.g * 0.5f, c.b * 0.58f, 1f); ea = 0.85f; }      // 明るい字は暗い縁
				else if (lum < 0.3f) { ec = Color.Lerp(c, Color.white, 0.55f); ea = 0.45f; dist = Mathf.Min(dist, 1f); } // 暗い字は明るい縁
				// The edge alpha is multiplied by the text alpha, so faded text gets a faded edge.
				// The added TextEdge also makes the check above skip this text on later passes.
				t.gameObject.AddComponent<SmoothOutline>().Set(new Color(ec.r, ec.g, ec.b, ea * c.a), dist);
				t.gameObject.AddComponent<TextEdge>();
			}
		}

		void Update() {
			// Update の診断は 300 フレームだけ計る（40ms 未満のフレームの記録は残さない）
			var usw = diagFrames < 300 ? System.Diagnostics.Stopwatch.StartNew() : null;
			string uDiagSnap = UpdDiag;
			if (pendingActions.Count > 0) { // バックグラウンドから来たものはメインスレッドで
				// 取り出した分だけ実行する。実行中に来たものは次の分として残す
				while (pendingActions.TryDequeue(out var a)) a();
			}
			if (usw != null) UpdDiag += "[" + diagFrames + "] 予約" + usw.ElapsedMilliseconds + " ";
			// Until the game and screen are ready, only the queue is drained, but the frame still
			// counts toward the 300.
			if (g == null || !screenReady) { if (usw != null && usw.ElapsedMilliseconds < 40) UpdDiag = uDiagSnap; diagFrames++; return; }
			UpdateCore(usw);
			if (usw != null) { UpdDiag += "計" + usw.ElapsedMilliseconds + " ";
				if (usw.ElapsedMilliseconds < 40) UpdDiag = uDiagSnap;
				diagFrames++; }
		}

		void UpdateCore(System.Diagnostics.Stopwatch usw) {
			// 右クリックでメニューを閉じる
			if (Input.GetMouseButtonDown(1) && menuPanel != null && menuPanel.gameObject.activeSelf) {
				menuPanel.gameObject.SetActive(false);
				SFX.Play("tick", 0.5f, 0.8f);
				menuClosedFrame = Time.frameCount;
			}
			// やり直し（遠隔対戦で崩れた時）に組み直したゲームへ渡す。スレッドが切れてからにする
			if (netRecv != null && netRecv.RebuildWith != null && !netRebuilding && !gameOverShown && thread != null && !thread.IsAlive) {
				netRebuilding = true;
				net.Resume = netRecv.RebuildWith;
				net.Pending = netRecv.PendingOut;
				net.Repairs++;
				if (app.AutoTest) File.AppendAllText(Path.Combine(app.AutoTestDir, "result.txt"),
					"NETREPAIR rebuild from " + net.Resume.Count + " choices\n");
				app.StartNetGame(net);
				// StartNetGame replaces the game, so nothing else runs this frame.
				return;
			}
			// Each network problem is shown once and never after game over.
			if (netRecv != null && netRecv.Problem != null && !netProblemShown && !gameOverShown) {
				netProblemShown = true;
				ShowNetProblem(netRecv.Problem);
			}
			if (app.AutoTest && netRecv != null && netRecv.AskedFix > netAskLogged) {
				netAskLogged = netRecv.AskedFix;
				File.AppendAllText(Path.Combine(app.AutoTestDir, "result.txt"), "NETREPAIR asked the other side to fix\n");
			}
			// テスト用: -netbreak / -netbreakmine の時だけ、4ターン目以降に一度だけ山札の上を墓地に送って状態を崩す
			bool brkMine = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-netbreakmine") >= 0;
			// Fires at most once, in auto test, before any repair, from turn 4. It runs on the
			// player's own turn with -netbreakmine, otherwise on the opponent's turn with
			// -netbreak.
			if (app.AutoTest && net != null && net.Repairs == 0 && !netBroken && g.Turn >= 4 && (g.Active == me) == brkMine &&
				(System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-netbreak") >= 0 || brkMine)) {
				netBroken = true;
				Edit(() => { if (me.Deck.Count > 0) g.MoveTo(me.Deck[0], Zone.Grave, false); });
				File.AppendAllText(Path.Combine(app.AutoTestDir, "result.txt"), "NETBREAK deck->grave\n");
			}
			// テキストの縁
			EdgeTexts();
			if (usw != null) UpdDiag += "縁" + usw.ElapsedMilliseconds + " ";
			FxCheckUpdate();
			CheckPickMark();
			AnimatePhaseBar();
			FollowPhaseBadge();

			// A left click ends the engine's wait on the master-supply effect.
			if (g != null && Input.GetMouseButtonDown(0) && g.WaitingEv == (int)Ev.MasterSupply) {
				g.SkipWait(Ev.MasterSupply); // クリックでこの演出待ちを飛ばす
			}

			FollowMainButton();
			AnimatePool();

			if (toastRT.gameObject.activeSelf && Time.time > toastUntil) toastRT.gameObject.SetActive(false);

			// エンジンのスレッドが盤面を触っている間は待たない
			if (!Monitor.TryEnter(g.Sync)) { UpdateLabels(); return; }
			try {
				var p = human.Pending;
				// Autopilot answers only a request that has been on screen for its delay (0.8 s in
				// PvMode) with no rebuild pending; the return still runs the finally block.
				if (human.AutoPilot != null && p != null && p == shownReq &&
				    Time.time - human.PendingSince > (app.PvMode ? 0.8f : SpotGap) && !dirty) { AutoUi(p); return; }
				// 手札に留めていたカードの時間が切れたら描き直す
				bool heldNew = heldCards.Any(c => !HandHold.TryGetValue(c, out float hu) || Time.time >= hu);
				if (heldNew || board.HandArriveDue()) { heldCards.Clear(); dirty = true; }
				// 演出が終わるまで応答を待たせる
				if (modalWait) {
					// A missing fx also ends the wait.
					if (fx == null || Time.time >= fx.PresentUntil) { modalWait = false; dirty = true; }
				}
				if (g.Version != lastVersion || dirty) {
					// For example, versions changing at 0.00 s and 0.05 s: the first rebuilds at
					// once, the second waits until 0.10 s unless something forces it.
					if (dirty || human.Pending != shownReq || g.Over || Time.unscaledTime - lastRebuildAt >= 0.1f) { // 作り直しは0.1秒に1回まで（応答や終局が変わった時はすぐ）
						lastVersion = g.Version; dirty = false;
						lastRebuildAt = Time.unscaledTime;
						Rebuild();
						if (usw != null) UpdDiag += "作り直し" + usw.ElapsedMilliseconds + " ";
					}
				}
				StallWatch();
				UpdateTutorial();
				if (tut != null && tut.Talk != null) return; // チュートリアルの台詞中は盤面の操作を受けない
				// マウス位置の 3D レイキャスト
				HandleMouse3D();
			} finally {
				// Every exit from the try publishes UI state to the engine before releasing the
				// lock.
				g.UiBusy = board.Busy() || (fx != null && fx.Busy > 0) || HandMoving();
				g.UiVersion = lastVersion;
				Monitor.Exit(g.Sync);
			}

			UpdateLabels();
			// Input priority is tutorial talk, then intro, then end talk, and only then the
			// default button.
			if (tutTalkOpen) {
				if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)) { TutCloseTalk(); }
				return; // 台詞の吹き出しを開いている間、このフレームの他の入力は一切扱わない（ボタン・カードの選択を防ぐ）
			}
			if (introRunning) { if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)) introSkip = true; return; }
			if (endTalkRunning) { if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)) endTalkSkip = true; return; }
			if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return)) DefaultButton?.Invoke();
		}

		/// <summary>盤面が動かないまま一定時間たったら、記録を残して待ちを解いてみる（3回まで）。</summary>
		void StallWatch() {
			// Network games, dialogue and game over are never treated as stalls.
			bool done = g.Over || gameOverShown || net != null || introRunning || endTalkRunning ||
				tutTalkOpen || (tut != null && tut.Talk != null);
			// A version change or a human request resets the timer and the try count.
			if (g.Version != stallVer || human.Pending != null || done) {
				stallVer = g.Version; stallSince = Time.unscaledTime; stallTries = 0;
				return;
			}
			// Reports come at 12, 20 and 28 s without change, then stop.
			float limit = stallTries == 0 ? 12f : 8f;
			if (Time.unscaledTime - stallSince < limit || stallTries >= 3) return;
			stallTries++; stallSince = Time.unscaledTime;
			// 止まった状態をログに残す
			var sb = new StringBuilder();
			sb.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 止まった（{stallTries}回目）ターン{g.Turn} 手番={g.Active?.Name} フェイズ={g.Phase} 待っている所={g.WaitAt} 演出待ち={(g.WaitingEv >= 0 ? ((Ev)g.WaitingEv).ToString() : "-")} スレッド={(thread != null ? thread.IsAlive.ToString() : "-")} UiBusy={g.UiBusy} UiVersion={g.UiVersion}/{g.Version}\n");
			sb.Append("  " + DiagState() + "\n");
			foreach (var ln in g.LogLines.Skip(Math.Max(0, g.LogLines.Count - 12))) sb.Append("  | " + ln + "\n");
			LastStallReport = sb.ToString();
			UnityEngine.Debug.LogWarning("STALL " + LastStallReport);
			// 記録はファイルにも残す
			try {
				var dir = app.AutoTest ? app.AutoTestDir : SaveData.Dir;
				if (!string.IsNullOrEmpty(dir)) {
					Directory.CreateDirectory(dir);
					File.AppendAllText(Path.Combine(dir, "止まった時の記録.txt"), LastStallReport);
				}
			} catch { }
			g.ClearHold();
			if (fx != null) fx.Clear();
			modalWait = false;
			heldCards.Clear();
			// StallWatch runs inside the lock taken in UpdateCore, which Monitor.PulseAll
			// requires; threads waiting on g.Sync are woken.
			Monitor.PulseAll(g.Sync);
			dirty = true;
		}

		string ShieldString(Player p) {
			int sh = p.Shields.Count;
			// 0–1 shields show red, 2 orange, 3 or more light blue.
			string c = sh <= 1 ? "#ff6060" : sh <= 2 ? "#ffb060" : "#9fe0ff";
			return $"<size=20>シールド</size> <size=46><b><color={c}>{sh}</color></b></size>";
		}

		// 攻撃できない理由
		string CantAttackReason(Card t) {
			// Checked in order: a static cantBeAttacked effect first, then the untapped state,
			// then a general fallback.
			if (g.HasStatic(t, "cantBeAttacked")) return t.DisplayName + " は攻撃されません";
			if (!t.Tapped) return "活動状態のブレイカーは攻撃できません";
			return "このブレイカーは攻撃できません";
		}

		/// <summary>止まった時の記録に載せる、画面の状態の要約</summary>
		public string DiagState() {
			// Prompts are flattened to one line so each request fits on a single log line.
			string Req(Request r) => r == null ? "なし" : $"{r.Kind}/{r.Tag}/{r.Player?.Name}「{(r.Prompt ?? "").Replace("\n", " ")}」acts={r.Actions?.Count ?? 0} cands={r.Candidates?.Count ?? 0}";
			var pp = human?.Pending;
			// When the shown request is the pending one, it is printed as "同じ" instead of
			// repeating it.
			return $"pending={Req(pp)} shown={(pp == shownReq ? "同じ" : Req(shownReq))} popup={popupOpen} modalHidden={modalHidden} needsModal={pp != null && NeedsModal(pp)} intro={introRunning} endTalk={endTalkRunning} "
				+ $"tutTalk={tut != null && tut.Talk != null} fxBusy={(fx != null ? fx.Busy : -1)} present={(fx != null ? fx.PresentUntil - Time.time : 0f):0.0} autopilot={human?.AutoPilot != null} autoStage={autoStage} "
				+ $"error={(threadError != null ? threadError.Split('\n')[0] : "なし")}";
		}

		/// <summary>
		/// 30 s overrides the duration Toast just set.
		/// </summary>
		public void TestToast(string s) { Toast(s); toastUntil = Time.time + 30f; } // 長く出すトースト（演出の確認用）

		void Toast(string s) {
			int fontSize = 24;
			toastText.text = s; toastText.resizeTextForBestFit = false; toastText.fontSize = fontSize;
			toastText.horizontalOverflow = HorizontalWrapMode.Wrap; toastText.verticalOverflow = VerticalWrapMode.Overflow;
			// The width is the preferred one-line width plus 56 (28 of padding on each side),
			// clamped to 700–1000. The height is measured wrapped at w - 56, with a minimum of 60.
			float w = Mathf.Clamp(toastText.cachedTextGeneratorForLayout.GetPreferredWidth(s, toastText.GetGenerationSettings(Vector2.zero)) / toastText.pixelsPerUnit + 56f, 700f, 1000f);
			float h = toastText.cachedTextGeneratorForLayout.GetPreferredHeight(s, toastText.GetGenerationSettings(new Vector2(w - 56f, 0))) / toastText.pixelsPerUnit;
			toastRT.sizeDelta = new Vector2(w, Mathf.Max(60f, h + 24f));
			((RectTransform)toastText.transform).offsetMin = new Vector2(28f, 8f); ((RectTransform)toastText.transform).offsetMax = new Vector2(-28f, -8f);
			toastRT.gameObject.SetActive(true);
			// 1.8 s plus 0.05 s per character beyond 30, so a 50-character message stays for 2.8
			// s.
			toastUntil = Time.time + 1.8f + Mathf.Max(0, s.Length - 30) * 0.05f;
		}

		/// <summary>攻撃できる行動を含む応答かどうか</summary>
		bool IsAttackStep(Request r) => r != null && r.Kind == ReqKind.Main && r.Actions.Any(a => a.Kind == ActionKind.Attack);
		/// <summary>
		/// A main request with no attack actions.
		/// </summary>
		bool IsMainStep(Request r) => r != null && r.Kind == ReqKind.Main && !IsAttackStep(r);
	}
}
