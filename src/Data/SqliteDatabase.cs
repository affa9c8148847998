/*
 * Resolves a database file path, by default under local application data, and builds a SQLite
 * connection string with pooling, WAL journaling and a 10-second busy timeout. OpenConnection
 * hands out opened connections with foreign keys enforced. Initialize should run before the tables
 * are used. In one transaction it creates any missing tables and indexes and raises files below
 * schema version 2 to that version by adding two Product columns and back-filling one of them.
 * Static helpers convert DateTime values to and from the text stored in the time columns.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;

namespace JALNENIA.Prohibited.Check.Data
{
    /// <summary>
    /// 仓储连接工厂。统一连接、WAL、忙等待和建表逻辑。
    /// </summary>
    public sealed class SqliteDatabase
    {
        /// <summary>
        /// Built once in the constructor and reused for every connection.
        /// </summary>
        private readonly string _connectionString;

        public SqliteDatabase(string databasePath = null)
        {
            // With no path given, the default data folder is created if absent, and the file name
            // is fixed.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JALNENIA.Prohibited.Check",
                    "Data");
                Directory.CreateDirectory(folder);
                DatabasePath = Path.Combine(folder, "prohibited-check.db");
            }
            else
            {
                // A relative path is resolved against the current directory. Its folder is created
                // so SQLite can create the file there, and a path with no directory part skips
                // that step.
                DatabasePath = Path.GetFullPath(databasePath);
                var folder = Path.GetDirectoryName(DatabasePath);
                if (!String.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);
            }

            _connectionString =
                "Data Source=" + DatabasePath +
                ";Version=3;Pooling=True" +
                ";Journal Mode=WAL" +
                ";BusyTimeout=10000;";
        }

        public string DatabasePath { get; }

        public void Initialize()
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // IF NOT EXISTS makes this a no-op for tables that already exist, so an older
                // Product table keeps its old columns. That is why the version check below adds
                // the newer ones.
                command.CommandText = @"
CREATE TABLE IF NOT EXISTS Shop (
    Id INTEGER NOT NULL PRIMARY KEY,
    ShopName TEXT NOT NULL,
    ClientId TEXT,
    Enabled INTEGER NOT NULL DEFAULT 1,
    ShopStatus INTEGER NOT NULL DEFAULT 0,
    LastSyncAt TEXT,
    LastSyncStatus TEXT,
    LastError TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Product (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    ShopId INTEGER NOT NULL,
    ProductId INTEGER NOT NULL,
    OfferId TEXT,
    Sku INTEGER NOT NULL DEFAULT 0,
    Name TEXT,
    Description TEXT,
    DescriptionFetchedAt TEXT,
    OzonUpdatedAt TEXT,
    CategoryId INTEGER NOT NULL DEFAULT 0,
    TypeId INTEGER NOT NULL DEFAULT 0,
    Visibility TEXT,
    OzonStatus TEXT,
    IsArchived INTEGER NOT NULL DEFAULT 0,
    IsActive INTEGER NOT NULL DEFAULT 1,
    IsProhibited INTEGER NOT NULL DEFAULT 0,
    CheckStatus INTEGER NOT NULL DEFAULT 0,
    RiskType TEXT,
    RuleVersion TEXT,
    MatchedSource TEXT,
    MatchedValue TEXT,
    CheckReason TEXT,
    SyncBatchId TEXT,
    LastSeenAt TEXT NOT NULL,
    LastCheckedAt TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    CONSTRAINT UX_Product_Shop_Product UNIQUE (ShopId, ProductId),
    FOREIGN KEY (ShopId) REFERENCES Shop(Id)
);

CREATE TABLE IF NOT EXISTS RuleSnapshot (
    Version TEXT NOT NULL PRIMARY KEY,
    Payload TEXT NOT NULL,
    GeneratedAt TEXT,
    SavedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS OperationLog (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Action TEXT NOT NULL,
    ShopId INTEGER,
    ProductId INTEGER,
    OfferId TEXT,
    Success INTEGER NOT NULL,
    Message TEXT,
    CreatedAt TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_Product_Active_CheckStatus ON Product(IsActive, CheckStatus);
CREATE INDEX IF NOT EXISTS IX_Product_Prohibited_Archived ON Product(IsProhibited, IsArchived);
CREATE INDEX IF NOT EXISTS IX_Product_Shop_LastSeen ON Product(ShopId, LastSeenAt);
CREATE INDEX IF NOT EXISTS IX_OperationLog_CreatedAt ON OperationLog(CreatedAt);";
                command.ExecuteNonQuery();

                // A new database reports version 0 and also takes this branch. Its columns already
                // exist, so EnsureColumn skips them and the update matches no rows. Writing
                // version 2 makes later runs skip the branch.
                if (GetSchemaVersion(connection, transaction) < 2)
                {
                    EnsureColumn(connection, transaction, "Product", "DescriptionFetchedAt", "TEXT");
                    EnsureColumn(connection, transaction, "Product", "OzonUpdatedAt", "TEXT");
                    using (var migration = connection.CreateCommand())
                    {
                        migration.Transaction = transaction;
                        // Only rows with a non-empty Description and no fetch time are filled.
                        // They take LastCheckedAt, or UpdatedAt when LastCheckedAt is null.
                        migration.CommandText = @"
UPDATE Product
SET DescriptionFetchedAt=COALESCE(LastCheckedAt, UpdatedAt)
WHERE IFNULL(Description, '')<>'' AND DescriptionFetchedAt IS NULL;";
                        migration.ExecuteNonQuery();
                    }
                    using (var version = connection.CreateCommand())
                    {
                        version.Transaction = transaction;
                        version.CommandText = "PRAGMA user_version=2;";
                        version.ExecuteNonQuery();
                    }
                }

                // Nothing is committed until every step has succeeded. An exception before this
                // point leaves the transaction uncommitted, and disposing it rolls back the schema
                // changes.
                transaction.Commit();
            }
        }

        private static int GetSchemaVersion(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA user_version;";
                // Reads SQLite's user_version header field, which this code uses as its schema
                // version.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Table and column names are concatenated into the SQL, so only fixed names, as passed by
        /// Initialize, belong here.
        /// </summary>
        private static void EnsureColumn(
            SQLiteConnection connection,
            SQLiteTransaction transaction,
            string tableName,
            string columnName,
            string definition)
        {
            var exists = false;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "PRAGMA table_info(" + tableName + ");";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column 1 of the table_info rows is the column name. The comparison
                        // ignores case, as SQLite does for identifiers.
                        if (String.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                        {
                            exists = true;
                            break;
                        }
                    }
                }
            }

            if (exists) return;

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "ALTER TABLE " + tableName + " ADD COLUMN " + columnName + " " + definition + ";";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 打开一条带 busy_timeout 并启用外键约束的连接。
        /// </summary>
        public SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON;";
                command.ExecuteNonQuery();
            }

            return connection;
        }

        /// <summary>
        /// The format keeps milliseconds and sorts lexically in time order, for example "2024-03-05
        /// 14:07:09.120", whatever the current culture. The value is stored as given, without
        /// converting to UTC.
        /// </summary>
        public static string ToDbTime(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        public static DateTime? FromDbTime(object value)
        {
            // Null and DBNull both map to null, so nullable time columns read back as no value.
            if (value == null || value == DBNull.Value) return null;
            DateTime parsed;
            // Text that cannot be parsed comes back as null rather than throwing. Parsing uses the
            // invariant culture, as ToDbTime writes.
            return DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
        }

    }
}
