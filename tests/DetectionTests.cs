using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class DetectionTests
    {
        private static RuleSnapshotOutput Rules() => new RuleSnapshotOutput
        {
            Success = true,
            Version = "R-7",
            GeneratedAt = new DateTime(2026, 12, 1),
            ProhibitedKeywords = new List<string> { "Пистолет", "литиевая батарея" },
            ProhibitedCategoryIds = new List<long> { 777 }
        };

        private static ProductRepository Seed(SqliteDatabase database, long shopId, params ProductRecord[] products)
        {
            new ShopRepository(database).Upsert(new[] { SyncTests.Shop(shopId) });
            var repository = new ProductRepository(database);
            repository.UpsertBatch(shopId, products, "sync");
            return repository;
        }

        [Fact]
        public async Task DetectionFetchesMissingDescriptionsAndSavesEachVerdict()
        {
            var ozon = new FakeOzon();
            ozon.Shops["9201"] = new FakeOzon.Shop();
            ozon.Shops["9201"].Products.Add(FakeOzon.Product(2, "Подарочный набор", "В комплекте ЛИТИЕВАЯ  батарея."));
            var database = TestFiles.NewDatabase();
            var repository = Seed(database, 9201,
                new ProductRecord { ProductId = 1, OfferId = "OF-1", Name = "Пневматический пистолет", CategoryId = 5, Description = "", DescriptionFetchedAt = DateTime.Now },
                new ProductRecord { ProductId = 2, OfferId = "OF-2", Name = "Подарочный набор", CategoryId = 5 },
                new ProductRecord { ProductId = 3, OfferId = "OF-3", Name = "Семена томатов", CategoryId = 777, Description = "x", DescriptionFetchedAt = DateTime.Now },
                new ProductRecord { ProductId = 4, OfferId = "OF-4", Name = "Кружка", CategoryId = 5, Description = "Керамика", DescriptionFetchedAt = DateTime.Now },
                new ProductRecord { ProductId = 5, OfferId = "OF-5", Name = "Духи", CategoryId = 5, OzonStatus = "failed / Товар запрещен к продаже на площадке" });
            var service = new ProductDetectionService(repository, null, null, () => new CheckSettings { ShopIntervalSeconds = 0 }, (shop, settings) => ozon.Client(shop));
            var progress = new List<DetectionProgress>();

            await service.DetectAllAsync(Rules(), new[] { SyncTests.Shop(9201) }, new SyncProgress<DetectionProgress>(progress.Add), CancellationToken.None);

            var products = repository.GetActiveProducts().ToDictionary(t => t.ProductId);
            Assert.Equal(new[] { "ProhibitedKeyword", "标题", "Пистолет" }, new[] { products[1].RiskType, products[1].MatchedSource, products[1].MatchedValue });
            Assert.Equal(new[] { "ProhibitedKeyword", "描述", "литиевая батарея" }, new[] { products[2].RiskType, products[2].MatchedSource, products[2].MatchedValue });
            Assert.NotNull(products[2].DescriptionFetchedAt);
            Assert.Equal(new[] { "ProhibitedCategory", "777" }, new[] { products[3].RiskType, products[3].MatchedValue });
            Assert.Equal(ProductCheckStatus.Passed, products[4].CheckStatus);
            Assert.Equal("OzonProhibitedError", products[5].RiskType);
            Assert.All(products.Values.Where(t => t.ProductId != 4), t => Assert.Equal(ProductCheckStatus.Blocked, t.CheckStatus));
            Assert.All(products.Values, t => Assert.Equal("R-7", t.RuleVersion));
            // Only the product without a stored description was fetched.
            Assert.Equal(new[] { "v1/product/info/description" }, ozon.Server.Paths);
            Assert.Equal(4, progress.Last().BlockedProducts);
            Assert.Equal(5, progress.Last().CompletedProducts);

            // A back-office timeout while loading a shop's credentials is no stop: that shop is checked with local data.
            var offline = Seed(TestFiles.NewDatabase(), 9202, new ProductRecord { ProductId = 6, OfferId = "OF-6", Name = "Пистолет", CategoryId = 5 });
            await new ProductDetectionService(offline, null, (shop, token) => throw new TaskCanceledException(), () => new CheckSettings { ShopIntervalSeconds = 0 })
                .DetectAllAsync(Rules(), new[] { new ShopCredential { ShopId = 9202, ShopName = "店铺9202", Enabled = true } }, null, CancellationToken.None);
            Assert.Equal(ProductCheckStatus.Blocked, offline.GetActiveProducts().Single().CheckStatus);
        }

        [Fact]
        public void DetectorRulesForOzonStateDescriptionScopeCategoryAndEmptyProducts()
        {
            var prohibited = ProhibitedDetector.DetectOzonState(new ProductRecord { OzonStatus = "declined / ТОВАРЫ  запрещены к продаже на площадке / is_created=false" });
            Assert.Equal(ProductCheckStatus.Blocked, prohibited.Status);
            Assert.True(prohibited.IsProhibited);
            Assert.Equal("запрещены к продаже на площадке", prohibited.MatchedValue);
            var notCreated = ProhibitedDetector.DetectOzonState(new ProductRecord { OzonStatus = "imported / is_created=false" });
            Assert.Equal(ProductCheckStatus.NeedsConfirmation, notCreated.Status);
            Assert.Equal("OzonNotCreated", notCreated.RiskType);
            Assert.False(notCreated.IsProhibited);
            Assert.Null(ProhibitedDetector.DetectOzonState(new ProductRecord { OzonStatus = "price_sent / is_created=true" }));
            Assert.Null(ProhibitedDetector.DetectOzonState(new ProductRecord()));

            var product = new ProductRecord { Name = "Набор", Description = "есть Литиевая батарея", CategoryId = 5 };
            Assert.Equal(ProductCheckStatus.Blocked, new ProhibitedDetector(Rules(), new CheckSettings { CheckDescription = true }).Detect(product).Status);
            Assert.Equal(ProductCheckStatus.Passed, new ProhibitedDetector(Rules(), new CheckSettings { CheckDescription = false }).Detect(product).Status);
            var titleOnly = new ProhibitedDetector(Rules(), new CheckSettings { CheckDescription = false });
            Assert.Equal(ProductCheckStatus.Unknown, titleOnly.Detect(new ProductRecord { Name = " ", Description = "Пистолет", CategoryId = 5 }).Status);
            var category = titleOnly.Detect(new ProductRecord { Name = "", CategoryId = 777 });
            Assert.Equal(new[] { "ProhibitedCategory", "777" }, new[] { category.RiskType, category.MatchedValue });
        }

        [Fact]
        public async Task RuleServiceSavesOnlineRulesFallsBackToTheStoredCopyAndFailsWithoutOne()
        {
            bool online = true;
            var backOffice = new FakeServer(r => online ? FakeResponse.Json(Rules()) : FakeResponse.Json(new { Message = "down" }, 500));
            var lz = new LzApiClient("http://127.0.0.1:1/api/", backOffice.Handler);
            lz.SetBearerToken("token");
            var repository = new ProductRepository(TestFiles.NewDatabase());
            var service = new ProhibitedRuleService(lz, repository, null);

            var first = await service.LoadAsync(CancellationToken.None);
            Assert.Equal("online", first.Source);
            Assert.Contains("R-7", first.Message);

            online = false;
            var cached = await service.LoadAsync(CancellationToken.None);
            Assert.Equal("cache", cached.Source);
            Assert.Contains("R-7", cached.Message);
            Assert.Equal(new long[] { 777 }, cached.Snapshot.ProhibitedCategoryIds);

            var empty = new ProhibitedRuleService(lz, new ProductRepository(TestFiles.NewDatabase()), null);
            await Assert.ThrowsAsync<InvalidOperationException>(() => empty.LoadAsync(CancellationToken.None));
        }

        [Fact]
        public async Task StopCancelsDetectionAndSyncLeavingTheRestUntouched()
        {
            var database = TestFiles.NewDatabase();
            var repository = Seed(database, 9211,
                new ProductRecord { ProductId = 1, OfferId = "OF-1", Name = "Кружка", Description = "", DescriptionFetchedAt = DateTime.Now },
                new ProductRecord { ProductId = 2, OfferId = "OF-2", Name = "Кружка", Description = "", DescriptionFetchedAt = DateTime.Now });
            var cts = new CancellationTokenSource();
            var service = new ProductDetectionService(repository, null, null, () => new CheckSettings());

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.DetectAllAsync(Rules(), new ShopCredential[0],
                new SyncProgress<DetectionProgress>(p => cts.Cancel()), cts.Token));

            Assert.Equal(new[] { ProductCheckStatus.Passed, ProductCheckStatus.Pending }, repository.GetActiveProducts().OrderBy(t => t.ProductId).Select(t => t.CheckStatus).ToArray());

            // A sync stopped inside a shop records the stop on that shop.
            var shops = new ShopRepository(database);
            var syncCts = new CancellationTokenSource();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new ProductSyncService(shops, repository, null,
                (shop, token) => { syncCts.Cancel(); return Task.CompletedTask; }).SyncAllAsync(new[] { SyncTests.Shop(9211) }, null, syncCts.Token));
            Assert.Equal("已停止", shops.GetAll().Single().LastSyncStatus);
        }
    }
}
