/*
 * Plain data carriers for one product's detection verdict, for detection and shop-sync progress
 * counters, and for the outcome of an action on a product. None of them contains logic, and each
 * value is whatever its creator assigns.
 */
namespace JALNENIA.Prohibited.Check.Models
{
    public sealed class DetectionDecision
    {
        public ProductCheckStatus Status { get; set; }
        public bool IsProhibited { get; set; }
        public string RiskType { get; set; }
        public string MatchedSource { get; set; }
        public string MatchedValue { get; set; }
        public string Reason { get; set; }
    }

    public sealed class DetectionProgress
    {
        public int CompletedProducts { get; set; }
        public int TotalProducts { get; set; }
        public int BlockedProducts { get; set; }
        public int UnknownProducts { get; set; }
        public ProductRecord Product { get; set; }
    }

    public sealed class ShopSyncProgress
    {
        public int CompletedShops { get; set; }
        public int TotalShops { get; set; }
        public long ShopId { get; set; }
        public string ShopName { get; set; }
        /// <summary>
        /// Nullable, unlike the other counts, so a missing total can be told apart from a total of
        /// zero.
        /// </summary>
        public int? CurrentShopTotalProducts { get; set; }
        public int CurrentShopProducts { get; set; }
        public int TotalProducts { get; set; }
        public string Status { get; set; }
        public string Error { get; set; }
    }

    public sealed class ProductActionResult
    {
        public ProductRecord Product { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
