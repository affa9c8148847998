using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Services
{
    /// <summary>
    /// 按规则快照判断商品是否违禁。关键词和被检查的文本使用同一种规范化后按包含关系匹配。
    /// </summary>
    public sealed class ProhibitedDetector
    {
        /// <summary>
        /// Ozon "禁止在平台销售" 错误的两种写法，与离线译文表中的原文一致，已是 Normalize 后的形式。
        /// </summary>
        private static readonly string[] OzonProhibitedPhrases =
        {
            "запрещен к продаже на площадке",
            "запрещены к продаже на площадке"
        };

        private static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.CultureInvariant);

        private readonly List<KeyValuePair<string, string>> _keywords;
        private readonly HashSet<long> _categoryIds;
        private readonly bool _checkDescription;

        public ProhibitedDetector(RuleSnapshotOutput snapshot, CheckSettings settings)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            // Each keyword is kept with its normalized form; blank and duplicate keywords are
            // dropped.
            _keywords = (snapshot.ProhibitedKeywords ?? new List<string>())
                .Select(t => new KeyValuePair<string, string>(Normalize(t), t == null ? null : t.Trim()))
                .Where(t => t.Key.Length > 0)
                .GroupBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => t.First())
                .ToList();
            _categoryIds = new HashSet<long>((snapshot.ProhibitedCategoryIds ?? new List<long>()).Where(t => t > 0));
            _checkDescription = (settings ?? new CheckSettings()).CheckDescription;
        }

        public DetectionDecision Detect(ProductRecord product)
        {
            if (product == null) throw new ArgumentNullException(nameof(product));
            string title = Normalize(product.Name);
            string description = _checkDescription ? Normalize(product.Description) : string.Empty;

            string keyword = FindKeyword(title);
            if (keyword != null) return Blocked("ProhibitedKeyword", "标题", keyword, "标题包含违禁词：" + keyword);
            keyword = FindKeyword(description);
            if (keyword != null) return Blocked("ProhibitedKeyword", "描述", keyword, "描述包含违禁词：" + keyword);
            if (product.CategoryId > 0 && _categoryIds.Contains(product.CategoryId))
            {
                string categoryId = product.CategoryId.ToString();
                return Blocked("ProhibitedCategory", "类目", categoryId, "商品类目 " + categoryId + " 属于禁售类目");
            }
            if (title.Length == 0 && description.Length == 0)
            {
                return new DetectionDecision
                {
                    Status = ProductCheckStatus.Unknown,
                    RiskType = "Unknown",
                    Reason = "商品标题和描述均为空，无法判断"
                };
            }
            return new DetectionDecision
            {
                Status = ProductCheckStatus.Passed,
                Reason = "未命中违禁规则（" + (_checkDescription ? "标题、描述、类目" : "标题、类目") + "）"
            };
        }

        /// <summary>
        /// 根据同步时记录的Ozon状态直接给出结论；状态不能说明问题时返回 null。
        /// </summary>
        public static DetectionDecision DetectOzonState(ProductRecord product)
        {
            string status = Normalize(product?.OzonStatus);
            if (status.Length == 0) return null;
            foreach (string phrase in OzonProhibitedPhrases)
            {
                if (status.Contains(phrase))
                    return Blocked("OzonProhibitedError", "Ozon状态", phrase, "Ozon提示商品禁止在平台销售");
            }
            if (status.Contains("is_created=false"))
            {
                return new DetectionDecision
                {
                    Status = ProductCheckStatus.NeedsConfirmation,
                    RiskType = "OzonNotCreated",
                    MatchedSource = "Ozon状态",
                    MatchedValue = "is_created=false",
                    Reason = "Ozon显示商品尚未创建，需人工确认"
                };
            }
            return null;
        }

        /// <summary>
        /// 小写（不受区域影响），空白合并为一个空格并去掉首尾空白；null 变为空字符串。
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            return Whitespace.Replace(value, " ").Trim().ToLowerInvariant();
        }

        private string FindKeyword(string normalizedText)
        {
            if (normalizedText.Length == 0) return null;
            foreach (var keyword in _keywords)
            {
                if (normalizedText.IndexOf(keyword.Key, StringComparison.Ordinal) >= 0) return keyword.Value;
            }
            return null;
        }

        private static DetectionDecision Blocked(string riskType, string source, string value, string reason)
        {
            return new DetectionDecision
            {
                Status = ProductCheckStatus.Blocked,
                IsProhibited = true,
                RiskType = riskType,
                MatchedSource = source,
                MatchedValue = value,
                Reason = reason
            };
        }
    }
}
