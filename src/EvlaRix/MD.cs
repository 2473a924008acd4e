/*
 * Builds a procedural UI look by generating textures pixel by pixel and assembling Unity UI
 * objects from them. Each texture getter generates its texture on first access and caches it,
 * either in a static field or, for the yin-yang textures, in a dictionary keyed by colour. The
 * builders (Background, Button, TopBar, Transition and the gold frame helpers) stack RawImage and
 * Image children in a set order, because later siblings draw on top. Highlight colours pass
 * through HL to become a rim, body and core colour triple. That triple is written to the same
 * shader properties either through a shared MaterialPropertyBlock for renderers or on a separate
 * material for each UI graphic.
 */
using System.Collections.Generic;using UnityEngine;using UnityEngine.UI;using UnityEngine.EventSystems;
namespace EvlaRix{
// UI theme: dark navy, hex grid, cyan neon. Most textures are procedural.
public static partial class MD{
public static readonly Color Navy=new Color(0.02f,0.05f,0.12f),Deep=new Color(.01f,.02f,.05f),Cyan=new Color(.35f,.85f,1f),CyanDim=new Color(.25f,.6f,.85f,.55f),Gold=new Color(1f,.84f,.45f),Glass=new Color(.04f,.09f,.18f,.88f),TextSub=new Color(.7f,.82f,.95f);
public static readonly Color HLBlue=new Color(0,.75f,1),HLGold=new Color(1,.8f,.3f),HLYellow=new Color(1,.92f,.25f);
/// <summary>
/// Sums the absolute RGB differences and ignores alpha, so (0,.78,1) against HLBlue gives .03 and
/// counts as near.
/// </summary>
static bool Near(Color a,Color b){return Mathf.Abs(a.r-b.r)+Mathf.Abs(a.g-b.g)+Mathf.Abs(a.b-b.b)<0.05f;}
/// <summary>
/// The three known highlight colours get fixed palettes, and any other colour derives its body 30%
/// and its core 65% toward white. For example, red (1,0,0) yields body (1,.3,.3) and core
/// (1,.65,.65).
/// </summary>
public static (Color rim,Color body,Color core)HL(Color c){if(Near(c,HLBlue))return(new Color(0,.35f,1),new Color(0,1,.99f),new Color(.6f,.62f,1));
if(Near(c,HLGold))return(new Color(.93f,.6f,0),new Color(1,.91f,.5f),new Color(.71f,.69f,0));
if(Near(c,HLYellow))return(new Color(1,.85f,.05f),new Color(1,1,.45f),new Color(1,.78f,.12f));
return(c,Color.Lerp(c,Color.white,.3f),Color.Lerp(c,Color.white,.65f));}
public static readonly Color WaGold=new Color(.82f,.6f,.16f);
/// <summary>
/// Shared by YinYang and YinYang2, with keys built from RGB hex only, so colours that differ only
/// in alpha share one texture. A single-colour key has no underscore, so it cannot match a
/// two-colour key.
/// </summary>
static readonly Dictionary<string,Texture2D>yinyang=new Dictionary<string,Texture2D>();
// Two-tone variant: one half tinted from a, the other from b, with a light seam outline.
public static Texture2D YinYang2(Color a,Color b){string k=ColorUtility.ToHtmlStringRGB(a)+"_"+ColorUtility.ToHtmlStringRGB(b);Texture2D t;if(yinyang.TryGetValue(k,out t)&&t!=null)return t;int sz=256;t=new Texture2D(sz,sz,TextureFormat.RGBA32,true);t.wrapMode=TextureWrapMode.Clamp;
// The rim colour is the midpoint of a and b, darkened 55% toward black.
Color hi=Color.Lerp(Color.Lerp(a,b,.5f),Color.black,.55f);
Color bodyA=Color.Lerp(a,Color.black,.1f);Color bodyB=Color.Lerp(b,Color.white,.12f);
for(int y=0;y<sz;y++)for(int x=0;x<sz;x++){
// p maps pixel centres into [-1,1]. One pixel spans 1/128 in r, so aa fades alpha from 1 to 0
// across the last pixel inside the unit circle.
Vector2 p=new Vector2((x+.5f)/sz*2-1,(y+.5f)/sz*2-1);float r=p.magnitude,aa=Mathf.Clamp01((1-r)*sz*.5f);
bool sideA=p.x>0;
float dU=Vector2.Distance(p,new Vector2(0,.5f)),dL=Vector2.Distance(p,new Vector2(0,-.5f));
// Order matters: the lobes override the left/right split, and the .14-radius eyes then override
// the lobes with the opposite side.
if(dU<.5f)sideA=true;if(dL<.5f)sideA=false;
if(dU<.14f)sideA=false;if(dL<.14f)sideA=true;
Color col=sideA?bodyA:bodyB;
// The gloss peaks at the upper-left point (-.35,.4) and falls to zero about 1.11 away from it.
float gloss=Mathf.Clamp01(1-Vector2.Distance(p,new Vector2(-.35f,.4f))*.9f);
col=Color.Lerp(col,Color.white,gloss*.25f);
// Darkening starts at r=.75. At r=.92 it reaches (.17*1.2)*.35, about 7%.
col=Color.Lerp(col,Color.black,Mathf.Clamp01((r-.75f)*1.2f)*.35f);
// Approximates distance to the S seam. The upper circle counts only on its left half and the lower
// circle only on its right half, because the +1 pushes the other half out of range.
float edge=Mathf.Min(Mathf.Abs(dU-.5f)+(p.x<0?0:1),Mathf.Abs(dL-.5f)+(p.x>0?0:1));
// Pixels within .025 of the seam are pulled 70% toward white, which draws the light outline;
// YinYang has no such step.
if(r<.92f&&edge<.025f)col=Color.Lerp(col,Color.white,.7f);
// Beyond r=.92 the flat rim colour replaces all shading.
if(r>.92f)col=hi;
col.a=aa;t.SetPixel(x,y,col);}
t.Apply();yinyang[k]=t;return t;}
// Procedural yin-yang: tinted half and near-white half with swapped eyes,
// spherical shading and a dark rim.
public static Texture2D YinYang(Color c){string k=ColorUtility.ToHtmlStringRGB(c);Texture2D t;
if(yinyang.TryGetValue(k,out t)&&t!=null)return t;
// The texture is 256 square with mipmaps and clamped wrapping, so a scaled-down icon does not
// sample across its edges.
int sz=256;t=new Texture2D(sz,sz,TextureFormat.RGBA32,true);t.wrapMode=TextureWrapMode.Clamp;
Color light=new Color(.98f,.98f,.97f),hi=Color.Lerp(c,Color.black,.55f);
Color aCol=Color.Lerp(c,Color.black,.1f),bCol=light;
for(int y=0;y<sz;y++)for(int x=0;x<sz;x++){
Vector2 p=new Vector2((x+.5f)/sz*2-1,(y+.5f)/sz*2-1);float r=p.magnitude;
float aa=Mathf.Clamp01((1-r)*sz*.5f);
bool sideA=p.x>0;
// S-curve seam: upper lobe is A, lower lobe is B; eyes override.
float dU=Vector2.Distance(p,new Vector2(0,.5f)),dL=Vector2.Distance(p,new Vector2(0,-.5f));
if(dU<.5f)sideA=true;if(dL<.5f)sideA=false; // top dot lies in B, bottom dot in A
if(dU<.14f)sideA=false;if(dL<.14f)sideA=true;
Color col=sideA?aCol:bCol;
// spherical shading + specular
float gloss=Mathf.Clamp01(1-Vector2.Distance(p,new Vector2(-.35f,.4f))*.9f);
col=Color.Lerp(col,Color.white,gloss*.25f);
col=Color.Lerp(col,Color.black,Mathf.Clamp01((r-.75f)*1.2f)*.35f);
if(r>.92f)col=hi;
col.a=aa;t.SetPixel(x,y,col);}
t.Apply();yinyang[k]=t;return t;}
// Shared highlight material built from the MDHighlight shader.
static Material hlMat;public static Material HighlightMat=>hlMat?hlMat:hlMat=new Material(Resources.Load<Shader>("Shaders/MDHighlight"));
public static void SetHighlight(Renderer r,Color c,float intensity,float phase,Vector2 cardHalf){
// Reads the renderer's current block first so that properties set elsewhere survive. One static
// block is reused for every renderer to avoid allocating per call.
if(hlMpb==null)hlMpb=new MaterialPropertyBlock();var t=HL(c);r.GetPropertyBlock(hlMpb);
hlMpb.SetColor("_Rim",t.rim);hlMpb.SetColor("_Color",t.body);hlMpb.SetColor("_Color2",t.core);
hlMpb.SetFloat("_Intensity",intensity);hlMpb.SetFloat("_Phase",phase);
hlMpb.SetVector("_CardHalf",new Vector4(cardHalf.x,cardHalf.y,0,0));r.SetPropertyBlock(hlMpb);}
static MaterialPropertyBlock hlMpb;
// UI highlight: a private copy of the highlight material per graphic.
public static Material NewHighlightUI(Color c,Vector2 cardHalf,float phase){var m=new Material(HighlightMat);SetHighlightUI(m,c,cardHalf,phase,1f);return m;}
/// <summary>
/// Writes the same property names as SetHighlight, so UI graphics and renderers drive the shader
/// identically; z and w of _CardHalf are zero.
/// </summary>
public static void SetHighlightUI(Material m,Color c,Vector2 cardHalf,float phase,float intensity){var t=HL(c);m.SetColor("_Rim",t.rim);m.SetColor("_Color",t.body);m.SetColor("_Color2",t.core);m.SetFloat("_Intensity",intensity);m.SetFloat("_Phase",phase);m.SetVector("_CardHalf",new Vector4(cardHalf.x,cardHalf.y,0));}
static Texture2D vgrad,hgrad,radial,streak,hex,ringTex;
/// <summary>
/// Make passes coordinates normalised to 0..1. Here alpha equals y, so the bottom row is
/// transparent and the top row is opaque.
/// </summary>
public static Texture2D VGrad=>vgrad?vgrad:vgrad=Make(4,128,(x,y)=>new Color(1,1,1,y));
public static Texture2D HGrad=>hgrad?hgrad:hgrad=Make(128,4,(x,y)=>new Color(1,1,1,1-x));
/// <summary>
/// d is 0 at the centre and 1 at the edge midpoints, and alpha is (1-d)^2.2. For example, d=.5
/// gives about .22.
/// </summary>
public static Texture2D Radial=>radial?radial:radial=Make(128,128,(x,y)=>{float d=Vector2.Distance(new Vector2(x,y),new Vector2(.5f,.5f))*2;return new Color(1,1,1,Mathf.Pow(Mathf.Clamp01(1-d),2.2f));});
/// <summary>
/// sin² is zero at both horizontal ends and peaks mid-width, and the vertical falloff centres the
/// streak on y=.5.
/// </summary>
public static Texture2D Streak=>streak?streak:streak=Make(128,32,(x,y)=>{float d=Mathf.Pow(Mathf.Sin(x*Mathf.PI),2)*Mathf.Pow(Mathf.Clamp01(1-Mathf.Abs(y-.5f)*2),1.5f);return new Color(1,1,1,d);});
/// <summary>
/// r reaches 1 at the edge midpoints, and ang runs 0..1 around the circle after the +.5 shift.
/// </summary>
public static Texture2D RingTex=>ringTex?ringTex:ringTex=Make(256,256,(x,y)=>{Vector2 p=new Vector2(x-.5f,y-.5f);float r=p.magnitude*2,ang=Mathf.Atan2(p.y,p.x)/(2*Mathf.PI)+.5f;
float core=Mathf.Clamp01(1-Mathf.Abs(r-.93f)/.025f); // thin neon ring
float ring2=Mathf.Clamp01(1-Mathf.Abs(r-.84f)/.012f)*.6f;
// 6 long arc segments around the ring
float marks=(ang*6f)%1f<.72f?1:0;
// fine tick marks on the inner ring
float ticks=(ang*48f)%1f<.25f?1:0;
// Outer arcs and inner ticks are merged by max, so where both are present the brighter one wins.
return new Color(1,1,1,Mathf.Max(core*marks,ring2*ticks));});
public static Texture2D Hex=>hex?hex:hex=MakeHex();

// --- wa skin: seigaiha pattern, trigram ring, gold frame accents ---
static Texture2D seigaiha,bagua;
// Seigaiha: overlapping concentric wave arcs as an alpha mask. Tiles seamlessly (128x64 tile).
public static Texture2D Seigaiha{get{if(seigaiha)return seigaiha;
// Repeat wrap is required, because the 128×64 size matches the pattern's period: 128 horizontally,
// and two 32-px rows with alternating offset vertically.
int W=128,H=64;var t=new Texture2D(W,H,TextureFormat.RGBA32,true);t.wrapMode=TextureWrapMode.Repeat;
// arcs: rows every 32 px, centres every 128 px shifted by 64 on odd rows, radius 64, four rings each
for(int y=0;y<H;y++)for(int x=0;x<W;x++){float fx=x+.5f,fy=y+.5f;
float ring=0;
// Checks up to five rows, starting from the lowest centre within 64 below the pixel. Because of
// the break, the lowest containing circle wins, so lower arcs overlap higher ones. For example,
// fy=10.5 checks rows -1..3 (cy -32..96).
for(int row=Mathf.CeilToInt((fy-64)/32);row<Mathf.CeilToInt((fy-64)/32)+5;row++){
// The double modulo keeps the offset non-negative for negative rows, so row -1 gives
// ((-1%2)+2)%2=1 and an offset of 64.
float cy=row*32f,ox=(((row%2)+2)%2)*64f;
// Snaps to the nearest centre in this row's 128-px spacing.
float cx=Mathf.Round((fx-ox)/128)*128+ox;
float d=Mathf.Sqrt((fx-cx)*(fx-cx)+(fy-cy)*(fy-cy));
if(d>=64)continue;
// Each ring is 16 px wide. The distance to the nearest ring boundary, min(band,1-band)*16, fades
// out over 1.3 px. For example, d=16 gives alpha 1 and d=8 gives 0.
float band=Mathf.Repeat(d/64*4f,1);ring=Mathf.Clamp01(1-Mathf.Min(band,1-band)*64/4/1.3f);break;}
t.SetPixel(x,y,new Color(1,1,1,ring));}
t.Apply();seigaiha=t;return t;}}
// 8 trigrams around a ring; broken lines get a gap in the middle.
public static Texture2D Bagua{get{if(bagua)return bagua;
int W=384;var t=new Texture2D(W,W,TextureFormat.RGBA32,true);t.wrapMode=TextureWrapMode.Clamp;
// bits inner->outer; 0 = broken line
int[][]tri={new[]{1,1,1},new[]{0,1,1},new[]{0,1,0},new[]{0,0,1},new[]{0,0,0},new[]{1,0,0},new[]{1,0,1},new[]{1,1,0}};
float px=2f/W;
// atan2(u,v) measures clockwise from straight up. The +.5 centres sector k on k/8 of a turn, and
// Min(7) guards the wrap edge. a is that sector's centre angle.
for(int y=0;y<W;y++)for(int x=0;x<W;x++){float u=(x+.5f)/W*2-1,v=(y+.5f)/W*2-1;float ang=Mathf.Repeat(Mathf.Atan2(u,v)/(2*Mathf.PI)*8+.5f,8);int k=Mathf.Min(7,Mathf.FloorToInt(ang));float a=k/8f*Mathf.PI*2;
// Rotates into the sector's frame: t2 is the distance outward along the sector centre and p2 is
// the sideways offset, so each bar becomes a straight strip.
float t2=u*Mathf.Sin(a)+v*Mathf.Cos(a),p2=u*Mathf.Cos(a)-v*Mathf.Sin(a);
// Adds three concentric rings at radii .9, .855 and .585, with half-widths of 2.2, 1.1 and 1.6 px;
// the middle ring is at 70% strength.
float alpha=Mathf.Clamp01(1-Mathf.Abs(t2-.9f)/(px*2.2f))+Mathf.Clamp01(1-Mathf.Abs(t2-.855f)/(px*1.1f))*.7f+Mathf.Clamp01(1-Mathf.Abs(t2-.585f)/(px*1.6f))*1f;
// The bars sit at t2 .655, .725 and .795, each ±.021 thick. Their half-lengths grow outward, .15,
// .172 and .194, so the bars widen like a wedge.
for(int i=0;i<3;i++){float pos=.655f+i*.070f,hw=.15f+i*.022f;
float m=Mathf.Clamp01((.021f-Mathf.Abs(t2-pos))/px)*Mathf.Clamp01((hw-Mathf.Abs(p2))/px);
if(tri[k][i]==0)m*=Mathf.Clamp01((Mathf.Abs(p2)-.035f)/px); // split into two bars
alpha+=m;}
// Overlapping ring and bar terms can add past 1, so the sum is clamped.
t.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01(alpha)));}
t.Apply();bagua=t;return t;}}
// Tiled seigaiha backdrop, inserted as the first child of the parent.
public static RawImage WaPattern(Transform parent,Color c,Vector2 size,float scale=1){
var img=Raw(parent,Seigaiha,c,"waPattern");U.Stretch(img.rectTransform,0,0,0,0);
// Sets how many times the tile repeats so that one tile covers 128*scale by 64*scale units. For
// example, 1920×1080 at scale 1 gives 15 by 16.875 repeats.
img.uvRect=new Rect(0,0,size.x/(128*scale),size.y/(64*scale));
// Making it the first sibling draws it behind the parent's existing children.
img.transform.SetAsFirstSibling();return img;}
// Thin gold frame inset from the edges, with a diamond gem at each corner.
public static RectTransform WaFrame(Transform parent,float inset=4,float alpha=.9f,float gem=9){
var root=U.Rect("waFrame",parent);U.Stretch(root,0,0,0,0);
Color col=new Color(WaGold.r,WaGold.g,WaGold.b,alpha);
// Each edge is a 1.5-unit bar anchored along one side and inset from both ends. Raycasts are off,
// so clicks pass through the frame.
void Edge(Vector2 aMin,Vector2 aMax,Vector2 oMin,Vector2 oMax){var e=U.Panel(root,col,"edge");e.raycastTarget=false;var r=e.rectTransform;r.anchorMin=aMin;r.anchorMax=aMax;r.offsetMin=oMin;r.offsetMax=oMax;}
Edge(new Vector2(0,1),new Vector2(1,1),new Vector2(inset,-inset-1.5f),new Vector2(-inset,-inset));
Edge(new Vector2(0,0),new Vector2(1,0),new Vector2(inset,inset),new Vector2(-inset,inset+1.5f));
Edge(new Vector2(0,0),new Vector2(0,1),new Vector2(inset,inset),new Vector2(inset+1.5f,-inset));
Edge(new Vector2(1,0),new Vector2(1,1),new Vector2(-inset-1.5f,inset),new Vector2(-inset,-inset));
// corner gems (diamonds) in a lighter tint
foreach(var ap in new[]{new Vector2(0,0),new Vector2(1,0),new Vector2(0,1),new Vector2(1,1)}){
var d=U.Panel(root,Color.Lerp(col,Color.white,.25f),"gem");d.raycastTarget=false;var r=d.rectTransform;
r.anchorMin=r.anchorMax=ap;r.pivot=new Vector2(.5f,.5f);r.sizeDelta=new Vector2(gem,gem);
// The .75 offset centres each diamond on the midline of the 1.5-wide edges, at the corner where
// two edges meet.
r.anchoredPosition=new Vector2(ap.x<0.5f?inset+.75f:-inset-.75f,ap.y<0.5f?inset+.75f:-inset-.75f);
r.localRotation=Quaternion.Euler(0,0,45);}
return root;}
// Gold ring behind a board, optionally over a tiled seigaiha pattern.
public static void WaRound(Transform parent,float inset,float ringAlpha,Color?pattern,Vector2 size,int at=-1,float patScale=.6f){
if(pattern!=null){
var pat=Raw(parent,Seigaiha,pattern.Value,"waPattern");
// The pattern is inset 3 units more than the ring, so it stays inside the ring.
U.Stretch(pat.rectTransform,inset+3,inset+3,inset+3,inset+3);
pat.uvRect=new Rect(0,0,size.x/(128*patScale),size.y/(64*patScale));
// ignoreLayout stops a layout group on the parent from moving or resizing this background.
pat.gameObject.AddComponent<LayoutElement>().ignoreLayout=true;
// The new child is last, so childCount-1 is always a valid upper bound when at exceeds the child
// count.
if(at>=0)pat.transform.SetSiblingIndex(Mathf.Min(at,parent.childCount-1));}
var bg=U.Panel(parent,new Color(WaGold.r,WaGold.g,WaGold.b,ringAlpha),"waRing");bg.raycastTarget=false;
bg.sprite=DeckEditor.RingSprite;bg.type=Image.Type.Sliced;bg.pixelsPerUnitMultiplier=1.6f;
U.Stretch(bg.rectTransform,inset,inset,inset,inset);
bg.gameObject.AddComponent<LayoutElement>().ignoreLayout=true;
// keep the ring (and if given the pattern) behind the board content
if(at>=0)bg.transform.SetSiblingIndex(Mathf.Min(at+(pattern!=null?1:0),parent.childCount-1));}
// Thin gold line accent near the top or bottom of a section.
public static Image WaLine(Transform parent,bool top,float thickness=2,float alpha=.9f,float offset=0){
var l=U.Panel(parent,new Color(WaGold.r,WaGold.g,WaGold.b,alpha),"waLine");l.raycastTarget=false;
var r=l.rectTransform;float a=top?1f:0f;r.anchorMin=new Vector2(0,a);r.anchorMax=new Vector2(1,a);
// The pivot sits on the same edge as the anchors, so offset always moves the line inward: down for
// top, up for bottom.
r.pivot=new Vector2(.5f,a);r.sizeDelta=new Vector2(0,thickness);r.anchoredPosition=new Vector2(0,top?-offset:offset);
return l;}
static Texture2D Make(int w,int h,System.Func<float,float,Color>f){
var t=new Texture2D(w,h,TextureFormat.RGBA32,false);t.wrapMode=TextureWrapMode.Clamp;
// Dividing by w-1 and h-1 makes the first and last pixels sample exactly 0 and 1. These textures
// have no mipmaps.
for(int y=0;y<h;y++)for(int x=0;x<w;x++)t.SetPixel(x,y,f((float)x/(w-1),(float)y/(h-1)));
t.Apply();return t;}
static Texture2D MakeHex(){
float rt3=Mathf.Sqrt(3f);
// Sized as 6 hex widths (24√3 each, rounded to 249 px) by 4 rows spaced 36 px (144), so the Repeat
// wrap lines up cell rows.
int W=Mathf.RoundToInt(rt3*24*6),H=Mathf.RoundToInt(12*12);
var t=new Texture2D(W,H,TextureFormat.RGBA32,true);t.wrapMode=TextureWrapMode.Repeat;
Vector2[]n={new Vector2(1,0),new Vector2(.5f,rt3/2),new Vector2(-.5f,rt3/2)};
for(int y=0;y<H;y++)for(int x=0;x<W;x++){
// Converts the pixel position to axial hex coordinates for pointy-top cells of size 24.
float fx=(rt3/3*x-y/3f)/24f,fy=(2f/3*y)/24f;
float rx=fx,ry=fy,rz=-fx-fy;
float rrx=Mathf.Round(rx),rry=Mathf.Round(ry),rrz=Mathf.Round(rz);
float dx=Mathf.Abs(rrx-rx),dy=Mathf.Abs(rry-ry),dz=Mathf.Abs(rrz-rz);
// Cube rounding: the coordinate with the largest rounding error is rebuilt from the other two, so
// that x+y+z stays 0.
if(dx>dy&&dx>dz)rrx=-rry-rrz;else if(dz>dy)rrz=-rrx-rry;else rry=-rrx-rrz;
// Converts the rounded cell back to its pixel centre; the row height is 1.5*24=36.
Vector2 c=new Vector2(24*rt3*(rrx+rry/2),36*rry);
Vector2 pIt=new Vector2(x,y)-c;float m=0;foreach(var nn in n)m=Mathf.Max(m,Mathf.Abs(Vector2.Dot(pIt,nn)));
// m is the hex distance along the three edge normals, and the apothem 24√3/2≈20.8 is the edge.
// Alpha is 1 on the edge and fades out within 1.6 px inside.
float d=24*rt3/2-m;
t.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01(1-d/1.6f)));}
t.Apply();return t;}

public static RectTransform Background(RectTransform root,bool circle=true){
// Only the base panel takes raycasts, so clicks landing on empty background stop here. The layers
// after it draw upward in creation order.
var r=U.Panel(root,Deep,"mdbg");U.Stretch(r.rectTransform,0,0,0,0);r.raycastTarget=true;
var bg=r.rectTransform;
var vg=Raw(bg,VGrad,new Color(.05f,.16f,.34f,1),"raw");U.Stretch(vg.rectTransform,0,0,0,0);
var rad=Raw(bg,Radial,new Color(.15f,.45f,.9f,.35f),"raw");
rad.rectTransform.anchorMin=rad.rectTransform.anchorMax=new Vector2(.5f,.42f);
rad.rectTransform.sizeDelta=new Vector2(2200,1500);
var hexR=Raw(bg,Hex,new Color(.45f,.75f,1,.07f),"raw");U.Stretch(hexR.rectTransform,0,0,0,0);
hexR.uvRect=new Rect(0,0,1920f/Hex.width,1080f/Hex.height);
RawImage ma=null;
// When circle is false, ma stays null and MDBackground receives null for Circle.
if(circle){ma=Raw(bg,Assets3D.MagicCircle,new Color(.4f,.75f,1,.09f),"raw");
ma.rectTransform.anchorMin=ma.rectTransform.anchorMax=new Vector2(.5f,.45f);
ma.rectTransform.sizeDelta=new Vector2(1300,1300);}
// bottom shading for hand readability
var sh=Raw(bg,VGrad,new Color(0,0,0,.8f),"raw");sh.rectTransform.anchorMin=new Vector2(0,0);sh.rectTransform.anchorMax=new Vector2(1,.35f);
// A negative uv height flips VGrad, so the shade is darkest at the bottom edge and fades out at
// 35% of the height.
sh.rectTransform.offsetMin=sh.rectTransform.offsetMax=Vector2.zero;var s=sh.uvRect;s.y=1;s.height=-1;sh.uvRect=s;
var drv=r.gameObject.AddComponent<MDBackground>();drv.Circle=ma;drv.Hex=hexR;
return bg;}

public static RawImage Raw(Transform parent,Texture tex,Color c,string name="raw"){
var ri=U.Rect(name,parent).gameObject.AddComponent<RawImage>();ri.texture=tex;ri.color=c;ri.raycastTarget=false;return ri;}
public static Button Button(Transform parent,string text,System.Action onClick,float w,float h,int size=24,Color?accent=null,string sub=null){
// The accent defaults to Cyan. U.Fixed and U.LE are both given the same w and h.
var a=accent??Cyan;var img=U.Panel(parent,new Color(.05f,.11f,.22f,.92f),"mdbtn");U.Fixed(img.rectTransform,w,h);U.LE(img.gameObject,w,h);
// vertical accent gradient inside
var grad=Raw(img.transform,VGrad,new Color(a.r*.6f,a.g*.6f,a.b*.6f,.35f));U.Stretch(grad.rectTransform,0,0,0,0);
// left accent edge
var edge=U.Panel(img.transform,new Color(a.r,a.g,a.b,.9f),"edge");edge.raycastTarget=false;
var er=edge.rectTransform;er.anchorMin=new Vector2(0,0);er.anchorMax=new Vector2(0,1);er.pivot=new Vector2(0,.5f);er.sizeDelta=new Vector2(5,0);er.anchoredPosition=Vector2.zero;
var bottom=U.Panel(img.transform,new Color(a.r,a.g,a.b,.5f),"line");bottom.raycastTarget=false;
var br=bottom.rectTransform;br.anchorMin=new Vector2(0,0);br.anchorMax=new Vector2(1,0);br.pivot=new Vector2(.5f,0);br.sizeDelta=new Vector2(0,2);br.anchoredPosition=Vector2.zero;
U.Outline(img.gameObject,new Color(a.r,a.g,a.b,.35f),1.5f);
// The shine starts fully transparent, is half the button width and is anchored at the left edge;
// it is handed to MDHover.
var shine=Raw(img.transform,Streak,new Color(1,1,1,0),"shine");shine.rectTransform.anchorMin=new Vector2(0,0);shine.rectTransform.anchorMax=new Vector2(0,1);shine.rectTransform.sizeDelta=new Vector2(w*.5f,0);
// RectMask2D clips the children, including the shine, to the button rectangle.
img.gameObject.AddComponent<RectMask2D>();
var label=U.Label(img.transform,text,size,Color.white,sub!=null?TextAnchor.LowerLeft:TextAnchor.MiddleCenter,true,10);
// With a subtitle, the label takes the top 58% and the subtitle the bottom 42% at 55% size, so
// size 24 gives 13.
if(sub!=null)U.Anchor(label.rectTransform,0,.42f,1,1,0);else U.Stretch(label.rectTransform,10,2,10,2);
if(sub!=null){label.rectTransform.offsetMin=new Vector2(26,0);label.rectTransform.offsetMax=new Vector2(-10,-4);}
label.fontStyle=FontStyle.Bold;label.gameObject.AddComponent<Shadow>().effectColor=new Color(0,0,0,.7f);
if(sub!=null){
var subL=U.Label(img.transform,sub,Mathf.RoundToInt(size*.55f),TextSub,TextAnchor.UpperLeft,true,9);
U.Anchor(subL.rectTransform,0,0,1,.42f,0);subL.rectTransform.offsetMin=new Vector2(28,4);subL.rectTransform.offsetMax=new Vector2(-10,0);}
// Colour components above 1 make the hover tint brighten the panel rather than darken it.
var b=img.gameObject.AddComponent<Button>();var cl=b.colors;cl.highlightedColor=new Color(1.25f,1.25f,1.3f);cl.pressedColor=new Color(.75f,.8f,.9f);cl.fadeDuration=.08f;b.colors=cl;
if(onClick!=null)
{
// The sound is chosen from the label text and plays before onClick; with a null onClick no
// listener is added, so the click plays no sound.
b.onClick.AddListener(()=>{SFX.Play(SFX.ButtonSound(text),0.8f,1f);onClick();});
}
var mh=img.gameObject.AddComponent<MDHover>();
mh.Shine=shine;mh.Edge=edge;mh.Accent=a;mh.Width=w;
return b;}

// Full-width top bar, height 86, gradient, accent streak, optional back button.
public static RectTransform TopBar(RectTransform root,string title,System.Action back){
var bar=U.Rect("topbar",root);bar.anchorMin=new Vector2(0,1);bar.anchorMax=new Vector2(1,1);bar.pivot=new Vector2(.5f,1);bar.sizeDelta=new Vector2(0,86);bar.anchoredPosition=Vector2.zero;
// Samples only the upper 75% of VGrad, so the bar is never fully transparent at its bottom.
var bg=Raw(bar,VGrad,new Color(.02f,.06f,.14f,.95f));U.Stretch(bg.rectTransform,0,0,0,0);bg.uvRect=new Rect(0,.25f,1,.75f);
var line=U.Panel(bar,new Color(Cyan.r,Cyan.g,Cyan.b,.6f),"line");line.raycastTarget=false;line.rectTransform.anchorMin=new Vector2(0,0);line.rectTransform.anchorMax=new Vector2(1,0);line.rectTransform.sizeDelta=new Vector2(0,2);line.rectTransform.pivot=new Vector2(.5f,0);
var streak=Raw(bar,Streak,new Color(Cyan.r,Cyan.g,Cyan.b,.5f));streak.rectTransform.anchorMin=new Vector2(0,0);streak.rectTransform.anchorMax=new Vector2(.6f,0);streak.rectTransform.sizeDelta=new Vector2(0,14);streak.rectTransform.pivot=new Vector2(.5f,.5f);
float lx=24;
// The back button is 70×56 at x=24. The title then starts at 114, which clears the button's right
// edge at 94 with a 20-unit gap.
if(back!=null){var bb=Button(bar,"◀",back,70,56,26);bb.GetComponent<RectTransform>().anchorMin=bb.GetComponent<RectTransform>().anchorMax=new Vector2(0,.5f);bb.GetComponent<RectTransform>().pivot=new Vector2(0,.5f);bb.GetComponent<RectTransform>().anchoredPosition=new Vector2(24,0);lx=24+90;}
var t=U.Label(bar,title,34,Color.white,TextAnchor.MiddleLeft,false,8);
// The title spans the left 70% of the bar.
t.rectTransform.anchorMin=new Vector2(0,0);t.rectTransform.anchorMax=new Vector2(.7f,1);t.rectTransform.offsetMin=new Vector2(lx,0);t.rectTransform.offsetMax=Vector2.zero;
t.fontStyle=FontStyle.Bold;t.gameObject.AddComponent<Shadow>().effectColor=new Color(0,0,0,.8f);
return bar;}

// Wipe: solid navy cover with a tilted cyan streak, animated by MDWipe.
public static void Transition(RectTransform canvas){
var root=U.Rect("mdwipe",canvas);U.Stretch(root,0,0,0,0);
// The CanvasGroup starts with blocksRaycasts off, and it is passed to MDWipe along with the
// streak.
var cg=root.gameObject.AddComponent<CanvasGroup>();cg.blocksRaycasts=false;
var bg=U.Panel(root,Navy,"bg");U.Stretch(bg.rectTransform,0,0,0,0);bg.raycastTarget=false;
var streak=Raw(root,Streak,new Color(Cyan.r,Cyan.g,Cyan.b,.9f));
// The 3200-unit streak, tilted 18°, is much wider than the canvas it is built for.
streak.rectTransform.anchorMin=streak.rectTransform.anchorMax=new Vector2(.5f,.5f);streak.rectTransform.sizeDelta=new Vector2(3200,220);streak.rectTransform.localRotation=Quaternion.Euler(0,0,18);
root.gameObject.AddComponent<MDWipe>().Init(cg,streak.rectTransform);}
}
}
