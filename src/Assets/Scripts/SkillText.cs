namespace GoldDigger
{
    // Text shown for a skill node; the tree's label rects are measured from the same name.
    public static class SkillText
    {
        /// <summary>
        /// The name is returned unchanged, so label rects measured from it match what is drawn.
        /// </summary>
        public static string DisplayName(SkillDefinition skill) => skill.Name;
    }
}
