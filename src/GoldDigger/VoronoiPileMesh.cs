/*
 * Generates a collision mesh for stacked layers on a Size-by-Size offset hex grid, where column c
 * owns layer indices Starts[c] up to Starts[c+1] in every per-layer array. Execute first adds one
 * top vertex per layer, so vertex i is layer i's top. It then emits cell triangles, border hex
 * caps and walls toward the six neighbours. Face tags the layers it joins in Coverage with a
 * per-face stamp, and CoverCorner reads that tag to fill corners for layers left unjoined.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using M = Unity.Mathematics.math;

using float3 = Unity.Mathematics.float3;

namespace GoldDigger
{
    /// <summary>
    /// Builds the collision mesh of a layered pile on a hex grid: top faces joining
    /// neighbouring layers, hex caps on border columns, and side walls where a
    /// neighbour is missing or the step down is too steep.
    /// </summary>
    [BurstCompile]
    public struct BuildPileCollision : IJob
    {
        [ReadOnly] public NativeArray<int> Starts;
        [ReadOnly] public NativeArray<int> Counts;
        [ReadOnly] public NativeArray<int> Columns;
        [ReadOnly] public NativeArray<float> Bases;
        [ReadOnly] public NativeArray<float> Ceilings;
        /// <summary>
        /// Per layer, the stamp of the last face that joined it; Execute resets it to zero, and
        /// stamps start at 1.
        /// </summary>
        public NativeArray<int> Coverage;
        public NativeList<Vector3> Vertices;
        public NativeList<int> Triangles;
        public int Size;
        public float Pitch;
        public float Rise;

        public void Execute()
        {
            Vertices.Clear();
            Triangles.Clear();
            float pointyPitch = Pitch / M.sqrt(3f); // distance from hex center to an apex

            // Top vertex of each layer, placed on an offset hex grid.
            for (int i = 0; i < Counts.Length; i++)
            {
                int column = Columns[i]; int x = column % Size; int z = column / Size;
                // Odd rows shift right by half a pitch and rows are Pitch·√3/2 apart, with the
                // grid centred on the origin; heights are floored at 0.003.
                Vertices.Add(new float3(((x + 0.5f) + (z & 1) * 0.5f) * Pitch - (Size + 0.5f) * Pitch * 0.5f, M.max(0.003f, Bases[i] + Counts[i] * Rise), (z + 0.5f) * Pitch * 0.8660254f - Size * Pitch * 0.8660254f * 0.5f));
                Coverage[i] = 0;
            }
            // Each Face call gets a fresh stamp, so Coverage never needs clearing between faces.
            int stamp = 0;
            for (int z = 0; z < Size - 1; z++) for (int x = 0; x < Size - 1; x++)
            {
                int a = x + z * Size, b = a + 1, c = a + Size, d = c + 1;
                // The diagonal flips with row parity so every triangle is equilateral: on an even
                // row c sits half a pitch right of a, so a-c-b and b-c-d both have sides of length
                // Pitch.
                if ((z & 1) == 0) { Face(a, c, b, ++stamp); Face(b, c, d, ++stamp); }
                else { Face(a, c, d, ++stamp); Face(a, d, b, ++stamp); }
            }
            for (int i = 0; i < Counts.Length; i++)
            {
                int column = Columns[i]; int x = column % Size, z = column / Size;
                // Only non-empty layers in the outermost ring of columns get caps, closing the top
                // beyond the last row of cell triangles.
                if (Counts[i] == 0 || (x > 0 && x < Size - 1 && z > 0 && z < Size - 1)) continue;
                int center = Vertices.Length;
                for (int apex = 0; apex < 6; apex++)
                {
                    // Angles 30°, 90°, … 330° place the corners of a pointy-top hex, pointyPitch
                    // away from the layer's top vertex.
                    float angle = (apex + .5f) * M.PI / 3f;
                    Vertices.Add((float3)Vertices[i] + new float3(M.cos(angle), 0f, M.sin(angle)) * pointyPitch);
                }
                for (int apex = 0; apex < 6; apex++) Triangle(i, center + (apex + 1) % 6, center + apex);
            }
            for (int column = 0; column < Size * Size; column++)
            {
                int x = column % Size, z = column / Size;
                // The six neighbours are left and right in the same row, then, in each adjacent
                // row, the same x and x shifted toward that row's offset (x-1 from an even row,
                // x+1 from an odd one).
                Wall(column, x - 1, z);
                Wall(column, x + 1, z);
                for (int side = -1; side <= 1; side += 2)
                {
                    Wall(column, x, z + side);
                    Wall(column, x + ((z & 1) == 0 ? -1 : 1), z + side);
                }
            }
        }

        void Wall(int column, int nx, int nz)
        {
            int x = column % Size, z = column / Size;
            float3 center = Vertices[Starts[column]];
            // The neighbour's centre minus this centre in the plane, including the half-pitch row
            // shift; for each of the six neighbours its length is Pitch.
            float3 offset = new float3((nx - x + ((nz & 1) - (z & 1)) * .5f) * Pitch, 0f, (nz - z) * Pitch * 0.8660254f);
            float3 middle = center + offset * .5f;
            // Half of the shared hex edge, perpendicular to the neighbour direction.
            float3 tangent = new float3(-offset.z, 0f, offset.x) / (2f * M.sqrt(3f));
            bool outside = nx < 0 || nx >= Size || nz < 0 || nz >= Size;
            int other = nx + nz * Size;
            for (int shell = Starts[column]; shell < Starts[column + 1]; shell++)
            {
                if (Counts[shell] == 0) continue;
                float lowEnd = Bases[shell], highEnd = Vertices[shell].y;
                if (outside) { WallQuad(middle, tangent, lowEnd, highEnd); continue; }
                for (int neighbor = Starts[other]; neighbor < Starts[other + 1]; neighbor++)
                {
                    // The exposed span runs from the neighbour's top, or this base if higher, up
                    // to this top, or the neighbour's ceiling if lower, so only steps where this
                    // layer rises above the neighbour get walls.
                    float low = M.max(lowEnd, Bases[neighbor] + Counts[neighbor] * Rise);
                    float high = M.min(highEnd, Ceilings[neighbor]);
                    if (high <= low + .001f) continue;
                    bool nextShellSits = Bases[neighbor] + Counts[neighbor] * Rise + Rise * .5f >= lowEnd
                        && highEnd <= Ceilings[neighbor] + .001f
                        && low <= Ceilings[shell] + .001f;
                    // Steps that top faces can bridge get no wall up to tan(32°)·Pitch + Rise/2;
                    // with Pitch 1 and Rise 0.2 that is about 0.625 + 0.1 = 0.725.
                    if (nextShellSits && highEnd - low <= M.tan(M.radians(32f)) * Pitch + Rise * .5f) continue;
                    WallQuad(middle, tangent, low, high);
                }
            }
        }

        void WallQuad(float3 middle, float3 tangent, float low, float high)
        {
            int start = Vertices.Length;
            float3 left = middle - tangent, right = middle + tangent;
            left.y = right.y = low; Vertices.Add(left);
            left.y = right.y = high; Vertices.Add(left);
            left.y = right.y = high; Vertices.Add(right);
            left.y = right.y = low; Vertices.Add(right);
            Triangle(start, start + 1, start + 2); Triangle(start, start + 2, start + 3);
        }

        int FindLayer(int column, float height)
        {
            // Scans top-down, so when tolerances let a height fall in two layers the upper one
            // wins; -1 means no layer spans it.
            for (int shell = Starts[column + 1] - 1; shell >= Starts[column]; shell--)
                if (height >= Bases[shell] - .001f && height <= Ceilings[shell] + .001f) return shell;
            return -1;
        }

        void Face(int ca, int cb, int cc, int stamp)
        {
            for (int a = Starts[ca]; a < Starts[ca + 1]; a++)
            {
                float level = Vertices[a].y;
                int b = FindLayer(cb, level), c = FindLayer(cc, level);
                if (b < 0 || c < 0 || Counts[a] + Counts[b] + Counts[c] == 0) continue;
                float low = M.max(Bases[a], M.max(Bases[b], Bases[c]));
                float high = M.min(Ceilings[a], M.min(Ceilings[b], Ceilings[c]));
                float surfaceMin = M.min(level, M.min(Vertices[b].y, Vertices[c].y));
                float surfaceMax = M.max(level, M.max(Vertices[b].y, Vertices[c].y));
                // Rejects the triangle if its lowest top is more than half a Rise below the common
                // base, or its highest top is above the common ceiling.
                if (surfaceMin + Rise * .5f < low || surfaceMax > high + .001f) continue;
                Triangle(a, b, c); Coverage[a] = Coverage[b] = Coverage[c] = stamp;
            }
            // Each corner column then patches its own share of the cell for layers this face did
            // not join.
            CoverCorner(ca, cb, cc, stamp);
            CoverCorner(cb, cc, ca, stamp);
            CoverCorner(cc, ca, cb, stamp);
        }
        void CoverCorner(int column, int next, int previous, int stamp)
        {
            float3 edgeA = Vertices[Starts[next]], edgeB = Vertices[Starts[previous]];
            for (int found = Starts[column]; found < Starts[column + 1]; found++)
            {
                if (Coverage[found] == stamp || Counts[found] == 0) continue;
                float3 corner = Vertices[found];
                edgeA.y = edgeB.y = corner.y;
                int start = Vertices.Length;
                // Midpoint toward one neighbour, cell centroid, midpoint toward the other: two
                // triangles cover the corner's third of the cell at the layer's own height.
                Vertices.Add((corner + edgeA) * .5f); Vertices.Add((corner + edgeA + edgeB) / 3f); Vertices.Add((corner + edgeB) * .5f);
                Triangle(found, start, start + 1); Triangle(found, start + 1, start + 2);
            }
        }
        void Triangle(int a, int b, int c) { Triangles.Add(a); Triangles.Add(b); Triangles.Add(c); }
    }
}
