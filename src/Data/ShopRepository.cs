/*
 * Stores shop records in a SQLite table named Shop and reads them back, using connections opened
 * from a shared SqliteDatabase. Upsert writes a batch of shops in one transaction. GetAll returns
 * every row sorted by name, then id. UpdateSyncStatus records the outcome of a sync for one shop.
 * Each method opens and disposes its own connection, so the methods can be called in any order,
 * and timestamps pass through SqliteDatabase.ToDbTime and FromDbTime.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using JALNENIA.Prohibited.Check.Models;

namespace JALNENIA.Prohibited.Check.Data
{
    public sealed class ShopRepository
    {
        private readonly SqliteDatabase _database;

        public ShopRepository(SqliteDatabase database)
        {
            _database = database;
        }

        public void Upsert(IEnumerable<ShopCredential> shops)
        {
            using (var connection = _database.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // A new Id is inserted with CreatedAt and UpdatedAt both set to @Now. For an
                // existing Id only the listed columns change, so CreatedAt and the LastSync
                // columns keep their stored values.
                command.CommandText = @"
INSERT INTO Shop(Id, ShopName, ClientId, Enabled, ShopStatus, CreatedAt, UpdatedAt)
VALUES(@Id, @ShopName, @ClientId, @Enabled, @ShopStatus, @Now, @Now)
ON CONFLICT(Id) DO UPDATE SET
    ShopName=excluded.ShopName,
    ClientId=excluded.ClientId,
    Enabled=excluded.Enabled,
    ShopStatus=excluded.ShopStatus,
    UpdatedAt=excluded.UpdatedAt;";
                // The parameters are created once and only their values change for each shop, so
                // one command serves the whole batch.
                var idParameter = command.Parameters.Add("@Id", DbType.Int64);
                var nameParameter = command.Parameters.Add("@ShopName", DbType.String);
                var clientIdParameter = command.Parameters.Add("@ClientId", DbType.String);
                var enabledParameter = command.Parameters.Add("@Enabled", DbType.Int32);
                var statusParameter = command.Parameters.Add("@ShopStatus", DbType.Int32);
                var nowParameter = command.Parameters.Add("@Now", DbType.String);

                // A null sequence is treated as empty, and the transaction is still committed with
                // no rows written.
                foreach (var shop in shops ?? new ShopCredential[0])
                {
                    idParameter.Value = shop.ShopId;
                    nameParameter.Value = shop.ShopName ?? string.Empty;
                    // A null ClientId is stored as SQL NULL, while a null ShopName above becomes
                    // an empty string instead.
                    clientIdParameter.Value = (object)shop.ClientId ?? DBNull.Value;
                    enabledParameter.Value = shop.Enabled ? 1 : 0;
                    statusParameter.Value = shop.ShopStatus;
                    // The time is read once per row, so shops in the same batch can get slightly
                    // different UpdatedAt values.
                    nowParameter.Value = SqliteDatabase.ToDbTime(DateTime.Now);
                    command.ExecuteNonQuery();
                }

                // If any row's ExecuteNonQuery throws, Commit is never reached and none of the
                // batch is committed.
                transaction.Commit();
            }
        }

        public List<ShopCredential> GetAll()
        {
            var result = new List<ShopCredential>();
            using (var connection = _database.OpenConnection())
            using (var command = new SQLiteCommand(
                "SELECT Id, ShopName, ClientId, Enabled, ShopStatus, LastSyncAt, LastSyncStatus, LastError FROM Shop ORDER BY ShopName, Id;",
                connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Enabled reads as true only when the stored value is exactly 1. ShopStatus
                    // goes through Convert.ToByte, which throws for a stored value outside 0 to
                    // 255.
                    result.Add(new ShopCredential
                    {
                        ShopId = reader.GetInt64(0),
                        ShopName = reader.GetString(1),
                        ClientId = reader.IsDBNull(2) ? null : reader.GetString(2),
                        Enabled = reader.GetInt32(3) == 1,
                        ShopStatus = Convert.ToByte(reader.GetInt32(4)),
                        LastSyncAt = SqliteDatabase.FromDbTime(reader.GetValue(5)),
                        LastSyncStatus = reader.IsDBNull(6) ? null : reader.GetString(6),
                        LastError = reader.IsDBNull(7) ? null : reader.GetString(7)
                    });
                }
            }

            return result;
        }

        public void UpdateSyncStatus(long shopId, string status, string error = null, DateTime? completedAt = null)
        {
            using (var connection = _database.OpenConnection())
            using (var command = connection.CreateCommand())
            {
                // When completedAt is null the CASE keeps the old LastSyncAt. Status and error are
                // always overwritten, so passing no error clears any earlier LastError.
                command.CommandText = @"
UPDATE Shop SET
    LastSyncStatus=@Status,
    LastError=@Error,
    LastSyncAt=CASE WHEN @CompletedAt IS NULL THEN LastSyncAt ELSE @CompletedAt END,
    UpdatedAt=@Now
WHERE Id=@Id;";
                command.Parameters.AddWithValue("@Status", (object)status ?? DBNull.Value);
                command.Parameters.AddWithValue("@Error", (object)error ?? DBNull.Value);
                command.Parameters.AddWithValue("@CompletedAt", completedAt.HasValue ? (object)SqliteDatabase.ToDbTime(completedAt.Value) : DBNull.Value);
                command.Parameters.AddWithValue("@Now", SqliteDatabase.ToDbTime(DateTime.Now));
                command.Parameters.AddWithValue("@Id", shopId);
                // If no row has this Id, nothing is updated and no error is raised.
                command.ExecuteNonQuery();
            }
        }
    }
}
