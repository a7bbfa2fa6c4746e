/*
 * Splits a log-stack mesh into its separate logs and orders them for per-log display. The parts
 * come from NativePileTopology.Partition and must number exactly PileRules.MaxVisualCopies. Each
 * part becomes a Log holding its bounding box, centre and height. The logs are grouped into height
 * rows that must hold 5, 4 and 3. The result lists the rows bottom to top and each row from its
 * middle outward. Any other shape throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VanillaPilePlus
{
    internal static class NativeLogTopology
    {
        internal sealed class Log
        {
            /// <summary>
            /// Row is 0 for the lowest row, because rows are built in ascending CenterY.
            /// </summary>
            internal int[][] Triangles = Array.Empty<int[]>(); internal int Row;
            internal float CenterX, CenterY, CenterZ, Height, MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        }

        internal static Log[] Partition(float[] positions, int[][] submeshes)
        {
            NativePileTopology.Part[] components = NativePileTopology.Partition(positions, submeshes);
            if (components.Length != PileRules.MaxVisualCopies) throw new InvalidDataException("Expected 12 vanilla logs, found " + components.Length + ". Original mesh retained.");
            List<Log> ordered = components.Select(c => new Log { Triangles = c.Triangles,
                CenterX = (c.MinX + c.MaxX) * .5f, CenterY = (c.MinY + c.MaxY) * .5f, CenterZ = (c.MinZ + c.MaxZ) * .5f,
                Height = c.MaxY - c.MinY, MinX = c.MinX, MinY = c.MinY, MinZ = c.MinZ, MaxX = c.MaxX, MaxY = c.MaxY, MaxZ = c.MaxZ })
                .OrderBy(l => l.CenterY).ThenBy(l => l.CenterZ).ThenBy(l => l.CenterX).ToList();
            // The tolerance is 35% of the shortest log's height. With a height of 0.4 it is 0.14,
            // so a log opens a new row when its centre is more than 0.14 above the first log of
            // the current row.
            float tolerance = ordered.Min(l => l.Height) * .35f;
            if (tolerance <= 0) throw new InvalidDataException("Degenerate log geometry.");
            List<List<Log>> groups = new List<List<Log>>();
            foreach (Log log in ordered)
            {
                if (groups.Count == 0 || log.CenterY - groups[groups.Count - 1][0].CenterY > tolerance) groups.Add(new List<Log>());
                groups[groups.Count - 1].Add(log);
            }
            int[] expected = { 5, 4, 3 };
            // There must be exactly three rows, and their sizes must match 5, 4 and 3 in
            // bottom-to-top order.
            if (groups.Count != expected.Length || groups.Where((row,i)=>row.Count!=expected[i]).Any())
                throw new InvalidDataException("Vanilla log rows are not 5+4+3. Original mesh retained.");
            List<Log> result = new List<Log>();
            for (int row = 0; row < groups.Count; row++)
            {
                // The row's centre is the midpoint of its extreme Z centres. Logs are ordered by
                // distance from it, with ties broken by Z and then X. Z centres of -2, -1, 0, 1
                // and 2 give the order 0, -1, 1, -2, 2.
                float center = (groups[row].Min(l => l.CenterZ) + groups[row].Max(l => l.CenterZ)) * .5f;
                foreach (Log log in groups[row].OrderBy(l => Math.Abs(l.CenterZ - center)).ThenBy(l => l.CenterZ).ThenBy(l => l.CenterX))
                {
                    log.Row = row; result.Add(log);
                }
            }
            return result.ToArray();
        }
    }
}
