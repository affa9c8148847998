/*
 * Drives ProductSyncService against a FakeOzon seller API and SQLite repositories, with request
 * and shop waits set to zero. The first test loads Ozon keys from a faked back office through
 * LzApiClient and pages through each enabled shop. It then checks the stored products, their check
 * states, the shop statuses and the final progress report, and resyncs one shop to show a vanished
 * product being deactivated. The theory breaks paging for one shop in three ways and checks that
 * this shop is marked failed, its older products stay active and the following shop still
 * succeeds.
 */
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
    public class SyncTests
    {
        /// <summary>
        /// Zero request and shop intervals, so a sync never pauses; it is handed to the service as
        /// a method group rather than as a value.
        /// </summary>
        internal static CheckSettings NoWaits() => new CheckSettings { RequestIntervalSeconds = 0, ShopIntervalSeconds = 0 };

        /// <summary>
        /// ClientId is the shop id as text, which is the same string the tests use as
        /// FakeOzon.Shops keys, and the key is "key-" plus that id.
        /// </summary>
        internal static ShopCredential Shop(long id, bool enabled = true) => new ShopCredential { ShopId = id, ShopName = "店铺" + id, ClientId = id.ToString(), OzonApiKey = "key-" + id, Enabled = enabled };

        [Fact]
        public async Task SyncFetchesCredentialsWalksEveryPageOfEnabledShopsAndMarksOzonStates()
        {
            var ozon = new FakeOzon();
            ozon.Shops["9101"] = new FakeOzon.Shop { PageSize = 2 };
            for (int i = 1; i <= 3; i++) ozon.Shops["9101"].Products.Add(FakeOzon.Product(910100 + i, "Кружка " + i));
            ozon.Shops["9101"].Products.Add(FakeOzon.Product(910104, "Лампа", created: false));
            ozon.Shops["9101"].Products.Add(FakeOzon.Product(910105, "Духи", errorText: "Товар запрещен к продаже на площадке"));
            ozon.Shops["9102"] = new FakeOzon.Shop();
            ozon.Shops["9102"].Products.Add(FakeOzon.Product(910201, "Коврик"));
            ozon.Shops["9102"].Products.Add(FakeOzon.Product(910202, "Палатка"));
            // The back office hands out each shop's Ozon credentials, as LzApiClient asks for them.
            var backOffice = new FakeServer(r => FakeResponse.Json(new { Success = true, ShopId = long.Parse(r.Headers["X-JALNENIA-Shop-Id"]) }, 200,
                "X-Ozon-Client-Id", r.Headers["X-JALNENIA-Shop-Id"], "X-Ozon-Api-Key", "key-" + r.Headers["X-JALNENIA-Shop-Id"]));
            // The back office answers in process through backOffice.Handler and not over the
            // network.
            var lz = new LzApiClient("http://127.0.0.1:1/api/", backOffice.Handler);
            lz.SetBearerToken("token");
            var database = TestFiles.NewDatabase();
            var shops = new List<ShopCredential> { Shop(9101), Shop(9102), Shop(9103, false) };
            // With the stored keys cleared, the shops carry no Ozon API key of their own, so the
            // key has to come from the back office answer above.
            shops.ForEach(t => t.OzonApiKey = null);
            new ShopRepository(database).Upsert(shops);
            var products = new ProductRepository(database);
            var reports = new List<ShopSyncProgress>();
            var service = new ProductSyncService(new ShopRepository(database), products, null, lz.LoadShopCredentialAsync, ozon.Client, NoWaits);

            await service.SyncAllAsync(shops, new SyncProgress<ShopSyncProgress>(reports.Add), CancellationToken.None);

            var active = products.GetActiveProducts();
            // Seven is all five products of 9101 plus both of 9102; 9103 is disabled and has no
            // products in FakeOzon.
            Assert.Equal(7, active.Count);
            // Three pages of two for the first shop, one for the second.
            Assert.Equal(4, ozon.Server.Paths.Count(t => t == "v3/product/list"));
            // The error text on 910105 makes it Blocked with the Ozon risk type, 910104 (created
            // false) needs confirmation, and an ordinary product stays Pending.
            var prohibited = active.Single(t => t.ProductId == 910105);
            Assert.Equal(ProductCheckStatus.Blocked, prohibited.CheckStatus);
            Assert.Equal("OzonProhibitedError", prohibited.RiskType);
            Assert.Equal(ProductCheckStatus.NeedsConfirmation, active.Single(t => t.ProductId == 910104).CheckStatus);
            Assert.Equal(ProductCheckStatus.Pending, active.Single(t => t.ProductId == 910101).CheckStatus);
            var stored = new ShopRepository(database).GetAll();
            // Enabled shops get the success status, while the disabled 9103 is skipped and keeps a
            // null status.
            Assert.All(stored.Where(t => t.Enabled), t => Assert.Equal("成功", t.LastSyncStatus));
            Assert.Null(stored.Single(t => t.ShopId == 9103).LastSyncStatus);
            // SyncProgress reports synchronously, so the last entry is already in the list; it
            // counts the two enabled shops and their seven products.
            Assert.Equal(2, reports.Last().CompletedShops);
            Assert.Equal(7, reports.Last().TotalProducts);

            // A product gone from Ozon becomes inactive after the next full walk of its shop.
            ozon.Shops["9102"].Products.RemoveAt(1);
            // Only the second shop is walked again, with no progress sink; after 910202 is
            // dropped, the active count falls from 7 to 6.
            await service.SyncAllAsync(new[] { shops[1] }, null, CancellationToken.None);
            Assert.DoesNotContain(products.GetActiveProducts(), t => t.ProductId == 910202);
            Assert.Equal(6, products.GetActiveCount());
        }

        /// <summary>
        /// Each fault gets its own shop id so product ids never overlap, and the next shop is id +
        /// 1: for example 9111 holds 911101 to 911105 and 9112 holds 911201.
        /// </summary>
        [Theory]
        [InlineData("cut", 9111)]
        [InlineData("repeat", 9121)]
        [InlineData("details", 9131)]
        public async Task BrokenPagingFailsTheShopKeepsItsProductsActiveAndTheNextShopStillRuns(string fault, long shopId)
        {
            var ozon = new FakeOzon();
            ozon.Shops[shopId.ToString()] = new FakeOzon.Shop { PageSize = 2, Fault = fault };
            for (int i = 1; i <= 5; i++) ozon.Shops[shopId.ToString()].Products.Add(FakeOzon.Product(shopId * 100 + i, "Товар " + i));
            ozon.Shops[(shopId + 1).ToString()] = new FakeOzon.Shop();
            ozon.Shops[(shopId + 1).ToString()].Products.Add(FakeOzon.Product((shopId + 1) * 100 + 1, "Товар"));
            var database = TestFiles.NewDatabase();
            var shops = new List<ShopCredential> { Shop(shopId), Shop(shopId + 1) };
            var shopRepository = new ShopRepository(database);
            shopRepository.Upsert(shops);
            var products = new ProductRepository(database);
            // Products from an earlier sync that is not in this run's batch.
            products.UpsertBatch(shopId, new[] { 1, 2, 9 }.Select(i => new ProductRecord { ProductId = shopId * 100 + i, OfferId = "OF-" + (shopId * 100 + i), Name = "旧" + i }), "earlier");

            // Null is passed where the first test passes the credential loader; these shops
            // already hold ClientId and OzonApiKey from Shop().
            await new ProductSyncService(shopRepository, products, null, null, ozon.Client, NoWaits).SyncAllAsync(shops, null, CancellationToken.None);

            var stored = shopRepository.GetAll();
            // The faulty shop is marked failed and gets an error text, while shop id + 1 still
            // syncs after it.
            Assert.Equal("失败", stored.Single(t => t.ShopId == shopId).LastSyncStatus);
            Assert.False(string.IsNullOrEmpty(stored.Single(t => t.ShopId == shopId).LastError));
            Assert.Equal("成功", stored.Single(t => t.ShopId == shopId + 1).LastSyncStatus);
            // The product ending in 9 is never returned by FakeOzon, so it stays active only
            // because the failed walk did not complete.
            Assert.Contains(products.GetActiveProducts(), t => t.ProductId == shopId * 100 + 9);
        }
    }
}
