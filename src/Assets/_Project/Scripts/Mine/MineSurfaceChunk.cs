// Declared for the build with the members its callers use; the chunk's real work is written in a later issue.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger.Mine
{
    public sealed class MineSurfaceChunk
    {
        public IReadOnlyList<int> Cells { get; }
        public int Revision { get; private set; }
        public Bounds WorldBounds { get; private set; }

        public void SetCoinCoverage(bool covered) => throw new NotImplementedException();
    }
}
