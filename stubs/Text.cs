// Stand-in for the game: translated strings, the log, letters, messages, randomness, sounds and flecks.
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace Verse
{
    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public override string ToString() => text;
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
    }

    public static class NamedArgumentUtility
    {
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static TaggedString Translate(this string key) => keyed.TryGetValue(key, out string text) ? text : key;

        public static TaggedString Translate(this string key, params NamedArgument[] args)
        {
            string text = key.Translate();
            foreach (NamedArgument a in args)
                text = text.Replace("{" + a.label + "}", (a.arg as Thing)?.LabelShortCap ?? a.arg?.ToString());
            return text;
        }
    }

    public static class Log
    {
        public static void Message(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("Warning: " + text);
        public static void Error(string text) => Console.WriteLine("Error: " + text);
    }

    public class Letter
    {
        public string label, text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();

        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            letters.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
            Console.WriteLine("Letter [" + textLetterDef + "] " + label + ": " + text + " (" + lookTargets + ")");
        }
    }

    public static class Messages
    {
        public static readonly List<string> received = new List<string>();

        /// <summary>
        /// This stub only records and prints the text and ignores historical. The game shows the
        /// message on screen and keeps historical ones in its message log.
        /// </summary>
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            received.Add(text);
            Console.WriteLine("Message [" + def + "] " + text + " (" + lookTargets + ")");
        }

        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, null, def, historical);
    }

    public static class Rand
    {
        private static Random random = new Random(0);
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class GenList
    {
        public static void Shuffle<T>(this IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Rand.Range(0, i + 1);
                T t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }
    }
}

namespace Verse.Sound
{
    public struct SoundInfo
    {
        public TargetInfo target;
        public static implicit operator SoundInfo(TargetInfo target) => new SoundInfo { target = target };
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) => Console.WriteLine("Sound " + soundDef + " at " + info.target.Cell);
        public static void PlayOneShotOnCamera(this SoundDef soundDef, Map onlyThisMap = null) => Console.WriteLine("Sound " + soundDef + " on camera");
    }
}

namespace RimWorld
{
    public static class FleckMaker
    {
        public static void Static(IntVec3 cell, Map map, FleckDef fleckDef, float scale = 1f) => Console.WriteLine("Fleck " + fleckDef + " at " + cell + " x" + scale);
    }
}
