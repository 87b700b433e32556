using System.Collections.Generic;
using JalveRa;

namespace PrinoVio
{
    /// <summary>
    /// Path and reachable-area search on the hex grid, with the step costs and rules of
    /// SearcherData.GetMovementCost. Paths start with the start hex and end with the target, so a
    /// path of one hex means "already there". Holds no state: any thread may search at any time.
    /// </summary>
    public class Searcher
    {
        /// <summary>
        /// Hexes a search settles at most, a guard against runaway searches on very large maps.
        /// </summary>
        private const int MAX_SEARCH_NODES = 50000;

        /// <summary>
        /// The cheapest path from data.from to data.to (A*), or null when the target cannot be
        /// reached. Movement points are not considered: the caller cuts the path where they run
        /// out.
        /// </summary>
        public static List<Vector3i> FindPath(SearcherData data)
        {
            if (data == null)
            {
                return null;
            }
            if (data.from == data.to)
            {
                return new List<Vector3i> { data.from };
            }

            Dictionary<Vector3i, int> cost = new Dictionary<Vector3i, int>();
            Dictionary<Vector3i, Vector3i> cameFrom = new Dictionary<Vector3i, Vector3i>();
            HashSet<Vector3i> closed = new HashSet<Vector3i>();
            NodeHeap open = new NodeHeap();

            cost[data.from] = 0;
            open.Push(data.from, HexCoordinates.HexDistance(data.from, data.to), 0);

            while (open.Count > 0 && closed.Count < MAX_SEARCH_NODES)
            {
                Vector3i current = open.Pop();
                if (!closed.Add(current))
                {
                    continue;
                }
                if (current == data.to)
                {
                    return BuildPath(cameFrom, data.from, data.to);
                }
                int currentCost = cost[current];
                foreach (Vector3i offset in HexNeighbors.neighbours)
                {
                    Vector3i next = current + offset;
                    if (closed.Contains(next) || !data.MayEnter(next))
                    {
                        continue;
                    }
                    int step = SearcherData.GetMovementCost(current, next);
                    if (step <= 0)
                    {
                        continue;
                    }
                    int nextCost = currentCost + step;
                    int known;
                    if (cost.TryGetValue(next, out known) && known <= nextCost)
                    {
                        continue;
                    }
                    cost[next] = nextCost;
                    cameFrom[next] = current;
                    // Every step costs at least 1, so the hex distance never overestimates.
                    int remaining = HexCoordinates.HexDistance(next, data.to);
                    open.Push(next, nextCost + remaining, remaining);
                }
            }
            return null;
        }

        /// <summary>
        /// FindPath into a native list (for jobs off the main thread): result is emptied, then
        /// filled with the path as far as it has room; it stays empty when there is no path.
        /// </summary>
        public static void FindPath(SearcherData data, ref MHJList<Vector3i> result)
        {
            result.SetCountTo(0);
            List<Vector3i> path = FindPath(data);
            if (path == null)
            {
                return;
            }
            foreach (Vector3i p in path)
            {
                result.Add(p);
            }
        }

        /// <summary>
        /// Every hex reachable from data.from with at most data.movementPoints, the start first
        /// and then by rising cost (Dijkstra).
        /// </summary>
        public static List<Vector3i> FindArea(SearcherData data)
        {
            List<Vector3i> area = new List<Vector3i>();
            if (data == null)
            {
                return area;
            }
            int budget = data.movementPoints;

            Dictionary<Vector3i, int> cost = new Dictionary<Vector3i, int>();
            HashSet<Vector3i> closed = new HashSet<Vector3i>();
            NodeHeap open = new NodeHeap();

            cost[data.from] = 0;
            open.Push(data.from, 0, 0);
            while (open.Count > 0 && closed.Count < MAX_SEARCH_NODES)
            {
                Vector3i current = open.Pop();
                if (!closed.Add(current))
                {
                    continue;
                }
                area.Add(current);
                int currentCost = cost[current];
                foreach (Vector3i offset in HexNeighbors.neighbours)
                {
                    Vector3i next = current + offset;
                    if (closed.Contains(next) || !data.MayEnter(next))
                    {
                        continue;
                    }
                    int step = SearcherData.GetMovementCost(current, next);
                    if (step <= 0)
                    {
                        continue;
                    }
                    int nextCost = currentCost + step;
                    if (nextCost > budget)
                    {
                        continue;
                    }
                    int known;
                    if (cost.TryGetValue(next, out known) && known <= nextCost)
                    {
                        continue;
                    }
                    cost[next] = nextCost;
                    open.Push(next, nextCost, 0);
                }
            }
            return area;
        }

        private static List<Vector3i> BuildPath(Dictionary<Vector3i, Vector3i> cameFrom, Vector3i from, Vector3i to)
        {
            List<Vector3i> path = new List<Vector3i>();
            Vector3i p = to;
            path.Add(p);
            while (p != from)
            {
                p = cameFrom[p];
                path.Add(p);
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Min-heap of hexes ordered by priority, then by the tie value, then by insertion order,
        /// so equal searches always give equal results.
        /// </summary>
        private class NodeHeap
        {
            private struct Node
            {
                public Vector3i position;
                public int priority;
                public int tie;
                public int order;
            }

            private readonly List<Node> nodes = new List<Node>();
            private int pushed;

            public int Count
            {
                get { return nodes.Count; }
            }

            public void Push(Vector3i position, int priority, int tie)
            {
                nodes.Add(new Node { position = position, priority = priority, tie = tie, order = pushed++ });
                int i = nodes.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (!Less(nodes[i], nodes[parent]))
                    {
                        break;
                    }
                    Swap(i, parent);
                    i = parent;
                }
            }

            public Vector3i Pop()
            {
                Vector3i top = nodes[0].position;
                int last = nodes.Count - 1;
                nodes[0] = nodes[last];
                nodes.RemoveAt(last);
                int i = 0;
                while (true)
                {
                    int left = i * 2 + 1;
                    int right = left + 1;
                    int smallest = i;
                    if (left < nodes.Count && Less(nodes[left], nodes[smallest]))
                    {
                        smallest = left;
                    }
                    if (right < nodes.Count && Less(nodes[right], nodes[smallest]))
                    {
                        smallest = right;
                    }
                    if (smallest == i)
                    {
                        break;
                    }
                    Swap(i, smallest);
                    i = smallest;
                }
                return top;
            }

            private static bool Less(Node a, Node b)
            {
                if (a.priority != b.priority)
                {
                    return a.priority < b.priority;
                }
                if (a.tie != b.tie)
                {
                    return a.tie < b.tie;
                }
                return a.order < b.order;
            }

            private void Swap(int a, int b)
            {
                Node t = nodes[a];
                nodes[a] = nodes[b];
                nodes[b] = t;
            }
        }
    }
}
