/*
 * Holds a set of static delegate fields and small instance methods that work as filters, key
 * selectors and card patches over cards, decks, story chapters and steps, and UI components. The
 * static readonly Instance is one shared object that these instance methods can be bound to when
 * they are turned into delegates. None of the delegate fields has an initializer, so each one
 * stays null until something assigns it. Most methods are single expressions that query CardDB,
 * Edition, Collection, Avatars or CardArt, or that return an Id, name or count. The Add methods
 * change a CardDef's Custom ability lists in place. Several methods have exactly the same body as
 * another, such as the CardId letters, the BR rarity tests and IsUnusableByPlayerA and B.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    public partial class App : MonoBehaviour
    {
        [System.Serializable]
        private sealed partial class LambdaCache
        {
            /// <summary>
            /// A delegate built from an instance method needs a target object. This static readonly
            /// instance is created once, when the type is initialized, and it supplies that target
            /// without a new LambdaCache per use.
            /// </summary>
            public static readonly LambdaCache Instance = new LambdaCache();
            /// <summary>
            /// Each static delegate field in this list has no initializer, so it holds null until
            /// it is assigned. Invoking one while it is null throws NullReferenceException, so it
            /// must be set before it is called.
            /// </summary>
            public static Func<CardDef, bool> bfp;
            public static Func<string> bfq;
            public static Action bfr;
            public static Func<AutoAbility, bool> bfs;
            public static Func<CardDef, bool> bft;
            public static Func<CardDef, bool> bfu;
            public static Func<CardDef, bool> bfv;
            public static Func<StoryChapter, bool> bfw;
            public static Func<StoryChapter, bool> bfx;
            /// <summary>
            /// This Func&lt;bool, bool&gt; has the same shape as IsTrue, which returns its argument
            /// unchanged.
            /// </summary>
            public static Func<bool, bool> bfy;
            public static Func<StoryStep, bool> bfz;
            /// <summary>
            /// bga takes an int and returns an int, which is the shape of IntIdentityA and
            /// IntIdentityB.
            /// </summary>
            public static Func<int, int> bga;
            /// <summary>
            /// bgb takes a group keyed by int and returns an int, which is the shape
            /// CostOfCardIdGroup has.
            /// </summary>
            public static Func<IGrouping<int, int>, int> bgb;
            public static Func<StoryStep, bool> bgc;
            public static Func<CardDef, bool> bgd;
            public static Func<CardDef, bool> bge;
            public static Func<string, bool> bgf;
            public static Func<DeckList, bool> bgg;
            public static Func<DeckList, string> bgh;
            public static Func<Card, int> bgi;
            /// <summary>
            /// MatchEvaluator is the callback type for Regex.Replace. It receives each Match and
            /// returns the text that replaces it, and it is the reason
            /// System.Text.RegularExpressions is imported here.
            /// </summary>
            public static MatchEvaluator bgj;
            public static MatchEvaluator bgk;
            public static Func<DeckList, object> bgl;
            public static Func<string, string> bgn;
            public static Func<CardDef, bool> bgo;
            public static Func<PackDef, string> bgp;
            public static Func<CardDef, bool> bgq;
            public static Func<int, bool> bgr;
            public static Func<DeckList, bool> bgs;
            public static Func<DeckList, string> bgt;
            public static Func<DeckList, string> bgu;
            public static Func<CardDef, bool> bgv;
            public static Func<CardDef, int> bgw;
            public static Func<CardDef, bool> bgx;
            public static Func<CardDef, bool> bgy;
            public static Func<CardDef, bool> bgz;
            public static Func<CardDef, bool> bha;
            public static Func<CardDef, bool> bhb;
            public static Func<CardDef, int> bhc;
            public static Func<CardDef, bool> bhd;
            public static Func<CardDef, int> bhe;
            public static Func<CardDef, bool> bhf;
            public static Func<CardDef, int> bhg;
            public static Func<CardDef, bool> bhh;
            public static Func<CardDef, int> bhi;
            public static Func<CardDef, bool> bhj;
            public static Func<CardDef, bool> bhk;
            public static Func<CardDef, bool> bhl;
            public static Func<CardDef, bool> bhm;
            public static Func<CardDef, int> bhn;
            public static Func<CardDef, bool> bho;
            public static Func<CardDef, int> bhp;
            public static Func<CardDef, int> bhq;
            public static Func<CardDef, int> bhr;
            public static Func<CardDef, string> bhs;
            public static Func<int, int> bht;
            public static Action bhu;
            public static Func<CardDef, bool> bhv;
            public static Func<CardDef, int> bhw;
            public static Func<string, bool> bhx;
            public static Func<CardDef, bool> bhy;
            public static Func<CardDef, bool> bhz;
            public static Func<CardDef, bool> bia;
            public static Func<CardDef, string> bib;
            public static Func<Text, bool> bic;
            public static Func<Button, bool> bid;
            public static Func<CardDef, bool> bie;
            public static Func<PackDef, string> bif;
            public static Func<CardDef, bool> bih;
            /// <summary>
            /// bii maps a chapter to a sequence of steps, which is the selector shape that
            /// SelectMany takes and the shape StepsOfChapter has.
            /// </summary>
            public static Func<StoryChapter, IEnumerable<StoryStep>> bii;
            public static Func<StoryStep, bool> bij;
            public static Func<StoryStep, CardDef> bik;
            public static Func<CardDef, bool> bil;
            public static Func<CardDef, string> bim;
            public static Func<int, bool> bin;
            public static Func<CardDef, bool> bio;
            public static Func<DeckList, bool> bip;
            public static Func<DeckList, int> biq;
            public static Func<string, bool> bir;
            public static Func<string, bool> bis;
            public static Func<string, bool> bit;
            public static Func<StoryChapter, string> biu;
            public static Func<string, bool> biv;
            public static Func<CardObj, bool> biw;
            public static Func<Card, bool> bix;
            public static Func<Card, bool> biy;
            public static Action<CardDef> biz;
            public static Action<CardDef> bja;
            public static Action<CardDef> bjb;
            /// <summary>
            /// This takes a (string, string) value tuple and returns a string. FirstOfPair and
            /// SecondOfPair both have this shape.
            /// </summary>
            public static Func<(string, string), string> bjc;
            public static Func<(string, string), string> bjd;
            public static Func<string, bool> bje;
            public static Func<string, bool> bjf;
            public static Func<string, bool> bjg;
            public static Func<CardDef, bool> bjh;
            public static Func<string, bool> bji;
            public static Action<CardDef> bjj;
            public static Action<CardDef> bjk;
            public static Action<CardDef> bjl;
            public static Action<CardDef> bjm;
            public static Func<string, bool> bjn;
            public static Func<string, bool> bjo;
            public static Func<string, bool> bjp;
            public static Func<string, bool> bjq;
            public static Func<AutoEffectInfo, bool> bjr;
            public static Func<AutoEffectInfo, bool> bjs;
            public static Action<CardDef> bjt;
            public static Action<CardDef> bju;
            public static Action<CardDef> bjv;
            public static Action<CardDef> bjw;
            public static Action<CardDef> bjx;
            public static Func<string, bool> bjy;
            public static Func<string, bool> bjz;
            public static Func<string, bool> bka;
            public static Func<string, bool> bkb;
            public static Action<CardDef> bkc;
            public static Action<CardDef> bkd;
            public static Action<CardDef> bke;
            public static Func<string, bool> bkf;
            public static Action<CardDef> bkg;
            public static Func<string, bool> bkh;
            public static Func<string, bool> bki;
            public static Func<string, bool> bkj;
            public static Func<string, bool> bkk;
            public static Func<string, bool> bkl;
            public static Func<CardDef, bool> bkm;
            public static Action<CardDef> bkn;
            public static Action<CardDef> bko;
            public static Func<string, bool> bkp;
            public static Func<string, bool> bkq;
            public static Func<CardDef, bool> bkr;
            public static Func<CardDef, string> bks;
            public static Func<CardDef, bool> bkt;
            public static Func<string, bool> bku;
            public static Func<CardDef, bool> bkv;
            public static Func<CardDef, bool> bkw;
            public static Func<CardDef, int> bkx;
            public static Func<CardDef, bool> bky;
            public static Func<CardDef, bool> bkz;
            public static Func<CardDef, bool> bla;
            public static Func<CardDef, string> blb;
            /// <summary>
            /// Predicate&lt;CardDef&gt; is a different delegate type from Func&lt;CardDef,
            /// bool&gt;. A method group converts to either one, but a value of one type can't be
            /// stored in a field of the other without wrapping it.
            /// </summary>
            public static Predicate<CardDef> blc;
            public static Predicate<CardDef> bld;
            public static Func<CardDef, bool> ble;
            public static Func<CardDef, int> blf;
            public static Func<CardDef, bool> blg;
            public static Func<Button, bool> blh;
            public static Func<Button, bool> bli;
            public static Func<ScrollRect, int> blj;
            public static Func<Transform, bool> blk;
            public static Func<AutoAbility, bool> bll;
            public static Func<CardDef, bool> blm;
            public static Func<Button, bool> bln;
            public static Func<Card, bool> blo;
            public static Func<CardDef, bool> blp;
            public static Func<CardDef, int> blq;
            public static Func<GameEvent, bool> blr;
            public static Func<GameEvent, bool> bls;
            public static Func<GameEvent, string> blt;
            public static Func<GameEvent, bool> blu;
            public static Func<GameEvent, bool> blv;
            public static Func<GameEvent, bool> blw;
            public static Func<GameEvent, bool> blx;
            public static Func<GameEvent, bool> bly;
            public static Func<GameEvent, bool> blz;
            public static Func<GameEvent, int> bma;
            public static Func<Card, bool> bmb;
            public static Func<GameEvent, bool> bmc;
            public static Func<AutoAbility, bool> bmd;
            public static Func<AutoAbility, bool> bme;
            public static Func<CustomAbility, bool> bmf;
            public static Func<CardDef, bool> bmg;
            public static Func<Card, bool> bmh;
            public static Func<Card, bool> bmi;
            public static Func<Card, bool> bmj;
            public static Func<Card, bool> bmk;
            public static Func<Card, Zone> bml;
            public static Func<StoryChapter, string> bmm;
            public static Func<StoryChapter, bool> bmn;
            public static Func<StoryMissions.Mission, string> bmo;
            public static Func<DeckList, bool> bmp;
            public static Func<DeckList, string> bmq;
            public static Func<Button, bool> bmr;
            public static Action bms;
            public static Action bmt;
            public static Action bmu;
            public static Action bmv;
            public static Func<StoryChapter, bool> bmw;
            public static Func<StoryChapter, string> bmx;
            public static Func<StoryStep, bool> bmy;
            public static Func<StoryMissions.Mission, string> bmz;
            public static Predicate<StoryStep> bna;
            public static Func<CardDef, int> bnb;
            public static Func<float, float> bnc;
            public static Func<float, bool> bnd;
            public static Func<CardDef, int> bne;
            public static Func<CardDef, int> bnf;
            public static Func<double, string> bng;
            public static Func<double, string> bnh;
            public static Func<AudioSource, bool> bni;
            public static Func<AudioSource, bool> bnj;
            public static Func<AudioSource, bool> bnk;
            public static Func<CardDef, int> bnl;
            public static Func<CardDef, bool> bnm;
            public static Func<CardDef, bool> bnn;
            public static Func<CardDef, bool> bno;
            public static Func<CardDef, int> bnp;
            public static Func<float, float> bnq;
            public static Func<float, bool> bnr;
            public static Func<float, bool> bns;
            public static Func<float, bool> bnt;
            public static Func<float, string> bnu;
            public static Func<(string, float), string> bnv;
            public static Func<(string, float), float> bnw;
            public static Func<(string, float), bool> bnx;
            /// <summary>
            /// The group key is a string, and each element of the group is a (string, float) tuple.
            /// </summary>
            public static Func<IGrouping<string, (string, float)>, string> bny;
            /// <summary>
            /// These Func&lt;object&gt; fields take no argument and return an untyped object, so a
            /// caller must cast the result.
            /// </summary>
            public static Func<object> bnz;
            public static Func<object> boa;
            public static Func<object> bob;
            public static Func<object> boc;
            public static Func<object> bod;
            public static Func<object> boe;
            public static Func<object> bof;
            public static Func<StoryStep, bool> bog;
            public static Func<StoryChapter, bool> boh;
            public static Func<StoryStep, bool> boi;
            public static Func<CardDef, bool> boj;
            public static Func<CardDef, int> bok;
            public static Func<CardDef, int> bol;
            public static Func<CardDef, bool> bom;
            public static Func<CardDef, int> bon;
            public static Func<CardDef, bool> boo;
            public static Func<CardDef, int> bop;
            public static Func<Card, bool> boq;
            public static Func<Card, bool> bor;
            public static Func<Card, bool> bos;
            public static Func<Card, bool> bou;
            public static Func<Text, bool> bov;
            public static Func<Text, string> bow;
            public static Func<Button, bool> boy;
            public static Func<float, float> boz;
            public static Func<Button, bool> bpa;
            public static Func<ScrollRect, int> bpb;
            public static Func<float, string> bpc;
            public static Func<Card, bool> bpd;
            public static Func<Card, bool> bpe;
            public static Func<Button, bool> bpf;
            /// <summary>
            /// In this two-argument Func, the int is the element's position, as in the indexed
            /// overload of LINQ Where.
            /// </summary>
            public static Func<StoryChapter, int, bool> bpg;
            public static Func<DeckList, bool> bph;
            public static Func<CardDef, bool> bpi;
            public static Func<string, bool> bpj;
            public static Func<Button, float> bpk;
            public static Func<Text, bool> bpl;
            public static Func<Button, bool> bpm;
            public static Func<CardDef, bool> bpn;
            public static Func<CardDef, int> bpo;
            public static Func<CardDef, int> bpp;
            public static Func<CardDef, int> bpq;
            public static Func<Text, bool> bpr;
            public static Func<Button, bool> bps;
            public static Func<Text, bool> bpt;
            public static Func<Card, bool> bpu;
            public static Func<Button, bool> bpv;
            public static Predicate<StoryChapter> bpw;
            public static Func<StoryChapter, bool> bpx;
            public static Func<string, bool> bpy;
            public static Func<string, bool> bpz;
            public static Func<StoryChapter, bool> bqa;
            public static Func<StoryChapter, bool> bqb;
            public static Func<StoryStep, bool> bqc;
            public static Func<StoryStep, bool> bqd;
            public static Func<CardDef, bool> bqe;
            public static Func<Text, bool> bqf;
            public static Func<Button, bool> bqg;
            public static Func<CardDef, bool> bqh;
            public static Func<Text, bool> bqi;
            public static Func<RectTransform, bool> bqj;
            public static Func<Card, bool> bqk;
            public static Func<Civ, Texture2D> bql;
            public static Func<string, string> bqm;
            public static Func<DeckList, bool> bqn;
            public static Func<Button, bool> bqo;
            public static Func<CardDef, int> bqp;
            public static Func<CardDef, int> bqq;
            public static Func<int, bool> bqr;
            public static Func<string, bool> bqs;
            public static Func<CardDef, bool> bqt;
            public static Func<CardDef, int> bqu;
            public static Func<CardDef, int> bqv;
            public static Func<CardDef, int> bqw;
            public static Func<CardDef, int> bqx;
            public static Func<string, bool> bqy;
            public static Func<string, bool> bqz;
            public static Func<CardDef, bool> bra;
            public static Func<string, bool> brb;
            public static Func<CardDef, bool> brc;
            public static Func<StoryChapter, bool> brd;
            public static Predicate<StoryStep> bre;
            public static Func<HandCard, bool> brf;
            public static Func<HandCard, bool> brg;
            public static Func<HandCard, bool> brh;
            /// <summary>
            /// bri and brj take a (float, float) value tuple. brp, further on, takes two separate
            /// floats.
            /// </summary>
            public static Func<(float, float), float> bri;
            public static Func<(float, float), bool> brj;
            public static Func<float, bool> brk;
            public static Func<HandCard, bool> brl;
            public static Func<HandCard, bool> brm;
            public static Func<HandCard, float> brn;
            public static Func<float, float> bro;
            public static Func<float, float, float> brp;
            public static Func<float, bool> brq;
            public static Func<StoryChapter, bool> brr;
            public static Func<Button, bool> brs;
            public static Func<Button, bool> bru;
            public static Func<Text, bool> brv;
            public static Func<StoryChapter, bool> brw;
            public static Func<StoryChapter, bool> brx;
            public static Predicate<StoryStep> bry;
            public static Func<(string, string), string> brz;
            public static Func<string, bool> bsa;
            public static Func<int, string> bsb;
            public static Func<string, bool> bsc;
            public static Predicate<StoryStep> bsd;
            public static Func<string, bool> bse;
            public static Predicate<StoryStep> bsf;
            public static Predicate<StoryStep> bsg;
            public static Func<StoryChapter, bool> bsh;
            public static Predicate<StoryStep> bsi;
            public static Func<string, string> bsj;
            public static Func<string, bool> bsk;
            public static Func<string, bool> bsl;
            public static Func<Button, bool> bsm;
            public static Action bsn;
            public static Action bso;
            public static Func<Button, bool> bsp;
            public static Func<StoryChapter, bool> bsq;
            public static Func<Button, bool> bsr;
            public static Func<Graphic, bool> bss;
            public static Func<CardDef, bool> bst;
            public static Func<TutStep, bool> bsu;
            public static Predicate<TutStep> bsv;
            public static Action<CardDef> bsx;
            public static Action<CardDef> bsy;
            public static Action<CardDef> bsz;
            public static Action<CardDef> bta;
            public static Action<CardDef> btb;
            public static Action<CardDef> btc;
            public static Action<CardDef> btd;
            public static Action<CardDef> bte;
            public static Action<CardDef> btf;
            public static Action<CardDef> btg;
            public static Action<CardDef> bth;
            public static Action<CardDef> bti;
            public static Action<CardDef> btj;
            public static Action<CardDef> btk;
            public static Action<CardDef> btl;
            public static Action<CardDef> btm;
            public static Action<CardDef> btn;
            public static Action<CardDef> bto;
            public static Action<CardDef> btp;
            public static Action<CardDef> btq;
            public static Action<CardDef> btr;
            public static Action<CardDef> bts;
            public static Action<CardDef> btt;
            public static Action<CardDef> btu;
            public static Action<CardDef> btv;
            public static Action<CardDef> btw;
            public static Action<CardDef> btx;
            public static Func<string, bool> bty;
            public static Func<StoryChapter, bool> btz;
            public static Predicate<StoryStep> bua;
            public static Predicate<StoryStep> bub;
            public static Func<Player, bool> buc;
            public static Func<Card, int> bud;
            public static Func<Player, string> bue;
            public static Predicate<StoryStep> bug;
            public static Predicate<StoryStep> buh;
            public static Func<StoryChapter, bool> bui;
            public static Func<StoryChapter, bool> buj;
            public static Func<string, string> buk;
            public static Func<DeckList, bool> bul;
            public static Predicate<StoryStep> bum;

            /// <summary>
            /// The bool is returned unchanged. Used as a filter over a bool sequence, this keeps
            /// only the true values.
            /// </summary>
            internal bool IsTrue(bool x) { return x; }
            /// <summary>
            /// The string == here is an exact, case-sensitive comparison, so "Duel" does not match,
            /// and a null Type gives false. A null step throws.
            /// </summary>
            internal bool IsDuelStep(StoryStep x) { return x.Type == "duel"; }
            /// <summary>
            /// Returns its argument unchanged. IntIdentityB does the same.
            /// </summary>
            internal int IntIdentityA(int x) { return x; }
            /// <summary>
            /// Only the group's Key, a card id, is looked up. The number of elements is ignored, so
            /// a group keyed 5 that holds three copies still gives the Cost of card 5 once.
            /// </summary>
            internal int CostOfCardIdGroup(IGrouping<int,int> gp) { return CardDB.Get(gp.Key).Cost; }

            /// <summary>
            /// Avatars.OfDeck is called twice. If the first call returns null, the &amp;&amp; stops
            /// there, so FreeDuelOpen is never given null.
            /// </summary>
            internal bool IsDeckOwnerFreeDuelOpen(DeckList d) { return Avatars.OfDeck(d) != null && FreeDuelOpen(Avatars.OfDeck(d)); }
            internal string DeckOwnerOf(DeckList d) { return Avatars.OfDeck(d); }
            /// <summary>
            /// Reads c.Def.Id directly, so a card whose Def is null throws.
            /// </summary>
            internal int DefIdOfCard(Card c) { return c.Def.Id; }
            /// <summary>
            /// Negates Edition.PlayerCanUse. IsUnusableByPlayerB has the same body.
            /// </summary>
            internal bool IsUnusableByPlayerA(CardDef d) { return !Edition.PlayerCanUse(d); }
            /// <summary>
            /// Returns the pack name unchanged. PackName does the same.
            /// </summary>
            internal string PackNameForShopTest(PackDef p) { return p.Name; }
            /// <summary>
            /// Requires an owned count strictly above zero. IsOwnedB repeats the same test.
            /// </summary>
            internal bool IsOwnedA(CardDef d) { return Collection.Owned(d) > 0; }
            /// <summary>
            /// An id with no entry in CardDB.All fails TryGetValue and does not count as unusable.
            /// Only known ids whose definition fails PlayerCanUse make this true. An empty deck
            /// gives false.
            /// </summary>
            internal bool HasUnusableCard(DeckList dk) { return dk.Cards.Any(i => CardDB.All.TryGetValue(i, out var cx) && !Edition.PlayerCanUse(cx)); }
            internal string NameOfDeck(DeckList dk) { return dk.Name; }
            /// <summary>
            /// This builds a one-line text string. For example, deck "A" with owner "001" and an
            /// open duel prints "A owner=001 open=True", because an interpolated bool prints as
            /// True or False.
            /// </summary>
            internal string DescribeDeckOwnerAndOpen(DeckList d) { return $"{d.Name} owner={Avatars.OfDeck(d)} open={FreeDuelOpen(Avatars.OfDeck(d))}"; }
            /// <summary>
            /// All three conditions must hold. Custom is checked first, so cards without it stop
            /// there. IsCustomLightCreatureB has the same body.
            /// </summary>
            internal bool IsCustomLightCreatureA(CardDef d) { return d.Custom != null && d.IsCreature && d.Civ == Civ.Light; }
            internal int CardIdA(CardDef d) { return d.Id; }
            /// <summary>
            /// This is an exact, case-sensitive comparison, so "ssr" or "SSR " does not match.
            /// </summary>
            internal bool IsRaritySsr(CardDef d) { return d.Rarity == "SSR"; }
            /// <summary>
            /// IsRarityBrA, IsRarityBrB and IsRarityBrC all have the same exact "BR" test.
            /// </summary>
            internal bool IsRarityBrA(CardDef d) { return d.Rarity == "BR"; }
            internal bool IsRarityBrB(CardDef d) { return d.Rarity == "BR"; }
            internal bool IsRarityBrC(CardDef d) { return d.Rarity == "BR"; }
            /// <summary>
            /// Unlike IsCustomLightCreatureA, this compares Type directly against Creature instead of using
            /// IsCreature. Cards without Custom data are excluded.
            /// </summary>
            internal bool IsCustomCreatureByType(CardDef d) { return d.Custom != null && d.Type == CardType.Creature; }
            internal int CardIdB(CardDef d) { return d.Id; }
            /// <summary>
            /// Like IsCustomCreatureByType, this compares Type directly, and cards without Custom
            /// data are excluded.
            /// </summary>
            internal bool IsCustomSpell(CardDef d) { return d.Custom != null && d.Type == CardType.Spell; }
            internal int CardIdC(CardDef d) { return d.Id; }
            internal bool IsCustomLightCreatureB(CardDef d) { return d.Custom != null && d.IsCreature && d.Civ == Civ.Light; }
            internal int CardIdD(CardDef d) { return d.Id; }
            /// <summary>
            /// Tells cards that have Custom data from those that don't. Many filters here start
            /// with this same null test.
            /// </summary>
            internal bool HasCustomData(CardDef d) { return d.Custom != null; }
            internal int CardIdE(CardDef d) { return d.Id; }
            /// <summary>
            /// IsCreatureType, IsSpellType and IsEvolutionType don't check Custom, so they apply to
            /// every card, custom or not.
            /// </summary>
            internal bool IsCreatureType(CardDef d) { return d.Type == CardType.Creature; }
            internal bool IsSpellType(CardDef d) { return d.Type == CardType.Spell; }
            internal bool IsEvolutionType(CardDef d) { return d.Type == CardType.Evolution; }
            /// <summary>
            /// Requires Custom data and the IsMulti flag.
            /// </summary>
            internal bool IsCustomMulti(CardDef d) { return d.Custom != null && d.IsMulti; }
            internal int CardIdF(CardDef d) { return d.Id; }
            /// <summary>
            /// Has the same Custom guard as IsCustomMulti, combined with IsCreature.
            /// </summary>
            internal bool IsCustomCreature(CardDef d) { return d.Custom != null && d.IsCreature; }
            internal int CardIdG(CardDef d) { return d.Id; }
            internal int CardIdH(CardDef d) { return d.Id; }
            /// <summary>
            /// Adding an int to a string concatenates them. Id 123 with a LookRarity of "SR" gives
            /// "123:SR".
            /// </summary>
            internal string IdAndLookRarity(CardDef d) { return d.Id + ":" + CustomCards.LookRarity(d); }
            internal int IntIdentityB(int dlX) { return dlX; }
            /// <summary>
            /// Has the Action signature and does nothing when it is invoked.
            /// </summary>
            internal void DoNothing() { }
            /// <summary>
            /// PowerAttacker must be strictly above zero, so 0 or a negative value fails. A
            /// non-creature fails even when its PowerAttacker is positive.
            /// </summary>
            internal bool IsPowerAttackerCreature(CardDef x) => x.IsCreature && x.PowerAttacker > 0;
            internal int CardIdI(CardDef x) => x.Id;
            /// <summary>
            /// True when CardArt.IllustPath returns a non-null path for the card's Id.
            /// </summary>
            internal bool HasIllustPath(CardDef d) { return CardArt.IllustPath(d.Id) != null; }
            /// <summary>
            /// Both parts must hold. A card that has a card image is excluded even when it also has
            /// an illustration path.
            /// </summary>
            internal bool HasIllustWithoutCardImage(CardDef d) { return !CardArt.HasCardImage(d.Id) && CardArt.IllustPath(d.Id) != null; }
            /// <summary>
            /// FoilMode must be exactly 3. The &amp;&amp; stops early, so CardArt.EraseMask is
            /// called only for cards in foil mode 3.
            /// </summary>
            internal bool IsFoilMode3WithoutEraseMask(CardDef d) { return Assets3D.FoilMode(d) == 3 && CardArt.EraseMask(d.Id, false) == null; }
            internal string NameOfCard(CardDef x) => x.Name;
            /// <summary>
            /// Unity's GetComponentsInChildren includes the button's own object and, by default,
            /// skips inactive children. The button matches when any of these labels contains the
            /// fixed literal.
            /// </summary>
            internal bool IsContinueButton(Button b) { return b.GetComponentsInChildren<Text>().Any(t => t.text.Contains("つづきから")); }
            /// <summary>
            /// A null Custom makes Series default to 1, which gives false. Series 2 with rarity
            /// "SR" gives true. Series 2 with rarity "PR" gives false.
            /// </summary>
            internal bool IsSecondSeriesNonPr(CardDef d) => (d.Custom?.Series ?? 1) == 2 && d.Rarity != "PR";
            internal string PackName(PackDef p) => p.Name;
            internal bool IsUnusableByPlayerB(CardDef d) => !Edition.PlayerCanUse(d);
            /// <summary>
            /// Returns the chapter's Steps as they are, with no copy or filter.
            /// </summary>
            internal IEnumerable<StoryStep> StepsOfChapter(StoryChapter c) => c.Steps;
            /// <summary>
            /// Both checks are needed: the type must be exactly "card" and Value must parse as an
            /// int. This is the guard that lets CardDefOfStep call int.Parse without throwing.
            /// </summary>
            internal bool IsCardIdStep(StoryStep s) => s.Type == "card" && int.TryParse(s.Value, out _);
            /// <summary>
            /// Returns null when the parsed id has no entry in CardDB.All, so results need a null
            /// filter such as IsNonNullCardDef. int.Parse throws on a non-numeric Value, so call this only on
            /// steps that already passed IsCardIdStep.
            /// </summary>
            internal CardDef CardDefOfStep(StoryStep s) => CardDB.All.TryGetValue(int.Parse(s.Value), out var dd) ? dd : null;
            /// <summary>
            /// This is the last filter after IsCardIdStep and CardDefOfStep. A step whose Value is
            /// "42" passes the parse test, and if CardDB.All has no id 42 it maps to null, which
            /// this filter then drops.
            /// </summary>
            internal bool IsNonNullCardDef(CardDef d) => d != null;
            /// <summary>
            /// A usable card adds an empty suffix, so its Name is returned unchanged. An unusable
            /// card gets the fixed note appended.
            /// </summary>
            internal string NameWithUnobtainableNote(CardDef d) => d.Name + (Edition.PlayerCanUse(d) ? "" : "（第2弾：もらえない）");
            /// <summary>
            /// An unknown id fails TryGetValue and gives false. For known ids, this is the same
            /// test that HasUnusableCard applies to each id in a deck.
            /// </summary>
            internal bool IsKnownUnusableId(int id) => CardDB.All.TryGetValue(id, out var d) && !Edition.PlayerCanUse(d);
            /// <summary>
            /// Has the same body as IsOwnedA.
            /// </summary>
            internal bool IsOwnedB(CardDef d) => Collection.Owned(d) > 0;
            /// <summary>
            /// A deck of exactly 30 cards passes, and one of 29 fails.
            /// </summary>
            internal bool HasAtLeast30Cards(DeckList d) => d.Cards.Count >= 30;
            internal int DeckCardCount(DeckList d) => d.Cards.Count;
            /// <summary>
            /// This is a plain string inequality against "002". Null, and any other id, give true.
            /// </summary>
            internal bool IsNotMarisaId(string a) => a != "002";
            internal string IdOfChapter(StoryChapter c) => c.Id;
            /// <summary>
            /// StartsWith is case-sensitive here, so "EX1" does not count as an ex id. A null id
            /// throws.
            /// </summary>
            internal bool IsNotExChapterId(string id) => !id.StartsWith("ex");
            /// <summary>
            /// An OpenIdx of 0 counts as open, and only negative values are excluded.
            /// </summary>
            internal bool HasOpenIndex(CardObj x) => x.OpenIdx >= 0;
            /// <summary>
            /// Compares Def.Type, not IsCreature. HasCreatureDefB has the same body, and a card
            /// whose Def is null throws in either one.
            /// </summary>
            internal bool HasCreatureDefA(Card c) => c.Def.Type == CardType.Creature;
            internal bool HasCreatureDefB(Card c) => c.Def.Type == CardType.Creature;

            /// <summary>
            /// Each call adds a new AutoAbility to the list, so calling twice adds the ability
            /// twice. Custom and its Autos list must be non-null.
            /// </summary>
            internal void AddFreezeOnEnter(CardDef d) => d.Custom.Autos.Add(new AutoAbility { Who = "self", Event = "enter", Effect = "freeze", X = 1 });
            /// <summary>
            /// X is not set, so it keeps its default value, unlike the freeze ability, which sets X
            /// = 1.
            /// </summary>
            internal void AddUntapOnEnter(CardDef d) => d.Custom.Autos.Add(new AutoAbility { Who = "self", Event = "enter", Effect = "untap" });
            /// <summary>
            /// Adds a static blocker ability to the card itself. As with the Autos helpers,
            /// Custom.Statics must exist, and repeated calls add duplicates.
            /// </summary>
            internal void AddSelfBlockerStatic(CardDef d) => d.Custom.Statics.Add(new StaticAbility { Self = true, Effect = "blocker" });
            /// <summary>
            /// Returns Item1 of the pair. SecondOfPair returns Item2.
            /// </summary>
            internal string FirstOfPair((string, string) n) => n.Item1;
            internal string SecondOfPair((string, string) n) => n.Item2;
            /// <summary>
            /// The literal has embedded \n line breaks, so a line matches only when it holds the
            /// whole multi-line block with the same breaks and characters.
            /// </summary>
            internal bool IsMaskEffectText(string l) => l.Contains("ランダムにお面が変わり、そのお面によって以下の効果を得る。\n・翁：「速攻」\n・般若：「パワーアタッカー＋6000」\n・姥：「死への誘い」\n・火男：「防御結界」");
            /// <summary>
            /// The two substrings are tested on their own, so their order in the line and the
            /// distance between them don't matter.
            /// </summary>
            internal bool IsMaskChangedLog(string l) => l.Contains("のお面が") && l.Contains("に変わった");
            /// <summary>
            /// The Id must be below 99000, so 99000 itself fails. Text must be non-null, and any
            /// line not starting with "&lt;i&gt;" that contains the literal "（" makes this true.
            /// </summary>
            internal bool HasParenthesizedRuleText(CardDef d) => d.Custom != null && d.Id < 99000 && d.Text.Any(l => !l.StartsWith("<i>") && l.Contains("（"));
            /// <summary>
            /// Lines starting with the "&lt;i&gt;" tag are excluded. This is the same test HasParenthesizedRuleText
            /// applies inside its Any.
            /// </summary>
            internal bool IsNotItalicLine(string l) => !l.StartsWith("<i>");
            /// <summary>
            /// Sets Self to false and both MyAll and OppAll to true, so this static has a wider
            /// scope than the self-only version.
            /// </summary>
            internal void AddPowerUpDoubleAll(CardDef d) => d.Custom.Statics.Add(new StaticAbility { Self = false, MyAll = true, OppAll = true, Effect = "powerUpDouble" });
            /// <summary>
            /// This is the self-only counterpart of AddPowerUpDoubleAll. Requires d.Custom.Statics to be non-null.
            /// </summary>
            internal void AddPowerUpDoubleSelf(CardDef d) => d.Custom.Statics.Add(new StaticAbility { Self = true, Effect = "powerUpDouble" });
            /// <summary>
            /// Only MyAll is set, so OppAll keeps its default. N carries the 1000.
            /// </summary>
            internal void AddOwnSidePower1000(CardDef d) => d.Custom.Statics.Add(new StaticAbility { Self = false, MyAll = true, Effect = "power", N = 1000 });
            /// <summary>
            /// Has the Action&lt;CardDef&gt; shape but leaves the card unchanged. EmptyCardPatchA
            /// and B are the same.
            /// </summary>
            internal void EmptyPatchForTestCreature(CardDef d) { }
            /// <summary>
            /// This prefix does not match the lines IsPowerUpDoubleSelfLine looks for, because those begin with a
            /// different leading phrase. The two checks never pick up the same line.
            /// </summary>
            internal bool IsPowerUpDoubleAllLine(string l) => l.StartsWith("カード効果によるパワー上昇の効果は２倍になる。");
            /// <summary>
            /// This is a prefix test, so text after the sentence is allowed, unlike the
            /// exact-equality line tests below.
            /// </summary>
            internal bool IsPowerUpDoubleSelfLine(string l) => l.StartsWith("このブレイカーの、カード効果によるパワー上昇の効果は２倍になる。");
            /// <summary>
            /// The whole line must equal the sentence, so a trailing space or an extra clause makes
            /// it fail.
            /// </summary>
            internal bool IsManaToShieldLine(string l) => l == "自分の霊力ゾーンのカードを1枚選び、シールドにする。";
            /// <summary>
            /// This is exact equality, like IsManaToShieldLine. The whole line must be this sentence and nothing
            /// else.
            /// </summary>
            internal bool IsHandToShieldLine(string l) => l == "自分の手札を1枚、シールドにする。";
            /// <summary>
            /// Key and Group must both match exactly. A manaToShield effect in any other group does
            /// not match.
            /// </summary>
            internal bool IsGreenManaToShieldEffect(AutoEffectInfo e) => e.Key == "manaToShield" && e.Group == "緑";
            /// <summary>
            /// This pairs a different key and group than IsGreenManaToShieldEffect. Each of the two only matches its own
            /// combination.
            /// </summary>
            internal bool IsBlueHandToShieldEffect(AutoEffectInfo e) => e.Key == "handToShield" && e.Group == "青";
            /// <summary>
            /// Has an empty body and leaves the card as it is.
            /// </summary>
            internal void EmptyCardPatchA(CardDef d) { }
            internal void EmptyCardPatchB(CardDef d) { }
            /// <summary>
            /// Adds a draw-one ability that triggers on enter and is gated by a "mineHas"
            /// condition.
            /// </summary>
            internal void AddEnterDrawIfReimu(CardDef d)
            {
                // A new Sel is built on each call, so abilities added by separate calls don't
                // share a selector object. Custom.Autos must be non-null.
                d.Custom.Autos.Add(new AutoAbility
                {
                    Who = "self", Event = "enter", Effect = "draw", X = 1,
                    Cond = "mineHas", CondSel = new Sel { Mode = "all", Owner = "me", NameHas = "霊夢" }
                });
            }
        }
    }
}
