using UnityEngine;

namespace GoldDigger
{
    public sealed partial class GoldDiggerHUD
    {
        // A node's branch colour; custom trees with more branches than accents reuse them in turn.
        static Color BranchAccent(SkillDefinition skill) => BrowserAccents[skill.Branch % BrowserAccents.Length];

        // The colour a milestone's fill leans to: brass for a mastery, teal for a new mechanic (as the browser's medallions).
        static Color MilestoneTint(bool keystone, bool milestone, Color accent) =>
            !milestone ? accent : keystone ? BrowserBrass : new Color(0.32f, 0.76f, 0.81f);
    }
}
