using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using JALNENIA.Prohibited.Check.Services;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class ActionTests
    {
        private static List<ProductRecord> Seed(SqliteDatabase database, params long[] shopIds)
        {
            new ShopRepository(database).Upsert(shopIds.Select(id => SyncTests.Shop(id)));
            var repository = new ProductRepository(database);
            foreach (var shopId in shopIds)
                repository.UpsertBatch(shopId, new[] { new ProductRecord { ProductId = shopId * 10, OfferId = "OF-" + shopId, Name = "Пистолет" } }, "sync");
            return repository.GetActiveProducts();
        }

        [Fact]
        public async Task ArchiveMarksOnlyConfirmedBatchesAndFailsProductsOfMissingOrDisabledShops()
        {
            var ozon = new FakeOzon();
            ozon.Shops["9301"] = new FakeOzon.Shop();
            ozon.Shops["9302"] = new FakeOzon.Shop { ArchiveResult = false };
            var database = TestFiles.NewDatabase();
            var products = Seed(database, 9301, 9302, 9303, 9304);
            var shops = new Dictionary<long, ShopCredential> { { 9301, SyncTests.Shop(9301) }, { 9302, SyncTests.Shop(9302) }, { 9303, SyncTests.Shop(9303, false) } };
            var repository = new ProductRepository(database);
            var service = new ProductActionService(repository, null, null, SyncTests.NoWaits, true, true, (shop, interval) => ozon.Client(shop));

            var results = await service.ArchiveAsync(products, shops, CancellationToken.None);

            var byShop = results.ToDictionary(t => t.Product.ShopId);
            Assert.True(byShop[9301].Success);
            Assert.False(byShop[9302].Success);
            Assert.Equal("找不到可用的店铺授权信息。", byShop[9303].Message);
            Assert.Equal("找不到可用的店铺授权信息。", byShop[9304].Message);
            Assert.Equal(new long[] { 9302, 9303, 9304 }, repository.GetDetectableProducts().Select(t => t.ShopId).ToArray());
            Assert.Equal(new long[] { 93010 }, ozon.Server.Requests.Where(t => t.Path == "v1/product/archive" && t.Headers["Client-Id"] == "9301").SelectMany(t => t.Body["product_id"].Select(v => (long)v)).ToArray());

            // A back-office timeout while loading a shop's credentials fails that shop's products; it is no stop.
            var timedOut = new ProductActionService(repository, null, (shop, token) => throw new TaskCanceledException(), SyncTests.NoWaits);
            Assert.False((await timedOut.ArchiveAsync(products.Where(t => t.ShopId == 9302), shops, CancellationToken.None)).Single().Success);
        }

        [Fact]
        public async Task DeleteMatchesOzonStatusesByOfferIdAndOnlyDeletedProductsLeave()
        {
            // DeleteAsync builds its own client from OzonApiBaseUrl, which the tests' App.config
            // points at this port.
            using (var server = new FakeServer(r => FakeResponse.Json(new
            {
                status = new object[]
                {
                    new { offer_id = "OF-93112", is_deleted = false, error = "product must be archived" },
                    new { offer_id = "OF-9311", is_deleted = true, error = "" }
                }
            })).Listen(18091))
            {
                var database = TestFiles.NewDatabase();
                new ShopRepository(database).Upsert(new[] { SyncTests.Shop(9311) });
                var repository = new ProductRepository(database);
                repository.UpsertBatch(9311, new[] { "OF-9311", "OF-93112" }.Select((offer, i) => new ProductRecord { ProductId = i + 1, OfferId = offer, Name = "x" }), "sync");
                var service = new ProductActionService(repository, null, null, SyncTests.NoWaits, true, true);

                var results = await service.DeleteAsync(repository.GetActiveProducts(), new Dictionary<long, ShopCredential> { { 9311, SyncTests.Shop(9311) } }, CancellationToken.None);

                Assert.True(results.Single(t => t.Product.OfferId == "OF-9311").Success);
                Assert.Equal("product must be archived", results.Single(t => t.Product.OfferId == "OF-93112").Message);
                Assert.Equal(new[] { "OF-93112" }, repository.GetActiveProducts().Select(t => t.OfferId).ToArray());
                Assert.Throws<InvalidOperationException>(() => new ProductActionService(repository, null, null, null, true, false).DeleteAsync(results.Select(t => t.Product), null, CancellationToken.None).GetAwaiter().GetResult());
            }
        }
    }
}
