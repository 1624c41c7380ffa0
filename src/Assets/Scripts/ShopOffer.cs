/*
 * Inspector-editable data for one shop offer, whose getters normalize what is stored: a blank name
 * falls back to the item, a null description becomes empty and a negative price becomes 0.
 */
using UnityEngine;

namespace GoldDigger
{
    [System.Serializable]
    public sealed class ShopOffer
    {
        [SerializeField]
        [Tooltip("Tool unlocked by purchasing this offer.")]
        private ItemId item;
        [SerializeField]
        [Tooltip("Name shown when looking at the displayed tool.")]
        private string displayName;
        [SerializeField, TextArea(1, 2)]
        [Tooltip("Short sales description shown below the item name.")]
        private string description;
        [SerializeField, Min(0)]
        [Tooltip("Coin cost for this item in this shop.")]
        private int price;

        public ItemId Item => item;
        /// <summary>
        /// A blank name shows the item's enum name in upper case.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(displayName)
            ? item.ToString().ToUpperInvariant() : displayName;
        public string Description => description ?? string.Empty;
        /// <summary>
        /// The getter clamps too, because values set in the inspector never pass through the
        /// constructor.
        /// </summary>
        public int Price => Mathf.Max(0, price);

        public ShopOffer(ToolId item, string displayName, string description, int price)
            : this((ItemId)item, displayName, description, price) { }
        public ShopOffer(ItemId item, string displayName, string description, int price)
        {
            this.item = item; this.displayName = displayName;
            this.description = description; this.price = Mathf.Max(0, price);
        }
    }
}
