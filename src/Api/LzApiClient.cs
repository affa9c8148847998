/*
 * Wraps one HttpClient that posts JSON to a configured backend and keeps a bearer token in memory.
 * The token comes from binding with a secret, and one 401 per call is retried after rebinding with
 * the remembered secret. Binding and shop listing can then fetch missing per-shop credentials from
 * response headers and write them onto the ShopCredential objects. Every request goes through
 * PostAsync, which logs progress to the optional sink and throws on a non-success HTTP status or
 * an empty body. It returns the deserialized result even when its Success flag is false, so
 * callers must check it. A bind must succeed, or SetBearerToken be called, before any call that
 * requires the token.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using JALNENIA.Prohibited.Check.Infrastructure;
using JALNENIA.Prohibited.Check.Models;
using Newtonsoft.Json;

namespace JALNENIA.Prohibited.Check.Api
{
    /// <summary>
    /// WebAPI客户端。
    ///
    /// Ozon凭据只通过后台接口下发，`X-JALNENIA-Access-Token`只保存在客户端内存。
    /// </summary>
    public sealed class LzApiClient : IDisposable
    {
        /// <summary>
        /// Shared by every request. BaseAddress is forced to end with a slash, so a relative path
        /// such as "ProhibitedClient/Bind" is appended to the base path instead of replacing its
        /// last segment.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IProgress<OperationLogEntry> _operationLog;
        /// <summary>
        /// Set after a successful bind or through SetSessionSecret. While it is null or blank, a
        /// 401 is not retried and ends up as an HttpRequestException.
        /// </summary>
        private string _sessionSecret;
        /// <summary>
        /// Caps concurrent credential fetches at four across all callers. Shops that already hold
        /// credentials never wait on it.
        /// </summary>
        private readonly SemaphoreSlim _credentialGate = new SemaphoreSlim(4, 4);
        /// <summary>
        /// Serializes token refresh, so several requests rejected at the same moment lead to a
        /// single rebind.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A non-blank baseUrl wins over the LzApiBaseUrl app setting. If both are blank, the
        /// constructor throws before any HttpClient is created. When a handler is given, the
        /// HttpClient is built on it, and the 60-second timeout applies to each request.
        /// </summary>
        public LzApiClient(string baseUrl = null, HttpMessageHandler messageHandler = null, IProgress<OperationLogEntry> operationLog = null)
        {
            var configured = System.Configuration.ConfigurationManager.AppSettings["LzApiBaseUrl"];
            var targetUrl = String.IsNullOrWhiteSpace(baseUrl) ? configured : baseUrl;
            if (String.IsNullOrWhiteSpace(targetUrl))
                throw new InvalidOperationException("未配置星河WebAPI地址。");

            _httpClient = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler);
            _httpClient.BaseAddress = new Uri(EnsureTrailingSlash(targetUrl));
            _httpClient.Timeout = TimeSpan.FromSeconds(60);
            _operationLog = operationLog;
        }

        /// <summary>
        /// Null when no token is held, because SetBearerToken turns a blank value into null and
        /// trims any other value.
        /// </summary>
        public string BearerToken { get; private set; }
        public string BaseUrl => _httpClient.BaseAddress.AbsoluteUri;

        /// <summary>
        /// 设置或清除内存中的后台密钥副本，授权续期时用它重新绑定。
        /// </summary>
        public void SetSessionSecret(string secret)
        {
            _sessionSecret = secret;
        }

        public void SetBearerToken(string token) => BearerToken = String.IsNullOrWhiteSpace(token) ? null : token.Trim();

        /// <summary>
        /// Sends the trimmed secret in a header and does not require a token. If the HTTP call
        /// succeeds but the body's Success is false, the header callback never runs, and the token
        /// and secret are left unchanged. When Success is true, a missing access-token header makes
        /// PostAsync throw. The refresh path passes loadCredentials as false so a rebind does not
        /// refetch shop credentials.
        /// </summary>
        public async Task<BindClientOutput> BindAsync(string secret, BindClientInput input, CancellationToken cancellationToken, bool loadCredentials = true)
        {
            if (String.IsNullOrWhiteSpace(secret)) throw new ArgumentException("星河后台密钥不能为空。", "secret");

            string accessToken = null;
            var output = await PostAsync<BindClientOutput>(
                "ProhibitedClient/Bind",
                input,
                cancellationToken,
                false,
                request => request.Headers.TryAddWithoutValidation("X-JALNENIA-Secret", secret.Trim()),
                response => accessToken = ReadRequiredHeader(response, "X-JALNENIA-Access-Token"),
                true).ConfigureAwait(false);

            // The token and secret are replaced only after a successful bind, so a failed bind
            // keeps the previous session usable.
            if (output != null && output.Success)
            {
                SetBearerToken(accessToken);
                _sessionSecret = secret.Trim();
                if (loadCredentials)
                    await LoadShopCredentialsAsync(output.Shops, cancellationToken).ConfigureAwait(false);
            }

            return output;
        }

        public async Task<ShopListOutput> GetShopsAsync(CancellationToken cancellationToken, bool loadCredentials = true)
        {
            // Requires a token and allows one refresh on 401. Credentials are loaded only for a
            // successful listing.
            var output = await PostAsync<ShopListOutput>("ProhibitedClient/GetShops", new { }, cancellationToken, true).ConfigureAwait(false);
            if (output != null && output.Success && loadCredentials)
                await LoadShopCredentialsAsync(output.Shops, cancellationToken).ConfigureAwait(false);
            return output;
        }

        public Task<RuleSnapshotOutput> GetRuleSnapshotAsync(CancellationToken cancellationToken)
        {
            return PostAsync<RuleSnapshotOutput>("ProhibitedClient/GetRuleSnapshot", new { }, cancellationToken, true);
        }

        public async Task<T> PostAsync<T>(
            string relativeUrl,
            object body,
            CancellationToken cancellationToken,
            bool requireBearerToken,
            Action<HttpRequestMessage> configureRequest = null,
            Action<HttpResponseMessage> inspectSuccessfulResponse = null,
            bool allowRefresh = true)
        {
            // Fails before any network call when a token-requiring call has no token.
            if (requireBearerToken && String.IsNullOrWhiteSpace(BearerToken))
                throw new InvalidOperationException("当前没有可用的Bearer Token，请先绑定店铺。");

            using (var request = new HttpRequestMessage(HttpMethod.Post, relativeUrl))
            {
                // The token is attached whenever one is held, even on calls that do not require
                // it, such as a bind.
                if (!String.IsNullOrWhiteSpace(BearerToken))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                // Runs after the Authorization header is set, so callers can add extra headers
                // such as the secret or shop id.
                configureRequest?.Invoke(request);
                // A null body is sent as an empty JSON object.
                var json = JsonConvert.SerializeObject(body ?? new { });
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                var operationName = ApiLogText.GetOperationName(relativeUrl, "后台接口");
                OperationLogReporter.Info(_operationLog, "WebAPI请求", "正在" + operationName + "。");
                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // Retrying needs all three: a call that requires the token, one not already
                    // retried, and a remembered secret. Any other 401 falls through to the error
                    // path below.
                    if (response.StatusCode == HttpStatusCode.Unauthorized &&
                        requireBearerToken &&
                        allowRefresh &&
                        !String.IsNullOrWhiteSpace(_sessionSecret))
                    {
                        // The token this request actually sent. It is compared after taking the
                        // gate, so callers that waited while another caller refreshed skip the
                        // rebind and just retry with the new token.
                        var rejectedToken = request.Headers.Authorization.Parameter;
                        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            if (BearerToken == rejectedToken)
                            {
                                // The rebind sends this machine id and the assembly version, and
                                // passes false so shop credentials are not reloaded.
                                var machineId = SecretStore.GetMachineId();
                                var appVersion = typeof(LzApiClient).Assembly.GetName().Version.ToString();
                                var rebound = await BindAsync(
                                    _sessionSecret,
                                    new BindClientInput { MachineId = machineId, AppVersion = appVersion },
                                    cancellationToken,
                                    false).ConfigureAwait(false);
                                // A failed rebind throws, and the finally block still releases the
                                // gate.
                                if (rebound == null || !rebound.Success)
                                    throw new InvalidOperationException("授权续期失败，请重新绑定店铺。");
                            }
                        }
                        finally
                        {
                            _refreshGate.Release();
                        }
                        // Retries with a fresh request and allowRefresh false, so a second 401 is
                        // reported as an HTTP error instead of looping.
                        return await PostAsync<T>(
                            relativeUrl,
                            body,
                            cancellationToken,
                            requireBearerToken,
                            configureRequest,
                            inspectSuccessfulResponse,
                            false).ConfigureAwait(false);
                    }
                    // The body is read before the status check so that error messages can include
                    // it.
                    var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        OperationLogReporter.Error(_operationLog, "WebAPI请求", operationName + "失败，HTTP " + ((int)response.StatusCode) + "。");
                        // Includes at most 300 characters of the body, flattened to one line by
                        // GetSafeMessage.
                        throw new HttpRequestException("WebAPI请求失败：HTTP " + ((int)response.StatusCode) + "，" + GetSafeMessage(responseText));
                    }
                    if (String.IsNullOrWhiteSpace(responseText))
                        throw new InvalidOperationException("WebAPI返回了空响应。");

                    // A T that does not derive from ApiOutput gives a null cast and is treated as
                    // success.
                    var result = JsonConvert.DeserializeObject<T>(responseText);
                    var apiResult = result as ApiOutput;
                    if (apiResult == null || apiResult.Success)
                    {
                        // Header reads run only here, for successful results. If one throws, the
                        // exception propagates and no success entry is logged.
                        inspectSuccessfulResponse?.Invoke(response);
                        OperationLogReporter.Success(_operationLog, "WebAPI请求", operationName + "成功。");
                    }
                    else
                    {
                        OperationLogReporter.Warning(_operationLog, "WebAPI请求", operationName + "失败：" + apiResult.Message);
                    }
                    return result;
                }
            }
        }

        private async Task LoadShopCredentialsAsync(System.Collections.Generic.IList<ShopCredential> shops, CancellationToken cancellationToken)
        {
            if (shops == null || shops.Count == 0) return;
            // Shops load one at a time in list order, skipping null and disabled entries. The
            // first failure stops the loop and propagates to the bind or listing call.
            foreach (var shop in shops.Where(t => t != null && t.Enabled))
                await LoadShopCredentialAsync(shop, cancellationToken).ConfigureAwait(false);
        }

        public async Task LoadShopCredentialAsync(ShopCredential shop, CancellationToken cancellationToken)
        {
            // Unlike the list loader, this public method throws for a null or disabled shop. A
            // shop that already has both values returns without touching the gate.
            if (shop == null || !shop.Enabled) throw new InvalidOperationException("店铺不可用。");
            if (!String.IsNullOrWhiteSpace(shop.ClientId) && !String.IsNullOrWhiteSpace(shop.OzonApiKey)) return;

            // 门控只约束缺失凭据的并发获取，不增加日常请求频率。
            await _credentialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked again after the wait, because another caller may have filled these
                // fields while this one was queued.
                if (!String.IsNullOrWhiteSpace(shop.ClientId) && !String.IsNullOrWhiteSpace(shop.OzonApiKey)) return;

                OperationLogReporter.Info(_operationLog, "店铺授权", "正在获取Ozon授权信息。", shop.ShopName);
                string clientId = null;
                string apiKey = null;
                var output = await PostAsync<ShopCredentialOutput>(
                    "ProhibitedClient/GetShopCredential",
                    new { },
                    cancellationToken,
                    true,
                    request => request.Headers.TryAddWithoutValidation("X-JALNENIA-Shop-Id", shop.ShopId.ToString()),
                    response =>
                    {
                        clientId = ReadRequiredHeader(response, "X-Ozon-Client-Id");
                        apiKey = ReadRequiredHeader(response, "X-Ozon-Api-Key");
                    },
                    true).ConfigureAwait(false);
                // The reply must name the same ShopId. The shop's fields are assigned only after
                // this check, so a failure leaves them unchanged.
                if (output == null || !output.Success || output.ShopId != shop.ShopId)
                    throw new InvalidOperationException(output == null ? "获取店铺Ozon凭据时接口无响应。" : (output.Message ?? "获取店铺Ozon凭据失败。"));
                shop.ClientId = clientId;
                shop.OzonApiKey = apiKey;
                OperationLogReporter.Success(_operationLog, "店铺授权", "Ozon授权信息获取成功。", shop.ShopName);
            }
            finally
            {
                _credentialGate.Release();
            }
        }

        public void Dispose()
        {
            // With these constructors, disposing the HttpClient also disposes any handler that was
            // passed in.
            _httpClient.Dispose();
        }

        private static string EnsureTrailingSlash(string url)
        {
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }

        private static string GetSafeMessage(string responseText)
        {
            if (String.IsNullOrWhiteSpace(responseText)) return "没有响应内容";
            // CR and LF become spaces so the message stays on one line. A 450-character body keeps
            // its first 300 characters.
            var text = responseText.Replace("\r", " ").Replace("\n", " ").Trim();
            return text.Length <= 300 ? text : text.Substring(0, 300);
        }

        private static string ReadRequiredHeader(HttpResponseMessage response, string name)
        {
            System.Collections.Generic.IEnumerable<string> values;
            // Only the first value of the header is used. A missing, empty or whitespace value
            // throws.
            var value = response.Headers.TryGetValues(name, out values) ? values.FirstOrDefault() : null;
            if (String.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException("WebAPI响应缺少安全凭据：" + name + "。");
            return value;
        }
    }
}
