// Stand-in for the game: the host that loads a mod folder, runs a game on one map, saves it and shows the settings dialog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir, Name, PackageId;
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }

        protected Mod(ModContentPack content) { Content = content; }

        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }

        // Read once from the config folder, defaults when there is no file.
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                ModSettings read = null;
                if (File.Exists(SettingsPath(typeof(T))))
                    Scribe.LoadFrom(SettingsPath(typeof(T)), () => Scribe_Deep.Look(ref read, "ModSettings"));
                modSettings = read as T ?? new T();
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }

        /// <summary>
        /// The game names this file after the Mod subclass, not after the settings type as here.
        /// </summary>
        internal string SettingsPath(Type type) => Path.Combine(StandInHost.ConfigFolder, "Mod_" + Content.PackageId + "_" + type.Name + ".xml");
    }

    public class ModSettings : IExposable
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write()
        {
            ModSettings self = this;
            Scribe.SaveTo(Mod.SettingsPath(GetType()), "SettingsBlock", () => Scribe_Deep.Look(ref self, "ModSettings"));
        }
    }

    public static class LoadedModManager
    {
        internal static readonly List<Mod> mods = new List<Mod>();
        public static T GetMod<T>() where T : Mod => mods.OfType<T>().FirstOrDefault();
    }

    public class TickManager
    {
        internal int ticksGame;
        public int TicksGame => ticksGame;
    }

    public class Game
    {
        public TickManager tickManager = new TickManager();
        public LetterStack letterStack = new LetterStack();
        public FactionManager factionManager = new FactionManager();
        public Map map;
    }

    public static class Find
    {
        internal static Game game;
        public static TickManager TickManager => game?.tickManager;
        public static LetterStack LetterStack => game?.letterStack;
        public static FactionManager FactionManager => game?.factionManager;
        public static Map CurrentMap => game?.map;
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def)
        {
            // Unlike the game, this takes no stuff and runs no PostMake on the new thing.
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(Thing));
            thing.def = def;
            return thing;
        }
    }

    public static class StandInHost
    {
        public static string ConfigFolder = Environment.GetEnvironmentVariable("STANDIN_CONFIG") ?? Path.Combine(Path.GetTempPath(), "standin-config");
        public static readonly List<KeyValuePair<string, Rect>> drawn = new List<KeyValuePair<string, Rect>>();
        internal static readonly List<Action> defClearers = new List<Action>();
        private static readonly List<Vector2> queuedClicks = new List<Vector2>();
        private static List<Vector2> clicks = new List<Vector2>();
        private static List<Assembly> assemblies = new List<Assembly> { typeof(StandInHost).Assembly };

        public static int Seed { set => Rand.Seed = value; }

        // Loads the mod folder as the game does: assemblies and Mod classes, then defs (core first), strings and DefOfs.
        public static Mod LoadMod(string rootDir)
        {
            defClearers.ForEach(clear => clear());
            Translator.keyed.Clear();
            LoadedModManager.mods.Clear();
            XmlElement about = LoadXml(Path.Combine(rootDir, "About", "About.xml"));
            ModContentPack content = new ModContentPack { RootDir = rootDir, Name = about["name"]?.InnerText, PackageId = about["packageId"]?.InnerText };
            assemblies = new List<Assembly> { typeof(StandInHost).Assembly };
            assemblies.AddRange(Files(rootDir, "Assemblies", "*.dll").Select(LoadAssembly));
            foreach (Type type in Subclasses(typeof(Mod)))
                LoadedModManager.mods.Add((Mod)Activator.CreateInstance(type, content));
            XmlDocument core = new XmlDocument();
            core.Load(typeof(StandInHost).Assembly.GetManifestResourceStream("Core.xml"));
            LoadDefs(new[] { core.DocumentElement }.Concat(Files(rootDir, "Defs", "*.xml").Select(LoadXml)));
            foreach (XmlElement keyed in Files(rootDir, "Languages/English/Keyed", "*.xml").Select(LoadXml))
                foreach (XmlElement entry in keyed.ChildNodes.OfType<XmlElement>())
                    Translator.keyed[entry.Name] = entry.InnerText;
            // Only types in the stub's own assembly whose names end in DefOf are filled. The game
            // fills every class marked with the DefOf attribute in all loaded assemblies, mod ones
            // included.
            foreach (Type defOf in assemblies[0].GetTypes().Where(t => t.Name.EndsWith("DefOf")))
                foreach (FieldInfo field in defOf.GetFields())
                    field.SetValue(null, GetDef(field.FieldType, field.Name));
            return LoadedModManager.mods.FirstOrDefault();
        }

        private static IEnumerable<string> Files(string rootDir, string folder, string pattern)
        {
            string dir = Path.Combine(rootDir, folder);
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).OrderBy(f => f) : Enumerable.Empty<string>();
        }

        private static XmlElement LoadXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc.DocumentElement;
        }

        // The tests reference the mod project; a second copy would hold a second set of statics.
        private static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null)
                return loaded;
            try { return Assembly.Load(name); }
            catch (IOException) { return Assembly.LoadFrom(path); }
        }

        private static IEnumerable<Type> Subclasses(Type baseType) =>
            assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(baseType) && !t.IsAbstract);

        internal static Type FindType(string name) =>
            assemblies.Select(a => a.GetType(name) ?? a.GetTypes().FirstOrDefault(t => t.Name == name)).FirstOrDefault(t => t != null)
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

        private static Def GetDef(Type type, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(type).GetMethod("GetNamed").Invoke(null, new object[] { defName, true });

        // All defs are registered by name first, so fields can refer to any def by its defName.
        private static void LoadDefs(IEnumerable<XmlElement> roots)
        {
            List<KeyValuePair<Def, XmlElement>> read = new List<KeyValuePair<Def, XmlElement>>();
            foreach (XmlElement node in roots.SelectMany(r => r.ChildNodes.OfType<XmlElement>()))
            {
                Type type = FindType(node.Name);
                if (type == null || !type.IsSubclassOf(typeof(Def)))
                {
                    Log.Error("Unknown def type " + node.Name);
                    continue;
                }
                Def def = (Def)Activator.CreateInstance(type);
                def.defName = node["defName"]?.InnerText;
                typeof(DefDatabase<>).MakeGenericType(type).GetMethod("Add").Invoke(null, new object[] { def });
                read.Add(new KeyValuePair<Def, XmlElement>(def, node));
            }
            foreach (KeyValuePair<Def, XmlElement> pair in read)
                Fill(pair.Key, pair.Value);
        }

        private static void Fill(object obj, XmlElement node)
        {
            foreach (XmlElement child in node.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo field = obj.GetType().GetField(child.Name);
                if (field == null)
                    Log.Error("No field " + child.Name + " in " + obj.GetType().Name);
                else
                    field.SetValue(obj, Read(field.FieldType, child));
            }
        }

        private static object Read(Type type, XmlElement node)
        {
            if (node.GetAttribute("Class") != "")
                type = FindType(node.GetAttribute("Class"));
            string text = node.InnerText.Trim();
            if (type == typeof(Type))
                return FindType(text);
            if (type.IsSubclassOf(typeof(Def)))
                return GetDef(type, text);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in node.ChildNodes.OfType<XmlElement>())
                    list.Add(Read(type.GetGenericArguments()[0], li));
                return list;
            }
            if (type.IsClass && type != typeof(string))
            {
                object obj = Activator.CreateInstance(type);
                Fill(obj, node);
                return obj;
            }
            return Scribe.Parse(type, text);
        }

        // A new game with one map, which holds one of each MapComponent of the loaded assemblies.
        public static Map StartGame()
        {
            Messages.received.Clear();
            Map map = new Map();
            Find.game = new Game { map = map };
            foreach (Type type in Subclasses(typeof(MapComponent)))
                map.components.Add((MapComponent)Activator.CreateInstance(type, map));
            return map;
        }

        public static void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++)
            {
                Find.game.tickManager.ticksGame++;
                // Every thing gets Tick on each tick here; the game ticks things by their def's
                // ticker type, some rarely or never.
                Find.CurrentMap.listerThings.AllThings.ToList().ForEach(t => t.Tick());
                Find.CurrentMap.components.ForEach(c => c.MapComponentTick());
            }
        }

        public static void SaveMap(string path) => ScribeMap(path, true);

        public static Map LoadMap(string path) => ScribeMap(path, false);

        private static Map ScribeMap(string path, bool saving)
        {
            Map map = saving ? Find.CurrentMap : StartGame();
            int ticks = Find.TickManager.TicksGame;
            List<Thing> things = map.listerThings.AllThings.ToList();
            Action expose = () =>
            {
                Scribe_Values.Look(ref ticks, "ticks");
                Scribe_Collections.Look(ref things, "things", LookMode.Deep);
                Scribe_Collections.Look(ref map.components, "components", LookMode.Deep, map);
            };
            if (saving)
            {
                Scribe.SaveTo(path, "map", expose);
                return map;
            }
            Scribe.LoadFrom(path, expose);
            Find.game.tickManager.ticksGame = ticks;
            things.ForEach(t => GenSpawn.Spawn(t, t.Position, map));
            return map;
        }

        public static void QueueClick(Vector2 point) => queuedClicks.Add(point);

        // The mod's settings dialog: its title, then one draw of its contents per frame.
        public static void ShowModSettings(Mod mod, int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                clicks = new List<Vector2>(queuedClicks);
                queuedClicks.Clear();
                drawn.Clear();
                Console.WriteLine("== " + mod.SettingsCategory() + " ==");
                mod.DoSettingsWindowContents(new Rect(18f, 52f, 864f, 584f));
            }
        }

        internal static void Draw(string line, Rect rect)
        {
            drawn.Add(new KeyValuePair<string, Rect>(line, rect));
            Console.WriteLine(line + " " + rect);
        }

        internal static bool Clicked(Rect rect, out Vector2 point)
        {
            int i = clicks.FindIndex(rect.Contains);
            point = i < 0 ? default(Vector2) : clicks[i];
            if (i >= 0)
                clicks.RemoveAt(i);
            return i >= 0;
        }
    }
}
