/*
 * Assigns tasks to variants with limited capacity using a task–variant–sink network. One unit is
 * pushed per task along a cheapest path, found by Dijkstra on potential-reduced costs. Later tasks
 * may take a variant from earlier ones through reverse edges, so each task's result is read from
 * its saturated edges at the end.
 */
namespace JalteRo.Core.Geo;

using System;
using System.Collections.Generic;

public static class MinCostFlow
{
    /// <summary>
    /// Распределяет задачи по вариантам с ограниченной ёмкостью потоком минимальной стоимости.
    /// Возвращает для каждой задачи номер выбранного варианта или -1, если задача не размещена.
    /// </summary>
    public static int[] Assign(IReadOnlyList<IReadOnlyList<(int Variant, double Cost)>> options, IReadOnlyList<int> capacity, double unplacedCost)
    {
        // Nodes 0..t-1 are tasks, t..t+u-1 are variants (an option's Variant field is used as the
        // variant index), and node s = t+u is the single sink.
        int t = options.Count;
        int u = capacity.Count;
        int s = t + u;
        int nodes = t + u + 1;
        var to = new List<int>();
        var cap = new List<int>();
        var cost = new List<double>();
        var adj = new List<int>[nodes];
        // Adds the forward edge at an even index and its zero-capacity reverse at the next odd
        // index, so id ^ 1 always gives an edge's partner.
        void Edge(int a, int b, int c, double w)
        {
            adj[a].Add(to.Count);
            to.Add(b);
            cap.Add(c);
            cost.Add(w);
            adj[b].Add(to.Count);
            to.Add(a);
            cap.Add(0);
            cost.Add(-w);
        }

        for (int i = 0; i < nodes; i++)
        {
            adj[i] = [];
        }

        for (int i = 0; i < t; i++)
        {
            foreach (var o in options[i])
            {
                // Negative option costs are raised to 0, so the first search, run with all
                // potentials zero, sees no negative weight.
                Edge(i, t + o.Variant, 1, Math.Max(0, o.Cost));
            }
            // This direct edge lets every task reach the sink, so dist[s] is finite in each round,
            // and leaving a task unplaced costs unplacedCost.
            Edge(i, s, 1, unplacedCost);
        }

        for (int k = 0; k < u; k++)
        {
            Edge(t + k, s, Math.Max(0, capacity[k]), 0);
        }

        var pot = new double[nodes];
        var dist = new double[nodes];
        var vis = new bool[nodes];
        var pre = new int[nodes];
        var pq = new PriorityQueue<int, double>();
        // Example with two tasks, one variant of capacity 1, costs 5 and 3, and unplacedCost 100:
        // task 0 takes the variant at 5. For task 1, the path to the variant, back to task 0 (−5),
        // then to the sink (100) costs 98 < 100. So task 1 ends with the variant and task 0 with
        // -1.
        for (int n = 0; n < t; n++)
        {
            // начальное расстояние
            for (int i = 0; i < nodes; i++)
            {
                dist[i] = double.PositiveInfinity;
            }
            Array.Clear(vis, 0, nodes);
            pq.Clear();
            dist[n] = 0;
            pre[n] = -1;
            pq.Enqueue(n, 0);
            while (pq.TryDequeue(out int v, out double dv))
            {
                if (vis[v])
                {
                    continue;
                }

                if (dv > dist[v])
                {
                    continue;
                }

                vis[v] = true;
                if (v == s)
                {
                    break;
                }

                foreach (int id in adj[v])
                {
                    if (cap[id] <= 0)
                    {
                        continue;
                    }

                    int head = to[id];
                    if (vis[head])
                    {
                        continue;
                    }

                    double nd = dv + Math.Max(0, cost[id] + pot[v] - pot[head]);
                    if (nd < dist[head])
                    {
                        dist[head] = nd;
                        pre[head] = id;
                        pq.Enqueue(head, nd);
                    }
                }
            }

            double shift = dist[s];
            for (int i = 0; i < nodes; i++)
            {
                // Nodes still unsettled when the search stopped at the sink are raised by dist[s]
                // instead of their own distance.
                pot[i] += vis[i] ? dist[i] : shift;
            }

            // Увеличиваем поток на 1.
            for (int v = s; v != n; v = to[pre[v] ^ 1])
            {
                // Walks pre back from the sink, where to[pre[v] ^ 1] is the edge's tail, moving
                // one unit of capacity onto the partner edge.
                cap[pre[v]]--;
                cap[pre[v] ^ 1]++;
            }
        }

        // ответ
        var res = new int[t];
        for (int i = 0; i < t; i++)
        {
            res[i] = -1;
            foreach (int id in adj[i])
            {
                // A saturated forward edge that does not end at the sink names the held variant. A
                // task whose flow uses the unplaced edge stays -1.
                if ((id & 1) == 0 && cap[id] == 0 && to[id] != s)
                {
                    res[i] = to[id] - t;
                }
            }
        }

        return res;
    }
}
