/*
 * Tests a corrosion mod by driving it through StandInHost. Each test gets a fresh host: the mod is
 * loaded from the folder holding About/About.xml, randomness is seeded, and a map is started with
 * an activated monolith. The helpers build on each other. Colonist spawns a player pawn,
 * Manifesting breaks that pawn under a raised chance and ticks once so the warning appears, and
 * Converted ticks past the warning and returns the single non-player pawn. Settings, messages and
 * letters are static, and the assembly attribute runs the tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using CorrosionAnomaly;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    /// <summary>
    /// Computed once, when the class is first used, and shared by every test.
    /// </summary>
    private static readonly string Root = FindRoot();
    private Map map;

    /// <summary>
    /// Walks up from the test binaries until a folder contains About/About.xml. If no ancestor has
    /// it, GetDirectoryName reaches null at the root, Path.Combine throws, and the type initializer
    /// fails.
    /// </summary>
    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "About", "About.xml")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // The host loads the mod with a fresh config folder and starts a map with an activated monolith.
    public JobTests()
    {
        // A new temp folder per test means settings written by one test never reach another.
        // SettingsFileMissingKeyGivesDefault depends on this, because it expects exactly one xml
        // file there.
        StandInHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "ca-tests-" + Guid.NewGuid());
        StandInHost.LoadMod(Root);
        // Seed 1 makes the chance rolls and the creature pick repeat from run to run.
        StandInHost.Seed = 1;
        map = StandInHost.StartGame();
        Monolith monolith = (Monolith)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("VoidMonolith"));
        // Level 1 makes the monolith count as active; DormantMonolithIsNotActive sets it back to 0
        // to get the opposite.
        monolith.level = 1;
        GenSpawn.Spawn(monolith, new IntVec3(5, 0, 5), map);
    }

    private Pawn Colonist()
    {
        Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Colonist"), Faction.OfPlayer);
        // The colonist stands at (10, 0, 10), apart from the monolith at (5, 0, 5).
        GenSpawn.Spawn(pawn, new IntVec3(10, 0, 10), map);
        return pawn;
    }

    private static void Break(Pawn pawn) => pawn.mindState.mentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("Berserk"));

    private Pawn Manifesting()
    {
        // Multiplies every break chance by five; ChanceFollowsBreakSeverity shows the result is
        // capped at 1. This lets the seeded roll on the next tick manifest.
        CorrosionAnomalyMod.Settings.globalChanceMultiplier = 5f;
        Pawn pawn = Colonist();
        Break(pawn);
        // One tick lets the mod notice the break and add the warning hediff, letter and message.
        StandInHost.Tick();
        return pawn;
    }

    private Pawn Converted(Pawn pawn)
    {
        // Runs 60 ticks beyond the warning duration so the countdown surely ends.
        StandInHost.Tick(CorrosionAnomalyMod.Settings.WarningDurationTicks + 60);
        // Single throws on zero or several non-player pawns, so it also checks that exactly one
        // creature replaced the colonist.
        return map.mapPawns.AllPawnsSpawned.Single(p => p.Faction != Faction.OfPlayer);
    }

    [Fact]
    public void StartLoadsModDefsStringsAndSettings()
    {
        Assert.NotNull(LoadedModManager.GetMod<CorrosionAnomalyMod>());
        // The warning hediff needs a Disappears comp, because Pawn.Tick removes a hediff only
        // through that countdown.
        Assert.Contains(((HediffWithComps)HediffMaker.MakeHediff(CADefOf.CA_CorrosionManifesting, null)).comps, c => c is HediffComp_Disappears);
        Pawn pawn = Colonist();
        // On a missing key Translate returns the key itself, which holds no pawn name. Finding the
        // label therefore proves the mod's strings were loaded and {PAWN} was filled.
        Assert.Contains(pawn.LabelShortCap, (string)"CA_CorrosionManifesting_LetterText".Translate(pawn.Named("PAWN")));
    }

    [Fact]
    public void SettingsPageDrawsAndClicksAreStored()
    {
        Mod mod = LoadedModManager.GetMod<CorrosionAnomalyMod>();
        StandInHost.ShowModSettings(mod);
        // An untranslated key would be drawn as itself, so no label containing CA_ means every
        // settings label was translated.
        Assert.DoesNotContain(StandInHost.drawn, d => d.Key.Contains("CA_"));
        Rect children = StandInHost.drawn.First(d => d.Key.Contains("Affect children")).Value;
        // SkipWhile moves past the entries before the Global chance label, so the first Slider
        // after it is the multiplier's.
        Rect multiplier = StandInHost.drawn.SkipWhile(d => !d.Key.Contains("Global chance")).First(d => d.Key.StartsWith("Slider")).Value;
        StandInHost.QueueClick(children.center);
        // Clicks the horizontal middle of the slider; the test expects that point to store 2.5.
        StandInHost.QueueClick(new Vector2(multiplier.x + multiplier.width * 0.5f, multiplier.center.y));
        // The queued clicks are handled during this second draw. LoadMod then reads the settings
        // back from the config folder, so the asserts check stored values.
        StandInHost.ShowModSettings(mod);
        StandInHost.LoadMod(Root);
        Assert.True(CorrosionAnomalyMod.Settings.affectChildren);
        Assert.Equal(2.5f, CorrosionAnomalyMod.Settings.globalChanceMultiplier, 2);
    }

    [Fact]
    public void BreakRollsAndManifests()
    {
        Pawn pawn = Manifesting();
        Hediff warning = pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting);
        // The warning countdown is expected to start at 3600 + 600 = 4200 ticks.
        Assert.Equal(3600 + 600, ((HediffWithComps)warning).comps.OfType<HediffComp_Disappears>().Single().ticksToDisappear);
        Assert.Single(Find.LetterStack.letters);
        Assert.Single(Messages.received);
    }

    [Fact]
    public void CountdownCancelledWhenDowned()
    {
        Pawn pawn = Manifesting();
        // Downing the pawn during the warning must remove the hediff within 60 ticks and report
        // the stop in a message.
        HealthUtility.DamageUntilDowned(pawn);
        StandInHost.Tick(60);
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting));
        Assert.Contains(Messages.received, m => m.Contains("stopped"));
    }

    [Fact]
    public void ConversionReplacesColonistWithAllowedCreature()
    {
        Pawn pawn = Manifesting();
        IntVec3 cell = pawn.Position;
        Pawn creature = Converted(pawn);
        Assert.False(pawn.Spawned);
        // The colonist leaves the map with its break ended, and the creature takes its exact cell.
        Assert.Null(pawn.MentalState);
        Assert.Equal(cell, creature.Position);
        // The creature's kind is either allowed by the settings or the Fleshbeast kind.
        Assert.True(CorrosionAnomalyMod.Settings.AllowsAnomalyDef(creature.kindDef.defName) || creature.kindDef.defName == "Fleshbeast");
    }

    [Fact]
    public void DowningCreatureRecoversColonist()
    {
        Pawn pawn = Manifesting();
        Pawn creature = Converted(pawn);
        HealthUtility.DamageUntilDowned(creature);
        StandInHost.Tick(60);
        // Downing the creature brings the colonist back with both after-effect hediffs and a
        // Colonist recovered letter.
        Assert.True(pawn.Spawned);
        Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_PostCorrosionTrauma));
        Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_IdentityStabilized));
        Assert.Equal("Colonist recovered", Find.LetterStack.letters.Last().label);
    }

    [Fact]
    public void RecoveryTimersFollowSettingsAndRefreshDoesNotStack()
    {
        // 0.5 days gives 0.5 × 60000 = 30000 ticks, and 2 days gives 120000. The ranges below
        // allow for the 60 ticks already counted down.
        CorrosionAnomalyMod.Settings.postCorrosionTraumaDays = 0.5f;
        CorrosionAnomalyMod.Settings.recoveredCooldownDays = 2f;
        Pawn pawn = Manifesting();
        HealthUtility.DamageUntilDowned(Converted(pawn));
        StandInHost.Tick(60);
        Assert.InRange(Ticks(pawn, CADefOf.CA_PostCorrosionTrauma), 30000 - 60, 30000);
        Assert.InRange(Ticks(pawn, CADefOf.CA_IdentityStabilized), 120000 - 60, 120000);
        // A refresh resets the existing hediff's timer to 500 instead of adding a second copy.
        CorrosionUtility.AddOrRefreshHediff(pawn, CADefOf.CA_IdentityStabilized, 500);
        Assert.Single(pawn.health.hediffSet.hediffs, h => h.def == CADefOf.CA_IdentityStabilized);
        Assert.Equal(500, Ticks(pawn, CADefOf.CA_IdentityStabilized));
    }

    /// <summary>
    /// Throws if the hediff is missing, is not a HediffWithComps, or has no Disappears comp or more
    /// than one.
    /// </summary>
    private static int Ticks(Pawn pawn, HediffDef def) =>
        ((HediffWithComps)pawn.health.hediffSet.GetFirstHediffOfDef(def)).comps.OfType<HediffComp_Disappears>().Single().ticksToDisappear;

    [Fact]
    public void SavedRecordLoadsAndStillResolves()
    {
        Pawn pawn = Manifesting();
        Converted(pawn);
        string path = Path.Combine(StandInHost.ConfigFolder, "map.xml");
        // Saving and loading replaces the map field, so later lookups, and Converted, use the
        // reloaded map.
        StandInHost.SaveMap(path);
        map = StandInHost.LoadMap(path);
        Pawn creature = map.mapPawns.AllPawnsSpawned.Single(p => p.Faction != Faction.OfPlayer);
        HealthUtility.DamageUntilDowned(creature);
        StandInHost.Tick(60);
        // The loaded pawns are new objects, so the colonist is matched by thingIDNumber. An equal
        // label shows the link from creature to colonist survived the load.
        Pawn back = map.mapPawns.AllPawnsSpawned.Single(p => p.thingIDNumber == pawn.thingIDNumber);
        Assert.Equal(pawn.LabelShortCap, back.LabelShortCap);
    }

    [Theory]
    [InlineData("Wander_Berserk", 0.15f)]
    [InlineData("Wander_Sad", 0f)]
    [InlineData("Tantrum", 0.05f)]
    public void ChanceFollowsBreakSeverity(string state, float chance)
    {
        Pawn pawn = Colonist();
        // The chance depends only on the state's defName. Tantrum is 0.05 and becomes 0.5 at ×10,
        // Berserk is 0.15 and becomes 1.5, capped to 1, and Sad stays 0.
        pawn.mindState.mentalStateHandler.TryStartMentalState(new MentalStateDef { defName = state });
        Assert.Equal(chance, CorrosionUtility.GetChanceForMentalState(pawn), 3);
        CorrosionAnomalyMod.Settings.globalChanceMultiplier = 10f;
        Assert.Equal(Math.Min(1f, chance * 10f), CorrosionUtility.GetChanceForMentalState(pawn), 3);
    }

    [Fact]
    public void TargetRules()
    {
        CorrosionSettings s = CorrosionAnomalyMod.Settings;
        Pawn pawn = Colonist();
        Func<bool> valid = () => CorrosionUtility.IsValidCorrosionTarget(pawn, map);
        Assert.True(valid());
        s.enableCorrosionSystem = false;
        Assert.False(valid());
        s.enableCorrosionSystem = true;
        // The age boundary: 12 years is rejected, 13 is accepted.
        pawn.ageTracker.AgeBiologicalTicks = 12 * 3600000L;
        Assert.False(valid());
        pawn.ageTracker.AgeBiologicalTicks = 13 * 3600000L;
        Assert.True(valid());
        pawn.guestStatus = GuestStatus.Slave;
        Assert.False(valid());
        // A colony prisoner keeps its own faction.
        pawn.guestStatus = GuestStatus.Prisoner;
        // A prisoner of another faction is rejected until affectPrisoners is set. Clearing
        // guestStatus then leaves a foreign non-prisoner, which is rejected again.
        pawn.SetFaction(Find.FactionManager.AllFactionsListForReading.First(f => !f.def.isPlayer));
        Assert.False(valid());
        s.affectPrisoners = true;
        Assert.True(valid());
        pawn.guestStatus = null;
        Assert.False(valid());
        pawn.SetFaction(Faction.OfPlayer);
        // Each of the three corrosion hediffs blocks targeting on its own; removing it restores
        // eligibility for the next one.
        foreach (HediffDef def in new[] { CADefOf.CA_CorrosionManifesting, CADefOf.CA_PostCorrosionTrauma, CADefOf.CA_IdentityStabilized })
        {
            CorrosionUtility.AddOrRefreshHediff(pawn, def, 100);
            Assert.False(valid());
            CorrosionUtility.RemoveHediff(pawn, def);
        }
        // A humanlike race under another defName counts as a modded humanlike, which the
        // affectModdedHumanlikes setting governs.
        pawn.def = new ThingDef { defName = "Alien", race = new RaceProperties { humanlike = true } };
        Assert.True(valid());
        s.affectModdedHumanlikes = false;
        Assert.False(valid());
        s.affectModdedHumanlikes = true;
        // A race that is not humanlike is rejected even while modded humanlikes are allowed.
        pawn.def.race.humanlike = false;
        Assert.False(valid());
    }

    [Fact]
    public void MonolithRequiredAndReadFromItsState()
    {
        // Without the constructor's monolith the colonist is not a target until
        // requireActiveMonolith is turned off.
        map.listerThings.AllThings.Single(t => t is Monolith).Destroy();
        Pawn pawn = Colonist();
        Assert.False(CorrosionUtility.IsValidCorrosionTarget(pawn, map));
        CorrosionAnomalyMod.Settings.requireActiveMonolith = false;
        Assert.True(CorrosionUtility.IsValidCorrosionTarget(pawn, map));
        // A thing of another class counts as an active monolith only once its isActive field is
        // true, and later a comp counts once its wasActivated field is true.
        FlagMonolith flagged = new FlagMonolith { def = new ThingDef { defName = "OtherMonolith" } };
        GenSpawn.Spawn(flagged, new IntVec3(5, 0, 5), map);
        Assert.False(CorrosionUtility.HasActiveMonolith(map));
        flagged.isActive = true;
        Assert.True(CorrosionUtility.HasActiveMonolith(map));
        // Destroying the flagged thing leaves only the comp-carrying thing to decide the next two
        // asserts.
        flagged.Destroy();
        ThingWithComps withComp = new ThingWithComps { def = flagged.def };
        FlagComp comp = new FlagComp();
        withComp.AllComps.Add(comp);
        GenSpawn.Spawn(withComp, new IntVec3(5, 0, 5), map);
        Assert.False(CorrosionUtility.HasActiveMonolith(map));
        comp.wasActivated = true;
        Assert.True(CorrosionUtility.HasActiveMonolith(map));
    }

    /// <summary>
    /// These types exist only to carry the field names the activity check reads.
    /// </summary>
    private class FlagMonolith : Thing { public bool isActive; }
    private class FlagComp : ThingComp { public bool wasActivated; }

    [Fact]
    public void DormantMonolithIsNotActive()
    {
        ((Monolith)map.listerThings.AllThings.Single(t => t is Monolith)).level = 0;
        // The dormant level 0 both fails the activity check and blocks targeting.
        Assert.False(CorrosionUtility.HasActiveMonolith(map));
        Assert.False(CorrosionUtility.IsValidCorrosionTarget(Colonist(), map));
    }

    [Theory]
    [InlineData("down", false, false, false)]
    [InlineData("down", true, true, true)]
    [InlineData("kill", false, false, false)]
    [InlineData("kill", true, true, false)]
    [InlineData("kill", true, false, true)]
    [InlineData("destroy", false, false, false)]
    [InlineData("destroy", true, true, false)]
    [InlineData("destroy", true, false, true)]
    public void ResolutionFollowsRecoverySettings(string end, bool allowRecovery, bool allowLoss, bool recovered)
    {
        // Per the table, downing recovers the colonist whenever recovery is allowed. Killing or
        // destroying recovers it only when recovery is allowed and permanent loss is not.
        // Otherwise the colonist is destroyed.
        CorrosionAnomalyMod.Settings.allowRecovery = allowRecovery;
        CorrosionAnomalyMod.Settings.allowPermanentColonistLoss = allowLoss;
        Pawn pawn = Manifesting();
        Pawn creature = Converted(pawn);
        if (end == "down")
            HealthUtility.DamageUntilDowned(creature);
        else if (end == "kill")
            creature.Kill();
        else
            creature.Destroy();
        StandInHost.Tick(60);
        Assert.Equal(recovered, pawn.Spawned);
        Assert.Equal(!recovered, pawn.Destroyed);
    }

    [Fact]
    public void NoAllowedKindKeepsColonist()
    {
        CorrosionSettings s = CorrosionAnomalyMod.Settings;
        // The chained assignment turns off all four creature kinds at once.
        s.allowGhoul = s.allowSightstealer = s.allowFleshbeastVariants = s.allowGorehulk = false;
        Pawn pawn = Manifesting();
        // With no kind to convert into, the colonist stays and a No allowed creature message is
        // sent.
        StandInHost.Tick(s.WarningDurationTicks + 60);
        Assert.True(pawn.Spawned);
        Assert.Contains(Messages.received, m => m.Contains("No allowed creature"));
    }

    [Fact]
    public void CountdownDroppedWhenWarningRemoved()
    {
        Pawn pawn = Manifesting();
        // Removing the warning by hand drops the pending conversion, so the colonist is still
        // spawned afterwards.
        CorrosionUtility.RemoveHediff(pawn, CADefOf.CA_CorrosionManifesting);
        StandInHost.Tick(CorrosionAnomalyMod.Settings.WarningDurationTicks + 60);
        Assert.True(pawn.Spawned);
    }

    [Fact]
    public void SecondBreakRollsOnlyAfterFirstEnded()
    {
        // With the multiplier at 0 the first break's roll fails. Raising it to 5 during that same
        // break must not roll again. Only a new break after RecoverFromState and a tick rolls and
        // manifests.
        CorrosionAnomalyMod.Settings.globalChanceMultiplier = 0f;
        Pawn pawn = Colonist();
        Break(pawn);
        StandInHost.Tick(60);
        CorrosionAnomalyMod.Settings.globalChanceMultiplier = 5f;
        StandInHost.Tick(60);
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting));
        pawn.MentalState.RecoverFromState();
        StandInHost.Tick(60);
        Break(pawn);
        StandInHost.Tick(60);
        Assert.NotNull(pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting));
    }

    [Fact]
    public void CountdownGoesOnAfterLoad()
    {
        Pawn pawn = Manifesting();
        string path = Path.Combine(StandInHost.ConfigFolder, "map.xml");
        StandInHost.SaveMap(path);
        map = StandInHost.LoadMap(path);
        // Conversion still happens on the reloaded map, so the countdown survived the save.
        Converted(pawn);
        Assert.DoesNotContain(map.mapPawns.AllPawnsSpawned, p => p.thingIDNumber == pawn.thingIDNumber);
    }

    [Fact]
    public void SettingsFileMissingKeyGivesDefault()
    {
        CorrosionAnomalyMod.Settings.affectSlaves = true;
        CorrosionAnomalyMod.Settings.allowGhoul = false;
        CorrosionAnomalyMod.Settings.Write();
        string file = Directory.GetFiles(StandInHost.ConfigFolder, "*.xml").Single();
        System.Xml.Linq.XDocument doc = System.Xml.Linq.XDocument.Load(file);
        // Removing the allowGhoul element makes the reload fall back to its default, true, even
        // though false was written. affectSlaves is still read from the file.
        doc.Descendants("allowGhoul").Single().Remove();
        doc.Save(file);
        StandInHost.LoadMod(Root);
        Assert.True(CorrosionAnomalyMod.Settings.affectSlaves);
        Assert.True(CorrosionAnomalyMod.Settings.allowGhoul);
    }

    [Fact]
    public void AnesthesiaCancelsCountdown()
    {
        Pawn pawn = Manifesting();
        // An anesthetic hediff stops the countdown within 60 ticks.
        pawn.health.AddHediff(HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("Anesthetic"), pawn));
        StandInHost.Tick(60);
        Assert.Null(pawn.health.hediffSet.GetFirstHediffOfDef(CADefOf.CA_CorrosionManifesting));
    }
}
