/*
 * Builds and animates a Unity 3D tabletop for a two-player card game. The board covers the camera,
 * lights, table, sky and night layers, zone frames, deck and grave piles, and one GameObject per
 * card. InitSteps must finish before anything draws: LateUpdate does nothing until `built` is set.
 * Sync is then called with game state; it computes each card's target position, rotation and
 * scale, and creates, flies or retires card objects held in Objs. LateUpdate eases every card
 * toward its target each frame, runs the flight, summon and open animations, and drives glows,
 * auras, freeze and time-stop effects, day and night, zone highlights, and camera zoom and shake.
 * The two sides mirror each other: the local player sits at negative Z and the opponent at
 * positive Z with X negated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Melranex;
namespace EvlaRix {
public partial class Board3D : MonoBehaviour {
  /// <summary>
  /// Created in InitSteps; ScreenToTable, ZoomToAvoid and CardsRect check it for null, but Pick,
  /// HandPos and the flight code use it directly.
  /// </summary>
  public Camera Cam;
  /// <summary>
  /// Cleared at the start of InitSteps and set at its end, so LateUpdate skips all animation while
  /// the board is half built.
  /// </summary>
  bool built;
  Transform root;
  /// <summary>
  /// Point the camera dollies toward. LateUpdate places the camera at CamLook + (camBase - CamLook)
  /// * camZoom, so zoom 1 is camBase and 1.4 moves 40% further out along the same line.
  /// </summary>
  static readonly Vector3 CamLook = new Vector3(0, 0, -1.75f);
  /// <summary>
  /// Recorded once in InitSteps. LateUpdate writes camRot back every frame, so zoom and shake only
  /// ever move the position and never turn the view.
  /// </summary>
  Vector3 camBase; Quaternion camRot;
  /// <summary>
  /// Card quads are 1 wide and 1.397 tall in world units; most sizes on the board multiply these
  /// two.
  /// </summary>
  public static readonly Vector2 CardSize = new Vector2(1f, 1397f / 1000f);
  public const float CamFov = 31.7f;
  /// <summary>
  /// Set by Shake. The shake offset radius is (shakeUntil - now) * shakePow, which shrinks linearly
  /// to zero.
  /// </summary>
  float shakeUntil, shakePow;
  Player me, cpu;
  Light sun;
  /// <summary>
  /// `dimmed` comes from Sync. `dimAmt` eases toward it at 4 per second and darkens the sun,
  /// ambient light and night lamps, while cards that are not dimmed get brighter.
  /// </summary>
  bool dimmed; float dimAmt;
  /// <summary>
  /// Caller-supplied predicate. Place stores its result in CardObj.Praying, which makes the unit
  /// tint pulse between two pale colours.
  /// </summary>
  public Func<Card, bool> IsPraying;
  // 洗脳中: パチンコ屋みたいな赤く激しい点滅オーラ
  public Func<Card, bool> IsHypno;
  /// <summary>
  /// Battle cards for which this returns true, unless hypnotised, get the red aura decal, saber,
  /// ring and spark particles in LateUpdate.
  /// </summary>
  public Func<Card, bool> IsCharisma;
  // 指定した時の一際ビカビカ光る表現＋ハイライトの出方
  public bool StrongGlow;
  /// <summary>
  /// When set, unitFade eases to 0.15, and Pick ignores hits on "sprite" colliders unless that card
  /// has a glow colour.
  /// </summary>
  public bool FadeUnits;
  /// <summary>
  /// Copy of the `lifted` predicate passed to Sync, kept so Place can read it.
  /// </summary>
  Func<Card, bool> curLifted;

  /// <summary>
  /// Glow quads are drawn 1.5 times the card size so the highlight shows around the edges.
  /// </summary>
  public const float GlowScale = 1.5f;
  /// <summary>
  /// Distances of the field, shield and energy rows from the table centre line. The local player
  /// uses the negative value and the opponent the positive one.
  /// </summary>
  public const float FieldZ = 1.35f;
  public const float ShieldZ = 2.75f;
  public const float EnergyZ = 3.85f;
  /// <summary>
  /// PileX and the scale constants sit alongside the literal 0.72 that MakePile, CountText and Sync
  /// use for piles, shields and grave cards.
  /// </summary>
  public const float PileX = 5.45f;
  public const float ShieldScale = 0.72f;
  public const float ManaScale = 0.72f;
  public const float PileScale = 0.72f;
  /// <summary>
  /// Timing of the opponent's open animation in OpenFly: gather 0.32 s, hold 0.1 s, spread 0.34 s.
  /// OpenHold also sets the pile collider's centre height and the extra leave delay after a flight.
  /// </summary>
  public const float OpenGather = 0.32f;
  public const float OpenHold = 0.1f;
  public const float OpenSpread = 0.34f;
  /// <summary>
  /// Shield slot bounds. ShieldSlotPos puts slot s at x = s * 0.95, so slots -4 and 3 land at -3.8
  /// and 2.85 on the local side.
  /// </summary>
  const int ShieldMinSlot = -4;
  const int ShieldMaxSlot = 3;
  public const float EnergyLeft = -5f;
  public const float EnergyRight = 3.4299998f;
  /// <summary>
  /// Master zone card scale and position; the opponent's spot is at (-4.05, 3.6).
  /// </summary>
  public const float MasterScale = 0.88f;
  public const float MasterX = 4.0499997f;
  public const float MasterZ = 3.6f;
  /// <summary>
  /// The local master spot sits at x 3.75 rather than mirroring MasterX exactly.
  /// </summary>
  const float MyMasterX = 3.7499998f;
  /// <summary>
  /// Multiplies the summon rise and bounce in FlySummon: a strong summon rises 15 * 0.18 = 2.7
  /// units.
  /// </summary>
  const float SumScale = 0.18f;
  /// <summary>
  /// Spell cards in the field row are drawn at 0.82 of unit size.
  /// </summary>
  public const float SpellFieldScale = 0.82f;

  /// <summary>
  /// Shared procedural textures, built lazily on first use and then reused by every board.
  /// </summary>
  static Texture2D masterTagTex;
  static Texture2D masterFrameTex;
  static Texture2D masterLabelTex;
  /// <summary>
  /// Pixel size of the master frame texture produced by MasterFramePixels and MasterFrameMake.
  /// </summary>
  const int MfW = 320, MfH = 400;

  /// <summary>
  /// Key into zoneFrames ("myShield", "oppShield", "field" or "master"). The frame with this key
  /// pulses in HighlightColor.
  /// </summary>
  public string HighlightZone;
  /// <summary>
  /// Either a Card, which makes that card blink red, or a Player, which makes every shield card
  /// that player owns blink.
  /// </summary>
  public object AttackBlink;

  static Texture2D frameTex;
  /// <summary>
  /// Optional screen points for each player's pool and grave. ScreenToTable projects them onto the
  /// plane y = 1.2 and falls back to a fixed table spot when they are null.
  /// </summary>
  public Func<Player, Vector2?> PoolScreen;
  public Func<Player, Vector2?> GraveScreen;
  public int OppOpeningCount;

  /// <summary>
  /// `saberAuraTried` keeps the SaberAura shader lookup from running again on every frame.
  /// </summary>
  static Texture2D saberAuraTex, saberRingTex; static Shader saberAuraSh; static bool saberAuraTried;
  /// <summary>
  /// Optional screen rect per player that the ends of the field rows must stay clear of;
  /// ZoomToAvoid pulls the camera back until they do.
  /// </summary>
  public Func<Player, Rect?> AvoidScreen;
  MaterialPropertyBlock skyMpb;
  bool skyLogged;
  /// <summary>
  /// When set, UpdateNight drives Day toward at least 0.75 at 0.4 per second, whatever DayTarget
  /// is.
  /// </summary>
  public bool DawnRush;
  MeshRenderer nightShade;
  static Texture2D cloudTex;
  GameObject ghost, ghostFill;
  Vector3? ghostPos;
  /// <summary>
  /// Degrees subtracted from the field of view; it decays at 25 degrees per second in LateUpdate.
  /// </summary>
  float fovKick;
  /// <summary>
  /// Quality settings saved before the board changes them and restored in OnDestroy.
  /// </summary>
  int oldCascades;
  static Mesh iceMesh, iceSpikeMesh;
  static Texture2D iceTex, frostTex;

  public bool ShowUnits = true;
  /// <summary>
  /// Unit alpha multiplier, eased between 1 and 0.15 by FadeUnits.
  /// </summary>
  float unitFade = 1f;
  /// <summary>
  /// One CardObj per drawn card. Retiring cards stay here, flagged Leaving, until LateUpdate
  /// destroys them.
  /// </summary>
  public readonly Dictionary<Card, CardObj> Objs = new();
  /// <summary>
  /// Zone each card was in at the end of the previous Sync. Place reads it for newly created
  /// objects to choose where their flight starts. Staged cards are recorded as Hand.
  /// </summary>
  readonly Dictionary<Card, Zone> zoneOf = new();
  /// <summary>
  /// Last target of each shield card, so a card leaving the shields starts from the spot where its
  /// shield lay.
  /// </summary>
  readonly Dictionary<Card, Vector3> shieldPosOf = new();
  /// <summary>
  /// Indexed by Player.Index (0 or 1).
  /// </summary>
  Transform[] deckPile = new Transform[2];
  Transform[] gravePile = new Transform[2];
  MeshRenderer[] graveTop = new MeshRenderer[2];
  readonly List<LineRenderer> arrows = new();
  readonly Dictionary<Player, GameObject> playerGlow = new();
  readonly Dictionary<Player, Color?> playerGlowColor = new();
  /// <summary>
  /// Count quads. LateUpdate turns their parent "count" objects to face the camera.
  /// </summary>
  MeshRenderer[] deckCount = new MeshRenderer[2], graveCount = new MeshRenderer[2];
  /// <summary>
  /// Rest tint of each zone frame by key; LateUpdate restores this tint when the zone is not
  /// highlighted.
  /// </summary>
  readonly Dictionary<string, (GameObject frame, Color col)> zoneFrames = new();
  /// <summary>
  /// Cached renderer and highlight child for each zone key, plus the last tint written. The rest
  /// tint is only rewritten when it differs, and a null value forces a rewrite after a highlight
  /// ends.
  /// </summary>
  readonly Dictionary<string, (MeshRenderer frame, GameObject glow, MeshRenderer rend, Color? tintApplied)> zoneFrameParts = new();
  /// <summary>
  /// Snapshot of Objs, so LateUpdate can remove entries from Objs while looping.
  /// </summary>
  readonly List<KeyValuePair<Card, CardObj>> objBuf = new();
  readonly List<Transform> shieldCircles = new();
  readonly List<MasterDeco> masterDecos = new();
  Transform[] graveTag = new Transform[2];
  public Color HighlightColor = Color.white;
  /// <summary>
  /// Card to the time its opponent-hand copy may appear. Sync keeps the card hidden until then, and
  /// HandArriveDue drops entries more than 3 s past due.
  /// </summary>
  public readonly Dictionary<Card, float> HandArrive = new();
  /// <summary>
  /// Card to fan index. Entries are consumed by Sync, which starts the open-from-deck animation;
  /// being concurrent, it can be filled from another thread.
  /// </summary>
  public readonly ConcurrentDictionary<Card, int> OppOpening = new();
  /// <summary>
  /// Shared start time for a burst of opening cards. When the last burst began over 1.5 s ago, a
  /// new one is set 0.05 s ahead, so cards added in the same moment start together.
  /// </summary>
  float oppOpenAt = -10f;
  /// <summary>
  /// Card to MoveStamp. While the stamp still matches and the card is in battle, Place leaves its
  /// object alone; Sync drops entries whose stamp has changed.
  /// </summary>
  public readonly Dictionary<Card, int> Bouncing = new();
  /// <summary>
  /// Fixed slot index per shield card. ShieldPos prefers it over the list position, so the
  /// remaining shields don't slide when one is removed.
  /// </summary>
  readonly Dictionary<Card, int> shieldSlot = new();
  readonly Dictionary<Card, Orb> orbs = new();
  /// <summary>
  /// Glitching master ghost per player index: holder object, its strips, and the time of the next
  /// random resample.
  /// </summary>
  readonly GameObject[] ghosts = new GameObject[2];
  readonly List<(MeshRenderer r, Transform t, float baseLocalY)>[] ghostStrips = new List<(MeshRenderer r, Transform t, float baseLocalY)>[2];
  readonly float[] ghostNext = new float[2];
  /// <summary>
  /// Per cloud layer: renderer, scroll speed, tile factor; with matching base offset and alpha
  /// lists.
  /// </summary>
  readonly List<(MeshRenderer r, Vector2 drift, float tile)> cloudLayers = new();
  readonly List<Vector2> cloudCells = new();
  readonly List<float> cloudAlpha = new();
  /// <summary>
  /// 1 is full day and 0 is full night; Day eases toward DayTarget in UpdateNight.
  /// </summary>
  public float DayTarget = 1f;
  public float Day = 1f;
  /// <summary>
  /// Star renderer, twinkle phase and size, used for the twinkle rate.
  /// </summary>
  readonly List<(MeshRenderer r, float phase, float size)> stars = new();
  readonly List<Light> nightLights = new();
  float ghostScale = 1f;
  Color ghostColor = Color.white;
  /// <summary>
  /// camZoom eases toward camZoomT at 0.6 per second; Sync sets the target.
  /// </summary>
  float camZoom = 1f;
  float camZoomT = 1f;
  /// <summary>
  /// -1 means the original shadow settings have not been saved yet.
  /// </summary>
  float oldShadowDist = -1f;

  /// <summary>
  /// Timing log from InitSteps, written as "step:milliseconds " pairs.
  /// </summary>
  public static string DiagInit = "";
  /// <summary>
  /// Decal materials cached per texture so every zone frame or tag that uses the same texture
  /// shares one material.
  /// </summary>
  static readonly Dictionary<Texture, Material> decalMats = new();
  static readonly Dictionary<Texture, Material> decalAddMats = new();

  /// <summary>
  /// Per-player decoration around the master zone; UpdateMasterDeco walks this list.
  /// </summary>
  class MasterDeco {
    public Transform Frame, Circle, Circle2, Glow, Label;
    public MeshRenderer FrameR, CircleR, Circle2R, GlowR;
    public float Phase;
  }

  /// <summary>
  /// Floating civilisation orb over a card, faded in and out by Show.
  /// </summary>
  class Orb {
    public Transform T, Ball; public MeshRenderer Glow, BallR;
    public float Phase, Show; public Civ Civ;
  }

  /// <summary>
  /// Hands the whole staged builder to Staged.RunAll; callers that want to spread the work over
  /// frames can run InitSteps as a coroutine instead.
  /// </summary>
  public void Init(Player me, Player cpu, Rect viewport) {
    Staged.RunAll(InitSteps(me, cpu, viewport));
  }

  /// <summary>
  /// Builds the board in steps, yielding null between heavy ones so a coroutine caller spreads them
  /// over frames. The order is camera, sun, shadow and ambient settings, table, sky, night, the
  /// click plane, shared textures, then per-player zones; `built` is only set at the very end.
  /// </summary>
  public IEnumerator InitSteps(Player me, Player cpu, Rect viewport) {
    built = false;
    DiagInit = "";
    Stopwatch isw = Stopwatch.StartNew();
    // Appends the step name and milliseconds since the previous step to DiagInit, then restarts
    // the stopwatch.
    void D(string w) { DiagInit += $"{w}:{isw.ElapsedMilliseconds} "; isw.Restart(); }
    static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);
    this.me = me; this.cpu = cpu;
    root = new GameObject("Board3D").transform;
    var camGo = new GameObject("Cam3D");
    camGo.transform.SetParent(root, false);
    Cam = camGo.AddComponent<Camera>();
    Cam.clearFlags = CameraClearFlags.SolidColor;
    Cam.backgroundColor = new Color(0.42f, 0.7f, 0.96f);
    Cam.fieldOfView = CamFov;
    Cam.nearClipPlane = .1f; Cam.farClipPlane = 80;
    Cam.depth = 5;
    Cam.rect = viewport;
    // Camera sits above and behind the local side, is aimed at CamLook, and is then tilted 2.8
    // degrees about its own x axis. The resulting rotation is stored in camRot.
    camBase = new Vector3(0, 12.4f, -9.2f);
    Cam.transform.position = camBase;
    Cam.transform.LookAt(new Vector3(0, 0, -1.75f));
    Cam.transform.Rotate(-2.8f, 0, 0, Space.Self);
    camRot = Cam.transform.rotation;
    sun = new GameObject("Sun").AddComponent<Light>();
    sun.transform.SetParent(root, false);
    sun.type = LightType.Directional;
    sun.color = new Color(1f, .95f, .88f);
    sun.intensity = .95f;
    sun.shadows = LightShadows.Soft;
    sun.shadowStrength = .55f;
    sun.transform.rotation = Quaternion.Euler(58, -28, 0);
    // Saves the project's shadow settings only the first time, so a second init does not record
    // the board's own values as the originals.
    if (oldShadowDist < 0) { oldShadowDist = QualitySettings.shadowDistance; oldCascades = QualitySettings.shadowCascades; }
    QualitySettings.shadowDistance = 40;
    QualitySettings.shadowCascades = 1;
    RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
    RenderSettings.ambientSkyColor = new Color(.34f, .4f, .55f);
    RenderSettings.ambientEquatorColor = new Color(.18f, .22f, .32f);
    RenderSettings.ambientGroundColor = new Color(.1f, .12f, .18f);
    var rim = new GameObject("Rim").AddComponent<Light>();
    rim.transform.SetParent(root, false);
    // Rim light is created disabled with zero intensity.
    rim.type = LightType.Point; rim.range = 14; rim.intensity = 0;
    rim.enabled = false;
    rim.color = new Color(.4f, .65f, 1f);
    rim.transform.position = new Vector3(0, 3, 4.5f);
    var tableGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
    tableGo.name = "Table";
    tableGo.transform.SetParent(root, false);
    tableGo.transform.localScale = new Vector3(20, .3f, 10.6f);
    tableGo.transform.position = new Vector3(0, -.15f, 0);
    var tblR = tableGo.GetComponent<MeshRenderer>();
    tblR.sharedMaterial = Assets3D.TableMat;
    Assets3D.SetTex(tblR, Assets3D.Table);
    tblR.receiveShadows = true;
    // The table's own collider is removed; table clicks are taken from the TableHit collider
    // instead.
    UnityEngine.Object.Destroy(tableGo.GetComponent<Collider>());
    var groundHalo = Assets3D.QuadObj("floorGlow", root, Assets3D.Add(MD.Radial));
    groundHalo.transform.position = new Vector3(0, -0.32f, 0.5f);
    groundHalo.transform.rotation = Quaternion.Euler(90, 0, 0);
    groundHalo.transform.localScale = new Vector3(34f, 26f, 1);
    Assets3D.SetTex(groundHalo.GetComponent<MeshRenderer>(), null, new Color(0.9f, 0.97f, 1f, 0.45f), "_TintColor");
    groundHalo.SetActive(false);
    D("卓");
    yield return null;
    BuildSky();
    D("空");
    yield return null;
    BuildNight();
    D("夜");
    yield return null;
    // Thin 40 x 40 box at y 0. Pick recognises it by name to report the table point under the
    // cursor.
    var hit = new GameObject("TableHit");
    hit.transform.SetParent(root, false);
    var tbc = hit.AddComponent<BoxCollider>();
    tbc.size = new Vector3(40, .01f, 40);
    tbc.center = Vector3.zero;
    // 飾り枠マスクの画素計算は重いので別スレッドで作る
    if (masterFrameTex == null) {
      // Only plain Color maths runs on the worker task; the Texture2D itself is made in
      // MasterFrameMake on this thread, since Unity objects must be created on the main thread.
      Task<Color[]> maskTask = Task.Run<Color[]>(MasterFramePixels);
      while (!maskTask.IsCompleted) yield return null;
      // Checked again because the static may have been filled while this coroutine was waiting. A
      // faulted task falls back to computing the pixels right here.
      if (masterFrameTex == null)
        masterFrameTex = maskTask.IsFaulted ? MasterFrameMake(MasterFramePixels()) : MasterFrameMake(maskTask.Result);
      D("飾り枠");
      yield return null;
    }
    if (masterLabelTex == null) {
      // Reading the property builds and caches the texture; the value is discarded.
      _ = MasterLabelTex;
      D("札");
      yield return null;
    }
    if (masterTagTex == null) {
      _ = MasterTagTex;
      D("札2");
      yield return null;
    }
    var players = new[] { me, cpu };
    // For each player, builds the shield frame, the field frame (local player only), the deck and
    // grave piles, the master frame and decoration, and the shield magic circle, yielding between
    // parts.
    for (int pi = 0; pi < players.Length; pi++) {
      var p = players[pi];
      // Side sign: -1 puts the local player's rows at negative Z.
      float zs = p == me ? -1 : 1;
      Color sc = p == me ? new Color(.05f, .4f, .85f) : new Color(.9f, .2f, .32f);
      Color scFill = p == me ? WithAlpha(sc, .38f) : new Color(.26f, 0, .09f, .75f);
      var scParts = ZoneFrame(new Vector3(0, .012f, zs * ShieldZ), new Vector2(5.4f, 1.15f), scFill);
      zoneFrames[p == me ? "myShield" : "oppShield"] = (scParts, scFill);
      scParts.name = p == me ? "myShieldZone" : "oppShieldZone";   // a typed "click #oppShieldZone" aims at the zone
      if (p == me) {
        var fl = ZoneFrame(new Vector3(0, .012f, zs * FieldZ), new Vector2(11.2f, 1.6f), WithAlpha(sc, 0));
        zoneFrames["field"] = (fl, WithAlpha(sc, 0)); }
      int i = p.Index;
      // The deck x is not a mirror: 4.69 for the local player and -4.99 for the opponent.
      deckPile[i] = MakePile(p, "deck", new Vector3(p == me ? 4.6899996f : -4.99f, 0, (p == me ? -1 : 1) * MasterZ));
      gravePile[i] = MakePile(p, "grave", new Vector3((p == me ? 1 : -1) * MasterX, 0f, zs * ShieldZ));
      // The grave pile is hidden, but GravePos still uses its position when GraveScreen gives no
      // point.
      gravePile[i].gameObject.SetActive(false);
      var mastFr = ZoneFrame(MasterPos(p) + Vector3.up * .002f, new Vector2(CardSize.x * MasterScale * 1.06f, CardSize.y * MasterScale * 1.04f), new Color(1f, .8f, .3f, .35f));
      if (p == me) zoneFrames["master"] = (mastFr, new Color(1f, .8f, .3f, .35f));
      BuildMasterDeco(p);
      D("マスター"); yield return null;
      var circle = Assets3D.QuadObj("shieldCircle", root, Decal(Assets3D.MagicCircle));
      circle.transform.position = new Vector3(0, .011f, zs * ShieldZ);
      circle.transform.rotation = Quaternion.Euler(90, 0, 0);
      circle.transform.localScale = new Vector3(3.3f, 3.3f, 1);
      Color circleCol = p == me ? new Color(sc.r, sc.g, sc.b, .24f) : new Color(.24f, 0, .08f, .5f);
      Assets3D.SetTex(circle.GetComponent<MeshRenderer>(), null, circleCol, "_TintColor");
      shieldCircles.Add(circle.transform);
      D("枠"); yield return null;
    }
    Fx.Particles(root, Vector3.up * 1.2f, new Color(.8f, .7f, 1f, .35f), Assets3D.Soft,
      0, 6, .08f, .05f, true, 6, new Vector3(13, 2, 8), .2f, 0);
    built = true;
  }

  /// <summary>
  /// Returns the cached material for this texture. A cached entry that Unity has destroyed compares
  /// equal to null, so it is rebuilt.
  /// </summary>
  static Material Decal(Texture t) {
    if (decalMats.TryGetValue(t, out var m) && m != null) return m;
    m = new Material(Assets3D.Alpha(t));
    m.SetFloat("_InvFade", 300);
    return decalMats[t] = m;
  }
  static Material DecalAdd(Texture t) {
    if (decalAddMats.TryGetValue(t, out var m) && m != null) return m;
    m = new Material(Assets3D.Add(t));
    m.SetFloat("_InvFade", 300);
    return decalAddMats[t] = m;
  }
  /// <summary>
  /// Adds the master frame and the "MASTER" label around a player's master spot and records them in
  /// masterDecos.
  /// </summary>
  void BuildMasterDeco(Player p) {
    var pos = MasterPos(p);
    // Creates a quad lying flat on the table (rotated 90 degrees about x) centred on the master
    // spot at height y.
    Transform Flat(string name, Material m, float y, Vector2 size, float rotY) {
      var q = Assets3D.QuadObj(name, root, m);
      q.transform.position = new Vector3(pos.x, y, pos.z);
      q.transform.rotation = Quaternion.Euler(90, rotY, 0);
      q.transform.localScale = new Vector3(size.x, size.y, 1);
      return q.transform;
    }
    // Different phases keep the two players' decorations out of step.
    var deco = new MasterDeco { Phase = p == me ? 0 : 1.7f };
    var fr = Flat("masterFrame", Decal(MasterFrameTex), .016f, new Vector2(CardSize.x * 0.88f * 1.13f, CardSize.y * 0.88f * 1.1f), 0);
    deco.Frame = fr;
    deco.FrameR = fr.GetComponent<MeshRenderer>();
    var lb = Flat("masterLabel", Decal(MasterLabelTex), .016f, new Vector2(1.5f, 1.5f * 0.25f), 0);
    // Moves the label past the card edge toward its owner: ±1.397 * 0.88 * 0.66 ≈ ±0.81 in z.
    lb.transform.position = new Vector3(pos.x, .016f, pos.z + (p == me ? -1 : 1) * CardSize.y * 0.88f * 0.66f);
    deco.Label = lb;
    masterDecos.Add(deco);
  }

  /// <summary>
  /// Writes the frame tint back to white on every frame.
  /// </summary>
  void UpdateMasterDeco() {
    foreach (var deco in masterDecos) {
      if (deco.FrameR != null) Assets3D.SetTex(deco.FrameR, null, Color.white, "_TintColor"); }
  }

  /// <summary>
  /// Lays out a 512 x 128 UI panel with the word マスター and renders it once into a texture.
  /// </summary>
  static Texture2D MasterTagTex {
    get {
      if (masterTagTex != null) return masterTagTex;
      masterTagTex = CardArt.RenderUI(parent => {
        var rt = U.Rect("tag", parent);
        rt.sizeDelta = new Vector2(512, 128);
        var bg = U.Panel(rt, new Color(.62f, .38f, .02f, .95f), "bg");
        U.Stretch(bg.rectTransform, 6, 14, 6, 14);
        U.Outline(bg.gameObject, new Color(1f, .86f, .42f), 5);
        var label = U.FillLabel(rt, "マスター", 74, new Color(1f, .96f, .78f), TextAnchor.MiddleCenter, 0, false);
        label.font = DeckEditor.FontDB;
        U.Outline(label.gameObject, new Color(.4f, .2f, 0, 1), 3);
        return rt;
      }, 512, 128);
      return masterTagTex;
    }
  }

  /// <summary>
  /// Shows or hides the small master tag on a card face, creating the quad on first use. Callers
  /// must store the returned transform, because it is created lazily and hiding it leaves it in
  /// place for reuse.
  /// </summary>
  static Transform SetMasterTag(Transform parent, Transform tag, bool on) {
    if (!on) {
      if (tag != null) tag.gameObject.SetActive(false);
      return tag;
    }
    if (tag == null) {
      var q = Assets3D.QuadObj("masterTag", parent, Decal(MasterTagTex));
      q.transform.localPosition = new Vector3(0, -.24f, -.014f);
      q.transform.localRotation = Quaternion.identity;
      // The parent face quad is stretched to 1 x 1.397, so the tag's y scale is divided by 1.397:
      // 0.195 / 1.397 ≈ 0.14 local, giving a 0.78 : 0.195 = 4 : 1 world shape that matches the 512
      // x 128 texture.
      q.transform.localScale = new Vector3(.78f, .195f * CardSize.x / CardSize.y, 1);
      Assets3D.SetTex(q.GetComponent<MeshRenderer>(), null, new Color(.5f, .5f, .5f, .5f), "_TintColor");
      tag = q.transform;
    }
    tag.gameObject.SetActive(true);
    return tag;
  }

  /// <summary>
  /// Synchronous path, used when the frame is needed before InitSteps has built it.
  /// </summary>
  static Texture2D MasterFrameTex {
    get {
      if (masterFrameTex != null) return masterFrameTex;
      return masterFrameTex = MasterFrameMake(MasterFramePixels());
    }
  }

  /// <summary>
  /// Wraps a pixel array in a clamped, mipmapped RGBA texture; the array must hold MfW * MfH
  /// entries.
  /// </summary>
  static Texture2D MasterFrameMake(Color[] px) {
    var t = new Texture2D(MfW, MfH, TextureFormat.RGBA32, true);
    t.wrapMode = TextureWrapMode.Clamp;
    t.SetPixels(px);
    t.Apply();
    return t;
  }

  /// <summary>
  /// Draws the ornate gold master frame from pixel maths alone. `d` is each pixel's distance inside
  /// the edge, with corners rounded at radius 26. The layers are an outer band around d = 10, a
  /// thin gold line at d = 26, and a faint fill inside that fades over 50 px. On top come four
  /// corner gems with rings and four edge-midpoint dots.
  /// </summary>
  static Color[] MasterFramePixels() {
    // Tent function: 1 at `at`, falling linearly to 0 at `at` ± half.
    float Line(float v, float at, float half) => Mathf.Clamp01(1 - Mathf.Abs(v - at) / half);
    int w = MfW, h = MfH;
    var px = new Color[w * h];
    var gold = new Color(.95f, .66f, .12f);
    var light = new Color(1f, .9f, .5f);
    var dark = new Color(.55f, .3f, .02f);
    for (int y = 0; y < h; y++)
      for (int x = 0; x < w; x++) {
        // Distance in pixels to the nearest vertical and nearest horizontal edge.
        float ex = Mathf.Min(x, w - 1 - x), ey = Mathf.Min(y, h - 1 - y);
        const float corner = 26f;
        // Inside the 26 x 26 corner squares, d is measured from the arc instead. For pixel (0,0),
        // d = 26 - sqrt(26² + 26²) ≈ -10.8, which is outside every band, so the corner stays
        // transparent.
        float d = ex < corner && ey < corner
          ? corner - Mathf.Sqrt((corner - ex) * (corner - ex) + (corner - ey) * (corner - ey))
          : Mathf.Min(ex, ey);
        float outer = Line(d, 10, 6.5f);
        float inner = Line(d, 26, 2.2f);
        var col = new Color(0, 0, 0, 0);
        if (outer > 0) {
          // Outer band shades from dark to light, peaking at d = 8.
          var band = Color.Lerp(dark, light, Mathf.Clamp01(1 - Mathf.Abs(d - 8) / 6));
          col = new Color(band.r, band.g, band.b, Mathf.SmoothStep(0, 1, outer));
        }
        if (inner > col.a) col = new Color(gold.r, gold.g, gold.b, inner);
        // Interior fill: alpha 0.14 at d = 27, falling to 0 at d = 77.
        if (d > 27) {
          float fade = Mathf.Clamp01(1 - (d - 27) / 50);
          col = new Color(gold.r, gold.g, gold.b, Mathf.Max(col.a, .14f * fade));
        }
        // Gem centres sit 30 px in from each corner. A gem is solid out to 12 px and fades to
        // nothing at 14; a light ring circles it at radius 19.
        foreach (var (cx, cy) in new[] { (30f, 30f), (w - 31f, 30f), (30f, h - 31f), (w - 31f, h - 31f) }) {
          float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
          float gem = Mathf.Clamp01((14 - dist) / 2);
          if (gem > 0) {
            var gc = Color.Lerp(dark, light, Mathf.Clamp01(1 - dist / 14));
            col = Color.Lerp(col, new Color(gc.r, gc.g, gc.b, 1), gem);
          }
          float ring = Line(dist, 19, 1.8f);
          if (ring > col.a) col = new Color(light.r, light.g, light.b, ring);
        }
        // Small dots at the middle of each edge, 10 px in, solid to radius 9.
        foreach (var (cx, cy) in new[] { (w / 2f, 10f), (w / 2f, h - 11f), (10f, h / 2f), (w - 11f, h / 2f) }) {
          float dist = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
          float dot = Mathf.Clamp01((11 - dist) / 2);
          if (dot > 0) col = Color.Lerp(col, new Color(light.r, light.g, light.b, 1), dot);
        }
        // Row-major with y outermost, which matches SetPixels, whose array starts at the
        // bottom-left.
        px[y * w + x] = col;
      }
    return px;
  }

  /// <summary>
  /// Same render-to-texture approach as MasterTagTex, with the bold word MASTER on a darker panel.
  /// </summary>
  static Texture2D MasterLabelTex {
    get {
      if (masterLabelTex != null) return masterLabelTex;
      masterLabelTex = CardArt.RenderUI(parent => {
        var rt = U.Rect("label", parent);
        rt.sizeDelta = new Vector2(512, 128);
        var bg = U.Panel(rt, new Color(.35f, .2f, .02f, .85f), "bg");
        U.Stretch(bg.rectTransform, 10, 18, 10, 18);
        U.Outline(bg.gameObject, new Color(1f, .82f, .35f), 4);
        var label = U.FillLabel(rt, "MASTER", 72, new Color(1f, .92f, .6f), TextAnchor.MiddleCenter, 0, false);
        label.font = DeckEditor.FontDB;
        label.fontStyle = FontStyle.Bold;
        U.Outline(label.gameObject, new Color(.55f, .3f, 0, 1), 3);
        return rt;
      }, 512, 128);
      return masterLabelTex;
    }
  }

  /// <summary>
  /// Flat zone quad tinted with colour c, plus a hidden additive child named "hl". LateUpdate finds
  /// that child by name and switches it on when the zone is highlighted.
  /// </summary>
  GameObject ZoneFrame(Vector3 pos, Vector2 size, Color c) {
    var z = Assets3D.QuadObj("zone", root, Decal(Frame));
    z.transform.position = pos;
    z.transform.rotation = Quaternion.Euler(90, 0, 0);
    z.transform.localScale = new Vector3(size.x, size.y, 1);
    Assets3D.SetTex(z.GetComponent<MeshRenderer>(), null, c, "_TintColor");
    var hl = Assets3D.QuadObj("hl", z.transform, DecalAdd(Frame));
    // Pushed 0.01 along the quad's local z so it does not fight the frame for depth.
    hl.transform.localPosition = new Vector3(0, 0, -.01f);
    hl.SetActive(false);
    return z;
  }

  static Texture2D Frame {
    get {
      if (frameTex != null) return frameTex;
      int w = 256, h = 128;
      frameTex = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
          float ex = Mathf.Min(x, w - 1 - x), ey = Mathf.Min(y, h - 1 - y);
          float edge = Mathf.Clamp01(1 - (Mathf.Min(ex, ey) - 2) / 2.5f);
          // && binds tighter than ||, so this is (ex < 34 && ey < 6) || (ey < 30 && ex < 6): a
          // wide arm along the long edge and a tall arm along the short edge.
          bool corner = ex < 34 && ey < 6 || ey < 30 && ex < 6;
          float glow = Mathf.Exp(-Mathf.Min(ex, ey) / 9) * .35f;
          float a = corner ? 1 : edge * .45f + glow;
          frameTex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(a + .06f)));
        }
      frameTex.Apply();
      return frameTex;
    }
  }

  /// <summary>
  /// Builds a pile: a root scaled 0.72, a cube stack whose height UpdatePile sets, and a top face
  /// quad. A box collider with a CardRef naming the player and pile kind lets Pick return the pile
  /// itself.
  /// </summary>
  Transform MakePile(Player p, string kind, Vector3 pos) {
    var go = new GameObject(kind);
    go.transform.SetParent(root, false);
    go.transform.position = pos;
    go.transform.localScale = Vector3.one * 0.72f;
    var stack = GameObject.CreatePrimitive(PrimitiveType.Cube);
    stack.name = "stack";
    stack.transform.SetParent(go.transform, false);
    stack.GetComponent<MeshRenderer>().sharedMaterial = Assets3D.CardMat;
    Assets3D.SetTex(stack.GetComponent<MeshRenderer>(), null, new Color(.08f, .12f, .3f), "_Color");
    UnityEngine.Object.Destroy(stack.GetComponent<Collider>());
    var top = Assets3D.QuadObj("top", go.transform, Assets3D.CardFoilMat);
    // The opponent's top card is turned 180 degrees so it reads from their side.
    top.transform.localRotation = Quaternion.Euler(90, p == me ? 0 : 180, 0);
    top.transform.localScale = new Vector3(CardSize.x, CardSize.y, 1);
    var tr = top.GetComponent<MeshRenderer>();
    tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    tr.receiveShadows = true;
    Assets3D.SetTex(tr, Assets3D.Back);
    if (kind == "grave") graveTop[p.Index] = tr;
    var col = go.AddComponent<BoxCollider>();
    col.size = new Vector3(CardSize.x, .5f, CardSize.y);
    col.center = new Vector3(0, OpenHold, 0);
    var cr = go.AddComponent<CardRef>();
    cr.PilePlayer = p; cr.Pile = kind;
    var tt = CountText(go.transform);
    if (kind == "grave") graveCount[p.Index] = tt; else deckCount[p.Index] = tt;
    // The deck count is built but hidden by switching off its "count" parent.
    if (kind == "deck") tt.transform.parent.gameObject.SetActive(false);
    return go.transform;
  }

  MeshRenderer CountText(Transform parent) {
    var go = new GameObject("count");
    go.transform.SetParent(parent, false);
    var q = Assets3D.QuadObj("num", go.transform, Assets3D.Alpha(Assets3D.Soft));
    // Dividing by the pile's 0.72 scale gives a world size of 0.44 x 0.22.
    q.transform.localScale = new Vector3(0.44f, 0.22f, 1) / 0.72f;
    return q.GetComponent<MeshRenderer>();
  }

  /// <summary>
  /// Stack height is 0.012 per card with a floor of 0.004; 40 cards give 0.48 local, or about 0.35
  /// world after the 0.72 pile scale. An empty pile hides both the stack and the top, and the count
  /// quad is re-pointed at the number texture for `count`.
  /// </summary>
  void UpdatePile(Transform pile, int count, Texture top, bool isGrave) {
    float h = Mathf.Max(0.004f, count * .012f);
    var stack = pile.Find("stack");
    stack.localScale = new Vector3(CardSize.x * .98f, h, CardSize.y * .98f);
    stack.localPosition = new Vector3(0, h / 2, 0);
    var tp = pile.Find("top");
    tp.localPosition = new Vector3(0, h + .002f, 0);
    tp.gameObject.SetActive(count > 0);
    stack.gameObject.SetActive(count > 0);
    if (top != null) Assets3D.SetTex(tp.GetComponent<MeshRenderer>(), top);
    var cnt = pile.Find("count");
    if (cnt != null) {
      cnt.localPosition = new Vector3(CardSize.x * .5f + .2f, h + .12f, -CardSize.y * .35f);
      var tt = cnt.GetComponentInChildren<MeshRenderer>();
      tt.sharedMaterial = Assets3D.Alpha(Assets3D.Number(count));
      Assets3D.SetTex(tt, null, new Color(.5f, .5f, .5f, 0.85f), "_TintColor");
    }
  }

  /// <summary>
  /// Flights to or from the deck aim 0.4 above the pile.
  /// </summary>
  public Vector3 DeckPos(Player p) => deckPile[p.Index].position + Vector3.up * .4f;
  public void SetDeckVisible(Player p, bool on) {
    if (deckPile[p.Index] != null) deckPile[p.Index].gameObject.SetActive(on); }

  /// <summary>
  /// Uses GraveScreen's point on the y = 1.2 plane when one is given, otherwise 0.3 above the grave
  /// pile.
  /// </summary>
  public Vector3 GravePos(Player p) =>
    ScreenToTable(GraveScreen?.Invoke(p),
      gravePile[p.Index].position + Vector3.up * .3f);

  /// <summary>
  /// Mana cards gather at a screen-mapped pool point. Without one they go to (-5, 0.5, -3.85) for
  /// the local player or (5, 0.5, 3.85) for the opponent.
  /// </summary>
  public Vector3 PoolPos(Player p) =>
    ScreenToTable(PoolScreen?.Invoke(p),
      new Vector3(p == me ? -5f : 5f,
        .5f, p == me ? -3.85f : EnergyZ));

  /// <summary>
  /// Casts the camera ray through a screen point onto the horizontal plane y = 1.2. It returns the
  /// fallback when there is no point or no camera, or when the ray never meets the plane.
  /// </summary>
  Vector3 ScreenToTable(Vector2? screen, Vector3 fallback) {
    if (screen == null || Cam == null) return fallback;
    Ray ray = Cam.ScreenPointToRay(screen.Value);
    Plane plane = new Plane(Vector3.up, new Vector3(0, 1.2f, 0));
    return plane.Raycast(ray, out float d) ? ray.GetPoint(d) : fallback;
  }

  /// <summary>
  /// First drops entries more than 3 s past due; the ToList copy allows removal while looping. It
  /// then returns true if any remaining card has reached its arrival time.
  /// </summary>
  public bool HandArriveDue() {
    foreach (var kv in HandArrive.ToList()) if (Time.time >= kv.Value + 3f) HandArrive.Remove(kv.Key);
    foreach (var kv in HandArrive)
      if (Time.time >= kv.Value) return true;
    return false;
  }

  /// <summary>
  /// Fan layout for the opponent's face-down hand: spacing is min(0.75, 6.5 / n). For n = 10 the
  /// spacing is 0.65 and card 0 sits at x = 2.925, since x is negated. The height rises with |x|
  /// and with the index, so overlapping cards stack in order.
  /// </summary>
  static Vector3 OppHandSlot(int n, int i) {
    float sp = Mathf.Min(.75f, 6.5f / Mathf.Max(1, n));
    float x = (i - (n - 1) / 2f) * sp;
    return new Vector3(-x, .42f + Mathf.Abs(x) * .03f + i * .004f, 4.2f);
  }

  /// <summary>
  /// The slot a card would take if appended to this hand.
  /// </summary>
  public Vector3 OppHandNewSlot(Player p) => OppHandSlot(p.Hand.Count + 1, p.Hand.Count);

  public Vector3 OppHandSlotOf(Card c) {
    int i = c.Owner.Hand.IndexOf(c);
    // A card not (or no longer) in its owner's hand is sent to the append slot.
    if (i < 0) return OppHandNewSlot(c.Owner);
    return OppHandSlot(c.Owner.Hand.Count, i);
  }

  /// <summary>
  /// For the local player, the point on the plane y = 2.5 under the bottom screen edge (viewport y
  /// -0.05), so hand flights leave and enter from below the view.
  /// </summary>
  public Vector3 HandPos(Player p) =>
    p != me ? new Vector3(0, .6f, 4.55f)
    : ViewportToTable(.5f, -.05f, 2.5f);

  /// <summary>
  /// Spot 9 units straight in front of the camera, used as the start of flights from casting.
  /// </summary>
  public Vector3 PresentPos => Cam.transform.position + Cam.transform.forward * 9;

  public Vector3 PlayerPoint(Player p) =>
    p != me ? new Vector3(0, .6f, ShieldZ)
    : new Vector3(0, .6f, -2.75f);

  /// <summary>
  /// Falls back to (0, height, 0) when the viewport ray does not hit the plane.
  /// </summary>
  Vector3 ViewportToTable(float x, float y, float height) {
    Ray ray = Cam.ViewportPointToRay(new Vector3(x, y, 0));
    Plane plane = new Plane(Vector3.up, new Vector3(0, height, 0));
    return plane.Raycast(ray, out float d) ? ray.GetPoint(d) : new Vector3(0, height, 0);
  }

  /// <summary>
  /// The local player always gets the negative row Z.
  /// </summary>
  static float FieldZOf(Player p, Player me) => p != me ? FieldZ : -1.35f;

  static float EnergyZOf(Player p, Player me) => p != me ? EnergyZ : -3.85f;

  /// <summary>
  /// Shields centred as a group, 0.95 apart. For n = 5, x runs from -1.9 to 1.9. A tiny y step per
  /// index stops overlapping quads from depth-fighting.
  /// </summary>
  public Vector3 ShieldSlot(Player p, int index, int n) {
    float x = (index - (n - 1) / 2f) * .95f;
    return new Vector3(p == me ? x : -x, .05f + index * .0005f, p == me ? -2.75f : ShieldZ);
  }

  /// <summary>
  /// Fixed slot position that does not re-centre when the shield count changes.
  /// </summary>
  public Vector3 ShieldSlotPos(Player p, int slot) {
    float x = slot * .95f;
    return new Vector3(p == me ? x : -x, .05f, p == me ? -2.75f : ShieldZ);
  }

  /// <summary>
  /// Uses the stored slot when there is one. Otherwise it uses the list index, clamping a missing
  /// card to index 0 and the count to at least 1; both are raised 0.1.
  /// </summary>
  public Vector3 ShieldPos(Player p, Card c) {
    if (shieldSlot.TryGetValue(c, out int slot)) return ShieldSlotPos(p, slot) + Vector3.up * .1f;
    int i = p.Shields.IndexOf(c);
    return ShieldSlot(p, Mathf.Max(0, i), Mathf.Max(1, p.Shields.Count)) + Vector3.up * .1f;
  }

  /// <summary>
  /// Energy row spacing is min(0.92, 7.39 / (n - 1)), shifted by -0.785. For n = 10 the spacing is
  /// 0.821 and card 0 is at about -4.48; a single card sits at -0.785.
  /// </summary>
  public Vector3 EnergySlot(Player p, int index, int n) {
    float span = 7.3900003f;
    float sp = n <= 1 ? 0 : Mathf.Min(.92f, span / (n - 1));
    float x = (index - (n - 1) / 2f) * sp + -.7850001f;
    return new Vector3(p == me ? x : -x, .01f + index * .0005f, EnergyZOf(p, me));
  }

  /// <summary>
  /// Shows a badge only when the current cost differs from the printed one, blue when cheaper and
  /// red when dearer. Setting CostShown to -1 on hide forces the number and colours to be redrawn
  /// on the next show.
  /// </summary>
  void SetCostBadge(CardObj o, int cost, int baseCost) {
    if (cost == baseCost) {
      if (o.CostBadge != null) o.CostBadge.gameObject.SetActive(false);
      o.CostShown = -1;
      return;
    }
    if (o.CostBadge == null) {
      var badge = new GameObject("costBadge").transform;
      badge.SetParent(o.Front.transform, false);
      badge.localPosition = new Vector3(-.385f, .425f, -.012f);
      // y scale divided by the card aspect to undo the parent face's stretch, keeping the badge
      // round.
      badge.localScale = new Vector3(.2f, .2f * CardSize.x / CardSize.y, 1);
      var disc = Assets3D.QuadObj("disc", badge, Assets3D.Alpha(Assets3D.Disc));
      o.CostDisc = disc.GetComponent<MeshRenderer>();
      var num = Assets3D.QuadObj("num", badge, Assets3D.Alpha(Assets3D.Number(0)));
      num.transform.localPosition = new Vector3(0, 0, -.002f);
      num.transform.localScale = new Vector3(1.3f, .65f, 1);
      o.CostNum = num.GetComponent<MeshRenderer>();
      o.CostBadge = badge;
    }
    o.CostBadge.gameObject.SetActive(true);
    if (o.CostShown != cost) {
      o.CostShown = cost;
      o.CostNum.sharedMaterial = Assets3D.Alpha(Assets3D.Number(cost));
      Color col = cost < baseCost ? new Color(.15f, .4f, 1f, 1) : new Color(1f, .2f, .2f, 1);
      Assets3D.SetTex(o.CostDisc, null, new Color(col.r * .5f, col.g * .5f, col.b * .5f, 1), "_TintColor");
      Assets3D.SetTex(o.CostNum, null, new Color(.5f, .5f, .5f, 1), "_TintColor");
    }
  }

  public Vector3 MasterPos(Player p) =>
    new Vector3(p == me ? MyMasterX : -MasterX, .012f, p == me ? -MasterZ : MasterZ);

  /// <summary>
  /// Matches the scene to the game state. Every card placed this pass goes into `desired`; objects
  /// left out are retired. Afterwards zoneOf and shieldPosOf are rebuilt as the starting points for
  /// the next pass. `glow`, `lifted` and `dim` only set per-card visual flags that LateUpdate
  /// animates.
  /// </summary>
  public void Sync(Game g, Func<Card, Color?> glow, Func<Card, bool> lifted, bool dim) {
    var desired = new HashSet<Card>();
    // Drops bounce entries whose card has moved since (its MoveStamp changed), so Place stops
    // skipping that card.
    foreach (var kv in Bouncing.ToList())
      if (kv.Key.MoveStamp != kv.Value) Bouncing.Remove(kv.Key);
    dimmed = dim;
    curLifted = lifted;
    var flat = Quaternion.Euler(90, 0, 0);
    // Largest combined battle and spell row across players; it drives how far the camera pulls
    // back.
    int most = g.Players.Max(x => x.Battle.Count + x.Spells.Count);
    // From 7 cards up, zoom is (1.35 * (most - 1) + 1.1) / 7.85, capped at 1.4. Seven cards give
    // 9.2 / 7.85 ≈ 1.17; nine cards give 1.52, capped to 1.4.
    camZoomT = most >= 7 ? Mathf.Min(1.4f, (FieldZ * (most - 1) + 1.1f) / 7.85f) : 1f;
    // May pull back further so the row ends stay clear of AvoidScreen.
    camZoomT = ZoomToAvoid(g, camZoomT);
    foreach (var p in g.Players) {
      // Staged battle cards are left out of the row, except that a staged Evolution with cards
      // under it is shown by its bottom card.
      var row = p.Battle
        .Select(c => !c.Staged ? c : c.Def.Type == CardType.Evolution && c.Under.Count > 0 ? c.Under[0] : null)
        .Where(c => c != null).ToList();
      // Staged cards that already have a live object are kept in `desired` so they are not retired
      // while staged.
      foreach (var c in p.Battle)
        if (c.Staged && Objs.TryGetValue(c, out var so) && !so.Dying) { desired.Add(c); so.Leaving = false; }
      // Units come first; spells are appended after them and drawn at SpellFieldScale.
      int units = row.Count;
      row.AddRange(p.Spells);
      int n = row.Count;
      // Spacing is min(1.35, FieldW / (n - 1)). With 8 cards at zoom 1.17, FieldW is about 9.85
      // and 9.85 / 7 ≈ 1.41, so the spacing stays at 1.35.
      float sp = Mathf.Min(FieldZ, FieldW / Mathf.Max(1, n - 1));
      for (int i = 0; i < n; i++) {
        var c = row[i];
        float x = FieldX(i, n, sp);
        var pos = new Vector3(p == me ? x : -x, .02f, FieldZOf(p, me));
        // Tapped cards turn 90 degrees, the opponent's turn a further 180, then the quad is laid
        // flat.
        var rot = Quaternion.Euler(0, (c.Tapped ? 90 : 0) + (p == me ? 0 : 180), 0) * flat;
        if (i >= units) Place(g, c, pos, rot, SpellFieldScale, desired, glow);
        else {
          Place(g, c, pos, rot, 1f, desired, glow);
          // Named by place, so a typed "click #myBattle1" reaches the card.
          if (Objs.TryGetValue(c, out var no)) no.Root.name = (p == me ? "myBattle" : "oppBattle") + (i + 1);
          // Cost badges only belong to master-zone cards, so any left on a battle unit is hidden.
          if (Objs.TryGetValue(c, out var fo) && fo.CostBadge != null && fo.CostBadge.gameObject.activeSelf) {
            fo.CostBadge.gameObject.SetActive(false);
            fo.CostShown = -1;
          }
          // Cards beneath a unit fan out behind it, each 0.12 across, 0.16 deeper and 0.006 lower
          // than the one before, at scale 0.95.
          int k = 0;
          foreach (var u in c.Under) {
            k++;
            float dir = p == me ? 1 : -1;
            Place(g, u, pos + new Vector3(.12f * k * dir, -.006f * k, .16f * k * dir), rot, .95f, desired, glow);
          }
        }
      }
      // Opponent hand cards not yet due stay desired but hidden, so they are not retired.
      if (p != me) {
        var shown = p.Hand.Where(c => !HandArrive.TryGetValue(c, out var due) || !(Time.time < due)).ToList();
        foreach (var c in p.Hand)
          if (!shown.Contains(c)) {
            desired.Add(c);
            if (Objs.TryGetValue(c, out var ho) && ho.Root != null) ho.Root.SetActive(false);
          }
        int hn = shown.Count;
        // Face-down tilt, then each card rolls by 2 degrees per unit of slot x, which fans the
        // hand.
        var faceDown = Quaternion.Euler(-120, 0, 0) * Quaternion.Euler(0, 0, 180);
        for (int i = 0; i < hn; i++) {
          var c = shown[i];
          var slot = OppHandSlot(hn, i);
          Place(g, c, slot, faceDown * Quaternion.Euler(0, 0, slot.x * 2), .78f, desired, glow);
          // Starts the open animation: the object jumps to the deck and LateUpdate hands it to
          // OpenFly via OpenIdx.
          if (OppOpening.TryRemove(c, out int openIdx) && Objs.TryGetValue(c, out var oo) && oo.Root != null) {
            if (Time.time - oppOpenAt > 1.5f) oppOpenAt = Time.time + .05f;
            oo.OpenIdx = openIdx;
            oo.OpenStart = oppOpenAt;
            oo.Flying = false;
            oo.FFrom = DeckPos(p);
            oo.T.position = oo.FFrom;
            oo.T.rotation = oo.TRot;
            oo.T.localScale = Vector3.one * oo.TScale;
          }
          // A card arriving in hand appears at its slot at 1.18 times its size with Land at 1, so
          // LateUpdate gives it a settling bounce.
          if (HandArrive.Remove(c) && Objs.TryGetValue(c, out var ao) && ao.Root != null) {
            ao.Flying = false;
            ao.Root.SetActive(true);
            ao.T.position = ao.TPos;
            ao.T.rotation = ao.TRot;
            ao.T.localScale = Vector3.one * ao.TScale * 1.18f;
            ao.Land = 1;
          }
        }
      }
      // Slots are assigned first; each shield is then placed at its slot with a 0.0005 height step
      // per index.
      AssignShieldSlots(p);
      int sn = p.Shields.Count;
      for (int i = 0; i < sn; i++) {
        var rot = Quaternion.Euler(0, p == me ? 0 : 180, 0) * flat;
        var c = p.Shields[i];
        Place(g, c, ShieldSlotPos(p, shieldSlot[c]) + Vector3.up * (i * .0005f), rot, .72f, desired, glow);
        // Named by position, like the battle cards, so a typed name can reach the shield.
        if (Objs.TryGetValue(c, out var sho)) sho.Root.name = (p == me ? "myShield" : "oppShield") + (i + 1);
      }
      // Pool mana (not the master zone) collapses into one stack at PoolPos at scale 0.02, each
      // card 0.001 higher.
      var pool = p.Mana.Where(m => !m.InMasterZone).ToList();
      int mn = pool.Count;
      for (int i = 0; i < mn; i++) {
        var c = pool[i];
        var rot = Quaternion.Euler(0, (c.Tapped ? 90 : 0) + (p == me ? 0 : 180), 0) * flat;
        Place(g, c, PoolPos(p) + Vector3.up * (i * .001f), rot, .02f, desired, glow);
      }
      // Master-zone mana shows at the master spot with a badge for the current game cost versus
      // the printed cost.
      foreach (var c in p.Mana.Where(x => x.InMasterZone)) {
        var rot = Quaternion.Euler(0, p == me ? 0 : 180, 0) * flat;
        Place(g, c, MasterPos(p) + Vector3.up * .01f, rot, MasterScale, desired, glow);
        if (Objs.TryGetValue(c, out var mo)) SetCostBadge(mo, g.CostOf(p, c), c.Def.Cost);
      }
      UpdatePile(deckPile[p.Index], p.Deck.Count, null, false);
      // The grave top shows the face of the last grave card, tagged when that card came from the
      // master zone.
      UpdatePile(gravePile[p.Index], p.Grave.Count, p.Grave.Count > 0 ? Assets3D.CardFace(p.Grave[p.Grave.Count - 1].Def) : null, true);
      graveTag[p.Index] = SetMasterTag(gravePile[p.Index].Find("top"), graveTag[p.Index],
        p.Grave.Count > 0 && p.Grave[p.Grave.Count - 1].FromMaster);
    }
    dimmed = dim;
    // Retires objects no longer placed. Each is marked Leaving and given a face and a target for
    // its new zone. Grave and deck targets start a flight; others drift up and shrink through the
    // normal easing. LateUpdate destroys them after 0.6 s or once their flight ends.
    foreach (var kv in Objs.ToList()) {
      if (desired.Contains(kv.Key) || kv.Value.Dying || kv.Value.Leaving) continue;
      var o = kv.Value;
      var c = kv.Key;
      o.Leaving = true;
      o.Root.name = "card";
      o.LeaveTime = Time.time;
      // Card backs are used for shields, the deck, and the opponent's unrevealed hand.
      bool back = c.Zone == Zone.Shield || c.Zone == Zone.Deck || c.Zone == Zone.Hand && c.Owner != me && !c.Revealed;
      var face = back ? Assets3D.Back : Assets3D.CardFace(c);
      if (o.FaceTex != face) {
        o.FaceTex = face;
        Assets3D.SetTex(o.Front, face);
        Assets3D.SetFoil(o.Front, back ? null : c.Def);
      }
      switch (c.Zone) {
        case Zone.Grave:
          o.TPos = GravePos(c.Owner);
          o.TRot = Quaternion.Euler(0, c.Owner == me ? 0 : 180, 0) * flat;
          o.TScale = .72f;
          break;
        case Zone.Hand:
          o.TPos = HandPos(c.Owner);
          o.TScale = .4f;
          break;
        case Zone.Deck:
          o.TPos = DeckPos(c.Owner);
          o.TScale = .72f;
          break;
        case Zone.Exile:
          o.TPos = o.T.position + Vector3.up * 1.5f;
          o.TScale = .05f;
          break;
        default:
          o.TPos = o.T.position + Vector3.up * 2;
          o.TScale = .1f;
          break;
      }
      if (c.Zone == Zone.Grave || c.Zone == Zone.Deck) StartFlight(o, false);
      o.LastZone = c.Zone;
    }
    // Rebuilt from every list, so the next Sync knows where new objects should start. A shield
    // card with no object records Vector3.zero.
    zoneOf.Clear();
    foreach (var p in g.Players)
      foreach (var list in new[] { p.Hand, p.Deck, p.Grave, p.Shields, p.Battle, p.Mana, p.Spells })
        foreach (var c in list) {
          zoneOf[c] = c.Staged ? Zone.Hand : c.Zone;
          if (c.Zone == Zone.Shield)
            shieldPosOf[c] = Objs.TryGetValue(c, out var so) ? so.TPos : Vector3.zero;
        }
    // Attack and fight poses only apply while the card is in battle.
    foreach (var o in Objs.Values) {
      o.Attacking = o.Card.Attacking && o.Card.InBattle;
      o.Fighting = o.Card.Fighting && o.Card.InBattle;
    }
  }

  /// <summary>
  /// Registers the card as desired, creates its object if missing, starts a summon or flight on a
  /// zone change, then refreshes its target and visual flags. Dying objects and matching bounce
  /// entries return early without touching the target.
  /// </summary>
  void Place(Game g, Card c, Vector3 pos, Quaternion rot, float scale, HashSet<Card> desired, Func<Card, Color?> glow) {
    desired.Add(c);
    if (Objs.TryGetValue(c, out var existing) && existing.Dying) return;
    if (Bouncing.TryGetValue(c, out int stamp)) {
      // A bounce entry only holds while the card is still in battle with the same MoveStamp;
      // otherwise it is cleared and placement goes ahead.
      if (stamp == c.MoveStamp && c.Zone == Zone.Battle) return;
      Bouncing.Remove(c);
    }
    if (!Objs.TryGetValue(c, out var o)) {
      o = Create(c);
      // No entry gives default(Zone), which falls to the default start of 3 units above the
      // target.
      zoneOf.TryGetValue(c, out var from);
      Vector3 start;
      switch (from) {
        case Zone.Hand: start = HandPos(c.Owner); break;
        case Zone.Deck: start = DeckPos(c.Owner); break;
        case Zone.Grave: start = GravePos(c.Owner); break;
        case Zone.Casting: start = PresentPos; break;
        case Zone.Shield:
          start = shieldPosOf.TryGetValue(c, out var sp) ? sp + Vector3.up * .5f : PlayerPoint(c.Owner);
          break;
        default: start = pos + Vector3.up * 3; break;
      }
      o.T.position = start;
      // A card from the local hand starts facing the camera. Its scale starts 1.6 times larger
      // from casting and 0.6 times otherwise.
      o.T.rotation = from == Zone.Hand && c.Owner == me ? Quaternion.LookRotation(Cam.transform.forward, Cam.transform.up) : rot;
      o.T.localScale = Vector3.one * scale * (from == Zone.Casting ? 1.6f : .6f);
      o.UnitPop = 0;
      o.UnitDrop = 2.5f;
      o.TPos = pos; o.TRot = rot; o.TScale = scale;
      if (c.Zone == Zone.Battle) {
        // Units entering battle from casting, from hand, or from nowhere known rise out of the
        // hand point before the summon animation.
        if (from == Zone.Casting || from == Zone.Hand || from == default(Zone)) {
          o.T.position = HandPos(c.Owner);
          o.T.rotation = rot;
        }
        o.T.localScale = Vector3.one * scale * .6f;
        StartSummon(o, StrongSummon(c));
      } else StartFlight(o, false);
      o.LastZone = c.Zone;
    } else if (o.LastZone != c.Zone) {
      o.TPos = pos; o.TRot = rot; o.TScale = scale;
      if (c.Zone == Zone.Battle) StartSummon(o, StrongSummon(c));
      else StartFlight(o, false);
      o.LastZone = c.Zone;
    }
    // The target and flags are refreshed on every call, so later Syncs can shift cards within a
    // zone without starting a new flight.
    o.Leaving = false;
    o.TPos = pos; o.TRot = rot; o.TScale = scale;
    o.GlowColor = glow?.Invoke(c);
    o.Lifted = curLifted != null && curLifted(c);
    o.Dim = dimmed && !o.GlowColor.HasValue;
    o.Tapped = c.Tapped && !c.InMasterZone;
    o.Praying = IsPraying != null && IsPraying(c);
    // Unlike the retire branch, deck cards are not listed here; shields and the opponent's
    // unrevealed hand show backs.
    bool back = c.Zone == Zone.Shield || c.Zone == Zone.Hand && c.Owner != me && !c.Revealed;
    var face = back ? Assets3D.Back : Assets3D.CardFace(c);
    if (o.FaceTex != face) {
      o.FaceTex = face;
      Assets3D.SetTex(o.Front, face);
      Assets3D.SetFoil(o.Front, back ? null : c.Def);
    }
    // Tapped pool mana is greyed; master-zone mana is excluded.
    o.FrontTint = c.Zone == Zone.Mana && c.Tapped && !c.InMasterZone ? new Color(.55f, .55f, .6f) : Color.white;
    UpdateUnit(o, c);
  }

  /// <summary>
  /// Builds the card object: a face quad just in front, a back quad turned 180 degrees just behind,
  /// and hidden glow and ring quads. A thin box collider with a CardRef lets Pick find the card. It
  /// registers itself in Objs. The random Phase keeps the cards' pulses out of step.
  /// </summary>
  CardObj Create(Card c) {
    var o = new CardObj { Card = c, Phase = UnityEngine.Random.value * 10 };
    var go = new GameObject("card");
    go.transform.SetParent(root, false);
    o.Root = go;
    o.T = go.transform;
    var front = Assets3D.QuadObj("front", go.transform, Assets3D.CardFoilMat);
    front.transform.localScale = new Vector3(CardSize.x, CardSize.y, 1);
    front.transform.localPosition = new Vector3(0, 0, -.006f);
    o.Front = front.GetComponent<MeshRenderer>();
    o.Front.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
    o.Front.receiveShadows = true;
    var back = Assets3D.QuadObj("back", go.transform, Assets3D.CardFoilMat);
    back.transform.localScale = new Vector3(CardSize.x, CardSize.y, 1);
    back.transform.localRotation = Quaternion.Euler(0, 180, 0);
    back.transform.localPosition = new Vector3(0, 0, .006f);
    Assets3D.SetTex(back.GetComponent<MeshRenderer>(), Assets3D.Back);
    var glow = Assets3D.QuadObj("glow", go.transform, MD.HighlightMat);
    glow.transform.localScale = new Vector3(CardSize.x * GlowScale, CardSize.y * GlowScale, 1);
    glow.transform.localPosition = new Vector3(0, 0, .012f);
    o.Glow = glow.GetComponent<MeshRenderer>();
    glow.SetActive(false);
    var ring = Assets3D.QuadObj("ring", go.transform, Assets3D.Add(Assets3D.MagicCircle));
    ring.transform.localScale = new Vector3(2.3f, 2.3f, 1);
    ring.transform.localPosition = new Vector3(0, 0, .014f);
    o.Ring = ring;
    ring.SetActive(false);
    go.AddComponent<BoxCollider>().size = new Vector3(CardSize.x, CardSize.y, .04f);
    go.AddComponent<CardRef>().Card = c;
    Objs[c] = o;
    return o;
  }

  /// <summary>
  /// Destroys any unit holder and its shadow and clears both references.
  /// </summary>
  void UpdateUnit(CardObj o, Card c) {
    if (o.UnitHolder != null) {
      UnityEngine.Object.Destroy(o.UnitHolder.gameObject);
      o.UnitHolder = null;
    }
    if (o.Shadow != null) {
      UnityEngine.Object.Destroy(o.Shadow.gameObject);
      o.Shadow = null;
    }
  }

  /// <summary>
  /// Destroys a card's object and all its effects at once, skipping any retire animation.
  /// </summary>
  public void Remove(Card c) {
    if (!Objs.TryGetValue(c, out var o)) return;
    DestroyObj(o);
    Objs.Remove(c);
  }

  /// <summary>
  /// Auras, sabers, rings, clock and ice objects are parented to the board root, not the card, so
  /// each must be destroyed on its own; materials made with new Material are destroyed too.
  /// </summary>
  void DestroyObj(CardObj o) {
    if (o.Root != null) UnityEngine.Object.Destroy(o.Root);
    if (o.UnitHolder != null) UnityEngine.Object.Destroy(o.UnitHolder.gameObject);
    if (o.Shadow != null) UnityEngine.Object.Destroy(o.Shadow.gameObject);
    if (o.StopClock != null) UnityEngine.Object.Destroy(o.StopClock.gameObject);
    if (o.Crystal != null) UnityEngine.Object.Destroy(o.Crystal.gameObject);
    if (o.CrystalShine != null) UnityEngine.Object.Destroy(o.CrystalShine.gameObject);
    if (o.FrostR != null) UnityEngine.Object.Destroy(o.FrostR.gameObject);
    if (o.HypnoAura != null) UnityEngine.Object.Destroy(o.HypnoAura.gameObject);
    if (o.CharismaAura != null) UnityEngine.Object.Destroy(o.CharismaAura.gameObject);
    if (o.CharismaSaber != null) UnityEngine.Object.Destroy(o.CharismaSaber.gameObject);
    if (o.CharismaSaberMat != null) UnityEngine.Object.Destroy(o.CharismaSaberMat);
    if (o.CharismaRing != null) UnityEngine.Object.Destroy(o.CharismaRing.gameObject);
    if (o.CharismaRingMat != null) UnityEngine.Object.Destroy(o.CharismaRingMat);
  }

  public CardObj Obj(Card c) {
    if (c == null || !Objs.TryGetValue(c, out var o)) return null;
    return o;
  }

  /// <summary>
  /// Points behind the camera (z &lt;= 0) are ignored. The first point starts a zero-size rect and
  /// later points stretch it.
  /// </summary>
  static void Grow(ref Rect? r, Vector3 sp) {
    if (sp.z <= 0) return;
    if (!r.HasValue) { r = new Rect(sp.x, sp.y, 0, 0); return; }
    var v = r.Value;
    r = Rect.MinMaxRect(Mathf.Min(v.xMin, sp.x), Mathf.Min(v.yMin, sp.y), Mathf.Max(v.xMax, sp.x), Mathf.Max(v.yMax, sp.y));
  }

  /// <summary>
  /// Bits 0, 1 and 2 of i pick min or max on x, y and z, covering all 8 corners of the bounds.
  /// </summary>
  static void GrowBounds(ref Rect? r, Camera cam, Bounds b) {
    for (int i = 0; i < 8; i++)
      Grow(ref r, cam.WorldToScreenPoint(new Vector3(
        (i & 1) == 0 ? b.min.x : b.max.x,
        (i & 2) == 0 ? b.min.y : b.max.y,
        (i & 4) == 0 ? b.min.z : b.max.z)));
  }

  /// <summary>
  /// Screen rect around the given cards' faces, plus their unit sprites when visible. It skips
  /// leaving or dying cards and returns null when none are found.
  /// </summary>
  public Rect? CardsRect(IEnumerable<Card> cards) {
    Rect? r = null;
    if (Cam == null) return null;
    foreach (var c in cards) {
      var o = Obj(c);
      if (o == null || o.Root == null || o.Dying || o.Leaving) continue;
      if (o.Front != null) GrowBounds(ref r, Cam, o.Front.bounds);
      if (o.UnitR != null && o.UnitR.gameObject.activeInHierarchy && o.UnitVis > .5f) GrowBounds(ref r, Cam, o.UnitR.bounds);
    }
    return r;
  }

  /// <summary>
  /// Screen rect around a flat rectangle on the table at the centre's height.
  /// </summary>
  public Rect? TableRect(Vector3 center, Vector2 size) {
    Rect? r = null;
    if (Cam == null) return null;
    for (int i = 0; i < 4; i++)
      Grow(ref r, Cam.WorldToScreenPoint(center + new Vector3(
        ((i & 1) == 0 ? -.5f : .5f) * size.x, 0, ((i & 2) == 0 ? -.5f : .5f) * size.y)));
    return r;
  }

  /// <summary>
  /// Approximate screen area of a named zone; unknown names give null.
  /// </summary>
  public Rect? ZoneRect(Player p, string zone) {
    float zs = p == me ? -1 : 1;
    switch (zone) {
      case "shield": return TableRect(new Vector3(0, 0, zs * ShieldZ), new Vector2(5.4f, 1.3f));
      case "field": return TableRect(new Vector3(0, 0, zs * FieldZ), new Vector2(6.6f, 1.6f));
      case "master": return TableRect(MasterPos(p), new Vector2(CardSize.x, CardSize.y) * MasterScale * 1.1f);
      case "deck": return TableRect(deckPile[p.Index].position, new Vector2(CardSize.x, CardSize.y) * .72f * 1.1f);
      default: return null;
    }
  }

  public Vector3 FocusPoint(Card c) {
    var o = Obj(c);
    if (o == null) return Vector3.zero;
    // Aims at about the middle of the unit's height when a unit holder exists.
    if (o.UnitHolder != null) return o.UnitHolder.position + Vector3.up * o.UnitH * .45f;
    return o.T.position + Vector3.up * .1f;
  }

  public Vector3 HeadPoint(Card c) {
    var o = Obj(c);
    if (o == null) return Vector3.zero;
    if (o.UnitHolder != null) return o.UnitHolder.position + Vector3.up * (o.UnitH * o.UnitHolder.localScale.y + .2f);
    return o.T.position + Vector3.up * 1.2f;
  }

  /// <summary>
  /// Point just past the card's edge toward the camera side (negative z). An untapped card at scale
  /// 0.72 gives an offset of -(0.6985 + 0.02) * 0.72 ≈ -0.52.
  /// </summary>
  public Vector3 LabelPoint(Card c) {
    var o = Obj(c);
    if (o == null) return Vector3.zero;
    float half = (o.Tapped ? CardSize.x : CardSize.y) * .5f + .02f;
    return o.T.position + new Vector3(0, 0, -half * o.T.localScale.x);
  }

  /// <summary>
  /// Makes a greyed copy by blitting into a temporary RenderTexture and reading it back, so the
  /// source need not be CPU-readable. Luma uses weights 0.3, 0.59 and 0.11, pulled 25% toward 0.55,
  /// with a slight blue lift. A new texture is made on each call.
  /// </summary>
  static Texture2D GrayOf(Texture2D src) {
    if (src == null) return null;
    var rt = RenderTexture.GetTemporary(src.width, src.height, 0);
    Graphics.Blit(src, rt);
    // The active RenderTexture is restored after ReadPixels so other rendering is not redirected.
    var prev = RenderTexture.active;
    RenderTexture.active = rt;
    var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
    t.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
    RenderTexture.active = prev;
    RenderTexture.ReleaseTemporary(rt);
    const float gray = 0.55f;
    var px = t.GetPixels();
    for (int i = 0; i < px.Length; i++) {
      float l = px[i].r * 0.3f + px[i].g * 0.59f + px[i].b * 0.11f;
      l = Mathf.Lerp(l, gray, 0.25f);
      px[i] = new Color(l, l, l * 1.05f, 1);
    }
    t.SetPixels(px);
    t.Apply();
    return t;
  }

  /// <summary>
  /// Shows a flickering grey ghost of a player's master card while their MasterGhost flag is on, a
  /// master card exists, and nothing is in the master zone. The ghost is removed as soon as any of
  /// those stops holding.
  /// </summary>
  void UpdateMasterGhosts() {
    if (me == null || cpu == null) return;
    for (int pi = 0; pi < 2; pi++) {
      var p = pi == 0 ? me : cpu;
      int i = p.Index;
      if (!p.MasterGhost || p.MasterCard == null || p.Mana.Any(m => m.InMasterZone)) {
        if (ghosts[i] != null) { UnityEngine.Object.Destroy(ghosts[i]); ghosts[i] = null; }
        continue;
      }
      if (ghosts[i] == null) {
        var holder = new GameObject("masterGhost");
        holder.transform.SetParent(root, false);
        holder.transform.position = MasterPos(p) + Vector3.up * 0.014f;
        holder.transform.rotation = Quaternion.Euler(90, p == me ? 0 : 180, 0);
        // Falls back to the card back when GrayOf gets no face.
        var m = Assets3D.Alpha(GrayOf(Assets3D.CardFace(p.MasterCard.Def)) ?? Assets3D.Back);
        var strips = new List<(MeshRenderer r, Transform t, float baseLocalY)>();
        const int rows = 9;
        float w = CardSize.x * MasterScale, hh = CardSize.y * MasterScale;
        for (int s = 0; s < rows; s++) {
          // Nine horizontal strips, each sampling one ninth of the texture's height, stacked to
          // rebuild the card so each can glitch on its own.
          var strip = Assets3D.QuadObj("strip", holder.transform, m, new Rect(0, s / (float)rows, 1, 1f / rows));
          float localY = (s + 0.5f) / rows * hh - hh / 2;
          strip.transform.localPosition = new Vector3(0, localY, 0);
          strip.transform.localRotation = Quaternion.identity;
          strip.transform.localScale = new Vector3(w, hh / rows, 1f);
          var ri = strip.GetComponent<MeshRenderer>();
          strips.Add((ri, strip.transform, localY));
        }
        ghosts[i] = holder;
        ghostStrips[i] = strips;
      }
      // Every 0.05 to 0.12 s the strips re-roll. 22% shift sideways by up to 0.12, 8% drop to
      // alpha 0.15, 6% take a cyan tint, and the rest sit at alpha 0.42 to 0.6.
      bool resample = Time.time >= ghostNext[i];
      foreach (var (r, t, localY) in ghostStrips[i]) {
        if (resample) {
          float dx = UnityEngine.Random.value < 0.22f ? UnityEngine.Random.Range(-0.12f, 0.12f) : 0f;
          t.localPosition = new Vector3(dx, localY, 0);
          float a = UnityEngine.Random.value < 0.08f ? 0.15f : UnityEngine.Random.Range(0.42f, 0.6f);
          Color tint = UnityEngine.Random.value < 0.06f
            ? new Color(0.6f, 0.9f, 1f, a)
            : new Color(0.5f, 0.5f, 0.52f, a);
          Assets3D.SetTex(r, null, tint, "_TintColor");
        }
      }
      if (resample) ghostNext[i] = Time.time + UnityEngine.Random.Range(0.05f, 0.12f);
    }
  }

  /// <summary>
  /// Keeps one orb per card for cards that want one. Show eases at 3 per second, and an orb is
  /// destroyed when it reaches 0 and is not wanted. Each orb bobs above its card and faces the
  /// camera.
  /// </summary>
  void UpdateOrbs(float dt) {
    foreach (var kv in Objs) {
      var o = kv.Value;
      var c = kv.Key;
      bool want = false;
      orbs.TryGetValue(c, out var orb);
      if (orb == null && !want) continue;
      if (orb == null) {
        orb = new Orb {
          Phase = UnityEngine.Random.value * 6.28f, Civ = c.Def.Civ
        };
        var go = new GameObject("orb");
        go.transform.SetParent(root, false);
        orb.T = go.transform;
        Assets3D.ColorOf(orb.Civ);
        var gq = Assets3D.QuadObj("glow", go.transform, Assets3D.Add(Assets3D.Soft));
        gq.transform.localScale = Vector3.one * 0.95f;
        orb.Glow = gq.GetComponent<MeshRenderer>();
        var bq = Assets3D.QuadObj("ball", go.transform, Assets3D.Alpha(Assets3D.YinYangOf(orb.Civ, c.Def.IsMulti ? c.Def.Civ2 : (Civ?)null)));
        bq.transform.localPosition = new Vector3(0f, 0f, -.01f);
        bq.transform.localScale = Vector3.one * 0.36f;
        orb.Ball = bq.transform;
        orb.BallR = bq.GetComponent<MeshRenderer>();
        orbs[c] = orb;
      }
      orb.Show = Mathf.MoveTowards(orb.Show, want ? 1 : 0, dt * 3);
      if (orb.Show <= 0 && !want) {
        UnityEngine.Object.Destroy(orb.T.gameObject);
        orbs.Remove(c);
        continue;
      }
      float bob = Mathf.Sin(Time.time * 1.6f + orb.Phase) * 0.04f;
      orb.T.position = o.T.position + Vector3.up * (OpenSpread + bob);
      var toCam = orb.T.position - Cam.transform.position;
      orb.T.rotation = Quaternion.LookRotation(toCam);
      orb.Ball.localRotation = Quaternion.Euler(0, 0, -Time.time * 35f + orb.Phase * 57);
      orb.T.localScale = Vector3.one * (0.6f + 0.4f * orb.Show) *
        Mathf.Clamp01(o.T.localScale.x / 0.72f + 0.2f);
      var cc2 = Assets3D.ColorOf(orb.Civ);
      float an = 0.65f + 0.35f * Mathf.Sin(Time.time * 2.4f + orb.Phase);
      float en = 1f - 0.8f * o.DimAmt;
      Assets3D.SetTex(orb.Glow, null, new Color(cc2.r, cc2.g, cc2.b,
        (0.16f + 0.12f * an) * orb.Show * en), "_TintColor");
      orb.Glow.transform.localScale = Vector3.one *
        (0.62f + 0.1f * an);
      Assets3D.SetTex(orb.BallR, null, new Color(0.5f * en, 0.5f * en, 0.5f * en,
        orb.Show), "_TintColor");
    }
    // Removes orbs whose card no longer has an object.
    if (orbs.Count > 0)
      foreach (var k in orbs.Keys.Where(k => !Objs.ContainsKey(k)).ToList()) {
        if (orbs[k].T != null) UnityEngine.Object.Destroy(orbs[k].T.gameObject);
        orbs.Remove(k); }
  }

  /// <summary>
  /// Per-frame driver, run after all Update calls so it sees this frame's Sync results. It eases
  /// each card, handles retirement, applies glow, aura, status and unit effects, then updates orbs,
  /// ghosts, sky, zone highlights, lights and the camera.
  /// </summary>
  void LateUpdate() {
    if (Cam == null || !built) return;
    float dt = Time.deltaTime;
    // Frame-rate-independent smoothing factor: at 60 fps, k = 1 - e^(-0.15) ≈ 0.14 of the
    // remaining gap is closed each frame.
    float k = 1 - Mathf.Exp(-dt * 9);
    objBuf.Clear();
    objBuf.AddRange(Objs);
    foreach (var kv in objBuf) {
      var o = kv.Value;
      // Objects whose root was destroyed elsewhere are dropped from Objs.
      if (o.Root == null) { Objs.Remove(kv.Key); continue; }
      if (!o.Dying) {
        o.LiftAmt = Mathf.MoveTowards(o.LiftAmt, o.Lifted ? 1 : 0, dt * 5);
        o.DimAmt = Mathf.MoveTowards(o.DimAmt, o.Dim ? 1 : 0, dt * 4);
        // The open animation takes priority over a flight, which takes priority over normal
        // settling.
        if (o.OpenIdx >= 0) OpenFly(o);
        else if (o.Flying) Fly(o);
        else {
          // Land runs from 1 to 0 in about 0.22 s, and the scale dips while it does: at Land 0.5
          // the factor is 1 - 0.07 * 0.5 = 0.965.
          o.Land = Mathf.MoveTowards(o.Land, 0, dt * 4.5f);
          float bounce = 1 - 0.07f * Mathf.Sin(o.Land * Mathf.PI) * o.Land;
          var tilt = o.CardTilt != 0 ? Quaternion.AngleAxis(o.CardTilt, Cam.transform.right) : Quaternion.identity;
          var desired = o.TPos + Vector3.up * 0.35f * EaseLift(o.LiftAmt) + o.CardOffset;
          // A manual offset or tilt (CardOffset or CardTilt) snaps the card in place instead of
          // easing, so pushed or tilted cards follow exactly.
          bool overridden = o.CardOffset != Vector3.zero || o.CardTilt != 0;
          o.T.position = overridden ? desired : Vector3.Lerp(o.T.position, desired, k);
          o.T.rotation = overridden ? tilt * o.TRot : Quaternion.Slerp(o.T.rotation, o.TRot, k * 1.3f);
          o.T.localScale = Vector3.Lerp(o.T.localScale, Vector3.one * o.TScale * bounce, k);
        }
      }
      // A leaving card is destroyed after 0.6 s, or after its flight time plus 0.1 s when that is
      // longer.
      if (o.Leaving && Time.time - o.LeaveTime > Mathf.Max(.6f, o.Flying ? o.FDur + OpenHold : 0)) {
        DestroyObj(o);
        Objs.Remove(kv.Key);
        continue;
      }
      bool blink = !o.Dying && AttackBlink != null &&
        (AttackBlink == (object)kv.Key ||
          (AttackBlink is Player tp && kv.Key.Zone == Zone.Shield && kv.Key.Owner == tp));
      bool hyp = IsHypno != null && !o.Dying && kv.Key.InBattle && IsHypno(kv.Key);
      float pulse = Mathf.PingPong(Time.time * 3.2f, 1);
      var neg = new Color(1, 0.16f, 0.12f);
      bool showGlow = (o.GlowColor.HasValue || hyp || blink) && !o.Dying;
      o.Glow.gameObject.SetActive(showGlow);
      o.Ring.SetActive(false);
      // The strong pulsing glow only applies to a plain highlight, not to a hypnotised or blinking
      // card.
      bool strong = StrongGlow && showGlow && !hyp && !blink;
      bool cha = IsCharisma != null && !o.Dying && kv.Key.InBattle && IsCharisma(kv.Key) && !hyp;
      if (o.Aura != null) {
        o.Aura.gameObject.SetActive(strong || cha || blink);
        if (blink) Assets3D.SetTex(o.Aura, null, new Color(neg.r, neg.g, neg.b, 0.15f + 0.75f * pulse), "_TintColor");
        else if (strong) { var gc = o.GlowColor.Value;
          Assets3D.SetTex(o.Aura, null, new Color(gc.r, gc.g, gc.b, 0.55f + 0.25f * Mathf.Sin(Time.time * 5 + o.Phase)), "_TintColor"); }
        else if (cha) Assets3D.SetTex(o.Aura, null, new Color(0.9f, 0.05f, 0.15f, 0.25f + 0.1f * Mathf.Sin(Time.time * 3 + o.Phase)), "_TintColor"); }
      if (cha && o.CharismaAura == null) {
        var ca = Assets3D.QuadObj("charismaAura", root, Decal(Assets3D.Soft));
        ca.transform.rotation = Quaternion.Euler(90, 0, 0);
        o.CharismaAura = ca.GetComponent<MeshRenderer>();
      }
      if (o.CharismaAura != null) {
        o.CharismaAmt = Mathf.MoveTowards(o.CharismaAmt, cha ? 1 : 0, dt * 3);
        var ct = o.CharismaAura.transform;
        ct.position = new Vector3(o.T.position.x, 0.018f, o.T.position.z);
        float cp = 0.9f + 0.1f * Mathf.Sin(Time.time * 3 + o.Phase);
        ct.localScale = new Vector3(CardSize.x * 2.2f, CardSize.y * 1.9f, 1) * o.T.localScale.x * cp;
        Assets3D.SetTex(o.CharismaAura, null, new Color(0.85f, 0.04f, 0.14f, 0.35f * o.CharismaAmt), "_TintColor");
        if (o.CharismaAmt <= 0 && !cha) { UnityEngine.Object.Destroy(o.CharismaAura.gameObject); o.CharismaAura = null; }
      }
      UpdateCharismaSaber(o, cha);
      if (cha && Time.time > o.NextSnow) {
        o.NextSnow = Time.time + .4f;
        Fx.Particles(root, o.T.position + Vector3.up * .25f, new Color(1, .2f, .3f), Assets3D.Star, 1, .9f, .12f, .7f,
          false, 0, null, .45f, -.5f, new Color(.7f, 0, .1f), true, .5f, false); }
      // Highlight strength: a blink pulses 0.3 to 2.5, hypnosis runs about 1.2 to 2.0, a strong
      // glow about 1.2 to 2.2, and a plain glow 0.8.
      if (showGlow) MD.SetHighlight(o.Glow, blink ? neg : hyp ? new Color(1, .08f, .12f) : o.GlowColor.Value,
        blink ? 0.3f + 2.2f * pulse : hyp ? 1.6f + 0.4f * Mathf.Sin(Time.time * 6) : strong ? 1.7f + 0.5f * Mathf.Sin(Time.time * 5 + o.Phase) : 0.8f,
        o.Phase, new Vector2(1f / 3f, 1f / 3f));
      if (hyp && o.HypnoAura == null) {
        var ha = Assets3D.QuadObj("hypnoAura", root, Decal(Assets3D.Soft));
        ha.transform.rotation = Quaternion.Euler(90, 0, 0);
        o.HypnoAura = ha.GetComponent<MeshRenderer>();
      }
      if (o.HypnoAura != null) {
        o.HypnoAmt = Mathf.MoveTowards(o.HypnoAmt, hyp ? 1 : 0, dt * 3);
        var ht = o.HypnoAura.transform;
        ht.position = new Vector3(o.T.position.x, 0.02f, o.T.position.z);
        float hp = 0.85f + 0.15f * Mathf.Sin(Time.time * 6);
        ht.localScale = new Vector3(CardSize.x * 2.6f, CardSize.y * 2.2f, 1) * o.T.localScale.x * hp;
        Assets3D.SetTex(o.HypnoAura, null, new Color(0.75f, 0.02f, 0.08f, 0.85f * o.HypnoAmt), "_TintColor");
        if (o.HypnoAmt <= 0 && !hyp) { UnityEngine.Object.Destroy(o.HypnoAura.gameObject); o.HypnoAura = null; }
      }
      // Hypnosis keeps FlashRed at 0.2 to 0.5; it is re-raised each frame against the decay at the
      // end of the loop.
      if (hyp) o.FlashRed = Mathf.Max(o.FlashRed, .35f + .15f * Mathf.Sin(Time.time * 6));
      if (hyp && Time.time > o.NextSnow) { o.NextSnow = Time.time + .1f;
        Fx.Particles(root, o.T.position + Vector3.up * .2f, new Color(.8f, .02f, .1f, .75f), Assets3D.Soft,
          3, 1, .5f, .6f, false, 0, null, .5f, -.9f,
          new Color(.35f, 0, .05f, .5f), false, .5f, false);
        Fx.Particles(root, o.T.position + Vector3.up * .3f, new Color(1, .25f, .3f), Assets3D.Star,
          2, .8f, .12f, .8f, false, 0, null, .5f, -.6f,
          null, true, .5f, false);
        }
      // Dimmed cards fade toward slate grey. When the board is dimmed, cards that are not dimmed
      // brighten by up to 1.9 times (dimAmt 1, DimAmt 0), which makes them stand out.
      var fc = Color.Lerp(Color.white, new Color(.35f, .35f, .42f), o.DimAmt);
      float bright = 1f + 0.9f * dimAmt * (1 - o.DimAmt);
      var tint = fc * bright;
      tint.a = 1;
      Assets3D.SetTex(o.Front, null, Color.Lerp(o.FrontTint, new Color(1, .2f, .2f), o.FlashRed) * tint);
      var zn = kv.Key.Zone;
      // Cards from the master zone carry the tag in battle, mana, grave, or a revealed hand.
      o.MasterTag = SetMasterTag(o.Front.transform, o.MasterTag,
        kv.Key.FromMaster && !o.Dying && (zn == Zone.Battle || zn == Zone.Mana || zn == Zone.Grave ||
          (zn == Zone.Hand && kv.Key.Revealed)));
      // The Frozen string "timestop" greys the card and "freeze" ices it; each fades in and out at
      // 2.5 per second.
      bool test = kv.Key.InBattle && kv.Key.Frozen == "timestop";
      o.GrayAmt = Mathf.MoveTowards(o.GrayAmt, test ? 1 : 0, dt * 2.5f);
      bool ice = kv.Key.InBattle && kv.Key.Frozen == "freeze";
      o.IceAmt = Mathf.MoveTowards(o.IceAmt, ice ? 1 : 0, dt * 2.5f);
      Assets3D.SetStatusFx(o.Front, o.GrayAmt, o.IceAmt);
      // A stopped-clock decal lies under a timestopped card and is destroyed once the grey has
      // fully faded.
      if (o.GrayAmt > 0.01f) {
        if (o.StopClock == null) {
          var sc = Assets3D.QuadObj("stopClock", root, Assets3D.Alpha(ClockArt.Stopped));
          o.StopClock = sc.GetComponent<MeshRenderer>();
        }
        var st = o.StopClock.transform;
        st.position = new Vector3(o.T.position.x, .015f, o.T.position.z);
        st.rotation = Quaternion.Euler(90, 0, 0);
        st.localScale = Vector3.one * 1.9f * o.T.localScale.x;
        Assets3D.SetTex(o.StopClock, null, new Color(.08f, .22f, .42f, 0.7f * o.GrayAmt), "_TintColor");
      } else if (o.StopClock != null) {
        UnityEngine.Object.Destroy(o.StopClock.gameObject);
        o.StopClock = null;
      }
      if (o.UnitR != null) Assets3D.SetStatusFx(o.UnitR, o.GrayAmt, o.IceAmt);
      UpdateIce(o, ice);
      if (o.UnitHolder != null) {
        // Unit pop-in: UnitPop rises to 1 with a 25% scale overshoot, UnitDrop falls from its
        // start height, and untapped units bob.
        o.UnitPop = Mathf.MoveTowards(o.UnitPop, 1, dt * 3.5f);
        o.UnitDrop = Mathf.MoveTowards(o.UnitDrop, 0, dt * 9f);
        float pop = o.UnitPop < 1 ? 1 + 0.25f * Mathf.Sin(o.UnitPop * Mathf.PI) : 1;
        float bob = Mathf.Sin(Time.time * 2.2f + o.Phase) * 0.035f;
        var bottom = o.T.position + new Vector3(0, 0, .12f * o.T.localScale.x);
        float lift = EaseLift(o.LiftAmt) * 0.45f + (o.LiftAmt > 0.99f ? Mathf.Sin(Time.time * 3 + o.Phase) * 0.05f : 0);
        o.UnitHolder.position = bottom + o.UnitOffset + Vector3.up *
          (o.UnitDrop + lift + (o.Tapped ? 0 : bob));
        var toUnit = o.UnitHolder.position - Cam.transform.position;
        // Billboards toward the camera, with the vertical part scaled by 0.55 so units lean back
        // less than a full billboard would.
        var bill = Quaternion.LookRotation(new Vector3(toUnit.x, toUnit.y * 0.55f, toUnit.z));
        float pitch = o.Attacking ? -8 : 0;
        o.UnitHolder.rotation = bill * Quaternion.Euler(pitch, 0, o.Tapped ? 10 : 0);
        float s = o.UnitPop * pop * (o.Tapped ? MasterScale : 1f) *
          (o.Dying ? 1 : Mathf.Clamp01(o.T.localScale.x));
        // Hidden units still appear while attacking, fighting or pushed by UnitOffset.
        bool seen = ShowUnits || o.Attacking || o.Fighting || o.UnitOffset.sqrMagnitude > .0001f;
        o.UnitVis = Mathf.MoveTowards(o.UnitVis, seen ? 1 : 0, dt * 4f);
        s *= o.UnitVis;
        o.UnitHolder.localScale = Vector3.one * Mathf.Max(1e-3f, s);
        Color unitBase = o.Praying
          ? Color.Lerp(new Color(.72f, .74f, .92f), new Color(.95f, .92f, 1f), 0.5f + 0.5f * Mathf.Sin(Time.time * 2.6f + o.Phase)) * o.UnitTint
          : o.UnitTint;
        Color unitCol = Color.Lerp(unitBase, new Color(1, .25f, .25f), o.FlashRed) * fc;
        // Highlighted units ignore FadeUnits and stay opaque.
        unitCol.a = o.GlowColor.HasValue ? 1 : unitFade;
        Assets3D.SetTex(o.UnitR, null, unitCol, "_Color");
        if (o.Shadow != null) {
          o.Shadow.position = new Vector3(o.UnitHolder.position.x, 0.03f, o.UnitHolder.position.z);
          o.Shadow.localScale = new Vector3(o.UnitW * 0.7f * s, 0.5f * s, 1) *
            Mathf.Clamp01(1 - o.UnitOffset.y * 0.3f);
        }
      }
      // FlashRed decays to 0 at 2.5 per second for every card.
      o.FlashRed = Mathf.MoveTowards(o.FlashRed, 0, dt * 2.5f);
    }
    UpdateOrbs(dt);
    UpdateMasterGhosts();
    UpdateNight(dt);
    UpdateMasterDeco();
    UpdateNightLights();
    UpdateSky();
    foreach (var kv in zoneFrames) {
      // Fills the cache on first use, finding the "hl" child that ZoneFrame created.
      if (!zoneFrameParts.TryGetValue(kv.Key, out var zp) || zp.frame == null) {
        var hlT = kv.Value.frame.transform.Find("hl");
        var fr = kv.Value.frame.GetComponent<MeshRenderer>();
        var hlGo = hlT.gameObject; var hlRend = hlT.GetComponent<MeshRenderer>();
        zp = (fr, hlGo, hlRend, null);
      }
      var frame = zp.frame;
      var ghlGo = zp.glow;
      var hlR = zp.rend;
      if (kv.Key == HighlightZone) {
        float p2 = 0.55f + 0.45f * Mathf.Sin(Time.time * 7);
        Assets3D.SetTex(frame, null, new Color(HighlightColor.r, HighlightColor.g, HighlightColor.b, 0.22f + 0.18f * p2), "_TintColor");
        if (!ghlGo.activeSelf) ghlGo.SetActive(true);
        Assets3D.SetTex(hlR, null, new Color(HighlightColor.r, HighlightColor.g, HighlightColor.b, 0.22f + 0.15f * p2), "_TintColor");
        zp.tintApplied = null;
      } else if (zp.tintApplied != kv.Value.col) {
        Assets3D.SetTex(frame, null, kv.Value.col, "_TintColor");
        if (ghlGo.activeSelf) ghlGo.SetActive(false);
        zp.tintApplied = kv.Value.col;
      }
      zoneFrameParts[kv.Key] = zp;
    }
    // Pulsing placement marker set by SetGhost, drawn 0.02 above its point.
    if (ghost != null && ghostPos != null) {
      float gp = 0.55f + 0.45f * Mathf.Sin(Time.time * 8);
      ghost.transform.position = ghostPos.Value + Vector3.up * 0.02f;
      ghost.transform.rotation = Quaternion.Euler(90, 0, 0);
      ghost.transform.localScale = new Vector3(CardSize.x, CardSize.y, 1) * ghostScale * (1.05f + 0.06f * gp);
      Fx.Tint(ghost, new Color(ghostColor.r, ghostColor.g, ghostColor.b, 0.7f + 0.3f * gp));
      Fx.Tint(ghostFill, new Color(ghostColor.r, ghostColor.g, ghostColor.b, 0.35f + 0.25f * gp));
    }

    dimAmt = Mathf.MoveTowards(dimAmt, dimmed ? 1 : 0, dt * 4);
    unitFade = Mathf.MoveTowards(unitFade, FadeUnits ? .15f : 1, dt * 4);
    // Daylight scales the sun and ambient light from 0.6 at night to 1 in full day.
    float sunDay = Mathf.Lerp(0.6f, 1f, Day);
    if (sun != null) {
      sun.intensity = Mathf.Lerp(.95f, .5f, dimAmt) * sunDay;
      sun.color = Grad(Day, (0, new Color(.7f, .78f, 1)), (.7f, new Color(1, .82f, .7f)), (1, new Color(1, .95f, .88f)));
    }
    RenderSettings.ambientSkyColor = Color.Lerp(new Color(.36f, .36f, .5f), new Color(.16f, .16f, .24f), dimAmt) * sunDay;
    RenderSettings.ambientEquatorColor = Color.Lerp(new Color(.22f, .2f, .3f), new Color(.1f, .09f, .14f), dimAmt) * sunDay;
    foreach (var kv in playerGlow) {
      var gc = playerGlowColor.TryGetValue(kv.Key, out var c) ? c : (Color?)null;
      kv.Value.SetActive(gc.HasValue);
      if (gc.HasValue) {
        float pg = 0.65f + 0.35f * Mathf.Sin(Time.time * 5);
        Fx.Tint(kv.Value, new Color(gc.Value.r, gc.Value.g, gc.Value.b, pg));
        kv.Value.transform.rotation = Quaternion.Euler(90, Time.time * 40, 0);
      }
    }
    // i 0 and 1 are deck counts and i 2 and 3 are grave counts; each parent is turned to face the
    // camera.
    for (int i = 0; i < 4; i++) {
      var mr = i < 2 ? deckCount[i] : graveCount[i - 2];
      if (mr == null) continue;
      var t = mr.transform.parent;
      t.localScale = Vector3.one;
      t.rotation = Quaternion.LookRotation(t.position - Cam.transform.position, Cam.transform.up);
    }
    camZoom = Mathf.MoveTowards(camZoom, camZoomT, dt * .6f);
    var camPos = CamLook + (camBase - CamLook) * camZoom;
    // The shake radius starts at the `power` passed to Shake and shrinks linearly to 0 at
    // shakeUntil.
    if (Time.time < shakeUntil)
      camPos += UnityEngine.Random.insideUnitSphere * ((shakeUntil - Time.time) * shakePow);
    Cam.transform.position = camPos;
    fovKick = Mathf.MoveTowards(fovKick, 0, dt * 25);
    Cam.fieldOfView = CamFov - fovKick;
    Cam.transform.rotation = camRot;
  }

  /// <summary>
  /// Quadratic ease-out: 0.5 maps to 0.75.
  /// </summary>
  static float EaseLift(float t) => 1 - (1 - t) * (1 - t);

  /// <summary>
  /// 64 x 128 mask for the SaberAura shader. The green channel holds a tight core capsule and the
  /// blue channel a wider glow; both taper off in the top 40%.
  /// </summary>
  static Texture2D SaberAuraTex {
    get {
      // Normalised distance from a vertical segment (y0 to y1), scaled by hw across and hw *
      // sqrt(0.5) along, with 1 on the capsule's edge.
      float Capsule(float x, float y, float hw, float y0, float y1) { var yy = Mathf.Clamp(y, y0, y1); return Mathf.Sqrt(x * x / (hw * hw) + (y - yy) * (y - yy) / (hw * hw * 0.5f)); }
      if (saberAuraTex != null) return saberAuraTex; const int W = 64, H = 128;
      var q = new Texture2D(W, H, TextureFormat.RGBA32, true); q.wrapMode = TextureWrapMode.Clamp; q.filterMode = FilterMode.Trilinear;
      saberAuraTex = q; var px = new Color[W * H];
      for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++) {
          float nx = x / (W - 1f) * 2 - 1, ny = y / (H - 1f);
          float taper = Mathf.Clamp01(1 - Mathf.Max(0, ny - 0.6f) / 0.4f);
          float inner = Capsule(nx, ny, 0.42f, 0.12f, 0.62f), outer = Capsule(nx, ny, 0.7f, 0.1f, 0.72f);
          float core = Mathf.Clamp01(1 - inner); core = core * core * taper;
          float edge = Mathf.Clamp01(1 - outer); edge = edge * edge * Mathf.Sqrt(taper);
          px[y * W + x] = new Color(0, core, edge, 1);
        }
      q.SetPixels(px); q.Apply(); return q;
    }
  }

  /// <summary>
  /// 128 x 128 mask for the ring: a rounded-square distance field with half-size 0.52 and corner
  /// radius 0.08. Green holds a line near the outline, blue a spread fading outward over 0.36, and
  /// the inside stays empty.
  /// </summary>
  static Texture2D SaberRingTex {
    get {
      if (saberRingTex != null) return saberRingTex; const int N = 128;
      var q = new Texture2D(N, N, TextureFormat.RGBA32, true); q.wrapMode = TextureWrapMode.Clamp; q.filterMode = FilterMode.Trilinear;
      saberRingTex = q; var px = new Color[N * N];
      for (int yy = 0; yy < N; yy++)
        for (int xx = 0; xx < N; xx++) {
          float ax = xx / (N - 1f) * 2f - 1f, ay = yy / (N - 1f) * 2f - 1f;
          float dx = Mathf.Abs(ax) - 0.52000004f, dy = Mathf.Abs(ay) - 0.52000004f;
          float d = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - 0.08f;
          float line = 1 - Mathf.Clamp01(Mathf.Abs(Mathf.Max(d, -0.06f)) / 0.12f), ink = d < -0.06f ? 0 : line * line;
          float sp = d < -0.04f ? 0 : Mathf.Clamp01(1 - Mathf.Max(d, 0f) / 0.36f); sp *= sp;
          px[yy * N + xx] = new Color(0, ink, sp, 1);
        }
      q.SetPixels(px); q.Apply(); return q;
    }
  }

  /// <summary>
  /// Creates the ring material and quad only when the effect is on and the SaberAura shader is
  /// found. It tracks the card flat under it, and destroys both the quad and its material once
  /// CharismaAmt has faded out.
  /// </summary>
  void UpdateCharismaRing(CardObj o, bool on) {
    if (o.CharismaRing == null) {
      if (!on || (saberAuraSh == null && (saberAuraTried || (saberAuraSh = Resources.Load<Shader>("Shaders/SaberAura")) == null))) return;
      saberAuraTried = true;
      o.CharismaRingMat = new Material(saberAuraSh) { mainTexture = SaberRingTex };
      o.CharismaRingMat.SetColor("_Glow", new Color(1f, 0.12f, 0.24f));
      o.CharismaRingMat.SetFloat("_Seed", o.Phase * 1.7f + 5f);
      o.CharismaRing = Assets3D.QuadObj("charismaRing", root, o.CharismaRingMat).GetComponent<MeshRenderer>();
    }
    if (o.CharismaAmt <= 0.001f && !on) { UnityEngine.Object.Destroy(o.CharismaRing.gameObject); o.CharismaRing = null;
      UnityEngine.Object.Destroy(o.CharismaRingMat); o.CharismaRingMat = null; return; }
    float z = Mathf.Max(.3f, o.T.localScale.x);
    var tr = o.CharismaRing.transform;
    tr.position = new Vector3(o.T.position.x, o.T.position.y + 0.02f, o.T.position.z);
    tr.rotation = o.T.rotation;
    // Dividing by 0.6 makes the ring larger than the card so the outline frames it; size follows
    // the card's scale, with a floor of 0.3.
    tr.localScale = new Vector3(CardSize.x / 0.6f * z, CardSize.y / 0.6f * z, 1);
    o.CharismaRingMat.SetFloat("_Alpha", o.CharismaAmt);
    o.CharismaRingMat.SetFloat("_Intensity", 0.8f + 0.15f * Mathf.Sin(Time.time * 3.1f + o.Phase));
  }

  /// <summary>
  /// Camera-facing saber glow behind a charisma card. It is as tall as the visible unit plus 0.9,
  /// or twice the card scale when no unit shows, and is removed with its material once faded.
  /// </summary>
  void UpdateCharismaSaber(CardObj o, bool on) {
    UpdateCharismaRing(o, on);
    if (o.CharismaSaber == null) {
      if (!on) return;
      if (!saberAuraTried) { saberAuraTried = true; saberAuraSh = Resources.Load<Shader>("Shaders/SaberAura"); }
      if (saberAuraSh == null) return;
      o.CharismaSaberMat = new Material(saberAuraSh) { mainTexture = SaberAuraTex };
      o.CharismaSaberMat.SetColor("_Glow", new Color(1f, 0.12f, 0.24f)); o.CharismaSaberMat.SetFloat("_Seed", o.Phase * 3.1f);
      o.CharismaSaber = Assets3D.QuadObj("charismaSaber", root, o.CharismaSaberMat).GetComponent<MeshRenderer>();
    }
    float a = o.CharismaAmt;
    if (a <= 0.001f && !on) { UnityEngine.Object.Destroy(o.CharismaSaber.gameObject); o.CharismaSaber = null;
      UnityEngine.Object.Destroy(o.CharismaSaberMat); o.CharismaSaberMat = null; return; }
    float sz = Mathf.Max(.3f, o.T.localScale.x);
    float h = (o.UnitHolder != null && o.UnitVis > .5f && o.UnitHolder.localScale.x > .05f)
      ? o.UnitH * o.UnitHolder.localScale.y + .9f : 2f * sz;
    float w = CardSize.x * 2.2f * sz;
    var tr = o.CharismaSaber.transform;
    tr.rotation = Cam.transform.rotation;
    // Pushed 0.35 along the camera's forward, so it sits behind the card from the viewer's side.
    var basePos = new Vector3(o.T.position.x, 0, o.T.position.z) + Cam.transform.forward * 0.35f;
    tr.position = basePos + Cam.transform.up * (h * 0.5f - 0.25f);
    tr.localScale = new Vector3(w, h, 1);
    o.CharismaSaberMat.SetFloat("_Alpha", a);
    o.CharismaSaberMat.SetFloat("_Intensity", 0.75f + 0.12f * Mathf.Sin(Time.time * 2.3f + o.Phase));
  }

  /// <summary>
  /// Steps the zoom out in 0.03 increments from z0 (at most 1.6), moving the real camera to test
  /// each step, until no row end overlaps AvoidScreen. The finally block puts the camera back.
  /// Example: if overlap clears at the tenth step from 1.0, the result is 1.3.
  /// </summary>
  float ZoomToAvoid(Game g, float z0) {
    if (AvoidScreen == null || Cam == null) return z0;
    var saved = Cam.transform.position;
    float z = z0;
    try {
      for (; z < 1.6f; z += 0.03f) {
        Cam.transform.position = CamLook + (camBase - CamLook) * z;
        if (!RowOverlaps(g, z)) break;
      }
    } finally {
      Cam.transform.position = saved;
    }
    return Mathf.Min(z, 1.6f);
  }

  /// <summary>
  /// For each player with an avoid rect, projects the first and last field cards. Each card
  /// contributes four corners, plus two points 1.6 up when units show, and the test uses a 12 px
  /// margin. Spacing uses the same 8.4 * zoom width as FieldW.
  /// </summary>
  bool RowOverlaps(Game g, float zoom) {
    foreach (var p in g.Players) {
      var ar = AvoidScreen(p);
      if (ar == null) continue;
      int n = p.Battle.Count(c => !c.Staged) + p.Spells.Count; if (n == 0) continue;
      float sp = Mathf.Min(FieldZ, 8.4f * zoom / Mathf.Max(1, n - 1));
      foreach (int i in new[] { 0, n - 1 }) {
        float xo = FieldX(i, n, sp);
        Vector3 c = new Vector3(p == me ? xo : -xo, 0.02f, FieldZOf(p, me));
        float hw = CardSize.x * 0.5f, hd = CardSize.y * 0.5f;
        Rect? cr = null;
        foreach (var wp in new[] { c + new Vector3(-hw, 0, -hd), c + new Vector3(hw, 0, -hd), c + new Vector3(-hw, 0, hd), c + new Vector3(hw, 0, hd),
                  c + new Vector3(-hw, ShowUnits ? 1.6f : 0, 0), c + new Vector3(hw, ShowUnits ? 1.6f : 0, 0) }) {
          Vector2 sc = Cam.WorldToScreenPoint(wp);
          cr = cr == null ? new Rect(sc, Vector2.zero) : Rect.MinMaxRect(Mathf.Min(cr.Value.xMin, sc.x), Mathf.Min(cr.Value.yMin, sc.y), Mathf.Max(cr.Value.xMax, sc.x), Mathf.Max(cr.Value.yMax, sc.y)); }
        var r = ar.Value;
        if (cr.Value.xMax > r.xMin - 12f && cr.Value.xMin < r.xMax + 12f && cr.Value.yMax > r.yMin - 12f && cr.Value.yMin < r.yMax + 12f) return true;
      }
    }
    return false;
  }

  /// <summary>
  /// True while any live card is flying, opening, has been leaving for under 0.6 s, or is more than
  /// about 0.063 units from its target (squared distance 0.004).
  /// </summary>
  public bool Busy() {
    foreach (var o in Objs.Values) {
      if (o.Root == null || o.Dying) continue;
      if (o.Flying || o.OpenIdx >= 0) return true;
      if (o.Leaving) {
        if (Time.time - o.LeaveTime < .6f) return true;
        continue;
      }
      var want = o.TPos + Vector3.up * .35f * EaseLift(o.LiftAmt) + o.CardOffset;
      if ((o.T.position - want).sqrMagnitude > .004f) return true;
    }
    return false;
  }

  /// <summary>
  /// Builds the night layer, seeded with 11 so the star layout is the same every run. It makes 260
  /// hidden stars 10 units below the table, a full-screen shade quad on the camera, and two
  /// disabled spot lights over each half of the board.
  /// </summary>
  void BuildNight() {
    var rng = new System.Random(11);
    var mat = Assets3D.Add(Assets3D.Star);
    for (int i = 0; i < 260; i++) {
      var q = Assets3D.QuadObj("star", root, mat);
      float x = (float)(rng.NextDouble() * 2 - 1) * 70f;
      float z = -35f + (float)rng.NextDouble() * 120f;
      q.transform.position = new Vector3(x, -10f, z);
      q.transform.rotation = Quaternion.Euler(90, 0, 0);
      // Cubing the random value keeps most stars near the 0.35 minimum, with a few up to 1.45.
      float size = .35f + (float)Math.Pow(rng.NextDouble(), 3) * 1.1f;
      q.transform.localScale = Vector3.one * size;
      var r = q.GetComponent<MeshRenderer>();
      Assets3D.SetTex(r, null, new Color(1, 1, 1, 0), "_TintColor");
      q.SetActive(false);
      stars.Add((r, (float)rng.NextDouble() * 6.28f, size));
    }
    // Parented to the camera just past the near plane; render queue 3990 draws it after ordinary
    // transparent objects.
    var shade = Assets3D.QuadObj("nightShade", Cam.transform, new Material(Assets3D.Alpha(Texture2D.whiteTexture)) { renderQueue = 3990 });
    shade.transform.localPosition = new Vector3(0, 0, Cam.nearClipPlane + .05f);
    shade.transform.localRotation = Quaternion.identity;
    shade.transform.localScale = new Vector3(2, 2, 1);
    nightShade = shade.GetComponent<MeshRenderer>();
    nightShade.gameObject.SetActive(false);
    foreach (float z in new[] { -1.75f, 1.75f }) {
      var l = new GameObject("nightLight").AddComponent<Light>();
      l.transform.SetParent(root, false);
      l.type = LightType.Spot;
      l.transform.position = new Vector3(0, 9, z - 1.2f);
      l.transform.LookAt(new Vector3(0, 0, z));
      l.spotAngle = 78;
      l.range = 22;
      l.shadows = LightShadows.None;
      l.color = new Color(1, .96f, .9f);
      l.intensity = 0;
      l.enabled = false;
      nightLights.Add(l);
    }
  }

  /// <summary>
  /// Piecewise-linear colour ramp; stops must be in ascending order and t outside the range takes
  /// the end colour. Example: t = 0.85 between stops 0.7 and 1 blends halfway.
  /// </summary>
  static Color Grad(float t, params (float at, Color col)[] stops) {
    if (t <= stops[0].at) return stops[0].col;
    for (int i = 1; i < stops.Length; i++)
      if (t <= stops[i].at)
        return Color.Lerp(stops[i - 1].col, stops[i].col, (t - stops[i - 1].at) / (stops[i].at - stops[i - 1].at));
    return stops[stops.Length - 1].col;
  }

  /// <summary>
  /// Moves Day toward its target: dusk at 0.6 per second, so full day to night takes about 1.7 s,
  /// dawn at 0.12, and DawnRush at 0.4. It then recolours the sky, twinkles stars, and sets the
  /// shade alpha up to 0.12.
  /// </summary>
  void UpdateNight(float dt) {
    float target = DawnRush ? Mathf.Max(Day, .75f) : DayTarget;
    float speed = DawnRush ? .4f : target < Day ? .6f : .12f;
    Day = Mathf.MoveTowards(Day, target, dt * speed);
    float night = 1 - Day;
    Cam.backgroundColor = Grad(Day, (0, new Color(.02f, .03f, .1f)), (.35f, new Color(.16f, .12f, .3f)),
      (.7f, new Color(.93f, .6f, .52f)), (1, new Color(.42f, .7f, .96f)));
    bool show = night > .02f;
    // Stars stay invisible until night passes 0.25, reaching full alpha at full night.
    float alpha = Mathf.Clamp01((night - .25f) / .75f);
    foreach (var (r, phase, size) in stars) {
      if (r == null) continue;
      if (r.gameObject.activeSelf != show) r.gameObject.SetActive(show);
      if (show) {
        float tw = .55f + .45f * Mathf.Sin(Time.time * (1.2f + size) + phase);
        Assets3D.SetTex(r, null, new Color(.85f, .9f, 1f, alpha * tw), "_TintColor");
      }
    }
    if (nightShade != null) {
      float a = Mathf.Clamp01(night) * .12f;
      nightShade.gameObject.SetActive(a > .005f);
      Assets3D.SetTex(nightShade, null, new Color(.02f, .02f, .1f, a), "_TintColor");
    }
  }

  void UpdateNightLights() {
    float night = 1 - Day;
    foreach (var l in nightLights) {
      if (l == null) continue;
      l.enabled = night > .01f;
      // Night lamps reach 2.2 at full night, halved when the board is dimmed.
      l.intensity = 2.2f * night * Mathf.Lerp(1, .5f, dimAmt);
    }
  }

  /// <summary>
  /// Cloud colour follows Day; alpha is half the layer alpha, reduced to 60% at night.
  /// </summary>
  Color CloudTint(float alpha) {
    var c = Grad(Day, (0, new Color(.12f, .14f, .28f)), (.35f, new Color(.3f, .24f, .42f)),
      (.7f, new Color(.62f, .44f, .46f)), (1, new Color(.5f, .5f, .52f)));
    c.a = .5f * alpha * Mathf.Lerp(.6f, 1, Day);
    return c;
  }

  /// <summary>
  /// Two cloud sheets below the table at y -9 and y -4.5. Each is a 9 x 8 grid of 20-unit quads
  /// spanning x -90 to 90 and z -50 to 110, wound to face upward, with UVs tiled by `tile` so the
  /// texture repeats.
  /// </summary>
  void BuildSky() {
    var tex = CloudTex;
    foreach (var (y, tile, alpha, drift) in new[] { (-9f, .05f, .75f, new Vector2(.006f, .002f)), (-4.5f, .075f, 1f, new Vector2(.012f, .004f)) }) {
      var verts = new List<Vector3>();
      var uvs = new List<Vector2>();
      var tris = new List<int>();
      var normals = new List<Vector3>();
      for (int gx = -4; gx <= 4; gx++)
        for (int gz = -2; gz <= 5; gz++) {
          int b = verts.Count;
          foreach (var (sx, sz) in new[] { (-.5f, -.5f), (.5f, -.5f), (-.5f, .5f), (.5f, .5f) }) {
            verts.Add(new Vector3(gx * 20f + sx * 20f, y, gz * 20f + sz * 20f));
            uvs.Add(new Vector2((sx + .5f + gx) * 20f * tile, (sz + .5f + gz) * 20f * tile));
            normals.Add(Vector3.up);
          }
          tris.AddRange(new[] { b, b + 2, b + 1, b + 2, b + 3, b + 1 });
        }
      var mesh = new Mesh { name = "clouds" };
      mesh.SetVertices(verts);
      mesh.SetUVs(0, uvs);
      mesh.SetNormals(normals);
      mesh.SetTriangles(tris, 0);
      mesh.RecalculateBounds();
      var go = new GameObject("clouds");
      go.transform.SetParent(root, false);
      go.AddComponent<MeshFilter>().sharedMesh = mesh;
      var r = go.AddComponent<MeshRenderer>();
      r.sharedMaterial = Assets3D.Alpha(tex);
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      Assets3D.SetTex(r, tex, new Color(.5f, .5f, .52f, .5f * alpha), "_TintColor");
      cloudLayers.Add((r, drift, 1f));
      cloudAlpha.Add(alpha);
      cloudCells.Add(Vector2.zero);
    }
  }

  /// <summary>
  /// Scrolls each layer's UV offset by drift * time, and sets its tint through a
  /// MaterialPropertyBlock so the shared material is left unchanged.
  /// </summary>
  void UpdateSky() {
    if (skyMpb == null) skyMpb = new MaterialPropertyBlock();
    for (int i = 0; i < cloudLayers.Count; i++) {
      var (r, drift, tile) = cloudLayers[i];
      if (r == null) continue;
      r.GetPropertyBlock(skyMpb);
      var off = drift * Time.time + cloudCells[i];
      skyMpb.SetVector("_MainTex_ST", new Vector4(tile, tile, off.x, off.y));
      skyMpb.SetColor("_TintColor", CloudTint(cloudAlpha[i]));
      r.SetPropertyBlock(skyMpb);
    }
  }

  /// <summary>
  /// 256 x 256 tiling cloud texture made of five octaves of value noise (grid sizes 4 to 64, each
  /// at half the weight of the last), seeded with 11. Grid indices wrap, so the edges match under
  /// Repeat wrapping.
  /// </summary>
  public static Texture2D CloudTex {
    get {
      float Sample(float u, float v, int cells, float[] grid) {
        float fx = u * cells, fy = v * cells;
        int ix = Mathf.FloorToInt(fx), iy = Mathf.FloorToInt(fy);
        float tx = fx - ix, ty = fy - iy;
        tx = tx * tx * (3 - 2 * tx);
        ty = ty * ty * (3 - 2 * ty);
        // Double modulo keeps indices in range even for negative cells.
        int x0 = (ix % cells + cells) % cells, y0 = (iy % cells + cells) % cells;
        int x1 = (x0 + 1) % cells, y1 = (y0 + 1) % cells;
        return Mathf.Lerp(Mathf.Lerp(grid[y0 * cells + x0], grid[y0 * cells + x1], tx),
          Mathf.Lerp(grid[y1 * cells + x0], grid[y1 * cells + x1], tx), ty);
      }
      if (cloudTex != null) return cloudTex;
      const int N = 256;
      var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
      var rng = new System.Random(11);
      var octaves = new List<(int size, float[] grid)>();
      foreach (int size in new[] { 4, 8, 16, 32, 64 }) {
        var grid = new float[size * size];
        for (int i = 0; i < grid.Length; i++) grid[i] = (float)rng.NextDouble();
        octaves.Add((size, grid));
      }
      var px = new Color[N * N];
      for (int y = 0; y < N; y++)
        for (int x = 0; x < N; x++) {
          float fu = (float)x / N, fv = (float)y / N;
          float sum = 0, amp = .5f, norm = 0;
          foreach (var (size, grid) in octaves) {
            sum += Sample(fu, fv, size, grid) * amp;
            norm += amp;
            amp *= .5f;
          }
          sum /= norm;
          // Coverage is 0 below noise 0.5 and smoothly full by 0.62, giving separate puffs rather
          // than an even haze.
          float a = Mathf.Clamp01((sum - .5f) / .12f);
          a = a * a * (3 - 2 * a);
          float s = Mathf.Lerp(.82f, 1, Mathf.Clamp01((sum - .5f) * 3));
          px[y * N + x] = new Color(s, s, Mathf.Lerp(.95f, 1, s), a);
        }
      t.SetPixels(px);
      t.Apply();
      cloudTex = t;
      return t;
    }
  }

  /// <summary>
  /// Starts a curved flight from the object's current pose to its target. Duration is 0.26 + 0.035
  /// * distance, clamped to 0.28..0.55, so an 8-unit flight takes 0.54 s. Under 0.05 units nothing
  /// flies. A slam uses a fixed 0.34 s with its control point 1.5 above the target, so the card
  /// drops straight down.
  /// </summary>
  void StartFlight(CardObj o, bool slam) {
    o.FFrom = o.T.position;
    o.FRotFrom = o.T.rotation;
    o.FScaleFrom = o.T.localScale.x;
    float dist = Vector3.Distance(o.FFrom, o.TPos);
    if (dist < .05f) { o.Flying = false; return; }
    o.FSlam = slam;
    o.FDur = slam ? .34f : Mathf.Clamp(.26f + dist * .035f, .28f, .55f);
    float arc = slam ? .4f : .6f + dist * .1f;
    var mid = (o.FFrom + o.TPos) * .5f;
    o.FCtrl = slam ? new Vector3(o.TPos.x, Mathf.Max(o.FFrom.y, o.TPos.y) + 1.5f, o.TPos.z) : mid + Vector3.up * arc;
    o.FStart = Time.time;
    o.Flying = true;
  }

  /// <summary>
  /// Cost 7 or more, or any Evolution, gets the longer and higher summon.
  /// </summary>
  public static bool StrongSummon(Card c) => c.Def.Cost >= 7 || c.Def.Type == CardType.Evolution;

  static float InOutSine(float t) => -(Mathf.Cos(Mathf.PI * t) - 1) / 2;

  static float InOutQuart(float t) => t < .5f ? 8 * t * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 4) / 2;

  static float InQuart(float t) => t * t * t * t;

  /// <summary>
  /// Summons are run by FlySummon; FDur matches its total time (0.8 or 0.6 s), which also sets the
  /// leave delay.
  /// </summary>
  void StartSummon(CardObj o, bool strong) {
    o.FFrom = o.T.position;
    o.FRotFrom = o.T.rotation;
    o.FScaleFrom = o.T.localScale.x;
    o.FSummon = true;
    o.FStrong = strong;
    o.FSlam = true;
    o.FDur = strong ? .8f : .6f;
    o.FStart = Time.time;
    o.Flying = true;
  }

  /// <summary>
  /// Summon timeline: the card rises to `rise` above its target during moveDur, then lifts and
  /// tilts back from tiltDelay over tiltDur. After hold it slams down in 0.14 s with a quartic
  /// ease-in. Strong: rise 2.7, hold 0.66, total 0.8; normal: rise 1.8, hold 0.46, total 0.6.
  /// </summary>
  void FlySummon(CardObj o) {
    float t = Time.time - o.FStart;
    bool strong = o.FStrong;
    float moveDur = strong ? .4f : .3f;
    float tiltDelay = strong ? .26f : .16f;
    float tiltDur = strong ? .4f : .3f;
    float hold = tiltDelay + tiltDur;
    float drop = .14f;
    float rise = (strong ? 15f : 10f) * SumScale;
    float bounceH = (strong ? 10f : 5f) * SumScale;
    float tiltDeg = strong ? -35f : -15f;
    var top = o.TPos + Vector3.up * rise;
    Vector3 pos;
    float up, tilt;
    if (t < hold) {
      pos = Vector3.Lerp(o.FFrom, top, InOutSine(Mathf.Clamp01(t / moveDur)));
      float e = InOutQuart(Mathf.Clamp01((t - tiltDelay) / tiltDur));
      up = bounceH * e;
      tilt = tiltDeg * e;
    } else {
      float e = InQuart(Mathf.Clamp01((t - hold) / drop));
      pos = Vector3.Lerp(top, o.TPos, e);
      float rest = 1 - e;
      up = bounceH * rest;
      tilt = tiltDeg * rest;
    }
    o.T.position = pos + Vector3.up * up;
    o.T.rotation = Quaternion.AngleAxis(tilt, Cam.transform.right) * Quaternion.Slerp(o.FRotFrom, o.TRot, InOutSine(Mathf.Clamp01(t / moveDur)));
    // Scale reaches its target within the first 0.16 s.
    o.T.localScale = Vector3.one * Mathf.Lerp(o.FScaleFrom, o.TScale, Mathf.Clamp01(t / .16f));
    if (t >= hold + drop) {
      o.Flying = false;
      o.FSummon = false;
      o.T.position = o.TPos;
      o.T.rotation = o.TRot;
      o.Land = 1;
    }
  }

  /// <summary>
  /// Opening card animation. Before OpenStart it waits at the deck; it then curves over 0.32 s to a
  /// hold spot offset by its fan index, waits until 0.42 s, and spreads to its hand slot over 0.34
  /// s with a small hop. The fan angle is -4 + 1.6 * index degrees about the card's own forward
  /// axis.
  /// </summary>
  void OpenFly(CardObj o) {
    float t = Time.time - o.OpenStart;
    int idx = o.OpenIdx;
    var hold = new Vector3(0, .62f, 4.2f) + new Vector3(-idx * .05f, idx * .012f, 0);
    var fan = Quaternion.AngleAxis(-4f + idx * 1.6f, o.TRot * Vector3.forward) * o.TRot;
    if (t < 0) {
      o.T.position = o.FFrom;
      o.T.rotation = o.TRot;
      return;
    }
    if (t < OpenGather) {
      float e = InOutSine(t / OpenGather);
      var ctrl = (o.FFrom + hold) * .5f + Vector3.up * 1.1f;
      o.T.position = Vector3.Lerp(Vector3.Lerp(o.FFrom, ctrl, e), Vector3.Lerp(ctrl, hold, e), e);
      o.T.rotation = Quaternion.Slerp(o.TRot, fan, e);
      o.T.localScale = Vector3.one * o.TScale * (1 + .12f * Mathf.Sin(e * Mathf.PI));
      return;
    }
    if (t < .42f) {
      o.T.position = hold;
      o.T.rotation = fan;
      o.T.localScale = Vector3.one * o.TScale;
      return;
    }
    float s = Mathf.Clamp01((t - OpenGather - OpenHold) / OpenSpread);
    float f = 1 - Mathf.Pow(1 - s, 3);
    o.T.position = Vector3.Lerp(hold, o.TPos, f) + Vector3.up * .12f * Mathf.Sin(s * Mathf.PI);
    o.T.rotation = Quaternion.Slerp(fan, o.TRot, f);
    o.T.localScale = Vector3.one * o.TScale;
    if (s >= 1) {
      o.OpenIdx = -1;
      o.T.position = o.TPos;
      o.T.rotation = o.TRot;
      o.Land = 1;
    }
  }

  /// <summary>
  /// Quadratic Bezier through FCtrl. A slam uses a cubic ease-in, so it accelerates into the
  /// landing; other flights ease in and out. Cards tilt up to 28 degrees mid-flight (8.4 for a
  /// slam) and grow up to 14% unless slamming.
  /// </summary>
  void Fly(CardObj o) {
    if (o.FSummon) { FlySummon(o); return; }
    float t = Mathf.Clamp01((Time.time - o.FStart) / Mathf.Max(.01f, o.FDur));
    float e = o.FSlam ? t * t * t : t < .5f ? 4 * t * t * t : 1 - Mathf.Pow(-2 * t + 2, 3) / 2;
    var a = Vector3.Lerp(o.FFrom, o.FCtrl, e);
    var b = Vector3.Lerp(o.FCtrl, o.TPos, e);
    o.T.position = Vector3.Lerp(a, b, e);
    float arc = Mathf.Sin(t * Mathf.PI);
    o.T.rotation = Quaternion.AngleAxis(-28f * arc * (o.FSlam ? .3f : 1f), Cam.transform.right) *
      Quaternion.Slerp(o.FRotFrom, o.TRot, o.FSlam ? Mathf.Min(1, t * 2.5f) : e);
    o.T.localScale = Vector3.one * Mathf.Lerp(o.FScaleFrom, o.TScale, e) * (1 + (o.FSlam ? 0 : .14f) * arc);
    if (t >= 1) {
      o.Flying = false;
      o.Land = 1;
      var z = o.Card.Zone;
      // Landing dust only for battle, mana and grave, in side colours when slamming; a slam also
      // shakes the camera (0.12 over 0.18 s).
      if (z == Zone.Battle || z == Zone.Mana || z == Zone.Grave) {
        Color col = o.FSlam ? (o.Card.Owner == me ? new Color(.25f, .6f, 1f) : new Color(1f, .32f, .4f)) : new Color(.75f, .85f, 1f);
        Fx.Particles(root, o.TPos + Vector3.up * .05f, new Color(col.r, col.g, col.b, .55f), Assets3D.Soft,
          o.FSlam ? 26 : 10, .55f, o.FSlam ? .55f : .32f, o.FSlam ? 3.2f : 1.6f, false, 0,
          new Vector3(CardSize.x * o.TScale, .02f, CardSize.y * o.TScale), .45f, 0, null, true, .5f, false);
        if (o.FSlam) Shake(.12f, .18f);
      }
    }
  }

  /// <summary>
  /// Creates the player's ground circle on first use; a null colour hides it in LateUpdate.
  /// </summary>
  public void SetPlayerGlow(Player p, Color? c) {
    if (!playerGlow.ContainsKey(p)) {
      var q = Fx.Quad(root, new Vector3(0, .05f, p == me ? -2.75f : ShieldZ), Quaternion.Euler(90, 0, 0),
        new Vector3(4.2f, 4.2f, 1), Assets3D.MagicCircle, Color.white, true);
      playerGlow[p] = q;
    }
    playerGlowColor[p] = c;
  }

  /// <summary>
  /// Sets or hides the placement marker; the quad and its fill are created once and reused.
  /// </summary>
  public void SetGhost(Vector3? pos, float scale, Color c) {
    if (ghost == null) {
      ghost = Assets3D.QuadObj("ghost", root, Assets3D.Add(Frame));
      ghostFill = Assets3D.QuadObj("ghostFill", ghost.transform, Assets3D.Add(Assets3D.Soft));
      ghostFill.transform.localPosition = new Vector3(0, 0, .005f);
      ghostFill.transform.localScale = new Vector3(1.6f, 1.4f, 1);
    }
    ghostPos = pos;
    ghostScale = scale;
    ghostColor = c;
    ghost.SetActive(pos.HasValue);
  }

  public float CamZoom => camZoom;

  float FieldW => 8.4f * camZoomT;

  /// <summary>
  /// Index i of n centred on 0: for n = 5 and spacing 1.35, card 0 is at -2.7.
  /// </summary>
  static float FieldX(int i, int n, float sp) => (i - (n - 1) / 2f) * sp;

  /// <summary>
  /// Slot a newly added unit would take: index Battle.Count in a row one longer, which is after the
  /// units and before the spells.
  /// </summary>
  public Vector3 NextFieldSlot(Player p) {
    int n = p.Battle.Count + p.Spells.Count + 1;
    float sp = Mathf.Min(FieldZ, FieldW / Mathf.Max(1, n - 1));
    float x = FieldX(p.Battle.Count, n, sp);
    return new Vector3(p == me ? x : -x, .03f, FieldZOf(p, me));
  }

  public void FovKick(float deg) {
    fovKick = deg;
  }

  /// <summary>
  /// Divides by the duration (at least 0.05) so the starting radius equals `power`: Shake(0.12,
  /// 0.18) gives shakePow ≈ 0.67.
  /// </summary>
  public void Shake(float power, float dur) {
    shakePow = power / Mathf.Max(.05f, dur);
    shakeUntil = Time.time + dur;
  }

  /// <summary>
  /// Reuses a growing pool of line renderers. Extra ones are hidden, and each used one is drawn as
  /// a 24-point arc from `from` to `to`, peaking at 0.6 + 0.12 * distance.
  /// </summary>
  public void SetArrows(List<(Vector3 from, Vector3 to, Color col)> list) {
    while (arrows.Count < list.Count) {
      var go = new GameObject("arrow");
      go.transform.SetParent(root, false);
      var lr = go.AddComponent<LineRenderer>();
      lr.sharedMaterial = Assets3D.Add(Assets3D.Soft);
      lr.positionCount = 24;
      lr.widthMultiplier = .22f;
      lr.numCapVertices = 4;
      arrows.Add(lr);
    }
    for (int i = 0; i < arrows.Count; i++) {
      var lr = arrows[i];
      if (i >= list.Count) { lr.gameObject.SetActive(false); continue; }
      lr.gameObject.SetActive(true);
      var (from, to, col) = list[i];
      for (int k = 0; k < 24; k++) {
        float t = k / 23f;
        lr.SetPosition(k, Vector3.Lerp(from, to, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * (.6f + Vector3.Distance(from, to) * .12f));
      }
      var grad = new Gradient();
      grad.SetKeys(new[] { new GradientColorKey(col, 0), new GradientColorKey(Color.white, 1) },
        new[] { new GradientAlphaKey(.2f, 0), new GradientAlphaKey(1, .8f), new GradientAlphaKey(1, 1) });
      lr.colorGradient = grad;
      lr.widthCurve = new AnimationCurve(new Keyframe(0, .4f), new Keyframe(.85f, 1), new Keyframe(1, .2f));
    }
  }

  /// <summary>
  /// RaycastAll returns hits in no set order, so the nearest card or pile is chosen by distance.
  /// Dying or leaving cards are skipped, as are faded unit sprites without a glow. The table point
  /// comes from TableHit, or else the plane y = 0.
  /// </summary>
  public bool Pick(Vector2 screen, out Card card, out CardRef pile, out Vector3 tablePoint) {
    card = null;
    pile = null;
    tablePoint = Vector3.zero;
    var ray = Cam.ScreenPointToRay(screen);
    var hits = Physics.RaycastAll(ray, 100);
    float best = float.MaxValue;
    foreach (var hit in hits) {
      var cr = hit.collider.GetComponent<CardRef>();
      if (cr == null) {
        if (hit.collider.name == "TableHit") tablePoint = hit.point;
        continue;
      }
      if (FadeUnits && hit.collider.name == "sprite" &&
          !(cr.Card != null && Objs.TryGetValue(cr.Card, out var so) && so.GlowColor.HasValue)) continue;
      if (cr.Card != null && Objs.TryGetValue(cr.Card, out var co) && (co.Dying || co.Leaving)) continue;
      if (hit.distance < best) {
        best = hit.distance;
        if (cr.Card != null) { card = cr.Card; pile = null; }
        else { pile = cr; card = null; }
      }
    }
    if (tablePoint == Vector3.zero) {
      var plane = new Plane(Vector3.up, Vector3.zero);
      if (plane.Raycast(ray, out float d)) tablePoint = ray.GetPoint(d);
    }
    return card != null || pile != null;
  }

  public bool InCamera(Vector2 screen) => Cam.pixelRect.Contains(screen);

  /// <summary>
  /// Destroys the whole board hierarchy and puts back the shadow settings saved in InitSteps.
  /// </summary>
  void OnDestroy() {
    if (root != null) UnityEngine.Object.Destroy(root.gameObject);
    if (oldShadowDist >= 0) {
      QualitySettings.shadowDistance = oldShadowDist;
      QualitySettings.shadowCascades = oldCascades;
    }
  }

  /// <summary>
  /// Appends a pointed prism: side quads from the base up to `body` of the height, then faces
  /// narrowing to the apex. Each quad is written with both windings (12 indices) so it shows from
  /// either side.
  /// </summary>
  static void AddPrism(List<Vector3> v, List<Vector2> uv, List<int> tri, Vector3 basePos, float radius, float height,
      Quaternion tilt, int sides = 6, float body = 0.78f, float twist = 0f) {
    Vector3 P(Vector3 q) => basePos + tilt * q;
    void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float v0, float v1) {
      int m = v.Count;
      v.Add(a); v.Add(b); v.Add(c); v.Add(d);
      uv.Add(new Vector2(0, v0)); uv.Add(new Vector2(1, v0)); uv.Add(new Vector2(1, v1)); uv.Add(new Vector2(0, v1));
      tri.AddRange(new[] { m, m + 1, m + 2, m, m + 2, m + 3, m, m + 2, m + 1, m, m + 3, m + 2 });
    }
    var apex = P(Vector3.up * height);
    for (int i = 0; i < sides; i++) {
      float a0 = i * Mathf.PI * 2 / sides + twist;
      float a1 = (i + 1) * Mathf.PI * 2 / sides + twist;
      var p0 = new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius);
      var p1 = new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius);
      var hb = Vector3.up * height * body;
      Face(P(p0), P(p1), P(p1 + hb), P(p0 + hb), 0, body);
      Face(P(p0 + hb), P(p1 + hb), apex, apex, body, 1);
    }
  }

  /// <summary>
  /// Ice cluster mesh: a central hexagonal crystal plus seven smaller five-sided crystals spaced
  /// round it, leaning 16 to 34 degrees. It is seeded with 11 so its shape is the same every run.
  /// </summary>
  static Mesh IceMesh {
    get {
      if (iceMesh != null) return iceMesh;
      var v = new List<Vector3>();
      var uv = new List<Vector2>();
      var tri = new List<int>();
      AddPrism(v, uv, tri, Vector3.zero, 1, 1, Quaternion.identity, 6, .8f, 0.5235988f);
      var rnd = new System.Random(11);
      float R(float lo, float hi) => lo + (float)rnd.NextDouble() * (hi - lo);
      for (int i = 0; i < 7; i++) {
        float ang = (i * 360f / 7f + R(-14, 14)) * Mathf.Deg2Rad;
        var dir = new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang));
        var tilt = Quaternion.AngleAxis(R(16, 34), Vector3.Cross(Vector3.up, dir));
        AddPrism(v, uv, tri, dir * R(.82f, 1.02f), R(.26f, .42f), R(.26f, .58f), tilt, 5, .62f, R(0, 1));
      }
      iceMesh = new Mesh { name = "iceCluster" };
      iceMesh.SetVertices(v);
      iceMesh.SetUVs(0, uv);
      iceMesh.SetTriangles(tri, 0);
      iceMesh.RecalculateBounds();
      return iceMesh;
    }
  }

  /// <summary>
  /// Single five-sided spike with a short body (30% of its height) and a long point.
  /// </summary>
  public static Mesh IceSpikeMesh {
    get {
      if (iceSpikeMesh != null) return iceSpikeMesh;
      var v = new List<Vector3>();
      var uv = new List<Vector2>();
      var tri = new List<int>();
      AddPrism(v, uv, tri, Vector3.zero, 1, 1, Quaternion.identity, 5, .3f, 0);
      iceSpikeMesh = new Mesh { name = "iceSpike" };
      iceSpikeMesh.SetVertices(v);
      iceSpikeMesh.SetUVs(0, uv);
      iceSpikeMesh.SetTriangles(tri, 0);
      iceSpikeMesh.RecalculateBounds();
      return iceSpikeMesh;
    }
  }

  /// <summary>
  /// Hash from the fractional part of a large sine, giving a value in [0, 1).
  /// </summary>
  static float IceHash(float x, float y) {
    float h = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.547f;
    return h - Mathf.Floor(h);
  }

  /// <summary>
  /// Value noise: hashes at the four surrounding integer points, blended with smoothstep weights.
  /// </summary>
  static float IceNoise(float x, float y) {
    float ix = Mathf.Floor(x), iy = Mathf.Floor(y);
    float fx = x - ix, fy = y - iy;
    fx = fx * fx * (3 - 2 * fx);
    fy = fy * fy * (3 - 2 * fy);
    return Mathf.Lerp(Mathf.Lerp(IceHash(ix, iy), IceHash(ix + 1, iy), fx),
      Mathf.Lerp(IceHash(ix, iy + 1), IceHash(ix + 1, iy + 1), fx), fy);
  }

  /// <summary>
  /// 128 x 128 ice texture. It is brighter within one sixth of the left and right edges, has two
  /// wavy cracks, frost toward the bottom, a diagonal sheen, and sparkles in about 1.5% of a 40 x
  /// 40 grid of cells.
  /// </summary>
  public static Texture2D IceTex {
    get {
      if (iceTex != null) return iceTex;
      const int N = 128;
      iceTex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
      var px = new Color[N * N];
      for (int y = 0; y < N; y++)
        for (int x = 0; x < N; x++) {
          float u = x / 127f, v = y / 127f;
          float edge = Mathf.Pow(Mathf.Max(0, 1 - Mathf.Min(u, 1 - u) * 6), 1.5f);
          float crackA = 1 - Mathf.SmoothStep(0, 1, Mathf.Abs(v - (.36f + .16f * Mathf.Sin(u * 7) + .05f * Mathf.Sin(u * 23))) / .022f);
          float crackB = 1 - Mathf.SmoothStep(0, 1, Mathf.Abs(u - (.55f + .2f * Mathf.Sin(v * 5 + 1) + .04f * Mathf.Sin(v * 31))) / .02f);
          float crack = Mathf.Max(crackA * Mathf.SmoothStep(0, 1, (u - .1f) / .3f), crackB * Mathf.SmoothStep(0, 1, (.85f - v) / .3f)) * .7f;
          float frost = Mathf.Pow(1 - v, 3) * (.6f + .4f * IceNoise(u * 14, v * 14));
          float sheen = .5f + .5f * Mathf.Sin((u * 2.3f + v * 1.6f) * Mathf.PI * 2);
          float sparkle = IceHash(Mathf.Floor(u * 40), Mathf.Floor(v * 40)) > .985f ? .7f : 0;
          float a = .2f + .66f * edge + .5f * crack + .38f * frost + sparkle * .5f + .07f * sheen;
          var col = Color.Lerp(new Color(.55f, .82f, 1f), Color.white, Mathf.Clamp01(edge * .8f + crack + frost * .6f + sparkle + .12f * sheen));
          col.a = Mathf.Clamp01(a);
          px[y * N + x] = col;
        }
      iceTex.SetPixels(px);
      iceTex.Apply();
      return iceTex;
    }
  }

  /// <summary>
  /// 256 x 256 six-fold frost flake. The angle is folded into 60-degree sectors, with a spine along
  /// each sector centre out to radius 0.9 and four branch pairs. Noisy haze and a faint rim near
  /// radius 0.72 sit on top, and everything fades to zero at the edge over the last 0.12.
  /// </summary>
  public static Texture2D FrostTex {
    get {
      if (frostTex != null) return frostTex;
      const int N = 256;
      frostTex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
      var px = new Color[N * N];
      for (int y = 0; y < N; y++)
        for (int x = 0; x < N; x++) {
          float u = (x + .5f) / N * 2 - 1, v = (y + .5f) / N * 2 - 1;
          float r = Mathf.Sqrt(u * u + v * v);
          float ang = Mathf.Atan2(v, u);
          float sector = Mathf.Repeat(ang + 0.5235988f, 1.0471976f) - 0.5235988f;
          float along = r * Mathf.Cos(sector);
          float across = Mathf.Abs(r * Mathf.Sin(sector));
          float spine = (1 - Mathf.SmoothStep(0, 1, (across - .008f) / .016f)) * (along < .9f ? 1 : 0);
          float branch = 0;
          foreach (float at in new[] { .26f, .44f, .62f, .78f }) {
            float s = along - at;
            float len = .2f - at * .12f;
            if (s > 0 && s < len)
              branch = Mathf.Max(branch, 1 - Mathf.SmoothStep(0, 1, (Mathf.Abs(across - s * .9f) - .006f) / .014f));
          }
          float haze = Mathf.Pow(Mathf.Max(0, 1 - r), 1.4f) * (.35f + .65f * IceNoise(u * 9 + 5, v * 9 + 5));
          float rim = Mathf.Exp(-Mathf.Pow((r - .72f) / .025f, 2)) * .35f * IceNoise(ang * 6 + 3, 1.5f);
          float a = Mathf.Clamp01(spine * .95f + branch * .8f + haze * .55f + rim) * Mathf.SmoothStep(0, 1, (1 - r) / .12f);
          px[y * N + x] = new Color(.86f, .95f, 1f, a);
        }
      frostTex.SetPixels(px);
      frostTex.Apply();
      return frostTex;
    }
  }

  /// <summary>
  /// Destroys the crystal, shine and frost decal and clears their references.
  /// </summary>
  void ClearIce(CardObj o) {
    if (o.Crystal != null) { UnityEngine.Object.Destroy(o.Crystal.gameObject); o.Crystal = null; }
    if (o.CrystalShine != null) { UnityEngine.Object.Destroy(o.CrystalShine.gameObject); o.CrystalShine = null; }
    if (o.FrostR != null) { UnityEngine.Object.Destroy(o.FrostR.gameObject); o.FrostR = null; }
  }

  /// <summary>
  /// Shows and fades the ice around a frozen card. When freezing ends after the card was frozen, it
  /// plays the shatter sound and bursts, and caps IceAmt at 0.45 so the rest fades in 0.18 s. While
  /// frozen, it emits mist every 0.25 s.
  /// </summary>
  void UpdateIce(CardObj o, bool frozen) {
    if (o.IceAmt <= .01f && !frozen) {
      ClearIce(o);
      o.WasFrozen = false;
      return;
    }
    float sz = Mathf.Max(.3f, o.T.localScale.x);
    // Height covers the visible unit plus 0.5, otherwise 1.05 times the card scale.
    float h = o.UnitHolder != null && o.UnitVis > .5f && o.UnitHolder.localScale.x > .05f
      ? o.UnitH * o.UnitHolder.localScale.y + .5f : 1.05f * sz;
    float w = CardSize.x * .74f * sz;
    var basePos = new Vector3(o.T.position.x, .01f, o.T.position.z);
    if (!frozen && o.WasFrozen) {
      o.WasFrozen = false;
      o.IceAmt = Mathf.Min(o.IceAmt, .45f);
      var mid = basePos + Vector3.up * h * .5f;
      SFX.Play("shatter", .55f, 1.3f);
      Fx.Particles(root, mid, Color.white, Assets3D.Star, 46, .85f, .22f, 5.5f, false, 0, null, w, 1.6f,
        new Color(.6f, .9f, 1f), true, .5f, false);
      var shards = Fx.Particles(root, mid, new Color(.75f, .93f, 1f), Assets3D.Soft, 30, .55f, .16f, 8f, false, 0, null, w * .6f, 1.8f,
        Color.white, true, .5f, false).GetComponent<ParticleSystemRenderer>();
      shards.renderMode = ParticleSystemRenderMode.Stretch;
      shards.velocityScale = .07f;
      shards.lengthScale = 1.5f;
      Fx.Particles(root, mid, new Color(.9f, .97f, 1f, .4f), Assets3D.Soft, 10, 1.5f, 1.3f, 1.2f, false, 0, null, w, -.15f,
        new Color(1, 1, 1, .1f), false, .5f, false);
    }
    if (frozen) o.WasFrozen = true;
    if (o.Crystal == null) {
      var go = new GameObject("iceCluster");
      go.transform.SetParent(root, false);
      go.AddComponent<MeshFilter>().sharedMesh = IceMesh;
      var r = go.AddComponent<MeshRenderer>();
      r.sharedMaterial = Assets3D.Alpha(IceTex);
      r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
      r.receiveShadows = false;
      o.Crystal = go.transform;
      o.CrystalR = r;
      o.FrostR = Assets3D.QuadObj("iceFrost", root, Assets3D.Alpha(FrostTex)).GetComponent<MeshRenderer>();
    }
    float amt = o.IceAmt;
    // Ease-out growth with up to 14% overshoot around half strength: at amt 0.5 the result is 0.75
    // * 1.14 ≈ 0.86.
    float grow = (1 - (1 - amt) * (1 - amt)) * (1 + .14f * Mathf.Sin(amt * Mathf.PI));
    o.Crystal.position = basePos;
    o.Crystal.rotation = Quaternion.identity;
    o.Crystal.localScale = new Vector3(w * (.7f + .3f * amt), Mathf.Max(.001f, h * grow), CardSize.y * .62f * sz * (.7f + .3f * amt));
    Assets3D.SetTex(o.CrystalR, null, new Color(.42f, .56f, .66f, (.46f + .05f * Mathf.Sin(Time.time * 1.7f + o.Phase)) * amt), "_TintColor");
    var ft = o.FrostR.transform;
    ft.position = basePos + Vector3.up * .006f;
    ft.rotation = Quaternion.Euler(90, o.Phase * 40, 0);
    ft.localScale = Vector3.one * CardSize.y * 2 * sz * (.55f + .45f * grow);
    Assets3D.SetTex(o.FrostR, null, new Color(.5f, .5f, .5f, .42f * amt), "_TintColor");
    if (!frozen) return;
    if (Time.time > o.NextMist) {
      o.NextMist = Time.time + .25f;
      Fx.Particles(root, basePos + Vector3.up * .12f, new Color(.88f, .96f, 1f, .26f), Assets3D.Soft, 2, 2.4f, .9f, .4f, false, 0, null, w, -.01f,
        new Color(1, 1, 1, 0), false, .5f, false);
      Fx.Particles(root, basePos + Vector3.up * h * .92f, new Color(.88f, .96f, 1f, .3f), Assets3D.Soft, 1, 2.6f, .75f, .16f, false, 0, null, w * .8f, -.08f,
        new Color(1, 1, 1, 0), false, .5f, false);
      if (UnityEngine.Random.value < .6f)
        Fx.Particles(root, basePos + new Vector3(UnityEngine.Random.Range(-w, w) * .9f, UnityEngine.Random.Range(.15f, 1f) * h, 0) - Cam.transform.forward * w,
          Color.white, Assets3D.Star, 1, .5f, .2f, 0, false, 0, null, .05f, 0, null, true, .5f, false);
    }
  }
}
}
