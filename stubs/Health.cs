// Stand-in for the game: hediffs with their comps, the health tracker and mental states.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public virtual bool ShouldRemove => false;
        public virtual void Tick() { }
        public virtual void PostMake() { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
        }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override bool ShouldRemove => comps.Any(c => c.CompShouldRemove);
        public override void Tick() => comps.ForEach(c => c.CompPostTick());

        public override void PostMake()
        {
            foreach (HediffCompProperties props in def.comps)
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
                comp.CompPostMake();
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // On load the stub runs PostMake, so each comp's CompPostMake runs before its saved
            // fields are read; the game only builds the comps there.
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                PostMake();
            comps.ForEach(c => c.CompExposeData());
        }
    }

    public class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public virtual bool CompShouldRemove => false;
        public virtual void CompPostMake() { }
        public virtual void CompPostTick() { }
        public virtual void CompExposeData() { }
    }

    public class HediffCompProperties_Disappears : HediffCompProperties
    {
        public IntRange disappearsAfterTicks;
        public HediffCompProperties_Disappears() { compClass = typeof(HediffComp_Disappears); }
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;
        public override bool CompShouldRemove => ticksToDisappear <= 0;
        public override void CompPostMake() => ticksToDisappear = ((HediffCompProperties_Disappears)props).disappearsAfterTicks.RandomInRange;
        public override void CompPostTick() => ticksToDisappear--;
        public override void CompExposeData() => Scribe_Values.Look(ref ticksToDisappear, "ticksToDisappear");
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass);
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public Hediff GetFirstHediffOfDef(HediffDef def, bool mustBeVisible = false) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker
    {
        private readonly Pawn pawn;
        public HediffSet hediffSet = new HediffSet();
        public bool Downed { get; set; }

        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// Unlike the game, this only appends: no merging, no PostAdd and no effect on Downed or
        /// death.
        /// </summary>
        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);
    }
}

namespace Verse.AI
{
    public class MentalStateHandler
    {
        private readonly Pawn pawn;
        public MentalState CurState;

        public MentalStateHandler(Pawn pawn) { this.pawn = pawn; }

        public bool TryStartMentalState(MentalStateDef stateDef)
        {
            // Only a current state, death or being downed blocks a break here; the game's
            // def-specific checks do not run.
            if (CurState != null || pawn.Dead || pawn.Downed)
                return false;
            CurState = new MentalState { def = stateDef, handler = this };
            return true;
        }
    }

    public class MentalState
    {
        public MentalStateDef def;
        internal MentalStateHandler handler;
        public void RecoverFromState() => handler.CurState = null;
    }
}
