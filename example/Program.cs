// Does the game's part through the stand-in host: loads the mod, shows its settings, plays a corrosion through.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

// Resolves four levels up from the build output folder; LoadMod expects About/About.xml under this
// root.
string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
// A fresh folder on every run means no settings file exists yet, so GetSettings falls back to
// defaults.
StandInHost.ConfigFolder = Path.Combine(Path.GetTempPath(), "ca-example-" + Guid.NewGuid());
// Fixing the seed makes the random rolls, and so the printed run, repeat.
StandInHost.Seed = 7;
Mod mod = StandInHost.LoadMod(root);
StandInHost.ShowModSettings(mod);

Map map = StandInHost.StartGame();
Monolith monolith = (Monolith)ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("VoidMonolith"));
GenSpawn.Spawn(monolith, new IntVec3(25, 0, 25), map);
monolith.GetGizmos().OfType<Command_Action>().First().action();
Pawn[] colonists = Enumerable.Range(0, 3).Select(i => PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed("Colonist"), Faction.OfPlayer)).ToArray();
for (int i = 0; i < colonists.Length; i++)
    GenSpawn.Spawn(colonists[i], new IntVec3(20 + i, 0, 20), map);

Pawn pawn = colonists[0];
HediffDef warning = DefDatabase<HediffDef>.GetNamed("CA_CorrosionManifesting");
// Loops until the warning hediff shows up, with n counting the breaks. A state still active blocks
// TryStartMentalState, so each pass clears it before starting a new berserk.
for (int n = 1; pawn.health.hediffSet.GetFirstHediffOfDef(warning) == null; n++)
{
    pawn.MentalState?.RecoverFromState();
    StandInHost.Tick(60);
    Console.WriteLine("Break " + n + " of " + pawn.LabelShortCap);
    pawn.mindState.mentalStateHandler.TryStartMentalState(DefDatabase<MentalStateDef>.GetNamed("Berserk"));
    StandInHost.Tick(60);
}
while (pawn.Spawned)
    StandInHost.Tick(60);

string save = Path.Combine(StandInHost.ConfigFolder, "map.xml");
StandInHost.SaveMap(save);
// LoadMap starts a new game, so pawn still points at the old object. That is why the wait below
// matches by thingIDNumber.
map = StandInHost.LoadMap(save);
Console.WriteLine("Reloaded the map from " + save);
// Single throws unless exactly one spawned pawn is outside the player faction.
Pawn creature = map.mapPawns.AllPawnsSpawned.Single(p => p.Faction != Faction.OfPlayer);
HealthUtility.DamageUntilDowned(creature);
Console.WriteLine(creature.LabelShortCap + " is downed");
while (!map.mapPawns.AllPawnsSpawned.Any(p => p.thingIDNumber == pawn.thingIDNumber))
    StandInHost.Tick(60);
