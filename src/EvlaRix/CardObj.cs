using UnityEngine;

namespace EvlaRix
{
    // Marker on a rendered card so the tap raycast can name a zone pile
    // (Hand/Field/AllyCenter/...) and the engine can act on it.
    public class CardRef : MonoBehaviour
    {
        public Melranex.Card Card;
        // The player who owns the pile (its table side decides ally/foe).
        public Melranex.Player PilePlayer;
        // The face-up zone pile this card sits in ("Won" = a won energy).
        public string Pile;
    }

    // One rendered card: its face, the base unit standing over it, and a
    // small energy badge. Every physical attribute is a target here; the
    // scene eases the card objects (and their bound units) toward them.
    public class CardObj
    {
        public Melranex.Card Card;
        public GameObject Root;
        // Root.transform cached (read every update).
        public Transform T;
        // The card face renderer.
        public MeshRenderer Front;
        public MeshRenderer Glow;         // face glow tint (the mat)
        // The soft color burst on top of the mat.
        public MeshRenderer Aura;
        // The unit's ring object.
        public GameObject Ring;
        // Base units: the UnitHolder carries the unit over the card's face;
        // the tap quad sits over the card itself.
        public Transform UnitHolder;
        public Transform UnitQuad;
        public Transform Shadow;          // blob shadow on the table under the unit
        public MeshRenderer UnitR;        // the unit's quad renderer
        public float UnitH;               // unit portrait height in scene units (rendered)
        public float UnitW;               // unit portrait width
        /// <summary>
        /// 1 keeps the card at its natural size; 0 would shrink it to nothing.
        /// </summary>
        public float TScale = 1f;         // size multiplier
        public Vector3 TPos;             // target world position
        /// <summary>
        /// Left unassigned this is the all-zero quaternion rather than Quaternion.identity, which
        /// is not a valid rotation, so it has to be set before the card eases toward it.
        /// </summary>
        public Quaternion TRot;
        public bool Dying;               // leaving the world
        public bool Leaving;             // off the board before death (zone move)
        /// <summary>
        /// Compare only against Time.unscaledTime; mixing in Time.time would skew the elapsed leave
        /// time whenever the time scale is not 1.
        /// </summary>
        public float LeaveTime;          // Time.unscaledTime when leaving began
        public Texture FaceTex;          // face texture (front); null = flavor tint
        /// <summary>
        /// Nullable so that "no tint set" stays distinct from every real color, black included.
        /// </summary>
        public Color? GlowColor;         // material tint (the soft body mat)
        public Color UnitTint = Color.white; // the unit's ring color
        public Color FrontTint = Color.white; // lit tint (unit portraits)
        public Vector3 UnitOffset;       // from the card face to the unit's feet
        public float UnitDrop;           // Unit's depth off the card
        public float Phase;              // idle bob phase
        /// <summary>
        /// Starts at 1 like UnitVis, so a new card's unit is at full size and fully shown unless
        /// something lowers these first.
        /// </summary>
        public float UnitPop = 1f;       // Unit scale easing when in/out
        public float UnitVis = 1f;       // Unit pop-in/out life
        public bool Tapped;              // Unit tipped to horizontal
        public bool Attacking;           // attack lunge to the foe
        public bool Lifted;              // Unit bright (being played)
        public bool Dim;                 // Unit dimmed (used/unsummonable)
        public bool Praying;             // focused prayer glow
        public float LiftAmt, DimAmt, FlashRed; // fade-in/out timelines
        public bool Fighting;            // ongoing battle aura
        public Transform CostBadge;      // energy badge root (showing)
        public MeshRenderer CostDisc, CostNum; // the disc/number quads (number swaps per amount)
        /// <summary>
        /// -1 marks that no amount is shown yet; it differs from every amount of zero or more, so
        /// no real amount is mistaken for the one on the quad.
        /// </summary>
        public int CostShown = -1;       // the amount the number quad currently shows
        public Transform MasterTag;      // the unit's master crest, above the unit
        public MeshRenderer StopClock;   // "stopped" clock face over the card
        public MeshRenderer CharismaAura; // charismatic back aura quad
        public float CharismaAmt;        // its blend (eased)
        public MeshRenderer CharismaSaber;
        public MeshRenderer CharismaRing;
        public Material CharismaSaberMat, CharismaRingMat;
        public MeshRenderer HypnoAura;   // hypnotized glow quad
        public float HypnoAmt;           // its blend (eased)
        public float GrayAmt, IceAmt;    // frozen grey / ice-frost overlay levels
        public float NextSnow;          // falling-snow burst clock (unscaled)
        public Transform Crystal;       // a floating ice crystal over the card
        public MeshRenderer CrystalR, CrystalShine, FrostR;
        public float NextMist;          // crystal's frost-mist burst clock (unscaled)
        public bool WasFrozen;          // freeze state last applied to the Unit
        public bool Flying;              // a between-zone card flight in progress
        public bool FSlam;               // between-zone flight kind
        public bool FSummon;             // between-zone flight kind
        public bool FStrong;             // between-zone flight kind
        public Vector3 FFrom, FCtrl;     // flight arc endpoints
        public Quaternion FRotFrom;
        public float FScaleFrom;
        /// <summary>
        /// On the unscaled clock, so a flight keeps its timing when Time.timeScale changes or is 0;
        /// compare these only with Time.unscaledTime.
        /// </summary>
        public float FStart, FDur;       // flight times (unscaled clock)
        public float Land;               // landing-pulse start (unscaled clock, 0 = none)
        public float OpenStart;          // pop-up zoom-in start (unscaled clock, 0 = settled)
        public int OpenIdx = -1;         // pop-up lane/slot (-1 = none)
        public Melranex.Zone LastZone;     // pile the card left
        public Vector3 CardOffset;       // card's depth off the table
        public float CardTilt;           // the card's tilt
    }
}
