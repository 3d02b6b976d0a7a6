// Stand-in for the game: defs, the def database and the DefOf classes, read from XML by StandInHost.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace Verse
{
    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public override string ToString() => defName;
    }

    public class ThingDef : Def
    {
        public Type thingClass;
        public RaceProperties race;
    }

    public class RaceProperties
    {
        public bool humanlike;
        /// <summary>
        /// Set from a plain field here; the game derives Humanlike from the race's intelligence.
        /// </summary>
        public bool Humanlike => humanlike;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
        public IntRange ageRange = new IntRange(20, 20);
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(Hediff);
        public List<HediffCompProperties> comps = new List<HediffCompProperties>();
    }

    public class HediffCompProperties
    {
        public Type compClass;
    }

    public class MentalStateDef : Def { }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }
    public class SoundDef : Def { }
    public class FleckDef : Def { }

    public struct IntRange
    {
        public int min, max;
        public IntRange(int min, int max) { this.min = min; this.max = max; }
        public int RandomInRange => Rand.Range(min, max + 1);
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        static DefDatabase() { StandInHost.defClearers.Add(defs.Clear); }

        public static List<T> AllDefsListForReading => defs;
        public static void Add(T def) { defs.RemoveAll(d => d.defName == def.defName); defs.Add(def); }
        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T def = GetNamedSilentFail(defName);
            if (def == null && errorOnFail)
                Log.Error("Could not load " + typeof(T).Name + " named " + defName);
            return def;
        }
    }
}

namespace RimWorld
{
    public class FactionDef : Def
    {
        public bool isPlayer;
        public bool permanentEnemy;
    }

    public static class ThingDefOf { public static ThingDef Human; }
    public static class LetterDefOf { public static LetterDef ThreatBig, ThreatSmall, PositiveEvent; }
    public static class MessageTypeDefOf { public static MessageTypeDef NeutralEvent, RejectInput, ThreatSmall; }
}
