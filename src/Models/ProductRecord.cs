/*
 * Local copy of one Ozon product together with its latest check result, plus two computed
 * properties for display. DisplayCheckStatus maps the check status to the Chinese label used by
 * the results filter, and any status not listed falls back to 待检测. ProductUrl builds the public
 * product page address from the SKU.
 */
using System;

namespace JALNENIA.Prohibited.Check.Models
{
    /// <summary>
    /// 本地商品记录，字段与 Product 表一一对应。
    /// </summary>
    public sealed class ProductRecord
    {
        public long Id { get; set; }
        public long ShopId { get; set; }
        public string ShopName { get; set; }
        public long ProductId { get; set; }
        public string OfferId { get; set; }
        public long Sku { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime? DescriptionFetchedAt { get; set; }
        public string OzonUpdatedAt { get; set; }
        public long CategoryId { get; set; }
        public long TypeId { get; set; }
        public string Visibility { get; set; }
        public string OzonStatus { get; set; }
        public bool IsArchived { get; set; }
        public bool IsActive { get; set; }
        public bool IsProhibited { get; set; }
        public ProductCheckStatus CheckStatus { get; set; }
        public string RiskType { get; set; }
        public string RuleVersion { get; set; }
        public string MatchedSource { get; set; }
        public string MatchedValue { get; set; }
        public string CheckReason { get; set; }
        public DateTime? LastCheckedAt { get; set; }

        /// <summary>
        /// 与结果窗口状态筛选相同的中文名称。
        /// </summary>
        public string DisplayCheckStatus
        {
            get
            {
                switch (CheckStatus)
                {
                    case ProductCheckStatus.Passed: return "通过";
                    case ProductCheckStatus.Blocked: return "命中风险";
                    case ProductCheckStatus.NeedsConfirmation: return "待确认";
                    case ProductCheckStatus.Unknown: return "无法判断";
                    case ProductCheckStatus.Error: return "检测失败";
                    default: return "待检测";
                }
            }
        }

        /// <summary>
        /// 按 SKU 生成的Ozon商品页地址；没有 SKU 时为空。
        /// </summary>
        public string ProductUrl => Sku > 0 ? "https://www.ozon.ru/product/" + Sku + "/" : string.Empty;
    }
}
