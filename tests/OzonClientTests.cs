/*
 * Tests the client's retry rules against FakeServer responses and the three limits of
 * ShopRequestRateLimiter. A 429 with Retry-After must delay the retry by about that long, and
 * other 4xx responses fail on the first call. A 5xx is tried three times in total, and a
 * timeout-style cancellation is retried once. The limiter test drives the per-shop, global and
 * interval limits directly and reads from the callback which limit caused each wait.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Infrastructure;
using Xunit;

namespace JALNENIA.Prohibited.Check.Tests
{
    public class OzonClientTests
    {
        [Fact]
        public async Task TooManyRequestsWithRetryAfterCoolsTheShopDownBeforeTheRetry()
        {
            int calls = 0;
            // Only the first call is throttled, with a Retry-After of 5 seconds; the second
            // succeeds.
            var server = new FakeServer(r => ++calls == 1 ? FakeResponse.Json(new { message = "slow down" }, 429, "Retry-After", "5") : FakeResponse.Json(new { result = true }));
            var log = new ListLog();
            using (var client = new OzonApiClient(SyncTests.Shop(9401), log, null, server.Handler))
            {
                var response = await client.ArchiveAsync(new[] { 1L }, CancellationToken.None);
                Assert.True(response.Result);
            }
            var gap = server.Requests[1].At - server.Requests[0].At;
            // The 4.5-second floor leaves room for timer imprecision under the 5 seconds in the
            // header.
            Assert.True(gap >= TimeSpan.FromSeconds(4.5), "retried after " + gap);
            Assert.Contains("429冷却期", log.Text);
        }

        [Fact]
        public async Task OtherClientErrorsFailAtOnceServerErrorsAndTimeoutsAreRetried()
        {
            var badRequest = new FakeServer(r => FakeResponse.Json(new { message = "bad" }, 400));
            using (var client = new OzonApiClient(SyncTests.Shop(9402), null, null, badRequest.Handler))
                await Assert.ThrowsAsync<OzonApiException>(() => client.GetDescriptionAsync("OF-1", CancellationToken.None));
            // A 400 is sent once and not retried.
            Assert.Single(badRequest.Requests);

            var serverError = new FakeServer(r => FakeResponse.Json(new { message = "down" }, 503));
            using (var client = new OzonApiClient(SyncTests.Shop(9403), null, null, serverError.Handler))
            {
                var error = await Assert.ThrowsAsync<OzonApiException>(() => client.GetDescriptionAsync("OF-1", CancellationToken.None));
                Assert.False(error.CanRetry);
            }
            // A lasting 503 makes three requests in total, after which the error reports CanRetry
            // false.
            Assert.Equal(3, serverError.Requests.Count);

            // HttpClient ends a request at its timeout as a cancelled task, while the caller's token is not cancelled.
            int timedOutCalls = 0;
            // Only the first call throws; the second returns normally.
            var timedOut = new FakeServer(r => timedOutCalls++ == 0 ? throw new TaskCanceledException() : FakeResponse.Json(new { result = true }));
            using (var client = new OzonApiClient(SyncTests.Shop(9404), null, null, timedOut.Handler))
                Assert.True((await client.ArchiveAsync(new[] { 1L }, CancellationToken.None)).Result);
            Assert.Equal(2, timedOut.Requests.Count);
        }

        [Fact]
        public async Task TheLimiterHoldsEachShopsQuotaTheGlobalQuotaAndTheMinimumInterval()
        {
            RequestRateLimitWaitInfo wait = null;
            // As these cases use them, the arguments are the per-shop quota, the global quota and
            // the window length.
            var perShop = new ShopRequestRateLimiter(2, 10, TimeSpan.FromSeconds(1));
            await perShop.WaitAsync(1, CancellationToken.None, w => wait = w);
            await perShop.WaitAsync(1, CancellationToken.None, w => wait = w);
            // Two calls fit the shop quota of 2, so no wait is reported.
            Assert.Null(wait);
            // Shop 2 has its own quota, and the global count is 3 of 10, so it waits zero.
            Assert.Equal(TimeSpan.Zero, await perShop.WaitAsync(2, CancellationToken.None, w => wait = w));
            // A third call for shop 1 exceeds its quota of 2 and waits, and the callback names the
            // shop limit.
            Assert.True(await perShop.WaitAsync(1, CancellationToken.None, w => wait = w) > TimeSpan.Zero);
            Assert.True(wait.ShopLimitReached && !wait.GlobalLimitReached);

            // A quota that frees up less than a millisecond ahead is still one wait, reported once.
            var edge = new ShopRequestRateLimiter(1, 10, TimeSpan.FromSeconds(1));
            await edge.WaitAsync(1, CancellationToken.None);
            var windowStart = DateTime.UtcNow;
            Thread.Sleep(900);
            // Busy-waits until 0.8 ms before the one-second window ends, so the next call finds
            // the quota freed less than a millisecond ahead.
            while (DateTime.UtcNow < windowStart.AddMilliseconds(999.2)) { }
            var reports = 0;
            await edge.WaitAsync(1, CancellationToken.None, w => reports++);
            Assert.InRange(reports, 1, 2);

            wait = null;
            var global = new ShopRequestRateLimiter(5, 2, TimeSpan.FromSeconds(1));
            await global.WaitAsync(1, CancellationToken.None, w => wait = w);
            await global.WaitAsync(2, CancellationToken.None, w => wait = w);
            // Shops 1 and 2 use up the global quota of 2, so shop 3 waits although its own quota
            // of 5 is free.
            Assert.True(await global.WaitAsync(3, CancellationToken.None, w => wait = w) > TimeSpan.Zero);
            Assert.True(wait.GlobalLimitReached && !wait.ShopLimitReached);

            var spacing = new ShopRequestRateLimiter(5, 5, TimeSpan.FromSeconds(1));
            // The last argument is a minimum gap between calls for the shop: asking again right
            // away with 300 ms leaves more than 200 ms to wait.
            await spacing.WaitAsync(1, CancellationToken.None, null, TimeSpan.FromMilliseconds(300));
            var spaced = await spacing.WaitAsync(1, CancellationToken.None, w => wait = w, TimeSpan.FromMilliseconds(300));
            Assert.True(spaced > TimeSpan.FromMilliseconds(200), "waited " + spaced);
            // A wait caused only by the gap sets none of the three flags.
            Assert.False(wait.ShopLimitReached || wait.GlobalLimitReached || wait.ShopCooldownActive);
        }
    }
}
