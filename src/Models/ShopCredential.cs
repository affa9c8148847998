using System;

namespace JALNENIA.Prohibited.Check.Models
{
    /// <summary>
    /// 后台下发的店铺及其本地同步状态。Ozon凭据只在内存中保存。
    /// </summary>
    public sealed class ShopCredential
    {
        public long ShopId { get; set; }
        public string ShopName { get; set; }
        public string ClientId { get; set; }
        public string OzonApiKey { get; set; }
        public bool Enabled { get; set; }
        public byte ShopStatus { get; set; }
        public DateTime? LastSyncAt { get; set; }
        public string LastSyncStatus { get; set; }
        public string LastError { get; set; }
    }
}
