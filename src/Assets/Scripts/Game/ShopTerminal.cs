/*
 * Decides whether one terminal's item offers can be bought and what hint to show for each. It
 * checks ownership, exposure of the coin field around the terminal, shop discovery, prerequisites
 * and money before GameProgressManager performs the purchase. The manager comes from Initialize or
 * is fetched lazily from its singleton. Its ProgressChanged event refreshes every child
 * ShopDisplayItem.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoldDigger
{
    public sealed class ShopTerminal : MonoBehaviour
    {
        [Header("Inventory unique to this shop")]
        [Tooltip("Add, remove, reorder, and price the items sold by this terminal.")]
        [SerializeField] private ShopOffer[] availableItems = { ItemCatalog.Offer(ItemId.Shovel), ItemCatalog.Offer(ItemId.Magnet), ItemCatalog.Offer(ItemId.Vacuum) };

        private GameProgressManager _progress;
        private ShopDisplayItem[] _displays = System.Array.Empty<ShopDisplayItem>();
        [SerializeField] private bool alwaysAvailable;
        [SerializeField, Range(0, 5)] private int floor;
        [SerializeField] private bool requiresExposure;
        [SerializeField] private bool utilityBoard;
        private GoldDigger.CoinFieldManager _field;
        public bool UtilityBoard => utilityBoard;

        public void ConfigureCategory(bool utility)
        {
            utilityBoard = utility;
        }

        public int Floor => floor;

        public void ConfigureFloor(int value)
        {
            // Clamps into the same 0 to 5 range as the inspector slider, so 7 becomes 5, and any
            // floor above 0 makes the terminal require exposure before it sells.
            floor = Mathf.Clamp(value, 0, 5);
            requiresExposure = floor > 0;
        }

        public bool IsExposed
        {
            get
            {
                if (!requiresExposure) return true;
                // The coin field is looked up once and cached; without one, an exposure-gated
                // terminal reports itself unexposed.
                if (_field == null) _field = Object.FindAnyObjectByType<GoldDigger.CoinFieldManager>();
                if (_field == null) return false;
                // Both the terminal's position and a point 1.4 units against its forward direction
                // must be exposed.
                Vector3 oppositeSide = transform.position - transform.forward * 1.4f;
                return IsPointExposed(transform.position) && IsPointExposed(oppositeSide);
            }
        }

        private bool IsPointExposed(Vector3 point)
        {
            // A point outside the field grid counts as exposed; otherwise the column's surface
            // must lie at least 1 unit below the terminal, e.g. a terminal at y 3 passes with the
            // surface at 2 but not at 2.5.
            return !_field.TryGetColumn(point, out int cellX, out int cellZ)
                || _field.GetColumnSurfacePosition(cellX, cellZ).y <= transform.position.y - 1f;
        }

        public bool AlwaysAvailable => alwaysAvailable;

        public void SetAlwaysAvailable(bool available)
        {
            alwaysAvailable = available;
        }

        public IReadOnlyList<ShopOffer> AvailableItems => availableItems ?? System.Array.Empty<ShopOffer>();

        public void Configure(ShopOffer[] offers)
        {
            availableItems = offers ?? System.Array.Empty<ShopOffer>();
            RefreshDisplays();
        }

        public void Initialize(GameProgressManager progress,
            GoldDigger.CoinFieldManager field = null)
        {
            if (field != null) _field = field;
            // Unsubscribing from the previous manager first keeps repeated Initialize calls from
            // stacking handlers.
            if (_progress != null) _progress.ProgressChanged -= RefreshDisplays;
            _progress = progress;
            if (_progress != null) _progress.ProgressChanged += RefreshDisplays;
            _displays = GetComponentsInChildren<ShopDisplayItem>(true);
            RefreshDisplays();
        }

        private void OnEnable()
        {
            // Re-subscribes after OnDisable removed the handler, and is skipped until a manager
            // has been assigned.
            if (_progress != null) Initialize(_progress);
        }

        private void OnDisable()
        {
            if (_progress != null) _progress.ProgressChanged -= RefreshDisplays;
        }

        private void RefreshDisplays()
        {
            for (int i = 0; i < _displays.Length; i++)
                if (_displays[i] != null) _displays[i].RefreshAvailability();
        }

        public ShopOffer FindOffer(ToolId item) => FindOffer((ItemId)item);

        public ShopOffer FindOffer(ItemId item)
        {
            foreach (ShopOffer offer in AvailableItems)
                if (offer != null && offer.Item == item) return offer;
            return null;
        }

        public string PurchaseHint(ShopOffer offer)
        {
            EnsureProgress();
            // Checks run in priority order, so the first unmet condition is the only one the
            // player sees.
            if (offer == null || _progress == null) return "UNAVAILABLE";
            if (IsOwned(offer)) return "OWNED";
            if (!IsExposed) return "Uncover the board and its landing";
            if (!alwaysAvailable && !_progress.ShopDiscovered)
                return $"Clear the coins around this board";
            ItemDefinition definition = ItemCatalog.Get(offer.Item);
            if (definition == null) return "UNAVAILABLE";
            if (definition.Prerequisite != null
                && !_progress.OwnsItem(definition.Prerequisite.Value))
                return $"BUY {ItemCatalog.Get(definition.Prerequisite.Value).Name} FIRST";
            if (_progress.Money < offer.Price)
                return string.Format("Bank {0:N0} more coins", offer.Price - _progress.Money);
            return "[E]  Buy equipment";
        }

        public bool IsOwned(ShopOffer offer)
        {
            EnsureProgress();
            return offer != null && _progress != null && _progress.OwnsItem(offer.Item);
        }

        public bool CanPurchase(ShopOffer offer)
        {
            EnsureProgress();
            return offer != null
                && FindOffer(offer.Item) == offer
                && _progress != null
                && IsExposed
                && (alwaysAvailable || _progress.ShopDiscovered)
                && _progress.CanPurchaseItem(offer.Item, offer.Price);
        }

        public bool TryPurchase(ShopOffer offer)
        {
            EnsureProgress();
            return CanPurchase(offer) && _progress.TryPurchaseItem(offer.Item, offer.Price);
        }

        private void EnsureProgress()
        {
            if (_progress != null) return;
            GameProgressManager progress = GameProgressManager.Instance;
            // Goes through Initialize so a lazily found manager also gets the event subscription
            // and the display scan.
            if (progress != null) Initialize(progress);
        }
    }
}
