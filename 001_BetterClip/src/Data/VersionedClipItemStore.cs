/*
 * Keeps versioned rows in one of two fixed SQLite item tables, using a 32-digit hex row token that
 * changes on every write so stale writers are caught. Migration runs under a named cross-process
 * mutex and a serializable transaction. It creates or extends the table, gives each row a token
 * and adds a unique index on it. Writers may optionally be guarded: a gate table holds a 0/1
 * permit per table, and triggers abort any insert, update or delete while the permit is not 1.
 * Each public write checks the caller's expected row against the stored one, opens the permit
 * inside its own transaction, writes a new token and closes the permit again before commit. Reads
 * throw if a row has no valid token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BetterClip.Data
{
    /// <summary>
    /// Each instance is bound to one database path and one of the two allowed tables. Every call
    /// opens its own connection from the factory and disposes it before returning, so an instance
    /// holds no connection between calls.
    /// </summary>
    public sealed class VersionedClipItemStore
    {
        /// <summary>
        /// Single gate table shared by both item tables, with one permit row per table name.
        /// </summary>
        private const string GuardTableName = "__clip_versioned_write_gate";
        /// <summary>
        /// Full path, used only to build the migration mutex name. The connection factory decides
        /// which database is actually opened.
        /// </summary>
        private readonly string _databasePath;
        private readonly Func<DbConnection> _connectionFactory;
        private readonly string _tableName;
        /// <summary>
        /// Table name wrapped in double quotes for use in SQL text; the whitelist in the
        /// constructor is what keeps this concatenation limited to the two known names.
        /// </summary>
        private readonly string _quotedTableName;

        public VersionedClipItemStore(string databasePath, Func<DbConnection> connectionFactory)
            : this(databasePath, connectionFactory, "clip_item")
        {
        }

        /// <summary>
        /// The table name goes straight into SQL strings, trigger names, index names and the mutex
        /// name, so any name outside the two fixed tables is rejected before anything is stored.
        /// </summary>
        public VersionedClipItemStore(string databasePath, Func<DbConnection> connectionFactory, string tableName)
        {
            if (tableName != "clip_item" && tableName != "favor_item")
                throw new ArgumentOutOfRangeException(nameof(tableName), "Only the fixed item tables are supported.");

            // Normalised so that relative and absolute forms of the same file map to the same
            // migration mutex.
            _databasePath = Path.GetFullPath(databasePath);
            _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
            _tableName = tableName;
            _quotedTableName = "\"" + tableName + "\"";
        }

        public void Migrate() => Migrate(false);

        private void Migrate(bool installLegacyWriterGuard)
        {
            // The mutex serialises migration across processes on the same path and table, and the
            // serializable transaction makes the schema change, the token backfill and the final
            // check commit together or not at all.
            WithMigrationLock(() =>
            {
                using (var connection = OpenConnection())
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    MigrateTable(connection, transaction, installLegacyWriterGuard);
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Runs the callback while holding the named mutex for this path and table, waiting at most
        /// 30 seconds. The mutex is released only if it was actually acquired.
        /// </summary>
        private void WithMigrationLock(Action migrate)
        {
            using (var mutex = new Mutex(false, MigrationMutexName(_databasePath, _tableName)))
            {
                var owned = false;
                try
                {
                    try
                    {
                        // WaitOne returns false on timeout, which becomes a TimeoutException below
                        // without ever running the callback.
                        owned = mutex.WaitOne(TimeSpan.FromSeconds(30));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still passes ownership to this thread. The migration
                        // that follows is transactional, so a holder that died mid-way leaves no
                        // partial commit behind.
                        owned = true;
                    }
                    if (!owned) throw new TimeoutException("Timed out waiting for the " + _tableName + " migration owner.");
                    migrate();
                }
                finally
                {
                    if (owned) mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Callers must hold the migration lock and supply an open transaction; this method never
        /// commits. Order matters: the column must exist before the backfill, the backfill must
        /// finish before the unique index is built, and the final scan runs last.
        /// </summary>
        private void MigrateTable(DbConnection connection, DbTransaction transaction, bool installLegacyWriterGuard)
        {
            Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS " + _quotedTableName + " (\"Id\" NVARCHAR(255) NOT NULL PRIMARY KEY, \"UpdateTime\" DATETIME NOT NULL, \"Data\" TEXT NULL, \"ObjectType\" NVARCHAR(100) NULL, \"CreatedTime\" DATETIME NOT NULL, \"RowToken\" TEXT NULL)");
            // Covers tables created before the token column existed. The CREATE above already
            // includes RowToken, so a newly created table skips the ALTER.
            if (!HasRowTokenColumn(connection, transaction))
                Execute(connection, transaction, "ALTER TABLE " + _quotedTableName + " ADD COLUMN \"RowToken\" TEXT NULL");
            if (installLegacyWriterGuard)
            {
                InstallLegacyWriterGuard(connection, transaction);
                // The triggers were just installed, so the token backfill below would abort
                // without the permit. The end of this method closes it again before the
                // transaction commits.
                SetGuardPermit(connection, transaction, 1);
            }

            // IDs are collected first and updated afterwards, so the reader is closed before any
            // UPDATE runs on the same connection.
            var missingTokenIds = new List<string>();
            using (var command = CreateCommand(connection, transaction, "SELECT \"Id\", \"RowToken\" FROM " + _quotedTableName))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Null, wrong length and non-hex tokens are all replaced. For example, a
                    // 31-character token is treated the same as a missing one.
                    if (reader.IsDBNull(1) || !IsValidToken(reader.GetString(1))) missingTokenIds.Add(reader.GetString(0));
                }
            }
            foreach (var id in missingTokenIds)
            {
                using (var command = CreateCommand(connection, transaction, "UPDATE " + _quotedTableName + " SET \"RowToken\" = @token WHERE \"Id\" = @id"))
                {
                    Add(command, "@id", id);
                    Add(command, "@token", NewToken());
                    // Exactly one row must change. Any other count aborts migration, and the
                    // disposed transaction is not committed.
                    if (command.ExecuteNonQuery() != 1) throw new DBConcurrencyException("The " + _tableName + " row " + id + " changed during migration.");
                }
            }

            // If two rows already share the same valid token, index creation fails and the whole
            // migration is undone.
            Execute(connection, transaction, "CREATE UNIQUE INDEX IF NOT EXISTS \"idx_" + _tableName + "_row_token\" ON " + _quotedTableName + "(\"RowToken\")");
            using (var command = CreateCommand(connection, transaction, "SELECT \"RowToken\" FROM " + _quotedTableName))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Final check after the backfill. Any row still lacking a valid token fails
                    // the migration instead of committing a table that reads would later reject.
                    if (reader.IsDBNull(0) || !IsValidToken(reader.GetString(0))) throw new InvalidDataException(_tableName + " still contains rows without valid row tokens.");
                }
            }
            // Reset inside the same transaction, so the committed permit is 0 and the triggers
            // block outside writers again.
            if (installLegacyWriterGuard) SetGuardPermit(connection, transaction, 0);
        }

        /// <summary>
        /// Migrates and guards both tables in one transaction, so either both tables get triggers
        /// or neither does. Locks are taken in a fixed order, clip then favor, and both are held
        /// for the whole transaction.
        /// </summary>
        public static void InstallLegacyWriterGuards(string databasePath, Func<DbConnection> connectionFactory)
        {
            var clip = new VersionedClipItemStore(databasePath, connectionFactory);
            var favor = new VersionedClipItemStore(databasePath, connectionFactory, "favor_item");
            // The connection comes from the clip instance, but both instances were built from the
            // same factory, so both tables are changed on that one connection and transaction.
            clip.WithMigrationLock(() => favor.WithMigrationLock(() =>
            {
                using (var connection = clip.OpenConnection())
                using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
                {
                    clip.MigrateTable(connection, transaction, true);
                    favor.MigrateTable(connection, transaction, true);
                    transaction.Commit();
                }
            }));
        }

        /// <summary>
        /// Same as Migrate, but also installs the gate row and triggers for this table only.
        /// </summary>
        public void InstallLegacyWriterGuard() => Migrate(true);

        /// <summary>
        /// Must run inside a migration transaction. It can be called again safely: the gate table
        /// and row are only created if absent, the permit is reset to 0, and each trigger is
        /// dropped and recreated.
        /// </summary>
        private void InstallLegacyWriterGuard(DbConnection connection, DbTransaction transaction)
        {
            // The CHECK keeps the permit at exactly 0 or 1. AuthorizeGuardedWrite relies on this
            // when it treats any value other than 0 as broken.
            Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS \"" + GuardTableName + "\" (\"TableName\" TEXT NOT NULL PRIMARY KEY, \"Permit\" INTEGER NOT NULL DEFAULT 0 CHECK (\"Permit\" IN (0, 1)))");
            using (var command = CreateCommand(connection, transaction, "INSERT OR IGNORE INTO \"" + GuardTableName + "\" (\"TableName\", \"Permit\") VALUES (@table, 0)"))
            {
                Add(command, "@table", _tableName);
                command.ExecuteNonQuery();
            }
            // Forces an existing row back to 0, because INSERT OR IGNORE leaves an old permit
            // value untouched.
            SetGuardPermit(connection, transaction, 0);
            // Three triggers per table. CountGuardTriggers expects exactly these three names.
            foreach (var operation in new[] { "INSERT", "UPDATE", "DELETE" })
            {
                var triggerName = GuardTriggerName(operation);
                Execute(connection, transaction, "DROP TRIGGER IF EXISTS \"" + triggerName + "\"");
                // COALESCE makes a missing gate row count as permit 0, so deleting the gate row
                // does not open the table. Only a permit of exactly 1 lets a write through.
                Execute(connection, transaction, "CREATE TRIGGER \"" + triggerName + "\" BEFORE " + operation + " ON " + _quotedTableName + " WHEN COALESCE((SELECT \"Permit\" FROM \"" + GuardTableName + "\" WHERE \"TableName\" = '" + _tableName + "'), 0) <> 1 BEGIN SELECT RAISE(ABORT, 'versioned item writer required'); END");
            }
        }

        /// <summary>
        /// Returns null when no row has the ID. A stored row with a missing or malformed token
        /// throws instead of being returned.
        /// </summary>
        public VersionedClipItemRow Read(string id)
        {
            using (var connection = OpenConnection())
            using (var command = CreateCommand(connection, null, "SELECT \"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\" FROM " + _quotedTableName + " WHERE \"Id\" = @id"))
            {
                Add(command, "@id", id);
                using (var reader = command.ExecuteReader())
                {
                    // Id is the primary key, so at most one row can match.
                    return reader.Read() ? ReadRow(reader) : null;
                }
            }
        }

        /// <summary>
        /// Rows come back sorted by Id. One row with a bad token makes the whole call throw.
        /// </summary>
        public IReadOnlyList<VersionedClipItemRow> ReadAll()
        {
            using (var connection = OpenConnection())
            using (var command = CreateCommand(connection, null, "SELECT \"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\" FROM " + _quotedTableName + " ORDER BY \"Id\""))
            using (var reader = command.ExecuteReader())
            {
                var rows = new List<VersionedClipItemRow>();
                while (reader.Read()) rows.Add(ReadRow(reader));
                return rows;
            }
        }

        /// <summary>
        /// Reads both fixed tables with one statement on one connection, so the two lists come from
        /// the same read rather than two separate queries. Neither table is migrated first, so both
        /// must already exist.
        /// </summary>
        public static VersionedItemTablesSnapshot ReadBothTables(Func<DbConnection> connectionFactory)
        {
            if (connectionFactory == null) throw new ArgumentNullException(nameof(connectionFactory));
            using (var connection = connectionFactory())
            {
                connection.Open();
                // The literal tag in column 0 shifts every other column right by one, which is why
                // rows are read at offset 1 below.
                using (var command = CreateCommand(connection, null, "SELECT 'clip_item' AS \"TableTag\", \"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\" FROM \"clip_item\" UNION ALL SELECT 'favor_item', \"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\" FROM \"favor_item\" ORDER BY \"TableTag\", \"Id\""))
                using (var reader = command.ExecuteReader())
                {
                    var clipRows = new List<VersionedClipItemRow>();
                    var favorRows = new List<VersionedClipItemRow>();
                    while (reader.Read())
                    {
                        var tag = reader.GetString(0);
                        // Only the two literal tags can appear, so the throw branch is a guard and
                        // is never reached with this SQL.
                        var target = tag == "clip_item" ? clipRows : tag == "favor_item" ? favorRows : throw new InvalidDataException("Unexpected item table tag " + tag + ".");
                        target.Add(ReadRow(reader, tag, 1));
                    }
                    return new VersionedItemTablesSnapshot(clipRows, favorRows);
                }
            }
        }

        private VersionedClipItemRow ReadRow(DbDataReader reader) => ReadRow(reader, _tableName, 0);

        /// <summary>
        /// Columns are read by position starting at offset: Id, Data, UpdateTime, CreatedTime,
        /// ObjectType, RowToken. With offset 1 the token is at index 6. Data and ObjectType may be
        /// null; Id, both times and the token may not.
        /// </summary>
        private static VersionedClipItemRow ReadRow(DbDataReader reader, string tableName, int offset)
        {
            var id = reader.GetString(offset);
            var token = reader.IsDBNull(offset + 5) ? null : reader.GetString(offset + 5);
            // The same token rule used by migration, so a row written outside this class without a
            // valid token cannot be read through it.
            if (!IsValidToken(token)) throw new InvalidDataException(tableName + " row " + id + " has no valid row token.");
            return new VersionedClipItemRow(id, reader.IsDBNull(offset + 1) ? null : reader.GetString(offset + 1), reader.GetDateTime(offset + 2), reader.GetDateTime(offset + 3), reader.IsDBNull(offset + 4) ? null : reader.GetString(offset + 4), token);
        }

        /// <summary>
        /// Any RowToken on the given row is ignored. A fresh token is generated and returned in the
        /// result, and callers need it for their next update or delete.
        /// </summary>
        public ClipItemCommitResult Insert(VersionedClipItemRow row)
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                // Must come before the write. When the guard is installed it opens the permit in
                // this transaction, and without that the INSERT trigger would abort.
                var guardedWriter = AuthorizeGuardedWrite(connection, transaction);
                var result = Insert(connection, transaction, row);
                // An existing row with the same Id is reported as a conflict rather than an
                // exception. The rollback also undoes the permit change.
                if (!result.Succeeded)
                {
                    transaction.Rollback();
                    return result;
                }
                // Closing the permit before commit means the committed state always has permit 0.
                if (guardedWriter) SetGuardPermit(connection, transaction, 0);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// ON CONFLICT DO NOTHING turns a duplicate Id into zero affected rows. That is mapped to
        /// Conflict so the caller sees the clash as an outcome and not an error.
        /// </summary>
        private ClipItemCommitResult Insert(DbConnection connection, DbTransaction transaction, VersionedClipItemRow row)
        {
            using (var command = CreateCommand(connection, transaction, "INSERT INTO " + _quotedTableName + " (\"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\") VALUES (@id, @data, @updated, @created, @objectType, @nextToken) ON CONFLICT(\"Id\") DO NOTHING"))
            {
                var nextToken = NewToken();
                AddRow(command, row);
                Add(command, "@nextToken", nextToken);
                return command.ExecuteNonQuery() == 1 ? ClipItemCommitResult.Committed(nextToken) : ClipItemCommitResult.Conflict;
            }
        }

        /// <summary>
        /// Optimistic update: expected must be the row as the caller last read it, and row.RowToken
        /// must equal that row's token. On success the result carries the new token. If the stored
        /// row differs in any compared field, nothing changes and Conflict is returned.
        /// </summary>
        public ClipItemCommitResult Update(VersionedClipItemRow row, VersionedClipItemRow expected)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            // Checked before any connection is opened, so bad arguments fail quickly.
            ValidateExpectedRow(row.Id, row.RowToken, expected);
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                var guardedWriter = AuthorizeGuardedWrite(connection, transaction);
                var result = Update(connection, transaction, row, expected);
                if (result.Succeeded)
                {
                    if (guardedWriter) SetGuardPermit(connection, transaction, 0);
                    transaction.Commit();
                }
                else transaction.Rollback();
                return result;
            }
        }

        /// <summary>
        /// Two checks are used. The full-row comparison catches any field that differs from what
        /// was read, and the token condition in the WHERE clause makes the write itself
        /// conditional.
        /// </summary>
        private ClipItemCommitResult Update(DbConnection connection, DbTransaction transaction, VersionedClipItemRow row, VersionedClipItemRow expected)
        {
            // A missing row also counts as a conflict, because MatchesExpectedRow returns false
            // when nothing is read.
            if (!MatchesExpectedRow(connection, transaction, expected)) return ClipItemCommitResult.Conflict;
            using (var command = CreateCommand(connection, transaction, "UPDATE " + _quotedTableName + " SET \"Data\" = @data, \"UpdateTime\" = @updated, \"CreatedTime\" = @created, \"ObjectType\" = @objectType, \"RowToken\" = @nextToken WHERE \"Id\" = @id AND \"RowToken\" = @expectedToken"))
            {
                var nextToken = NewToken();
                AddRow(command, row);
                Add(command, "@expectedToken", expected.RowToken);
                Add(command, "@nextToken", nextToken);
                // Zero affected rows means the token no longer matched, for example because
                // another writer changed it between the check and the update.
                return command.ExecuteNonQuery() == 1 ? ClipItemCommitResult.Committed(nextToken) : ClipItemCommitResult.Conflict;
            }
        }

        /// <summary>
        /// Deletes only when the stored row still matches expected field by field. Passing
        /// expected.RowToken as the token makes the validator check the token's format and that
        /// Data is not null.
        /// </summary>
        public ClipItemCommitResult Delete(VersionedClipItemRow expected)
        {
            if (expected == null) throw new ArgumentNullException(nameof(expected));
            ValidateExpectedRow(expected.Id, expected.RowToken, expected);
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                var guardedWriter = AuthorizeGuardedWrite(connection, transaction);
                var result = Delete(connection, transaction, expected);
                if (result.Succeeded)
                {
                    if (guardedWriter) SetGuardPermit(connection, transaction, 0);
                    transaction.Commit();
                }
                else transaction.Rollback();
                return result;
            }
        }

        private ClipItemCommitResult Delete(DbConnection connection, DbTransaction transaction, VersionedClipItemRow expected)
        {
            if (!MatchesExpectedRow(connection, transaction, expected)) return ClipItemCommitResult.Conflict;
            using (var command = CreateCommand(connection, transaction, "DELETE FROM " + _quotedTableName + " WHERE \"Id\" = @id AND \"RowToken\" = @expectedToken"))
            {
                Add(command, "@id", expected.Id);
                Add(command, "@expectedToken", expected.RowToken);
                // A delete leaves no row behind, so the committed result carries a null token.
                return command.ExecuteNonQuery() == 1 ? ClipItemCommitResult.Committed(null) : ClipItemCommitResult.Conflict;
            }
        }

        /// <summary>
        /// Applies many operations in one serializable transaction: all commit or none do. If a
        /// snapshot is given, the whole table must match it exactly before anything is written. On
        /// success the result maps each applied Id to its new token, or to null for deletes.
        /// </summary>
        public VersionedClipItemBatchCommitResult CommitBatch(IReadOnlyList<VersionedClipItemBatchOperation> operations, IReadOnlyDictionary<string, VersionedClipItemRow> expectedSnapshotRows = null)
        {
            if (operations == null) throw new ArgumentNullException(nameof(operations));
            // Each snapshot entry must carry a complete row whose Id and token match its key. An
            // empty dictionary is allowed and means the table must currently be empty.
            if (expectedSnapshotRows != null)
            {
                foreach (var expected in expectedSnapshotRows)
                {
                    if (string.IsNullOrWhiteSpace(expected.Key)) throw new ArgumentException("A snapshot row must have a nonempty ID.", nameof(expectedSnapshotRows));
                    ValidateExpectedRow(expected.Key, expected.Value?.RowToken, expected.Value);
                }
            }
            var effectiveIds = new HashSet<string>(StringComparer.Ordinal);
            var effectiveOperations = new List<VersionedClipItemBatchOperation>();
            // Every operation is validated, including ones later superseded by a later operation
            // on the same Id.
            for (var i = 0; i < operations.Count; i++)
            {
                var operation = operations[i] ?? throw new ArgumentException("A batch operation cannot be null.", nameof(operations));
                if (string.IsNullOrWhiteSpace(operation.Id)) throw new ArgumentException("A batch operation must have a nonempty ID.", nameof(operations));
                // A delete, or an upsert whose row carries a token, is treated as an update and
                // needs a matching expected row. An upsert without a token is an insert and may
                // not carry one.
                if (operation.IsDelete || operation.Row?.RowToken != null) ValidateExpectedRow(operation.Id, operation.Row?.RowToken ?? operation.ExpectedRow?.RowToken, operation.ExpectedRow);
                else if (operation.ExpectedRow != null) throw new ArgumentException("A batch insert cannot carry an expected row.", nameof(operations));
            }
            // Walking backwards keeps only the last operation per Id. For [A1, B, A2] the walk
            // yields A2, then B, and A1 is skipped.
            for (var i = operations.Count - 1; i >= 0; i--)
            {
                var operation = operations[i];
                if (effectiveIds.Add(operation.Id)) effectiveOperations.Add(operation);
            }
            // Restores forward order for the kept operations, so [A2, B] becomes [B, A2], ordered
            // by each Id's last occurrence.
            effectiveOperations.Reverse();
            // Nothing to write and nothing to check, so no connection is opened and an empty
            // success is returned.
            if (effectiveOperations.Count == 0 && expectedSnapshotRows == null) return VersionedClipItemBatchCommitResult.Committed(new Dictionary<string, string>());
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction(IsolationLevel.Serializable))
            {
                var guardedWriter = AuthorizeGuardedWrite(connection, transaction);
                if (expectedSnapshotRows != null)
                {
                    // Checked before any write, so a stale snapshot aborts the batch before any
                    // row is changed.
                    var conflict = FindSnapshotConflict(connection, transaction, expectedSnapshotRows);
                    if (conflict != null)
                    {
                        transaction.Rollback();
                        return VersionedClipItemBatchCommitResult.Conflict(conflict);
                    }
                }
                var nextTokens = new Dictionary<string, string>(effectiveOperations.Count, StringComparer.Ordinal);
                foreach (var operation in effectiveOperations)
                {
                    // The same single-row helpers as the public methods run here, sharing this
                    // transaction. The first failing operation rolls back every earlier one as
                    // well.
                    var result = operation.IsDelete
                        ? Delete(connection, transaction, operation.ExpectedRow)
                        : operation.ExpectedRow == null
                            ? Insert(connection, transaction, operation.Row)
                            : Update(connection, transaction, operation.Row, operation.ExpectedRow);
                    if (!result.Succeeded)
                    {
                        transaction.Rollback();
                        return VersionedClipItemBatchCommitResult.Conflict(operation.Id);
                    }
                    // Ids are unique after the dedup above, so Add cannot throw for a duplicate
                    // key.
                    nextTokens.Add(operation.Id, result.NextToken);
                }
                // The permit is closed only on the commit path. Both rollback paths undo it
                // automatically.
                if (guardedWriter) SetGuardPermit(connection, transaction, 0);
                transaction.Commit();
                return VersionedClipItemBatchCommitResult.Committed(nextTokens);
            }
        }

        /// <summary>
        /// Returns the first Id that breaks an exact match between the table and expectedRows, or
        /// null if they match. A stored row that is absent from the snapshot or differs from it is
        /// returned during the scan; after that, any expected Id not found in the table is
        /// returned.
        /// </summary>
        private string FindSnapshotConflict(DbConnection connection, DbTransaction transaction, IReadOnlyDictionary<string, VersionedClipItemRow> expectedRows)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            using (var command = CreateCommand(connection, transaction, "SELECT \"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\" FROM " + _quotedTableName))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var id = reader.GetString(0);
                    // Returning while the reader is still open is fine, because the using blocks
                    // dispose it.
                    if (!expectedRows.TryGetValue(id, out var expected) || !MatchesExpectedRow(reader, expected)) return id;
                    seen.Add(id);
                }
            }
            // Which missing Id is reported depends on the dictionary's key order.
            return expectedRows.Keys.FirstOrDefault(id => !seen.Contains(id));
        }

        /// <summary>
        /// Expects the six-column layout used by ReadRow at offset 0. A stored null Data, time or
        /// token never matches, even if the expected value is also null. ObjectType is the only
        /// field where null matches null.
        /// </summary>
        private static bool MatchesExpectedRow(DbDataReader reader, VersionedClipItemRow expected)
        {
            return !reader.IsDBNull(1) && !reader.IsDBNull(2) && !reader.IsDBNull(3) && !reader.IsDBNull(5) &&
                   string.Equals(reader.GetString(1), expected.Data, StringComparison.Ordinal) &&
                   reader.GetDateTime(2) == expected.UpdateTime && reader.GetDateTime(3) == expected.CreatedTime &&
                   string.Equals(reader.IsDBNull(4) ? null : reader.GetString(4), expected.ObjectType, StringComparison.Ordinal) &&
                   string.Equals(reader.GetString(5), expected.RowToken, StringComparison.Ordinal);
        }

        private bool MatchesExpectedRow(DbConnection connection, DbTransaction transaction, VersionedClipItemRow expected)
        {
            using (var command = CreateCommand(connection, transaction, "SELECT \"Id\", \"Data\", \"UpdateTime\", \"CreatedTime\", \"ObjectType\", \"RowToken\" FROM " + _quotedTableName + " WHERE \"Id\" = @id"))
            {
                Add(command, "@id", expected.Id);
                using (var reader = command.ExecuteReader()) return reader.Read() && MatchesExpectedRow(reader, expected);
            }
        }

        /// <summary>
        /// The caller owns the returned open connection. If Open fails, the connection is disposed
        /// here before the exception is rethrown.
        /// </summary>
        private DbConnection OpenConnection()
        {
            var connection = _connectionFactory();
            try
            {
                connection.Open();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns false when this table has no guard, and true once it has set the permit to 1
        /// inside the transaction. The caller must then set it back to 0 before committing.
        /// </summary>
        private bool AuthorizeGuardedWrite(DbConnection connection, DbTransaction transaction)
        {
            // Without the gate table no guard exists for either item table, so writes go ahead
            // without a permit.
            using (var command = CreateCommand(connection, transaction, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '" + GuardTableName + "'"))
            {
                if (Convert.ToInt32(command.ExecuteScalar()) == 0) return false;
            }
            int? permit = null;
            using (var command = CreateCommand(connection, transaction, "SELECT \"Permit\" FROM \"" + GuardTableName + "\" WHERE \"TableName\" = @table"))
            {
                Add(command, "@table", _tableName);
                var value = command.ExecuteScalar();
                if (value != null && value != DBNull.Value) permit = Convert.ToInt32(value);
            }
            var triggerCount = CountGuardTriggers(connection, transaction);
            // The gate table can exist because the other table was guarded. No row and no triggers
            // means this table is unguarded.
            if (permit == null && triggerCount == 0) return false;
            // Any partial state throws rather than writing. For example, permit null with 3
            // triggers, permit 0 with 2 triggers, or a committed permit of 1 are all rejected.
            if (permit != 0 || triggerCount != 3) throw new InvalidDataException("The " + _tableName + " legacy-writer guard is incomplete or left authorized.");
            // Visible only inside this transaction until commit, and the write methods reset it
            // before committing.
            SetGuardPermit(connection, transaction, 1);
            return true;
        }

        private int CountGuardTriggers(DbConnection connection, DbTransaction transaction)
        {
            using (var command = CreateCommand(connection, transaction, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'trigger' AND name IN ('" + GuardTriggerName("INSERT") + "', '" + GuardTriggerName("UPDATE") + "', '" + GuardTriggerName("DELETE") + "')"))
                return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// For example, clip_item with INSERT gives trg_clip_item_versioned_insert_gate.
        /// </summary>
        private string GuardTriggerName(string operation) => "trg_" + _tableName + "_versioned_" + operation.ToLowerInvariant() + "_gate";

        /// <summary>
        /// Requires the gate row for this table to exist already.
        /// </summary>
        private void SetGuardPermit(DbConnection connection, DbTransaction transaction, int permit)
        {
            using (var command = CreateCommand(connection, transaction, "UPDATE \"" + GuardTableName + "\" SET \"Permit\" = @permit WHERE \"TableName\" = @table"))
            {
                Add(command, "@permit", permit);
                Add(command, "@table", _tableName);
                // Exactly one row must change. A missing gate row throws, since the triggers would
                // block every write while it is absent.
                if (command.ExecuteNonQuery() != 1) throw new InvalidDataException("The " + _tableName + " legacy-writer guard row is missing.");
            }
        }

        private bool HasRowTokenColumn(DbConnection connection, DbTransaction transaction)
        {
            using (var command = CreateCommand(connection, transaction, "PRAGMA table_info(" + _quotedTableName + ")"))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Stops at the first matching column.
                    if (string.Equals(reader.GetString(1), "RowToken", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an undisposed command bound to the given transaction, or to none when null is
        /// passed; the caller must dispose it.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection connection, DbTransaction transaction, string sql)
        {
            var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            return command;
        }

        private static void Execute(DbConnection connection, DbTransaction transaction, string sql)
        {
            using (var command = CreateCommand(connection, transaction, sql)) command.ExecuteNonQuery();
        }

        /// <summary>
        /// Parameters are created by the provider, so the names given must match the placeholders
        /// used in the SQL text.
        /// </summary>
        private static void Add(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A C# null is stored as SQL NULL, for example a null Data or ObjectType.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private static void AddRow(DbCommand command, VersionedClipItemRow row)
        {
            Add(command, "@id", row.Id);
            Add(command, "@data", row.Data);
            Add(command, "@updated", row.UpdateTime);
            Add(command, "@created", row.CreatedTime);
            Add(command, "@objectType", row.ObjectType);
        }

        /// <summary>
        /// Requires a non-null expected row with the same Id and token as the operation and a
        /// non-null Data. Its token must also be well formed. A row with null Data can therefore
        /// never serve as an expected row.
        /// </summary>
        private static void ValidateExpectedRow(string id, string token, VersionedClipItemRow expected)
        {
            // All three string comparisons are ordinal, so IDs and tokens that differ only in case
            // do not match.
            if (expected == null || !string.Equals(expected.Id, id, StringComparison.Ordinal) || !string.Equals(expected.RowToken, token, StringComparison.Ordinal) || expected.Data == null)
                throw new ArgumentException("A complete previously observed row is required.", nameof(expected));
            ValidateToken(expected.RowToken);
        }

        private static void ValidateToken(string token)
        {
            if (!IsValidToken(token)) throw new ArgumentException("A previously observed row token is required.", nameof(token));
        }

        /// <summary>
        /// Exactly 32 characters, each a hex digit in either case. For example, a 32-character
        /// token containing a g fails.
        /// </summary>
        private static bool IsValidToken(string token) => token != null && token.Length == 32 && token.All(Uri.IsHexDigit);
        /// <summary>
        /// The N format is 32 hex digits with no hyphens, which always passes IsValidToken.
        /// </summary>
        private static string NewToken() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Builds a session-local mutex name from a SHA-256 of the uppercased path, so the name has
        /// a fixed length. Clip and favor tables use different prefixes and identities, so their
        /// migrations lock separately.
        /// </summary>
        private static string MigrationMutexName(string path, string tableName)
        {
            using (var sha256 = SHA256.Create())
            {
                // Uppercasing makes paths that differ only in letter case share one lock; the
                // trailing separator is trimmed for the same reason.
                var normalized = path.TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
                // The clip table hashes the bare path and the favor table hashes the path plus a
                // separator and its name.
                var lockIdentity = tableName == "clip_item" ? normalized : normalized + "|" + tableName;
                var prefix = tableName == "clip_item" ? @"Local\BetterClip.ClipItemMigration." : @"Local\BetterClip.FavorItemMigration.";
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(lockIdentity));
                // BitConverter writes hyphen-separated uppercase pairs; removing the hyphens
                // leaves 64 hex characters.
                return prefix + BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }
    }

    /// <summary>
    /// Holds the two row lists produced by ReadBothTables. It can only be built inside this
    /// assembly.
    /// </summary>
    public sealed class VersionedItemTablesSnapshot
    {
        internal VersionedItemTablesSnapshot(List<VersionedClipItemRow> clipRows, List<VersionedClipItemRow> favorRows)
        {
            // AsReadOnly wraps the lists instead of copying them, and the wrappers stop callers
            // from changing them.
            ClipRows = clipRows.AsReadOnly();
            FavorRows = favorRows.AsReadOnly();
        }

        public IReadOnlyList<VersionedClipItemRow> ClipRows { get; }
        public IReadOnlyList<VersionedClipItemRow> FavorRows { get; }
    }

    /// <summary>
    /// Immutable row as stored. It is used both as data to write and as the row a caller expects to
    /// find.
    /// </summary>
    public sealed class VersionedClipItemRow
    {
        public VersionedClipItemRow(string id, string data, DateTime updateTime, DateTime createdTime, string objectType, string rowToken)
        {
            Id = id;
            Data = data;
            UpdateTime = updateTime;
            CreatedTime = createdTime;
            ObjectType = objectType;
            RowToken = rowToken;
        }

        public string Id { get; }
        public string Data { get; }
        public DateTime UpdateTime { get; }
        public DateTime CreatedTime { get; }
        public string ObjectType { get; }
        public string RowToken { get; }
    }

    /// <summary>
    /// Succeeded false always comes with a null token. On success the token is null only for
    /// deletes.
    /// </summary>
    public readonly struct ClipItemCommitResult
    {
        private ClipItemCommitResult(bool succeeded, string nextToken)
        {
            Succeeded = succeeded;
            NextToken = nextToken;
        }

        public bool Succeeded { get; }
        public string NextToken { get; }
        /// <summary>
        /// Builds a new value on each access; every instance has the same contents.
        /// </summary>
        public static ClipItemCommitResult Conflict => new ClipItemCommitResult(false, null);
        public static ClipItemCommitResult Committed(string nextToken) => new ClipItemCommitResult(true, nextToken);
    }

    /// <summary>
    /// One batch step. It has no public constructor, so it can only be built through the Upsert and
    /// Delete factories below.
    /// </summary>
    public sealed class VersionedClipItemBatchOperation
    {
        private VersionedClipItemBatchOperation(string id, VersionedClipItemRow row, VersionedClipItemRow expectedRow)
        {
            Id = id;
            Row = row;
            ExpectedRow = expectedRow;
        }

        public string Id { get; }
        public VersionedClipItemRow Row { get; }
        public VersionedClipItemRow ExpectedRow { get; }
        /// <summary>
        /// Deletes are told apart by a null Row, which only the Delete factory produces.
        /// </summary>
        public bool IsDelete => Row == null;
        /// <summary>
        /// The Id is taken from the row. Whether this becomes an insert or an update depends on the
        /// row's token and expected, as checked in CommitBatch.
        /// </summary>
        public static VersionedClipItemBatchOperation Upsert(VersionedClipItemRow row, VersionedClipItemRow expected = null)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            return new VersionedClipItemBatchOperation(row.Id, row, expected);
        }

        /// <summary>
        /// A delete always needs the previously read row, whose token and fields are compared
        /// before removal.
        /// </summary>
        public static VersionedClipItemBatchOperation Delete(VersionedClipItemRow expected)
        {
            var id = expected?.Id ?? throw new ArgumentNullException(nameof(expected));
            return new VersionedClipItemBatchOperation(id, null, expected);
        }
    }
}
