using System.Collections.Generic;

namespace StriveEngine
{
    /// <summary>
    /// Knuth-Morris-Pratt search of a pattern in an array of any element type.
    /// </summary>
    internal static class GenericKMP
    {
        /// <summary>
        /// The KMP table of the pattern: next[i] is the length of the longest proper prefix
        /// of pattern[0..i] that is also its suffix.
        /// </summary>
        public static int[] Next<T>(T[] pattern)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            int[] next = new int[pattern.Length];
            int length = 0;
            for (int i = 1; i < pattern.Length; i++)
            {
                while (length > 0 && !comparer.Equals(pattern[i], pattern[length]))
                    length = next[length - 1];

                if (comparer.Equals(pattern[i], pattern[length]))
                    length++;

                next[i] = length;
            }
            return next;
        }

        /// <summary>
        /// The index in source of the first match of the pattern lying wholly inside
        /// [offset, offset + count), or -1 when there is none.
        /// </summary>
        public static int ExecuteKMP<T>(T[] source, int offset, int count, T[] pattern, int[] next)
        {
            EqualityComparer<T> comparer = EqualityComparer<T>.Default;
            int matched = 0;
            for (int i = offset; i < offset + count; i++)
            {
                while (matched > 0 && !comparer.Equals(source[i], pattern[matched]))
                    matched = next[matched - 1];

                if (comparer.Equals(source[i], pattern[matched]))
                    matched++;

                if (matched == pattern.Length)
                    return i - pattern.Length + 1;
            }
            return -1;
        }
    }
}
