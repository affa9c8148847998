using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALNENIA.Prohibited.Check.Api;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class OzonClientTests
    {
        [Fact]
        public async Task TooManyRequestsWithRetryAfterCoolsTheShopDownBeforeTheRetry()
        {
            int calls = 0;
            var server = new FakeServer(r => ++calls == 1 ? FakeResponse.Json(new { message = "slow down" }, 429, "Retry-After", "5") : FakeResponse.Json(new { result = true }));
            var log = new ListLog();
            using (var client = new OzonApiClient(SyncTests.Shop(9401), log, null, server.Handler))
            {
                var response = await client.ArchiveAsync(new[] { 1L }, CancellationToken.None);
                Assert.True(response.Result);
            }
            var gap = server.Requests[1].At - server.Requests[0].At;
            Assert.True(gap >= TimeSpan.FromSeconds(4.5), "retried after " + gap);
            Assert.Contains("429冷却期", log.Text);
        }

        [Fact]
        public async Task OtherClientErrorsFailAtOnceAndServerErrorsAreTriedThreeTimes()
        {
            var badRequest = new FakeServer(r => FakeResponse.Json(new { message = "bad" }, 400));
            using (var client = new OzonApiClient(SyncTests.Shop(9402), null, null, badRequest.Handler))
                await Assert.ThrowsAsync<OzonApiException>(() => client.GetDescriptionAsync("OF-1", CancellationToken.None));
            Assert.Single(badRequest.Requests);

            var serverError = new FakeServer(r => FakeResponse.Json(new { message = "down" }, 503));
            using (var client = new OzonApiClient(SyncTests.Shop(9403), null, null, serverError.Handler))
            {
                var error = await Assert.ThrowsAsync<OzonApiException>(() => client.GetDescriptionAsync("OF-1", CancellationToken.None));
                Assert.False(error.CanRetry);
            }
            Assert.Equal(3, serverError.Requests.Count);
        }
    }
}
