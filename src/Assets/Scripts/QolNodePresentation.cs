using UnityEngine;

namespace GoldDigger
{
    // Colours of the skill tree's quality-of-life line (SkillType.QoL: the chutes) while a node waits to be learned.
    public static class QolNodePresentation
    {
        /// <summary>
        /// Locked nodes blend the surface toward the gold shadow and any other state toward gold;
        /// the border below follows the same split.
        /// </summary>
        public static Color ReadyFill(SkillAvailability state) => state == SkillAvailability.Locked
            ? Color.Lerp(VaultTheme.Surface, VaultTheme.GoldShadow, 0.45f)
            : Color.Lerp(VaultTheme.Surface, VaultTheme.Gold, 0.4f);

        public static Color ReadyBorder(SkillAvailability state) => state == SkillAvailability.Locked
            ? Color.Lerp(VaultTheme.Navigation, VaultTheme.GoldShadow, 0.7f)
            : VaultTheme.GoldLight;
    }
}
