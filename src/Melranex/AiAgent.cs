using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Melranex {
/// <summary>Heuristic card-game bot tuned by an <see cref="AiStyle"/>, with optional rollout search.</summary>
public class AiAgent:IAgent{
    private readonly Random rnd;
    private readonly AiStyle st;
    private bool finisherAttacked;
    /// <summary>When set, every charge this bot makes is counted into the static statistics below.</summary>
    public bool Track;
    public static int StatCharges, StatChargedPlayableNow, StatChargedPlanned;
    private bool searchBroken;
    /// <summary>終局フィニッシャの守り状態: まだ攻撃していない（温存中）なら true</summary>
    private bool Guarding=>st.FinisherId!=0&&!finisherAttacked;
    public AiAgent(int seed,AiStyle style=null){rnd=new Random(seed);st=style??AiStyle.Default;}

    public Response Decide(Game g,Request r){
        // This static flag is read by card code and is set from this bot's style on every
        // decision.
        CustomCards.AiNoWaste=st.NoWaste;
        // FullAttack: when the breaks are enough to win, attack with the strongest breaker first
        if (r.Kind==ReqKind.Main&&g.Phase==Phase.Attack&&st.FullAttack>0.5){
            var fa=FullAttackPick(g,r); if (fa!=null) return new Response{Action=fa};
        }
        // Mistake: sometimes pick a random legal-but-suboptimal option (never a suicide)
        if (st.Mistake>0&&rnd.NextDouble()<st.Mistake&&r.Kind==ReqKind.Main&&r.Actions.Count>0){
            // Charges are only picked by mistake when charging is the only kind of action on
            // offer.
            var ms=r.Actions.Where(a=>a.Kind!=ActionKind.Charge||r.Actions.All(x=>x.Kind==ActionKind.Charge)).ToList();
            if (g.Phase==Phase.Attack) ms=ms.Where(a=>!SuicidalAttack(g,r,a)).ToList();
            // About 35% of mistakes are a pass, and a pass is also used when no option is left.
            if (rnd.NextDouble()<0.35||ms.Count==0) return new Response{Action=GameAction.Pass};
            return new Response{Action=ms[rnd.Next(ms.Count)]};
        }
        switch(r.Kind){
        case ReqKind.Main:
            var heur=new Response{Action=g.Phase==Phase.Attack?ChooseAttack(g,r):ChooseMain(g,r)};
            var res=st.Search>0&&!searchBroken&&r.Actions.Count>0?Search(g,r,heur):heur;
            // search would pass instead of the heuristic attack: keep attacking when committed or the opponent has no creatures
            if (g.Phase==Phase.Attack&&res!=heur&&heur.Action!=null&&heur.Action.Kind==ActionKind.Attack
                &&(res.Action==null||res.Action.Kind==ActionKind.Pass)
                &&(st.AttackCommit>0.5||g.Opp(r.Player).Battle.Count==0)) res=heur;
            // a searched charge must not break this turn's planned plays
            if (res!=heur&&res.Action!=null&&res.Action.Kind==ActionKind.Charge&&!ChargeKeepsPlays(g,r.Player,res.Action.Card)) res=heur;
            // a searched attack must not be pointless or wasted into a blocker
            if (res!=heur&&res.Action!=null&&g.Phase==Phase.Attack
                &&(PointlessAttack(g,res.Action)||(!IsLethal(g,r)&&WastedByBlocker(g,res.Action))))
                res=heur;
            // the finisher counts as having attacked only when the final action is its attack;
            // from then on Guarding stays false for the rest of this agent's life
            finisherAttacked|=(res.Action!=null&&res.Action.Kind==ActionKind.Attack&&res.Action.Card!=null
                &&st.FinisherId!=0&&res.Action.Card.Def.Id==st.FinisherId);
            if (Track&&res.Action!=null&&res.Action.Kind==ActionKind.Charge) CountCharge(g,r.Player,res.Action.Card);
            return res;
        case ReqKind.Block:
            var blk=new Response{Picks=ChooseBlock(g,r)};
            // Blocks are searched only at Search above 1, while main actions need only above 0.
            return st.Search>1&&!searchBroken&&r.Candidates.Count>0?Search(g,r,blk):blk;
        case ReqKind.YesNo:
            return new Response{Yes=YesNo(g,r)};
        case ReqKind.Choose:
            return new Response{Picks=Choose(g,r)};
        default: return new Response();
        }
    }

    /// <summary>Info value of a card for decisions.</summary>
    private static double V(Game g,Card c)=>AiValue.Of(g,c);

    private void CountCharge(Game g,Player me,Card c){
        // These counters are static and shared by every instance, so updates are made under one
        // lock.
        lock(typeof(AiAgent)){
            StatCharges++;
            // the charged card was part of the current plan
            if (Plan(g,me,me.UntappedMana,null).Contains(c)) StatChargedPlayableNow++;
            // charging it loses value from the next plan
            if (!ChargeKeepsPlays(g,me,c)) StatChargedPlanned++;
        }
    }

    /// <summary>Best affordable set of playable cards by play value (the ten best candidates are considered).</summary>
    private List<Card> Plan(Game g,Player me,int mana,HashSet<Card> playable=null){
        var opts=new List<(Card c,int cost,double val)>();
        foreach(var h in (playable!=null?playable.ToList():me.Hand.ToList())){
            if (h.Def.Type==CardType.Evolution&&!g.EvoBases(me,h).Any()) continue;
            if (h.Def.IsCreature?g.SummonLocked(h):g.SpellLocked(me,h)) continue;
            double pv=PlayValue(g,me,new GameAction{Kind=ActionKind.Play,Card=h,
                Target=h.Def.Type==CardType.Evolution?BestEvoBase(g,me,h):null});
            if (pv>st.PlayThreshold) opts.Add((h,g.CostOf(me,h),pv));
        }
        // Capping at ten keeps the subset loop at 2^10 steps.
        opts=opts.OrderByDescending(o=>o.val).Take(10).ToList();
        var best=new List<Card>(); double bv=0; int n=opts.Count;
        // Tries every subset of up to ten options, which is at most 1023 subsets. For example,
        // with costs 2, 3, 4 and mana 5, the best of {2}, {3}, {4} and {2,3} wins; {2,4} is over
        // budget.
        for (int m=1;m<(1<<n);m++){
            int cs=0;double v=0;
            for(int i=0;i<n;i++)if((m&(1<<i))!=0){cs+=opts[i].cost;v+=opts[i].val;}
            if (cs>mana) continue;
            if (v>bv){bv=v;best=Enumerable.Range(0,n).Where(i=>(m&(1<<i))!=0).Select(i=>opts[i].c).ToList();}
        }
        return best;
    }

    // ===== Main phase =====
    private GameAction ChooseMain(Game g,Request r){
        var me=r.Player;
        var chg=r.Actions.Where(a=>a.Kind==ActionKind.Charge).ToList();
        if (chg.Count>0&&(me.Mana.Count<st.ChargeUntil||me.Hand.Count>=st.ChargeHand)){
            // PlanCharge: keep the cards the plan wants with one more mana
            Card pick;
            if (st.UsePlan>0.5&&st.PlanCharge>0.5){
                // Charging adds one untapped orb, so the plan is built for one more mana.
                int mc=me.UntappedMana+1;
                var keep=new HashSet<Card>(Plan(g,me,mc,null));
                pick=PickCharge(g,me,keep);
            } else pick=PickCharge(g,me,null);
            // The charge is dropped if it would lower this turn's planned value.
            if (pick!=null&&!ChargeKeepsPlays(g,me,pick)) pick=null;
            if (pick!=null) return chg.First(a=>a.Card==pick);
        }
        if (st.UsePlan>0.5){
            var plan=Plan(g,me,me.UntappedMana,new HashSet<Card>(r.Actions.Where(a=>a.Kind==ActionKind.Play).Select(a=>a.Card)));
            GameAction bestPa=null;double bplan=st.PlayThreshold;
            foreach(var a in r.Actions.Where(a=>a.Kind==ActionKind.Play)){
                // targeted spells and alternative-cost plays are judged outside the plan
                if (!(a.Target is Card&&a.Card.Def.Type==CardType.Spell||a.Target==Game.AltCostMark||plan.Contains(a.Card))) continue;
                double v=PlayValue(g,me,a);
                if (v>bplan){bplan=v;bestPa=a;}
            }
            return bestPa??GameAction.Pass;
        }
        GameAction best=null; double bv=st.PlayThreshold;
        foreach(var a in r.Actions.Where(a=>a.Kind==ActionKind.Play)){
            double v=PlayValue(g,me,a); if (v>bv){bv=v;best=a;}
        }
        return best??GameAction.Pass;
    }

    /// <summary>Charging this card keeps the planned play value: the plan with one more mana and
    /// without this card is worth at least the current plan.</summary>
    private bool ChargeKeepsPlays(Game g,Player me,Card c){
        double Value(List<Card> plan)=>plan.Sum(x=>PlayValue(g,me,new GameAction{Kind=ActionKind.Play,Card=x,
            Target=x.Def.Type==CardType.Evolution?BestEvoBase(g,me,x):null}));
        var pre=Plan(g,me,me.UntappedMana,null);
        double preV=Value(pre);
        var pl=new HashSet<Card>(me.Hand.Where(h=>h!=c)); // this card is reserved for the orb
        // The charged card adds one orb, so the plan gets one more mana but loses this card. The
        // 1e-6 margin absorbs rounding in the summed values.
        return Value(Plan(g,me,me.UntappedMana+1,pl))>=preV-1e-6;
    }

    /// <summary>Custom spell whose only effect is ramping.</summary>
    public static bool IsRampSpell(CardDef d){
        if (d.Type!=CardType.Spell||d.Custom==null||d.Custom.Autos.Count==0) return false;
        return d.Custom.Autos.All(a=>a.Effect=="ramp")&&d.Custom.Abilities.Count==0;
    }
    /// <summary>
    /// Mana in the master zone does not count as an orb.
    /// </summary>
    private static int OrbCount(Player me)=>me.Mana.Count(m=>!m.InMasterZone);
    private bool RampFirst(Player me)=>st.RampFirstOrbs>0&&OrbCount(me)<=st.RampFirstOrbs;

    private double PlayValue(Game g,Player me,GameAction a){
        var c=a.Card;
        // ramp spells: cast early
        if (IsRampSpell(c.Def)&&!(a.Target is Card)){
            if (RampFirst(me)) return 100;
            // Ramping keeps its bonus only below 8 orbs and while more than 5 cards remain in the
            // deck.
            if (st.RampValue>0&&OrbCount(me)<8&&me.Deck.Count>5) return st.RampValue;
        }
        var ctx=new Ctx(g,me,c);
        if (a.Target==Game.AltCostMark)
            // alternative cost: value of the card minus the AI price of that cost
            return (c.Def.IsCreature?V(g,c)+st.CreatureBonus:(c.Script.Ai?.Invoke(ctx)??0))
                -CustomCards.AltCostAi(c.Def.Custom?.AltCosts);
        double v=-g.CostOf(me,c)*st.PlayCost;
        if (c.Def.IsCreature){
            if (c.Def.Type==CardType.Evolution&&a.Target is Card ev0) return EvoValue(g,me,c,ev0)-v;
            return V(g,c)+st.CreatureBonus-v;
        }
        var f=c.Script.Ai;
        if (a.Target is Card t) return (f?.Invoke(ctx)??0)-(g.HasSickness(t)?0.2:st.BombTapLoss)-V(g,t)*0.1;
        return (f?.Invoke(ctx)??0)-v;
    }
    /// <summary>Any auto-use/ability that triggers when this card enters the field.</summary>
    private static bool HasEnterAbility(CardDef d)=>d.Custom!=null&&(d.Custom.Abilities.Any(ab=>ab.Trigger=="enter")||d.Custom.Autos.Any(au=>au.Event=="enter"&&au.Who=="self"));
    /// <summary>Value of evolving card c onto base b. Evolving onto a base of the same character
    /// gains nothing when the evolution has no enter ability and the base could act already.</summary>
    private double EvoValue(Game g,Player me,Card c,Card b){
        bool enterUse=HasEnterAbility(c.Def), sick=g.HasSickness(b);
        bool selfCond=!string.IsNullOrEmpty(c.Def.CharName)&&c.Def.CharName==b.Def.CharName;
        // -100 keeps this play below any threshold.
        if (!enterUse&&!sick&&selfCond) return -100;
        double v=V(g,c)+st.CreatureBonus-V(g,b)*st.EvoBaseLoss;
        // the base could not attack this turn: evolving gives a fresh attacker
        if (!(!b.Tapped&&!sick&&b.Frozen==""&&!b.Script.CantAttack)&&g.Active==me) v+=st.EvoTempo;
        if (!enterUse&&c.Def.Power<=b.Def.Power) v-=st.EvoNoGain;
        if (enterUse&&CustomCards.EnterUseless(g,me,c)) v-=st.EvoUselessEnter;
        // every card stacked under the base is put at risk too
        v-=st.EvoStackLoss*(1+b.Under.Count);
        return v;
    }
    private Card BestEvoBase(Game g,Player me,Card c)
    {
        return g.EvoBases(me,c).OrderByDescending(b=>EvoValue(g,me,c,b)).FirstOrDefault();
    }

    /// <summary>Which hand card to charge as mana.
    /// keep: cards this turn's plan still wants, avoided.</summary>
    private Card PickCharge(Game g,Player me,HashSet<Card> keep=null){
        var have=me.Mana.SelectMany(m=>m.Def.Civs).GroupBy(c=>c).ToDictionary(x=>x.Key,x=>x.Count());
        Card best=null; double bv=double.MinValue;
        foreach(var c in me.Hand){
            // 終局フィニッシャは他カードで払えない時のみ払う
            if (this.st.ProtectId!=0&&c.Def.Id==this.st.ProtectId
                &&me.Hand.Count(h=>h.Def.Id==this.st.ProtectId)==1
                &&me.Hand.Any(h=>h.Def.Id!=this.st.ProtectId)) continue;
            // 守っているフィニッシャは他に払うものがあれば払わない
            if (Guarding&&c.Def.Id==this.st.FinisherId
                &&me.Hand.Any(h=>h.Def.Id!=this.st.FinisherId)) continue;
            // RampFirst: a ramp spell whose civs are already in mana is cast, not charged
            if (RampFirst(me)&&IsRampSpell(c.Def)&&c.Def.Civs.All(cv=>have.ContainsKey(cv))&&me.Hand.Any(h=>!IsRampSpell(h.Def))) continue;
            // A -5 penalty is strong enough that other hand cards are charged first.
            double s=keep!=null&&keep.Contains(c)?-5:0; // plan's cards: avoid
            if (c.Def.Civs.Any(cv=>!have.ContainsKey(cv))) s+=st.ChargeNewCiv; // new civ
            // Cards costing more than mana+3 are treated as far from playable.
            if (c.Def.Cost>me.Mana.Count+3) s+=st.ChargeTooHeavy; // far from playable anyway
            if (me.Hand.Count(h=>h.Def.Id==c.Def.Id)>1) s+=st.ChargeDup; // duplicate
            s-=V(g,c)*st.ChargeKeepValue;
            if (c.Def.Cost <= me.Mana.Count+1 && c.Def.IsCreature) s-=st.ChargeKeepPlayable; // keep near-playable creature
            if (c.Def.Has("食らいボム")) s-=st.ChargeKeepBomb; // bomb: keep when possible
            s+=c.Def.Cost*st.ChargePerCost;
            if (s>bv){bv=s;best=c;}
        }
        return best;
    }

    /// <summary>Attacking a creature this attacker loses to (or only trades down with), without any
    /// attack/battle trigger, win-all, regeneration or death-touch to make up for it.</summary>
    private static bool PointlessAttack(Game g,GameAction a){
        if (!(a.Kind==ActionKind.Attack&&a.Target is Card def&&a.Card!=null)) return false;
        var ac=a.Card;
        if (ac.HasKw("死への誘い")||g.HasStatic(ac,"winAll")||ac.RegenUsed<g.StaticSum(ac,"regen")) return false;
        if (ac.Def.Custom!=null&&ac.Def.Custom.Autos.Any(x=>x.Event=="attack"||x.Event=="battle")) return false;
        int ap=g.Power(ac,true), bp=g.Power(def,false);
        if (g.HasStatic(def,"winAll")) return true; // loses
        // An equal-power fight against a cheaper creature trades down.
        return ap<bp||(ap==bp&&V(g,def)<V(g,ac));   // loses, or trades down
    }

    /// <summary>An opposing creature can block this attacker and win (or trade up) the battle.</summary>
    private static bool WastedByBlocker(Game g,GameAction a){
        if (a.Kind!=ActionKind.Attack||a.Card==null) return false;
        var ac=a.Card;
        if (ac.HasKw("死への誘い")||g.HasStatic(ac,"winAll")||ac.RegenUsed<g.StaticSum(ac,"regen")) return false;
        if (ac.Def.Custom!=null&&ac.Def.Custom.Autos.Any(x=>x.Event=="attack"||x.Event=="battle")) return false;
        int ap=g.Power(ac,true);
        return g.Opp(ac.Owner).Battle.Any(b=>g.CanBlock(b,ac)&&(g.HasStatic(b,"winAll")||g.Power(b,false)>ap
            ||(g.Power(b,false)==ap&&V(g,b)<V(g,ac))));
    }

    private bool SuicidalAttack(Game g,Request r,GameAction a){
        if (a.Kind!=ActionKind.Attack) return false;
        if (PointlessAttack(g,a)||(!IsLethal(g,r)&&WastedByBlocker(g,a))) return true;
        if (a.Target is Card t&&!a.Card.HasKw("死への誘い")&&!g.HasStatic(a.Card,"winAll")
            &&g.Power(a.Card,true)<g.Power(t,false)) return true;
        return false;
    }

    /// <summary>All face attacks together break every shield and hit the player, even if each
    /// untapped blocker stops one of the biggest breakers.</summary>
    public static bool CanWinByFullAttack(Game g,Request r) {
        var opp=g.Opp(r.Player);
        var atks=r.Actions.Where(a=>a.Kind==ActionKind.Attack&&a.Card!=null&&a.Target is Player)
            .Select(a=>a.Card).Distinct().ToList();
        if (atks.Count==0) return false;
        // Blockers frozen by "timestop" are not counted as able to block here.
        var blockers=opp.Battle.Where(b=>!b.Tapped&&b.HasKw("防御結界")&&b.Frozen!="timestop").ToList();
        // Each blocker is assumed to stop the biggest breaker it can reach. Every attacker counts
        // for at least one break.
        var breaks=atks.Where(c=>blockers.Any(b=>g.CanBlock(b,c))).Select(c=>Math.Max(1,g.Breaks(c))).OrderByDescending(b=>b).ToList();
        int direct=atks.Where(c=>!blockers.Any(b=>g.CanBlock(b,c))).Sum(c=>Math.Max(1,g.Breaks(c)));
        // Winning needs one break per shield plus one direct hit. For example, with 2 shields, 1
        // blocker and breaks [3,2,1], the blocker is assumed to stop the 3, so 2+1=3 reaches 3.
        return direct+breaks.Skip(blockers.Count).Sum()>=opp.Shields.Count+1;
    }
    private GameAction FullAttackPick(Game g,Request r) {
        if (st.NoFace||st.NoDirect||!CanWinByFullAttack(g,r)) return null;
        // biggest breaker first, then strongest
        return r.Actions.Where(a=>a.Kind==ActionKind.Attack&&a.Card!=null&&a.Target is Player)
            .OrderByDescending(a=>Math.Max(1,g.Breaks(a.Card))).ThenByDescending(a=>g.Power(a.Card,true)).FirstOrDefault();
    }

    private bool IsLethal(Game g,Request r) {
        var opp=g.Opp(r.Player);
        var blockers=opp.Battle.Where(b=>!b.Tapped&&b.HasKw("防御結界")).ToList();
        var atks=r.Actions.Where(a=>a.Card!=null).Select(a=>a.Card).Distinct().ToList();
        int direct=atks.Count(c=>r.Actions.Any(a=>a.Card==c&&a.Target is Player)&&!blockers.Any(b=>g.CanBlock(b,c)));
        int face=atks.Count(c=>r.Actions.Any(a=>a.Card==c&&a.Target is Player));
        // Here each face attacker counts as one break. For example, 2 shields need 3 unblockable
        // attackers, or face attackers minus blockers of at least 3.
        bool lethal=direct>=opp.Shields.Count+1||face-blockers.Count>=opp.Shields.Count+1;
        if (st.LethalBreaks>0.5&&!lethal)
        {
            var brk=atks.Where(c=>r.Actions.Any(a=>a.Card==c&&a.Target is Player))
                .Select(c=>Math.Max(1,g.Breaks(c))).OrderByDescending(b=>b).ToList();
            int nb=blockers.Count,s=brk.Skip(nb).Sum();
            // Weighted by breaks, this needs more attackers than blockers, and the attackers left
            // after the biggest ones are blocked must cover shields plus one.
            lethal=brk.Count>nb&&s>=opp.Shields.Count+1;
        }
        return lethal;
    }

    // ===== Attack phase =====
    private GameAction ChooseAttack(Game g,Request r){
        var me=r.Player; var opp=g.Opp(me);
        var blockers=opp.Battle.Where(b=>!b.Tapped&&b.HasKw("防御結界")).ToList();
        var atks=r.Actions.Select(a=>a.Card).Distinct().ToList();
        bool lethal=IsLethal(g,r);
        // HoldBack: keep the strongest attackers home when the opponent threatens more breaks than we can absorb
        var heldBack=new HashSet<Card>();
        if (st.HoldBack>0&&!lethal)
        {
            int oppPower=opp.Battle.Where(c=>!g.HasStatic(c,"cantAttack")&&!c.Script.CantAttack).Sum(c=>Math.Max(1,g.Breaks(c)));
            int myDefense=me.Battle.Count(c=>c.HasKw("防御結界"));
            if (oppPower>me.Shields.Count+myDefense)
                foreach (var s in atks.OrderByDescending(c=>g.Power(c,false)).Take((int)st.HoldBack)) heldBack.Add(s);
        }
        // RaceAware: does the opponent kill us back, and do our face attacks finish them
        bool oppRacesBack=false,myRace=false;
        if (st.RaceAware>0.5&&!lethal)
        {
            int oppPower=opp.Battle.Where(c=>!g.HasStatic(c,"cantAttack")&&!c.Script.CantAttack).Sum(c=>Math.Max(1,g.Breaks(c)));
            int myDefense=me.Battle.Count(c=>!c.Tapped&&c.HasKw("防御結界"));
            int myPower=atks.Where(c=>r.Actions.Any(a=>a.Card==c&&a.Target is Player)).Sum(c=>Math.Max(1,g.Breaks(c)));
            oppRacesBack=oppPower>=me.Shields.Count+1+myDefense;
            // With no blockers, one fewer break is needed. For example, 2 shields need 2 breaks
            // instead of 3.
            myRace=myPower>=opp.Shields.Count+1-(blockers.Count>0?0:1);
        }
        // ControlMode: press the face only with a board edge (or when the opponent can't attack)
        bool controlPress=true;
        if (st.ControlMode>0.5&&!lethal)
        {
            double myPow=me.Battle.Sum(c=>(double)g.Power(c,false));
            double oppPow=opp.Battle.Sum(c=>(double)g.Power(c,false));
            controlPress=opp.Battle.Count(c=>!g.HasStatic(c,"cantAttack")&&!c.Script.CantAttack)==0
                ||(me.Battle.Count>=opp.Battle.Count+1&&myPow>=oppPow*1.3)
                ||(opp.Shields.Count<=1&&myPow>=oppPow);
        }
        var oppAttackers=opp.Battle.Where(c=>!g.HasStatic(c,"cantAttack")&&!c.Script.CantAttack).ToList();
        GameAction best=null; double bv=st.AttackThreshold;
        foreach (var a in r.Actions)
        {
            var c=a.Card;
            if (heldBack.Contains(c)) continue;
            // The finisher is exempt from the blocker check.
            if (!lethal&&c.Def.Id!=st.FinisherId&&WastedByBlocker(g,a)) continue;
            if (a.Target is Player&&(st.NoFace||(st.NoDirect&&opp.Shields.Count==0))) continue;
            bool isFinisher=c.Def.Id==st.FinisherId;
            // 守り中は、フィニッシャ以外で顔や勝てない相手を攻撃しない
            if (Guarding&&!isFinisher)
            {
                if (a.Target is Player) continue;
                if (a.Target is Card gt&&g.Power(c,true)<=g.Power(gt,false)&&!c.HasKw("死への誘い")) continue;
            }
            int ap=g.Power(c,true);
            double v;
            if (a.Target is Player)
            {
                // With no shields left, a face hit is scored 1000 so it outranks everything else.
                v=opp.Shields.Count==0?1000:st.FaceBase+g.Breaks(c)*st.FacePerBreak;
                if (lethal) v+=50;
                if (st.ControlMode>0.5&&!lethal&&opp.Shields.Count>0) v+=controlPress?1.6:-st.ControlPenalty;
                var killers=blockers.Where(b=>g.CanBlock(b,c)&&g.Power(b,false)>=ap).ToList();
                if (killers.Count>0&&!lethal) v-=V(g,c)*st.FaceIntoBlocker;
                if (c.HasKw("防御結界")&&me.Shields.Count<=st.GuardShields&&!lethal) v-=st.GuardLoss;
                if (opp.Shields.Count>0&&!lethal)
                {
                    int dp=g.Power(c,false);
                    if (st.CrackBack>0&&oppAttackers.Any(h=>g.Power(h,true)>dp&&!killers.Contains(h))) v-=V(g,c)*st.CrackBack;
                    if (oppRacesBack) v-=c.HasKw("防御結界")?3:0.6;
                    if (myRace) v+=0.8;
                }
            }
            else
            {
                var t=(Card)a.Target;
                int tp=g.Power(t,false);
                // A won battle is worth the target plus KillBonus. A tie is a trade of the two
                // values. A lost battle costs the attacker's value.
                v=ap>tp?V(g,t)+st.KillBonus:ap==tp?V(g,t)-V(g,c):-V(g,c);
                if (st.CrackBack>0&&ap>tp)
                {
                    int dp=g.Power(c,false);
                    if (oppAttackers.Any(h=>h!=t&&g.Power(h,true)>dp)) v-=V(g,c)*st.CrackBack*0.5;
                }
                // Death-touch overrides the battle score: the target always dies, and the attacker
                // is lost unless it wins.
                if (c.HasKw("死への誘い")) v=V(g,t)-(ap>tp?0:V(g,c))+0.3;
            }
            if (Guarding&&isFinisher) v+=2;
            if (v>bv){bv=v;best=a;}
        }
        return best??GameAction.Pass;
    }

    // ===== Block =====
    private List<object> ChooseBlock(Game g,Request r){
        var me=r.Player; var att=r.Attacker;
        int ap=g.Power(att,true);
        var cs=r.Candidates.OfType<Card>().ToList();
        // An unblocked hit with no shields left ends the game.
        bool lastHit=r.AttackTarget is Player&&me.Shields.Count==0;
        bool attWins=g.HasStatic(att,"winAll");
        // cheapest blocker that wins the battle
        Card pick=cs.Where(b=>(g.HasStatic(b,"winAll")||g.Power(b,false)>ap&&!attWins)&&!att.HasKw("死への誘い"))
            .OrderBy(b=>V(g,b)).FirstOrDefault();
        // even trade that doesn't lose value
        if (pick==null&&!attWins)
            pick=cs.Where(b=>g.Power(b,false)==ap&&V(g,b)<=V(g,att)).OrderBy(b=>V(g,b)).FirstOrDefault();
        // death-touch blocker worth less than the attacker
        if (pick==null)
            pick=cs.Where(b=>b.HasKw("死への誘い")&&V(g,b)<V(g,att)).OrderBy(b=>V(g,b)).FirstOrDefault();
        if (pick==null&&Guarding&&r.AttackTarget is Player)
            pick=cs.Where(b=>g.Power(b,false)>=ap||b.HasKw("死への誘い")).OrderBy(b=>V(g,b)).FirstOrDefault();
        // chump block when the shields are running out
        if (pick==null&&(lastHit||r.AttackTarget is Player&&me.Shields.Count<=g.Breaks(att)+st.BlockMargin+(Guarding?2:0)))
            pick=cs.OrderBy(b=>V(g,b)).FirstOrDefault();
        // protect a valuable creature with a cheaper one
        if (pick==null&&r.AttackTarget is Card tgt&&V(g,tgt)>st.ChumpValue)
            pick=cs.Where(b=>V(g,b)<V(g,tgt)).OrderBy(b=>V(g,b)).FirstOrDefault();
        // An empty list means no block.
        return pick==null?new List<object>():new List<object>{pick};
    }

    private bool YesNo(Game g,Request r){
        var me=r.Player;
        switch(r.Tag){
        case "mayDraw": case "mayRamp":
            // Drawing or ramping is accepted only while the deck holds more than MayDrawDeck
            // cards.
            return me.Deck.Count>st.MayDrawDeck;
        case "autoCost":
            return true;
        case "subDestroy":
            // Destroy only when the source is worth less than the attack target.
            return r.Source!=null&&r.AttackTarget is Card t&&V(g,r.Source)<V(g,t);
        case "strigger":{
            var s=r.Source;
            // The answer is no only when NoWaste is set and the source is a non-creature whose AI
            // scorer returns 0 or less.
            if (!st.NoWaste||s==null||s.Def.IsCreature||s.Script.Ai==null) return true;
            return s.Script.Ai(new Ctx(g,me,s))>0;
        }
        default: return true;
        }
    }

    private List<object> Choose(Game g,Request r){
        var me=r.Player; var opp=g.Opp(me);
        var cs=r.Candidates.OfType<Card>().ToList(); int max=r.Max,min=r.Min; string tag=r.Tag;
        switch(tag){
        case "bounce":case "destroyOpp": case "targetOpp": case "tapOpp":{
            // opposing targets by threat; own cards only to fill the minimum, weakest first
            var pool=cs.Where(c=>c.Owner!=me).OrderByDescending(c=>(c.InBattle?CustomCards.RemovalPriority(g,me,c):V(g,c))
                    +(c.Def.Type==CardType.Evolution?1:0)
                    +(st.ThreatKill>0&&c.InBattle&&c.Frozen==""&&!c.Script.CantAttack&&!g.HasStatic(c,"cantAttack")?st.ThreatKill*Math.Max(1,g.Breaks(c)):0)).Cast<object>().ToList();
            var ally=cs.Where(c=>c.Owner==me).OrderBy(c=>V(g,c)).Cast<object>().ToList();
            var picks=pool.Take(max).ToList();
            // Own cards are added only to reach the minimum, weakest first.
            if (picks.Count<min) picks.AddRange(ally.Take(min-picks.Count));
            return picks;
        }
        case "destroyOwn": case "sacOwn": case "ownToMana": case "evoBase":
            // At least one card is taken even when the minimum is 0.
            return cs.OrderBy(c=>V(g,c)).Take(Math.Max(min,1)).Cast<object>().ToList(); // sacrifice weakest
        case "buffOwn":
            // Ready attackers get +10, which outranks most value differences.
            return cs.OrderByDescending(c=>(!c.Tapped&&!g.HasSickness(c)?10:0)+V(g,c)).Take(max).Cast<object>().ToList(); // ready attackers first
        case "search": case "graveToHand":
            return cs.OrderByDescending(c=>V(g,c)+(c.Def.Cost<=me.Mana.Count+1?2:0)).Take(Math.Max(min,max)).Cast<object>().ToList();
        case "graveToMana":
            return cs.Take(max).Cast<object>().ToList();
        case "handToMana": case "discardOwn":
            return cs.OrderBy(c=>V(g,c)).Take(max).Cast<object>().ToList(); // discard/orb worst cards first
        case "peekDiscard":
            // Cards the opponent can cast within one more mana get +1.
            return cs.OrderByDescending(c=>V(g,c)+(c.Def.Cost>opp.Mana.Count+1?0:1)).Take(Math.Max(min,max)).Cast<object>().ToList(); // 見た結果、強い順にdiscard
        case "manaToShield": case "handToShield":{
            var cntS=me.Mana.GroupBy(m=>m.Def.Civ).ToDictionary(x=>x.Key,x=>x.Count());
            // Bombs come first. For mana, the most common civ goes next; for hand cards, the
            // lowest value goes next.
            return cs.OrderByDescending(c=>c.Def.Has("食らいボム")?1:0)
                .ThenByDescending(c=>tag=="manaToShield"?(cntS.TryGetValue(c.Def.Civ,out var k)?k:0):-V(g,c))
                .Take(Math.Max(min,1)).Cast<object>().ToList();
        }
        case "ownManaToGrave":{
            // own mana: most common civ first, tapped first
            var cnt=me.Mana.GroupBy(m=>m.Def.Civ).ToDictionary(x=>x.Key,x=>x.Count());
            return cs.OrderByDescending(c=>cnt.TryGetValue(c.Def.Civ,out var k)?k:0).ThenBy(c=>c.Tapped?0:1)
                .Take(min).Cast<object>().ToList();
        }
        case "oppManaToGrave":{
            // opponent mana: rarest civ first, untapped first
            var cnt=opp.Mana.GroupBy(m=>m.Def.Civ).ToDictionary(x=>x.Key,x=>x.Count());
            return cs.OrderBy(c=>cnt.TryGetValue(c.Def.Civ,out var k)?k:0).ThenBy(c=>c.Tapped?1:0)
                .Take(min).Cast<object>().ToList();
        }
        case "breakShield": // random shields
            return cs.OrderBy(_=>rnd.Next()).Take(min).Cast<object>().ToList();
        case "drawCount":
            // With more than 8 cards in the deck, take the last option; otherwise take the second
            // option, or the only one when just one is offered.
            return new List<object>{me.Deck.Count>8?r.Candidates.Last():r.Candidates[Math.Min(1,r.Candidates.Count-1)]};
        case "gigastand":{
            var src=r.Source;
            var best=cs.OrderBy(c=>V(g,c)).FirstOrDefault();
            if (best==null||!(V(g,best)<V(g,src))) return new List<object>();
            return new List<object>{best};
        }
        // Take the minimum, and at least one whenever max allows.
        default: return r.Candidates.Take(Math.Max(min,Math.Min(max,1))).ToList();
        }
    }

    // ===== Search =====
    private double Eval(Game g,Player me){
        // For example, 0 shields give -4, 1 gives 0.7, and 3 give 6.6.
        double Sh(Player p)=>p.Shields.Count*2.2+(p.Shields.Count==0?-4.0:p.Shields.Count==1?-1.5:0);
        // Hand size is capped at 8 and mana at 9, so cards past these counts add nothing.
        double Res(Player p)=>Math.Min(p.Hand.Count,8)*0.55+Math.Min(p.Mana.Count,9)*0.45;
        double Board(Player p)=>p.Battle.Sum(c=>AiValue.Of(g,c)*(c.Tapped?0.85:1));
        var opp=g.Opp(me);
        // A finished game outweighs any board score: a win is +1000, a loss -1000 and a draw 0.
        if (g.Over||g.Winner!=null||g.IsDraw) return g.Winner==me?1000:g.Winner==opp?-1000:0;
        return Sh(me)-Sh(opp)*st.EvalOppShield+(Board(me)-Board(opp))*st.EvalBoard+Res(me)-Res(opp);
    }

    /// <summary>Candidate indices for search: the heuristic choice, pass (-1), then distinct options.</summary>
    private List<int> SearchCands(Game g,Request r,int heur){
        // The heuristic index goes first and pass (-1) second, so truncating to SearchCands keeps
        // both.
        var res=new List<int>{heur};
        void Add(int i){ if (!res.Contains(i)) res.Add(i); }
        string Key(object o){
            // Options with the same def, owner, zone, power and tapped state give the same key and
            // are searched only once.
            if (o is Card c) return c.Def.Id+":"+c.Owner.Index+":"+(int)c.Zone+":"+(c.InBattle?g.Power(c,false)+(c.Tapped?"t":"u"):"");
            if (o is Player p) return "P"+p.Index;
            return "-";
        }
        Add(-1);
        var seen=new HashSet<string>();
        if (heur>=0) seen.Add(r.Kind==ReqKind.Main?r.Actions[heur].Kind.ToString()+Key(r.Actions[heur].Card)+Key(r.Actions[heur].Target):Key(r.Candidates[heur]));
        if (r.Kind==ReqKind.Main){
            // Non-charge actions come first, costlier cards first, so these survive the cut to
            // SearchCands.
            foreach (int idx in Enumerable.Range(0,r.Actions.Count).OrderBy(i=>r.Actions[i].Kind==ActionKind.Charge?1:0).ThenByDescending(i=>r.Actions[i].Card?.Def.Cost??0)){
                var a=r.Actions[idx];
                if (seen.Add(a.Kind.ToString()+Key(a.Card)+Key(a.Target))) Add(idx);
            }
        } else {
            for (int i=0;i<r.Candidates.Count;i++)
                if (seen.Add(Key(r.Candidates[i]))) Add(i);
        }
        return res.Take(st.SearchCands).ToList();
    }

    /// <summary>Rollout search over the candidates; falls back to the heuristic response.</summary>
    private Response Search(Game g,Request r,Response heur){
        bool main=r.Kind==ReqKind.Main;
        int hi=main?(heur.Action==null||heur.Action.Kind==ActionKind.Pass?-1:r.Actions.IndexOf(heur.Action))
            :(heur.Picks==null||heur.Picks.Count==0?-1:r.Candidates.IndexOf(heur.Picks[0]));
        bool heurPass=main?heur.Action==null||heur.Action.Kind==ActionKind.Pass:heur.Picks==null||heur.Picks.Count==0;
        // The heuristic action is not among the offered options, so there is nothing to anchor the
        // search on.
        if (hi<0&&!heurPass) return heur;
        var cands=SearchCands(g,r,hi);
        if (cands.Count<2) return heur;
        var me=r.Player;
        string sig=g.Signature();
        int prefix=g.History.Count;
        var sum=new double[cands.Count]; var cnt=new int[cands.Count];
        var sw=Stopwatch.StartNew();
        int seed=rnd.Next();
        for (int k=0;k<st.SearchRollouts;k++){
            // The time budget is checked only between rounds, so the first full round always runs
            // even if it takes longer than SearchMs.
            if (k>0&&sw.ElapsedMilliseconds>st.SearchMs) break;
            for (int p=0;p<cands.Count;p++){
                // Every candidate in round k shares the same seed, so all candidates are compared
                // under the same shuffles and rollout choices. Rounds differ by a step of 7919.
                int s=seed+k*7919;
                var sim=new SimAgent{Real=g,Prefix=prefix,Me=me.Index,Sig=sig,ShuffleSeed=s,StopTurn=st.SearchTurns,Pick=cands[p],
                    Roll=new IAgent[]{new AiAgent(s+1),new AiAgent(s+2)}};
                var sg=g.MakeSim(sim);
                try { sg.Run(); }
                catch (SimStop) {}
                catch (SimDiverged) { searchBroken=true; return heur; }
                catch (Exception) { continue; }
                sum[p]+=Eval(sg,sg.Players[me.Index]);
                cnt[p]++;
            }
        }
        // Rollout agents set this shared static flag from their own default style inside Decide,
        // so it is restored to this bot's setting before returning.
        CustomCards.AiNoWaste=st.NoWaste;
        // If no rollout finished, bi stays 0, which is the heuristic candidate.
        int bi=0; double bs=double.MinValue;
        for (int i=0;i<cands.Count;i++){
            if (cnt[i]==0) continue;
            // Index 0 is always the heuristic choice, so only it gets the SearchPrior bonus.
            double v=sum[i]/cnt[i]+(i==0?st.SearchPrior:0);
            if (v>bs){bs=v;bi=i;}
        }
        int pick=cands[bi];
        // Returning the same heur instance matters: Decide compares responses by reference, so its
        // fallback checks treat this result as unchanged.
        if (pick==hi) return heur;
        if (main) return new Response{Action=pick>=0?r.Actions[pick]:GameAction.Pass};
        return new Response{Picks=pick<0?new List<object>():new List<object>{r.Candidates[pick]}};
    }
}
}
