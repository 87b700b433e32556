namespace Thea2.Server
{
    /// <summary>
    /// Ascending Fibonacci numbers without the repeated 1, used as indices into a list sorted best
    /// first: the top entries are all taken and lower ones ever more sparsely. The arrays are built
    /// once and shared, so callers must not change them; calling a getter early only touches the
    /// cache.
    /// </summary>
    public static class Fibonacci
    {
        /// <summary>
        /// Upper bounds (exclusive) of the two lengths.
        /// </summary>
        const int SEQUENCE_LIMIT = 100;
        const int EXTENDED_LIMIT = 1000;

        static readonly int[] sequence = Build(0, SEQUENCE_LIMIT);
        static readonly int[] sequenceB = Build(1, SEQUENCE_LIMIT);
        static readonly int[] sequenceExtended = Build(0, EXTENDED_LIMIT);

        /// <summary>
        /// 0, 1, 2, 3, 5, 8, 13, 21, 34, 55, 89: includes index 0, the best entry.
        /// </summary>
        public static int[] GetSequence()
        {
            return sequence;
        }

        /// <summary>
        /// 1, 2, 3, 5, ..., 89: the same indices without 0, for lists whose best entry is handled
        /// apart.
        /// </summary>
        public static int[] GetSequenceB()
        {
            return sequenceB;
        }

        /// <summary>
        /// 0, 1, 2, 3, 5, ..., 610, 987: the longer sampling for the deeper AI levels.
        /// </summary>
        public static int[] GetSequenceExtended()
        {
            return sequenceExtended;
        }

        static int[] Build(int first, int limit)
        {
            var list = new System.Collections.Generic.List<int>();
            int a = 0;
            int b = 1;
            while (a < limit)
            {
                if (a >= first && (list.Count == 0 || list[list.Count - 1] != a))
                {
                    list.Add(a);
                }
                int next = a + b;
                a = b;
                b = next;
            }
            return list.ToArray();
        }
    }
}
