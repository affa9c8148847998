/*
 * Turns request paths into Chinese operation names for log lines and masks credential values in
 * text before it is logged. Both methods only read the static table and the shared pattern, so
 * they keep no per-call state.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JALNENIA.Prohibited.Check.Infrastructure
{
    /// <summary>
    /// 接口日志文本：接口路径的中文名称，以及去除密钥、令牌后的安全文本。
    /// </summary>
    public static class ApiLogText
    {
        private static readonly Dictionary<string, string> OperationNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ProhibitedClient/Bind", "验证后台密钥" },
            { "ProhibitedClient/GetShops", "获取店铺列表" },
            { "ProhibitedClient/GetRuleSnapshot", "获取违禁规则" },
            { "ProhibitedClient/GetShopCredential", "获取店铺Ozon授权" },
            { "v3/product/list", "获取商品列表" },
            { "v3/product/info/list", "获取商品详情" },
            { "v1/product/info/description", "获取商品描述" },
            { "v1/product/archive", "归档商品" },
            { "v2/products/delete", "删除商品" }
        };

        /// <summary>
        /// 名称、冒号或等号之后的值被替换，例如 "Api-Key: abc" 变为 "Api-Key: ***"，"Bearer 令牌" 变为 "Bearer ***"。
        /// </summary>
        private static readonly Regex SecretPattern = new Regex(
            @"(?<name>Bearer)(?<sep>\s+)(?<value>[A-Za-z0-9\-._~+/=]{8,})"
            + @"|(?<name>Api-Key|Client-Id|Authorization|X-JALNENIA-Secret|X-JALNENIA-Access-Token|X-Ozon-Client-Id|X-Ozon-Api-Key|api_key|apikey|token|secret|password)(?<sep>""?\s*[:=]\s*""?)(?<value>(?:Bearer\s+)?[^\s"",;&]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string GetOperationName(string path, string fallback)
        {
            // Keys are stored without slashes. With the case-insensitive table, "
            // /v3/product/list/ " and "V3/Product/List" find the same name. A null or unknown path
            // returns fallback.
            var key = (path ?? string.Empty).Trim().Trim('/');
            return OperationNames.TryGetValue(key, out var name) ? name : fallback;
        }

        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // The name and separator are kept exactly as matched, so token="abc" becomes
            // token="***" and "Authorization: Bearer xyz" becomes "Authorization: ***". A bare
            // Bearer value needs at least 8 characters, so a shorter one is left as it is.
            return SecretPattern.Replace(text, m => m.Groups["name"].Value + m.Groups["sep"].Value + "***");
        }
    }
}
