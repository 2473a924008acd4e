/*
 * Small predicates, key selectors and card-patching helpers, gathered in a nested Lambdas class of
 * App. The Add… helpers append ability records, flags, keywords or alternative costs to a
 * CardDef's Custom data, and SetCostOne overwrites the cost. The string tests match Japanese
 * card-text lines by substring or prefix. The remaining members filter or key events, cards, story
 * chapters and steps, UI buttons and timing samples by their fields, labels or object names. The
 * class keeps no state of its own; it only reads statics on App and the other types it calls.
 */
namespace EvlaRix
{
    public partial class App : UnityEngine.MonoBehaviour
    {
        private sealed partial class Lambdas
        {
            /// <summary>
            /// Appends one automatic ability to d.Custom.Autos: on the "spell" event, a "destroy"
            /// effect whose selector has Mode "all", Owner "both", Type "creature" and a name
            /// filter of "霊夢". d.Custom is dereferenced directly, so it must already be non-null,
            /// and a second call appends a second identical entry.
            /// </summary>
            internal void AddDestroyAllReimuOnSpell(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "destroy", Sel = new Melranex.Sel { Mode = "all", Owner = "both", Type = "creature", NameHas = "霊夢" } });
            }

            /// <summary>
            /// Adds a static ability rather than an automatic one: Self false, MyAll true, name
            /// filter "霊夢", Effect "power", N = 1000. As with the other Add helpers, d.Custom must
            /// exist and no existing entry is checked for.
            /// </summary>
            internal void AddReimuPowerStatic(Melranex.CardDef d)
            {
                d.Custom.Statics.Add(new Melranex.StaticAbility { Self = false, MyAll = true, NameHas = "霊夢", Effect = "power", N = 1000 });
            }

            /// <summary>
            /// Substring test for the opening clause "if you have a breaker whose card name
            /// includes 霊夢 on your field,". Because it uses Contains, the clause may sit anywhere
            /// in the line; a null line throws.
            /// </summary>
            internal bool IsReimuOnFieldLine(string l)
            {
                return l.Contains("あなたの場にカード名に「霊夢」と名のつくブレイカーがいるなら、");
            }

            /// <summary>
            /// Matches the phrase for all breakers whose card name includes 霊夢. The phrase contains
            /// the one tested in MentionsReimuName, so every line accepted here is accepted there
            /// too.
            /// </summary>
            internal bool IsDestroyAllReimuLine(string l)
            {
                return l.Contains("カード名に「霊夢」と名のつくブレイカーをすべて");
            }

            /// <summary>
            /// Broadest of the three 霊夢 tests: the phrases in IsReimuOnFieldLine and
            /// IsDestroyAllReimuLine both contain this one, so any line either of them accepts also
            /// passes here.
            /// </summary>
            internal bool MentionsReimuName(string l)
            {
                return l.Contains("カード名に「霊夢」と名のつく");
            }

            /// <summary>
            /// StartsWith, so the two-or-fewer-shields condition must open the line; leading
            /// whitespace or another clause in front of it makes the result false.
            /// </summary>
            internal bool IsLowShieldLine(string l)
            {
                return l.StartsWith("あなたのシールドが2枚以下なら、このカードは、");
            }

            /// <summary>
            /// Records a delayed destroy: Event "spell", Delayed true, and a selector that chooses
            /// one creature with Owner "any". It differs from AddDelayedDestroyOpp only in Owner
            /// ("any" against "opp").
            /// </summary>
            internal void AddDelayedDestroyAny(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "destroy", Delayed = true, Sel = new Melranex.Sel { Mode = "choose", Owner = "any", Count = 1, Type = "creature" } });
            }

            /// <summary>
            /// Delayed draw with X = 2 and no selector, since drawing needs no target.
            /// </summary>
            internal void AddDelayedDrawTwo(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "draw", X = 2, Delayed = true });
            }

            internal void EmptyPatchA(Melranex.CardDef d)
            {
            }

            /// <summary>
            /// Matches the tail "…choose, and at the start of this turn's end phase, destroy that
            /// breaker." The phrase in IsDelayedDestroyOneLine is this same tail with "ブレイカーを1体" in
            /// front, so any line that passes that narrower test also passes this one.
            /// </summary>
            internal bool IsDelayedDestroyChosenLine(string l)
            {
                return l.Contains("選び、このターンのエンドフェイズ開始時、そのブレイカーを破壊する。");
            }

            internal void AddDelayedDestroyOpp(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "destroy", Delayed = true, Sel = new Melranex.Sel { Mode = "choose", Owner = "opp", Count = 1, Type = "creature" } });
            }

            /// <summary>
            /// Narrower form of IsDelayedDestroyChosenLine. It needs the "choose one breaker"
            /// wording directly before the tail; "選び" preceded by any other wording fails here but
            /// still passes the broader test.
            /// </summary>
            internal bool IsDelayedDestroyOneLine(string l)
            {
                return l.Contains("ブレイカーを1体選び、このターンのエンドフェイズ開始時、そのブレイカーを破壊する。");
            }

            /// <summary>
            /// Matches the delayed draw-two wording, the one whose ability record AddDelayedDrawTwo
            /// builds.
            /// </summary>
            internal bool IsDelayedDrawTwoLine(string l)
            {
                return l.Contains("このターンのエンドフェイズ開始時、カードを2枚引く。");
            }

            /// <summary>
            /// Loose check that is true if "エンドフェイズ" or "選んだ" appears anywhere in the line. Every
            /// line passing one of the three delayed-effect tests above also passes this one,
            /// because each of their phrases contains "エンドフェイズ".
            /// </summary>
            internal bool MentionsEndPhaseOrChosen(string l)
            {
                return l.Contains("エンドフェイズ") || l.Contains("選んだ");
            }

            /// <summary>
            /// Prefix test; every line it accepts is also accepted by ContainsGraze, but not the
            /// reverse. For example, a line that mentions グレイズ in its middle fails here and passes
            /// there.
            /// </summary>
            internal bool StartsWithGraze(string l)
            {
                return l.StartsWith("グレイズ");
            }

            internal bool ContainsGraze(string l)
            {
                return l.Contains("グレイズ");
            }

            /// <summary>
            /// Membership in a fixed set of four card ids, and the order of the comparisons does
            /// not matter. Id 1121 also appears in IsSampleCardId.
            /// </summary>
            internal bool IsGrazeExceptionId(Melranex.CardDef d)
            {
                return d.Id == 1124 || d.Id == 1176 || d.Id == 1001 || d.Id == 1121;
            }

            /// <summary>
            /// Adds the "cantAttack" string to d.Custom.Flags, so d.Custom must be non-null.
            /// </summary>
            internal void AddCantAttackFlag(Melranex.CardDef d)
            {
                d.Custom.Flags.Add("cantAttack");
            }

            /// <summary>
            /// Records a "rushAttack" spell effect whose selector chooses one creature with Owner
            /// "me".
            /// </summary>
            internal void AddRushAttackChoice(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "rushAttack", Sel = new Melranex.Sel { Mode = "choose", Owner = "me", Count = 1, Type = "creature" } });
            }

            /// <summary>
            /// All three conditions must hold: the line must begin with "choose up to one of your
            /// breakers" and must also contain 速攻 and the "can attack even when it 'cannot attack'"
            /// clause. A line that has the clause but opens differently fails here, though
            /// IsRushAttackGainLine can still accept it.
            /// </summary>
            internal bool IsRushAttackChoiceLine(string l)
            {
                return l.Contains("速攻") && l.Contains("「攻撃できない」場合でもアタックできる") && l.StartsWith("自分のブレイカーを1体まで選ぶ");
            }

            /// <summary>
            /// Unlike IsRushAttackChoiceLine, this has no prefix requirement. It only needs "このターン"
            /// plus the quoted 速攻-gain clause somewhere in the line.
            /// </summary>
            internal bool IsRushAttackGainLine(string l)
            {
                return l.Contains("このターン") && l.Contains("「速攻」を得て、「攻撃できない」場合でもアタックできる");
            }

            /// <summary>
            /// d.Custom is tested first, so the Flavor read never meets a null Custom. Ids of 99900
            /// and above are excluded (99899 qualifies, 99900 does not), and null, empty or
            /// whitespace-only flavor all count as missing.
            /// </summary>
            internal bool LacksFlavor(Melranex.CardDef d)
            {
                return d.Custom != null && d.Id < 99900 && string.IsNullOrWhiteSpace(d.Custom.Flavor);
            }

            internal string NameOf(Melranex.CardDef d)
            {
                return d.Name;
            }

            /// <summary>
            /// Same test as IsCustomCardForFlavor and the first two conditions of LacksFlavor:
            /// Custom present and id below 99900.
            /// </summary>
            internal bool IsCustomCard(Melranex.CardDef d)
            {
                return d.Custom != null && d.Id < 99900;
            }

            /// <summary>
            /// True when any line of d.Text begins with the literal "&lt;i&gt;"; an empty Text
            /// gives false. The prefix check is exact, so a line with leading spaces before the tag
            /// is not counted.
            /// </summary>
            internal bool HasItalicLine(Melranex.CardDef d)
            {
                return System.Linq.Enumerable.Any<string>(d.Text, (System.Func<string, bool>)((string l) =>
               {
                   return l.StartsWith("<i>");
               }));
            }

            internal bool IsCustomCardForFlavor(Melranex.CardDef d)
            {
                return d.Custom != null && d.Id < 99900;
            }

            /// <summary>
            /// A null flavor counts as length 0, so a missing flavor and an empty one give the same
            /// result. d.Custom itself is read without a null check.
            /// </summary>
            internal int FlavorLength(Melranex.CardDef d)
            {
                return (d.Custom.Flavor ?? "").Length;
            }

            /// <summary>
            /// Fixed set of four ids, tested by equality only.
            /// </summary>
            internal bool IsSampleCardId(Melranex.CardDef d)
            {
                return d.Id == 1121 || d.Id == 1172 || d.Id == 1036 || d.Id == 1004;
            }

            internal bool IsMultiA(Melranex.CardDef d)
            {
                return d.IsMulti;
            }

            /// <summary>
            /// Compares the positions of the two civilizations in CardDef.PairRank and is true when
            /// the first one ranks later. Example: if PairRank holds [P, Q], Civ is Q and Civ2 is
            /// P, then 1 &gt; 0 gives true. IndexOf returns -1 for a civ that is not listed, so
            /// such a civ ranks before every listed one. d.Civ2.Value throws when Civ2 has no
            /// value.
            /// </summary>
            internal bool IsPairOrderReversed(Melranex.CardDef d)
            {
                return System.Array.IndexOf<Melranex.Civ>(Melranex.CardDef.PairRank, d.Civ) > System.Array.IndexOf<Melranex.Civ>(Melranex.CardDef.PairRank, d.Civ2.Value);
            }

            /// <summary>
            /// Joins the id digits and the App.CivLabel result with no separator; for example, id
            /// 1004 gives "1004" followed by the label text.
            /// </summary>
            internal string IdWithSuffix(Melranex.CardDef d)
            {
                return d.Id.ToString() + App.CivLabel(d);
            }

            internal bool IsMultiB(Melranex.CardDef d)
            {
                return d.IsMulti;
            }

            /// <summary>
            /// Exact negation of IsMulti, used where single-civilization cards are wanted.
            /// </summary>
            internal bool IsSingleCiv(Melranex.CardDef d)
            {
                return !d.IsMulti;
            }

            internal bool IsMultiC(Melranex.CardDef d)
            {
                return d.IsMulti;
            }

            internal int IdOfA(Melranex.CardDef d)
            {
                return d.Id;
            }

            internal bool HasCustom(Melranex.CardDef d)
            {
                return d.Custom != null;
            }

            /// <summary>
            /// GetComponentInChildren also searches the button's own GameObject. When there is no
            /// Text, the null-conditional yields null, which never equals the label, so the result
            /// is false instead of an exception.
            /// </summary>
            internal bool IsCardImageButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "カード画像へ";
            }

            internal bool IsAddCardButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "カード追加へ";
            }

            /// <summary>
            /// The content check uses Unity's overloaded == through UnityEngine.Object, which also
            /// treats a destroyed object as null. A missing content object gives 0 children instead
            /// of throwing.
            /// </summary>
            internal int ScrollChildCountA(UnityEngine.UI.ScrollRect s)
            {
                return (UnityEngine.Object)s.content != (UnityEngine.Object)null ? ((UnityEngine.Transform)s.content).childCount : 0;
            }

            /// <summary>
            /// Transform.Find with a plain name looks only at direct children, so a "civ2" object
            /// nested deeper is not found.
            /// </summary>
            internal bool HasCiv2Child(UnityEngine.Transform t)
            {
                return (UnityEngine.Object)t.Find("civ2") != (UnityEngine.Object)null;
            }

            /// <summary>
            /// A card without Custom gives false. Otherwise the result is true if any automatic
            /// ability has the Effect "advanceClock"; static abilities are not examined.
            /// </summary>
            internal bool HasAdvanceClock(Melranex.CardDef d)
            {
                if (d.Custom != null)
                    return System.Linq.Enumerable.Any<Melranex.AutoAbility>(d.Custom.Autos, (System.Func<Melranex.AutoAbility, bool>)((Melranex.AutoAbility a) =>
                   {
                       return a.Effect == "advanceClock";
                   }));
                return false;
            }

            /// <summary>
            /// Exact full-label match, so a label with any other wording or spacing gives false.
            /// </summary>
            internal bool IsAdvanceClockButton(UnityEngine.UI.Button x)
            {
                return ((UnityEngine.Component)x).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "あなたの時間がPM11:00以降なら、時を進める";
            }

            internal bool IsInMasterZone(Melranex.Card x)
            {
                return x.InMasterZone;
            }

            /// <summary>
            /// Because &amp;&amp; binds tighter than ||, the bracket reads as "Custom is null, or
            /// both Autos and Statics are empty". Evolution creatures and cards with the グレイズ or 速攻
            /// keyword are excluded. Custom.Abilities is not consulted.
            /// </summary>
            internal bool IsVanillaCreature(Melranex.CardDef d)
            {
                if (d.IsCreature && d.Type != Melranex.CardType.Evolution && (d.Custom == null || d.Custom.Autos.Count == 0 && d.Custom.Statics.Count == 0) && !d.Has("グレイズ"))
                    return !d.Has("速攻");
                return false;
            }

            internal int PowerOfA(Melranex.CardDef d)
            {
                return d.Power;
            }

            internal bool IsDestroyEventA(Melranex.GameEvent x)
            {
                return x.Kind == Melranex.Ev.Destroy;
            }

            internal bool IsMultiEvent(Melranex.GameEvent x)
            {
                return x.Text == "multi";
            }

            /// <summary>
            /// A null Text is replaced with "最後", so the caller always receives a non-null string.
            /// </summary>
            internal string EventTextOrLast(Melranex.GameEvent x)
            {
                return x.Text ?? "最後";
            }

            /// <summary>
            /// Negation of App.IsCardOwnerEvent; IsOtherEventB performs the identical test.
            /// </summary>
            internal bool IsOtherEventA(Melranex.GameEvent x)
            {
                return !App.IsCardOwnerEvent(x);
            }

            internal bool IsOtherEventB(Melranex.GameEvent x)
            {
                return !App.IsCardOwnerEvent(x);
            }

            internal bool IsDestroyEventB(Melranex.GameEvent x)
            {
                return x.Kind == Melranex.Ev.Destroy;
            }

            internal bool IsDestroyEventC(Melranex.GameEvent x)
            {
                return x.Kind == Melranex.Ev.Destroy;
            }

            /// <summary>
            /// Both conditions are required: a Leave event whose Text is exactly "hand". Leave
            /// events with any other destination text return false.
            /// </summary>
            internal bool IsLeaveToHand(Melranex.GameEvent x)
            {
                return x.Kind == Melranex.Ev.Leave && x.Text == "hand";
            }

            /// <summary>
            /// Null Cards gives false without throwing, and only a count of exactly two passes.
            /// </summary>
            internal bool HasTwoCards(Melranex.GameEvent x)
            {
                return (object)x.Cards != null && x.Cards.Count == 2;
            }

            /// <summary>
            /// A null Cards list counts as 1, but an empty list gives 0. Example: null gives 1,
            /// three cards give 3, an empty list gives 0.
            /// </summary>
            internal int CardCountOrOne(Melranex.GameEvent x)
            {
                return (x.Cards?.Count ?? 1);
            }

            internal bool NeverCard(Melranex.Card x)
            {
                return false;
            }

            /// <summary>
            /// Only Activate events are tested. A null Text is treated as empty, so it returns
            /// false instead of throwing on StartsWith.
            /// </summary>
            internal bool IsNoneActivate(Melranex.GameEvent x)
            {
                if (x.Kind == Melranex.Ev.Activate)
                    return (x.Text ?? "").StartsWith("none:");
                return false;
            }

            /// <summary>
            /// Three checks in order. First, at least one enter/self automatic ability must be
            /// "deckSummon" or "searchHand". Second, every enter/self ability must be one of those
            /// two; abilities with another Event or Who pass automatically. Third, no CustomAbility
            /// may have Trigger "enter". Example: autos {enter/self searchHand, spell draw} with no
            /// enter abilities gives true; adding an enter/self draw fails the second check.
            /// Non-creatures and cards without Custom give false.
            /// </summary>
            internal bool IsSearchOnlyCreature(Melranex.CardDef d)
            {
                if (d.Custom != null&&d.IsCreature)
                {
                    if (System.Linq.Enumerable.Any<Melranex.AutoAbility>(d.Custom.Autos, (System.Func<Melranex.AutoAbility, bool>)((Melranex.AutoAbility au) =>
                    {
                        if (au.Event == "enter" && au.Who == "self")
                            return au.Effect == "deckSummon" || au.Effect == "searchHand";
                        return false;
                    })))
                    {
                        if (System.Linq.Enumerable.All<Melranex.AutoAbility>(d.Custom.Autos, (System.Func<Melranex.AutoAbility, bool>)((Melranex.AutoAbility au) =>
                       {
                           if (au.Event == "enter" && au.Who == "self")
                               return au.Effect == "deckSummon" || au.Effect == "searchHand";
                           return true;
                       })))
                            return !System.Linq.Enumerable.Any<Melranex.CustomAbility>(d.Custom.Abilities, (System.Func<Melranex.CustomAbility, bool>)((Melranex.CustomAbility ab) =>
                           {
                               return ab.Trigger == "enter";
                           }));
                    }
                }
                return false;
            }

            internal bool IsNotStagedA(Melranex.Card x)
            {
                return !x.Staged;
            }

            internal bool IsNotStagedB(Melranex.Card x)
            {
                return !x.Staged;
            }

            internal bool IsNotStagedC(Melranex.Card x)
            {
                return !x.Staged;
            }

            /// <summary>
            /// True when at least one card lies under this one. Under must be non-null, since Count
            /// is read directly.
            /// </summary>
            internal bool HasUnderCards(Melranex.Card x)
            {
                return x.Under.Count > 0;
            }

            internal Melranex.Zone ZoneOf(Melranex.Card u)
            {
                return u.Zone;
            }

            internal string ChapterTitleA(StoryChapter c)
            {
                return c.Title;
            }

            internal bool IsExChapterA(StoryChapter c)
            {
                // Prefix test on the chapter id; IsChapterShown uses the same "ex" rule for
                // indexes other than 0, 2 and 4.
                return c.Id.StartsWith("ex");
            }

            internal string MissionLabelA(StoryMissions.Mission m)
            {
                return m.Label;
            }

            internal bool HasIllegalCards(Melranex.DeckList d)
            {
                return d.HasIllegal;
            }

            internal string DeckName(Melranex.DeckList d)
            {
                return d.Name;
            }

            internal bool IsRoomRulesButton(UnityEngine.UI.Button b)
            {
                // Prefix match on the label. A missing Text child or null text is turned into ""
                // so the result is false rather than an exception.
                return (((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text ?? "").StartsWith("部屋のルール");
            }

            internal void NoOpA()
            {
            }

            internal void NoOpB()
            {
            }

            internal void NoOpC()
            {
            }

            internal void NoOpD()
            {
            }

            internal bool IsAliceChapterA(StoryChapter c)
            {
                return c.Id == "ch8_alice";
            }

            internal string ChapterTitleB(StoryChapter c)
            {
                return c.Title;
            }

            internal bool IsDuelStepA(StoryStep s)
            {
                return s.Type == "duel";
            }

            internal string MissionLabelB(StoryMissions.Mission m)
            {
                return m.Label;
            }

            internal bool IsDuelStepB(StoryStep s)
            {
                return s.Type == "duel";
            }

            internal int IdOfB(Melranex.CardDef d)
            {
                return d.Id;
            }

            internal int IdOfC(Melranex.CardDef d)
            {
                return d.Id;
            }

            internal int IdOfD(Melranex.CardDef d)
            {
                return d.Id;
            }

            /// <summary>
            /// "F0" rounds to a whole number with no decimal places, for example 12.6 becomes "13".
            /// The current culture's number format applies. FormatWholeB and FormatWholeC do the
            /// same.
            /// </summary>
            internal string FormatWholeA(double x)
            {
                return x.ToString("F0");
            }

            internal string FormatWholeB(double x)
            {
                return x.ToString("F0");
            }

            internal bool IsNotLooping(UnityEngine.AudioSource a)
            {
                return !a.loop;
            }

            internal bool IsLooping(UnityEngine.AudioSource a)
            {
                return a.loop;
            }

            internal int IdOfE(Melranex.CardDef d)
            {
                return d.Id;
            }

            /// <summary>
            /// Short-circuit order: FoilMode is only called when Ruby.Has finds ruby in Sub or
            /// Main. Cards without Custom give false.
            /// </summary>
            internal bool HasRubyFoil(Melranex.CardDef d)
            {
                if (d.Custom != null)
                {
                    if (Melranex.Ruby.Has(d.Custom.Sub) || Melranex.Ruby.Has(d.Custom.Main))
                        return Assets3D.FoilMode(d) > 0;
                }
                return false;
            }

            internal bool IsBrRarity(Melranex.CardDef d)
            {
                // Exact comparison with "BR"; any other rarity string, including a differently
                // cased one, gives false.
                return Melranex.CustomCards.LookRarity(d) == "BR";
            }

            internal bool HasIllustA(Melranex.CardDef d)
            {
                return CardArt.IllustPath(d.Id) != null;
            }

            internal int IdOfF(Melranex.CardDef d)
            {
                return d.Id;
            }

            /// <summary>
            /// Key selector for grouping timing samples by section name; DescribeSection formats
            /// each resulting group.
            /// </summary>
            internal string SectionOf((string Section, float Sec) x)
            {
                return x.Section;
            }

            /// <summary>
            /// Builds one summary: section name, sample count, mean duration in milliseconds, and
            /// the number of samples above 0.02 s (20 ms). Example: key "draw" with samples 0.010
            /// and 0.030 gives count 2, mean 20, one sample over 20 ms, so "draw2コマ 平均20ms 20ms超1".
            /// A group produced by GroupBy always has at least one element, so Average does not
            /// throw here.
            /// </summary>
            internal string DescribeSection(System.Linq.IGrouping<string, (string Section, float Sec)> gp)
            {
                string key = gp.Key;
                int num = System.Linq.Enumerable.Count<(string, float)>(gp);
                float num2 = System.Linq.Enumerable.Average<(string, float)>(gp, ((string Section, float Sec) x) => x.Sec) * 1000f;
                return string.Format("{0}{1}コマ 平均{2:F0}ms 20ms超{3}", key, num, num2, System.Linq.Enumerable.Count(gp, ((string Section, float Sec) x) => x.Sec > 0.02f));
            }

            internal object GetTable()
            {
                return Assets3D.Table;
            }

            internal object GetMagicCircle()
            {
                return Assets3D.MagicCircle;
            }

            internal object GetCloudTex()
            {
                return Board3D.CloudTex;
            }

            internal object GetBagua()
            {
                return MD.Bagua;
            }

            internal object GetSeigaiha()
            {
                return MD.Seigaiha;
            }

            internal object GetIceTex()
            {
                return Board3D.IceTex;
            }

            internal object GetFrostTex()
            {
                return Board3D.FrostTex;
            }

            /// <summary>
            /// Only "bg" steps count, and a "bg" step whose Value is "shrine" does not. A chapter
            /// that uses only the shrine background, or none at all, gives false.
            /// </summary>
            internal bool HasNonShrineBackground(StoryChapter c)
            {
                return System.Linq.Enumerable.Any<StoryStep>(c.Steps, (System.Func<StoryStep, bool>)((StoryStep s) =>
                {
                    if (s.Type == "bg")
                        return s.Value != "shrine";
                    return false;
                }));
            }

            internal bool IsBackgroundStep(StoryStep s)
            {
                return s.Type == "bg";
            }

            /// <summary>
            /// Besides requiring a non-Evolution creature, this rejects the ２Hit, ３Hit, 防御結界 and
            /// グレイズ keywords. The digits in the keyword strings are full-width, so half-width
            /// spellings would not be excluded.
            /// </summary>
            internal bool IsPlainBreaker(Melranex.CardDef d)
            {
                if (d.IsCreature && d.Type != Melranex.CardType.Evolution && !d.Has("２Hitブレイク") && !d.Has("３Hitブレイク") && !d.Has("防御結界"))
                    return !d.Has("グレイズ");
                return false;
            }

            internal int FlagOrderA(Melranex.CardDef d)
            {
                // The result works as an ascending sort key. Cards for which HasNoAbilities is true get 0 and
                // sort before the rest, which get 1.
                if (!App.HasNoAbilities(d))
                    return 1;
                return 0;
            }

            internal int PowerOfB(Melranex.CardDef d)
            {
                return d.Power;
            }

            /// <summary>
            /// A card carrying both ２Hitブレイク and ３Hitブレイク still passes, because ３Hit is not tested
            /// here, unlike in IsPlainBreaker.
            /// </summary>
            internal bool IsDoubleHitBreaker(Melranex.CardDef d)
            {
                if (d.IsCreature && d.Type != Melranex.CardType.Evolution && d.Has("２Hitブレイク"))
                    return !d.Has("防御結界");
                return false;
            }

            /// <summary>
            /// Same sort key as FlagOrderA: 0 for cards without abilities, 1 for the rest.
            /// </summary>
            internal int FlagOrderB(Melranex.CardDef d)
            {
                if (!App.HasNoAbilities(d))
                    return 1;
                return 0;
            }

            /// <summary>
            /// Unlike the breaker filters above, Evolution creatures are included.
            /// </summary>
            internal bool IsBarrierCreature(Melranex.CardDef d)
            {
                if (d.IsCreature)
                    return d.Has("防御結界");
                return false;
            }

            internal int PowerOfC(Melranex.CardDef d)
            {
                return d.Power;
            }

            internal bool IsNotStagedD(Melranex.Card x)
            {
                return !x.Staged;
            }

            internal bool IsNotStagedE(Melranex.Card x)
            {
                return !x.Staged;
            }

            internal bool IsNotStagedF(Melranex.Card x)
            {
                return !x.Staged;
            }

            /// <summary>
            /// The Text must be active and enabled, contain "あと", and also contain either "フリーズ" or
            /// "時間停止". Inactive countdown labels are ignored even when their wording matches.
            /// </summary>
            internal bool IsFreezeCountdown(UnityEngine.UI.Text t)
            {
                if (((UnityEngine.Behaviour)t).isActiveAndEnabled && (t.text.Contains("あと") && (t.text.Contains("フリーズ") || t.text.Contains("時間停止"))))
                    return true;
                return false;
            }

            /// <summary>
            /// The non-greedy pattern removes each tag on its own, so "&lt;b&gt;5&lt;/b&gt;"
            /// becomes "5" instead of collapsing everything between the first "&lt;" and the last
            /// "&gt;". Without the Singleline option "." does not match a newline, so a tag split
            /// across lines is left in place.
            /// </summary>
            internal string StripTags(UnityEngine.UI.Text t)
            {
                return System.Text.RegularExpressions.Regex.Replace(t.text, "<.*?>", "");
            }

            /// <summary>
            /// Matches on the GameObject name, not on the visible label, so changing the label text
            /// does not affect it.
            /// </summary>
            internal bool IsHitButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Object)b).name == "hit";
            }

            internal bool IsResetSearchButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "検索をリセット";
            }

            internal int ScrollChildCountB(UnityEngine.UI.ScrollRect s)
            {
                return (UnityEngine.Object)s.content != (UnityEngine.Object)null ? ((UnityEngine.Transform)s.content).childCount : 0;
            }

            internal string FormatWholeC(float x)
            {
                return x.ToString("F0");
            }

            internal bool IsCreatureCardA(Melranex.Card c)
            {
                return c.Def.Type == Melranex.CardType.Creature;
            }

            internal bool IsCreatureCardB(Melranex.Card c)
            {
                return c.Def.Type == Melranex.CardType.Creature;
            }

            internal bool IsCharaButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Object)b).name == "chara";
            }

            /// <summary>
            /// Indexes 0, 2 and 4 are always shown; any other index is shown only for an "ex"
            /// chapter. Example: i = 1 with an id of "ch2…" gives false, and i = 3 with "ex1" gives
            /// true.
            /// </summary>
            internal bool IsChapterShown(StoryChapter c, int i)
            {
                switch (i)
                {
                    case 0:
                    case 2:
                    case 4:
                        return true;
                }
                return c.Id.StartsWith("ex");
            }

            /// <summary>
            /// Uses &gt;=, so a deck of 41 cards also counts as full.
            /// </summary>
            internal bool IsFullDeck(Melranex.DeckList d)
            {
                return d.Cards.Count >= 40;
            }

            internal bool HasIllustB(Melranex.CardDef d)
            {
                return CardArt.IllustPath(d.Id) != null;
            }

            /// <summary>
            /// The suffix checks are case-sensitive, so a file ending in ".EXE" is still treated as
            /// not binary.
            /// </summary>
            internal bool IsNotBinary(string f)
            {
                if (!f.EndsWith(".exe"))
                    return !f.EndsWith(".dll");
                return false;
            }

            /// <summary>
            /// Checks every Text under the button against the name for the current
            /// App.ShieldPickMode. An index outside ShieldPickNames throws once a Text is tested.
            /// </summary>
            internal bool IsShieldPickButton(UnityEngine.UI.Button b)
            {
                return System.Linq.Enumerable.Any<UnityEngine.UI.Text>(((UnityEngine.Component)b).GetComponentsInChildren<UnityEngine.UI.Text>(), (System.Func<UnityEngine.UI.Text, bool>)((UnityEngine.UI.Text t) =>
               {
                   return t.text == App.ShieldPickNames[App.ShieldPickMode];
               }));
            }

            /// <summary>
            /// The rarity check comes first, so LoadIllust is only called for common cards.
            /// </summary>
            internal bool IsCommonWithIllust(Melranex.CardDef x)
            {
                if (Melranex.CustomCards.LookRarity(x) == "C")
                    return (UnityEngine.Object)CardArt.LoadIllust(x.Id) != (UnityEngine.Object)null;
                return false;
            }

            internal int IdOfG(Melranex.CardDef x)
            {
                return x.Id;
            }

            internal int IdOfH(Melranex.CardDef x)
            {
                return x.Id;
            }

            internal int IdOfI(Melranex.CardDef x)
            {
                return x.Id;
            }

            /// <summary>
            /// GetComponentsInChildren without an argument skips inactive children;
            /// IsDuelStartButton passes true to include them.
            /// </summary>
            internal bool IsBuyPackButton(UnityEngine.UI.Button x)
            {
                return System.Linq.Enumerable.Any<UnityEngine.UI.Text>(((UnityEngine.Component)x).GetComponentsInChildren<UnityEngine.UI.Text>(), (System.Func<UnityEngine.UI.Text, bool>)((UnityEngine.UI.Text t) =>
               {
                   return t.text.Contains("パック購入");
               }));
            }

            internal bool IsNoMoneyText(UnityEngine.UI.Text t)
            {
                return t.text.Contains("お金を持ってないし");
            }

            internal bool IsNotStagedG(Melranex.Card x)
            {
                return !x.Staged;
            }

            internal bool IsYesButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "はい";
            }

            internal bool IsKourindouChapter(StoryChapter c)
            {
                return c.Id == "ch3_kourindou";
            }

            /// <summary>
            /// The kourindou chapter is excluded before StoryData.IsTutorial is called, so the
            /// tutorial check runs only for other chapters.
            /// </summary>
            internal bool IsRegularChapter(StoryChapter c)
            {
                if (c.Id != "ch3_kourindou")
                    return !StoryData.IsTutorial(c);
                return false;
            }

            internal bool AcceptAll(string a)
            {
                return true;
            }

            internal bool IsNotAliceChapter(StoryChapter c)
            {
                return c.Id != "ch8_alice";
            }

            internal bool IsAliceChapterB(StoryChapter c)
            {
                return c.Id == "ch8_alice";
            }

            internal bool IsTrialStepA(StoryStep s)
            {
                return s.If == "trial";
            }

            internal bool IsTrialStepB(StoryStep s)
            {
                return s.If == "trial";
            }

            /// <summary>
            /// Ids 1075 and 1107 are always rejected. For other creatures, a card with no Custom
            /// passes, and a card with Custom passes only when it has no static abilities.
            /// Automatic abilities are not looked at.
            /// </summary>
            internal bool IsPlainCreature(Melranex.CardDef d)
            {
                if (d.IsCreature && d.Id != 1075 && d.Id != 1107)
                    if (d.Custom != null)
                        return d.Custom.Statics.Count == 0;
                    else
                        return true;
                return false;
            }

            /// <summary>
            /// The true argument includes inactive children, so a duel-start label on a hidden
            /// child still matches.
            /// </summary>
            internal bool IsDuelStartButton(UnityEngine.UI.Button b)
            {
                return System.Linq.Enumerable.Any<UnityEngine.UI.Text>(((UnityEngine.Component)b).GetComponentsInChildren<UnityEngine.UI.Text>(true), (System.Func<UnityEngine.UI.Text, bool>)((UnityEngine.UI.Text t) =>
               {
                   return t.text.Contains("デュエル開始");
               }));
            }

            internal bool IsCharismaCreature(Melranex.CardDef d)
            {
                if (d.IsCreature)
                    return d.Has("カリスマ");
                return false;
            }

            /// <summary>
            /// scene.IsValid() is false for an object that is not part of a loaded scene, such as a
            /// prefab asset. This keeps only the "charisma" objects that actually exist in a scene.
            /// </summary>
            internal bool IsCharismaInScene(UnityEngine.RectTransform r)
            {
                if (((UnityEngine.Object)r).name == "charisma")
                    return ((UnityEngine.Component)r).gameObject.scene.IsValid();
                return false;
            }

            internal bool LacksBomb(Melranex.Card c)
            {
                return !c.Def.Has("食らいボム");
            }

            internal UnityEngine.Texture2D CivYinYang(Melranex.Civ c)
            {
                return MD.YinYang(CardArt.CivColor(c));
            }

            /// <summary>
            /// Produces the display name and a status separated by a colon, for example name +
            /// ":戦える" when App.FreeDuelOpen is true and name + ":まだ" otherwise.
            /// </summary>
            internal string FreeDuelStatus(string a)
            {
                return Avatars.DisplayName(a) + ":" + (App.FreeDuelOpen(a)
                    ? "戦える"
                    : "まだ");
            }

            internal bool IsAvatar037Deck(Melranex.DeckList d)
            {
                return Avatars.OfDeck(d) == "037";
            }

            /// <summary>
            /// Inactive or disabled buttons give false before the label is read.
            /// </summary>
            internal bool IsRetryButton(UnityEngine.UI.Button b)
            {
                if (((UnityEngine.Behaviour)b).isActiveAndEnabled)
                    return ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "もう一度";
                return false;
            }

            internal int IdOfJ(Melranex.CardDef d)
            {
                return d.Id;
            }

            internal int IdOfK(Melranex.CardDef d)
            {
                return d.Id;
            }

            /// <summary>
            /// True when Collection.Real reports zero copies for the id.
            /// </summary>
            internal bool IsUnowned(int id)
            {
                return Collection.Real(id) == 0;
            }

            /// <summary>
            /// Keywords are matched by prefix, so keywords with text after "食らいボム" also count.
            /// Cards that CustomCards.IsIllegal reports are excluded.
            /// </summary>
            internal bool IsLegalBombCard(Melranex.CardDef d)
            {
                if (System.Linq.Enumerable.Any<string>(d.Keywords, (System.Func<string, bool>)((string k) =>
                {
                    return k.StartsWith("食らいボム");
                })))
                    return !Melranex.CustomCards.IsIllegal(d);
                return false;
            }

            internal int NameLength(Melranex.CardDef d)
            {
                return d.Name.Length;
            }

            internal int IdOfL(Melranex.CardDef d)
            {
                return d.Id;
            }

            internal int IdOfM(Melranex.CardDef d)
            {
                return d.Id;
            }

            internal int IdOfN(Melranex.CardDef d)
            {
                return d.Id;
            }

            /// <summary>
            /// Both tests are prefix matches on Keywords: a 防御結界-prefixed keyword is required, and
            /// no keyword may begin with 食らいボム.
            /// </summary>
            internal bool IsBarrierWithoutBomb(Melranex.CardDef d)
            {
                if (System.Linq.Enumerable.Any<string>(d.Keywords, (System.Func<string, bool>)((string k) =>
                {
                    return k.StartsWith("防御結界");
                })))
                    return !System.Linq.Enumerable.Any<string>(d.Keywords, (System.Func<string, bool>)((string k) =>
                   {
                       return k.StartsWith("食らいボム");
                   }));
                return false;
            }

            internal bool IsBombCreature(Melranex.CardDef d)
            {
                return d.IsCreature && System.Linq.Enumerable.Any<string>(d.Keywords, (System.Func<string, bool>)((string k) =>
                {
                    return k.StartsWith("食らいボム");
                }));
            }

            internal bool IsMarisaChapterA(StoryChapter c)
            {
                return c.Id == "ch1_marisa";
            }

            internal bool IsFadeStep(StoryStep s)
            {
                return s.Type == "fade";
            }

            internal bool IsFlyingA(HandCard h)
            {
                return h.Flying;
            }

            internal bool IsStacked(HandCard h)
            {
                return h.Stacked;
            }

            internal bool IsFlyingB(HandCard h)
            {
                return h.Flying;
            }

            /// <summary>
            /// Converts one sample's duration from seconds to milliseconds; IsSlowSample's 0.08 s
            /// threshold equals 80 ms.
            /// </summary>
            internal float SampleMs((float Started, float Sec) x)
            {
                return x.Sec * 1000f;
            }

            internal bool IsSlowSample((float Started, float Sec) x)
            {
                return x.Sec > 0.08f;
            }

            /// <summary>
            /// Strictly greater than 50, so exactly 50 fails.
            /// </summary>
            internal bool IsOver50(float x)
            {
                return x > 50f;
            }

            internal bool IsNotFlying(HandCard h)
            {
                return !h.Flying;
            }

            internal bool IsFlyingC(HandCard h)
            {
                return h.Flying;
            }

            /// <summary>
            /// The transform is cast explicitly to RectTransform, so a hand card without one throws
            /// instead of returning a value.
            /// </summary>
            internal float HandCardX(HandCard h)
            {
                return ((UnityEngine.RectTransform)h.transform).anchoredPosition.x;
            }

            internal float Identity(float x)
            {
                return x;
            }

            /// <summary>
            /// Pass the earlier value first: Gap(10, 35) is 25, and IsWideGap(25) is true because
            /// 25 &gt; 20; a gap of exactly 20 is not wide.
            /// </summary>
            internal float Gap(float a, float b)
            {
                return b - a;
            }

            internal bool IsWideGap(float d)
            {
                return d > 20f;
            }

            internal bool IsMarisaChapterB(StoryChapter c)
            {
                return c.Id == "ch1_marisa";
            }

            internal bool IsStartStoryButton(UnityEngine.UI.Button b)
            {
                // The Text is null-checked before its text is read, and either of the two labels
                // counts as a match.
                UnityEngine.UI.Text componentInChildren = ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>();
                if ((UnityEngine.Object)componentInChildren != (UnityEngine.Object)null && (componentInChildren.text == "この話を始める" || componentInChildren.text == "もう一度遊ぶ"))
                    return true;
                return false;
            }

            internal bool IsNoButton(UnityEngine.UI.Button b)
            {
                return ((UnityEngine.Component)b).GetComponentInChildren<UnityEngine.UI.Text>()?.text == "いいえ";
            }

            /// <summary>
            /// True when the text begins with either prefix; the check for the opponent's deck
            /// prefix runs first.
            /// </summary>
            internal bool IsDeckOrMissionText(UnityEngine.UI.Text t)
            {
                if (!t.text.StartsWith("対戦相手のデッキ"))
                    return t.text.StartsWith("ミッション");
                return true;
            }

            internal bool NeverChapter(StoryChapter c)
            {
                return false;
            }

            internal bool IsMarisaChapterC(StoryChapter c)
            {
                return c.Id == "ch1_marisa";
            }

            internal bool IsPictureStep(StoryStep s)
            {
                // A "pic" step with a null or empty Value is not treated as a picture step.
                if (s.Type == "pic" && !string.IsNullOrEmpty(s.Value))
                    return true;
                return false;
            }

            internal string KeyOf((string Key, string Val) k)
            {
                return k.Key;
            }

            internal bool IsNotDraw(string k)
            {
                return k != "draw";
            }

            /// <summary>
            /// The argument is ignored; every call asks Dialogue.Pick for the same "044"/"start"
            /// pair.
            /// </summary>
            internal string PickStartLine(int a)
            {
                return Dialogue.Pick("044", "start");
            }

            /// <summary>
            /// A null string gives false instead of throwing on Contains.
            /// </summary>
            internal bool MentionsFate(string p)
            {
                if (p != null)
                    return p.Contains("運命");
                return false;
            }

            internal bool IsDuelStepC(StoryStep x)
            {
                return x.Type == "duel";
            }

            internal bool IsNotNullA(string x)
            {
                return x != null;
            }

            internal bool IsDuelStepD(StoryStep x)
            {
                return x.Type == "duel";
            }

            internal bool IsDuelStepE(StoryStep x)
            {
                return x.Type == "duel";
            }

            internal bool IsMeilingChapter(StoryChapter c)
            {
                return c.Id == "ch5_meiling";
            }

            internal bool IsDuelStepF(StoryStep x)
            {
                return x.Type == "duel";
            }

            internal string OrDash(string x)
            {
                return x ?? "-";
            }

            internal bool IsNotNullB(string x)
            {
                return x != null;
            }

            /// <summary>
            /// The whole "story_se:…" text must end the string, so a path that contains it
            /// elsewhere does not match.
            /// </summary>
            internal bool IsDoorSound(string x)
            {
                return x.EndsWith("story_se:ドアを開ける1");
            }

            internal bool IsOpenSoundFolderButton(UnityEngine.UI.Button x)
            {
                return (((UnityEngine.Component)x).GetComponentInChildren<UnityEngine.UI.Text>()?.text ?? "").Contains("効果音のフォルダを開く");
            }

            internal void NoOpE()
            {
            }

            internal void NoOpF()
            {
            }

            internal bool IsClearRewardButton(UnityEngine.UI.Button x)
            {
                return (((UnityEngine.Component)x).GetComponentInChildren<UnityEngine.UI.Text>()?.text ?? "").Contains("クリアすると");
            }

            internal bool IsMarisaChapterD(StoryChapter c)
            {
                return c.Id == "ch1_marisa";
            }

            internal bool IsMenuButton(UnityEngine.UI.Button x)
            {
                return ((UnityEngine.Object)x).name == "menuBtn";
            }

            internal bool IsHiGraphic(UnityEngine.UI.Graphic x)
            {
                return ((UnityEngine.Object)x).name == "hi";
            }

            internal bool LacksCardImage(Melranex.CardDef dd)
            {
                return !CardArt.HasCardImage(dd.Id);
            }

            /// <summary>
            /// All three fields must match exactly. The "|" in Focus is a literal character here,
            /// not an alternation.
            /// </summary>
            internal bool IsShieldTestStep(Melranex.TutStep s)
            {
                if (s.Text == "テスト用のセリフ" && s.Who == "002")
                    return s.Focus == "myShield|graves";
                return false;
            }

            internal bool IsTestStep(Melranex.TutStep s)
            {
                return s.Text == "テスト用のセリフ";
            }

            /// <summary>
            /// The selector chooses one card with Owner "opp" and sets no Type, unlike the
            /// creature-only selectors earlier in this class.
            /// </summary>
            internal void AddBounceOpp(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "bounce", Sel = new Melranex.Sel { Mode = "choose", Owner = "opp", Count = 1 } });
            }

            internal void AddDestroyOpp(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "destroy", Sel = new Melranex.Sel { Mode = "choose", Owner = "opp", Count = 1 } });
            }

            internal void EmptyPatchB(Melranex.CardDef d)
            {
            }

            internal void EmptyPatchC(Melranex.CardDef d)
            {
            }

            internal void AddDoubleHit(Melranex.CardDef d)
            {
                d.Keywords.Add("２Hitブレイク");
            }

            /// <summary>
            /// Sets Endure to 99, then adds an enter/self "addCounter" of 1 with no counter name.
            /// AddFragmentCounter does the same but names the counter "飛倉の破片".
            /// </summary>
            internal void AddEnterCounter(Melranex.CardDef d)
            {
                d.Custom.Endure = 99;
                d.Custom.Autos.Add(new Melranex.AutoAbility { Who = "self", Event = "enter", Effect = "addCounter", X = 1 });
            }

            /// <summary>
            /// Alternative cost record: Kind "destroyField", X 1, Type "any", on the "飛倉の破片"
            /// counter with CounterMin 3.
            /// </summary>
            internal void AddFragmentAltCost(Melranex.CardDef d)
            {
                d.Custom.AltCosts.Add(new Melranex.AutoCost { Kind = "destroyField", X = 1, Type = "any", Counter = "飛倉の破片", CounterMin = 3 });
            }

            internal void AddTopDeckToShield(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Who = "self", Event = "enter", Effect = "topDeckToShield", X = 1 });
            }

            /// <summary>
            /// The selector takes every opposing card carrying at least one "飛倉の破片" counter, with
            /// no Type filter.
            /// </summary>
            internal void AddDestroyFragmented(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "destroy", Sel = new Melranex.Sel { Mode = "all", Owner = "opp", Counter = "飛倉の破片", CounterMin = 1 } });
            }

            /// <summary>
            /// Overwrites the cost unconditionally, whatever the card's previous cost was.
            /// </summary>
            internal void SetCostOne(Melranex.CardDef d)
            {
                d.Cost = 1;
            }

            internal void AddPeekDiscard(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "peekDiscard", X = 1 });
            }

            internal void AddDeckTop(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "deckTop", Sel = new Melranex.Sel { Mode = "choose", Owner = "opp", Count = 1 } });
            }

            internal void AddDeckBottom(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "deckBottom", Sel = new Melranex.Sel { Mode = "choose", Owner = "opp", Count = 1 } });
            }

            internal void AddOppDraw(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "draw", X = 1, ForOpp = true });
            }

            /// <summary>
            /// A battle-triggered draw of 1 with Cond "battleVs" and a condition selector capped at
            /// PowerMax 4000. AddEnterDraw uses the same Cond on the enter event but sets no
            /// CondSel.
            /// </summary>
            internal void AddBattleDraw(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Who = "self", Event = "battle", Effect = "draw", X = 1, Cond = "battleVs", CondSel = new Melranex.Sel { Mode = "all", Owner = "both", PowerMax = 4000 } });
            }

            internal void AddEnterDraw(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Who = "self", Event = "enter", Effect = "draw", X = 1, Cond = "battleVs" });
            }

            internal void AddFragmentCounter(Melranex.CardDef d)
            {
                d.Custom.Endure = 99;
                d.Custom.Autos.Add(new Melranex.AutoAbility
                {
                    Who = "self",
                    Event = "enter",
                    Effect = "addCounter",
                    X = 1,
                    Counter = "飛倉の破片"
                });
            }

            /// <summary>
            /// Records an enter/self "deckTopSummon" with X 3, paired with a selector that chooses
            /// one of the owner's creatures.
            /// </summary>
            internal void AddDeckTopSummon(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility
                {
                    Who = "self",
                    Event = "enter",
                    Effect = "deckTopSummon",
                    X = 3,
                    Sel = new Melranex.Sel
                    {
                        Mode = "choose",
                        Owner = "me",
                        Count = 1,
                        Type = "creature"
                    }
                });
            }

            /// <summary>
            /// A plain spell draw of 1 for the caster; AddOppDraw is the same record with ForOpp
            /// set to true.
            /// </summary>
            internal void AddSpellDraw(Melranex.CardDef d)
            {
                d.Custom.Autos.Add(new Melranex.AutoAbility { Event = "spell", Effect = "draw", X = 1 });
            }

            internal void EmptyPatchD(Melranex.CardDef d)
            {
            }
        }
    }
}
