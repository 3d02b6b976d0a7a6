/*
 * Registers the mod's settings object, draws its options page, and gives typed access to three
 * hediff definitions used by the corrosion logic. The constructor loads the saved
 * CorrosionSettings into a static field that other code reads. The settings window lays out
 * toggles and sliders inside a scroll view and binds each control by ref directly to a settings
 * field. It writes the settings back at the end of every draw.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace CorrosionAnomaly
{
    /// <summary>
    /// Each property runs a DefDatabase lookup by name on every access and does not cache the
    /// result. It must only be read after defs are loaded.
    /// </summary>
    public static class CADefOf
    {
        public static HediffDef CA_CorrosionManifesting => DefDatabase<HediffDef>.GetNamed("CA_CorrosionManifesting");
        public static HediffDef CA_PostCorrosionTrauma => DefDatabase<HediffDef>.GetNamed("CA_PostCorrosionTrauma");
        public static HediffDef CA_IdentityStabilized => DefDatabase<HediffDef>.GetNamed("CA_IdentityStabilized");
    }

    public class CorrosionAnomalyMod : Mod
    {
        /// <summary>
        /// Assigned once in the constructor. The window below edits this same instance in place, so
        /// readers see a change as soon as it is made, before it is written out.
        /// </summary>
        public static CorrosionSettings Settings;

        private Vector2 scrollPosition;

        public CorrosionAnomalyMod(ModContentPack content) : base(content)
        {
            Settings = GetSettings<CorrosionSettings>();
        }

        public override string SettingsCategory()
        {
            return "Corrosion / Anomaly";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // The scrollable area is 16 pixels narrower than the window to leave room for the
            // vertical scrollbar. Its fixed 1050-pixel height must stay larger than the total
            // height of all rows, or the last rows fall outside the scroll range.
            Rect viewRect = new Rect(0f, 0f, inRect.width - 16f, 1050f);
            Widgets.BeginScrollView(inRect, ref scrollPosition, viewRect);

            Listing_Standard listing = new Listing_Standard();
            listing.Begin(viewRect);

            listing.Label("CA_Settings_General".Translate());
            listing.CheckboxLabeled(
                "CA_EnableCorrosionSystem".Translate(),
                ref Settings.enableCorrosionSystem,
                "CA_EnableCorrosionSystem_Tip".Translate()
            );
            listing.CheckboxLabeled(
                "CA_RequireActiveMonolith".Translate(),
                ref Settings.requireActiveMonolith,
                "CA_RequireActiveMonolith_Tip".Translate()
            );
            listing.GapLine();

            listing.Label("CA_Settings_Targets".Translate());
            listing.CheckboxLabeled(
                "CA_AffectModdedHumanlikes".Translate(),
                ref Settings.affectModdedHumanlikes,
                "CA_AffectModdedHumanlikes_Tip".Translate()
            );
            listing.CheckboxLabeled(
                "CA_AffectSlaves".Translate(),
                ref Settings.affectSlaves,
                "CA_AffectSlaves_Tip".Translate()
            );
            listing.CheckboxLabeled(
                "CA_AffectPrisoners".Translate(),
                ref Settings.affectPrisoners,
                "CA_AffectPrisoners_Tip".Translate()
            );
            listing.CheckboxLabeled(
                "CA_AffectChildren".Translate(),
                ref Settings.affectChildren,
                "CA_AffectChildren_Tip".Translate()
            );
            listing.GapLine();

            listing.Label("CA_Settings_Chances".Translate());
            // The value text is built from the field before the slider runs, so while dragging it
            // shows the value as it stood at the start of this draw. Percent turns 0.05 into "5%".
            DrawSlider(listing, "CA_MinorBreakChance".Translate(), ref Settings.minorBreakChance, 0f, 1f, Percent(Settings.minorBreakChance));
            DrawSlider(listing, "CA_MajorBreakChance".Translate(), ref Settings.majorBreakChance, 0f, 1f, Percent(Settings.majorBreakChance));
            DrawSlider(listing, "CA_ExtremeBreakChance".Translate(), ref Settings.extremeBreakChance, 0f, 1f, Percent(Settings.extremeBreakChance));
            // The multiplier spans 0 to 5 and is shown as a percentage, so 1.25 reads as "125%".
            DrawSlider(listing, "CA_GlobalChanceMultiplier".Translate(), ref Settings.globalChanceMultiplier, 0f, 5f, Mathf.RoundToInt(Settings.globalChanceMultiplier * 100f) + "%");
            listing.GapLine();

            listing.Label("CA_Settings_Durations".Translate());
            // Each duration slider has its own range; for example, the warning lasts 10 to 180
            // seconds. The conversion of these values to ticks lives on CorrosionSettings.
            DrawSlider(listing, "CA_WarningDuration".Translate(), ref Settings.warningDurationSeconds, 10f, 180f, Mathf.RoundToInt(Settings.warningDurationSeconds) + "s");
            DrawSlider(listing, "CA_TraumaDuration".Translate(), ref Settings.postCorrosionTraumaDays, 0.5f, 15f, Settings.postCorrosionTraumaDays.ToString("0.0") + " days");
            DrawSlider(listing, "CA_CooldownDuration".Translate(), ref Settings.recoveredCooldownDays, 1f, 30f, Settings.recoveredCooldownDays.ToString("0.0") + " days");
            listing.GapLine();

            listing.Label("CA_Settings_Recovery".Translate());
            listing.CheckboxLabeled(
                "CA_AllowRecovery".Translate(),
                ref Settings.allowRecovery,
                "CA_AllowRecovery_Tip".Translate()
            );
            listing.CheckboxLabeled(
                "CA_AllowPermanentLoss".Translate(),
                ref Settings.allowPermanentColonistLoss,
                "CA_AllowPermanentLoss_Tip".Translate()
            );
            listing.GapLine();

            listing.Label("CA_Settings_AllowedAnomalies".Translate());
            // These labels are literal names and are not translated. The fleshbeast toggle covers
            // several creature defs at once, as AllowsAnomalyDef shows.
            listing.CheckboxLabeled("Ghoul", ref Settings.allowGhoul, "CA_Anomaly_Ghoul_Tip".Translate());
            listing.CheckboxLabeled("Sightstealer", ref Settings.allowSightstealer, "CA_Anomaly_Sightstealer_Tip".Translate());
            listing.CheckboxLabeled("Fleshbeast variants", ref Settings.allowFleshbeastVariants, "CA_Anomaly_Fleshbeast_Tip".Translate());
            listing.CheckboxLabeled("Gorehulk", ref Settings.allowGorehulk, "CA_Anomaly_Gorehulk_Tip".Translate());
            listing.CheckboxLabeled("Chimera", ref Settings.allowChimera, "CA_Anomaly_Chimera_Tip".Translate());
            listing.CheckboxLabeled("Noctol", ref Settings.allowNoctol, "CA_Anomaly_Noctol_Tip".Translate());
            listing.CheckboxLabeled("Metalhorror", ref Settings.allowMetalhorror, "CA_Anomaly_Metalhorror_Tip".Translate());
            listing.CheckboxLabeled("Devourer", ref Settings.allowDevourer, "CA_Anomaly_Devourer_Tip".Translate());
            listing.CheckboxLabeled("Revenant", ref Settings.allowRevenant, "CA_Anomaly_Revenant_Tip".Translate());

            listing.End();
            Widgets.EndScrollView();

            // Because the settings are written on every call, a change is stored without closing
            // the window, at the cost of a write each time the window is drawn.
            Settings.Write();
        }

        /// <summary>
        /// Splits a 30-pixel row into a label across the left 55% and a slider from 58% to 98% of
        /// the width, then adds a 4-pixel gap. The slider's return value overwrites the ref
        /// argument, so the caller's setting changes in place.
        /// </summary>
        private static void DrawSlider(Listing_Standard listing, string label, ref float value, float min, float max, string valueLabel)
        {
            Rect row = listing.GetRect(30f);
            Rect labelRect = new Rect(row.x, row.y, row.width * 0.55f, row.height);
            Rect sliderRect = new Rect(row.x + row.width * 0.58f, row.y, row.width * 0.40f, row.height);

            Widgets.Label(labelRect, label + ": " + valueLabel);
            value = Widgets.HorizontalSlider(sliderRect, value, min, max, false, null, null, null);
            listing.Gap(4f);
        }

        private static string Percent(float value)
        {
            return Mathf.RoundToInt(value * 100f) + "%";
        }
    }
}
