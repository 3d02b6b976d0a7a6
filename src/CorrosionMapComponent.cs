/*
 * Runs the per-map corrosion lifecycle on a 60-tick throttle: it detects new mental breaks and
 * rolls for corrosion, counts down pending conversions, and watches creatures that replaced
 * settlers. A pawn passes through three stages. First comes a roll while it is in a mental state.
 * Next, pendingConversionTicks maps its thing ID to an end tick. After conversion, a
 * CorrosionRecord pairs the despawned original with the spawned creature, and the original is
 * later restored or destroyed depending on how the creature fell and on the recovery settings.
 * Pending conversions and records are saved with the map; the per-break check set and the throttle
 * tick are not.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace CorrosionAnomaly
{
    public class CorrosionMapComponent : MapComponent
    {
        public CorrosionMapComponent(Map map) : base(map)
        {
        }

        /// <summary>
        /// Holds the thing IDs of pawns already rolled during their current break, so each break
        /// gets at most one roll while the game runs. An ID is dropped only when the pawn is seen
        /// spawned without a mental state. The set is not saved, so after a load a pawn still
        /// mid-break is rolled again.
        /// </summary>
        private readonly HashSet<int> pawnsAlreadyCheckedThisMentalState = new HashSet<int>();
        
        // Key: Pawn's thingIDNumber, Value: Tick when conversion should complete
        private Dictionary<int, int> pendingConversionTicks = new Dictionary<int, int>();
        
        /// <summary>
        /// Scratch lists that Scribe_Collections needs to save and load the dictionary's keys and
        /// values. They carry no state of their own.
        /// </summary>
        private List<int> pendingKeys;
        private List<int> pendingValues;

        private List<CorrosionRecord> activeRecords = new List<CorrosionRecord>();

        /// <summary>
        /// This field is not saved. It starts at zero after a load, so the first tick runs the
        /// checks immediately.
        /// </summary>
        private int nextCheckTick;

        public override void ExposeData()
        {
            base.ExposeData();
            
            Scribe_Collections.Look(ref pendingConversionTicks, "pendingConversionTicks", LookMode.Value, LookMode.Value, ref pendingKeys, ref pendingValues);
            Scribe_Collections.Look(ref activeRecords, "activeRecords", LookMode.Deep);
            
            // Recreate if null after loading
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                if (pendingConversionTicks == null)
                {
                    pendingConversionTicks = new Dictionary<int, int>();
                }
                if (activeRecords == null)
                {
                    activeRecords = new List<CorrosionRecord>();
                }
            }
        }

        public override void MapComponentTick()
        {
            base.MapComponentTick();

            int currentTick = Find.TickManager.TicksGame;
            // Work runs at most once per 60 ticks. Breaks, cancellations and due conversions can
            // therefore be noticed up to 60 ticks late.
            if (currentTick < nextCheckTick) return;
            nextCheckTick = currentTick + 60;

            // Detection runs before the countdown, and conversions run before the record checks. A
            // creature spawned in this pass is therefore examined in the same pass.
            ProcessMentalStateDetection();
            ProcessPendingConversions();
            ProcessActiveRecords();
        }
        
        /// <summary>
        /// Stores the end tick as now plus durationTicks; for example, 3600 ticks from tick 100000
        /// gives 103600. Calling again for the same pawn overwrites the entry and restarts the
        /// countdown.
        /// </summary>
        public void RegisterPendingConversion(Pawn pawn, int durationTicks)
        {
            if (pawn == null)
            {
                return;
            }
            
            int endTick = Find.TickManager.TicksGame + durationTicks;
            pendingConversionTicks[pawn.thingIDNumber] = endTick;
        }

        private void ProcessMentalStateDetection()
        {
            CorrosionSettings settings = CorrosionUtility.Settings;
            if (settings == null || !settings.enableCorrosionSystem) return;

            if (map?.mapPawns == null) return;

            // Check all spawned pawns for mental states
            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned.ToList())
            {
                TickPawnForMentalState(pawn);
            }
        }

        private void TickPawnForMentalState(Pawn pawn)
        {
            if (pawn == null) return;

            int pawnId = pawn.thingIDNumber;
            bool inMentalState = pawn.MentalState != null;

            // If pawn is no longer in a mental state, remove from tracking
            if (!inMentalState)
            {
                pawnsAlreadyCheckedThisMentalState.Remove(pawnId);
                return;
            }

            // Check if we've already processed this mental state
            if (pawnsAlreadyCheckedThisMentalState.Contains(pawnId))
            {
                return;
            }

            // Mark as processed for this mental state instance
            pawnsAlreadyCheckedThisMentalState.Add(pawnId);

            // Check if this pawn is eligible for corrosion
            if (!CorrosionUtility.IsValidCorrosionTarget(pawn, map)) return;

            float chance = CorrosionUtility.GetChanceForMentalState(pawn);
            // A chance of zero or less skips the roll. Otherwise Rand.Chance succeeds with that
            // probability; 0.15 wins in about 15 of 100 breaks.
            if (chance <= 0f) return;

            // Roll for corrosion manifestation
            if (Rand.Chance(chance))
            {
                CorrosionUtility.ApplyCorrosionManifesting(pawn);
            }
        }

        private void ProcessPendingConversions()
        {
            if (pendingConversionTicks == null || pendingConversionTicks.Count == 0) return;

            int currentTick = Find.TickManager.TicksGame;

            // Check each pending conversion
            foreach (var kvp in pendingConversionTicks.ToList())
            {
                int pawnId = kvp.Key;
                int endTick = kvp.Value;
                
                // Only spawned pawns on this map are found. A pawn that is despawned, carried or
                // on another map loses its pending entry here with no other action.
                Pawn pawn = FindSpawnedPawnByThingId(pawnId);
                
                if (pawn == null)
                {
                    // Pawn is gone, remove from tracking
                    pendingConversionTicks.Remove(pawnId);
                    continue;
                }

                // Double-check hediff still exists (safety check for removed conditions)
                Hediff hediff = pawn.health?.hediffSet?.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting, false);
                if (hediff == null)
                {
                    pendingConversionTicks.Remove(pawnId);
                    continue;
                }

                if (ShouldCancelPendingConversion(pawn))
                {
                    CorrosionUtility.RemoveHediff(pawn, CADefOf.CA_CorrosionManifesting);
                    pendingConversionTicks.Remove(pawnId);

                    Messages.Message(
                        "CA_CorrosionCancelled_Message".Translate(pawn.Named("PAWN")),
                        pawn,
                        MessageTypeDefOf.NeutralEvent,
                        true
                    );

                    continue;
                }

                // Check if time is up
                if (currentTick >= endTick)
                {
                    pendingConversionTicks.Remove(pawnId);
                    ConvertPawnToAnomaly(pawn);
                }
            }
        }

        private bool ShouldCancelPendingConversion(Pawn pawn)
        {
            if (pawn == null || pawn.Dead || pawn.Destroyed)
            {
                return true;
            }

            if (pawn.Downed)
            {
                return true;
            }

            if (CorrosionUtility.IsAnesthetized(pawn))
            {
                return true;
            }

            return false;
        }
        private void ConvertPawnToAnomaly(Pawn pawn)
        {
            if (pawn == null || pawn.Map != map || pawn.Dead || pawn.Destroyed)
            {
                return;
            }

            // The creature is generated before anything is done to the settler. When no allowed
            // creature can be produced, the settler keeps its hediff and mental state.
            if (!CorrosionUtility.TryGenerateAllowedAnomalyPawn(out Pawn anomalyPawn, out string anomalyDefName))
            {
                Messages.Message(
                    "CA_NoValidAnomaly_Message".Translate(),
                    pawn,
                    MessageTypeDefOf.RejectInput,
                    true
                );
                return;
            }

            // The cell is read before despawning. Both the creature and the record use it.
            IntVec3 cell = pawn.Position;

            CorrosionUtility.PlayCorrosionTransformationEffects(cell, map);
            CorrosionUtility.TryStopMentalState(pawn);
            CorrosionUtility.RemoveHediff(pawn, CADefOf.CA_CorrosionManifesting);

            try
            {
                // The pawn is despawned with Vanish rather than destroyed. The pawn object
                // survives off-map, so the record below can bring it back or destroy it later.
                pawn.DeSpawn(DestroyMode.Vanish);
            }
            catch
            {
                Messages.Message(
                    "CA_ConversionFailed_Message".Translate(pawn.Named("PAWN")),
                    MessageTypeDefOf.RejectInput,
                    true
                );
                return;
            }

            GenSpawn.Spawn(anomalyPawn, cell, map);

            // While the original is off-map, the record is what holds it. The deep save in
            // CorrosionRecord keeps it across loads.
            activeRecords.Add(new CorrosionRecord(
                pawn,
                anomalyPawn,
                cell,
                Find.TickManager.TicksGame,
                anomalyDefName
            ));

            Find.LetterStack.ReceiveLetter(
                "CA_CorrodedAnomaly_LetterLabel".Translate(),
                "CA_CorrodedAnomaly_LetterText".Translate(
                    pawn.Named("PAWN"),
                    anomalyPawn.Named("ANOMALY")
                ),
                LetterDefOf.ThreatBig,
                new LookTargets(anomalyPawn)
            );
        }

        private void ProcessActiveRecords()
        {
            if (activeRecords == null || activeRecords.Count == 0) return;

            // Iterates a copy so records can be removed during the loop. Each settled record is
            // removed in the same pass that resolves it.
            foreach (CorrosionRecord record in activeRecords.ToList())
            {
                if (record == null || record.resolved)
                {
                    activeRecords.Remove(record);
                    continue;
                }

                Pawn anomalyPawn = record.anomalyPawn;

                // The cell is tracked while the creature is spawned, so a recovered settler
                // appears where the creature was last seen rather than where it first appeared.
                if (anomalyPawn != null && anomalyPawn.Spawned)
                {
                    record.lastKnownCell = anomalyPawn.Position;
                }

                // Checks run in the order destroyed, dead, then downed, so a creature that matches
                // several is handled by the first. A null creature counts as destroyed.
                if (anomalyPawn == null || anomalyPawn.Destroyed)
                {
                    ResolveAnomalyDestroyed(record);
                    activeRecords.Remove(record);
                    continue;
                }

                if (anomalyPawn.Dead)
                {
                    ResolveAnomalyKilled(record);
                    activeRecords.Remove(record);
                    continue;
                }

                if (anomalyPawn.Downed)
                {
                    ResolveAnomalyDowned(record);
                    activeRecords.Remove(record);
                    continue;
                }
            }
        }

        /// <summary>
        /// Downing the creature recovers the settler whenever recovery is on, regardless of
        /// allowPermanentColonistLoss. Killing or destroying it also requires that loss be off.
        /// With both settings on, a downed creature returns the settler but a killed one loses it.
        /// Missing settings mean the settler is lost in all three cases.
        /// </summary>
        private void ResolveAnomalyDowned(CorrosionRecord record)
        {
            CorrosionSettings settings = CorrosionUtility.Settings;

            if (settings != null && settings.allowRecovery)
            {
                RecoverOriginalPawn(record);
            }
            else
            {
                PermanentlyLoseOriginalPawn(record);
            }
        }

        private void ResolveAnomalyKilled(CorrosionRecord record)
        {
            CorrosionSettings settings = CorrosionUtility.Settings;

            if (settings != null && settings.allowRecovery && !settings.allowPermanentColonistLoss)
            {
                RecoverOriginalPawn(record);
            }
            else
            {
                PermanentlyLoseOriginalPawn(record);
            }
        }

        private void ResolveAnomalyDestroyed(CorrosionRecord record)
        {
            CorrosionSettings settings = CorrosionUtility.Settings;

            if (settings != null && settings.allowRecovery && !settings.allowPermanentColonistLoss)
            {
                RecoverOriginalPawn(record);
            }
            else
            {
                PermanentlyLoseOriginalPawn(record);
            }
        }

        private void RecoverOriginalPawn(CorrosionRecord record)
        {
            if (record?.originalPawn == null) return;

            Pawn originalPawn = record.originalPawn;
            Pawn anomalyPawn = record.anomalyPawn;

            // If the tracked cell is invalid, a walkable cell within 10 cells of the map center is
            // used instead.
            IntVec3 spawnCell = record.lastKnownCell;
            if (!spawnCell.IsValid)
            {
                spawnCell = CellFinder.RandomClosewalkCellNear(map.Center, map, 10);
            }

            // Both the creature and any corpse are removed, so nothing of it is left whichever way
            // it fell.
            if (anomalyPawn != null)
            {
                if (anomalyPawn.Spawned && !anomalyPawn.Destroyed)
                {
                    anomalyPawn.Destroy(DestroyMode.Vanish);
                }

                if (anomalyPawn.Corpse != null && !anomalyPawn.Corpse.Destroyed)
                {
                    anomalyPawn.Corpse.Destroy(DestroyMode.Vanish);
                }
            }

            // Only an unspawned, living original that has not been destroyed is placed back. The
            // effects, hediffs and letter below still apply when it is not spawned.
            if (!originalPawn.Spawned && !originalPawn.Destroyed && !originalPawn.Dead)
            {
                GenSpawn.Spawn(originalPawn, spawnCell, map);
            }

            CorrosionUtility.PlayCorrosionRecoveryEffects(spawnCell, map);

            // Without settings, trauma falls back to 3 days (180000 ticks) and cooldown to 10 days
            // (600000 ticks), matching the setting defaults at 60000 ticks per day.
            int traumaTicks = CorrosionUtility.Settings?.PostCorrosionTraumaTicks ?? 60000 * 3;
            int cooldownTicks = CorrosionUtility.Settings?.RecoveredCooldownTicks ?? 60000 * 10;

            CorrosionUtility.AddOrRefreshHediff(originalPawn, CADefOf.CA_PostCorrosionTrauma, traumaTicks);
            CorrosionUtility.AddOrRefreshHediff(originalPawn, CADefOf.CA_IdentityStabilized, cooldownTicks);

            record.resolved = true;

            Find.LetterStack.ReceiveLetter(
                "CA_ColonistRecovered_LetterLabel".Translate(),
                "CA_ColonistRecovered_LetterText".Translate(originalPawn.Named("PAWN")),
                LetterDefOf.PositiveEvent,
                new LookTargets(originalPawn)
            );
        }

        private void PermanentlyLoseOriginalPawn(CorrosionRecord record)
        {
            if (record?.originalPawn == null) return;

            Pawn originalPawn = record.originalPawn;
            Pawn anomalyPawn = record.anomalyPawn;

            // The label is taken up front so the warning below can still name the pawn if
            // destroying it throws.
            string originalLabel = originalPawn.LabelShortCap;

            if (anomalyPawn != null)
            {
                if (anomalyPawn.Spawned && !anomalyPawn.Destroyed)
                {
                    anomalyPawn.Destroy(DestroyMode.Vanish);
                }

                if (anomalyPawn.Corpse != null && !anomalyPawn.Corpse.Destroyed)
                {
                    anomalyPawn.Corpse.Destroy(DestroyMode.Vanish);
                }
            }

            Find.LetterStack.ReceiveLetter(
                "CA_ColonistLost_LetterLabel".Translate(),
                "CA_ColonistLost_LetterText".Translate(originalPawn.Named("PAWN")),
                LetterDefOf.ThreatBig
            );

            if (!originalPawn.Destroyed)
            {
                try
                {
                    // Vanish removes the settler without leaving a corpse. If this throws, the
                    // error is logged and the record is still marked resolved, so it is not
                    // processed again.
                    originalPawn.Destroy(DestroyMode.Vanish);
                }
                catch
                {
                    Log.Warning("[Corrosion / Anomaly] Could not destroy permanently lost pawn: " + originalLabel);
                }
            }

            record.resolved = true;
        }

        /// <summary>
        /// Scans the spawned pawns one by one. It runs once for each pending entry on every pass.
        /// </summary>
        private Pawn FindSpawnedPawnByThingId(int thingId)
        {
            if (map?.mapPawns == null) return null;

            foreach (Pawn pawn in map.mapPawns.AllPawnsSpawned)
            {
                if (pawn != null && pawn.thingIDNumber == thingId)
                {
                    return pawn;
                }
            }

            return null;
        }
    }
}
