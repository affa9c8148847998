/*
 * Serves sync and client tests: each request is routed by path to a handler that reads the calling
 * shop's in-memory product list. Tests build catalogs with Product, register them in Shops and
 * talk to them through Client. Authentication, paging cursors, detail lookups, descriptions and
 * archiving all read the same Shop entry, so changing a Shop between calls changes what the next
 * request sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JALNENIA.Prohibited.Check.Api;
using JALNENIA.Prohibited.Check.Models;
using Newtonsoft.Json.Linq;

namespace JALNENIA.Prohibited.Check.Tests
{
    /// <summary>
    /// Ozon's seller endpoints over in-memory catalogs, keyed by Client-Id. Fault makes one shop
    /// answer badly: "cut" (total larger than the catalog), "repeat" (the same cursor every page)
    /// or "details" (info without the last product asked for).
    /// </summary>
    internal sealed class FakeOzon
    {
        public sealed class Shop
        {
            public List<JObject> Products = new List<JObject>();
            /// <summary>
            /// Cap on items per list page; the request's own limit can only lower it.
            /// </summary>
            public int PageSize = 100;
            public string Fault;
            /// <summary>
            /// Returned for every archive call on this shop, whatever ids are sent.
            /// </summary>
            public bool ArchiveResult = true;
        }

        public readonly Dictionary<string, Shop> Shops = new Dictionary<string, Shop>();
        public readonly FakeServer Server;

        public FakeOzon() { Server = new FakeServer(Route); }

        public OzonApiClient Client(ShopCredential shop) => new OzonApiClient(shop, null, null, Server.Handler);

        /// <summary>
        /// Builds a catalog entry with offer id OF-{id} and sku id*10, so Product(5, ...) gives
        /// OF-5 and sku 50. created=false clears is_created, and errorText adds one error carrying
        /// that description.
        /// </summary>
        public static JObject Product(long id, string name, string description = "", long category = 1, bool created = true, string errorText = null)
        {
            return new JObject
            {
                ["product_id"] = id, ["offer_id"] = "OF-" + id, ["sku"] = id * 10, ["name"] = name, ["description"] = description,
                ["description_category_id"] = category, ["type_id"] = 5, ["archived"] = false, ["updated_at"] = "2026-11-01T00:00:00Z",
                ["statuses"] = new JObject { ["status"] = "price_sent", ["is_created"] = created },
                ["errors"] = errorText == null ? new JArray() : new JArray(new JObject { ["code"] = "forbidden", ["texts"] = new JObject { ["description"] = errorText } })
            };
        }

        private FakeResponse Route(FakeRequest request)
        {
            // An unknown Client-Id, or an Api-Key other than "key-" plus the Client-Id, gets a 403
            // with code 7, so a shop's key must be key-{its Client-Id}.
            if (!Shops.TryGetValue(request.Headers["Client-Id"] ?? string.Empty, out var shop) || request.Headers["Api-Key"] != "key-" + request.Headers["Client-Id"])
                return FakeResponse.Json(new { code = 7, message = "Invalid Api-Key" }, 403);
            var body = request.Body;
            switch (request.Path)
            {
                case "v3/product/list":
                    // Cursors are "c" followed by a product id, and an empty or unparsable cursor
                    // starts from the beginning; for example, last_id "c100" pages from ids above
                    // 100.
                    long after = long.TryParse(((string)body["last_id"] ?? string.Empty).TrimStart('c'), out var id) ? id : 0;
                    // A page takes ids strictly above the cursor in list order, so a catalog must
                    // be built in ascending id order for its pages to cover every product.
                    var page = shop.Products.Where(p => (long)p["product_id"] > after).Take(Math.Min((int)body["limit"], shop.PageSize)).ToList();
                    // With "repeat", every non-empty page returns the id of product number
                    // PageSize as its cursor, so the client keeps being sent the same page; this
                    // needs at least PageSize products. An empty page gives an empty cursor.
                    string cursor = page.Count == 0 ? string.Empty : "c" + (shop.Fault == "repeat" ? shop.Products[shop.PageSize - 1]["product_id"] : page.Last()["product_id"]);
                    var items = page.Select(p => new { product_id = (long)p["product_id"], offer_id = (string)p["offer_id"], archived = (bool)p["archived"] });
                    // With "cut", the reported total exceeds the catalog by 2, so a client
                    // counting against total finds products missing.
                    return FakeResponse.Json(new { result = new { items, total = shop.Products.Count + (shop.Fault == "cut" ? 2 : 0), last_id = cursor } });
                case "v3/product/info/list":
                    var wanted = body["offer_id"].Select(t => (string)t).ToList();
                    // With "details", the last requested offer id is dropped before the lookup, so
                    // the reply lacks that product.
                    if (shop.Fault == "details") wanted.RemoveAt(wanted.Count - 1);
                    // Info comes back in catalog order, not request order, and archived is renamed
                    // is_archived.
                    var infos = shop.Products.Where(p => wanted.Contains((string)p["offer_id"])).Select(p => new JObject
                    {
                        ["offer_id"] = p["offer_id"], ["sku"] = p["sku"], ["name"] = p["name"], ["updated_at"] = p["updated_at"],
                        ["description_category_id"] = p["description_category_id"], ["type_id"] = p["type_id"],
                        ["is_archived"] = p["archived"], ["statuses"] = p["statuses"], ["errors"] = p["errors"]
                    });
                    return FakeResponse.Json(new { items = infos });
                case "v1/product/info/description":
                    // Single requires exactly one product with that offer id.
                    var product = shop.Products.Single(p => (string)p["offer_id"] == (string)body["offer_id"]);
                    return FakeResponse.Json(new { result = new { name = product["name"], description = product["description"] } });
                case "v1/product/archive":
                    return FakeResponse.Json(new { result = shop.ArchiveResult });
            }
            // Any other path gets a 404.
            return FakeResponse.Json(new { message = "not found" }, 404);
        }
    }
}
