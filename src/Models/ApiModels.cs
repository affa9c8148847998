/*
 * Request and response bodies of the backend; every response type extends ApiOutput, so the
 * success flag and message can be checked before other fields. The bind response inherits the shop
 * list response, so a successful bind returns the admin id and shops along with the admin name.
 */
using System;
using System.Collections.Generic;

namespace JALNENIA.Prohibited.Check.Models
{
    /// <summary>
    /// 后台接口的统一返回结构。
    /// </summary>
    public class ApiOutput
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public sealed class BindClientInput
    {
        public string MachineId { get; set; }
        public string AppVersion { get; set; }
    }

    public class ShopListOutput : ApiOutput
    {
        public long AdminId { get; set; }
        public List<ShopCredential> Shops { get; set; }
    }

    public sealed class BindClientOutput : ShopListOutput
    {
        public string AdminName { get; set; }
    }

    /// <summary>
    /// Ozon凭据本身只在响应头中下发，响应体只带店铺Id。
    /// </summary>
    public sealed class ShopCredentialOutput : ApiOutput
    {
        public long ShopId { get; set; }
    }

    /// <summary>
    /// 违禁规则快照，本地按 JSON 原样缓存。
    /// </summary>
    public sealed class RuleSnapshotOutput : ApiOutput
    {
        public string Version { get; set; }
        public DateTime GeneratedAt { get; set; }
        public List<string> ProhibitedKeywords { get; set; }
        public List<long> ProhibitedCategoryIds { get; set; }
    }
}
