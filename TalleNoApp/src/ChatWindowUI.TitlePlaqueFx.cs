/*
 * Draws animated backgrounds for title labels, builds the overlay shown when a title is claimed,
 * and holds small tutorial helpers. Each Fx effect sets static colours, gets a canvas from FxBack
 * and gives it a Draw callback that reads a captured `now`. FxLoop feeds the elapsed time into
 * `now` and requests a repaint, so drawing reads only that stored time. TitlePlaqueFx builds an
 * element tree, records it in `_gacha` and hands every piece to a TitleClaimFxState, whose Tick,
 * click handler and draw callbacks run the sequence. The tutorial helpers decide whether a step's
 * target can be shown and keep a per-name "seen" flag in PlayerPrefs.
 */
using System; using System.Collections; using System.Collections.Generic; using System.Text; using System.Globalization; using TalleNo.Net; using UnityEngine; using UnityEngine.UIElements; using UnityEngine.UIElements.Experimental; using UnityEngine.Networking;
namespace TalleNo.App {
public partial class ChatWindowUI:MonoBehaviour {

void FxAbyss(VisualElement tg,Label lb) {tg.style.backgroundColor=new Color(0.03f,0.05f,0.14f);lb.style.color=new Color(0.85f,0.93f,1);
    // The fixed seed 5 gives the same particle layout every time. Each particle gets a horizontal
    // position from 0 to 1, a rise speed of 4–12 px/s and a phase from 0 to 2π.
    var cv=FxBack(tg);float now=0;float[] x0=new float[14],sp=new float[14],ph=new float[14];var r=new System.Random(5);for(int i=0;i<14;i++){x0[i]=(float)r.NextDouble();sp[i]=4+(float)r.NextDouble()*8;ph[i]=(float)r.NextDouble()*6.28f;}
    cv.Draw=(p,W,H)=>{float t=now;
        // Five faint ripple lines drift down at 5 px/s and wrap over H+4, so each re-enters 2 px
        // above the top.
        for(int i=0;i<5;i++){float wy=((i*(H/5f))+t*5)%(H+4)-2;float a=0.1f+0.06f*Mathf.Sin(t+i);
            p.strokeColor=new Color(0.45f,0.6f,0.95f,a);p.lineWidth=1;p.BeginPath();p.MoveTo(new Vector2(0,wy));p.LineTo(new Vector2(W*0.3f,wy+1.5f));p.LineTo(new Vector2(W*0.7f,wy-1));p.LineTo(new Vector2(W,wy+1));p.Stroke();}
        // Particles rise and wrap over H+6. With H=20, sp=6, ph=0 and t=2: 12%26=12, so
        // py=20-12+3=11.
        for(int i=0;i<14;i++){float py=H-((t*sp[i]+ph[i]*10f)%(H+6))+3;float px=x0[i]*W+Mathf.Sin(t*1.5f+ph[i])*2;p.fillColor=new Color(0.85f,0.95f,1f,0.35f+0.45f*Mathf.Abs(Mathf.Sin(t*2+ph[i])));FxRect(p,px,py,1.2f,1.2f);}};
    // The label pulses between 0.4 and 1.0 opacity in step with the canvas, using the same
    // interval the other effects pass.
    FxLoop(tg,(t)=>{now=t;lb.style.opacity=0.7f+0.3f*Mathf.Sin(t*1.2f);cv.MarkDirtyRepaint();},33);}
void FxSonic(VisualElement tg,Label lb) {tg.style.backgroundColor=new Color(0.05f,0.2f,0.6f);lb.style.color=Color.white;
    // Seed 3 fixes the streak rows, start offsets and lengths (6–20 px).
    var cv=FxBack(tg);float now=0;float[] y0=new float[12],p0=new float[12],len=new float[12];var r=new System.Random(3);for(int i=0;i<12;i++){y0[i]=(float)r.NextDouble();p0[i]=(float)r.NextDouble();len[i]=6+(float)r.NextDouble()*14;}
    cv.Draw=(p,W,H)=>{float t=now;
        // Longer streaks move faster and are brighter: len 10 gives 150 px/s and alpha 0.325. The
        // wrap width and the -len-5 offset let a streak start fully off the left edge.
        for(int i=0;i<12;i++){float sp=90+len[i]*6;float x=((p0[i]*W+t*sp)%(W+len[i]+10f))-len[i]-5;float y=1+y0[i]*(H-2);
            FxLine(p,new Vector2(x,y),new Vector2(x+len[i],y),new Color(1,1,1,0.15f+0.35f*(len[i]/20f)),1);}
        // The ring crosses from -6 to W+6 every 2.2 s and bobs ±2 px, about two bobs per pass.
        float ph=(t%2.2f)/2.2f;float mx=-6+ph*(W+12);float my=H*0.5f+Mathf.Sin(ph*12.5f)*2;
        p.strokeColor=new Color(1f,0.85f,0.25f,0.95f);p.lineWidth=1.5f;p.BeginPath();p.Arc(new Vector2(mx,my),3.2f,Angle.Degrees(0),Angle.Degrees(360),ArcDirection.Clockwise);p.Stroke();
        // A small dot circles the ring's centre at radius 2.2, turning at 12 rad/s.
        p.fillColor=new Color(1,1,0.8f,0.9f);p.BeginPath();p.Arc(new Vector2(mx+Mathf.Cos(t*12)*2.2f,my+Mathf.Sin(t*12)*2.2f),0.8f,Angle.Degrees(0),Angle.Degrees(360),ArcDirection.Clockwise);p.Fill();};
    FxLoop(tg,(t)=>{now=t;cv.MarkDirtyRepaint();},33);}
void FxSea(VisualElement tg,Label lb) {tg.style.backgroundColor=new Color(0.08f,0.42f,0.75f);lb.style.color=Color.white;
    var cv=FxBack(tg);float now=0;
    cv.Draw=(p,W,H)=>{float t=now;
        // There are two wave lines: the front one at 62% of the height and the back one at 80%.
        // `ph` is the spatial frequency, `fr` scales scroll speed and `amp` is the height in px.
        for(int L=0;L<2;L++){float baseY=H*(L==0?0.62f:0.8f);float amp=L==0?1.6f:1.1f;float fr=L==0?18:12;float ph=L==0?0.35f:0.5f;
            p.strokeColor=new Color(1,1,1,L==0?0.55f:0.35f);p.lineWidth=1.2f;p.lineCap=LineCap.Round;p.BeginPath();
            // Points are sampled every 2 px. The first point starts the path and the rest extend
            // it.
            for(float x=0;x<=W;x+=2){var pt=new Vector2(x,baseY+Mathf.Sin(x*ph-t*fr*0.2f)*amp);if(x==0)p.MoveTo(pt);else p.LineTo(pt);}p.Stroke();}
        p.fillColor=new Color(0.85f,0.12f,0.12f,0.9f);FxRect(p,0,H-2.5f,W,2.5f);
        float pulse=0.7f+0.3f*Mathf.Sin(t*3);
        // Three halos are drawn largest first (radii 8.6, 6.4, 4.2), with alpha scaled by the
        // 0.4–1.0 pulse. The solid core at (W-8, 4) goes on top.
        for(int i=3;i>=1;i--){p.fillColor=new Color(1,0.9f,0.4f,0.12f*pulse);p.BeginPath();p.Arc(new Vector2(W-8,4),2+i*2.2f,Angle.Degrees(0),Angle.Degrees(360),ArcDirection.Clockwise);p.Fill();}
        p.fillColor=new Color(1,0.95f,0.6f,0.95f);p.BeginPath();p.Arc(new Vector2(W-8,4),2.2f,Angle.Degrees(0),Angle.Degrees(360),ArcDirection.Clockwise);p.Fill();};
    FxLoop(tg,(t)=>{now=t;cv.MarkDirtyRepaint();},33);}
void FxCoffee(VisualElement tg,Label lb) {tg.style.backgroundColor=new Color(0.27f,0.16f,0.1f);lb.style.color=new Color(1f,0.93f,0.8f);
    var cv=FxBack(tg);float now=0;
    cv.Draw=(p,W,H)=>{float t=now;
        // Each band is closed down to both bottom corners so the area under the wave is filled.
        p.fillColor=new Color(0.78f,0.55f,0.32f,0.55f);p.BeginPath();p.MoveTo(new Vector2(0,H));for(float x=0;x<=W;x+=2)p.LineTo(new Vector2(x,H*0.68f+Mathf.Sin(x*0.25f+t*2)*1.2f));p.LineTo(new Vector2(W,H));p.ClosePath();p.Fill();
        p.fillColor=new Color(0.95f,0.85f,0.7f,0.35f);p.BeginPath();p.MoveTo(new Vector2(0,H));for(float x=0;x<=W;x+=2)p.LineTo(new Vector2(x,H*0.84f+Mathf.Sin(x*0.3f-t*1.6f)*1.0f));p.LineTo(new Vector2(W,H));p.ClosePath();p.Fill();
        // Three wisps sit at 25/50/75% of the width and are offset by 0.37 of a cycle, about 3 s
        // long. The fade rises over the first 15% and falls over the rest: cyc 0.075 and cyc 0.575
        // both give 0.5.
        for(int i=0;i<3;i++){float cyc=(t*0.33f+i*0.37f)%1f;float fx=W*(0.25f+i*0.25f);float fade=cyc<0.15f?cyc/0.15f:1-(cyc-0.15f)/0.85f;
            p.strokeColor=new Color(1,1,1,0.55f*fade);p.lineWidth=1.3f;p.lineCap=LineCap.Round;p.BeginPath();
            // Each wisp has 11 points spanning 7 px vertically. It rises by up to 0.9·H over its
            // cycle, and its sway widens from 2 to 4 px toward the top.
            for(int s=0;s<=10;s++){float sh=s/10f;float py=H*0.7f-cyc*H*0.9f-sh*7;float px=fx+Mathf.Sin(sh*6+t*3+i)*(2f+2*sh);if(s==0)p.MoveTo(new Vector2(px,py));else p.LineTo(new Vector2(px,py));}p.Stroke();}
        // A shape of two circles over a downward triangle shows only in the first 2 s of each 5 s
        // cycle. During that time it rises 6 px and fades out.
        float bcyc=t%5f/5f;if(bcyc<0.4f){float bp=bcyc/0.4f;float kx=W*0.85f,ky=H*0.75f-bp*6;float sz=2.2f;Color bc=new Color(1f,0.95f,0.85f,0.9f*(1-bp));
            p.fillColor=bc;p.BeginPath();p.Arc(new Vector2(kx-sz*0.5f,ky-sz*0.3f),sz*0.55f,Angle.Degrees(0),Angle.Degrees(360),ArcDirection.Clockwise);p.Fill();
            p.BeginPath();p.Arc(new Vector2(kx+sz*0.5f,ky-sz*0.3f),sz*0.55f,Angle.Degrees(0),Angle.Degrees(360),ArcDirection.Clockwise);p.Fill();
            p.BeginPath();p.MoveTo(new Vector2(kx-sz*1.02f,ky-sz*0.1f));p.LineTo(new Vector2(kx+sz*1.02f,ky-sz*0.1f));p.LineTo(new Vector2(kx,ky+sz*1.1f));p.ClosePath();p.Fill();}};
    FxLoop(tg,(t)=>{now=t;cv.MarkDirtyRepaint();},33);}
void FxKick(VisualElement tg,Label lb) {var baseC=new Color(0.4f,0.06f,0.08f);tg.style.backgroundColor=baseC;lb.style.color=new Color(1,0.95f,0.7f);
    var cv=FxBack(tg);float now=0;
    cv.Draw=(p,W,H)=>{float now2=now;float cyc=now2%0.9f;
        // The seed comes from the 0.9 s beat index, so bolts hold still across repaints within a
        // beat and change on the next one. For example, now=2.0 is beat 2, which gives seed 69.
        var rnd=new System.Random((int)(now2/0.9f)*31+7);
        // During the first 0.25 s of a beat there are three bright bolts, otherwise one dimmer
        // bolt. Each climbs from the bottom in four jittered segments: ±4 px sideways and 2–5 px
        // up each.
        int bolts=cyc<0.25f?3:1;for(int b=0;b<bolts;b++){float bx=(float)rnd.NextDouble()*W;float by=H-1;
            Color c=new Color(1f,0.92f,0.3f,cyc<0.25f?0.95f:0.5f);p.strokeColor=c;p.lineWidth=1.2f;p.lineCap=LineCap.Round;p.BeginPath();p.MoveTo(new Vector2(bx,by));
            for(int s=0;s<4;s++){bx+=((float)rnd.NextDouble()-0.5f)*8;by-=2+(float)rnd.NextDouble()*3;p.LineTo(new Vector2(bx,by));}p.Stroke();}
        // The bottom glow strip flashes from full to nothing over the same 0.25 s window.
        float fl=cyc<0.25f?(1-cyc/0.25f):0f;p.fillColor=new Color(1f,0.85f,0.3f,0.12f+0.25f*fl);FxRect(p,0,H-4,W,4);
    };
    // The background flash uses the same `t % 0.9` as Draw, so it stays in sync with the bolts.
    FxLoop(tg,(t)=>{now=t;float cyc=t%0.9f;tg.style.backgroundColor=Color.Lerp(baseC,new Color(0.6f,0.15f,0.1f),cyc<0.25f?(1-cyc/0.25f):0f);cv.MarkDirtyRepaint();},33);}
  void TitlePlaqueFx(TitleClaimResult r)
  { if (_gacha != null || r == null) return;
    // Tier is clamped to 0–5. Tier 4 is gold and tier 5 is special; both count as big.
    int tr = Mathf.Clamp(r.tier, 0, 5);
    bool gold = tr == 4, special = tr == 5, big = tr >= 4;
    var plaque = Resources.Load<Texture2D>(special ? "title/plaque_special" : gold ? "title/plaque_gold" : "title/plaque_basic");
    Color tc = TierColor(tr);
    var soft = FxSoft();
    // The plaque height keeps the texture's aspect ratio at 300 px wide, so a 600×132 texture
    // gives 66. Without a texture it falls back to 66.
    float PH = plaque != null ? 300f * plaque.height / plaque.width : 66f;
    var o = new VisualElement(); o.AddToClassList("gacha"); o.AddToClassList("tpfx");
    o.style.backgroundColor = new Color(0, 0, 0, 0);
    o.style.overflow = Overflow.Hidden;
    var dim = FxEl(o, null); dim.style.left = 0; dim.style.top = 0; dim.style.right = 0; dim.style.bottom = 0;
    dim.style.backgroundColor = new Color(0.02f, 0.03f, 0.05f, 0f);
    // `cam` is a 380×640 stage with its origin at the top-left. Scaling or moving it carries the
    // plaque, texts and rays together.
    var cam = FxEl(o, null); cam.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(0), Length.Percent(0)));
    FxPlace(cam, 0, 0, 380, 640);
    var raysCv = new FxCanvas(); cam.Add(raysCv);
    var glow = FxEl(cam, soft); glow.style.opacity = 0;
    // The plaque is centred horizontally (40 to 340) on y=290. It pivots on its bottom-centre.
    var plBox = FxEl(cam, null); FxPlace(plBox, 40, 290 - PH / 2, 300, PH); plBox.style.opacity = 0;
    plBox.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(new Length(150, LengthUnit.Pixel), new Length(PH, LengthUnit.Pixel)));
    var pl = FxEl(plBox, plaque); FxPlace(pl, 0, 0, 300, PH);
    // Only lower tiers are tinted, using the tier colour mixed 45% toward white.
    if (!big) pl.style.unityBackgroundImageTintColor = Color.Lerp(tc, Color.white, 0.45f);
    // `clip` is the inner 80% width by the middle 56% height. The rotated sweep starts outside it
    // at x=-60, so it stays hidden until it moves.
    var clip = FxEl(plBox, null); FxPlace(clip, 30, PH * 0.22f, 240, PH * 0.56f); clip.style.overflow = Overflow.Hidden;
    var sweep = FxEl(clip, null); FxPlace(sweep, -60, -20, 34, PH + 40);
    sweep.style.backgroundColor = new Color(1, 1, 1, 0.5f); sweep.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(20)));
    var nameL = new Label(""); nameL.AddToClassList("tp-name"); nameL.pickingMode = PickingMode.Ignore;
    nameL.style.position = Position.Absolute; nameL.style.left = 0; nameL.style.right = 0; nameL.style.top = 0; nameL.style.bottom = 0;
    nameL.style.color = gold ? new Color(0.34f, 0.18f, 0.02f) : Color.white;
    if (gold) nameL.AddToClassList("tp-name-gold");
    plBox.Add(nameL);
    var head = new Label("칭호 획득"); head.AddToClassList("tp-head"); head.pickingMode = PickingMode.Ignore;
    head.style.position = Position.Absolute; head.style.left = 0; head.style.right = 0;
    // The header sits 44 px above the plaque top, and the reward line sits 46 px below its bottom.
    head.style.top = 290 - PH / 2 - 44; head.style.opacity = 0;
    cam.Add(head);
    var chip = new Label(TierNames[tr]); chip.AddToClassList("tp-chip"); chip.pickingMode = PickingMode.Ignore;
    chip.style.backgroundColor = special ? new Color(0.08f, 0.08f, 0.1f) : tc; chip.style.opacity = 0; cam.Add(chip);
    // The reward label stays empty when there is no reward.
    var rw = new Label(r.reward != null && r.reward.Length > 0 ? "보상  " + RewardText(r.reward) : "");
    rw.AddToClassList("tp-rw"); rw.pickingMode = PickingMode.Ignore;
    rw.style.position = Position.Absolute; rw.style.left = 0; rw.style.right = 0;
    rw.style.top = 290 + PH / 2 + 46; rw.style.opacity = 0;
    cam.Add(rw);
    // The tip and the front canvas are added to the overlay rather than `cam`, so camera
    // transforms leave them alone. The front canvas is added last, so it draws above everything
    // else.
    var tip = new Label("눌러서 닫기"); tip.AddToClassList("ap-skip"); tip.pickingMode = PickingMode.Ignore;
    tip.style.opacity = 0; o.Add(tip);
    var frontCv = new FxCanvas(); o.Add(frontCv);
    // `_gacha` is set here, which makes the guard at the top reject re-entry while the overlay is
    // up.
    _gacha = o; _root.Add(o);
    // Timing starts from real time, independent of Time.timeScale.
    var fx = new TitleClaimFxState { owner = this, r = r, big = big, special = special, tc = tc, PH = PH, over = o, cam = cam, dim = dim,
      plBox = plBox, glow = glow, sweep = sweep, nameL = nameL, head = head, chip = chip, rw = rw, tip = tip, raysCv = raysCv, frontCv = frontCv,
      rnd = new System.Random(), parts = new List<FxQ>(), confs = new List<FxConf>(), shakes = new List<(float, float, float)>(),
      lastReal = Time.realtimeSinceStartup };
    o.RegisterCallback<ClickEvent>(fx.OnClick);
    raysCv.Draw = fx.DrawRays; frontCv.Draw = fx.DrawFront;
    // Tick runs every 16 ms, and the job handle is kept on the state.
    fx.job = o.schedule.Execute(fx.Tick).Every(16);
  }

  /// <summary>
  /// The last three tutorial steps are indexed from the end, so with 10 steps they are 7, 8 and 9.
  /// </summary>
  static int TutEnhStep { get { return TutSteps.Length - 3; } }      // 강화 안내 단계
  static int TutChestStep { get { return TutSteps.Length - 2; } }
  static int TutLastStep { get { return TutSteps.Length - 1; } }

  bool TutSkip(TutStep st)
  { if (st.free || string.IsNullOrEmpty(st.target)) return false;
    var tgt = _root.Q(st.target);
    if (tgt == null || tgt.panel == null) return true;
    for (var v = tgt; v != null; v = v.parent) if (v.resolvedStyle.display == DisplayStyle.None) return true;
    return false; }
/// <summary>
/// The key is PrefTut followed by the user name. With no `_chat` the key is PrefTut alone, and only
/// the value 1 counts as seen.
/// </summary>
bool TutorialSeen(){return PlayerPrefs.GetInt(PrefTut+_chat?.MyName,0)==1;}
void MarkTutorialSeen(){PlayerPrefs.SetInt(PrefTut+_chat?.MyName,1);PlayerPrefs.Save();}
/// <summary>
/// The parameterless overload passes false.
/// </summary>
void StartTutorial(){StartTutorial(false);}
}}
