/*
 * Stores products synced per shop in the SQLite Product table, together with their detection
 * results, operation logs and JSON rule snapshots. A sync run calls UpsertBatch one or more times
 * with one batch id, then calls CompleteShopSync with the same id, which marks every product of
 * the shop not stamped with that id as inactive. Detection code reads rows through the getters
 * built on QueryProducts. It writes results back with UpdateDescription and UpdateDetection, and
 * UpdateDetection also copies the result onto the record it was given. Archive, delete and plain
 * log calls share one helper that runs the status update and the OperationLog insert in a single
 * transaction. Every method that touches the database opens and disposes its own connection, so
 * the class keeps no state besides the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Threading;
using Newtonsoft.Json;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Data
{
    /// <summary>
    /// 产品访问。
    /// </summary>
    public sealed class ProductRepository
    {
        /// <summary>
        /// Supplies connections. Each method below opens a fresh one and disposes it before
        /// returning, so no connection or transaction outlives a call.
        /// </summary>
        private readonly SqliteDatabase _database;

        /// <summary>
        /// 初始化仓储。
        /// </summary>
        /// <param name="database">数据库。</param>
        public ProductRepository(SqliteDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// 批量更新或新增，并始终按 ShopId + ProductId 执行幂等合并。
        /// </summary>
        /// <param name="shopId">店铺Id。</param>
        /// <param name="products">产品集合。</param>
        /// <param name="syncBatchId">同步批次。</param>
        public void UpsertBatch(long shopId, IEnumerable<ProductRecord> products, string syncBatchId)
        {
            // One connection, one transaction and one command serve the whole batch. Parameters
            // are declared once and only their values change per product. If any row throws, the
            // transaction is disposed without Commit and the whole batch is rolled back.
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Each {SOURCE_CHANGED} placeholder becomes a test that is true when OfferId
                // differs, a non-empty incoming Name differs, a non-zero CategoryId or TypeId
                // differs, or both OzonUpdatedAt values exist and differ. {RESET_DETECTION} is
                // that test OR-ed with the stored RiskType being one of the two sync risk types.
                // On conflict, a zero Sku, CategoryId or TypeId, an empty Name or OzonStatus, and
                // a null OzonUpdatedAt keep the stored value. An archived incoming row always
                // takes its own OzonStatus. CreatedAt is written only on insert.
                command.CommandText = @"
INSERT INTO Product(
    ShopId, ProductId, OfferId, Sku, Name, Description, DescriptionFetchedAt, OzonUpdatedAt, CategoryId, TypeId,
    Visibility, OzonStatus, IsArchived, IsActive, IsProhibited, CheckStatus,
    RiskType, RuleVersion, MatchedSource, MatchedValue, CheckReason,
    SyncBatchId, LastSeenAt, LastCheckedAt, CreatedAt, UpdatedAt)
VALUES(
    @ShopId, @ProductId, @OfferId, @Sku, @Name, @Description, @DescriptionFetchedAt, @OzonUpdatedAt, @CategoryId, @TypeId,
    @Visibility, @OzonStatus, @IsArchived, 1, @IsProhibited, @CheckStatus,
    @RiskType, @RuleVersion, @MatchedSource, @MatchedValue, @CheckReason,
    @SyncBatchId, @Now, @LastCheckedAt, @Now, @Now)
ON CONFLICT(ShopId, ProductId) DO UPDATE SET
    OfferId=excluded.OfferId,
    Sku=CASE WHEN excluded.Sku=0 THEN Product.Sku ELSE excluded.Sku END,
    Name=CASE WHEN IFNULL(excluded.Name,'')='' THEN Product.Name ELSE excluded.Name END,
    Description=CASE
        WHEN {SOURCE_CHANGED} THEN excluded.Description
        WHEN excluded.DescriptionFetchedAt IS NOT NULL THEN excluded.Description
        ELSE Product.Description END,
    DescriptionFetchedAt=CASE
        WHEN {SOURCE_CHANGED} THEN excluded.DescriptionFetchedAt
        WHEN excluded.DescriptionFetchedAt IS NOT NULL THEN excluded.DescriptionFetchedAt
        ELSE Product.DescriptionFetchedAt END,
    OzonUpdatedAt=COALESCE(excluded.OzonUpdatedAt, Product.OzonUpdatedAt),
    CategoryId=CASE WHEN excluded.CategoryId=0 THEN Product.CategoryId ELSE excluded.CategoryId END,
    TypeId=CASE WHEN excluded.TypeId=0 THEN Product.TypeId ELSE excluded.TypeId END,
    Visibility=excluded.Visibility,
    OzonStatus=CASE
        WHEN excluded.IsArchived=1 THEN excluded.OzonStatus
        WHEN IFNULL(excluded.OzonStatus,'')='' THEN Product.OzonStatus
        ELSE excluded.OzonStatus END,
    IsArchived=excluded.IsArchived,
    IsActive=1,
    IsProhibited=CASE
        WHEN @HasSyncDecision=1 THEN excluded.IsProhibited
        WHEN {RESET_DETECTION} THEN 0
        ELSE Product.IsProhibited END,
    CheckStatus=CASE
        WHEN @HasSyncDecision=1 THEN excluded.CheckStatus
        WHEN {RESET_DETECTION} THEN 0
        ELSE Product.CheckStatus END,
    RiskType=CASE
        WHEN @HasSyncDecision=1 THEN excluded.RiskType
        WHEN {RESET_DETECTION} THEN NULL
        ELSE Product.RiskType END,
    RuleVersion=CASE
        WHEN @HasSyncDecision=1 THEN excluded.RuleVersion
        WHEN {RESET_DETECTION} THEN NULL
        ELSE Product.RuleVersion END,
    MatchedSource=CASE
        WHEN @HasSyncDecision=1 THEN excluded.MatchedSource
        WHEN {RESET_DETECTION} THEN NULL
        ELSE Product.MatchedSource END,
    MatchedValue=CASE
        WHEN @HasSyncDecision=1 THEN excluded.MatchedValue
        WHEN {RESET_DETECTION} THEN NULL
        ELSE Product.MatchedValue END,
    CheckReason=CASE
        WHEN @HasSyncDecision=1 THEN excluded.CheckReason
        WHEN {RESET_DETECTION} THEN NULL
        ELSE Product.CheckReason END,
    LastCheckedAt=CASE
        WHEN @HasSyncDecision=1 THEN excluded.LastCheckedAt
        WHEN {RESET_DETECTION} THEN NULL
        ELSE Product.LastCheckedAt END,
    SyncBatchId=excluded.SyncBatchId,
    LastSeenAt=excluded.LastSeenAt,
    UpdatedAt=excluded.UpdatedAt;"
                    .Replace("{RESET_DETECTION}", @"(
    IFNULL(Product.RiskType,'') IN ('OzonProhibitedError','OzonNotCreated')
    OR {SOURCE_CHANGED})".Replace("{SOURCE_CHANGED}", @"(
    IFNULL(Product.OfferId,'')<>IFNULL(excluded.OfferId,'')
    OR (IFNULL(excluded.Name,'')<>'' AND IFNULL(Product.Name,'')<>excluded.Name)
    OR (excluded.CategoryId<>0 AND Product.CategoryId<>excluded.CategoryId)
    OR (excluded.TypeId<>0 AND Product.TypeId<>excluded.TypeId)
    OR (Product.OzonUpdatedAt IS NOT NULL
        AND excluded.OzonUpdatedAt IS NOT NULL
        AND Product.OzonUpdatedAt<>excluded.OzonUpdatedAt))"))
                    .Replace("{SOURCE_CHANGED}", @"(
    IFNULL(Product.OfferId,'')<>IFNULL(excluded.OfferId,'')
    OR (IFNULL(excluded.Name,'')<>'' AND IFNULL(Product.Name,'')<>excluded.Name)
    OR (excluded.CategoryId<>0 AND Product.CategoryId<>excluded.CategoryId)
    OR (excluded.TypeId<>0 AND Product.TypeId<>excluded.TypeId)
    OR (Product.OzonUpdatedAt IS NOT NULL
        AND excluded.OzonUpdatedAt IS NOT NULL
        AND Product.OzonUpdatedAt<>excluded.OzonUpdatedAt))");
                // Every name used by the SQL and by the loop below must be declared here, because
                // the loop only assigns values by name.
                AddUpsertParameters(command);
                // A null sequence is treated as empty, so the transaction still commits with no
                // rows changed.
                foreach (ProductRecord product in products ?? new ProductRecord[0])
                {
                    command.Parameters["@ShopId"].Value = shopId;
                    command.Parameters["@ProductId"].Value = product.ProductId;
                    // A null OfferId is stored as NULL and, unlike Name, always overwrites the
                    // stored one. The change test compares both sides through IFNULL, so NULL and
                    // empty text count as equal.
                    command.Parameters["@OfferId"].Value = (object)product.OfferId ?? DBNull.Value;
                    // A zero Sku is inserted as is on a new row but never overwrites a stored Sku
                    // on merge.
                    command.Parameters["@Sku"].Value = product.Sku;
                    command.Parameters["@Name"].Value = (object)product.Name ?? DBNull.Value;
                    // On merge, Description is taken only when DescriptionFetchedAt is set or the
                    // source changed. Text passed without a fetch time does not replace an
                    // unchanged product's description. A changed product with no fetch time gets
                    // this value even when it is NULL.
                    command.Parameters["@Description"].Value = (object)product.Description ?? DBNull.Value;
                    command.Parameters["@DescriptionFetchedAt"].Value = product.DescriptionFetchedAt.HasValue ? (object)SqliteDatabase.ToDbTime(product.DescriptionFetchedAt.Value) : DBNull.Value;
                    // OzonUpdatedAt is passed as the record's string. A null keeps the stored
                    // value and never counts as a change.
                    command.Parameters["@OzonUpdatedAt"].Value = (object)product.OzonUpdatedAt ?? DBNull.Value;
                    // A zero CategoryId or TypeId keeps the stored id and does not trigger a
                    // source change. Example: stored 17 with incoming 0 stays 17, and the
                    // detection result is not reset.
                    command.Parameters["@CategoryId"].Value = product.CategoryId;
                    command.Parameters["@TypeId"].Value = product.TypeId;
                    command.Parameters["@Visibility"].Value = (object)product.Visibility ?? DBNull.Value;
                    command.Parameters["@OzonStatus"].Value = (object)product.OzonStatus ?? DBNull.Value;
                    // The archive flag, like Visibility, always overwrites the stored value, with
                    // no keep-on-empty rule.
                    command.Parameters["@IsArchived"].Value = product.IsArchived ? 1 : 0;
                    command.Parameters["@IsProhibited"].Value = product.IsProhibited ? 1 : 0;
                    command.Parameters["@CheckStatus"].Value = (int)product.CheckStatus;
                    command.Parameters["@RiskType"].Value = (object)product.RiskType ?? DBNull.Value;
                    command.Parameters["@RuleVersion"].Value = (object)product.RuleVersion ?? DBNull.Value;
                    command.Parameters["@MatchedSource"].Value = (object)product.MatchedSource ?? DBNull.Value;
                    command.Parameters["@MatchedValue"].Value = (object)product.MatchedValue ?? DBNull.Value;
                    command.Parameters["@CheckReason"].Value = (object)product.CheckReason ?? DBNull.Value;
                    command.Parameters["@LastCheckedAt"].Value = product.LastCheckedAt.HasValue ? (object)SqliteDatabase.ToDbTime(product.LastCheckedAt.Value) : DBNull.Value;
                    // This is 1 only when the incoming record carries one of the two sync risk
                    // types, and then all eight detection columns take the incoming values.
                    // Otherwise they are reset when the stored RiskType is a sync type or the
                    // source changed: IsProhibited and CheckStatus become 0 and the rest become
                    // NULL. In every other case they are kept. Example: stored Name 'A', incoming
                    // Name 'B' and RiskType null give 0 here, count as a source change, and clear
                    // the stored result. On insert the incoming values are written regardless.
                    command.Parameters["@HasSyncDecision"].Value = IsOzonSyncDecision(product) ? 1 : 0;
                    // Every upserted row gets this stamp. CompleteShopSync later deactivates the
                    // shop's rows that lack it.
                    command.Parameters["@SyncBatchId"].Value = syncBatchId;
                    // The local time is read once per row, so rows of one batch can carry slightly
                    // different LastSeenAt and UpdatedAt values.
                    command.Parameters["@Now"].Value = SqliteDatabase.ToDbTime(DateTime.Now);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// 使本轮未出现的产品下线。
        /// </summary>
        /// <param name="shopId">店铺Id。</param>
        /// <param name="syncBatchId">同步批次。</param>
        public void CompleteShopSync(long shopId, string syncBatchId)
        {
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // Products left out of this run keep an older or NULL SyncBatchId and become
                // inactive. The rows stay in the table, and a later upsert sets IsActive back to
                // 1. Example: batch 'b2' upserts products 1 and 2, while product 3 still holds
                // 'b1' and is deactivated. Calling this with an id that no upsert used deactivates
                // the whole shop.
                command.CommandText = @"
UPDATE Product
SET IsActive=0, UpdatedAt=@Now
WHERE ShopId=@ShopId AND (SyncBatchId IS NULL OR SyncBatchId<>@SyncBatchId);";
                command.Parameters.AddWithValue("@Now", SqliteDatabase.ToDbTime(DateTime.Now));
                command.Parameters.AddWithValue("@ShopId", shopId);
                command.Parameters.AddWithValue("@SyncBatchId", syncBatchId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 统计当前产品总数。
        /// </summary>
        /// <returns>数量。</returns>
        public int GetActiveCount()
        {
            // Counts every active row, archived ones included. Unlike the list getters it does not
            // join Shop, so rows without a matching shop are counted too.
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT COUNT(1) FROM Product WHERE IsActive=1;", connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// 统计可检测产品总数。
        /// </summary>
        /// <returns>数量。</returns>
        public int GetDetectableCount()
        {
            // Uses the same filter as GetDetectableProducts: active rows with archived ones
            // excluded.
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT COUNT(1) FROM Product WHERE IsActive=1 AND IsArchived=0;", connection))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// 获取当前产品。
        /// </summary>
        /// <returns>产品。</returns>
        public List<ProductRecord> GetActiveProducts()
        {
            // Rows come ordered by shop, then by internal Id, with descriptions included.
            return QueryProducts("WHERE p.IsActive=1 ORDER BY p.ShopId, p.Id", null, CancellationToken.None, true);
        }

        /// <summary>
        /// 获取可检测产品。
        /// </summary>
        /// <returns>产品。</returns>
        public List<ProductRecord> GetDetectableProducts()
        {
            return QueryProducts("WHERE p.IsActive=1 AND p.IsArchived=0 ORDER BY p.ShopId, p.Id", null, CancellationToken.None, true);
        }

        /// <summary>
        /// 获取异常产品。
        /// </summary>
        /// <returns>产品。</returns>
        public List<ProductRecord> GetRiskProducts()
        {
            // Risk rows are active, unarchived products with CheckStatus 2 to 5. Prohibited ones
            // come first, then the most recently checked, then the highest Id. SQLite sorts NULL
            // LastCheckedAt last under DESC.
            return QueryProducts("WHERE p.IsActive=1 AND p.IsArchived=0 AND p.CheckStatus IN (2,3,4,5) ORDER BY p.IsProhibited DESC, p.LastCheckedAt DESC, p.Id DESC", null, CancellationToken.None, true);
        }

        /// <summary>
        /// 查询异常产品摘要，不读取描述字段。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>风险产品摘要。</returns>
        public List<ProductRecord> GetRiskProductSummaries(CancellationToken cancellationToken)
        {
            // Uses the same filter as GetRiskProducts but has no ORDER BY, so row order is not
            // defined. Description comes back as NULL so its text is not loaded, and the token
            // lets a caller stop between rows.
            return QueryProducts("WHERE p.IsActive=1 AND p.IsArchived=0 AND p.CheckStatus IN (2,3,4,5)", null, cancellationToken, false);
        }

        /// <summary>
        /// 保存详情。
        /// </summary>
        /// <param name="id">内部Id。</param>
        /// <param name="name">名称。</param>
        /// <param name="description">描述。</param>
        /// <returns>拉取时间。</returns>
        public DateTime UpdateDescription(long id, string name, string description)
        {
            // One timestamp is written to both DescriptionFetchedAt and UpdatedAt and then
            // returned, so the caller can set the record's DescriptionFetchedAt to the same value.
            DateTime now = DateTime.Now;
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // A null or empty name keeps the stored Name, but Description is always
                // overwritten, with NULL when description is null. An unknown Id changes no row,
                // and the timestamp is still returned.
                command.CommandText = @"
UPDATE Product SET
    Name=CASE WHEN @Name IS NULL OR @Name='' THEN Name ELSE @Name END,
    Description=@Description,
    DescriptionFetchedAt=@Now,
    UpdatedAt=@Now
WHERE Id=@Id;";
                command.Parameters.AddWithValue("@Name", (object)name ?? DBNull.Value);
                command.Parameters.AddWithValue("@Description", (object)description ?? DBNull.Value);
                command.Parameters.AddWithValue("@Now", SqliteDatabase.ToDbTime(now));
                command.Parameters.AddWithValue("@Id", id);
                command.ExecuteNonQuery();
            }

            return now;
        }

        /// <summary>
        /// 保存判断。
        /// </summary>
        /// <param name="product">产品。</param>
        /// <param name="decision">判断。</param>
        /// <param name="ruleVersion">规则版本。</param>
        public void UpdateDetection(ProductRecord product, DetectionDecision decision, string ruleVersion)
        {
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // Overwrites every detection column of the row found by internal Id. LastCheckedAt
                // and UpdatedAt get the same time.
                command.CommandText = @"
UPDATE Product SET
    IsProhibited=@IsProhibited,
    CheckStatus=@CheckStatus,
    RiskType=@RiskType,
    RuleVersion=@RuleVersion,
    MatchedSource=@MatchedSource,
    MatchedValue=@MatchedValue,
    CheckReason=@CheckReason,
    LastCheckedAt=@Now,
    UpdatedAt=@Now
WHERE Id=@Id;";
                command.Parameters.AddWithValue("@IsProhibited", decision.IsProhibited ? 1 : 0);
                command.Parameters.AddWithValue("@CheckStatus", (int)decision.Status);
                command.Parameters.AddWithValue("@RiskType", (object)decision.RiskType ?? DBNull.Value);
                command.Parameters.AddWithValue("@RuleVersion", (object)ruleVersion ?? DBNull.Value);
                command.Parameters.AddWithValue("@MatchedSource", (object)decision.MatchedSource ?? DBNull.Value);
                command.Parameters.AddWithValue("@MatchedValue", (object)decision.MatchedValue ?? DBNull.Value);
                command.Parameters.AddWithValue("@CheckReason", (object)decision.Reason ?? DBNull.Value);
                command.Parameters.AddWithValue("@Now", SqliteDatabase.ToDbTime(DateTime.Now));
                command.Parameters.AddWithValue("@Id", product.Id);
                command.ExecuteNonQuery();
            }

            // The passed record changes only after the write succeeded, so its holder sees the
            // saved result without reloading. LastCheckedAt here comes from a second clock read
            // and can be slightly later than the stored value.
            product.IsProhibited = decision.IsProhibited;
            product.CheckStatus = decision.Status;
            product.RiskType = decision.RiskType;
            product.RuleVersion = ruleVersion;
            product.MatchedSource = decision.MatchedSource;
            product.MatchedValue = decision.MatchedValue;
            product.CheckReason = decision.Reason;
            product.LastCheckedAt = DateTime.Now;
        }

        /// <summary>
        /// 保存归档状态并写操作日志。
        /// </summary>
        /// <param name="product">产品。</param>
        /// <param name="archived">目标状态。</param>
        /// <param name="message">结果。</param>
        public void MarkArchived(ProductRecord product, bool archived, string message)
        {
            // When archiving failed, no update SQL is passed. Only a failed log entry is written,
            // and the row is left unchanged.
            ExecuteProductActionUpdate(
                product,
                "归档",
                archived ? "UPDATE Product SET IsArchived=1, OzonStatus='ARCHIVED', UpdatedAt=@Now WHERE Id=@Id;" : null,
                message,
                archived);

            // The in-memory record changes only on success, after the update and its log entry
            // have been committed together.
            if (archived)
            {
                product.IsArchived = true;
                product.OzonStatus = "ARCHIVED";
            }
        }

        /// <summary>
        /// 保存删除状态并写操作日志。
        /// </summary>
        /// <param name="product">产品。</param>
        /// <param name="deleted">是否删除成功。</param>
        /// <param name="message">结果。</param>
        public void MarkDeleted(ProductRecord product, bool deleted, string message)
        {
            // A successful delete archives the row and also deactivates it, so it drops out of
            // every list and count above. A later UpsertBatch with the same ProductId sets
            // IsActive back to 1.
            ExecuteProductActionUpdate(
                product,
                "删除",
                deleted ? "UPDATE Product SET IsActive=0, IsArchived=1, OzonStatus='DELETED', UpdatedAt=@Now WHERE Id=@Id;" : null,
                message,
                deleted);

            if (deleted)
            {
                product.IsActive = false;
                product.IsArchived = true;
                product.OzonStatus = "DELETED";
            }
        }

        /// <summary>
        /// 写入产品操作日志。
        /// </summary>
        /// <param name="action">动作。</param>
        /// <param name="product">产品。</param>
        /// <param name="success">成功。</param>
        /// <param name="message">消息。</param>
        public void AddOperationLog(string action, ProductRecord product, bool success, string message)
        {
            // Writes a log entry without touching the Product row. The action text is stored as
            // given.
            ExecuteProductActionUpdate(
                product,
                action,
                null,
                message,
                success);
        }

        /// <summary>
        /// 保存规则快照。
        /// </summary>
        /// <param name="snapshot">快照。</param>
        public void SaveRuleSnapshot(RuleSnapshotOutput snapshot)
        {
            // A null snapshot or a blank Version is skipped without error, since Version is the
            // conflict key.
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Version))
                return;

            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // Upserts by Version. Saving an existing version replaces its payload and
                // refreshes SavedAt, which makes it the one GetLatestRuleSnapshot returns.
                command.CommandText = @"
INSERT INTO RuleSnapshot(Version, Payload, GeneratedAt, SavedAt)
VALUES(@Version, @Payload, @GeneratedAt, @SavedAt)
ON CONFLICT(Version) DO UPDATE SET Payload=excluded.Payload, GeneratedAt=excluded.GeneratedAt, SavedAt=excluded.SavedAt;";
                command.Parameters.AddWithValue("@Version", snapshot.Version);
                // The whole snapshot is stored as Json.NET text and read back by deserialising the
                // same type.
                command.Parameters.AddWithValue("@Payload", Newtonsoft.Json.JsonConvert.SerializeObject(snapshot));
                command.Parameters.AddWithValue("@GeneratedAt", SqliteDatabase.ToDbTime(snapshot.GeneratedAt));
                command.Parameters.AddWithValue("@SavedAt", SqliteDatabase.ToDbTime(DateTime.Now));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取最近规则快照。
        /// </summary>
        /// <returns>快照。</returns>
        public RuleSnapshotOutput GetLatestRuleSnapshot()
        {
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = new SQLiteCommand("SELECT Payload FROM RuleSnapshot ORDER BY SavedAt DESC LIMIT 1;", connection))
            {
                // An empty table gives a null scalar, so the method returns null instead of
                // deserialising.
                string payload = command.ExecuteScalar() as string;
                return string.IsNullOrWhiteSpace(payload) ? null : JsonConvert.DeserializeObject<RuleSnapshotOutput>(payload);
            }
        }

        /// <summary>
        /// Shared reader behind the list getters. whereSql is inserted as raw SQL after the join,
        /// not bound, and may refer only to the aliases p and s. Every shown caller passes a
        /// constant string and null parameters.
        /// </summary>
        private List<ProductRecord> QueryProducts(
            string whereSql,
            SQLiteParameter[] parameters,
            CancellationToken cancellationToken = default(CancellationToken),
            bool includeDescription = true)
        {
            // Cancellation is checked once before opening and again before each row is mapped. A
            // cancel during the read throws and discards the rows already collected.
            cancellationToken.ThrowIfCancellationRequested();
            List<ProductRecord> result = new List<ProductRecord>();
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                // The INNER JOIN leaves out products whose ShopId has no Shop row. Without
                // descriptions the column becomes NULL AS Description, which keeps Description at
                // ordinal 7 so the mapping below needs no branch.
                command.CommandText = @"
SELECT p.Id, p.ShopId, s.ShopName, p.ProductId, p.OfferId, p.Sku, p.Name, " +
                    (includeDescription ? "p.Description" : "NULL AS Description") + @",
       p.CategoryId, p.TypeId, p.Visibility, p.OzonStatus, p.IsArchived, p.IsActive,
       p.IsProhibited, p.CheckStatus, p.RiskType, p.RuleVersion, p.MatchedSource,
        p.MatchedValue, p.CheckReason, p.LastCheckedAt, p.DescriptionFetchedAt, p.OzonUpdatedAt
FROM Product p
INNER JOIN Shop s ON s.Id=p.ShopId
" + whereSql + ";";
                if (parameters != null)
                    command.Parameters.AddRange(parameters);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Ordinals follow the SELECT list exactly, so adding or moving a column
                        // means shifting every index after it. Integer flags are true only when
                        // exactly 1. Time columns go through FromDbTime, the counterpart of the
                        // ToDbTime used on writes.
                        result.Add(new ProductRecord
                        {
                            Id = reader.GetInt64(0),
                            ShopId = reader.GetInt64(1),
                            ShopName = reader.GetString(2),
                            ProductId = reader.GetInt64(3),
                            OfferId = GetString(reader, 4),
                            Sku = reader.GetInt64(5),
                            Name = GetString(reader, 6),
                            Description = GetString(reader, 7),
                            CategoryId = reader.GetInt64(8),
                            TypeId = reader.GetInt64(9),
                            Visibility = GetString(reader, 10),
                            OzonStatus = GetString(reader, 11),
                            IsArchived = reader.GetInt32(12) == 1,
                            IsActive = reader.GetInt32(13) == 1,
                            IsProhibited = reader.GetInt32(14) == 1,
                            CheckStatus = (ProductCheckStatus)reader.GetInt32(15),
                            RiskType = GetString(reader, 16),
                            RuleVersion = GetString(reader, 17),
                            MatchedSource = GetString(reader, 18),
                            MatchedValue = GetString(reader, 19),
                            CheckReason = GetString(reader, 20),
                            LastCheckedAt = SqliteDatabase.FromDbTime(reader.GetValue(21)),
                            DescriptionFetchedAt = SqliteDatabase.FromDbTime(reader.GetValue(22)),
                            OzonUpdatedAt = GetString(reader, 23)
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the optional status update and the OperationLog insert in one transaction, so a row
        /// change is never saved without its log entry, or the reverse. A null or whitespace
        /// updateSql writes only the log.
        /// </summary>
        private void ExecuteProductActionUpdate(
            ProductRecord product,
            string action,
            string updateSql,
            string message,
            bool success)
        {
            using (SQLiteConnection connection = _database.OpenConnection())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                if (!string.IsNullOrWhiteSpace(updateSql))
                {
                    using (SQLiteCommand update = new SQLiteCommand(updateSql, connection, transaction))
                    {
                        update.Parameters.AddWithValue("@Now", SqliteDatabase.ToDbTime(DateTime.Now));
                        // @Now and @Id are the only parameters bound for updateSql, so any SQL
                        // passed here may use only those two.
                        update.Parameters.AddWithValue("@Id", product.Id);
                        update.ExecuteNonQuery();
                    }
                }

                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = @"
INSERT INTO OperationLog(Action, ShopId, ProductId, OfferId, Success, Message, CreatedAt)
VALUES(@Action, @ShopId, @ProductId, @OfferId, @Success, @Message, @Now);";
                    command.Parameters.AddWithValue("@Action", action);
                    command.Parameters.AddWithValue("@ShopId", product.ShopId);
                    // Logs the external ProductId and OfferId from the passed record, not the
                    // internal Id. The entry gets its own timestamp, separate from the update's.
                    command.Parameters.AddWithValue("@ProductId", product.ProductId);
                    command.Parameters.AddWithValue("@OfferId", (object)product.OfferId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Success", success ? 1 : 0);
                    command.Parameters.AddWithValue("@Message", (object)message ?? DBNull.Value);
                    command.Parameters.AddWithValue("@Now", SqliteDatabase.ToDbTime(DateTime.Now));
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        private static void AddUpsertParameters(SQLiteCommand command)
        {
            command.Parameters.Add("@ShopId", DbType.Int64);
            command.Parameters.Add("@ProductId", DbType.Int64);
            command.Parameters.Add("@OfferId", DbType.String);
            command.Parameters.Add("@Sku", DbType.Int64);
            command.Parameters.Add("@Name", DbType.String);
            command.Parameters.Add("@Description", DbType.String);
            command.Parameters.Add("@DescriptionFetchedAt", DbType.String);
            command.Parameters.Add("@OzonUpdatedAt", DbType.String);
            command.Parameters.Add("@CategoryId", DbType.Int64);
            command.Parameters.Add("@TypeId", DbType.Int64);
            command.Parameters.Add("@Visibility", DbType.String);
            command.Parameters.Add("@OzonStatus", DbType.String);
            command.Parameters.Add("@IsArchived", DbType.Int32);
            command.Parameters.Add("@IsProhibited", DbType.Int32);
            command.Parameters.Add("@CheckStatus", DbType.Int32);
            command.Parameters.Add("@RiskType", DbType.String);
            command.Parameters.Add("@RuleVersion", DbType.String);
            command.Parameters.Add("@MatchedSource", DbType.String);
            command.Parameters.Add("@MatchedValue", DbType.String);
            command.Parameters.Add("@CheckReason", DbType.String);
            command.Parameters.Add("@LastCheckedAt", DbType.String);
            command.Parameters.Add("@HasSyncDecision", DbType.Int32);
            command.Parameters.Add("@SyncBatchId", DbType.String);
            command.Parameters.Add("@Now", DbType.String);
        }

        /// <summary>
        /// This case-sensitive match uses the same two risk types that are hard-coded in the
        /// {RESET_DETECTION} SQL. The two lists must stay identical for sync-sourced results to be
        /// both accepted and later cleared. A null record or null RiskType gives false.
        /// </summary>
        private static bool IsOzonSyncDecision(ProductRecord product)
        {
            return product != null
                && (string.Equals(product.RiskType, "OzonProhibitedError", StringComparison.Ordinal)
                    || string.Equals(product.RiskType, "OzonNotCreated", StringComparison.Ordinal));
        }

        private static string GetString(SQLiteDataReader reader, int ordinal)
        {
            // Maps SQL NULL to a C# null before reading text.
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }
    }
}
