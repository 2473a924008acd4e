/*
 * Background animators and the one-time deck-editor tutorial. DeckEditTutorial.Show builds an
 * overlay canvas sorted at order 40, then Next walks a fixed list of steps, each setting the talk
 * box position, text and avatar face. Every frame, Update darkens everything except the rectangle
 * that DeckEditor.TutRect returns for the step's focus key, and outlines that rectangle. Clicking
 * the overlay or pressing Space or Return advances. After the last step, or on skip, Finish stores
 * completion when record is set and destroys the overlay.
 */
using UnityEngine;using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melranex;
namespace EvlaRix
{
    public class OrbSpin:MonoBehaviour
    {public float Speed=20f;
        /// <summary>
        /// Rotates clockwise at Speed degrees per unscaled second.
        /// </summary>
        void Update()=>transform.Rotate(0,0,-Speed*Time.unscaledDeltaTime);
    }
    /// <summary>全画面背景の雲を、独立したUV速度で流す</summary>
    public class CloudFlow:MonoBehaviour
    {public Vector2 Speed;public Vector2 Scale=Vector2.one;RawImage img;
        void Start()=>Update();
        void Update(){if(img==null)img=GetComponent<RawImage>();
            // The offset grows linearly with unscaled time, and Scale sets how much of the texture
            // spans the image.
            Vector2 o=Speed*Time.unscaledTime;
            img.uvRect=new Rect(o.x,o.y,Scale.x,Scale.y);}
    }
    /// <summary>初めてデッキ編集を開いた時の案内。アバターが各部を指し示しながら説明する</summary>
    public class DeckEditTutorial:MonoBehaviour
    {public const string DoneKey="tut_deckedit";
        /// <summary>
        /// Stays true until Finish runs with record set and stores 1 under DoneKey.
        /// </summary>
        public static bool Pending=>SavePrefs.GetInt(DoneKey,0)==0;
        /// <summary>
        /// Focus is the key passed to ed.TutRect, and null means no highlight. Expr is clamped to
        /// 0..4. Box gives normalized anchors within root.
        /// </summary>
        class Step{public string Focus;public int Expr;public string Text;public Rect Box;}
        static readonly Rect Bottom=Rect.MinMaxRect(0.2f,0.05f,0.8f,0.31f);
        static readonly List<Step> Steps=new List<Step>
        {new Step{Focus=null,Expr=0,Box=Bottom,Text="ここがデッキ編集よ。\nデッキの組み方、一度だけ教えてあげるわ。ちゃんと聞いてなさいよ？"},
            new Step{Focus="pool",Expr=0,Box=Rect.MinMaxRect(0.03f,0.05f,0.6f,0.31f),Text="右側が、あなたの持っているカードの一覧。\nカードを左クリックするとデッキに入って、右クリックで抜けるわ。\nドラッグで動かしても出し入れできるわよ。"},
            new Step{Focus="search",Expr=0,Box=Rect.MinMaxRect(0.03f,0.05f,0.6f,0.31f),Text="上の欄に文字を入れると、名前・本文・種族で探せるわ。\n「検索」で色やコストを絞って、「並び替え」で順番も変えられるの。"},
            new Step{Focus="detail",Expr=0,Box=Rect.MinMaxRect(0.25f,0.05f,0.95f,0.31f),Text="カードにマウスを乗せると、左にくわしい効果が出るわ。\n入れる前に、よく読んでおきなさい。"},
            new Step{Focus="deck",Expr=0,Box=Rect.MinMaxRect(0.625f,0.05f,0.99f,0.40f),Text="真ん中が今のデッキ。\nデッキはちょうど40枚、\n同じカードは4枚までよ。\n下の陰陽玉で、色のかたよりも\n見られるわ。"},
            new Step{Focus="under",Expr=0,Box=Rect.MinMaxRect(0.2f,0.36f,0.8f,0.62f),Text="「マスター選択」で、デッキの切り札になるマスターを選ぶの。\n選ばなかったら、デッキのブレイカーから自動で決まるわ。\n「空にする」は、デッキを全部抜く時に使いなさい。"},
            new Step{Focus="top",Expr=0,Box=Rect.MinMaxRect(0.2f,0.4f,0.8f,0.66f),Text="最後に、上でデッキに名前を付けて「保存」。\n保存しないで戻ろうとすると確認が出るけど……\n組み終わったら、ちゃんと保存しておくことね。"},
            new Step{Focus=null,Expr=3,Box=Bottom,Text="……まあ、これくらいね。\nあとは自分で色々試して、強いデッキを作りなさい。\n期待してるわよ、魔理沙。"}};
        DeckEditor ed;RectTransform root,spot,box;Image edge;Text text;RawImage face;
        readonly List<Image> dark=new List<Image>();
        /// <summary>
        /// pos is -1 before the first Next and after Finish, and Update ignores any out-of-range
        /// value.
        /// </summary>
        int pos=-1;bool record;
        public int Pos=>pos;public static int StepCount=>Steps.Count;
        public static DeckEditTutorial Show(DeckEditor ed,RectTransform parent,bool record)
        {var go=new GameObject("deckEditTutorial",typeof(RectTransform));
            var root=(RectTransform)go.transform;root.SetParent(parent,false);U.Stretch(root);
            // overrideSorting with order 40 lifts the overlay above canvases with lower orders. A
            // GraphicRaycaster is added only when absent, so the overlay's buttons receive clicks.
            DeckEditor.OwnCanvas(go);var c=go.GetComponent<Canvas>();c.overrideSorting=true;c.sortingOrder=40;
            if(go.GetComponent<GraphicRaycaster>()==null)go.AddComponent<GraphicRaycaster>();
            var d=go.AddComponent<DeckEditTutorial>();d.ed=ed;d.root=root;d.record=record;
            // Build must come first because Next writes to box, text and face.
            d.Build();d.Next();
            return d;}
        void Build()
        {var block=U.Panel(root,new Color(0,0,0,0.001f),"block");
            U.Stretch(block.rectTransform);var bb=block.gameObject.AddComponent<Button>();
            bb.transition=Selectable.Transition.None;bb.onClick.AddListener(Next);
            spot=U.Rect("spot",root);U.Stretch(spot);
            // The four dark panels are sized each frame in Update to surround the hole.
            for(int i=0;i<4;i++){var d=U.Panel(spot,new Color(0.01f,0.03f,0.08f,0.55f),"dark");
                d.raycastTarget=false;dark.Add(d);}
            edge=U.Panel(spot,new Color(1f,0.85f,0.3f,0.9f),"edge");edge.raycastTarget=false;
            edge.sprite=DeckEditor.RingSprite;edge.type=Image.Type.Sliced;edge.pixelsPerUnitMultiplier=0.5f;
            var b=U.Panel(root,GameScreen3D.TalkBoxColor,"box");b.raycastTarget=false;box=b.rectTransform;U.Outline(b.gameObject,GameScreen3D.TalkEdgeColor,3);
            // A uvRect with height -1 flips the gradient vertically.
            var shade=MD.Raw(box,MD.VGrad,new Color(0.6f,0.82f,1f,0.35f),"shade");U.Stretch(shade.rectTransform);shade.uvRect=new Rect(0,1,1,-1);shade.raycastTarget=false;
            // The face pane takes the left 24% of the box, with RectMask2D clipping the portrait.
            // The text starts at 26%.
            var fa=U.Rect("face",box);U.Anchor(fa,0f,0f,0.24f,1f,0f);fa.gameObject.AddComponent<RectMask2D>();
            face=MD.Raw(fa,null,Color.white,"img");face.raycastTarget=false;
            text=U.Label(box,"",25,DeckEditor.Ink,TextAnchor.UpperLeft,false,8);text.raycastTarget=false;
            U.Anchor(text.rectTransform,0.26f,0f,1f,1f,0f);text.rectTransform.offsetMin=new Vector2(0,30);text.rectTransform.offsetMax=new Vector2(-20,-18);
            text.lineSpacing=1.1f;text.font=DeckEditor.FontM;text.horizontalOverflow=HorizontalWrapMode.Wrap;
            var arr=U.Label(box,"▼ クリックで次へ",17,new Color(0.3f,0.55f,0.85f),TextAnchor.LowerRight,false,8);arr.raycastTarget=false;
            U.Anchor(arr.rectTransform,0.5f,0f,1f,0.2f,0f);arr.rectTransform.offsetMax=new Vector2(-14,-6);
            var skip=DeckEditor.SkyBtn(box,"説明を飛ばす",Finish,170,44,17,new Color(0.62f,0.7f,0.82f)).GetComponent<RectTransform>();
            // With a top-right anchor and a bottom pivot, the skip button sits 6 units above the
            // box's top-right corner.
            skip.anchorMin=skip.anchorMax=new Vector2(1,1);skip.pivot=new Vector2(1,0);skip.anchoredPosition=new Vector2(0,6);}
        /// <summary>次の説明へ進む。最後の後にも一度だけ呼ぶとFinish</summary>
        public void Next()
        {pos++;
            if(pos>=Steps.Count){Finish();return;}
            var s=Steps[pos];SFX.Play(pos==0?"decide":"tick",0.6f,pos==0?1f:0.8f);
            box.anchorMin=new Vector2(s.Box.xMin,s.Box.yMin);box.anchorMax=new Vector2(s.Box.xMax,s.Box.yMax);
            // Zero offsets make the box exactly its anchor fraction of root.
            box.offsetMin=box.offsetMax=Vector2.zero;
            text.text=s.Text;
            var a=Avatars.Get("031");
            if(a!=null)
            {var (tex,uv)=Avatars.Face("031",Avatars.Index(a,(Expr)Mathf.Clamp(s.Expr,0,4)));
                // Only the upper half of the returned uv is shown. For example, uv (0,0,0.25,0.5)
                // becomes (0,0.25,0.25,0.25).
                face.texture=tex;face.uvRect=new Rect(uv.x,uv.y+uv.height*0.5f,uv.width,uv.height*0.5f);
                // Each Next starts new coroutines, and earlier ones are not stopped.
                StartCoroutine(FitFace(uv,tex));}
            StartCoroutine(Pop());}
        IEnumerator FitFace(Rect uv,Texture tex)
        {yield return null;var paneR=((RectTransform)face.transform.parent).rect;
            // This is the pixel aspect of the upper half, and Max(1,…) avoids division by zero.
            // For example, uv width 0.25 and height 0.5 on a 1024 texture give 256/256=1, so the
            // face is square at the pane's height.
            float aspect=uv.width*tex.width/Mathf.Max(1,uv.height*0.5f*tex.height);
            face.rectTransform.anchorMin=face.rectTransform.anchorMax=new Vector2(0.5f,0.5f);
            face.rectTransform.sizeDelta=new Vector2(paneR.height*aspect,paneR.height);}
        IEnumerator Pop()
        {for(float t=0;t<0.15f;t+=Time.unscaledDeltaTime)
            {box.localScale=Vector3.one*Mathf.Lerp(0.94f,1f,t/0.15f);yield return null;}
            box.localScale=Vector3.one;}
        void Update()
        {if(pos<0||pos>=Steps.Count)return;
            // Returning skips layout for this frame, since Next may have moved on or run Finish.
            if(Input.GetKeyDown(KeyCode.Space)||Input.GetKeyDown(KeyCode.Return)){Next();return;}
            var target=ed!=null?ed.TutRect(Steps[pos].Focus):null;
            var r=spot.rect;
            // With no target, the hole is zero-sized at the centre and the dimming is lighter
            // (0.3).
            Rect hole;
            if(target!=null)
            {var c=new Vector3[4];target.GetWorldCorners(c);
                // Corners 0 and 2 are bottom-left and top-right in spot space. The hole is padded
                // by 8 but kept 8 inside spot's edges; for example, a target spanning x 100..300
                // gives x 92..308.
                var mn=(Vector2)spot.InverseTransformPoint(c[0]);var mx=(Vector2)spot.InverseTransformPoint(c[2]);
                hole=Rect.MinMaxRect(Mathf.Max(r.xMin+8,mn.x-8),Mathf.Max(r.yMin+8,mn.y-8),
                    Mathf.Min(r.xMax-8,mx.x+8),Mathf.Min(r.yMax-8,mx.y+8));}
            else hole=new Rect(r.center,Vector2.zero);
            // 穴の周囲を4枚の板で覆う
            float da=target!=null?0.55f:0.3f;
            void Put(Image im,float x0,float y0,float x1,float y1)
            {var rt=im.rectTransform;rt.anchorMin=rt.anchorMax=new Vector2(0.5f,0.5f);rt.pivot=Vector2.zero;
                rt.anchoredPosition=new Vector2(x0,y0);rt.sizeDelta=new Vector2(Mathf.Max(0,x1-x0),Mathf.Max(0,y1-y0));
                im.color=new Color(0.01f,0.03f,0.08f,da);}
            // The top and bottom boards span the full width, while the left and right boards cover
            // only the hole's height, so none overlap. Put clamps negative sizes to zero.
            Put(dark[0],r.xMin,hole.yMax,r.xMax,r.yMax);
            Put(dark[1],r.xMin,r.yMin,r.xMax,hole.yMin);
            Put(dark[2],r.xMin,hole.yMin,hole.xMin,hole.yMax);
            Put(dark[3],hole.xMax,hole.yMin,r.xMax,hole.yMax);
            edge.gameObject.SetActive(target!=null);
            if(target!=null)
            {var rt=edge.rectTransform;rt.anchorMin=rt.anchorMax=new Vector2(0.5f,0.5f);rt.pivot=Vector2.zero;
                // The outline extends 4 units beyond the hole on every side, and its alpha pulses
                // between 0.05 and 0.95.
                rt.anchoredPosition=hole.min-new Vector2(4,4);rt.sizeDelta=hole.size+new Vector2(8,8);
                edge.color=new Color(1f,0.85f,0.3f,0.5f+0.45f*Mathf.Sin(Time.unscaledTime*6));}}
        void Finish()
        {if(record){SavePrefs.SetInt(DoneKey,1);SavePrefs.Save();}
            pos=-1;SFX.Play("decide",0.5f);
            Destroy(gameObject);}
    }
}
