using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Data;
using JALNENIA.Prohibited.Check.Forms;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class BindTests
    {
        private static FakeResponse BackOffice(FakeRequest request)
        {
            switch (request.Path)
            {
                case "api/ProhibitedClient/Bind":
                    return request.Headers["X-JALNENIA-Secret"] == "sec-1"
                        ? FakeResponse.Json(new BindClientOutput { Success = true, AdminId = 7, AdminName = "卖家", Shops = new[] { 11L, 12L }.Select(id => new ShopCredential { ShopId = id, ShopName = "店" + id, Enabled = id == 11 }).ToList() }, 200, "X-JALNENIA-Access-Token", "tok-1")
                        : FakeResponse.Json(new { Success = false, Message = "密钥无效" });
                case "api/ProhibitedClient/GetShopCredential":
                    return FakeResponse.Json(new { Success = true, ShopId = 11 }, 200, "X-Ozon-Client-Id", "c-11", "X-Ozon-Api-Key", "k-11");
            }
            return FakeResponse.Json(new { }, 404);
        }

        [Fact]
        public void BindingListsTheAccountsShopsAndConfirmStoresThemWithTheSecretEncrypted()
        {
            using (var server = new FakeServer(BackOffice).Listen())
            {
                var folder = TestFiles.NewDirectory();
                var secrets = new SecretStore(Path.Combine(folder, "secret.dat"));
                var database = TestFiles.NewDatabase();
                var mainClient = new LzApiClient(server.BaseUrl + "api/");
                Ui.Run(() =>
                {
                    using (var form = new BindShopForm(mainClient, secrets, new ShopRepository(database)))
                    {
                        form.Show();
                        Ui.Find<TextBox>(form).Single().Text = "sec-1";
                        Ui.Find<Button>(form, "获取店铺").PerformClick();
                        var confirm = Ui.Find<Button>(form, "确认绑定");
                        Ui.WaitUntil(() => confirm.Enabled);
                        Assert.Equal(2, form.Shops.Count);
                        confirm.PerformClick();
                        Ui.WaitUntil(() => form.DialogResult == DialogResult.OK);
                    }
                });
                Assert.Equal(new[] { 11L, 12L }, new ShopRepository(database).GetAll().Select(t => t.ShopId).OrderBy(t => t).ToArray());
                Assert.Equal("sec-1", secrets.Load());
                Assert.DoesNotContain("sec-1", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, "secret.dat"))));
                Assert.Equal("tok-1", mainClient.BearerToken);
                secrets.Clear();
                Assert.Null(secrets.Load());
            }
        }

        [Fact]
        public async Task ARejectedTokenRebindsOnceWithTheSessionSecretAndRetriesOnce()
        {
            string valid = "tok-2";
            var server = new FakeServer(r => r.Path.EndsWith("Bind")
                ? FakeResponse.Json(new BindClientOutput { Success = true, AdminId = 7 }, 200, "X-JALNENIA-Access-Token", "tok-2")
                : r.Headers["Authorization"] == "Bearer " + valid ? FakeResponse.Json(new ShopListOutput { Success = true, AdminId = 7 }) : FakeResponse.Json(new { }, 401));
            var client = new LzApiClient("http://127.0.0.1:1/api/", server.Handler);
            client.SetBearerToken("expired");
            client.SetSessionSecret("sec-1");

            var output = await client.GetShopsAsync(CancellationToken.None, false);
            Assert.True(output.Success);
            Assert.Equal("tok-2", client.BearerToken);
            Assert.Equal(new[] { "api/ProhibitedClient/GetShops", "api/ProhibitedClient/Bind", "api/ProhibitedClient/GetShops" }, server.Paths);

            // A token refused again after the rebind is an error, not another rebind.
            valid = "never";
            client.SetBearerToken("expired");
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetShopsAsync(CancellationToken.None, false));
            Assert.Equal(6, server.Paths.Count);
        }

        [Fact]
        public async Task CredentialsAnsweredForAnotherShopAreRefused()
        {
            var server = new FakeServer(BackOffice);
            var client = new LzApiClient("http://127.0.0.1:1/api/", server.Handler);
            client.SetBearerToken("tok-1");
            var shop = new ShopCredential { ShopId = 12, Enabled = true };
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoadShopCredentialAsync(shop, CancellationToken.None));
            Assert.Null(shop.OzonApiKey);
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.LoadShopCredentialAsync(new ShopCredential { ShopId = 11 }, CancellationToken.None));
        }
    }
}
