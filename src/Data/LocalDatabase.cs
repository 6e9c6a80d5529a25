/*
 * Opens one SQLite file for each signed-in tenant and user, and creates or upgrades its schema
 * before handing out the connection. GetConnectionAsync hashes the session's tenant and user into
 * a key. It reuses the cached connection while that key is unchanged; otherwise it closes the
 * connection and opens the file for the new key. Before opening, LocalDatabaseUpgradeSafety copies
 * the existing file aside once per key and app build. After table creation and
 * LocalDatabaseSchemaMigrations succeed, Commit records that; any failure restores the copy and
 * rethrows. A single semaphore guards the whole sequence.
 */
using SQLite;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Data;

public sealed class LocalDatabase
{
    private readonly AuthSession _authSession;

    /// <summary>
    /// Cached connection, valid only for the key in _currentDatabaseKey; null before the first open
    /// and after a failed open.
    /// </summary>
    private SQLiteAsyncConnection? _database;
    /// <summary>
    /// Key of the file _database points at; it is compared ordinally, so any change in tenant or
    /// user forces a reopen.
    /// </summary>
    private string? _currentDatabaseKey;
    /// <summary>
    /// One-slot gate that serializes the check, close and open steps in GetConnectionAsync, so two
    /// callers never open or close the connection at once.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public LocalDatabase(AuthSession authSession)
    {
        _authSession = authSession;
    }

    /// <summary>
    /// Throws InvalidOperationException when there is no session or its UserId is blank, before the
    /// lock is taken. Every caller for the same key gets the same connection object, and it is
    /// closed once a call arrives for a different key.
    /// </summary>
    public async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        var session = _authSession.Current ?? throw new InvalidOperationException("Authenticated session is required.");

        if (string.IsNullOrWhiteSpace(session.UserId))
            throw new InvalidOperationException("UserId is missing.");

        // Worked example: tenant 7 and user "abc" hash the text "7:abc", and the same pair always
        // maps to the same file.
        var databaseKey = BuildDatabaseKey(session.TenantId, session.UserId);

        await _lock.WaitAsync();
        try
        {
            if (_database is not null &&
                string.Equals(_currentDatabaseKey, databaseKey, StringComparison.Ordinal))
            {
                return _database;
            }

            // A user switch closes the previous connection first, so this class holds at most one
            // per-user file open.
            if (_database is not null)
            {
                await _database.CloseAsync();
                _database = null;
            }

            var path = BuildDatabasePath(databaseKey);
            // Runs before the connection exists, so the backup is a copy of the file exactly as
            // the previous app build left it.
            var upgradePreparation = await LocalDatabaseUpgradeSafety.PrepareAsync(path, databaseKey);

            try
            {
                // The third argument, true, stores DateTime values as ticks, which matches the
                // INTEGER date columns that the migrations add.
                _database = new SQLiteAsyncConnection(
                    path,
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache,
                    true);

                await InitializeAsync(_database);
                // Commit runs only after every table and migration step has succeeded. Reaching it
                // earlier would mark a failed upgrade as done, and the next open would skip the
                // backup.
                LocalDatabaseUpgradeSafety.Commit(upgradePreparation);
            }
            catch
            {
                // Close errors are swallowed so the rethrow below still reports the open or
                // migration failure.
                if (_database is not null)
                {
                    try
                    {
                        await _database.CloseAsync();
                    }
                    catch
                    {
                        // Preserve the original database error for the caller.
                    }
                }

                // The restore comes after the close so the file is not held open while the backup
                // is copied over it. _currentDatabaseKey keeps its old value, but the null
                // _database makes the next call reopen.
                _database = null;
                await LocalDatabaseUpgradeSafety.RestoreAsync(upgradePreparation);
                throw;
            }

            _currentDatabaseKey = databaseKey;

            return _database;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static async Task InitializeAsync(SQLiteAsyncConnection database)
    {
        await database.CreateTableAsync<SyncQueueItem>();
        await database.CreateTableAsync<SyncCursor>();

        await database.CreateTableAsync<LocalCategory>();
        await database.CreateTableAsync<LocalBrand>();
        await database.CreateTableAsync<LocalUnit>();
        await database.CreateTableAsync<LocalProduct>();
        await database.CreateTableAsync<LocalDefaultSetting>();
        await database.CreateTableAsync<LocalStore>();
        await database.CreateTableAsync<LocalWarehouse>();
        await database.CreateTableAsync<LocalStockBalance>();
        await database.CreateTableAsync<LocalStockTransfer>();
        await database.CreateTableAsync<LocalStockTransferDetail>();
        await database.CreateTableAsync<LocalStockTransferEffect>();
        await database.CreateTableAsync<LocalSupplier>();
        await database.CreateTableAsync<LocalSupplierBalance>();
        await database.CreateTableAsync<LocalPaymentMethod>();
        await database.CreateTableAsync<LocalBankAccount>();
        await database.CreateTableAsync<LocalPurchaseOrder>();
        await database.CreateTableAsync<LocalPurchaseOrderDetail>();
        await database.CreateTableAsync<LocalPurchaseStockEffect>();
        await database.CreateTableAsync<LocalPurchaseSupplierEffect>();
        await database.CreateTableAsync<LocalCustomer>();
        await database.CreateTableAsync<LocalCustomerBalance>();
        await database.CreateTableAsync<LocalCategorySaleRule>();
        await database.CreateTableAsync<LocalSale>();
        await database.CreateTableAsync<LocalSaleDetail>();
        await database.CreateTableAsync<LocalSaleStockEffect>();
        await database.CreateTableAsync<LocalSaleCustomerEffect>();
        await LocalDatabaseSchemaMigrations.ApplyAsync(database);
        // Runs after the migrations on every open and turns any NULL IsDeletedLocally in Products
        // into 0; rows already holding a value are untouched.
        await database.ExecuteAsync("""
            UPDATE Products
            SET IsDeletedLocally = 0
            WHERE IsDeletedLocally IS NULL
            """);
    }

    /// <summary>
    /// SHA-256 gives a fixed 64-character lowercase hex name whatever the user id contains, so the
    /// id itself never appears in the file path.
    /// </summary>
    private static string BuildDatabaseKey(int tenantId, string userId)
    {
        var raw = $"{tenantId}:{userId}";
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists; the database file itself is
    /// created by the Create open flag.
    /// </summary>
    private static string BuildDatabasePath(string databaseKey)
    {
        var root = Path.Combine(
            FileSystem.AppDataDirectory,
            "Mirelin",
            "LocalData");

        Directory.CreateDirectory(root);

        return Path.Combine(root, $"mirelin_{databaseKey}.db3");
    }
}

public static class LocalDatabaseSchemaMigrations
{
    public const int CurrentSchemaVersion = 4;
    /// <summary>
    /// Highest stored user_version this code still accepts; anything above it is refused before any
    /// step runs.
    /// </summary>
    private const int LastPreReleaseSchemaVersion = 11;

    /// <summary>
    /// Every version step runs on each call whatever the stored version is, which works because
    /// each step only creates missing tables or adds missing columns. Worked example: a stored 2
    /// still runs steps 1 to 4 and is then stamped 4; a stored 4 runs them too but skips the write.
    /// </summary>
    public static async Task ApplyAsync(SQLiteAsyncConnection database)
    {
        // A brand-new file reads 0 here.
        var currentVersion = await database.ExecuteScalarAsync<int>("PRAGMA user_version");

        if (currentVersion > LastPreReleaseSchemaVersion)
            throw new InvalidOperationException(
                $"Local database schema {currentVersion} is newer than this Mirelin build supports. Please update Mirelin.");

        await ApplyVersion1Async(database);
        await ApplyVersion2Async(database);
        await ApplyVersion3Async(database);
        await ApplyVersion4Async(database);

        if (currentVersion != CurrentSchemaVersion)
            await database.ExecuteAsync($"PRAGMA user_version = {CurrentSchemaVersion}");
    }

    private static async Task ApplyVersion1Async(SQLiteAsyncConnection database)
    {
        await database.CreateTableAsync<LocalSaleReturn>();
        await database.CreateTableAsync<LocalSaleReturnDetail>();
        await database.CreateTableAsync<LocalSaleReturnStockEffect>();
        await database.CreateTableAsync<LocalSaleReturnCustomerEffect>();
        await database.CreateTableAsync<LocalQuotation>();
        await database.CreateTableAsync<LocalQuotationDetail>();
        await database.CreateTableAsync<LocalDeliveryNote>();
        await database.CreateTableAsync<LocalDeliveryNoteDetail>();
        // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given, which is
        // why every NOT NULL column here carries DEFAULT. Existing rows take that default.
        await AddColumnIfMissingAsync(database, "Categories", "BonusPercent", "REAL NULL");
        await AddColumnIfMissingAsync(database, "Categories", "ProfitPercent", "REAL NULL");
        await AddColumnIfMissingAsync(database, "Categories", "FixedMargin", "REAL NULL");
        await AddColumnIfMissingAsync(database, "Categories", "PriceLocked", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Categories", "AddedDateTime", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Categories", "UpdatedDateTime", "INTEGER NULL");
        await AddColumnIfMissingAsync(database, "Categories", "AddedById", "TEXT NULL");
        await AddColumnIfMissingAsync(database, "Categories", "AddedByName", "TEXT NULL");
        await AddColumnIfMissingAsync(database, "Categories", "IsDeletedLocally", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Brands", "AddedDateTime", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Brands", "UpdatedDateTime", "INTEGER NULL");
        await AddColumnIfMissingAsync(database, "Brands", "AddedById", "TEXT NULL");
        await AddColumnIfMissingAsync(database, "Brands", "AddedByName", "TEXT NULL");
        await AddColumnIfMissingAsync(database, "Brands", "IsDeletedLocally", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Units", "AddedDateTime", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Units", "UpdatedDateTime", "INTEGER NULL");
        await AddColumnIfMissingAsync(database, "Units", "AddedById", "TEXT NULL");
        await AddColumnIfMissingAsync(database, "Units", "AddedByName", "TEXT NULL");
        await AddColumnIfMissingAsync(database, "Units", "IsDeletedLocally", "INTEGER NOT NULL DEFAULT 0");
        await database.CreateTableAsync<LocalPurchaseReturn>();
        await database.CreateTableAsync<LocalPurchaseReturnDetail>();
        await database.CreateTableAsync<LocalPurchaseReturnStockEffect>();
        await database.CreateTableAsync<LocalPurchaseReturnSupplierEffect>();
        await database.CreateTableAsync<LocalExpenseCategory>();
        await database.CreateTableAsync<LocalExpense>();
        await AddColumnIfMissingAsync(database, "Customers", "IsDeletedLocally", "INTEGER NOT NULL DEFAULT 0");
        await AddColumnIfMissingAsync(database, "Suppliers", "BankName", "TEXT NOT NULL DEFAULT ''");
        await AddColumnIfMissingAsync(database, "Suppliers", "AccountNo", "TEXT NOT NULL DEFAULT ''");
        await AddColumnIfMissingAsync(database, "Suppliers", "AccountName", "TEXT NOT NULL DEFAULT ''");
        await AddColumnIfMissingAsync(database, "Suppliers", "IsDeletedLocally", "INTEGER NOT NULL DEFAULT 0");
    }

    private static async Task ApplyVersion2Async(SQLiteAsyncConnection database)
    {
        await database.CreateTableAsync<LocalCustomerAccount>();
        await database.CreateTableAsync<LocalSupplierAccount>();
    }

    private static async Task ApplyVersion3Async(SQLiteAsyncConnection database)
        => await database.CreateTableAsync<SyncSnapshotSeenId>();

    private static async Task ApplyVersion4Async(SQLiteAsyncConnection database)
    {
        // Existing returns get an empty JSON array rather than NULL.
        await AddColumnIfMissingAsync(database, "SaleReturns", "PaymentSplitsJson", "TEXT NOT NULL DEFAULT '[]'");
        await AddColumnIfMissingAsync(database, "PurchaseReturns", "PaymentSplitsJson", "TEXT NOT NULL DEFAULT '[]'");
    }

    /// <summary>
    /// Table and column names are checked, then bracket-quoted into the SQL text;
    /// sqliteColumnDefinition is appended as given.
    /// </summary>
    public static async Task AddColumnIfMissingAsync(
        SQLiteAsyncConnection database,
        string tableName,
        string columnName,
        string sqliteColumnDefinition)
    {
        if (!IsSafeIdentifier(tableName) || !IsSafeIdentifier(columnName))
            throw new InvalidOperationException("Unsafe SQLite migration identifier.");

        var columns = await database.QueryAsync<PragmaTableInfo>($"PRAGMA table_info([{tableName}])");

        // Case-insensitive because SQLite treats identifiers that way. Finding the column makes
        // the call a no-op, so repeating it is harmless.
        if (columns.Any(x => string.Equals(x.Name, columnName, StringComparison.OrdinalIgnoreCase)))
            return;

        await database.ExecuteAsync(
            $"ALTER TABLE [{tableName}] " +
            $"ADD COLUMN [{columnName}] " +
            sqliteColumnDefinition);
    }

    private sealed class PragmaTableInfo
    {
        [Column("name")]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Accepts only letters, digits and underscores, so "SaleReturns" passes while "Sale Returns"
    /// or a name containing ] is rejected. char.IsLetterOrDigit also admits non-ASCII letters.
    /// </summary>
    private static bool IsSafeIdentifier(string value) =>
        !string.IsNullOrWhiteSpace(value) && value.All(x => char.IsLetterOrDigit(x) || x == '_');
}

/// <summary>
/// Keeps a file copy of each per-user database, taken before its first open under a new app version
/// and build, so a failed upgrade can be rolled back.
/// </summary>
public static class LocalDatabaseUpgradeSafety
{
    /// <summary>
    /// Number of backup folders kept per database key when Commit trims; older ones are deleted.
    /// </summary>
    private const int MaxBackupsPerDatabase = 3;
    /// <summary>
    /// NeedsCommit false means this key and app build already completed an open; BackupDirectory is
    /// null when no copy was made.
    /// </summary>
    public sealed record Preparation(string PreferenceKey, string DatabasePath, string? BackupDirectory, bool NeedsCommit);

    /// <summary>
    /// Completes synchronously and has three outcomes. If the preference is already set, it returns
    /// no backup and nothing to commit. If the file doesn't exist yet, there is nothing to copy,
    /// but it still needs a commit so the flag gets set. Otherwise it copies the file and its
    /// sidecars into a new timestamped folder.
    /// </summary>
    public static Task<Preparation> PrepareAsync(string databasePath, string databaseKey)
    {
        // A blank version or build falls back to "0" so the preference key and folder name stay
        // well-formed.
        var version = string.IsNullOrWhiteSpace(Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString)
            ? "0"
            : Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
        var build = string.IsNullOrWhiteSpace(Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString)
            ? "0"
            : Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString;
        // Includes the build as well as the version, so a new build with the same version string
        // still gets a fresh backup.
        var preferenceKey = $"mirelin.db.prepared.{databaseKey}.{version}.{build}";

        if (Preferences.Default.Get(preferenceKey, false))
            return Task.FromResult(new Preparation(preferenceKey, databasePath, null, false));

        if (!File.Exists(databasePath))
            return Task.FromResult(new Preparation(preferenceKey, databasePath, null, true));

        var root = Path.Combine(FileSystem.AppDataDirectory, "Mirelin", "Backups", databaseKey);
        Directory.CreateDirectory(root);
        var directory = Path.Combine(root, $"{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Sanitize(version)}_{Sanitize(build)}");
        Directory.CreateDirectory(directory);

        CopyIfExists(databasePath, Path.Combine(directory, Path.GetFileName(databasePath)));
        // The -wal and -shm files can hold pages not yet checkpointed into the main file, so they
        // are copied along with it.
        CopyIfExists(databasePath + "-wal", Path.Combine(directory, Path.GetFileName(databasePath) + "-wal"));
        CopyIfExists(databasePath + "-shm", Path.Combine(directory, Path.GetFileName(databasePath) + "-shm"));

        return Task.FromResult(new Preparation(preferenceKey, databasePath, directory, true));
    }

    /// <summary>
    /// Marks the key and build as prepared and, when a backup was made, trims the sibling backup
    /// folders.
    /// </summary>
    public static void Commit(Preparation preparation)
    {
        if (!preparation.NeedsCommit)
            return;

        Preferences.Default.Set(preparation.PreferenceKey, true);

        if (string.IsNullOrWhiteSpace(preparation.BackupDirectory))
            return;

        var parent = Directory.GetParent(preparation.BackupDirectory)?.FullName;

        if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent))
            return;

        try
        {
            // Sorted newest first by creation time; everything past the first three is removed.
            // With five folders, the two created earliest are deleted.
            foreach (var old in Directory.GetDirectories(parent)
                         .OrderByDescending(Directory.GetCreationTimeUtc)
                         .Skip(MaxBackupsPerDatabase)
                         .ToList())
            {
                Directory.Delete(old, true);
            }
        }
        catch
        {
            // Retention cleanup must never affect the already committed database.
        }
    }

    /// <summary>
    /// Does nothing when there is no backup folder or no main file inside it, as happens for a
    /// database that had no file before the open.
    /// </summary>
    public static Task RestoreAsync(Preparation preparation)
    {
        if (string.IsNullOrWhiteSpace(preparation.BackupDirectory) || !Directory.Exists(preparation.BackupDirectory))
            return Task.CompletedTask;

        var fileName = Path.GetFileName(preparation.DatabasePath);
        var backup = Path.Combine(preparation.BackupDirectory, fileName);
        if (!File.Exists(backup))
            return Task.CompletedTask;

        try
        {
            // Deleting the live sidecars first ensures no -wal or -shm from the failed attempt
            // stays beside the restored file.
            DeleteIfExists(preparation.DatabasePath);
            DeleteIfExists(preparation.DatabasePath + "-wal");
            DeleteIfExists(preparation.DatabasePath + "-shm");
            File.Copy(backup, preparation.DatabasePath, true);
            CopyIfExists(Path.Combine(preparation.BackupDirectory, fileName + "-wal"), preparation.DatabasePath + "-wal");
            CopyIfExists(Path.Combine(preparation.BackupDirectory, fileName + "-shm"), preparation.DatabasePath + "-shm");
        }
        finally
        {
            // Clearing the flag in finally, even if a copy throws, makes the next open prepare
            // again.
            Preferences.Default.Remove(preparation.PreferenceKey);
        }

        return Task.CompletedTask;
    }

    private static void CopyIfExists(string source, string destination)
    {
        if (!File.Exists(source))
            return;

        File.Copy(source, destination, true);
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_', since the version and
    /// build strings become part of a folder name.
    /// </summary>
    private static string Sanitize(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(x => invalid.Contains(x) ? '_' : x).ToArray());
    }
}
