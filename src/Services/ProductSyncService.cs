/*
 * Pulls each enabled shop's product catalogue from the Ozon API page by page, enriches every page
 * with product details, classifies products from their Ozon state and upserts them into the local
 * product store. SyncAllAsync walks the shops one after another and pauses between shops. It hands
 * each shop to SyncShopAsync, which marks the shop's sync status, pages through the catalogue
 * using a cursor, and writes each fully mapped page under a shared one-slot semaphore. It finishes
 * the shop with CompleteShopSync only after every page is saved. Shared counters carry cross-shop
 * totals for progress reports. A cancellation stops the whole run, while any other error marks
 * only that shop failed and moves on.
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
    public sealed class ProductSyncService
    {
        private readonly ShopRepository _shopRepository;
        private readonly ProductRepository _productRepository;
        private readonly IProgress<OperationLogEntry> _operationLog;
        /// <summary>
        /// Optional hook awaited before the API client is built, once per shop.
        /// </summary>
        private readonly Func<ShopCredential, CancellationToken, Task> _loadCredential;
        /// <summary>
        /// Null in the public constructor, so a default OzonApiClient using the configured request
        /// interval is created for each shop.
        /// </summary>
        private readonly Func<ShopCredential, OzonApiClient> _apiFactory;
        /// <summary>
        /// When absent, default CheckSettings are used.
        /// </summary>
        private readonly Func<CheckSettings> _settingsProvider;

        public ProductSyncService(
            ShopRepository shopRepository,
            ProductRepository productRepository,
            IProgress<OperationLogEntry> operationLog = null,
            Func<ShopCredential, CancellationToken, Task> loadCredential = null,
            Func<CheckSettings> settingsProvider = null)
            : this(shopRepository, productRepository, operationLog, loadCredential, null, settingsProvider)
        {
        }

        internal ProductSyncService(
            ShopRepository shopRepository,
            ProductRepository productRepository,
            IProgress<OperationLogEntry> operationLog,
            Func<ShopCredential, CancellationToken, Task> loadCredential,
            Func<ShopCredential, OzonApiClient> apiFactory,
            Func<CheckSettings> settingsProvider = null)
        {
            _shopRepository = shopRepository;
            _productRepository = productRepository;
            _operationLog = operationLog;
            _loadCredential = loadCredential;
            _apiFactory = apiFactory;
            _settingsProvider = settingsProvider;
        }

        public async Task SyncAllAsync(IReadOnlyList<ShopCredential> shops, IProgress<ShopSyncProgress> progress, CancellationToken cancellationToken)
        {
            // Settings are read once per run, so the request and shop intervals stay fixed for all
            // shops in this call.
            var settings = (_settingsProvider?.Invoke() ?? new CheckSettings()).CopyValidated();
            // A null list, null entries and disabled shops are dropped; with no shops left, only
            // the start and end log entries are written.
            var enabledShops = (shops ?? new List<ShopCredential>()).Where(t => t != null && t.Enabled).ToList();
            var counters = new SyncCounters();
            // The gate serializes every repository write made during the run and is disposed once
            // all shops are done.
            using (var databaseWriteGate = new SemaphoreSlim(1, 1))
            {
                OperationLogReporter.Info(_operationLog, "商品同步", "开始逐店同步，共 " + enabledShops.Count + " 家可用店铺，接口间隔 " + settings.RequestIntervalSeconds + " 秒，店铺间隔 " + settings.ShopIntervalSeconds + " 秒。");
                var firstShop = true;
                foreach (var shop in enabledShops)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The between-shop delay is skipped before the first shop, so N shops incur
                    // N−1 waits.
                    if (!firstShop)
                    {
                        await ShopExecutionDelay.WaitAsync(settings, _operationLog, shop.ShopName, cancellationToken).ConfigureAwait(false);
                    }
                    firstShop = false;
                    // SyncShopAsync catches every error except a requested cancellation, so a
                    // failing shop does not stop the loop.
                    await SyncShopAsync(shop, settings, enabledShops.Count, counters, databaseWriteGate, progress, cancellationToken).ConfigureAwait(false);
                }
            }
            OperationLogReporter.Success(_operationLog, "商品同步", "全部店铺同步流程结束，累计处理 " + Volatile.Read(ref counters.TotalProducts) + " 个商品。");
        }

        private async Task SyncShopAsync(ShopCredential shop, CheckSettings settings, int totalShops, SyncCounters counters, SemaphoreSlim databaseWriteGate, IProgress<ShopSyncProgress> progress, CancellationToken cancellationToken)
        {
            var currentCount = 0;
            int? currentTotal = null;
            // A fresh id per shop tags every page upserted in this pass and is later passed to
            // CompleteShopSync.
            var syncBatchId = Guid.NewGuid().ToString("N");
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ExecuteDatabaseWriteAsync(databaseWriteGate, () => _shopRepository.UpdateSyncStatus(shop.ShopId, "同步中"), cancellationToken).ConfigureAwait(false);
                Report(progress, Volatile.Read(ref counters.CompletedShops), totalShops, shop, currentTotal, currentCount,
                    Volatile.Read(ref counters.TotalProducts), "同步中");
                OperationLogReporter.Info(_operationLog, "商品同步", "开始同步店铺商品。", shop.ShopName);
                if (_loadCredential != null) await _loadCredential(shop, cancellationToken).ConfigureAwait(false);
                using (var api = _apiFactory != null ? _apiFactory(shop)
                    : new OzonApiClient(shop, _operationLog, TimeSpan.FromSeconds(settings.RequestIntervalSeconds)))
                {
                    // An empty cursor requests the first page; later pages use the Last_Id
                    // returned by the previous page.
                    var cursor = string.Empty;
                    var pageNumber = 0;
                    // Tracked to stop a cursor loop: a repeated cursor throws instead of fetching
                    // the same page forever.
                    var seenCursors = new HashSet<string>(StringComparer.Ordinal);
                    // Product ids are tracked across all pages of the shop, so an id repeated on a
                    // later page is rejected too.
                    var seenProductIds = new HashSet<long>();
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        pageNumber++;
                        OperationLogReporter.Info(_operationLog, "商品同步", "正在获取第 " + pageNumber + " 页商品列表。", shop.ShopName);
                        var page = await api.GetProductPageAsync(cursor, cancellationToken).ConfigureAwait(false);
                        if (page == null || page.Result == null || page.Result.Items == null)
                            throw new InvalidOperationException("商品列表响应不完整，保留本地商品状态。");
                        currentTotal = page.Result.Total;
                        // A missing total (null) passes this check; only a negative count is
                        // refused.
                        if (currentTotal < 0)
                            throw new InvalidOperationException("商品总数无效，保留历史状态。");

                        var items = page.Result.Items;
                        Report(progress, counters.CompletedShops, totalShops, shop, currentTotal, currentCount,
                            counters.TotalProducts, "同步中");
                        // An empty page ends paging only if the shop's count already reached the
                        // reported total. With total 250 and 100 saved, an empty page throws
                        // instead.
                        if (items.Count == 0)
                        {
                            if (currentTotal > currentCount)
                                throw new InvalidOperationException("商品分页提前结束，保留未同步商品的原状态。");
                            OperationLogReporter.Info(_operationLog, "商品同步", "第 " + pageNumber + " 页没有商品，分页同步结束。", shop.ShopName);
                            break;
                        }
                        OperationLogReporter.Info(_operationLog, "商品同步", "第 " + pageNumber + " 页获取 " + items.Count + " 个商品，正在读取商品详情。", shop.ShopName);
                        // Details are fetched in one call per page using the page's offer ids.
                        var infos = await api.GetProductInfosAsync(items.Select(t => t.Offer_Id), cancellationToken).ConfigureAwait(false);
                        var infoItems = (infos == null ? null : infos.Items) ?? new List<OzonProductInfoItem>();
                        // Details are keyed by exact (ordinal) offer id. When the response repeats
                        // an offer id, the first item is kept, and items with blank offer ids are
                        // ignored.
                        var infoByOffer = infoItems
                            .Where(t => !string.IsNullOrWhiteSpace(t.Offer_Id))
                            .GroupBy(t => t.Offer_Id, StringComparer.Ordinal)
                            .ToDictionary(t => t.Key, t => t.First(), StringComparer.Ordinal);

                        var products = new List<ProductRecord>();
                        foreach (var apiItem in items)
                        {
                            // Any invalid or duplicate item aborts the shop before this page is
                            // written, so a page is saved either whole or not at all.
                            if (apiItem == null || apiItem.Product_Id <= 0 || !seenProductIds.Add(apiItem.Product_Id))
                                throw new InvalidOperationException("商品分页包含无效或重复商品，停止该店同步并保留历史状态。");
                            // A null offer id is looked up as an empty string, which is never a
                            // key because blank ids were filtered out.
                            var detail = infoByOffer.TryGetValue(apiItem.Offer_Id ?? string.Empty, out var matched) ? matched : null;
                            if (detail == null)
                                throw new InvalidOperationException("商品详情返回不完整，本页未写入，请重试同步。");
                            products.Add(MapProduct(shop, apiItem, detail));
                        }
                        // The whole page is written in one batch under the gate.
                        await ExecuteDatabaseWriteAsync(databaseWriteGate, () => _productRepository.UpsertBatch(shop.ShopId, products, syncBatchId), cancellationToken).ConfigureAwait(false);
                        var archivedOnPage = products.Count(t => t.IsArchived);
                        if (archivedOnPage > 0)
                        {
                            OperationLogReporter.Info(_operationLog, "商品同步", "本页有 " + archivedOnPage + " 个已归档商品，已记录归档状态并跳过后续违禁检测。", shop.ShopName);
                        }
                        // These counts only feed the log entry; the classification itself was set
                        // in MapProduct.
                        var prohibitedOnPage = products.Count(t => t.RiskType == "OzonProhibitedError");
                        var confirmationOnPage = products.Count(t => t.CheckStatus == ProductCheckStatus.NeedsConfirmation);
                        if (prohibitedOnPage > 0 || confirmationOnPage > 0)
                        {
                            OperationLogReporter.Warning(_operationLog, "商品同步", "本页根据Ozon状态直接标记：违禁 " + prohibitedOnPage + " 个，待确认 " + confirmationOnPage + " 个。", shop.ShopName);
                        }
                        currentCount += products.Count;
                        // Interlocked.Add returns the new run-wide total, which is reported
                        // straight away.
                        var total = Interlocked.Add(ref counters.TotalProducts, products.Count);
                        Report(progress, Volatile.Read(ref counters.CompletedShops), totalShops, shop, currentTotal, currentCount, total, "同步中");
                        OperationLogReporter.Success(_operationLog, "商品同步", "第 " + pageNumber + " 页已保存 " + products.Count + " 个商品，本店累计 " + currentCount + "/" + (currentTotal.HasValue ? currentTotal.Value.ToString() : "待获取") + " 个。", shop.ShopName);
                        var nextCursor = page.Result.Last_Id;
                        // Reaching the reported total ends paging without needing a cursor. With
                        // total 250 and pages of 100, the third page brings the count to 250 and
                        // the loop breaks.
                        if (currentTotal.HasValue && currentCount >= currentTotal.Value)
                            break;
                        // Otherwise a next page is required, so a blank or already-seen cursor
                        // means the catalogue could not be completed and the shop fails.
                        if (string.IsNullOrWhiteSpace(nextCursor) || !seenCursors.Add(nextCursor))
                            throw new InvalidOperationException("商品分页游标缺失或重复，未完成全店同步，保留历史状态。");
                        cursor = nextCursor;
                    }
                }
                // This is reached only after paging finished without an exception. The batch
                // completion and the success status are written together under a single gate hold.
                await ExecuteDatabaseWriteAsync(databaseWriteGate, () =>
                {
                    _productRepository.CompleteShopSync(shop.ShopId, syncBatchId);
                    _shopRepository.UpdateSyncStatus(shop.ShopId, "成功", null, DateTime.Now);
                }, cancellationToken).ConfigureAwait(false);
                var completed = Interlocked.Increment(ref counters.CompletedShops);
                Report(progress, completed, totalShops, shop, currentTotal, currentCount,
                    Volatile.Read(ref counters.TotalProducts), "成功");
                OperationLogReporter.Success(_operationLog, "商品同步", "店铺同步完成，共同步 " + currentCount + " 个商品。", shop.ShopName);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // CancellationToken.None lets the stopped status be written even though the run's
                // token is already cancelled.
                await ExecuteDatabaseWriteAsync(databaseWriteGate, () => _shopRepository.UpdateSyncStatus(shop.ShopId, "已停止", "用户停止同步"), CancellationToken.None).ConfigureAwait(false);
                OperationLogReporter.Warning(_operationLog, "商品同步", "用户停止了同步任务。", shop.ShopName);
                Report(progress, counters.CompletedShops, totalShops, shop, currentTotal, currentCount,
                    counters.TotalProducts, "已停止", "用户停止同步");
                // Rethrowing ends SyncAllAsync, so the remaining shops are not synced.
                throw;
            }
            catch (Exception ex)
            {
                // A failed shop still counts toward completed shops, so progress reaches the total
                // even when some shops fail.
                var completed = Interlocked.Increment(ref counters.CompletedShops);
                // The exception is not rethrown, so SyncAllAsync goes on to the next shop.
                await ExecuteDatabaseWriteAsync(databaseWriteGate, () => _shopRepository.UpdateSyncStatus(shop.ShopId, "失败", ex.Message), CancellationToken.None).ConfigureAwait(false);
                Report(progress, completed, totalShops, shop, currentTotal, currentCount,
                    Volatile.Read(ref counters.TotalProducts), "失败", ex.Message);
                OperationLogReporter.Error(_operationLog, "商品同步", "同步失败：" + ex.Message, shop.ShopName);
            }
        }

        /// <summary>
        /// Runs a synchronous repository action while holding the one-slot gate. If the wait is
        /// cancelled, the action never runs and no release happens, because the gate was not taken.
        /// </summary>
        private static async Task ExecuteDatabaseWriteAsync(
            SemaphoreSlim gate,
            Action action,
            CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                action();
            }
            finally
            {
                gate.Release();
            }
        }

        private static ProductRecord MapProduct(ShopCredential shop, OzonProductListItem item, OzonProductInfoItem detail)
        {
            // Archive state comes from the details when present, otherwise from the list item. An
            // archived product gets ARCHIVED as both visibility and status text.
            var archived = detail == null ? item.Archived : detail.Is_Archived;
            var product = new ProductRecord
            {
                ShopId = shop.ShopId,
                ShopName = shop.ShopName,
                ProductId = item.Product_Id,
                OfferId = item.Offer_Id,
                Sku = detail == null ? 0 : detail.Sku,
                Name = detail == null ? null : detail.Name,
                OzonUpdatedAt = detail == null ? null : detail.Updated_At,
                CategoryId = detail == null ? 0 : detail.Description_Category_Id,
                TypeId = detail == null ? 0 : detail.Type_Id,
                Visibility = archived ? "ARCHIVED" : "ALL",
                OzonStatus = archived ? "ARCHIVED" : BuildStatus(detail == null ? null : detail.Statuses, detail == null ? null : detail.Errors),
                IsArchived = archived,
                IsActive = true
            };

            // A null decision leaves the check fields at their defaults, so only products whose
            // Ozon state yields a decision are marked as checked.
            var decision = ProhibitedDetector.DetectOzonState(product);
            if (decision != null)
            {
                product.IsProhibited = decision.IsProhibited;
                product.CheckStatus = decision.Status;
                product.RiskType = decision.RiskType;
                // Marks results that come from the Ozon state during sync rather than from a rule
                // check.
                product.RuleVersion = "ozon-sync";
                product.MatchedSource = decision.MatchedSource;
                product.MatchedValue = decision.MatchedValue;
                product.CheckReason = decision.Reason;
                product.LastCheckedAt = DateTime.Now;
            }
            return product;
        }

        /// <summary>
        /// Flattens the status fields and each error's fields into one " / "-separated string.
        /// Blank parts are dropped, the rest are trimmed, then duplicates are removed ignoring
        /// case. For example, a status "Moderating" plus an error description "moderating " gives
        /// just "Moderating".
        /// </summary>
        private static string BuildStatus(OzonProductStatuses status, IEnumerable<OzonProductError> errors)
        {
            var parts = new List<string>();
            if (status != null)
            {
                parts.AddRange(new[] { status.Status, status.Status_Failed, status.Moderate_Status, status.Validation_Status, status.Status_Name, status.Status_Description });
                // Written as lower-case text, for example "is_created=true".
                if (status.Is_Created.HasValue) parts.Add("is_created=" + status.Is_Created.Value.ToString().ToLowerInvariant());
            }
            foreach (var error in errors ?? Enumerable.Empty<OzonProductError>())
            {
                if (error == null) continue;
                parts.AddRange(new[] { error.Code, error.Field, error.State, error.Level });
                if (error.Texts != null) parts.AddRange(new[] { error.Texts.Attribute_Name, error.Texts.Description, error.Texts.Short_Description, error.Texts.Message });
            }
            return string.Join(" / ", parts.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        private static void Report(IProgress<ShopSyncProgress> progress, int completed, int total, ShopCredential shop,
            int? currentTotal, int currentCount, int totalProducts, string status, string error = null)
        {
            // A null progress sink makes reporting a no-op.
            progress?.Report(new ShopSyncProgress
            {
                CompletedShops = completed,
                TotalShops = total,
                ShopId = shop.ShopId,
                ShopName = shop.ShopName,
                CurrentShopTotalProducts = currentTotal,
                CurrentShopProducts = currentCount,
                TotalProducts = totalProducts,
                Status = status,
                Error = error
            });
        }

        /// <summary>
        /// Plain fields rather than properties, so they can be passed by ref to Interlocked and
        /// Volatile.
        /// </summary>
        private sealed class SyncCounters
        {
            public int CompletedShops;
            public int TotalProducts;
        }
    }
}
