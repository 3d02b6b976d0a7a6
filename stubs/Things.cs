// Stand-in for the game: things, pawns, the map and its components, factions and spawning.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;

namespace Verse
{
    public enum DestroyMode { Vanish, KillFinalize }

    public interface IExposable { void ExposeData(); }

    public class Thing : IExposable
    {
        internal static int nextID = 1;

        public ThingDef def;
        public int thingIDNumber = nextID++;
        private IntVec3 position = IntVec3.Invalid;
        private Map map;
        private bool destroyed;

        public IntVec3 Position { get => position; set => position = value; }
        public Map Map => map;
        public bool Spawned => map != null;
        public bool Destroyed => destroyed;
        public virtual string LabelShortCap => def?.label ?? def?.defName;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;
        public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }
        public virtual void Tick() { }
        public override string ToString() => LabelShortCap;

        internal void SpawnOn(Map map, IntVec3 cell)
        {
            this.map = map;
            position = cell;
            map.listerThings.AllThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (map == null)
                throw new InvalidOperationException("DeSpawn of unspawned " + this);
            map.listerThings.AllThings.Remove(this);
            map = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned)
                DeSpawn(mode);
            destroyed = true;
        }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref position, "pos", IntVec3.Invalid);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                nextID = Math.Max(nextID, thingIDNumber + 1);
        }
    }

    public class ThingComp
    {
        public ThingWithComps parent;
    }

    public class ThingWithComps : Thing
    {
        private readonly List<ThingComp> comps = new List<ThingComp>();
        public List<ThingComp> AllComps => comps;
    }

    public class Corpse : ThingWithComps
    {
        public Pawn InnerPawn;
    }

    public class Pawn : ThingWithComps
    {
        public string Name;
        public PawnKindDef kindDef;
        private Faction faction;
        public GuestStatus? guestStatus;
        private bool dead;
        public Corpse Corpse;
        public Pawn_AgeTracker ageTracker = new Pawn_AgeTracker();
        public Pawn_HealthTracker health;
        public Pawn_MindState mindState;

        public Pawn()
        {
            health = new Pawn_HealthTracker(this);
            mindState = new Pawn_MindState(this);
        }

        public Faction Faction => faction;
        public void SetFaction(Faction newFaction) => faction = newFaction;
        public RaceProperties RaceProps => def?.race;
        public override string LabelShortCap => Name ?? base.LabelShortCap;
        public bool Dead => dead;
        public bool Downed => health.Downed;
        public MentalState MentalState => mindState.mentalStateHandler.CurState;
        public bool IsSlaveOfColony => guestStatus == GuestStatus.Slave;
        public bool IsPrisonerOfColony => guestStatus == GuestStatus.Prisoner;

        // Hediffs with a Disappears comp count down and go when it runs out.
        public override void Tick()
        {
            foreach (Hediff hediff in health.hediffSet.hediffs.ToList())
            {
                hediff.Tick();
                if (hediff.ShouldRemove)
                    health.RemoveHediff(hediff);
            }
        }

        // A kill leaves a corpse where the pawn stood; the pawn itself is dead, not destroyed.
        public void Kill()
        {
            dead = true;
            if (!Spawned)
                return;
            Map map = Map;
            IntVec3 cell = Position;
            DeSpawn();
            Corpse = new Corpse { def = new ThingDef { defName = "Corpse_" + def.defName }, InnerPawn = this };
            GenSpawn.Spawn(Corpse, cell, map);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref Name, "name");
            Scribe_Defs.Look(ref kindDef, "kindDef");
            FactionDef factionDef = faction?.def;
            Scribe_Defs.Look(ref factionDef, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                faction = Find.FactionManager.AllFactionsListForReading.FirstOrDefault(f => f.def == factionDef);
            long ageTicks = ageTracker.AgeBiologicalTicks;
            Scribe_Values.Look(ref ageTicks, "age");
            ageTracker.AgeBiologicalTicks = ageTicks;
            Scribe_Values.Look(ref guestStatus, "guestStatus");
            MentalStateDef state = MentalState?.def;
            Scribe_Defs.Look(ref state, "mentalState");
            if (Scribe.mode == LoadSaveMode.LoadingVars && state != null)
                mindState.mentalStateHandler.TryStartMentalState(state);
            Scribe_Collections.Look(ref health.hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
                health.hediffSet.hediffs.ForEach(h => h.pawn = this);
        }
    }

    public class Pawn_AgeTracker
    {
        public long AgeBiologicalTicks;
        public int AgeBiologicalYears => (int)(AgeBiologicalTicks / 3600000L);
    }

    public class Pawn_MindState
    {
        public MentalStateHandler mentalStateHandler;
        public Pawn_MindState(Pawn pawn) { mentalStateHandler = new MentalStateHandler(pawn); }
    }

    public static class PawnGenerator
    {
        private static readonly string[] names = { "Ada", "Bram", "Cleo", "Dov", "Edda", "Finn", "Greta", "Hugo" };

        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            Pawn pawn = (Pawn)Activator.CreateInstance(kindDef.race.thingClass ?? typeof(Pawn));
            pawn.def = kindDef.race;
            pawn.kindDef = kindDef;
            pawn.SetFaction(faction);
            // Humanlike names are drawn from eight fixed first names plus the thing ID. The game
            // generates full names, backstories, traits and gear, none of which this stub sets.
            pawn.Name = pawn.RaceProps.Humanlike ? names[Rand.Range(0, names.Length)] + " " + pawn.thingIDNumber : kindDef.label;
            pawn.ageTracker.AgeBiologicalTicks = kindDef.ageRange.RandomInRange * 3600000L;
            return pawn;
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public bool IsValid => y >= 0;
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 c && Equals(c);
        public override int GetHashCode() => (x * 397) ^ (y * 31) ^ z;
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";

        public static IntVec3 FromString(string s)
        {
            int[] p = s.Trim('(', ')', ' ').Split(',').Select(v => int.Parse(v.Trim())).ToArray();
            return new IntVec3(p[0], p[1], p[2]);
        }
    }

    public class Map
    {
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public ListerThings listerThings = new ListerThings();
        public MapPawns mapPawns;
        public List<MapComponent> components = new List<MapComponent>();

        public Map() { mapPawns = new MapPawns(this); }

        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);
        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();
    }

    public class ListerThings
    {
        public List<Thing> AllThings = new List<Thing>();
    }

    public class MapPawns
    {
        private readonly Map map;
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => map.listerThings.AllThings.OfType<Pawn>().ToList();
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void ExposeData() { }
        public virtual void MapComponentTick() { }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// Only sets map and position and adds the thing to the map's list. There is no check that
        /// the thing is already spawned, so spawning twice lists it twice; the game instead
        /// registers it with all map systems.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map)
        {
            newThing.SpawnOn(map, loc);
            return newThing;
        }
    }

    public static class CellFinder
    {
        /// <summary>
        /// The cell is only clamped to the map bounds, with y always 0. The game's finder also
        /// requires a standable cell reachable from the root, which this stub ignores.
        /// </summary>
        public static IntVec3 RandomClosewalkCellNear(IntVec3 root, Map map, int radius)
        {
            int x = Math.Max(0, Math.Min(map.Size.x - 1, root.x + Rand.Range(-radius, radius + 1)));
            int z = Math.Max(0, Math.Min(map.Size.z - 1, root.z + Rand.Range(-radius, radius + 1)));
            return new IntVec3(x, 0, z);
        }
    }

    public struct TargetInfo
    {
        public IntVec3 Cell;
        public Map Map;
        public TargetInfo(IntVec3 cell, Map map) { Cell = cell; Map = map; }
    }

    public class LookTargets
    {
        public Thing thing;
        public LookTargets(Thing thing) { this.thing = thing; }
        public static implicit operator LookTargets(Thing thing) => new LookTargets(thing);
        public override string ToString() => thing == null ? "-" : thing.LabelShortCap + " at " + thing.Position;
    }

    public class Gizmo { }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
    }

    public class Command_Action : Command
    {
        public Action action;
    }
}

namespace RimWorld
{
    public enum GuestStatus { Guest, Prisoner, Slave }

    public class Faction
    {
        public FactionDef def;
        public static Faction OfPlayer => Find.FactionManager.AllFactionsListForReading.First(f => f.def.isPlayer);
        public override string ToString() => def.label;
    }

    public class FactionManager
    {
        private readonly List<Faction> factions;
        public FactionManager() { factions = DefDatabase<FactionDef>.AllDefsListForReading.Select(d => new Faction { def = d }).ToList(); }
        public List<Faction> AllFactionsListForReading => factions;
    }

    public static class FactionUtility
    {
        /// <summary>
        /// Hostility here comes only from a permanentEnemy flag on either side. The game decides it
        /// from the factions' relations and goodwill.
        /// </summary>
        public static bool HostileTo(this Faction fac, Faction other) =>
            fac != null && other != null && fac != other && (fac.def.permanentEnemy || other.def.permanentEnemy);
    }

    public static class HealthUtility
    {
        /// <summary>
        /// This stub only sets the downed flag. The game inflicts real injuries until the pawn
        /// falls.
        /// </summary>
        public static void DamageUntilDowned(Pawn p) => p.health.Downed = true;
    }

    // The dormant monolith offers its activation command; once activated it shows its level.
    public class Monolith : ThingWithComps
    {
        public int level;

        public override IEnumerable<Gizmo> GetGizmos()
        {
            if (level == 0)
                yield return new Command_Action { defaultLabel = "Activate monolith", defaultDesc = "Touch the monolith.", action = () => level = 1 };
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref level, "level");
        }
    }
}
