/*
 * Wraps the Ozon seller HTTP API for one shop: each public method builds an anonymous JSON body
 * and hands it to PostAsync, which serializes it, waits on a rate limiter shared by every
 * instance, sends it, and makes up to three attempts. Successful responses are parsed into a
 * JToken with date parsing off, converted to the requested type and logged; the two list endpoints
 * must also contain an array of objects. HTTP 429 and 5xx responses and transport errors are
 * retried, while other 4xx responses raise a non-retryable OzonApiException at once. Progress
 * messages go to the optional IProgress sink, tagged with the shop name.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JALNENIA.Prohibited.Check.Api
{
    internal sealed class OzonApiClient : IDisposable
    {
        /// <summary>
        /// Hard caps for the per-minute request rates; configured values above them are clamped
        /// down to these.
        /// </summary>
        private const int PerShopHardLimit = 30;
        private const int GlobalHardLimit = 100;

        /// <summary>
        /// Read once during static initialization, so changed settings only take effect in a new
        /// process. For example, a setting of 50 yields 30 here, and a setting of 0 or a missing
        /// setting also yields 30.
        /// </summary>
        private static readonly int PerShopRequestsPerMinute = ReadRequestLimit("OzonPerShopRequestsPerMinute", PerShopHardLimit, PerShopHardLimit);
        private static readonly int GlobalRequestsPerMinute = ReadRequestLimit("OzonGlobalRequestsPerMinute", GlobalHardLimit, GlobalHardLimit);
        /// <summary>
        /// One limiter for all instances, so per-shop budgets and the global budget hold across
        /// clients created for different shops, counted over a one-minute window.
        /// </summary>
        private static readonly ShopRequestRateLimiter SharedRateLimiter = new ShopRequestRateLimiter(PerShopRequestsPerMinute, GlobalRequestsPerMinute, TimeSpan.FromMinutes(1));

        private readonly HttpClient _httpClient;
        private readonly long _shopId;
        private readonly string _shopName;
        private readonly IProgress<OperationLogEntry> _operationLog;
        /// <summary>
        /// Optional extra spacing between requests, passed to the shared limiter on every attempt.
        /// </summary>
        private readonly TimeSpan? _minimumRequestInterval;

        static OzonApiClient()
        {
            // Ozon requires TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Throws ArgumentException for a null shop or a blank client id or API key. The optional
        /// message handler lets the HTTP layer be replaced. Credentials are set as default headers
        /// so every request carries them.
        /// </summary>
        public OzonApiClient(
            ShopCredential shop,
            IProgress<OperationLogEntry> operationLog = null,
            TimeSpan? minimumRequestInterval = null,
            HttpMessageHandler messageHandler = null)
        {
            if (shop == null || string.IsNullOrWhiteSpace(shop.ClientId) || string.IsNullOrWhiteSpace(shop.OzonApiKey))
            {
                throw new ArgumentException("店铺Ozon授权信息不完整。", "shop");
            }

            _shopId = shop.ShopId;
            _shopName = shop.ShopName;
            _operationLog = operationLog;
            _minimumRequestInterval = minimumRequestInterval;
            // The base URL comes from app settings and falls back to the built-in Ozon seller host
            // when blank.
            var baseUrl = ConfigurationManager.AppSettings["OzonApiBaseUrl"];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                baseUrl = "https://api-seller.ozon.ru/";
            }

            _httpClient = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler);
            // The trailing slash makes relative paths such as v3/product/list append to the base
            // path instead of replacing its last segment.
            _httpClient.BaseAddress = new Uri(baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/");
            _httpClient.Timeout = TimeSpan.FromSeconds(60);
            _httpClient.DefaultRequestHeaders.Add("Client-Id", shop.ClientId);
            _httpClient.DefaultRequestHeaders.Add("Api-Key", shop.OzonApiKey);
        }

        /// <summary>
        /// Fetches one page of up to 100 products of any visibility; pass the previous page's last
        /// id, or null for the first page, which is sent as an empty string.
        /// </summary>
        public Task<OzonProductListResponse> GetProductPageAsync(string lastId, CancellationToken cancellationToken)
        {
            var request = new
            {
                filter = new { visibility = "ALL" },
                last_id = lastId ?? string.Empty,
                limit = 100
            };
            return PostAsync<OzonProductListResponse>("v3/product/list", request, cancellationToken);
        }

        /// <summary>
        /// Blank and duplicate offer ids are dropped before sending, and the remaining count is
        /// passed on so that a shorter reply is logged as a warning. A null or empty input still
        /// sends a request with an empty list.
        /// </summary>
        public Task<OzonProductInfoResponse> GetProductInfosAsync(IEnumerable<string> offerIds, CancellationToken cancellationToken)
        {
            var values = (offerIds ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var request = new { offer_id = values };
            return PostAsync<OzonProductInfoResponse>("v3/product/info/list", request, cancellationToken, values.Count);
        }

        public Task<OzonDescriptionResponse> GetDescriptionAsync(string offerId, CancellationToken cancellationToken)
        {
            var request = new { offer_id = offerId };
            return PostAsync<OzonDescriptionResponse>("v1/product/info/description", request, cancellationToken);
        }

        /// <summary>
        /// Product ids are deduplicated; a null sequence sends an empty list.
        /// </summary>
        public Task<OzonArchiveResponse> ArchiveAsync(IEnumerable<long> productIds, CancellationToken cancellationToken)
        {
            var request = new { product_id = (productIds ?? Enumerable.Empty<long>()).Distinct().ToList() };
            return PostAsync<OzonArchiveResponse>("v1/product/archive", request, cancellationToken);
        }

        /// <summary>
        /// Each distinct non-blank offer id becomes its own object in the products array.
        /// </summary>
        public Task<OzonDeleteResponse> DeleteAsync(IEnumerable<string> offerIds, CancellationToken cancellationToken)
        {
            var items = (offerIds ?? Enumerable.Empty<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Distinct(StringComparer.Ordinal)
                .Select(t => new { offer_id = t })
                .ToList();
            var request = new { products = items };
            return PostAsync<OzonDeleteResponse>("v2/products/delete", request, cancellationToken);
        }

        /// <summary>
        /// Serializes the body once and reuses that payload for every attempt; a null body sends an
        /// empty object. Each attempt waits on the shared limiter first, so retries also consume
        /// rate budget.
        /// </summary>
        private async Task<T> PostAsync<T>(string path, object body, CancellationToken cancellationToken, int? requestedProducts = null)
        {
            Exception lastError = null;
            var operationName = ApiLogText.GetOperationName(path, "Ozon接口");
            var payload = JsonConvert.SerializeObject(body ?? new { });
            // Three attempts, with delays of 2 s and then 4 s between them and no delay after the
            // third.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var waitedForRateLimit = await SharedRateLimiter
                        .WaitAsync(_shopId, cancellationToken, wait => ReportRateLimitWait(wait), _minimumRequestInterval)
                        .ConfigureAwait(false);
                    // Only waits of at least three seconds produce a completion message.
                    if (waitedForRateLimit >= TimeSpan.FromSeconds(3))
                    {
                        OperationLogReporter.Success(
                            _operationLog,
                            "限流",
                            "等待结束，实际等待 " + waitedForRateLimit.TotalSeconds.ToString("0.0") + " 秒，继续请求。",
                            _shopName);
                    }

                    // A new request message is built for each attempt because HttpClient refuses
                    // to send the same HttpRequestMessage twice.
                    using (var request = new HttpRequestMessage(HttpMethod.Post, path))
                    {
                        OperationLogReporter.Info(
                            _operationLog,
                            "Ozon请求",
                            "正在" + operationName + "，第 " + attempt + " 次尝试。",
                            _shopName);
                        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                        using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                        {
                            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                // An empty success body is thrown as a failure, caught by the
                                // generic handler below and retried.
                                if (string.IsNullOrWhiteSpace(text))
                                {
                                    throw new InvalidOperationException(operationName + "返回了空响应。");
                                }

                                JToken json;
                                // DateParseHandling.None keeps date-like strings as strings
                                // instead of converting them to DateTime values.
                                using (var stringReader = new StringReader(text))
                                using (var jsonReader = new JsonTextReader(stringReader) { DateParseHandling = DateParseHandling.None })
                                {
                                    json = JToken.ReadFrom(jsonReader);
                                }

                                var typed = json.ToObject<T>();
                                if (typed == null)
                                {
                                    throw new InvalidOperationException(operationName + "响应无法解析。");
                                }
                                // This can throw for a malformed list response; that also lands in
                                // the generic handler and is retried.
                                ReportSuccessfulResponse(path, json, requestedProducts, (int)response.StatusCode);
                                return typed;
                            }

                            var detail = operationName + "失败，HTTP " + (int)response.StatusCode + "，" + GetSafeMessage(text);
                            // Other 4xx codes are treated as permanent: logged as an error and
                            // thrown as non-retryable, which the first catch filter rethrows
                            // unchanged. 429 and 5xx fall through to be retried.
                            if ((int)response.StatusCode != 429 && (int)response.StatusCode < 500)
                            {
                                OperationLogReporter.Error(_operationLog, "Ozon请求", detail, _shopName);
                                throw new OzonApiException(detail, false);
                            }

                            // On HTTP 429 only this shop is put into cooldown.
                            if ((int)response.StatusCode == 429)
                            {
                                // The cooldown is applied only when Retry-After yields a positive
                                // delay; otherwise only the normal backoff applies.
                                var retryAfter = GetRetryAfter(response);
                                if (retryAfter.HasValue)
                                {
                                    SharedRateLimiter.ApplyShopCooldown(_shopId, retryAfter.Value);
                                    detail += "，店铺冷却 " + Math.Ceiling(retryAfter.Value.TotalSeconds) + " 秒";
                                }
                            }

                            OperationLogReporter.Warning(_operationLog, "Ozon请求", detail, _shopName);
                            // Recorded rather than thrown so the loop continues to the backoff and
                            // the next attempt.
                            lastError = new OzonApiException(detail, true);
                        }
                    }
                }
                catch (OzonApiException ex) when (!ex.CanRetry)
                {
                    throw;
                }
                // HttpClient's own timeout also ends in a cancelled task, but with the caller's token
                // not cancelled; that falls through to the retry below.
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    OperationLogReporter.Warning(_operationLog, "Ozon请求", operationName + "已取消。", _shopName);
                    throw;
                }
                catch (Exception ex)
                {
                    // Covers any other failure, including HttpClient timeouts and exceptions
                    // thrown inside the try, which is logged with a sanitized exception chain and
                    // retried.
                    OperationLogReporter.Warning(
                        _operationLog,
                        "Ozon请求",
                        operationName + "第 " + attempt + " 次尝试失败：" + GetSafeExceptionDetails(ex),
                        _shopName);
                    lastError = ex;
                }

                if (attempt < 3)
                {
                    OperationLogReporter.Info(
                        _operationLog,
                        "Ozon重试",
                        "将在 " + (attempt * 2) + " 秒后重试" + operationName + "。",
                        _shopName);
                    // The delay uses the caller's token, so cancellation during backoff throws
                    // OperationCanceledException out of the method.
                    await Task.Delay(TimeSpan.FromSeconds(attempt * 2), cancellationToken).ConfigureAwait(false);
                }
            }

            var failureDetail = lastError == null ? "未知错误" : GetSafeExceptionDetails(lastError);
            OperationLogReporter.Error(
                _operationLog,
                "Ozon请求",
                operationName + "重试后仍然失败：" + failureDetail,
                _shopName);
            // After the last attempt, the failure is wrapped as non-retryable with the last error
            // kept as the inner exception.
            throw new OzonApiException(lastError == null ? "Ozon请求失败。" : failureDetail, false, lastError);
        }

        /// <summary>
        /// For the two list endpoints, checks the item array (result.items for the product list,
        /// items for the info list) and that every element is an object, then compares the count
        /// with the requested number when one was given. For example, 100 offer ids requested and
        /// 97 returned logs a mismatch warning instead of success.
        /// </summary>
        private void ReportSuccessfulResponse(string path, JToken json, int? requestedProducts, int httpStatus)
        {
            var operation = ApiLogText.GetOperationName(path, "Ozon接口");
            if (path == "v3/product/list" || path == "v3/product/info/list")
            {
                var items = json.SelectToken(path == "v3/product/list" ? "result.items" : "items") as JArray;
                if (items == null || items.Any(t => t.Type != JTokenType.Object))
                {
                    throw new InvalidOperationException(operation + "响应不完整，商品数组缺失或无效。");
                }

                var detail = requestedProducts.HasValue
                    ? "请求 " + requestedProducts.Value + " 个，实际返回 " + items.Count + " 个商品"
                    : "实际返回 " + items.Count + " 个商品";
                if (requestedProducts.HasValue && requestedProducts.Value != items.Count)
                {
                    OperationLogReporter.Warning(_operationLog, "Ozon请求", operation + "数量不一致：" + detail + "。", _shopName);
                    return;
                }
                OperationLogReporter.Success(_operationLog, "Ozon请求", operation + "成功：" + detail + "。", _shopName);
                return;
            }

            OperationLogReporter.Success(_operationLog, "Ozon请求", operation + "响应已收到，HTTP " + httpStatus + "。", _shopName);
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        /// <summary>
        /// Flattens line breaks and cuts the body to 500 characters for the log.
        /// </summary>
        private static string GetSafeMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "没有响应内容";
            }

            var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= 500 ? normalized : normalized.Substring(0, 500);
        }

        /// <summary>
        /// Walks at most six exceptions down the inner-exception chain and describes each by type
        /// name, HRESULT in hex, WebException status where present, and message trimmed to 300
        /// characters, joined with arrows. The joined text passes through ApiLogText.Sanitize and
        /// is capped at 1200 characters. The self-reference check stops at an exception whose inner
        /// exception is itself.
        /// </summary>
        internal static string GetSafeExceptionDetails(Exception exception)
        {
            if (exception == null)
            {
                return "未知错误";
            }

            var parts = new List<string>();
            var current = exception;
            for (var depth = 0; current != null && depth < 6; current = current.InnerException, depth++)
            {
                var description = current.GetType().Name + "（HRESULT=0x" + ((uint)current.HResult).ToString("X8") + "）";
                var web = current as WebException;
                if (web != null)
                {
                    description += "（Status=" + web.Status + "）";
                }
                if (!string.IsNullOrWhiteSpace(current.Message))
                {
                    var message = current.Message.Replace("\r", " ").Replace("\n", " ").Trim();
                    description += "：" + (message.Length <= 300 ? message : message.Substring(0, 300));
                }
                parts.Add(description);
                if (ReferenceEquals(current, current.InnerException)) break;
            }
            var result = ApiLogText.Sanitize(string.Join(" -> ", parts));
            return result.Length <= 1200 ? result : result.Substring(0, 1200);
        }

        /// <summary>
        /// Called by the limiter with wait details. Returns without logging unless a per-shop
        /// limit, the global limit or a cooldown caused the wait; otherwise it lists every reason
        /// with the delay rounded up to whole seconds.
        /// </summary>
        private void ReportRateLimitWait(RequestRateLimitWaitInfo wait)
        {
            if (!wait.ShopLimitReached && !wait.GlobalLimitReached && !wait.ShopCooldownActive)
            {
                return;
            }

            var reasons = new List<string>();
            if (wait.ShopLimitReached)
            {
                reasons.Add("当前店铺每分钟 " + PerShopRequestsPerMinute + " 次额度已用完");
            }
            if (wait.GlobalLimitReached)
            {
                reasons.Add("客户端全部店铺每分钟 " + GlobalRequestsPerMinute + " 次总额度已用完");
            }
            if (wait.ShopCooldownActive)
            {
                reasons.Add("当前店铺处于Ozon 429冷却期");
            }

            OperationLogReporter.Warning(
                _operationLog,
                "限流",
                string.Join("；", reasons) + "，预计等待 " + Math.Ceiling(wait.Delay.TotalSeconds) + " 秒。",
                _shopName);
        }

        /// <summary>
        /// Returns a positive delay from Retry-After, given either as seconds or as an absolute
        /// date measured against the current UTC time. A missing, zero, negative or past value
        /// yields null.
        /// </summary>
        private static TimeSpan? GetRetryAfter(HttpResponseMessage response)
        {
            if (response == null || response.Headers.RetryAfter == null)
            {
                return null;
            }

            if (response.Headers.RetryAfter.Delta.HasValue)
            {
                return response.Headers.RetryAfter.Delta.Value > TimeSpan.Zero
                    ? response.Headers.RetryAfter.Delta
                    : null;
            }

            if (response.Headers.RetryAfter.Date.HasValue)
            {
                var delay = response.Headers.RetryAfter.Date.Value - DateTimeOffset.UtcNow;
                return delay > TimeSpan.Zero ? (TimeSpan?)delay : null;
            }

            return null;
        }

        /// <summary>
        /// Returns defaultValue when the setting is missing, not an integer, or not positive;
        /// otherwise returns the value clamped to hardMaximum.
        /// </summary>
        private static int ReadRequestLimit(string key, int defaultValue, int hardMaximum)
        {
            int value;
            if (!int.TryParse(ConfigurationManager.AppSettings[key], out value) || value <= 0)
            {
                return defaultValue;
            }
            return Math.Min(value, hardMaximum);
        }
    }

    /// <summary>
    /// CanRetry tells PostAsync whether to rethrow at once (false) or keep retrying; the exception
    /// thrown after the last attempt is always non-retryable.
    /// </summary>
    internal sealed class OzonApiException : Exception
    {
        public OzonApiException(string message, bool canRetry, Exception innerException = null)
            : base(message, innerException)
        {
            CanRetry = canRetry;
        }

        public bool CanRetry { get; }
    }
}
