/*
 * Carries one proficiency's display strings, numeric values, and learned/improved flags.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed class ProficiencyStat
    {
        public string Id, Name, Value, Change, Note;
        public float Number, StartingValue;
        public bool Learned, Improved;
    }
}
