/*
 * Refreshes the 3D game screen around the human player's pending request. Rebuild runs these steps
 * in order: it notices when the pending request changes, resets selection state, and restores or
 * drops a held attack declaration, and it may answer a shield-break pick automatically. It then
 * pushes glow, zone highlights, player glow and arrows to the board, rebuilds the UI parts, places
 * the hint and opens the modal. NeedsModal decides whether a Choose request is answered in a modal
 * or by clicking the board. IsCand and Glow both read shownReq, so they follow the request Rebuild
 * last recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melranex;
using UIFont=UnityEngine.Font;

namespace EvlaRix
{
  // ゲーム画面：本物の卓をワールドで描き、人間の選択点(Pending)が来たらUIを出す。
  public partial class GameScreen3D : MonoBehaviour
  {
    // 人間側のシールド・ブレイク選択を、設定(ShieldPickMode)に応じてランダムに自動で答える。
    bool AutoShieldPick(Request r)
    {
      // Only a breakShield Choose addressed to the human outside the tutorial qualifies; any other
      // request returns false, so the normal UI is shown.
      if (r == null || r.Kind != ReqKind.Choose || r.Tag != "breakShield" ||
          r.Player != me || tut != null) return false;  // チュートリアル中は自動にしない
      int mode = App.ShieldPickMode; // 既定0=人間が選ぶ
      if (mode == 0) return false;
      var cand = r.Candidates.OfType<Card>().ToList();
      // Mode 1 hands the pick back to the human whenever any candidate is an added shield; other
      // nonzero modes pick regardless.
      if (mode == 1 && cand.Any(s => s.AddedShield)) return false; // 追加シールドがあるときは人間に選ばせる
      // At least one shield is picked even when Min is 0, and nothing is answered if there are too
      // few candidates; e.g. Min 2 with 3 candidates picks 2 of them.
      int n = Math.Max(r.Min, 1);
      if (cand.Count < n) return false;
      // Sorting by a fresh random key per element shuffles the candidates before the first n are
      // taken.
      var pick = cand.OrderBy(_ => UnityEngine.Random.value).Take(n).Cast<object>().ToList();
      if (app.AutoTest) UnityEngine.Debug.Log($"SHIELD_AUTO mode={mode} n={n} / {cand.Count}");
      human.Answer(new Response { Picks = pick });
      return true;
    }

    void Rebuild()
    {
      UpdatePool();
      var r = human.Pending;
      // Resetting happens only when the pending request object changes, so selections survive
      // repeated Rebuild calls for the same request.
      if (r != shownReq)
      {
        shownReq = r;
        human.PendingSince = Time.time;
        sel.Clear(); modalHidden = false; popupOpen = false;
        atkCard = null; atkTargeting = false; atkTarget = null; blockPick = null;
        if (pendAtk != null && IsAttackStep(r))
        {
          // 保留していた攻撃宣言を攻撃ステップで復元する
          var pc = pendAtk; var pt = pendTarget;
          pendAtk = null; pendTarget = null;
          // The held attacker comes back only if it still has an action in this attack step, and
          // the held target only if some action for that card names it; otherwise the target must
          // be chosen again.
          if (r.Actions.Any(a => a.Card == pc)) { atkCard = pc; atkTargeting = true;
            atkTarget = r.Actions.Any(a => a.Card == pc && Equals(a.Target, pt)) ? pt : null; }
        }
        else if (pendAtk != null && r != null && !IsMainStep(r))
        {
          // メインステップ以外の問いが来たら保留中の攻撃宣言は捨てる
          pendAtk = null; pendTarget = null;
        }
        // After an automatic answer the rest of the rebuild is skipped and dirty asks for another
        // pass, since the request shown is already answered.
        if (AutoShieldPick(r)) { dirty = true; return; }
      }
      // True for choices made directly on the board and while an attack target is being chosen;
      // board.Sync receives it.
      bool continuous = (r != null && r.Kind == ReqKind.Choose && !NeedsModal(r))
        || (atkCard != null && atkTargeting);
      // The predicate marks which cards look selected; breakShield selections are left out because
      // that choice is made in the modal.
      board.Sync(g, Glow, c => (dbgPick != null && dbgSel.Contains(c))
        || (sel.Contains(c) && r?.Tag != "breakShield")
        || c == atkCard || c == blockPick
        || (atkTarget is Card at && c == at)
        || (r?.Kind == ReqKind.Block && c == r.Attacker)
        || (c == atkHover && IsAtkTarget(c)), continuous);
      // From turn 2 onward an avatar shows pinch when its player has one shield or none.
      if (myAv != null) { myAv.Pinch = me.Shields.Count <= 1 && g.Turn > 1; cpuAv.Pinch = cpu.Shields.Count <= 1 && g.Turn > 1; }

      bool dragging = unitDragging && pressCard != null && IsAttackStep(r);
      board.FadeUnits = atkCard != null && atkTargeting && IsAttackStep(r);
      board.StrongGlow = IsAttackStep(r) && (atkCard != null && atkTargeting || dragging);
      if (IsAttackStep(r))
      {
        // 候補かどうかはCanTargetだけ
        var overlaySel = atkTargeting && CanTarget(cpu);
        var overlayDrag = dragging
          && r.Actions.Any(a => a.Card == pressCard && a.Target == cpu);
        board.HighlightZone = overlaySel || overlayDrag ? "oppShield" : null;
        board.HighlightColor = atkTarget == cpu ? SelColor
          : overShieldZone ? Color.Lerp(AttackColor, Color.white, SpotGap) : AttackColor;
      }

      // 攻撃対象になっているプレイヤーのシールドを照らす。
      object target = g.Over ? null : g.AttackTarget;
      // An attack on a player overrides the zone highlight set above; attackZoneLit records this
      // so the highlight is cleared once the attack no longer targets a player.
      board.AttackBlink = target;
      if (target is Player tp)
      {
        board.HighlightZone = tp == cpu ? "oppShield" : "myShield";
        board.HighlightColor = AttackColor;
        attackZoneLit = true;
      }
      else if (attackZoneLit) { board.HighlightZone = null; attackZoneLit = false; }  // 解決した攻撃の光を残さない
      foreach (var pl in g.Players)
      {
        Color? lit = null;
        if (dragging && pl == cpu
          && r.Actions.Any(a => a.Card == pressCard && a.Target == pl)) lit = AttackColor;
        // This check runs after the drag check, so during targeting it decides the colour.
        if (atkTargeting && pl == cpu && CanTarget(cpu))
          lit = atkTarget == cpu ? SelColor : AttackColor;
        board.SetPlayerGlow(pl, lit);
      }
      BuildArrows();
      BuildPlate(oppPlate, cpu);
      BuildPlate(myPlate, me);
      BuildHand();
      BuildLabels();
      BuildPrayers();
      UpdatePhaseBar();
      BuildButtons(r);
      // ヒントは人間の出番だけ出す。通常は下端、攻撃先の指定中や相手側の候補が
      // 半数を超える選択では上端に出す。
      string rawState = phaseSub.text;
      // The hint is the trimmed text after the full-width bar in the phase label; with no bar
      // there is no hint.
      int pipe = rawState.IndexOf('｜');
      string hint = pipe >= 0 ? rawState[(pipe + 1)..].Trim() : "";
      bool showHint = introRunning || (r != null && r.Player == me && hint.Length > 0
        && (r.Kind != ReqKind.Main || IsAttackStep(r)));
      hintRT.gameObject.SetActive(showHint);
      // Two colour codes in the phase text are replaced with other colours in the hint text.
      hintText.text = hint.Replace("#ffe27a", "#b05a00").Replace("#aaaaaa", "#557799");
      if (showHint)
      {
        int upper = r != null && r.Candidates != null
          ? r.Candidates.Count(o => o is Card c && c.Owner == cpu || o == cpu)
          : 0;
        // Example: 5 candidates with 3 on the opponent's side gives 6 > 5, so the hint goes to the
        // top edge.
        bool top = introRunning || (atkCard != null && atkTargeting)
          || (r != null && r.Kind == ReqKind.Choose && r.Candidates != null
             && r.Candidates.Count > 0 && upper * 2 > r.Candidates.Count);
        hintRT.anchorMin = hintRT.anchorMax = hintRT.pivot =
          top ? new Vector2(0.5f, 1) : new Vector2(0.5f, 0);
        hintRT.anchoredPosition = top ? new Vector2(0, -8) : new Vector2(0, 218);
      }
      BuildLog();
      // The modal is not rebuilt while a popup is open.
      if (!popupOpen) BuildModal(r);
      // The game-over screen waits until no request is pending.
      if (g.Over && !gameOverShown && human.Pending == null) ShowGameOver();
    }

    // モーダルで答える問いか。バトルゾーンのカードだけが候補の選択は盤面で直接選ぶ。
    bool NeedsModal(Request r)
    {
      if (r == null) return false;
      if (r.Kind == ReqKind.YesNo) return true;
      if (r.Kind == ReqKind.Choose && r.Tag == "breakShield") return true;
      if (r.Kind == ReqKind.Choose && r.Tag == "payMana") return true;
      // Any candidate that is not a battle-zone card forces a modal; when every candidate is a
      // battle-zone card, the pick is made on the board.
      if (r.Kind == ReqKind.Choose) return r.Candidates.Any(o => !(o is Card c && c.Zone == Zone.Battle));
      return false;
    }

    /// <summary>
    /// In the attack step any card with an action counts; in other Main steps only cards with a
    /// Play action do.
    /// </summary>
    bool IsCand(Card c) => shownReq switch
    {
      { Kind: ReqKind.Main } r when IsAttackStep(r) => r.Actions.Any(a => a.Card == c),
      { Kind: ReqKind.Main } r => r.Actions.Any(a => a.Card == c && a.Kind == ActionKind.Play),
      { Kind: ReqKind.Choose } r => !NeedsModal(r) && r.Candidates.Contains(c),
      { Kind: ReqKind.Block } r => r.Candidates.Contains(c),
      _ => false,
    };
    Color? Glow(Card c)
    {
      var r = shownReq;
      if (dbgPick != null)
      {
        // Debug picking overrides all other glow: unselected battle cards that aren't staged glow
        // as candidates.
        if (!dbgSel.Contains(c)) return c.InBattle && !c.Staged ? CandColor : null;
        return SelColor;
      }
      if (c == dragHintTarget) return new Color(0.4f, 0.8f, 1f);
      if (r is { Kind: ReqKind.Choose } && !NeedsModal(r))
      {
        if (!sel.Contains(c)) return IsCand(c) ? CandColor : null;
        return SelColor;
      }
      if (atkCard != null && IsAttackStep(r))
      {
        if (c == atkCard) return new Color(1f, 0.6f, 0.2f);
        if (!atkTargeting) return null;
        if (atkTarget is Card tc && c == tc) return SelColor;
        if (c.InBattle && CanTarget(c)) return AttackColor;
        return null;
      }
      if (unitDragging && pressCard != null && IsAttackStep(r))
      {
        if (c == pressCard) return new Color(1f, 0.6f, 0.2f);
        if (r.Actions.Any(a => a.Card == pressCard && a.Target == c)) return AttackColor;
        return null;
      }
      if (r?.Kind == ReqKind.Block)
      {
        if (c == r.Attacker) return AttackColor;
        if (c == blockPick) return SelColor;
        if (r.Candidates.Contains(c)) return BlockColor;
      }
      // Candidates in the master zone get gold rather than the usual candidate colour.
      if (c.InMasterZone && IsCand(c)) return MD.HLGold;
      if (IsCand(c)) return IsAttackStep(r) ? AttackColor : CandColor;
      // An attacking card with no other highlight glows in its Civ colour from Assets3D, moved 20%
      // toward white.
      if (c.Attacking) return Color.Lerp(Assets3D.ColorOf(c.Def.Civ), Color.white, 0.2f);
      return null;
    }

    // 攻撃矢印：攻撃中のカードから攻撃先へ。
    // ドラッグ中のカード・選択中の攻撃も同じ線で示す。
    void BuildArrows()
    {
      var list = new List<(Vector3 a, Vector3 b, Color c)>();
      foreach (Card a in cpu.Battle.Concat(me.Battle))
      {
        if (!a.Attacking) continue;
        // For the attacker of the shown block request, the request's target is used; otherwise the
        // game's attack target, falling back to the owner's opponent.
        object target = shownReq is { Kind: ReqKind.Block } r && r.Attacker == a
          ? r.AttackTarget : g.AttackTarget ?? g.Opp(a.Owner);
        // Any non-card target draws the arrow to the opponent player's point.
        list.Add((board.FocusPoint(a), (target as Card) is Card c2 ? board.FocusPoint(c2)
          : board.PlayerPoint(g.Opp(a.Owner)),
          new Color(1f, 0.3f, 0.1f)));
      }
      if (unitDragging && pressCard != null)
      {
        // The drag arrow ends slightly above the dragged world point.
        list.Add((board.FocusPoint(pressCard), dragWorld + Vector3.up * 0.3f, new Color(1f, 0.9f, 0.3f)));
      }
      if (atkCard != null && atkTarget != null)
      {
        list.Add((board.FocusPoint(atkCard),
          (atkTarget as Card) is Card tc2 ? board.FocusPoint(tc2) : board.PlayerPoint(cpu),
          new Color(1f, 0.5f, 0.15f)));
      }
      // The arrow list is rebuilt from scratch on each call.
      board.SetArrows(list);
    }
  }
}
