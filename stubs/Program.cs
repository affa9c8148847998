// Stand-ins, started on this machine, for two servers that can't be reached from here:
// - the back-office WebAPI (ProhibitedClient/*), a sign-in service: a plain stand-in that binds a
//   secret from data.json, issues bearer tokens and hands out shops, rules and Ozon credentials;
// - the Ozon Seller API: a small working replacement over the products in data.json. Archive and
//   delete change the products for as long as the server runs.
// Usage: dotnet run --project stubs [-- --data FILE] [--token-lifetime SECONDS]
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var dataPath = Path.Combine(AppContext.BaseDirectory, "data.json");
int? tokenLifetimeArg = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--data") dataPath = args[i + 1];
    if (args[i] == "--token-lifetime") tokenLifetimeArg = int.Parse(args[i + 1]);
}
var data = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
var tokenLifetime = TimeSpan.FromSeconds(tokenLifetimeArg ?? (int)data["token_lifetime_seconds"]);
var accounts = data["accounts"].AsArray().Select(t => t.AsObject()).ToList();
var shops = accounts.SelectMany(a => a["shops"].AsArray().Select(s => (Account: a, Shop: s.AsObject()))).ToList();
// A shop may ask for generated plain products beside its listed ones, to fill several pages.
foreach (var (_, shop) in shops)
{
    var products = shop["products"].AsArray();
    var extra = (int?)shop["extra_products"] ?? 0;
    var baseId = (long)shop["shop_id"] * 100000;
    for (int n = 1; n <= extra; n++)
    {
        products.Add(new JsonObject
        {
            ["product_id"] = baseId + 50000 + n,
            ["offer_id"] = "BULK-" + shop["shop_id"] + "-" + n.ToString("000"),
            ["sku"] = baseId * 10 + 50000 + n,
            ["name"] = "Кухонное полотенце, хлопок, вариант " + n,
            ["description"] = "Хлопковое полотенце для кухни.",
            ["description_category_id"] = 17028922L,
            ["type_id"] = 91565L,
            ["archived"] = false,
            ["updated_at"] = "2026-11-20T10:00:00Z",
            ["statuses"] = new JsonObject { ["status"] = "price_sent", ["moderate_status"] = "approved", ["validation_status"] = "success", ["status_name"] = "Продается", ["is_created"] = true },
            ["errors"] = new JsonArray()
        });
    }
}
var tokens = new Dictionary<string, (JsonObject Account, DateTime Expires)>();
var gate = new object();

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:18080/api/");
listener.Prefixes.Add("http://127.0.0.1:18081/");
listener.Start();
Console.WriteLine("Back-office stand-in: http://127.0.0.1:18080/api/  Ozon replacement: http://127.0.0.1:18081/  token lifetime " + tokenLifetime.TotalSeconds + " s");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    int status = 200;
    object body;
    try
    {
        var text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
        var request = string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text).AsObject();
        var path = context.Request.Url.AbsolutePath.Trim('/');
        lock (gate)
        {
            (status, body) = context.Request.Url.Port == 18080
                ? BackOffice(path, context.Request, context.Response, request)
                : Ozon(path, context.Request, request);
        }
    }
    catch (Exception ex)
    {
        (status, body) = (400, new { code = 3, message = ex.Message });
    }
    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + context.Request.Url.AbsolutePath + " -> " + status);
    var bytes = Encoding.UTF8.GetBytes(body is JsonNode node ? node.ToJsonString() : JsonSerializer.Serialize(body));
    context.Response.StatusCode = status;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}

(int, object) BackOffice(string path, HttpListenerRequest request, HttpListenerResponse response, JsonObject input)
{
    if (path == "api/ProhibitedClient/Bind")
    {
        var secret = request.Headers["X-JALNENIA-Secret"]?.Trim();
        var account = accounts.FirstOrDefault(a => (string)a["secret"] == secret);
        if (account == null) return (200, new { Success = false, Message = "后台密钥无效或已停用，请核对后重试。" });
        var token = Guid.NewGuid().ToString("N");
        tokens[token] = (account, DateTime.UtcNow + tokenLifetime);
        response.Headers["X-JALNENIA-Access-Token"] = token;
        return (200, new { Success = true, Message = "绑定成功", AdminId = (long)account["admin_id"], AdminName = (string)account["admin_name"], Shops = ShopList(account) });
    }
    var auth = request.Headers["Authorization"] ?? string.Empty;
    var bearer = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : null;
    if (bearer == null || !tokens.TryGetValue(bearer, out var session) || session.Expires < DateTime.UtcNow)
        return (401, new { Success = false, Message = "授权已失效" });
    switch (path)
    {
        case "api/ProhibitedClient/GetShops":
            return (200, new { Success = true, AdminId = (long)session.Account["admin_id"], Shops = ShopList(session.Account) });
        case "api/ProhibitedClient/GetRuleSnapshot":
            var rules = data["rules"].DeepClone().AsObject();
            rules["Success"] = true;
            return (200, rules);
        case "api/ProhibitedClient/GetShopCredential":
            long.TryParse(request.Headers["X-JALNENIA-Shop-Id"], out var shopId);
            var shop = session.Account["shops"].AsArray().FirstOrDefault(s => (long)s["shop_id"] == shopId);
            if (shop == null) return (200, new { Success = false, Message = "店铺不属于当前账号。" });
            if (!(bool)shop["enabled"]) return (200, new { Success = false, Message = "店铺已停用。" });
            response.Headers["X-Ozon-Client-Id"] = (string)shop["client_id"];
            response.Headers["X-Ozon-Api-Key"] = (string)shop["api_key"];
            return (200, new { Success = true, ShopId = shopId });
    }
    return (404, new { Success = false, Message = "接口不存在" });
}

object ShopList(JsonObject account) => account["shops"].AsArray().Select(s => new
{
    ShopId = (long)s["shop_id"],
    ShopName = (string)s["shop_name"],
    ClientId = (string)s["client_id"],
    Enabled = (bool)s["enabled"],
    ShopStatus = (bool)s["enabled"] ? 1 : 0
}).ToList();

(int, object) Ozon(string path, HttpListenerRequest request, JsonObject input)
{
    var clientId = request.Headers["Client-Id"];
    var apiKey = request.Headers["Api-Key"];
    if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(apiKey))
        return (401, new { code = 16, message = "Client-Id and Api-Key headers are required" });
    var shop = shops.Select(t => t.Shop).FirstOrDefault(s => (string)s["client_id"] == clientId);
    if (shop == null || (string)shop["api_key"] != apiKey)
        return (403, new { code = 7, message = "Invalid Api-Key, please contact support" });
    var products = shop["products"].AsArray();
    var all = products.Select(p => p.AsObject()).OrderBy(p => (long)p["product_id"]).ToList();
    JsonObject ByOffer(string offerId) => all.FirstOrDefault(p => (string)p["offer_id"] == offerId);
    switch (path)
    {
        case "v3/product/list":
        {
            var limit = Math.Clamp((int?)input["limit"] ?? 100, 1, 1000);
            long.TryParse((string)input["last_id"], out var after);
            var page = all.Where(p => (long)p["product_id"] > after).Take(limit).ToList();
            var items = new JsonArray(page.Select(p => (JsonNode)new JsonObject
            {
                ["product_id"] = (long)p["product_id"],
                ["offer_id"] = (string)p["offer_id"],
                ["archived"] = (bool)p["archived"]
            }).ToArray());
            var lastId = page.Count == 0 ? string.Empty : ((long)page[^1]["product_id"]).ToString();
            return (200, new JsonObject { ["result"] = new JsonObject { ["items"] = items, ["total"] = all.Count, ["last_id"] = lastId } });
        }
        case "v3/product/info/list":
        {
            var wanted = (input["offer_id"]?.AsArray() ?? new JsonArray()).Select(t => (string)t).ToList();
            var items = new JsonArray(wanted.Select(ByOffer).Where(p => p != null).Select(p => (JsonNode)new JsonObject
            {
                ["id"] = (long)p["product_id"],
                ["offer_id"] = (string)p["offer_id"],
                ["sku"] = (long)p["sku"],
                ["name"] = (string)p["name"],
                ["description_category_id"] = (long)p["description_category_id"],
                ["type_id"] = (long)p["type_id"],
                ["is_archived"] = (bool)p["archived"],
                ["updated_at"] = (string)p["updated_at"],
                ["statuses"] = p["statuses"].DeepClone(),
                ["errors"] = p["errors"].DeepClone()
            }).ToArray());
            return (200, new JsonObject { ["items"] = items });
        }
        case "v1/product/info/description":
        {
            var product = ByOffer((string)input["offer_id"]);
            if (product == null) return (404, new { code = 5, message = "Product not found" });
            return (200, new { result = new { id = (long)product["product_id"], offer_id = (string)product["offer_id"], name = (string)product["name"], description = (string)product["description"] } });
        }
        case "v1/product/archive":
        {
            var ids = input["product_id"].AsArray().Select(t => (long)t).ToList();
            var found = ids.Select(id => all.FirstOrDefault(p => (long)p["product_id"] == id)).ToList();
            if (ids.Count == 0 || found.Any(p => p == null)) return (404, new { code = 5, message = "Product not found" });
            foreach (var product in found)
            {
                product["archived"] = true;
                product["updated_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            }
            return (200, new { result = true });
        }
        case "v2/products/delete":
        {
            var result = new List<object>();
            foreach (var item in input["products"].AsArray())
            {
                var offerId = (string)item["offer_id"];
                var product = ByOffer(offerId);
                string error = product == null ? "product not found" : !(bool)product["archived"] ? "product must be archived before it can be deleted" : null;
                if (error == null) products.Remove(product);
                result.Add(new { offer_id = offerId, is_deleted = error == null, error = error ?? string.Empty });
            }
            return (200, new { status = result });
        }
    }
    return (404, new { code = 5, message = "Not found" });
}
