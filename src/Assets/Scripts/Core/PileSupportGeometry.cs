/*
 * Validates and stores per-column stacks of air spaces in a flattened layout: Starts holds each
 * column's first index into the parallel Bases and Ceilings arrays, with one extra end entry.
 * Callers either pass the three arrays to the constructor or call SingleSurface for one open space
 * per column.
 */
using System;

namespace GoldDigger
{
    /// <summary>
    /// Immutable ordered air spaces for each horizontal pile column.
    /// </summary>
    public sealed class PileSupportGeometry
    {
        /// <summary>
        /// Column c owns layers Starts[c] up to Starts[c + 1] - 1; for example, starts {0, 2, 3}
        /// gives column 0 layers 0 and 1 and column 1 layer 2.
        /// </summary>
        public readonly int[] Starts;
        public readonly float[] Bases;
        public readonly float[] Ceilings;

        public PileSupportGeometry(int[] starts, float[] bases, float[] ceilings)
        {
            if (starts == null || bases == null || ceilings == null || starts.Length < 2 ||
                bases.Length != ceilings.Length || starts[0] != 0 || starts[starts.Length - 1] != bases.Length)
            {
                throw new ArgumentException("Invalid pile air spaces.");
            }
            // A start at or below the previous one would give a column no layers.
            for (int column = 0; column < starts.Length - 1; ++column)
            {
                if (starts[column] < 0 || starts[column + 1] <= starts[column] ||
                    starts[column + 1] > bases.Length)
                {
                    throw new ArgumentException("Every column needs an air space.");
                }
                // Starting at zero rejects a negative first base, and each later base must be at
                // or above the prior ceiling, so spaces are ordered and do not overlap.
                float previousHigh = 0f;
                for (int layer = starts[column]; layer < starts[column + 1]; ++layer)
                {
                    if (!float.IsFinite(bases[layer]) || bases[layer] < previousHigh ||
                        float.IsNaN(ceilings[layer]) || ceilings[layer] <= bases[layer])
                    {
                        throw new ArgumentException("Invalid pile layer.");
                    }
                    previousHigh = ceilings[layer];
                }
                // Only the top layer can be infinite, since a later base would then have to be
                // infinite, which the finite check rejects.
                if (!float.IsPositiveInfinity(previousHigh))
                {
                    throw new ArgumentException("Final air space must be open.");
                }
            }
            // Cloning keeps later changes to the caller's arrays out of the checked copies.
            Starts = (int[])starts.Clone();
            Bases = (float[])bases.Clone();
            Ceilings = (float[])ceilings.Clone();
        }

        public static PileSupportGeometry SingleSurface(int columns, float[] supports = null)
        {
            if (supports != null && supports.Length != columns)
            {
                throw new ArgumentException("Invalid support grid.");
            }
            // Zero columns gives starts of length one, which the constructor rejects.
            var starts = new int[columns + 1];
            var bases = new float[columns];
            var ceilings = new float[columns];
            for (int index = 0; index < columns; ++index)
            {
                starts[index] = index;
                bases[index] = supports == null ? 0f : supports[index];
                ceilings[index] = float.PositiveInfinity;
            }
            starts[columns] = columns;
            return new PileSupportGeometry(starts, bases, ceilings);
        }
    }
}
