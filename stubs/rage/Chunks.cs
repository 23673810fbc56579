// Stand-in for the rage tools library's chunk types and generic enum parsing, written from the
// calls in src/BankBuilder.cs.
using System;
using System.Linq;

namespace rage
{
    public static class Chunks
    {
        /// <summary>The chunk tags; most are also the upper-cased extension of their chunk file.</summary>
        public enum TYPE
        {
            DATA,
            FORMAT,
            PEAK,
            MIDI,
            EDL,
            EDIT,
            LOOP,
            CUE,
            BEAT,
            MARKERS,
            ENVELOPES,
        }
    }

    public static class Enum<T> where T : struct, Enum
    {
        /// <summary>Throws unless the text is one of T's names; a number is not accepted.</summary>
        public static T Parse(string text)
        {
            if (!Enum.GetNames(typeof(T)).Contains(text))
            {
                throw new ArgumentException(string.Format("'{0}' is not a {1}", text, typeof(T).Name));
            }
            return Enum.Parse<T>(text);
        }
    }
}
