/*
 * Decides whether a colonist's mental break can start the corrosion process and carries out the
 * parts of it that need no per-tick state: settings lookup, eligibility filtering, monolith
 * detection, break-chance calculation, warning hediff setup, anomaly pawn generation, and sound
 * and fleck effects. IsValidCorrosionTarget filters a pawn through settings, pawn, faction, hediff
 * and monolith checks, and GetChanceForMentalState turns the current break into a clamped
 * probability. ApplyCorrosionManifesting adds the warning hediff and hands the pawn to the map's
 * CorrosionMapComponent with a delay, and TryGenerateAllowedAnomalyPawn builds the replacement
 * creature from the kinds enabled in settings. Monolith detection, hediff timers and several sound
 * calls rely on reflection and def-name matching, so they run against whatever types and defs are
 * loaded and fall back quietly when a member or def is missing. The class is static and keeps no
 * state of its own; each access to Settings reads it again.
 */
using RimWorld;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;

namespace CorrosionAnomaly
{
    public static class CorrosionUtility
    {
        /// <summary>
        /// Settings come from the static CorrosionAnomalyMod.Settings when it is set, otherwise
        /// from the loaded mod instance, and the result is null if neither is available; callers
        /// here then treat the system as off, give a zero chance, build no candidates or use a
        /// default warning duration.
        /// </summary>
        public static CorrosionSettings Settings
        {
            get
            {
                if (CorrosionAnomalyMod.Settings != null)
                    return CorrosionAnomalyMod.Settings;

                CorrosionAnomalyMod mod = LoadedModManager.GetMod<CorrosionAnomalyMod>();

                return mod?.GetSettings<CorrosionSettings>();
            }
        }

        /// <summary>
        /// Returns true only when every check passes, and a null settings object or a disabled
        /// system rejects every pawn. The checks run in order and the map scan for a monolith comes
        /// last, so it only runs for pawns that passed all the others.
        /// </summary>
        public static bool IsValidCorrosionTarget(Pawn pawn, Map map)
        {
            CorrosionSettings settings = Settings;

            if (settings == null || !settings.enableCorrosionSystem)
                return false;

            // Dead or destroyed pawns and calls without a map are rejected before any of the
            // pawn's parts are read.
            if (pawn == null || map == null || pawn.Destroyed || pawn.Dead)
                return false;

            if (pawn.health == null || pawn.health.hediffSet == null)
                return false;

            // Animals and other non-humanlike races stop here.
            if (pawn.RaceProps == null || !pawn.RaceProps.Humanlike)
                return false;

            // With affectModdedHumanlikes off, only the vanilla Human def qualifies, so other
            // humanlike races are rejected even after passing the Humanlike check.
            if (!settings.affectModdedHumanlikes && pawn.def != ThingDefOf.Human)
                return false;

            // Only pawns of the player's own faction or the colony's prisoners, who keep their own
            // faction, go on; any other faction is rejected before the slave and prisoner settings.
            if (pawn.Faction != Faction.OfPlayer && !GetBoolProperty(pawn, "IsPrisonerOfColony"))
                return false;

            // A null ageTracker skips the age test, so such a pawn is not rejected as a child;
            // with 13 as the cutoff, a 12-year-old is excluded and a 13-year-old is not.
            if (!settings.affectChildren && pawn.ageTracker != null && pawn.ageTracker.AgeBiologicalYears < 13)
                return false;

            // Slave and prisoner status is read by property name through GetBoolProperty; if the
            // property is missing or unreadable it counts as false and the pawn is not excluded on
            // that ground.
            if (!settings.affectSlaves && GetBoolProperty(pawn, "IsSlaveOfColony"))
                return false;

            if (!settings.affectPrisoners && GetBoolProperty(pawn, "IsPrisonerOfColony"))
                return false;

            // Pawns already warned, recovering from an earlier corrosion or stabilized cannot be
            // targeted again.
            if (HasAnyCorrosionBlockingHediff(pawn))
                return false;

            // When requireActiveMonolith is off, the map is never scanned.
            if (settings.requireActiveMonolith && !HasActiveMonolith(map))
                return false;

            return true;
        }

        /// <summary>
        /// Returns true when any of the three corrosion hediffs is present, and also when the pawn
        /// or its hediff set is null, so an unreadable pawn counts as blocked rather than eligible.
        /// </summary>
        public static bool HasAnyCorrosionBlockingHediff(Pawn pawn)
        {
            if (pawn?.health?.hediffSet == null)
                return true;

            bool hasWarningOrTrauma =
                pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting) != null ||
                pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_PostCorrosionTrauma) != null;

            bool hasStabilizedIdentity =
                pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_IdentityStabilized) != null;

            return hasWarningOrTrauma || hasStabilizedIdentity;
        }

        /// <summary>
        /// Scans every thing on the map and examines each one whose def name contains "Monolith".
        /// For each monolith the checks go in order: one still offering an activation command is
        /// skipped; otherwise an activation-named bool on the thing decides it outright; failing
        /// that, its comps are checked for such bools and for active-looking state members; and if
        /// neither the thing nor its comps gave an activation bool, the method returns true. A map
        /// with no monolith, or whose monoliths were all skipped or read as inactive, gives false.
        /// </summary>
        public static bool HasActiveMonolith(Map map)
        {
            if (map?.listerThings == null)
                return false;

            foreach (Thing thing in map.listerThings.AllThings)
            {
                if (!IsMonolithThing(thing))
                    continue;

                // A monolith that still shows an activation command to the player is taken as not
                // yet active, and nothing else on it is checked.
                if (HasActivationCommand(thing))
                    continue;

                // A bool found on the thing itself settles this monolith: true ends the scan,
                // false moves on to the next thing without looking at its comps.
                if (TryFindActivationBool(thing, out bool active))
                {
                    if (active)
                        return true;

                    continue;
                }

                // Things that are not ThingWithComps, or that have no comps, go straight to the
                // state check on the thing itself.
                ThingWithComps twc = thing as ThingWithComps;

                if (twc?.AllComps != null)
                {
                    // Set when some comp exposes an activation bool that reads false; such a
                    // monolith is then skipped instead of falling through to the state check and
                    // the final return.
                    bool foundActivationHint = false;

                    foreach (ThingComp comp in twc.AllComps)
                    {
                        if (TryFindActivationBool(comp, out bool compActive))
                        {
                            if (compActive)
                                return true;

                            foundActivationHint = true;
                            continue;
                        }

                        // A comp without an activation bool can still show activity through a
                        // state-like member, for example an int stage of 2.
                        if (TryFindStateThatMeansActive(comp))
                            return true;
                    }

                    if (foundActivationHint)
                        continue;
                }

                // Reached only when neither the thing nor any comp exposed an activation bool; on
                // this path the method returns true whatever the state check finds.
                if (TryFindStateThatMeansActive(thing))
                    return true;

                // Static progenitor forms with no readable state are treated as available.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test, so any def with "Monolith" anywhere in its name counts,
        /// modded ones included.
        /// </summary>
        private static bool IsMonolithThing(Thing thing)
        {
            if (thing?.def?.defName == null)
                return false;

            return thing.def.defName.IndexOf("Monolith", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Looks through the thing's gizmos for a Command whose label and description together
        /// mention both a monolith and an activation word; other gizmo types are ignored, and any
        /// exception while producing gizmos gives false.
        /// </summary>
        private static bool HasActivationCommand(Thing thing)
        {
            if (thing == null)
                return false;

            try
            {
                foreach (Gizmo gizmo in thing.GetGizmos())
                {
                    Command command = gizmo as Command;

                    if (command == null)
                        continue;

                    string label = command.defaultLabel ?? string.Empty;
                    string desc = command.defaultDesc ?? string.Empty;

                    string text = label + " " + desc;

                    if (LooksLikeActivationCommandText(text))
                        return true;
                }
            }
            catch
            {
                // Ignore modded Things that do not produce gizmos.
            }

            return false;
        }

        /// <summary>
        /// Matches lowercased text against English and Spanish words, and both a monolith word and
        /// an activation word must appear: "Activate monolith" matches, "Activate" alone does not.
        /// </summary>
        private static bool LooksLikeActivationCommandText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            string lower = text.ToLowerInvariant();

            bool mentionsMonolith =
                lower.Contains("monolith") ||
                lower.Contains("monolito");

            bool mentionsActivation =
                lower.Contains("activate") ||
                lower.Contains("activation") ||
                lower.Contains("activar") ||
                lower.Contains("activación") ||
                lower.Contains("interact") ||
                lower.Contains("interactuar") ||
                lower.Contains("awaken") ||
                lower.Contains("despertar");

            return mentionsMonolith && mentionsActivation;
        }

        /// <summary>
        /// Returns true on the first readable bool property or field whose name looks
        /// activation-related, with active holding its value; properties are searched before
        /// fields. Members of other types are ignored, and a getter that throws is passed over.
        /// Returns false, with active left false, if none is found.
        /// </summary>
        private static bool TryFindActivationBool(object obj, out bool active)
        {
            active = false;

            if (obj == null)
                return false;

            Type type = obj.GetType();

            BindingFlags flags =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                if (property.PropertyType != typeof(bool))
                    continue;

                if (!LooksLikeActivationName(property.Name))
                    continue;

                try
                {
                    active = (bool)property.GetValue(obj, null);
                    return true;
                }
                catch
                {
                    continue;
                }
            }

            foreach (FieldInfo field in type.GetFields(flags))
            {
                if (field.FieldType != typeof(bool))
                    continue;

                if (!LooksLikeActivationName(field.Name))
                    continue;

                try
                {
                    active = (bool)field.GetValue(obj);
                    return true;
                }
                catch
                {
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring match, so names such as "isActive", "wasStudied" or
        /// "unlockedByPlayer" all qualify.
        /// </summary>
        private static bool LooksLikeActivationName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            return
                name.IndexOf("active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("activated", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("awakened", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("unlocked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("studied", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Unlike TryFindActivationBool, this looks at members of any type whose name suggests a
        /// stage, level, state, status, phase or activity, and returns true as soon as
        /// StateValueMeansActive accepts one value; a member that throws on read is skipped.
        /// </summary>
        private static bool TryFindStateThatMeansActive(object obj)
        {
            if (obj == null)
                return false;

            Type type = obj.GetType();

            BindingFlags flags =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                if (!LooksLikeStateName(property.Name))
                    continue;

                try
                {
                    object value = property.GetValue(obj, null);

                    if (StateValueMeansActive(value))
                        return true;
                }
                catch
                {
                    continue;
                }
            }

            foreach (FieldInfo field in type.GetFields(flags))
            {
                if (!LooksLikeStateName(field.Name))
                    continue;

                try
                {
                    object value = field.GetValue(obj);

                    if (StateValueMeansActive(value))
                        return true;
                }
                catch
                {
                    continue;
                }
            }

            return false;
        }

        private static bool LooksLikeStateName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            return
                name.IndexOf("stage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("state", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("status", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("phase", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("activity", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Numbers count as active when positive, so stage 0 is inactive and stage 1 is active.
        /// Anything else is judged by its ToString text: exact matches and substrings of inactive
        /// words return false first, so "NotActivated" is caught before its "Activated" part could
        /// count. Any other non-empty text, recognized or not, counts as active.
        /// </summary>
        private static bool StateValueMeansActive(object value)
        {
            if (value == null)
                return false;

            // A boxed enum does not match int here, so enum states fall through to the text checks
            // and are judged by their name.
            if (value is int intValue)
                return intValue > 0;

            if (value is float floatValue)
                return floatValue > 0f;

            string text = value.ToString();

            // An empty ToString result counts as inactive.
            if (string.IsNullOrEmpty(text))
                return false;

            // "None" is rejected only as the whole text, while the inactive words in the next
            // check are also rejected inside a longer name such as "StillDormant".
            if (
                text.Equals("Inactive", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Dormant", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("None", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("Unactivated", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("NotActivated", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("NotStudied", StringComparison.OrdinalIgnoreCase)
            )
            {
                return false;
            }

            if (
                text.IndexOf("Inactive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Dormant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Unactivated", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("NotActivated", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("NotStudied", StringComparison.OrdinalIgnoreCase) >= 0
            )
            {
                return false;
            }

            if (
                text.IndexOf("Active", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Activated", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Awakened", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Stirring", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Waking", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Gleaming", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Level1", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Level2", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("Level3", StringComparison.OrdinalIgnoreCase) >= 0
            )
            {
                return true;
            }

            // For custom states, having a non-inactive readable state counts as active.
            return true;
        }

        /// <summary>
        /// Reads the pawn's current mental state def name and picks a base chance: extreme breaks
        /// are tested first, then minor ones, and any other state, including no state at all, uses
        /// the major chance. The base is multiplied by the global multiplier and clamped to 0–1, so
        /// 0.4 × 1.5 gives 0.6, while 0.4 × 3 = 1.2 becomes 1. Returns 0 when settings are missing.
        /// </summary>
        public static float GetChanceForMentalState(Pawn pawn)
        {
            CorrosionSettings settings = Settings;

            if (settings == null)
                return 0f;

            string defName =
                pawn?.MentalState?.def?.defName ??
                string.Empty;

            float baseChance;

            // Because extreme is tested first, a def name containing both an extreme and a minor
            // word gets the extreme chance.
            if (IsExtremeMentalState(defName))
                baseChance = settings.extremeBreakChance;
            else if (IsMinorMentalState(defName))
                baseChance = settings.minorBreakChance;
            else
                baseChance = settings.majorBreakChance;

            float chance = baseChance * settings.globalChanceMultiplier;

            return Mathf.Clamp01(chance);
        }

        /// <summary>
        /// Substring matches, so "Wander" alone already covers "SadWander" and any other wandering
        /// state.
        /// </summary>
        private static bool IsMinorMentalState(string defName)
        {
            if (string.IsNullOrEmpty(defName))
                return false;

            return
                Contains(defName, "SadWander") ||
                Contains(defName, "Wander") ||
                Contains(defName, "HideInRoom") ||
                Contains(defName, "Daze") ||
                Contains(defName, "Binge") ||
                Contains(defName, "CorpseObsession");
        }

        private static bool IsExtremeMentalState(string defName)
        {
            if (string.IsNullOrEmpty(defName))
                return false;

            return
                Contains(defName, "Berserk") ||
                Contains(defName, "MurderousRage") ||
                Contains(defName, "Catatonic") ||
                Contains(defName, "FireStarting") ||
                Contains(defName, "Slaughterer") ||
                Contains(defName, "GiverUpExit") ||
                Contains(defName, "RunWild");
        }

        /// <summary>
        /// Case-insensitive containment; text must not be null, which both callers ensure by
        /// rejecting null or empty names first.
        /// </summary>
        private static bool Contains(string text, string value)
        {
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static float GetSimpleMonolithMultiplier(Map map)
        {
            return HasActiveMonolith(map) ? 1f : 0f;
        }

        /// <summary>
        /// Adds the warning hediff once and schedules the conversion; a pawn that already has it is
        /// left untouched, so no second letter or registration is made.
        /// </summary>
        public static void ApplyCorrosionManifesting(Pawn pawn)
        {
            if (pawn?.health == null)
                return;

            if (pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting) != null)
                return;

            Hediff warning = HediffMaker.MakeHediff(CADefOf.CA_CorrosionManifesting, pawn);

            pawn.health.AddHediff(warning);

            // Falls back to 3600 ticks when settings are unavailable.
            int durationTicks = Settings?.WarningDurationTicks ?? 3600;

            // The disappear timer is set 600 ticks past the conversion delay, so with the default
            // 3600 the hediff gets 4200 ticks and outlasts the pending conversion delay.
            TrySetDisappearsTicks(warning, durationTicks + 600);

            // A pawn not on a map, or a map without the component, still gets the hediff and the
            // notifications but no pending conversion.
            pawn.Map?
                .GetComponent<CorrosionMapComponent>()?
                .RegisterPendingConversion(pawn, durationTicks);

            // The player gets both a small-threat letter and a message; both texts are translation
            // keys with the pawn passed in as PAWN.
            Find.LetterStack.ReceiveLetter(
                "CA_CorrosionManifesting_LetterLabel".Translate(),
                "CA_CorrosionManifesting_LetterText".Translate(pawn.Named("PAWN")),
                LetterDefOf.ThreatSmall,
                pawn
            );

            Messages.Message(
                "CA_CorrosionManifesting_Message".Translate(pawn.Named("PAWN")),
                pawn,
                MessageTypeDefOf.ThreatSmall,
                true
            );
        }

        /// <summary>
        /// Builds candidate kind names from settings, shuffles them, and tries to generate a pawn
        /// of each in turn under the chosen faction. Kinds missing from the def database are
        /// skipped, and a generation exception logs a warning and moves on to the next kind. A
        /// generated pawn ends the call with true and its kind in anomalyDefName; if GeneratePawn
        /// returns null without throwing, the loop ends there with false instead of trying the next
        /// kind.
        /// </summary>
        public static bool TryGenerateAllowedAnomalyPawn(out Pawn anomalyPawn, out string anomalyDefName)
        {
            anomalyPawn = null;
            anomalyDefName = null;

            List<string> candidates = GetAllowedAnomalyCandidateDefNames();

            if (candidates.Count == 0)
                return false;

            // Shuffling reorders the list in place, so the kind tried first varies between calls.
            candidates.Shuffle();

            Log.Message("[Corrosion / Anomaly] Allowed anomaly candidates: " + string.Join(", ", candidates.ToArray()));

            // The faction may be null when no entity-like or hostile faction exists; it is passed
            // to the generator as is.
            Faction faction = GetBestEntityFaction();

            foreach (string defName in candidates)
            {
                PawnKindDef kind = DefDatabase<PawnKindDef>.GetNamedSilentFail(defName);

                if (kind == null)
                    continue;

                try
                {
                    anomalyPawn = PawnGenerator.GeneratePawn(kind, faction);
                    anomalyDefName = defName;

                    if (anomalyPawn != null)
                    {
                        Log.Message("[Corrosion / Anomaly] Generated anomaly kind: " + defName);
                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Log.Warning("[Corrosion / Anomaly] Failed to generate anomaly pawn kind " + defName + ": " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// The names are PawnKindDef names checked against the def database later, so a kind
        /// missing from the loaded game is just skipped there. Each setting adds its own names, and
        /// the fleshbeast option adds five kinds at once. Null settings give an empty list, which
        /// makes generation fail.
        /// </summary>
        private static List<string> GetAllowedAnomalyCandidateDefNames()
        {
            CorrosionSettings settings = Settings;
            List<string> candidates = new List<string>();

            if (settings == null)
                return candidates;

            if (settings.allowGhoul)
            {
                candidates.Add("Ghoul");
            }

            if (settings.allowSightstealer)
            {
                candidates.Add("Sightstealer");
            }

            if (settings.allowFleshbeastVariants)
            {
                candidates.Add("Fingerspike");
                candidates.Add("Trispike");
                candidates.Add("Toughspike");
                candidates.Add("Bulbfreak");
                candidates.Add("Fleshbeast");
            }

            if (settings.allowGorehulk)
            {
                candidates.Add("Gorehulk");
            }

            if (settings.allowChimera)
            {
                candidates.Add("Chimera");
            }

            if (settings.allowNoctol)
            {
                candidates.Add("Noctol");
            }

            if (settings.allowDevourer)
            {
                candidates.Add("Devourer");
            }

            if (settings.allowRevenant)
            {
                candidates.Add("Revenant");
            }

            if (settings.allowMetalhorror)
            {
                candidates.Add("Metalhorror");
            }

            return candidates.Distinct().ToList();
        }

        /// <summary>
        /// Prefers the first faction whose def name contains "Entity", "Entities" or "Anomaly",
        /// case-insensitive; failing that, the first faction hostile to the player; null if neither
        /// exists or there is no faction manager.
        /// </summary>
        private static Faction GetBestEntityFaction()
        {
            if (Find.FactionManager == null)
                return null;

            List<Faction> all = Find.FactionManager.AllFactionsListForReading;

            Faction entityFaction = all.FirstOrDefault(f =>
                f?.def?.defName != null &&
                (
                    f.def.defName.IndexOf("Entity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    f.def.defName.IndexOf("Entities", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    f.def.defName.IndexOf("Anomaly", StringComparison.OrdinalIgnoreCase) >= 0
                )
            );

            if (entityFaction != null)
                return entityFaction;

            return all.FirstOrDefault(f =>
                f != null &&
                FactionUtility.HostileTo(f, Faction.OfPlayer)
            );
        }

        /// <summary>
        /// An existing hediff of the def only has its disappear timer reset to ticks; otherwise a
        /// new one is added and then timed, so calling again before expiry resets the timer instead
        /// of stacking a second hediff.
        /// </summary>
        public static void AddOrRefreshHediff(Pawn pawn, HediffDef def, int ticks)
        {
            if (pawn?.health == null || def == null)
                return;

            Hediff existing = pawn.health.hediffSet.GetFirstHediffOfDef(def);

            if (existing != null)
            {
                TrySetDisappearsTicks(existing, ticks);
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(def, pawn);

            pawn.health.AddHediff(hediff);
            TrySetDisappearsTicks(hediff, ticks);
        }

        /// <summary>
        /// Removes only the first hediff of the def, and does nothing when none is present.
        /// </summary>
        public static void RemoveHediff(Pawn pawn, HediffDef def)
        {
            if (pawn?.health?.hediffSet == null || def == null)
                return;

            Hediff hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);

            if (hediff != null)
                pawn.health.RemoveHediff(hediff);
        }

        /// <summary>
        /// Looks the def up by name on each call; if no def named "Anesthetic" is loaded, the
        /// answer is false.
        /// </summary>
        public static bool IsAnesthetized(Pawn pawn)
        {
            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("Anesthetic");

            return def != null && pawn?.health?.hediffSet?.GetFirstHediffOfDef(def) != null;
        }

        /// <summary>
        /// Asks the current mental state to end; any exception is swallowed, so the pawn may still
        /// be in the state afterwards.
        /// </summary>
        public static void TryStopMentalState(Pawn pawn)
        {
            if (pawn?.MentalState == null)
                return;

            try
            {
                pawn.MentalState.RecoverFromState();
            }
            catch
            {
                // Ignore modded restrictions around custom mental states.
            }
        }

        /// <summary>
        /// Writes ticks into the ticksToDisappear field of every Disappears comp on the hediff
        /// through reflection, so the value replaces the remaining time rather than adding to it.
        /// Hediffs that are not HediffWithComps are left alone, and if the field is not found
        /// nothing changes.
        /// </summary>
        public static void TrySetDisappearsTicks(Hediff hediff, int ticks)
        {
            HediffWithComps hediffWithComps = hediff as HediffWithComps;

            if (hediffWithComps?.comps == null)
                return;

            foreach (HediffComp comp in hediffWithComps.comps)
            {
                HediffComp_Disappears disappears = comp as HediffComp_Disappears;

                if (disappears == null)
                    continue;

                FieldInfo field = typeof(HediffComp_Disappears).GetField(
                    "ticksToDisappear",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                );

                if (field != null)
                    field.SetValue(disappears, ticks);
            }
        }

        /// <summary>
        /// Plays one sound, then spawns two flecks at the cell: a large one at scale 3 from the
        /// first list and a smaller one at scale 1.8 from the second, each being the first def in
        /// its list that is loaded and spawns without throwing. A null map or invalid cell does
        /// nothing.
        /// </summary>
        public static void PlayCorrosionTransformationEffects(IntVec3 cell, Map map)
        {
            if (map == null || !cell.IsValid)
                return;

            TryPlayAnimaTreeScreamOrPsychicAgony(cell, map);

            TrySpawnBestAvailableFleck(
                cell,
                map,
                3f,
                "PsycastAreaEffect",
                "PsychicPulse",
                "PsychicEffect",
                "Skip_Entry",
                "Skip_Exit",
                "ExplosionFlash",
                "AirPuff"
            );

            TrySpawnBestAvailableFleck(
                cell,
                map,
                1.8f,
                "DustPuffThick",
                "Smoke",
                "AirPuff",
                "ExplosionFlash"
            );
        }

        /// <summary>
        /// Tries the exact def names in the listed order and stops at the first one that plays; if
        /// none is loaded or playable it scans all sound defs by name pattern, and if that also
        /// fails it logs a warning listing the related sound defs that are loaded.
        /// </summary>
        private static void TryPlayAnimaTreeScreamOrPsychicAgony(IntVec3 cell, Map map)
        {
            string[] exactCandidates =
            {
                "AnimaTreeScream",
                "AnimaTreeProgress",

                "PsychicAgony",
                "Psychic_Agony",

                "PsychicScream",
                "Psychic_Scream",

                "PsychicDroneGlobal",
                "PsychicDrone",

                "PsychicPulseGlobal",
                "PsychicPulse"
            };

            foreach (string candidate in exactCandidates)
            {
                // GetNamedSilentFail returns null without logging an error for defs that are not
                // loaded, so missing names are just skipped.
                SoundDef soundDef = DefDatabase<SoundDef>.GetNamedSilentFail(candidate);

                if (soundDef == null)
                    continue;

                if (TryPlaySoundDefEverySafeWay(soundDef, cell, map))
                {
                    Log.Message("[Corrosion / Anomaly] Transformation sound used: " + soundDef.defName);
                    return;
                }
            }

            SoundDef fallbackSound = FindAnimaTreeOrPsychicAgonySound();

            if (fallbackSound != null && TryPlaySoundDefEverySafeWay(fallbackSound, cell, map))
            {
                Log.Message("[Corrosion / Anomaly] Transformation sound used: " + fallbackSound.defName);
                return;
            }

            Log.Warning(
                "[Corrosion / Anomaly] No Anima/Psychic agony SoundDef could be played. " +
                "Loaded related SoundDefs: " +
                GetRelatedSoundDefsForLog()
            );
        }

        /// <summary>
        /// Runs up to three playback paths in turn and does not stop after the first one works: a
        /// one-shot at the cell, then camera playback looked up by reflection, first as a SoundDef
        /// instance method and then as a static SoundStarter method. Returns true once any path
        /// completes without throwing.
        /// </summary>
        private static bool TryPlaySoundDefEverySafeWay(SoundDef soundDef, IntVec3 cell, Map map)
        {
            if (soundDef == null || map == null || !cell.IsValid)
                return false;

            bool played = false;

            // Main path: play at the anomaly's cell.
            try
            {
                // The TargetInfo converts implicitly to a SoundInfo tied to this cell and map.
                SoundInfo info = new TargetInfo(cell, map);
                soundDef.PlayOneShot(info);
                played = true;
            }
            catch
            {
                // Ignore API differences between RimWorld/audio versions.
            }

            // Extra path: some builds expose camera sound versions.
            try
            {
                var instanceMethod = typeof(SoundDef).GetMethod(
                    "PlayOneShotOnCamera",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(Map) },
                    null
                );

                instanceMethod?.Invoke(soundDef, new object[] { map });
                played = true;
            }
            catch
            {
                // Ignore if this build does not have this method.
            }

            try
            {
                var staticMethod = typeof(SoundStarter).GetMethod(
                    "PlayOneShotOnCamera",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(SoundDef), typeof(Map) },
                    null
                );

                staticMethod?.Invoke(null, new object[] { soundDef, map });
                played = true;
            }
            catch
            {
                // Ignore if this build does not have this method.
            }

            return played;
        }

        /// <summary>
        /// Two separate passes make any anima-tree-like def win over psychic-like ones, whatever
        /// their order in the def list; returns null when neither pattern matches.
        /// </summary>
        private static SoundDef FindAnimaTreeOrPsychicAgonySound()
        {
            foreach (SoundDef soundDef in DefDatabase<SoundDef>.AllDefsListForReading)
            {
                string defName = soundDef?.defName ?? string.Empty;

                if (LooksLikeAnimaTreeScream(defName))
                    return soundDef;
            }

            foreach (SoundDef soundDef in DefDatabase<SoundDef>.AllDefsListForReading)
            {
                string defName = soundDef?.defName ?? string.Empty;

                if (LooksLikePsychicAgonySound(defName))
                    return soundDef;
            }

            return null;
        }

        /// <summary>
        /// Needs "Anima" plus either "Tree" or one of the listed action words, so "AnimaTreeScream"
        /// and "AnimaPain" match but "TreeScream" does not.
        /// </summary>
        private static bool LooksLikeAnimaTreeScream(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            bool hasAnima =
                name.IndexOf("Anima", StringComparison.OrdinalIgnoreCase) >= 0;

            bool hasTree =
                name.IndexOf("Tree", StringComparison.OrdinalIgnoreCase) >= 0;

            bool hasActionWord =
                name.IndexOf("Scream", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Agony", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Pain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Destroy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Death", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Chop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Damage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Progress", StringComparison.OrdinalIgnoreCase) >= 0;

            return hasAnima && (hasTree || hasActionWord);
        }

        /// <summary>
        /// Any name containing "Psychic" also contains "Psy", so this first part is in effect a
        /// "Psy" substring test; a second word such as "Drone" or "Pulse" is also required, so
        /// "PsychicDrone" matches and "PsyfocusGain" does not.
        /// </summary>
        private static bool LooksLikePsychicAgonySound(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            bool hasPsychic =
                name.IndexOf("Psychic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Psy", StringComparison.OrdinalIgnoreCase) >= 0;

            bool hasAgonyOrScream =
                name.IndexOf("Agony", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Scream", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Pulse", StringComparison.OrdinalIgnoreCase) >= 0;

            return hasPsychic && hasAgonyOrScream;
        }

        /// <summary>
        /// Builds a comma-separated list of loaded sound def names containing any related word,
        /// stopping after 80 with a trailing ", ..." to keep the warning bounded; returns "none"
        /// when nothing matches.
        /// </summary>
        private static string GetRelatedSoundDefsForLog()
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;

            foreach (SoundDef soundDef in DefDatabase<SoundDef>.AllDefsListForReading)
            {
                string defName = soundDef?.defName ?? string.Empty;

                if (string.IsNullOrEmpty(defName))
                    continue;

                bool related =
                    defName.IndexOf("Anima", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    defName.IndexOf("Psychic", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    defName.IndexOf("Psy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    defName.IndexOf("Agony", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    defName.IndexOf("Scream", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    defName.IndexOf("Drone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    defName.IndexOf("Pulse", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!related)
                    continue;

                if (count > 0)
                    sb.Append(", ");

                sb.Append(defName);
                count++;

                if (count >= 80)
                {
                    sb.Append(", ...");
                    break;
                }
            }

            if (count == 0)
                return "none";

            return sb.ToString();
        }

        /// <summary>
        /// Spawns at most one fleck: the first name in the list that resolves to a loaded FleckDef
        /// and spawns without an exception. Unknown names and spawn failures move on to the next
        /// name, and if all fail nothing is shown.
        /// </summary>
        private static void TrySpawnBestAvailableFleck(
            IntVec3 cell,
            Map map,
            float scale,
            params string[] fleckDefNames
        )
        {
            if (fleckDefNames == null)
                return;

            foreach (string fleckDefName in fleckDefNames)
            {
                FleckDef fleckDef = DefDatabase<FleckDef>.GetNamedSilentFail(fleckDefName);

                if (fleckDef == null)
                    continue;

                try
                {
                    // FleckMaker.Static places a non-moving fleck at the cell at the given scale.
                    FleckMaker.Static(cell, map, fleckDef, scale);
                }
                catch
                {
                    continue;
                }

                break;
            }
        }

        /// <summary>
        /// Same shape as the transformation effects, but with smaller fleck scales of 2.4 and 1.4
        /// and its own sound list.
        /// </summary>
        public static void PlayCorrosionRecoveryEffects(IntVec3 cell, Map map)
        {
            if (map == null || !cell.IsValid)
                return;

            TryPlayCorrosionRecoverySound(cell, map);

            TrySpawnBestAvailableFleck(
                cell,
                map,
                2.4f,
                "PsycastAreaEffect",
                "PsychicPulse",
                "PsychicEffect",
                "Skip_Exit",
                "Skip_Entry",
                "ExplosionFlash",
                "AirPuff"
            );

            TrySpawnBestAvailableFleck(
                cell,
                map,
                1.4f,
                "DustPuffThick",
                "Smoke",
                "AirPuff"
            );
        }

        /// <summary>
        /// Unlike the transformation sound, there is no pattern-based fallback and no warning, so
        /// if no listed def is loaded and playable the recovery plays no sound.
        /// </summary>
        private static void TryPlayCorrosionRecoverySound(IntVec3 cell, Map map)
        {
            string[] preferred =
            {
        "PsychicPulseGlobal",
        "PsychicPulse",
        "PsychicDrone",
        "AnimaTreeProgress",
        "Psycast_Skip_Pulse",
        "Psycast_Skip_Exit",
        "PsychicAgony"
    };

            foreach (string candidate in preferred)
            {
                SoundDef soundDef = DefDatabase<SoundDef>.GetNamedSilentFail(candidate);

                if (soundDef == null)
                    continue;

                if (TryPlaySoundDefEverySafeWay(soundDef, cell, map))
                {
                    Log.Message("[Corrosion / Anomaly] Recovery sound used: " + soundDef.defName);
                    break;
                }
            }
        }

        /// <summary>
        /// Reads a bool property of Pawn by name through reflection; a missing, non-bool or
        /// throwing property yields false.
        /// </summary>
        private static bool GetBoolProperty(Pawn pawn, string propertyName)
        {
            if (pawn == null || string.IsNullOrEmpty(propertyName))
                return false;

            PropertyInfo property = typeof(Pawn).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

            if (property == null || property.PropertyType != typeof(bool))
                return false;

            try
            {
                return (bool)property.GetValue(pawn, null);
            }
            catch
            {
                return false;
            }
        }
    }
}
