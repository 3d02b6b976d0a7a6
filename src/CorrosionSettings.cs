/*
 * Holds every player option for the corrosion system with its default, converts the duration
 * options into game ticks, and decides which creature defs may be used. The field initializers and
 * the defaults in ExposeData give the same values. A fresh install and a settings file missing a
 * key therefore end up alike.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace CorrosionAnomaly
{
    public class CorrosionSettings : ModSettings
    {
        public bool enableCorrosionSystem = true;
        public bool requireActiveMonolith = true;

        public bool affectModdedHumanlikes = true;
        public bool affectSlaves = false;
        public bool affectPrisoners = false;
        public bool affectChildren = false;

        public bool allowRecovery = true;
        public bool allowPermanentColonistLoss = false;

        /// <summary>
        /// Chances are probabilities from 0 to 1, one per break severity. The global multiplier is
        /// a separate factor, which the settings page limits to 0 to 5.
        /// </summary>
        public float minorBreakChance = 0.00f;
        public float majorBreakChance = 0.05f;
        public float extremeBreakChance = 0.15f;
        public float globalChanceMultiplier = 1.00f;

        public float warningDurationSeconds = 60f;
        public float postCorrosionTraumaDays = 3f;
        public float recoveredCooldownDays = 10f;

        public bool allowGhoul = true;
        public bool allowSightstealer = true;
        public bool allowFleshbeastVariants = true;
        public bool allowGorehulk = true;
        public bool allowChimera = false;
        public bool allowNoctol = false;
        public bool allowDevourer = false;
        public bool allowRevenant = false;
        public bool allowMetalhorror = false;

        /// <summary>
        /// Game ticks run 60 per second and 60000 per day. The default 60 seconds is 3600 ticks, 3
        /// days is 180000 and 10 days is 600000. Rounding keeps fractional slider values, so 0.5
        /// days gives 30000.
        /// </summary>
        public int WarningDurationTicks => Mathf.RoundToInt(warningDurationSeconds * 60f);
        public int PostCorrosionTraumaTicks => Mathf.RoundToInt(postCorrosionTraumaDays * 60000f);
        public int RecoveredCooldownTicks => Mathf.RoundToInt(recoveredCooldownDays * 60000f);

        /// <summary>
        /// Names are matched exactly and case-sensitively. Any name not listed, including null, is
        /// refused, so a creature type is unavailable until it is added here. The four fleshbeast
        /// names all follow the single fleshbeast toggle.
        /// </summary>
        public bool AllowsAnomalyDef(string defName)
        {
            switch (defName)
            {
                case "Ghoul": return allowGhoul;
                case "Sightstealer": return allowSightstealer;
                case "Gorehulk": return allowGorehulk;
                case "Chimera": return allowChimera;
                case "Noctol": return allowNoctol;
                case "Devourer": return allowDevourer;
                case "Revenant": return allowRevenant;
                case "Metalhorror": return allowMetalhorror;
                case "Fingerspike":
                case "Trispike":
                case "Toughspike":
                case "Bulbfreak":
                    return allowFleshbeastVariants;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Key strings must stay unchanged to keep reading existing settings files. Each default
        /// applies when its key is absent.
        /// </summary>
        public override void ExposeData()
        {
            Scribe_Values.Look(ref enableCorrosionSystem, "enableCorrosionSystem", true);
            Scribe_Values.Look(ref requireActiveMonolith, "requireActiveMonolith", true);

            Scribe_Values.Look(ref affectModdedHumanlikes, "affectModdedHumanlikes", true);
            Scribe_Values.Look(ref affectSlaves, "affectSlaves", false);
            Scribe_Values.Look(ref affectPrisoners, "affectPrisoners", false);
            Scribe_Values.Look(ref affectChildren, "affectChildren", false);

            Scribe_Values.Look(ref allowRecovery, "allowRecovery", true);
            Scribe_Values.Look(ref allowPermanentColonistLoss, "allowPermanentColonistLoss", false);

            Scribe_Values.Look(ref minorBreakChance, "minorBreakChance", 0.00f);
            Scribe_Values.Look(ref majorBreakChance, "majorBreakChance", 0.05f);
            Scribe_Values.Look(ref extremeBreakChance, "extremeBreakChance", 0.15f);
            Scribe_Values.Look(ref globalChanceMultiplier, "globalChanceMultiplier", 1.00f);

            Scribe_Values.Look(ref warningDurationSeconds, "warningDurationSeconds", 60f);
            Scribe_Values.Look(ref postCorrosionTraumaDays, "postCorrosionTraumaDays", 3f);
            Scribe_Values.Look(ref recoveredCooldownDays, "recoveredCooldownDays", 10f);

            Scribe_Values.Look(ref allowGhoul, "allowGhoul", true);
            Scribe_Values.Look(ref allowSightstealer, "allowSightstealer", true);
            Scribe_Values.Look(ref allowFleshbeastVariants, "allowFleshbeastVariants", true);
            Scribe_Values.Look(ref allowGorehulk, "allowGorehulk", true);
            Scribe_Values.Look(ref allowChimera, "allowChimera", false);
            Scribe_Values.Look(ref allowNoctol, "allowNoctol", false);
            Scribe_Values.Look(ref allowDevourer, "allowDevourer", false);
            Scribe_Values.Look(ref allowRevenant, "allowRevenant", false);
            Scribe_Values.Look(ref allowMetalhorror, "allowMetalhorror", false);

            base.ExposeData();
        }
    }
}
