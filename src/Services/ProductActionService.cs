/*
 * Archives or permanently deletes products through the marketplace API and records each outcome
 * locally. Both flows remove duplicate products by Id and group them by shop. They wait the
 * configured delay between shops and load and check each shop's credentials. They then send
 * batches of up to 100 through an API client that is created per shop and disposed after its
 * batches. Unless cancellation stops the run, every product ends up in the result list once, as a
 * success or a failure. Failures are also written to the repository's operation log.
 */
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JALNENIA.Prohibited.Check.Services
{
    public sealed class ProductActionService
    {
        /// <summary>
        /// The most products sent in one API call; Split cuts each shop's group into lists of this
        /// size.
        /// </summary>
        private const int BatchSize = 100;
        private readonly ProductRepository _productRepository;
        private readonly IProgress<OperationLogEntry> _operationLog;
        /// <summary>
        /// An optional hook that fills in a shop's credentials; TryLoadCredentialAsync checks the
        /// client id and key after it runs.
        /// </summary>
        private readonly Func<ShopCredential, CancellationToken, Task> _loadCredential;
        private readonly Func<CheckSettings> _settingsProvider;
        /// <summary>
        /// Builds the per-shop client in ArchiveAsync; the internal constructor lets a caller
        /// supply its own.
        /// </summary>
        private readonly Func<ShopCredential, TimeSpan, OzonApiClient> _apiFactory;
        public bool ActionsEnabled { get; }
        /// <summary>
        /// Archiving has no switch of its own and follows ActionsEnabled.
        /// </summary>
        public bool ArchiveEnabled => ActionsEnabled;
        public bool DeleteEnabled { get; }

        public ProductActionService(ProductRepository productRepository, IProgress<OperationLogEntry> operationLog = null, Func<ShopCredential, CancellationToken, Task> loadCredential = null, Func<CheckSettings> settingsProvider = null, bool actionsEnabled = true, bool deleteEnabled = true)
            : this(productRepository, operationLog, loadCredential, settingsProvider, actionsEnabled, deleteEnabled, null) { }

        internal ProductActionService(ProductRepository productRepository, IProgress<OperationLogEntry> operationLog, Func<ShopCredential, CancellationToken, Task> loadCredential, Func<CheckSettings> settingsProvider, bool actionsEnabled, bool deleteEnabled, Func<ShopCredential, TimeSpan, OzonApiClient> apiFactory)
        {
            _productRepository = productRepository ?? throw new ArgumentNullException(nameof(productRepository));
            _operationLog = operationLog; _loadCredential = loadCredential;
            _settingsProvider = settingsProvider;
            ActionsEnabled = actionsEnabled;
            // Deletion needs both flags, so actionsEnabled false with deleteEnabled true still
            // disables it.
            DeleteEnabled = actionsEnabled && deleteEnabled;
            // The default factory passes this service's operation log, so API calls report to the
            // same log.
            _apiFactory = apiFactory ?? ((shop, interval) => new OzonApiClient(shop, _operationLog, interval));
        }

        public async Task<List<ProductActionResult>> ArchiveAsync(IEnumerable<ProductRecord> products, IReadOnlyDictionary<long, ShopCredential> shops, CancellationToken cancellationToken)
        {
            if (!ArchiveEnabled) throw new InvalidOperationException("当前模块不允许归档商品。");
            if (shops == null) throw new ArgumentNullException(nameof(shops));
            // Settings are read once per call. With no provider, the default CheckSettings are
            // validated and used, and their request interval paces each API client.
            CheckSettings settings = (_settingsProvider?.Invoke() ?? new CheckSettings()).CopyValidated();
            // Shops with no usable entry are skipped before this flag changes, so they add no
            // delay. A shop whose credential load fails still counts as processed.
            bool firstShop = true;
            var results = new List<ProductActionResult>();
            // Products that are already archived are dropped after duplicates are removed, so they
            // get no result entry at all.
            var normalized = Normalize(products).Where(t => !t.IsArchived).ToList();
            OperationLogReporter.Info(_operationLog, "商品归档", $"开始归档 {normalized.Count} 个商品。");
            foreach (var shopGroup in normalized.GroupBy(t => t.ShopId))
            {
                // A shop that is missing from the map or disabled fails all of its products
                // without any API call.
                if (!shops.TryGetValue(shopGroup.Key, out var shop) || !shop.Enabled)
                {
                    foreach (var product in shopGroup) { AddFailure(results, "归档", product, "找不到可用的店铺授权信息。"); OperationLogReporter.Error(_operationLog, "商品归档", "找不到可用的店铺授权信息。", product.ShopName, product.OfferId); }
                    continue;
                }
                if (!firstShop) await ShopExecutionDelay.WaitAsync(settings, _operationLog, shop.ShopName, cancellationToken).ConfigureAwait(false);
                firstShop = false;
                // On a credential failure, TryLoadCredentialAsync has already recorded every
                // product of the group as failed.
                if (!await TryLoadCredentialAsync(shop, shopGroup, results, cancellationToken).ConfigureAwait(false)) continue;
                using (var api = _apiFactory(shop, TimeSpan.FromSeconds(settings.RequestIntervalSeconds)))
                {
                    foreach (var batch in Split(shopGroup, BatchSize))
                    {
                        // Cancellation is checked between batches. Once it throws, the results
                        // gathered so far are not returned, though repository updates already made
                        // remain.
                        cancellationToken.ThrowIfCancellationRequested();
                        OperationLogReporter.Info(_operationLog, "商品归档", $"正在提交一批 {batch.Count} 个商品。", shop.ShopName);
                        // Cancellation is rethrown. Any other exception fails every product in the
                        // batch with its message, and the loop moves on to the next batch.
                        try
                        {
                            OzonArchiveResponse archiveResponse = await api.ArchiveAsync(batch.Select(t => t.ProductId), cancellationToken).ConfigureAwait(false);
                            // The response has one flag for the whole batch. A null or false
                            // response fails every product in it, so 100 products give 100
                            // failures.
                            bool archived = archiveResponse != null && archiveResponse.Result;
                            foreach (var product in batch)
                            {
                                if (archived)
                                {
                                    _productRepository.MarkArchived(product, true, "Ozon归档成功");
                                    results.Add(new ProductActionResult { Product = product, Success = true, Message = "归档成功" });
                                    OperationLogReporter.Success(_operationLog, "商品归档", "归档成功。", product.ShopName, product.OfferId);
                                }
                                else { AddFailure(results, "归档", product, "Ozon未确认归档成功。"); OperationLogReporter.Warning(_operationLog, "商品归档", "Ozon未确认归档成功。", product.ShopName, product.OfferId); }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { foreach (var product in batch) { AddFailure(results, "归档", product, ex.Message); OperationLogReporter.Error(_operationLog, "商品归档", $"归档失败：{ex.Message}", product.ShopName, product.OfferId); } }
                    }
                }
            }
            OperationLogReporter.Success(_operationLog, "商品归档", $"归档流程结束：成功 {results.Count(t => t.Success)} 个，失败 {results.Count(t => !t.Success)} 个。");
            return results;
        }

        public async Task<List<ProductActionResult>> DeleteAsync(IEnumerable<ProductRecord> products, IReadOnlyDictionary<long, ShopCredential> shops, CancellationToken cancellationToken)
        {
            if (!DeleteEnabled) throw new InvalidOperationException("当前模块不允许永久删除商品。");
            CheckSettings settings = (_settingsProvider?.Invoke() ?? new CheckSettings()).CopyValidated();
            bool firstShop = true;
            var results = new List<ProductActionResult>();
            // No archive filter is applied here, so archived and active products are both sent for
            // deletion.
            var normalized = Normalize(products);
            OperationLogReporter.Info(_operationLog, "商品删除", $"开始删除 {normalized.Count} 个商品。");
            foreach (var shopGroup in normalized.GroupBy(t => t.ShopId))
            {
                if (!shops.TryGetValue(shopGroup.Key, out var shop) || !shop.Enabled)
                {
                    foreach (var product in shopGroup) { AddFailure(results, "删除", product, "找不到可用的店铺授权信息。"); OperationLogReporter.Error(_operationLog, "商品删除", "找不到可用的店铺授权信息。", product.ShopName, product.OfferId); }
                    continue;
                }
                if (!firstShop) await ShopExecutionDelay.WaitAsync(settings, _operationLog, shop.ShopName, cancellationToken).ConfigureAwait(false);
                firstShop = false;
                if (!await TryLoadCredentialAsync(shop, shopGroup, results, cancellationToken).ConfigureAwait(false)) continue;
                using (var api = new OzonApiClient(shop, _operationLog, TimeSpan.FromSeconds(settings.RequestIntervalSeconds)))
                {
                    foreach (var batch in Split(shopGroup, BatchSize))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        OperationLogReporter.Info(_operationLog, "商品删除", $"正在提交一批 {batch.Count} 个商品。", shop.ShopName);
                        try
                        {
                            // Deletion is keyed by OfferId. A null response counts as an empty
                            // status list, which fails every product in the batch.
                            var statuses = (await api.DeleteAsync(batch.Select(t => t.OfferId), cancellationToken).ConfigureAwait(false))?.Status ?? new List<OzonDeleteStatus>();
                            // Statuses with a blank offer id are ignored, and when an id repeats
                            // the first status wins; matching is ordinal and case-sensitive.
                            var byOffer = statuses.Where(t => !string.IsNullOrWhiteSpace(t.Offer_Id)).GroupBy(t => t.Offer_Id, StringComparer.Ordinal).ToDictionary(t => t.Key, t => t.First(), StringComparer.Ordinal);
                            foreach (var product in batch)
                            {
                                // A null OfferId is looked up as an empty string. It never
                                // matches, because blank ids were dropped above.
                                if (byOffer.TryGetValue(product.OfferId ?? string.Empty, out var status) && status.Is_Deleted)
                                {
                                    _productRepository.MarkDeleted(product, true, "Ozon删除成功");
                                    results.Add(new ProductActionResult { Product = product, Success = true, Message = "删除成功" });
                                    OperationLogReporter.Success(_operationLog, "商品删除", "删除成功。", product.ShopName, product.OfferId);
                                }
                                else
                                {
                                    // The status's own error text is used when present; otherwise
                                    // a generic message is recorded.
                                    string message = status == null || string.IsNullOrWhiteSpace(status.Error) ? "Ozon未确认删除成功。商品可能不满足永久删除条件。" : status.Error;
                                    AddFailure(results, "删除", product, message);
                                    OperationLogReporter.Warning(_operationLog, "商品删除", message, product.ShopName, product.OfferId);
                                }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { foreach (var product in batch) { AddFailure(results, "删除", product, ex.Message); OperationLogReporter.Error(_operationLog, "商品删除", $"删除失败：{ex.Message}", product.ShopName, product.OfferId); } }
                    }
                }
            }
            OperationLogReporter.Success(_operationLog, "商品删除", $"删除流程结束：成功 {results.Count(t => t.Success)} 个，失败 {results.Count(t => !t.Success)} 个。");
            return results;
        }

        /// <summary>
        /// Runs the optional loader and then requires a non-blank ClientId and OzonApiKey. On
        /// failure it records one failure per product, logs once for the shop and returns false,
        /// and the caller skips the shop. A cancellation exception is rethrown only when this
        /// call's token was cancelled; one from elsewhere counts as a credential failure.
        /// </summary>
        private async Task<bool> TryLoadCredentialAsync(ShopCredential shop, IEnumerable<ProductRecord> products, List<ProductActionResult> results, CancellationToken cancellationToken)
        {
            try
            {
                if (_loadCredential != null) await _loadCredential(shop, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(shop.ClientId) || string.IsNullOrWhiteSpace(shop.OzonApiKey)) throw new InvalidOperationException("店铺Ozon授权信息不完整。");
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex) { foreach (var product in products) AddFailure(results, "获取授权", product, ex.Message); OperationLogReporter.Error(_operationLog, "店铺授权", $"获取授权失败：{ex.Message}", shop.ShopName); return false; }
        }

        /// <summary>
        /// Every failure goes both to the repository's operation log and to the results list.
        /// </summary>
        private void AddFailure(List<ProductActionResult> results, string action, ProductRecord product, string message)
        {
            _productRepository.AddOperationLog(action, product, false, message);
            results.Add(new ProductActionResult { Product = product, Success = false, Message = message });
        }

        /// <summary>
        /// Drops nulls and keeps the first record per Id, so records with Ids 5, 5 and 7 yield two
        /// products.
        /// </summary>
        private static List<ProductRecord> Normalize(IEnumerable<ProductRecord> products) => (products ?? Enumerable.Empty<ProductRecord>()).Where(t => t != null).GroupBy(t => t.Id).Select(t => t.First()).ToList();

        /// <summary>
        /// Yields lists of up to size items: 250 products in batches of 100 give 100, 100 and 50,
        /// and an empty source gives none. A new list is started after each yield, so batches
        /// already handed out are not changed.
        /// </summary>
        private static IEnumerable<List<ProductRecord>> Split(IEnumerable<ProductRecord> source, int size)
        {
            var batch = new List<ProductRecord>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size) { yield return batch; batch = new List<ProductRecord>(size); }
            }
            if (batch.Count > 0) yield return batch;
        }
    }
}
