/*
 * Holds one item's catalog data and derives flags from it: a negative floor marks a skill reward,
 * while utility, a carry bonus, a deposit multiplier above 1 or being the vault plush makes an
 * item passive.
 */
namespace GoldDigger
{
    public sealed class ItemDefinition
    {
        public ItemId Id { get; }
        public string Name { get; }
        public string Description { get; }
        public int Price { get; }
        public int CarryBonus { get; }
        public int Floor { get; }
        public float DepositMultiplier { get; }
        public ItemId? Prerequisite { get; }
        public bool IsUtility { get; }
        public CollectorPattern Pattern { get; }
        public bool IsTrinket => Id == ItemId.VaultPlush;
        public bool IsSkillReward => Floor < 0;
        public bool IsPassive => IsUtility || CarryBonus > 0 || DepositMultiplier > 1f|| IsTrinket;
        /// <summary>
        /// Reinterprets the item id's numeric value as a ToolId.
        /// </summary>
        public ToolId Tool => (ToolId)Id;
        /// <summary>
        /// Only id, name, description and price are required; the rest default to a plain
        /// scoop-pattern item on floor 0.
        /// </summary>
        public ItemDefinition(ItemId id, string name, string description, int price,
            int carryBonus = 0, ItemId? prerequisite = null, int floor = 0,
            float depositMultiplier = 1f, bool utility = false,
            CollectorPattern pattern = CollectorPattern.Scoop)
        { Id = id; Name = name; Description = description; Price = price;
          CarryBonus = carryBonus; Prerequisite = prerequisite; Floor = floor;
          DepositMultiplier = depositMultiplier; IsUtility = utility;
          Pattern = pattern; }
    }
}
