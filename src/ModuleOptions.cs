/*
 * Holds the settings a host supplies for the check module. CopyValidated turns them into a
 * separate, checked copy: it rejects a bad brand code or API address, upper-cases the brand code,
 * falls back to the default title when the title is blank, and resolves the storage root to an
 * absolute path.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace JALNENIA.Prohibited.Check
{
    public sealed class ModuleOptions
    {
        public string BrandId { get; set; }
        public string ApiBaseUrl { get; set; }
        public string WindowTitle { get; set; } = "店铺违禁品检测";
        public string StorageRoot { get; set; }

        internal ModuleOptions CopyValidated()
        {
            // The brand code becomes a directory name, so it must be 1 to 32 letters, digits,
            // underscores or hyphens; \A and \z also reject a trailing newline.
            if (string.IsNullOrWhiteSpace(BrandId) || !Regex.IsMatch(BrandId, @"\A[A-Za-z0-9_-]{1,32}\z"))
                throw new ArgumentException("检测模块品牌代码无效。", nameof(BrandId));
            if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out Uri api)
                || (api.Scheme != Uri.UriSchemeHttps && api.Scheme != Uri.UriSchemeHttp))
                throw new ArgumentException("检测模块接口地址无效。", nameof(ApiBaseUrl));
            // A new object is returned and the caller's instance is left unchanged; for example,
            // "ab-1" becomes "AB-1".
            return new ModuleOptions
            {
                BrandId = BrandId.ToUpperInvariant(),
                WindowTitle = string.IsNullOrWhiteSpace(WindowTitle) ? "店铺违禁品检测" : WindowTitle,
                ApiBaseUrl = ApiBaseUrl,
                StorageRoot = Path.GetFullPath(StorageRoot ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OzonCatchPub2", "ProhibitedCheck"))
            };
        }
    }
}
