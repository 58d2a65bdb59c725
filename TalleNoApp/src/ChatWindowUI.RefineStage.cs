/*
 * Builds the refine screen in the chat window's sheet and runs the refine request from button
 * press to result. BuildRefineStage draws the sockets, value cards and captions, then starts a 16
 * ms tick. That tick animates hammering while _refBusy is set, or replays the last result stored
 * in _refFxAt, _refFxOk, _refFxStar and _refFxId. BuildRefineNeed shows ore, gold and chance, and
 * its button calls RefineStart. RefineStart either sends at once through RefineGo or first plays
 * the full-screen RefineFx overlay. RefineGot holds a result while that overlay is up, and
 * RefineLog writes the fields the stage tick reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalleNo.Core;
using TalleNo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
    public partial class ChatWindowUI : MonoBehaviour {
    // 재련 무대 — 모루 빛살 · 대상 아이콘 · 별 칸 · 감정값 카드 · 결과 캡션
    private void BuildRefineStage(RefTarget cur)
    {
      // Clamped so a zero or negative refineMax still yields one socket and a finite top star.
      var BW = Mathf.Max(1, _s.refineMax);
      var stage = new VisualElement();
      stage.AddToClassList("rf-stage");

      // 모루 빛살
      var glow = new VisualElement();
      glow.AddToClassList("rf-glow");
      glow.pickingMode = PickingMode.Ignore;
      // This is the resting tint; the tick overwrites the alpha each frame while hammering or
      // replaying a result.
      glow.style.backgroundImage = new StyleBackground(FxSoft());
      glow.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, .45f, .18f, .55f));
      stage.Add(glow);

      var anvilTex = Resources.Load<Texture2D>("forge/anvil");
      // The anvil is optional and is simply left out when the texture is not found.
      if (anvilTex != null) { var an = new VisualElement(); an.AddToClassList("rf-anvil"); an.pickingMode = PickingMode.Ignore; an.style.backgroundImage = new StyleBackground(anvilTex); stage.Add(an); }

      // 대상 아이콘 — 두드리는 동안 몸을 떤다
      var art = new ItemArt(cur.id, 76f) { }; art.AddToClassList("rf-art"); stage.Add(art);

      // 별 칸 — 새긴 별 = 빛남, 다음 단계 = 강조, 남은 별 = 흐림
      var socks = new VisualElement(); socks.AddToClassList("rf-socks");
      var sockEls = new List<VisualElement>();
      int i;
      // One socket per star step. For example, with BW 5 and star 2, sockets 0 and 1 are lit,
      // socket 2 is marked next, and sockets 3 and 4 stay dim.
      for (i = 0; i < BW; i++)
      {
        var sk = new VisualElement(); sk.AddToClassList("rf-sock");
        if (i < cur.star) sk.AddToClassList("rf-sock-on");
        else if (i == cur.star) sk.AddToClassList("rf-sock-next");
        // i is declared outside the loop, so the paint lambda needs this per-iteration copy;
        // capturing i would make every socket see the final value BW.
        int idx = i;

        var st = new VisualElement(); st.AddToClassList("rf-sock-star"); st.pickingMode = PickingMode.Ignore;
        // Repainted on demand with the same three states as the classes: gold fill when engraved,
        // faint amber for the next star, near-transparent otherwise.
        st.generateVisualContent += (mgc) =>
        {
          var R = st.contentRect; var c = R.center;
          var p = mgc.painter2D;
          StarRow.StarPath(p, c, R.width * .46f, R.width * .2f);
          bool on = idx < cur.star;
          p.fillColor = on ? new Color32(255, 200, 46, 255) : (idx == cur.star ? new Color(1f, .72f, .2f, .22f) : new Color(1f, 1f, 1f, .07f));
          p.Fill();
        };
        sk.Add(st);

        // sockEls keeps sockets in star order so the effects can address socket star-1 by index.
        socks.Add(sk); sockEls.Add(sk);
      }
      stage.Add(socks);

      // 이름 · 감정값 카드
      var nm = new Label(Items.NameOf(cur.id) + (cur.plus > 0 ? " +" + cur.plus : "")); nm.AddToClassList("rf-name");
      NameColor(nm, Items.RarityOf(cur.id));
      stage.Add(nm);

      var cmp = new VisualElement(); cmp.AddToClassList("rf-cmp");
      foreach (var opt in PickOptions.All)
      {
        // roll is indexed by the option's enum value; a null or short array gives 0, and the
        // option is skipped.
        var jv = cur.roll != null && (int)opt < cur.roll.Length ? cur.roll[(int)opt] : 0f;
        if (jv <= 0f) continue;
        var box = new VisualElement(); box.AddToClassList("rf-cmp-box");
        var k = new Label(ShortOpt(opt) + " 감정값"); k.AddToClassList("rf-cmp-k"); box.Add(k);
        // The current value is the base roll scaled by StarMul(cur.star). The preview line adds
        // jv*refineMul; for example, jv 100 with refineMul .1 at star 2 shows ▲10 (★3).
        var v = new Label(RfText(opt, jv * StarMul(cur.star))); v.AddToClassList("rf-cmp-v"); box.Add(v);
        var up = new Label(cur.star >= BW ? "최고 단계" : "▲" + RfText(opt, jv * _s.refineMul) + " (★" + (cur.star + 1) + ")");
        up.AddToClassList("rf-cmp-u"); box.Add(up);
        cmp.Add(box);
      }
      stage.Add(cmp);
      // 캡션 — 새기기 전엔 별 한 칸의 증가율, 새긴 뒤엔 누적 증가율
      var cap = new Label(cur.star <= 0
        ? "별을 새길 때마다 감정값 +" + Mathf.RoundToInt(_s.refineMul * 100f) + "%"
        : "재련 ★" + cur.star + " · 감정값 +" + Mathf.RoundToInt(cur.star * _s.refineMul * 100f) + "%");
      // With refineMul .08, an unstarred item reads +8%; at star 3 it reads 3*.08*100 = +24%.
      cap.AddToClassList("rf-cap"); stage.Add(cap);

      _sheetBody.Add(stage);
      // Rebuilding replaces the stage, so the old tick is paused before a new one is scheduled
      // below; otherwise it would keep writing to detached elements.
      _refTick?.Pause();

      // 방금 재련 연출 — 성공이면 새긴 별 칸에 불똥, 실패면 아이콘이 흔들리고 칸이 빨개진다.
      //   시트를 다시 빌드해도 이어지도록 시각은 시간으로 고른다.
      bool fxAlive = _refFxId == cur.id && _refFxAt >= 0f && Time.realtimeSinceStartup - _refFxAt < 2.2f;

      // 성공 버스트 — 불똥은 틱 전에 만들고 방향·회전은 미리 굴린다
      var burst = new List<(VisualElement el, Vector2 dir, float spin)>();
      // fxAlive holds only for the same item within 2.2 s of the result. Sparks are made only on
      // success, in socket _refFxStar-1, because the stored star is the new count. Fourteen sparks
      // sit evenly around a circle with ±0.2 rad jitter, 26–48 px reach and 0–90° starting spin.
      if (fxAlive && _refFxOk && _refFxStar >= 1 && _refFxStar <= sockEls.Count)
      {
        var sock = sockEls[_refFxStar - 1];
        for (int k = 0; k < 14; k++)
        {
          var sp = new VisualElement(); sp.AddToClassList("rf-spark"); sp.pickingMode = PickingMode.Ignore;
          sock.Add(sp);
          float ang = k * Mathf.PI * 2f / 14f + UnityEngine.Random.Range(-.2f, .2f), r = UnityEngine.Random.Range(26f, 48f);
          burst.Add((sp, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r, UnityEngine.Random.Range(0f, 90f)));
        }
      }

      // 결과 캡션 — 두드리는 중 · 성공 · 실패를 한 라벨에 고쳐 쓴다
      var status = new Label(); status.AddToClassList("rf-status");
      stage.Add(status);

      // The busy branch returns first, so a pending request always shows hammering instead of an
      // older result. ph cycles 2.6 times a second; hit falls from 1 to 0 over the first 18% of
      // each cycle. At ph .09, hit is .5, the icon drops 1.5 px and the glow alpha reaches .75.
      _refTick = stage.schedule.Execute(() =>
      {
        // 두드리는 중 — 아이콘이 튀고 빛살이 맥박친다
        float t2 = Time.realtimeSinceStartup;
        if (_refBusy)
        {
          float ph = Mathf.Repeat(t2 * 2.6f, 1f), hit = ph < 0.18f ? 1f - ph / 0.18f : 0f;
          art.style.translate = new StyleTranslate(new Translate(
            UnityEngine.Random.Range(-1.5f, 1.5f) * hit, 3f * hit));
          glow.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, .5f, .2f, .55f + .4f * hit));
          status.text = "두드리는 중…"; status.style.opacity = 1f;
          return;
        }
        else
        {
          // Clears the last hammer offset so the icon does not stay displaced once the request
          // ends.
          art.style.translate = new StyleTranslate(new Translate(0f, 0f));
        }

        // With no stored result, or a result for another item, the status is hidden and nothing
        // else is animated.
        if (_refFxAt < 0f || _refFxId != cur.id) { status.style.opacity = 0f; return; }
        float et = t2 - _refFxAt;

        if (_refFxOk)
        {
          if (_refFxStar >= 1 && _refFxStar <= sockEls.Count)
          {
            // 새긴 별 칸 — 부풀었다 자리 잡고, 금빛이 빠진다
            var sock = sockEls[_refFxStar - 1];
            // Piecewise scale: from 2.1 down to .9 over 0–0.18 s, up to 1.08 by 0.34 s, then
            // settling to 1 over 0.2 s. At et .09 the scale is 1.5.
            float sc = et < .18f ? Mathf.Lerp(2.1f, .9f, et / .18f)
                     : et < .34f ? Mathf.Lerp(.9f, 1.08f, (et - .18f) / .16f)
                     : Mathf.Lerp(1.08f, 1f, Mathf.Clamp01((et - .34f) / .2f));
            sock.style.scale = new StyleScale(new Scale(new Vector2(sc, sc)));
            // The socket background starts white and fades to dark gold over 0.45 s.
            float bk = Mathf.Clamp01(1f - et / .45f);
            sock.style.backgroundColor = new StyleColor(Color.Lerp(new Color(.36f, .27f, .05f, 1f), Color.white, bk));

            // 별 폭죽 — 바깥으로 퍼지고 중력으로 떨어지며 비틀린다·사라진다
            foreach (var bsp in burst)
            {
              // bk2 is progress over 0.7 s. Cubic ease-out drives the outward motion, and 10*bk2²
              // px of extra drop imitates gravity. The list is empty when the stage was built
              // after fxAlive expired.
              float bk2 = Mathf.Clamp01(et / .7f), ease = 1f - Mathf.Pow(1f - bk2, 3f);
              bsp.el.style.translate = new StyleTranslate(new Translate(bsp.dir.x * ease, bsp.dir.y * ease + 10f * bk2 * bk2));
              bsp.el.style.rotate = new StyleRotate(new Rotate(bsp.spin + 200f * bk2));
              bsp.el.style.opacity = 1f - bk2;
            }
          }
          glow.style.unityBackgroundImageTintColor = new StyleColor(new Color(1f, .62f, .2f, .55f + .45f * Mathf.Clamp01(1f - et / .8f)));
          status.text = "★" + _refFxStar + " 성공!";
          status.RemoveFromClassList("rf-status-bad"); status.AddToClassList("rf-status-good");
        }
        else
        {
          // 실패 — 아이콘이 흔들리고 다음 칸이 빨개진다
          float k = Mathf.Clamp01(1f - et / .5f);
          // Failure shake: a 60 rad/s sine with 5 px amplitude that decays to zero over 0.5 s.
          art.style.translate = new StyleTranslate(new Translate(Mathf.Sin(et * 60) * 5f * k, 0f));
          // The failed socket is the next one, index _refFxStar. At the top star it is clamped to
          // the last socket.
          int si = Mathf.Clamp(_refFxStar, 0, sockEls.Count - 1);
          if (si < sockEls.Count) sockEls[si].style.backgroundColor = new StyleColor(Color.Lerp(new Color(.17f, .21f, .25f, 1f), new Color(.85f, .22f, .2f, 1f), k));
          glow.style.unityBackgroundImageTintColor = new StyleColor(Color.Lerp(new Color(1f, .45f, .18f, .55f), new Color(.9f, .15f, .15f, .7f), k));
          status.text = "실패… 별은 그대로예요";
          status.RemoveFromClassList("rf-status-good"); status.AddToClassList("rf-status-bad");
        }
        // The status stays fully visible until 1.6 s and fades out by 2.6 s. Resetting _refFxAt
        // afterwards stops this and any later tick from replaying the result.
        status.style.opacity = Mathf.Clamp01(2.6f - et);
        if (et > 2.6f) _refFxAt = -1f;
      }).Every(16);
    }

    /* 재련 재료 — 다음 단계의 재료 칸·골드·성공 확률. 값이 빠지면 기본값으로 돌아간다 */
    private void BuildRefineNeed(RefTarget cur)
    {
      var BW = Mathf.Max(1, _s.refineMax);
      // Once at the top star there is nothing more to show, so only the hint row is added.
      if (cur.star >= BW) { _sheetBody.Add(HintRow("★" + BW + " — 더 새길 별이 없어요.")); return; }
      // The ore id and count come from per-star tables indexed by the current star. Missing
      // entries fall back to ore_moon and a count of 0.
      string oid = _s.refineOreId != null && cur.star < _s.refineOreId.Length ? _s.refineOreId[cur.star] : "ore_moon";
      int needN = _s.refineOreN != null && cur.star < _s.refineOreN.Length ? _s.refineOreN[cur.star] : 0;
      // The chance passes cur.sf, the item's failure count, so earlier failures raise the shown
      // rate.
      int have = BagCount(oid); long gcost = RefineGold(cur.id, cur.star); float chance = RefineChance(cur.star, cur.sf);

      var need = new VisualElement(); need.AddToClassList("rf-need");
      // 광석 칸 — 누르면 그 돌의 안내
      var chip = new VisualElement(); chip.AddToClassList("rf-chip");
      if (have < needN) chip.AddToClassList("rf-chip-bad");
      chip.Add(new ItemArt(oid, 18f));
      var ct = new Label(Items.NameOf(oid) + " " + have + "/" + needN); ct.AddToClassList("rf-chip-t"); chip.Add(ct);
      // StopPropagation keeps the chip click from reaching parent handlers before the ore pop is
      // placed at the chip.
      chip.RegisterCallback<ClickEvent>((ev) => { ev.StopPropagation(); Place(MakePop(oid, 0, null, true), chip); }, TrickleDown.NoTrickleDown);
      need.Add(chip);

      // 골드 칸
      var gc = new VisualElement(); gc.AddToClassList("rf-chip");
      if (_s.gold < gcost) gc.AddToClassList("rf-chip-bad");
      var gt = new Label(GoldShort(gcost) + " 골드"); gt.AddToClassList("rf-chip-t"); gc.Add(gt);
      need.Add(gc);

      var chn = new Label("성공 " + Pct(chance) + (cur.sf > 0 ? "  (실패 " + cur.sf + "번 → 올랐음)" : ""));
      chn.AddToClassList("rf-chance"); need.Add(chn);
      _sheetBody.Add(need);

      // 누르면 새긴다
      bool can = have >= needN && _s.gold >= gcost && !_refBusy;
      string why = have < needN ? Items.NameOf(oid) + " " + (needN - have) + "개 더"
        : _s.gold < gcost ? "골드가 모자라요" : "★" + (cur.star + 1) + " 재련 · " + Pct(chance);
      var fr = new VisualElement(); fr.AddToClassList("confirm-btns");
      // The lambda captures this build's target values; RefineStart checks them again when
      // pressed.
      var go = PopButton(why, () => RefineStart(cur.id, cur.star, cur.plus, cur.roll, cur.slot, cur.at));
      go.AddToClassList("rf-go");
      go.SetEnabled(can);
      fr.Add(go);
      _sheetBody.Add(fr);
      // Adds the floor from which this ore becomes available; the moon ore uses moonFloor, with a
      // minimum of 1.
      string moonStar = oid == "ore_nebula" ? " · 성운석은 230층부터" : oid == "ore_prime" ? " · 태초석은 250층부터"
        : oid == "ore_moon" ? " · 월장석은 " + Mathf.Max(1, _s.moonFloor) + "층부터" : "";   // 광석의 잠금 층
      _sheetBody.Add(HintRow("실패해도 별은 그대로 — 재료만 사라지고 그 장비의 다음 성공률이 +" + Mathf.RoundToInt(_s.refinePity * 100f) + "%p 올라요" + moonStar + "."));
    }

    // ── 재련 ──
    private static string GoldShort(long g) { return g < 100000000L ? (g < 10000L ? g.ToString("N0") : (g / 10000f).ToString("0.#") + "만") : (g / 100000000f).ToString("0.#") + "억"; }
    /// <summary>
    /// Repeats the star, ore and gold checks because RefineAgain calls this without going through
    /// BuildRefineNeed; each failed check reports through OnlyMe and sends nothing.
    /// </summary>
    private void RefineStart(string id, int star, int plus, float[] roll, int slot, int at)
    {
      int BW = Mathf.Max(1, _s.refineMax);
      if (star >= BW) { OnlyMe("이미 ★" + BW + " 입니다."); return; }
      string oid = _s.refineOreId != null && star < _s.refineOreId.Length ? _s.refineOreId[star] : "ore_moon";
      int needN = _s.refineOreN != null && star < _s.refineOreN.Length ? _s.refineOreN[star] : 0;
      if (BagCount(oid) < needN) { OnlyMe(Items.NameOf(oid) + " " + needN + "개가 필요합니다. (지금 " + BagCount(oid) + "개)"); return; }
      long gcost = RefineGold(id, star);
      if (_s.gold < gcost) { OnlyMe("골드가 모자랍니다. (" + gcost.ToString("N0") + " 골드 필요)"); return; }
      // 시트를 다시 빌드해도 같은 장비를 잇도록 대상을 쥐어 둔다
      _refSlot = slot; _refAt = at; _refId = id;
      // A slot of 0 or more selects tab 0, otherwise tab 1, matching how RefTargets is searched in
      // RefineFx and RefineAgain.
      _refTab = slot >= 0 ? 0 : 1;
      // Simple mode skips the overlay and sends the request directly.
      if (Simple) { RefineGo(new RefTarget { id = id, star = star, plus = plus, roll = roll, slot = slot, at = at }); return; }
      // 연출을 거친 뒤 서버에 재련을 보낸다
      RefineFx(id, star, plus, roll, slot, at, () => Act(() => _chat.Refine(at, slot), () => OpenRefineAt(-2, -1)));
    }

    // 재련 연출 무대 — 광석이 솟아 부서지고, 가루가 대상을 돌다 다음 별 칸으로 날아든다. 진행·결과·버튼은 RefineFxScope가 잇는다
    private void RefineFx(string id, int star, int plus, float[] roll, int slot, int at, Action send)
    {
      // Only one overlay may exist; while _gacha is set this returns and send is never invoked.
      if (_gacha != null) return;
      CloseToast(); ClosePop();
      // Clears any held result from a previous run so RefineFxTake and RefineFxFail start fresh.
      _rfxHold = null; _rfxRes = null; _rfxGot = false;
      string oid = _s.refineOreId != null && star < _s.refineOreId.Length ? _s.refineOreId[star] : "ore_moon";
      // Finds the live target to read its failure count for the starting chance. It matches by
      // slot when slot ≥ 0, otherwise by at and id; no match counts as 0 failures.
      var cur = RefTargets(slot >= 0 ? 0 : 1).Find(r => slot >= 0 ? r.slot == slot : r.at == at && r.id == id);
      var fx = new RefineFxScope
      {
        owner = this, send = send, itemId = id, plus = plus, roll = roll, slot = slot, at = at, oreId = oid,
        from = star, to = star + 1, chance0 = RefineChance(star, cur != null ? cur.sf : 0), oreT = ItemArt.Tex(oid),
        rnd = new System.Random(), parts = new List<FxQ>(), flashes = new List<(Color c, float a, float t0, float d)>(),
        shakes = new List<(float a, float t0, float d)>(), fired = new HashSet<string>(), lastReal = Time.realtimeSinceStartup,
        OC = Rarities.Color(Items.RarityOf(oid)), GOLD = new Color32(0xFF, 0xD4, 0x78, 0xFF),
        GOLDL = new Color32(0xFF, 0xEC, 0xB0, 0xFF), MOONB = new Color32(0x6E, 0x9C, 0xFF, 0xFF)
      };
      fx.OC2 = Color.Lerp(fx.OC, Color.white, .5f);
      var gl = FxSoft();
      var over = fx.over = new VisualElement();
      over.AddToClassList("gacha"); over.AddToClassList("rfx");
      over.style.backgroundColor = new StyleColor(new Color(.02f, .025f, .05f, 1f));
      over.style.overflow = Overflow.Hidden;
      // 380×640 무대 — 틱이 가운데로 옮기고 흔든다
      var cam = fx.cam = FxEl(over); FxPlace(cam, 0, 0, 380, 640);
      fx.skyGlow = FxEl(cam, gl); FxPlace(fx.skyGlow, -80f, 60f, 540f, 520f);
      // The dim layer is much larger than the stage so it still covers the view when cam moves.
      fx.dim = FxEl(cam); FxPlace(fx.dim, -400f, -400f, 1180f, 1440f);
      fx.dim.style.backgroundColor = new StyleColor(Color.black);
      // 별 칸 다섯 — 빈 칸은 dustCv가 그리고, 새긴 별은 gems가 덮는다
      fx.dustCv = new FxCanvas(); cam.Add(fx.dustCv);
      // Exactly five sockets regardless of refineMax: x = 190+(i-2)*48 gives 94, 142, 190, 238 and
      // 286, all at y 424.
      fx.sock = new Vector2[5]; fx.gems = new VisualElement[5]; fx.gemGlow = new VisualElement[5];
      for (int i = 0; i < 5; i++)
      {
        fx.sock[i] = new Vector2(190f + (i - 2) * 48f, 424f);
        fx.gemGlow[i] = FxEl(cam, gl);
        fx.gems[i] = new StarRow(1, 1, 28f);
        fx.gems[i].style.position = Position.Absolute;
        FxPlace(fx.gems[i], fx.sock[i].x - 14f, fx.sock[i].y - 14f, 28f, 28f);
        cam.Add(fx.gems[i]);
      }
      // The target socket is clamped to 0..4; star 2 aims at the middle socket (190, 424).
      fx.tgt = fx.sock[Mathf.Clamp(star, 0, 4)];
      // 대상 장비 — 흰 실루엣(itemHot)이 별이 찰 때 달아오른다
      var itT = ItemArt.Tex(id);
      fx.itemGlow = FxEl(cam, gl);
      fx.itemBox = FxEl(cam); FxPlace(fx.itemBox, 134f, 262f, 112f, 112f);
      if (itT != null) FxPlace(FxEl(fx.itemBox, itT), 0, 0, 112f, 112f);
      else fx.itemBox.Add(new ItemArt(id, 112f) { pickingMode = PickingMode.Ignore });
      // A white silhouette laid over the item, built from the same texture, sits on top of the
      // art.
      fx.itemHot = FxEl(fx.itemBox, FxWhite(itT)); FxPlace(fx.itemHot, 0, 0, 112f, 112f);
      fx.beamCv = new FxCanvas(); cam.Add(fx.beamCv);
      // 부술 광석
      fx.oreGlow = FxEl(cam, gl);
      // Without an ore texture, an ItemArt placed absolutely stands in.
      if (fx.oreT != null) fx.oreEl = FxEl(cam, fx.oreT);
      else { fx.oreEl = new ItemArt(oid, 52f) { pickingMode = PickingMode.Ignore }; fx.oreEl.style.position = Position.Absolute; cam.Add(fx.oreEl); }
      fx.shardBox = FxEl(cam); FxPlace(fx.shardBox, 0f, 0f, 380f, 640f);
      fx.frontCv = new FxCanvas(); cam.Add(fx.frontCv);
      var vig = FxEl(over, FxVignette());
      vig.style.left = 0; vig.style.top = 0; vig.style.right = 0; vig.style.bottom = 0;
      fx.flash = FxEl(over);
      fx.flash.style.left = 0; fx.flash.style.top = 0; fx.flash.style.right = 0; fx.flash.style.bottom = 0;
      fx.flash.style.opacity = 0f;
      fx.cap = new Label(""); fx.cap.AddToClassList("fx-cap"); fx.cap.pickingMode = PickingMode.Ignore;
      fx.cap.style.opacity = 0f; over.Add(fx.cap);
      fx.ui = FxEl(over); fx.ui.style.left = 0; fx.ui.style.top = 0; fx.ui.style.right = 0; fx.ui.style.bottom = 0;
      fx.skipTip = new Label("화면을 누르면 바로 결과"); fx.skipTip.AddToClassList("ap-skip");
      fx.skipTip.pickingMode = PickingMode.Ignore; over.Add(fx.skipTip);

      over.RegisterCallback<ClickEvent>(fx.OnClick);
      fx.dustCv.Draw = fx.DrawSockets; fx.beamCv.Draw = fx.DrawBeams; fx.frontCv.Draw = fx.DrawFront;
      // 결과 없이 요청이 끊기면(RefineFxFail) 연출을 닫는다
      _rfxAbort = fx.Close;
      // Setting _gacha marks the overlay as present; together with the rfx class it makes
      // RefineFxRunning true.
      _gacha = over; _root.Add(over);
      fx.job = over.schedule.Execute(fx.Tick).Every(16);
    }

    // 연출의 [이어서]·[다시 각인] — 방금 그 장비를 지금 상태(새 별·실패 누적)로 다시 찾아 재련을 건다
    private void RefineAgain(string id, int slot, int at)
    {
      // Looks the item up again so the new star and failure count are used; if it is gone, the
      // sheet is reopened instead.
      var cur = RefTargets(slot >= 0 ? 0 : 1).Find(r => slot >= 0 ? r.slot == slot : r.at == at && r.id == id);
      if (cur == null) { OpenRefineAt(-2, -1); return; }
      RefineStart(cur.id, cur.star, cur.plus, cur.roll, cur.slot, cur.at);
    }

    // 간단 UI — 연출 없이 곧 보내고, 답이 없으면 8초 뒤 버튼을 풀어 준다
    private void RefineGo(RefTarget cur)
    {
      // Ignores repeat presses while a request is pending.
      if (_refBusy) return;
      // Clearing _refFxAt makes the rebuilt stage show hammering instead of the last result.
      _refBusy = true; _refFxAt = -1f;
      int slot = cur.slot, at = cur.at;
      // The request goes out 550 ms later, leaving time for the hammering animation.
      _root.schedule.Execute(() => Act(() => _chat.Refine(at, slot), () => OpenRefineAt(-2, -1))).ExecuteLater(550);

      // If no reply has cleared _refBusy after 8 s, this frees the button and rebuilds the sheet.
      _root.schedule.Execute(() => { if (_refBusy) { _refBusy = false; OpenRefineAt(-2, -1); } }).ExecuteLater(8000);
      // Rebuilds at once so the stage and button reflect the busy state.
      OpenRefineAt(-2, -1);
    }

    // 서버의 재련 결과 — 연출이 도는 중이면 끝날 때까지 미룬다
    private void RefineGot(RefineResult r)
    { if (RefineFxTake(() => RefineLog(r), r)) return; RefineLog(r); }
    /// <summary>
    /// Timestamps the result so the stage tick replays it. _refFxStar is r.star in both cases: the
    /// new star on success, the unchanged star on failure. The stage then lights socket star-1 on
    /// success or reddens socket star on failure.
    /// </summary>
    private void RefineLog(RefineResult r)
    {
      _refBusy = false; _refFxAt = Time.realtimeSinceStartup;
      _refFxOk = r.success; _refFxStar = r.success ? r.star : r.star; _refFxId = r.id;
      string nm = Items.NameOf(r.id);
      AlertAdd(r.success ? "재련 성공 — " + nm + " ★" + r.star
        : "재련 실패 — " + nm + " ★" + r.star + " 그대로 (" + Items.NameOf(r.ore) + " " + r.oreN + "개 · " + r.gold.ToString("N0") + " 골드)");
    }
    /// <summary>
    /// Aborts the overlay first, then clears the busy flag. The sheet is rebuilt only when the
    /// refine sheet is open.
    /// </summary>
    private void RefineFail()   // 재련 요청이 실패했을 때
    { RefineFxFail();
      if (_refBusy) { _refBusy = false; if (_sheetKey == "재련") OpenRefineAt(-2, -1); } }

    // 연출 중에 온 결과는 쥐어 두고 연출이 끝날 때 넘긴다
    private bool RefineFxRunning => _gacha != null && _gacha.ClassListContains("rfx");
    /// <summary>
    /// Returns false when no refine overlay is up, so the caller handles the result at once.
    /// Otherwise it stores the handler and result, and setting _rfxGot keeps RefineFxFail from
    /// aborting.
    /// </summary>
    private bool RefineFxTake(Action handle, RefineResult r)
    { if (!RefineFxRunning) return false; _rfxHold = handle; _rfxRes = r; _rfxGot = true; return true; }
    /// <summary>
    /// Aborts only when the overlay is running and no result has been held yet.
    /// </summary>
    private void RefineFxFail()  // 결과 없이 끊기면 연출을 멈춘다
    { if (RefineFxRunning && !_rfxGot) _rfxAbort?.Invoke(); }
	}
}
