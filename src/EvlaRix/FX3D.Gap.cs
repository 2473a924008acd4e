/*
 * Plays the "スキマ送り" card effect as one coroutine on the partial FX3D component, then removes the
 * card and the cards stacked under it from the board. It runs in five timed phases that use up all
 * of dur: the slit opens (10%), the vortex opens (16%), the vortex holds (10%), everything is
 * sucked in (42%), and the vortex closes (22%). The hole, the two swirl quads, the eyes and the
 * ribbons are created early and shared by later phases through the local Vortex function and
 * closures. The strips and the unit copy are built from each card's saved or current pose before
 * the real objects are hidden. Board removal comes only after every effect object has been
 * destroyed.
 */
using System;using System.Collections;using System.Collections.Generic;using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Melranex;

namespace EvlaRix {
public partial class FX3D:MonoBehaviour {
  //スキマ送り(Gap)
  //起動時:カード本体が上面に紫のスリットを開いて中央に集まり、紫の渦になる(打ち上げなどはしない)。
  //解決: 渦の中から白い目の群れと黒い帯(リボン)が湧き、本体は帯に解けて渦に消え、渦も閉じる。
  //末尾の同種カード(Under=前のおやつ達)も同じ渦に連続で吸い込まれて消える(見世物にしない)。
  IEnumerator Gap(GameEvent e,float dur){
    //本体の現在姿勢を保存する。
    var bo=board.Obj(e.C);if(bo==null)yield break;SFX.Play("gap");bo.Dying=true;
    // The pose is saved now because the root is hidden later, and the first body's strips are
    // placed from these values.
    Vector3 bp=bo.T.position;Quaternion bq=bo.T.rotation;Vector3 cs=bo.T.lossyScale;
    // The board focus point is used only when a unit is shown with visibility above 0.5; otherwise
    // the point is 0.4 above the card.
    Vector3 focus=bo.UnitHolder!=null&&bo.UnitVis>0.5f?board.FocusPoint(e.C):bo.T.position+Vector3.up*0.4f;
    Vector3 center=focus+Vector3.up*1.15f;Quaternion rot=FaceCam*Quaternion.Euler(0,0,-10);
    // Subtracting the camera forward puts the swirls slightly toward the camera, so they draw over
    // the hole.
    Vector3 fwd=board.Cam.transform.forward;
    var purple=new Color(0.8f,0.35f,1f);Vignette(new Color(0.45f,0.1f,0.7f,0.5f),dur);
    GlowPopup("スキマ送り",purple,UIPos(center)+new Vector2(0,170),44,40,dur);
    //起動: 上面にスリットを描いて押し広げ、足元に紫の暗がりが覗く
    var pool=Fx.Quad(fxRoot,new Vector3(bp.x,0.03f,bp.z),Quaternion.Euler(90,0,0),Vector3.zero,Assets3D.Soft,new Color(0.12f,0f,0.2f,0),false);
    var slit=TopQuad(center,rot,MD.Streak,Color.white);var slitGlow=TopQuad(center,rot,MD.Streak,purple);
    // Height saturates at t≈0.16 and width at t≈0.24, so the slit gets taller before it reaches
    // its full 3.8 width.
    yield return Tween(dur*0.1f,t=>{float w=Mathf.SmoothStep(0,1,Mathf.Clamp01(t*4.2f)),h=Mathf.SmoothStep(0,1,Mathf.Clamp01(t*6.2f));
      slit.transform.localScale=new Vector3(3.8f*w,0.16f+0.5f*h,1);slitGlow.transform.localScale=new Vector3(4.1f*w,0.05f+0.72f*h,1);slitGlow.GetComponent<Renderer>().material.mainTextureOffset=new Vector2(Time.time*0.5f,0);
      Fx.Tint(pool,new Color(0.12f,0f,0.2f,0.55f*h));});
    //渦になって消える: 黒い楕円の穴が広がりながら回る。目の群れが内側から湧き起こり
    Sparks(center,purple,16,6,0.3f,false,0.45f);
    var hole=Assets3D.QuadObj("gap",fxRoot,Assets3D.Alpha(GapVoidTex)).transform;hole.position=center;hole.rotation=rot;hole.localScale=Vector3.zero;
    var swirl=Fx.Quad(fxRoot,center-fwd*0.02f,rot,Vector3.zero,GapSwirlTex,new Color(0.7f,0.3f,1f,0),true);
    var swirl2=Fx.Quad(fxRoot,center-fwd*0.03f,rot,Vector3.zero,GapSwirlTex,new Color(1f,0.5f,0.9f,0),true);
    //渦の開き具合(s:脈動, w:幅, h:高さ)と回転
    void Vortex(float s,float w,float h){
      hole.localScale=new Vector3(4.5f*w,3.8f*w*h,1)*s;swirl.transform.localScale=new Vector3(3.9f*w,3.4f*w*h,1)*s;swirl2.transform.localScale=new Vector3(3.6f*w,3.1f*w*h,1)*s;
      float spin=Time.time*190;swirl.GetComponent<MeshRenderer>().material.SetFloat("_Rot",Mathf.Deg2Rad*spin);
      swirl2.GetComponent<MeshRenderer>().material.SetFloat("_Rot",Mathf.Deg2Rad*(-spin*0.7f));}
    // There are seven eye offsets, and each becomes one eye quad.
    var offs=new Vector3[]{new Vector3(-0.56f,0.04f,0.40f),new Vector3(-0.27f,0.30f,0.34f),new Vector3(-0.20f,-0.28f,0.44f),new Vector3(0.10f,0.12f,0.52f),
      new Vector3(0.36f,0.32f,0.33f),new Vector3(0.42f,-0.22f,0.42f),new Vector3(0.68f,0.02f,0.30f)};
    // Each entry holds the transform, its offset, a random phase from 0 to 1, and a tilt from -25
    // to 25 degrees.
    var eyes=new List<(Transform,Vector3,float,float)>();
    foreach(var o in offs){var eo=Assets3D.QuadObj("gapEye",fxRoot,Assets3D.Alpha(GapEyeTex)).transform;eo.localScale=Vector3.zero;
      eyes.Add((eo,o,UnityEngine.Random.value,UnityEngine.Random.Range(-25f,25f)));}
    //黒いリボン: 細長い帯が渦から生え、渦へ引き込まれる
    var ribbons=new List<Transform>();
    foreach(var side in new[]{-1f,1f}){var rb=Assets3D.QuadObj("ribbon",fxRoot,Assets3D.Alpha(RibbonTex)).transform;rb.localScale=Vector3.zero;
      ribbons.Add(rb);}
    // Repeats the Vortex scaling without the pulse: width is full at t=0.2 and height at t=0.125.
    yield return Tween(dur*0.16f,t=>{float w=Mathf.SmoothStep(0,1,Mathf.Clamp01(t*5)),h=Mathf.SmoothStep(0,1,Mathf.Clamp01(t*8));
      hole.localScale=new Vector3(4.5f*w,3.8f*w*h,1);swirl.transform.localScale=new Vector3(3.9f*w,3.4f*w*h,1);swirl2.transform.localScale=new Vector3(3.6f*w,3.1f*w*h,1);
      float spin=Time.time*190;swirl.GetComponent<MeshRenderer>().material.SetFloat("_Rot",Mathf.Deg2Rad*spin);
      swirl2.GetComponent<MeshRenderer>().material.SetFloat("_Rot",Mathf.Deg2Rad*(-spin*0.7f));
      // The x and y of cr are divided by 600 to scale the eye offsets; the easing only starts
      // after t=0.15.
      var cr=MD.EaseOutC(600,180,Mathf.SmoothStep(0,1,Mathf.Clamp01((t-0.15f)/0.85f)));
      // The wobble is sin·tilt+0.6·tilt, so it ranges from -0.4 to 1.6 times tilt.
      foreach(var (eye,off,ph,tilt) in eyes){float tw=Mathf.Sin(t*9+ph*5)*tilt+tilt*0.6f;
        // At w=0 an eye is 0.3975 by 0.2475; at w=1 it is 0.33 by 0.33.
        eye.localScale=new Vector3(0.33f+0.2f*(1-w),0.33f,1)*(0.75f+0.25f*w);
        eye.position=center+rot*(Vector3.Scale(off,new Vector3(cr.x/600f,cr.y/600f,1))*MD.PxScale(42)+new Vector3(0,0,0.01f));
        eye.rotation=rot*Quaternion.Euler(0,0,tw);}
      // Ribbon 1 starts 0.1 later, so at t=1 its p2 is only (1-0.3)/0.8=0.875.
      for(int i=0;i<ribbons.Count;i++){var rb=ribbons[i];float s=i==0?-1f:1f,p2=Mathf.SmoothStep(0,1,Mathf.Clamp01((t-0.2f-0.1f*i)/0.8f));
        // The EaseOutC01 argument is constant per ribbon, so only p2 changes the size, and the
        // height reaches 0 when p2 is 1.
        rb.localScale=new Vector3(0.2f+15f*MD.EaseOutC01(0.2f+0.04f*i)*(1-p2*0.55f),0.16f*(1-p2),1);
        rb.position=center+rot*(s*new Vector3(0.7f-12.5f*p2,(s>0?0.1f:-0.1f)+0.1f*p2*Mathf.Sin(p2*16+i),0.06f));
        rb.rotation=rot*Quaternion.Euler(0,0,-s*(12-120*p2));}});
    //スリットを閉じ、紫の筋が本体の方へ流れる
    Destroy(slit);Destroy(slitGlow);
    // Four wisps leave from random points within ±1.14 along the slit and end near the focus.
    for(int k=0;k<4;k++)StartCoroutine(Wisp(center+rot*new Vector3(UnityEngine.Random.Range(-1f,1f)*3.8f*0.3f,0,0),focus+UnityEngine.Random.insideUnitSphere*0.3f,new Color(0.55f,0.15f,0.85f),dur*0.1f,0.3f,0.3f));
    yield return Tween(dur*0.1f,t=>Vortex(1,1,1));
    //末尾で残っているおやつカード(Under=前のおやつ達)も連続で吸い込まれて渦に消える(見世物にしない)
    float diez=Board3D.CardSize.y*Mathf.Abs(cs.y);
    var strips=new List<(Transform,Vector3,float,float,Quaternion,float)>();
    // Index 0 is always the main card and uses the pose saved at the start.
    var bodies=new List<(Card,CardObj)>{(e.C,bo)};
    // Only stacked cards that have a board object with a root are included, and they are marked
    // Dying like the main card.
    foreach(var u in e.C.Under.ToList()){var uo=board.Obj(u);if(uo!=null&&uo.Root!=null){uo.Dying=true;bodies.Add((u,uo));}}
    for(int bi=0;bi<bodies.Count;bi++){var bodyEnt=bodies[bi];var c=bodyEnt.Item1;var o=bodyEnt.Item2;
      Texture ftex=o.FaceTex!=null?o.FaceTex:Assets3D.CardFace(c);
      var pos=bi==0?bp:o.T.position;     //本体は保存した姿勢、積まれているカードは今の姿勢
      var brot=bi==0?bq:o.T.rotation;var bcs=bi==0?cs:o.T.lossyScale;
      var bw=Board3D.CardSize.x*Mathf.Abs(bcs.x);var bh=Board3D.CardSize.y*Mathf.Abs(bcs.y);
      //カードの絵柄を横に切った帯にする
      for(int i=0;i<12;i++){const int rows=12;
        var sGo=Assets3D.QuadObj("gapStrip",fxRoot,Assets3D.UnlitMat,new Rect(0,i/(float)rows,1,1f/rows));
        Assets3D.SetTex(sGo.GetComponent<MeshRenderer>(),ftex);
        var lpos=new Vector3(0,((i+0.5f)/rows-0.5f)*bh,0);
        sGo.transform.rotation=brot;sGo.transform.position=pos+brot*lpos+Vector3.up*(0.03f-0.004f*bi);
        sGo.transform.localScale=new Vector3(bw,bh/rows,1);
        strips.Add((sGo.transform,sGo.transform.position,(rows-1-i)*0.03f+UnityEngine.Random.Range(0f,0.03f)+0.07f*bi,
          i%2==0?-1:1,brot,bw));}
      // The main card's unit and shadow are handled below, after the unit is copied.
      o.Root.SetActive(false);if(bi>0){if(o.UnitHolder!=null)o.UnitHolder.gameObject.SetActive(false);if(o.Shadow!=null)o.Shadow.gameObject.SetActive(false);}}
    Transform wisp=null;
    // The copy keeps its world transform; its threshold, 0.05, is lower than the 0.5 used for the
    // focus point.
    if(bo.UnitHolder!=null&&bo.UnitVis>0.05f)wisp=Instantiate(bo.UnitHolder.gameObject,fxRoot,true).transform;
    if(bo.UnitHolder!=null)bo.UnitHolder.gameObject.SetActive(false);if(bo.Shadow!=null)bo.Shadow.gameObject.SetActive(false);
    var wp0=wisp!=null?wisp.position:Vector3.zero;var ws0=wisp!=null?wisp.localScale:Vector3.one;
    //吸い込み
    //渦に落ちる直前の溜め
    var charge=Fx.Particles(fxRoot,center,purple,Assets3D.Star,0,0.5f,0.16f,-3,true,70,null,2.2f,0,new Color(0.5f,0.2f,1f),true,0.5f,false);
    var swirlTrail=Fx.Particles(fxRoot,focus,purple,Assets3D.Soft,0,0.45f,0.45f,0.3f,true,60,null,0.25f,0,new Color(0.4f,0.1f,0.7f),true,0.5f,false);
    board.FovKick(3);
    // Timed by Time.time in a loop instead of Tween, so the vortex can pulse each frame.
    float suck=dur*0.42f;float t0=Time.time;var camR=board.Cam.transform.right;
    while(Time.time-t0<suck){float t=Time.time-t0;
      Vortex(1+0.05f*Mathf.Sin(t*20),1,1);
      Fx.Tint(pool,new Color(0.12f,0,0.2f,0.5f*(1-t/suck)));
      foreach(var (strip,pos0,del,side,brot,w) in strips){if(strip==null)continue;
        // The travel time is 55% of suck with a floor of 0.05; for example, dur=2 gives 0.462 s. A
        // strip stays still until its delay passes.
        float q=Mathf.Clamp01((t-del)/Mathf.Max(0.05f,suck*0.55f));if(q<=0)continue;
        // Squaring q accelerates the strip along a quadratic curve whose apex is raised 0.7 and
        // pushed 0.9 to the strip's side of the camera.
        float k=q*q;Vector3 apex=(Vector3.Lerp(pos0,center,0.5f)+Vector3.up*0.7f+camR*side*0.9f);
        strip.position=Vector3.Lerp(Vector3.Lerp(pos0,apex,k),Vector3.Lerp(apex,center,k),k);
        strip.rotation=Quaternion.Slerp(brot,rot*Quaternion.Euler(0,0,side*60),k);
        strip.localScale=new Vector3(w*(1-0.92f*k),diez/12f*(1-0.6f*k),1);
        // Once destroyed, the strip compares equal to null on later frames and is skipped.
        if(q>=1)Destroy(strip.gameObject);}
      // The unit copy reaches the center at 75% of the suck, and its height bulges mid-way through
      // sin(k·π).
      if(wisp!=null){float k=Mathf.Clamp01(t/(suck*0.75f));float ke=k*k;
        wisp.position=Vector3.Lerp(wp0,center,ke);
        wisp.localScale=new Vector3(ws0.x*(1-0.93f*ke),ws0.y*(1+0.4f*Mathf.Sin(k*3.1416f))*(1-0.9f*ke),ws0.z);
        swirlTrail.transform.position=wisp.position+Vector3.up*0.5f*(1-ke);}
      yield return null;}
    //消失
    foreach(var (strip,pos0,del,side,brot,w) in strips)if(strip!=null)Destroy(strip.gameObject);
    if(wisp!=null)Destroy(wisp.gameObject);
    // Emission stops first, and the objects are destroyed a second later so emitted particles can
    // fade.
    if(charge!=null){charge.Stop();swirlTrail.Stop();Destroy(charge.gameObject,1);Destroy(swirlTrail.gameObject,1);}
    Destroy(pool);
    //幕: 渦が閉じて消え、一本の線に細って終わる
    board.Shake(0.12f,0.15f);Sparks(center,purple,20,7,0.2f,false,0.45f);
    var closeLine=TopQuad(center,rot,MD.Streak,Color.white);closeLine.transform.localScale=Vector3.zero;
    // Everything shrinks linearly with a=1-t, while the closing line only starts at t=0.3 and
    // thins as it widens.
    yield return Tween(dur*0.22f,t=>{float a=1-t;
      hole.localScale=new Vector3(4.5f*a,3.8f*a,1);swirl.transform.localScale=new Vector3(3.9f*a,3.4f*a,1);swirl2.transform.localScale=new Vector3(3.6f*a,3.1f*a,1);
      foreach(var (eye,off,ph,tilt)in eyes)eye.localScale=new Vector3(0.48f*a,0.16f*a,1);
      foreach(var rb in ribbons)rb.localScale=new Vector3(10*a,0.08f*a,1);
      float thin=MD.EaseOutC01(Mathf.Clamp01((t-0.3f)/0.7f));
      closeLine.transform.localScale=new Vector3(3.8f*thin,0.05f*(1-thin),1);});
    Fx.Particles(fxRoot,center,Color.white,Assets3D.Star,18,0.5f,0.2f,3,false,0,null,0.1f,0,purple,true,0.5f,false);
    StartCoroutine(Shock(center,purple,2.2f,0.3f,false,null));
    Destroy(closeLine);Destroy(hole.gameObject);Destroy(swirl);Destroy(swirl2);
    foreach(var (eye,off,ph,tilt) in eyes)Destroy(eye.gameObject);
    foreach(var rb in ribbons)Destroy(rb.gameObject);
    // Cards leave the board only after their visuals are gone.
    foreach(var (card,obj) in bodies)board.Remove(card);
  }
}
}
