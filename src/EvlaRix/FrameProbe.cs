/*
 * Small UI behaviours: a frame-timing probe, a dot-cycling label, a pulsing glow and a draggable
 * card tile for the deck editor. FrameProbe timestamps Update, LateUpdate, the canvas rebuild and
 * the end of each frame for three seconds after it is enabled. For each frame longer than 100 ms,
 * it appends a phase breakdown to the static Log string. DeckCardUI sends hover, click and drop
 * events to its DeckEditor, and draws a ghost image on the editor's DragLayer while a left drag is
 * in progress.
 */
using UnityEngine;
using Melranex;
namespace EvlaRix
{    public class FrameProbe:MonoBehaviour
    {public static string Log="";
        /// <summary>
        /// tUpd, tLate and tCanvas hold the latest time each stage ran. tEnd is the previous
        /// end-of-frame time and stays zero until the first pass, so the first frame is never
        /// logged.
        /// </summary>
        float tUpd,tLate,tCanvas,tEnd,until;int frames;
        /// <summary>
        /// The window is measured from enable time, and OnDisable removes the handler from the
        /// static canvas event.
        /// </summary>
        void OnEnable(){Canvas.willRenderCanvases+=OnCanvas;until=Time.realtimeSinceStartup+3f;StartCoroutine(End());}
        void OnDisable(){Canvas.willRenderCanvases-=OnCanvas;}
        void Update(){tUpd=Time.realtimeSinceStartup;}
        void LateUpdate(){tLate=Time.realtimeSinceStartup;}
        void OnCanvas(){tCanvas=Time.realtimeSinceStartup;}
        /// <summary>
        /// A field initializer sets the baseline, so the first delta counts gen-0 collections since
        /// the component was created.
        /// </summary>
        int gcPrev=System.GC.CollectionCount(0);
        /// <summary>
        /// Each pass waits for end of frame and logs every phase as a difference in ms. Example:
        /// tEnd=10.00, tUpd=10.02, tLate=10.05, tCanvas=10.06, t=10.15 gives total=150
        /// beforeUpdate=20 update→late=30 late→canvas=10 canvas→end=90. A stage that did not run
        /// that frame keeps its older timestamp.
        /// </summary>
        System.Collections.IEnumerator End(){
            var w=new WaitForEndOfFrame();
            while(Time.realtimeSinceStartup<until){yield return w;
                float t=Time.realtimeSinceStartup;
                int gc=System.GC.CollectionCount(0);
                int gcd=gc-gcPrev;gcPrev=gc;
                if(tEnd>0&&t-tEnd>0.1f)
                    Log+=$"[f{frames} gc={gcd} total={(t-tEnd)*1000:F0} "+
                        $"beforeUpdate={(tUpd-tEnd)*1000:F0} update→late={(tLate-tUpd)*1000:F0} "+
                        $"late→canvas={(tCanvas-tLate)*1000:F0} canvas→end={(t-tCanvas)*1000:F0}] ";
                tEnd=t;frames++;}
            // Only this component is removed; its GameObject stays.
            Destroy(this);}
    }
    public class LoadingDots:MonoBehaviour
    {public string Base="";
        UnityEngine.UI.Text t;int last=-1;
        void Start(){t=GetComponent<UnityEngine.UI.Text>();}
        void Update(){if(t==null)return;
            // n cycles 0..3 at 2.5 steps per unscaled second. For example, time 1.0 gives
            // floor(2.5)=2 dots. The text is rewritten only when n changes.
            int n=Mathf.FloorToInt(Time.unscaledTime*2.5f)%4;
            if(n!=last){last=n;t.text=Base+new string('.',n);}
            // Alpha pulses between 0.56 and 1.0.
            t.color=new Color(1,1,1,0.78f+0.22f*Mathf.Sin(Time.unscaledTime*3));}
    }
    public class MDMasterGlow:MonoBehaviour
    {UnityEngine.UI.RawImage img;
        void Start(){img=GetComponent<UnityEngine.UI.RawImage>();}
        void Update(){if(img==null)return;
            // a runs 0..1, giving alpha 0.55..0.95 and scale 1..1.04. It uses scaled time, so the
            // pulse stops when timeScale is 0.
            float a=0.5f+0.5f*Mathf.Sin(Time.time*2.2f);
            img.color=new Color(1,0.82f,0.25f,0.55f+0.4f*a);
            transform.localScale=Vector3.one*(1+0.04f*a);}
    }
    public class DeckCardUI:MonoBehaviour,UnityEngine.EventSystems.IPointerClickHandler,UnityEngine.EventSystems.IBeginDragHandler,
        UnityEngine.EventSystems.IDragHandler,UnityEngine.EventSystems.IEndDragHandler,UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler
    {public CardDef Def;public bool FromDeck;public DeckEditor Editor;
        /// <summary>
        /// ghost exists only during a left-button drag. hover eases between 0 and 1 and drives the
        /// enlargement.
        /// </summary>
        UnityEngine.UI.RawImage ghost;float hover;bool over;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e){over=true;Editor.ShowDetail(Def);}
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e){over=false;}
        void OnDisable()
        {if(ghost!=null){Destroy(ghost.gameObject);ghost=null;}}
        /// <summary>
        /// Enlargement is suppressed while a ghost exists. It eases at 8 per second, so a full
        /// change takes 1/8 s, and it returns early once settled.
        /// </summary>
        void Update(){float want=over&&ghost==null?1:0;
            if(hover==want)return;
            hover=Mathf.MoveTowards(hover,want,Time.unscaledDeltaTime*8);
            transform.localScale=Vector3.one*(1+0.06f*hover);}
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {if(Plat.IsLeft(e))Editor.Add(Def);
            else if(Plat.IsRight(e))Editor.Remove(Def);}
        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e)
        {if(e.button!=UnityEngine.EventSystems.PointerEventData.InputButton.Left)return;
            // Any earlier ghost is destroyed first, so two never coexist.
            var l=Editor.DragLayer;if(ghost!=null)Destroy(ghost.gameObject);
            ghost=U.Rect("drag",l).gameObject.AddComponent<UnityEngine.UI.RawImage>();
            ghost.texture=Assets3D.CardFace(Def);
            // raycastTarget is off so the ghost does not block raycasts to what lies under the
            // pointer.
            ghost.raycastTarget=false;ghost.rectTransform.sizeDelta=new Vector2(124,173);
            U.Outline(ghost.gameObject,FromDeck?new Color(1,0.5f,0.5f):new Color(0.2f,0.65f,1),3);
            ghost.color=new Color(1,1,1,0.92f);
            // Calling OnDrag places the ghost at the pointer immediately.
            SFX.Play("deck_select",0.5f,1f);OnDrag(e);}
        public void OnDrag(UnityEngine.EventSystems.PointerEventData e)
        {if(ghost==null)return;
            // A null camera converts the screen point without a camera. The tilt follows
            // horizontal pointer speed, clamped to ±12 degrees; for example, delta.x=10 gives -6.
            UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(Editor.DragLayer,e.position,null,out var lp);
            ghost.rectTransform.anchorMin=ghost.rectTransform.anchorMax=new Vector2(0.5f,0.5f);
            ghost.rectTransform.localPosition=lp;
            ghost.rectTransform.localRotation=Quaternion.Euler(0,0,Mathf.Clamp(-e.delta.x*0.6f,-12,12));}
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e)
        {if(ghost==null)return;
            // The ghost is removed before the editor receives the card, its origin and the screen
            // drop point.
            Destroy(ghost.gameObject);ghost=null;
            Editor.Dropped(Def,FromDeck,e.position);}
    }
}
