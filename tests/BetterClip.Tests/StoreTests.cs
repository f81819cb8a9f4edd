/*
 * Runs VersionedClipItemStore against a real SQLite file: migration, token-checked
 * insert/read/update/delete, atomic batches, reads across both tables, and triggers that block
 * writers outside the store. Each row carries a RowToken that must match for an update or delete
 * to succeed, and a successful write hands back the next token. Raw SQL through Sql sets up legacy
 * schemas and probes the guards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using BetterClip.Data;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BetterClip.Tests
{
    public sealed class StoreTests : IDisposable
    {
        private static readonly DateTime T0 = new DateTime(2026, 3, 4, 5, 6, 7, 890);
        /// <summary>
        /// xUnit creates a new instance for each fact, so every fact gets its own database file,
        /// which Dispose deletes.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "bc-" + Guid.NewGuid().ToString("N") + ".db");

        /// <summary>
        /// Initializes the SQLitePCL native provider once for the type, before any connection is
        /// opened.
        /// </summary>
        static StoreTests() => SQLitePCL.Batteries_V2.Init();

        /// <summary>
        /// Pooling=False lets each connection really close, so no pooled handle keeps the file open
        /// when Dispose deletes it.
        /// </summary>
        private DbConnection Open() => new SqliteConnection("Data Source=" + _path + ";Pooling=False");

        private VersionedClipItemStore Store(string table = "clip_item") => new VersionedClipItemStore(_path, Open, table);

        /// <summary>
        /// Every row has update time T0, a creation time one day earlier and object type "Text".
        /// The token is left null for new rows.
        /// </summary>
        private static VersionedClipItemRow Row(string id, string data, string token = null) =>
            new VersionedClipItemRow(id, data, T0, T0.AddDays(-1), "Text", token);

        private void Sql(string sql)
        {
            // Opens its own connection and runs the SQL without going through the store.
            using (var c = Open()) { c.Open(); using (var cmd = c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); } }
        }

        public void Dispose() { if (File.Exists(_path)) File.Delete(_path); }

        [Fact]
        public void B1_StoreInsertReadUpdateDelete()
        {
            var store = Store();
            // Migrate runs before any store call. The token returned by Insert is the one Read
            // reports.
            store.Migrate();
            var inserted = store.Insert(Row("a", "{\"v\":1}"));
            Assert.True(inserted.Succeeded);
            var read = store.Read("a");
            Assert.Equal((inserted.NextToken, "{\"v\":1}", T0, "Text"), (read.RowToken, read.Data, read.UpdateTime, read.ObjectType));

            var updated = store.Update(Row("a", "{\"v\":2}", read.RowToken), read);
            Assert.True(updated.Succeeded);
            Assert.NotEqual(read.RowToken, updated.NextToken);
            // After the update the old token is stale, so a second update or delete based on the
            // earlier read fails without throwing. A fresh Read supplies the current token.
            Assert.False(store.Update(Row("a", "{\"v\":3}", read.RowToken), read).Succeeded);
            Assert.False(store.Delete(read).Succeeded);
            Assert.True(store.Delete(store.Read("a")).Succeeded);
            Assert.Null(store.Read("a"));

            // Null data round-trips as null.
            Assert.True(store.Insert(Row("n", null)).Succeeded);
            Assert.Null(store.Read("n").Data);
        }

        [Fact]
        public void B1_MigrateOldTableAndInsertConflict()
        {
            // The legacy table has no token column. Migrate must add one and give each existing
            // row a distinct 32-character token.
            Sql("CREATE TABLE \"clip_item\" (\"Id\" NVARCHAR(255) NOT NULL PRIMARY KEY, \"UpdateTime\" DATETIME NOT NULL, \"Data\" TEXT NULL, \"ObjectType\" NVARCHAR(100) NULL, \"CreatedTime\" DATETIME NOT NULL)");
            Sql("INSERT INTO \"clip_item\" VALUES ('old1', '2020-01-01 00:00:00', 'x', NULL, '2020-01-01 00:00:00'), ('old2', '2020-01-01 00:00:00', 'y', NULL, '2020-01-01 00:00:00')");
            var store = Store();
            store.Migrate();
            var rows = store.ReadAll();
            Assert.Equal(new[] { "old1", "old2" }, new[] { rows[0].Id, rows[1].Id });
            Assert.Equal(32, rows[0].RowToken.Length);
            Assert.NotEqual(rows[0].RowToken, rows[1].RowToken);
            // Inserting an existing id fails and leaves the stored data untouched.
            Assert.False(store.Insert(Row("old1", "z")).Succeeded);
            Assert.Equal("x", store.Read("old1").Data);

            // Only the store's known table names are accepted, and any other is rejected when the
            // store is built. An update whose token belongs to a different row, or a delete with a
            // malformed token, throws ArgumentException rather than reporting a conflict.
            Assert.Throws<ArgumentOutOfRangeException>(() => Store("other"));
            Assert.Throws<ArgumentException>(() => store.Update(Row("old1", "q", rows[1].RowToken), rows[0]));
            Assert.Throws<ArgumentException>(() => store.Delete(Row("old1", "q", "not-a-token")));
        }

        [Fact]
        public void B1_BatchLastWinsRollbackAndSnapshot()
        {
            var store = Store();
            store.Migrate();
            // Within a batch, a later operation on the same id wins, and NextTokens maps each id
            // to its token after the commit.
            var result = store.CommitBatch(new[]
            {
                VersionedClipItemBatchOperation.Upsert(Row("a", "first")),
                VersionedClipItemBatchOperation.Upsert(Row("b", "b")),
                VersionedClipItemBatchOperation.Upsert(Row("a", "last")),
            });
            Assert.True(result.Succeeded);
            Assert.Equal("last", store.Read("a").Data);
            Assert.Equal(store.Read("b").RowToken, result.NextTokens["b"]);

            var a = store.Read("a");
            var b = store.Read("b");
            // The second operation conflicts, so the first is rolled back too.
            var conflict = store.CommitBatch(new[]
            {
                VersionedClipItemBatchOperation.Upsert(Row("a", "changed", a.RowToken), a),
                VersionedClipItemBatchOperation.Upsert(Row("b", "dup")),
            });
            Assert.False(conflict.Succeeded);
            Assert.Equal("b", conflict.ConflictId);
            Assert.Equal("last", store.Read("a").Data);

            // With only "a" in the snapshot, the commit reports "b" as the conflict, so the
            // snapshot has to list every row the table holds. Once "b" is added, the delete goes
            // through.
            var snapshot = new Dictionary<string, VersionedClipItemRow> { ["a"] = a };
            var mismatch = store.CommitBatch(new[] { VersionedClipItemBatchOperation.Delete(a) }, snapshot);
            Assert.Equal("b", mismatch.ConflictId);
            snapshot["b"] = b;
            Assert.True(store.CommitBatch(new[] { VersionedClipItemBatchOperation.Delete(a) }, snapshot).Succeeded);
            Assert.Null(store.Read("a"));
            // An expected row whose id differs from the upserted row throws instead of
            // conflicting.
            Assert.Throws<ArgumentException>(() => store.CommitBatch(new[] { VersionedClipItemBatchOperation.Upsert(Row("c", "c"), b) }));
        }

        [Fact]
        public void B1_ReadBothTables()
        {
            // Each table has to be migrated separately. ReadBothTables then returns the rows of
            // each table on its own side.
            Store().Migrate();
            var favor = Store("favor_item");
            favor.Migrate();
            favor.Insert(Row("f", "fav"));
            Store().Insert(Row("c", "clip"));
            var both = VersionedClipItemStore.ReadBothTables(Open);
            Assert.Equal("c", Assert.Single(both.ClipRows).Id);
            Assert.Equal("fav", Assert.Single(both.FavorRows).Data);
        }

        [Fact]
        public void B2_GuardRefusesRawWritersButNotTheStore()
        {
            Store().Migrate();
            Store().Insert(Row("a", "x"));
            VersionedClipItemStore.InstallLegacyWriterGuards(_path, Open);
            // The raw insert supplies six values, matching the migrated layout, so the failure
            // comes from the guard trigger and not from a column count mismatch.
            var raw = Assert.Throws<SqliteException>(() => Sql("INSERT INTO \"clip_item\" VALUES ('r', '2020-01-01', 'x', NULL, '2020-01-01', NULL)"));
            Assert.Contains("versioned item writer required", raw.Message);
            Assert.Throws<SqliteException>(() => Sql("INSERT INTO \"favor_item\" VALUES ('r', '2020-01-01', 'x', NULL, '2020-01-01', NULL)"));

            // Writes made through the store still pass after the guards are installed.
            var store = Store();
            Assert.True(store.Insert(Row("b", "y")).Succeeded);
            var b = store.Read("b");
            Assert.True(store.Update(Row("b", "z", b.RowToken), b).Succeeded);
            Assert.Equal(2, store.ReadAll().Count);
            // The instance-level guard also blocks a raw UPDATE.
            store.InstallLegacyWriterGuard();
            Assert.Throws<SqliteException>(() => Sql("UPDATE \"clip_item\" SET \"Data\" = 'q'"));

            // A permit left at 1 means a writer broke the protocol: the store refuses to write.
            Sql("DROP TRIGGER \"trg_clip_item_versioned_update_gate\"");
            Assert.Throws<InvalidDataException>(() => store.Insert(Row("c", "c")));
        }
    }
}
