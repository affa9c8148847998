/*
 * Decides whether one product record passes the list filters: an optional check status, a shop id
 * and a free-text keyword, with all given filters required to match. A keyword that is blank after
 * trimming matches everything.
 */
using JALNENIA.Prohibited.Check.Models;
using System;

namespace JALNENIA.Prohibited.Check.Services
{
    public static class DetectionResultFilter
    {
        public static bool Matches(ProductRecord product, ProductCheckStatus? status, long shopId, string keyword)
        {
            if (product == null) return false;
            if (status.HasValue && product.CheckStatus != status.Value) return false;
            if (shopId > 0 && product.ShopId != shopId) return false;

            var text = (keyword ?? string.Empty).Trim();
            if (text.Length == 0) return true;
            // The keyword is searched case-insensitively in the name, the offer id and the SKU.
            // The SKU is searched as text only when it is positive, so a zero SKU never matches a
            // keyword such as "0".
            return Contains(product.Name, text) || Contains(product.OfferId, text)
                || (product.Sku > 0 && Contains(product.Sku.ToString(), text));
        }

        private static bool Contains(string value, string keyword)
        {
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }
}
