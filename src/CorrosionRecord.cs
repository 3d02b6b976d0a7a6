/*
 * Links one converted settler, taken off the map, to the creature that replaced it, records where
 * and when the conversion happened, and saves them. The original is deep-saved because it is not
 * spawned anywhere while off the map. The creature is saved as a reference to a map thing, which
 * loads as null if it was destroyed before saving.
 */
using Verse;

namespace CorrosionAnomaly
{
    public class CorrosionRecord : IExposable
    {
        public Pawn originalPawn;
        public Pawn anomalyPawn;
        public IntVec3 lastKnownCell;
        public int startedTick;
        public string anomalyDefName;
        public bool resolved;

        /// <summary>
        /// The loader uses this constructor when it recreates records from a save.
        /// </summary>
        public CorrosionRecord()
        {
        }

        public CorrosionRecord(Pawn originalPawn, Pawn anomalyPawn, IntVec3 lastKnownCell, int startedTick, string anomalyDefName)
        {
            this.originalPawn = originalPawn;
            this.anomalyPawn = anomalyPawn;
            this.lastKnownCell = lastKnownCell;
            this.startedTick = startedTick;
            this.anomalyDefName = anomalyDefName;
            resolved = false;
        }

        public void ExposeData()
        {
            Scribe_Deep.Look(ref originalPawn, "originalPawn");
            Scribe_References.Look(ref anomalyPawn, "anomalyPawn", false);
            Scribe_Values.Look(ref lastKnownCell, "lastKnownCell");
            Scribe_Values.Look(ref startedTick, "startedTick");
            Scribe_Values.Look(ref anomalyDefName, "anomalyDefName");
            Scribe_Values.Look(ref resolved, "resolved");
        }
    }
}
