/*
 * Binds a tool on display in the world to an offer on a shop terminal. The offer is looked up by
 * item on each access. RefreshAvailability hides the visual and disables the collider once the
 * offer is owned or missing, and purchases are forwarded to the terminal.
 */
using UnityEngine;

namespace GoldDigger
{
    public sealed class ShopDisplayItem : MonoBehaviour
    {
        [SerializeField] private ShopTerminal shop;
        [SerializeField] private ItemId item;
        [SerializeField] private GameObject toolVisual;
        [SerializeField] private Collider interactionCollider;

        /// <summary>
        /// Looked up on every access, so it follows any change to the terminal's offers.
        /// </summary>
        public ShopOffer Offer => shop != null ? shop.FindOffer(item) : null;
        public ItemId Item => item;
        public bool IsAvailable => shop != null && Offer != null && !shop.IsOwned(Offer);
        public Collider InteractionCollider => interactionCollider;
        public GameObject ToolVisual => toolVisual;
        public string PurchaseHint => shop != null ? shop.PurchaseHint(Offer) : "Unavailable";
        /// <summary>
        /// Null when the item is unavailable; N0 groups the price, showing 1250 as 1,250.
        /// </summary>
        public string HoverPrompt => IsAvailable
            ? $"{Offer.DisplayName}  •  {Offer.Price:N0} COINS\n{Offer.Description}\n{shop.PurchaseHint(Offer)}"
            : null;

        /// <summary>
        /// A ToolId is cast straight to the matching ItemId value.
        /// </summary>
        public void Configure(ShopTerminal terminal, ToolId tool, GameObject visual, Collider collider)
            => Configure(terminal, (ItemId)tool, visual, collider);
        public void Configure(ShopTerminal terminal, ItemId tool, GameObject visual, Collider collider)
        {
            shop = terminal; item = tool; toolVisual = visual; interactionCollider = collider;
        }

        /// <summary>
        /// Call after ownership changes so an owned item stops showing and can no longer be
        /// targeted.
        /// </summary>
        public void RefreshAvailability()
        {
            bool available = IsAvailable;
            if (toolVisual != null) toolVisual.SetActive(available);
            if (interactionCollider != null) interactionCollider.enabled = available;
        }

        public bool TryPurchase() => IsAvailable && shop.TryPurchase(Offer);
    }
}
