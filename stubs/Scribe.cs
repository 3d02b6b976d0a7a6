// Stand-in for the game: Scribe saves IExposables to XML and loads them back in the game's three passes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Verse
{
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }

    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlDocument doc;
        internal static XmlElement cur;
        private static readonly Dictionary<string, Thing> loadedThings = new Dictionary<string, Thing>();

        public static void SaveTo(string path, string rootName, Action expose)
        {
            doc = new XmlDocument();
            cur = (XmlElement)doc.AppendChild(doc.CreateElement(rootName));
            mode = LoadSaveMode.Saving;
            try { expose(); }
            finally { mode = LoadSaveMode.Inactive; }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            doc.Save(path);
        }

        // Every ExposeData runs in each pass; references resolve once all things are loaded.
        public static void LoadFrom(string path, Action expose)
        {
            doc = new XmlDocument();
            doc.Load(path);
            loadedThings.Clear();
            try
            {
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.LoadingVars, LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    cur = doc.DocumentElement;
                    expose();
                }
            }
            finally { mode = LoadSaveMode.Inactive; }
        }

        internal static XmlElement Add(string label) => (XmlElement)cur.AppendChild(doc.CreateElement(label));

        internal static bool Enter(string label)
        {
            XmlElement node = mode == LoadSaveMode.Saving ? Add(label) : cur[label];
            if (node == null)
                return false;
            cur = node;
            return true;
        }

        internal static void Exit() => cur = (XmlElement)cur.ParentNode;

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static object Parse(Type type, string text)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(IntVec3))
                return IntVec3.FromString(text);
            if (type == typeof(IntRange))
            {
                string[] parts = text.Split('~');
                return new IntRange(int.Parse(parts[0]), int.Parse(parts[parts.Length - 1]));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static void WriteDeep(object obj, string label, Type declared)
        {
            XmlElement node = Add(label);
            if (obj.GetType() != declared)
                node.SetAttribute("Class", obj.GetType().FullName);
            Expose(obj, node);
        }

        internal static object Make(Type type, XmlElement node, object[] ctorArgs)
        {
            string cls = node.GetAttribute("Class");
            Type made = cls == "" ? type : StandInHost.FindType(cls);
            return Expose(Activator.CreateInstance(made, ctorArgs.Length == 0 ? null : ctorArgs), node);
        }

        internal static object Expose(object obj, XmlElement node)
        {
            XmlElement parent = cur;
            cur = node;
            ((IExposable)obj).ExposeData();
            cur = parent;
            if (mode == LoadSaveMode.LoadingVars && obj is Thing thing)
                loadedThings[thing.GetUniqueLoadID()] = thing;
            return obj;
        }

        internal static Thing Resolve(string id) => loadedThings.TryGetValue(id, out Thing thing) ? thing : null;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T), bool forceSave = false)
        {
            // defaultValue and forceSave are ignored when saving, and any non-null value is
            // written. The game skips a value equal to its default unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving && value != null)
                Scribe.Add(label).InnerText = Scribe.Text(value);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement node = Scribe.cur[label];
                value = node == null ? defaultValue : (T)Scribe.Parse(typeof(T), node.InnerText);
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            string defName = value?.defName;
            Scribe_Values.Look(ref defName, label);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = defName == null ? null : DefDatabase<T>.GetNamed(defName);
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs)
        {
            XmlElement node = Scribe.cur[label];
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null target writes no element here; the game writes one marked IsNull.
                if (target != null)
                    Scribe.WriteDeep(target, label, typeof(T));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                target = node == null ? default(T) : (T)Scribe.Make(typeof(T), node, ctorArgs);
            else if (node != null && target != null)
                Scribe.Expose(target, node);
        }
    }

    public static class Scribe_References
    {
        /// <summary>
        /// References here reach only things exposed deep in the same file, keyed by load ID during
        /// LoadingVars. The game resolves any ILoadReferenceable.
        /// </summary>
        public static void Look<T>(ref T refee, string label, bool saveDestroyedThings = false) where T : Thing
        {
            if (Scribe.mode == LoadSaveMode.Saving && refee != null && (saveDestroyedThings || !refee.Destroyed))
                Scribe.Add(label).InnerText = refee.GetUniqueLoadID();
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
                refee = Scribe.cur[label] == null ? null : Scribe.Resolve(Scribe.cur[label].InnerText) as T;
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving && list == null || !Scribe.Enter(label))
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                    list = null;
                return;
            }
            List<XmlElement> items = Scribe.cur.ChildNodes.OfType<XmlElement>().ToList();
            if (Scribe.mode == LoadSaveMode.Saving)
                foreach (T item in list)
                {
                    // Any mode but Deep is written and read as plain text here. The game saves
                    // Reference items by load ID and Def items by defName.
                    if (lookMode == LookMode.Deep)
                        Scribe.WriteDeep(item, "li", typeof(T));
                    else
                        Scribe.Add("li").InnerText = Scribe.Text(item);
                }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                list = items.Select(li => lookMode == LookMode.Deep ? (T)Scribe.Make(typeof(T), li, ctorArgs) : (T)Scribe.Parse(typeof(T), li.InnerText)).ToList();
            else if (lookMode == LookMode.Deep)
                for (int i = 0; i < list.Count; i++)
                    Scribe.Expose(list[i], items[i]);
            Scribe.Exit();
        }

        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode, ref List<K> keysWorkingList, ref List<V> valuesWorkingList)
        {
            if (Scribe.mode == LoadSaveMode.Saving && dict == null || !Scribe.Enter(label))
            {
                if (Scribe.mode == LoadSaveMode.LoadingVars)
                    dict = null;
                return;
            }
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                keysWorkingList = dict.Keys.ToList();
                valuesWorkingList = dict.Values.ToList();
            }
            Look(ref keysWorkingList, "keys", keyLookMode);
            Look(ref valuesWorkingList, "values", valueLookMode);
            Scribe.Exit();
            if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                dict = new Dictionary<K, V>();
                for (int i = 0; i < keysWorkingList.Count; i++)
                    dict[keysWorkingList[i]] = valuesWorkingList[i];
            }
        }
    }
}
