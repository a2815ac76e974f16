/*
 * Keeps per-owner browsing history and favorite snapshots of timeline items in a
 * password-protected SQLite file under the user's local application data folder, and reports how
 * much disk that folder uses. The constructor first gets the database password from a key file
 * protected for the current Windows user, and only then builds the connection string. Each
 * database method waits on one shared semaphore, opens a fresh connection that creates any missing
 * tables, runs its statement and releases the gate, so database calls on one instance never
 * overlap. Both tables share one column layout and one pair of bind and read helpers.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public sealed class BrowsingCenterCacheService : IBrowsingCenterCacheService
{
    /// <summary>
    /// Root folder for both the database and its key file; GetCacheSummaryAsync sizes everything
    /// beneath it.
    /// </summary>
    private readonly string _storeDirectory;
    private readonly string _connectionString;
    /// <summary>
    /// Allows one database operation at a time across all methods of this instance;
    /// GetCacheSummaryAsync does not wait on it because it only reads file sizes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BrowsingCenterCacheService()
    {
        // Registers the native SQLite provider bundle, which has to happen before the first
        // SqliteConnection is opened.
        SQLitePCL.Batteries_V2.Init();

        _storeDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RennoFen",
            "WinUI");
        // CreateDirectory does nothing when the folder already exists, so constructing the service
        // again is fine.
        Directory.CreateDirectory(_storeDirectory);

        var databasePath = Path.Combine(_storeDirectory, "rennofen_browsing_center.db");
        // Runs before any connection exists because, when it has to make a new password, it also
        // removes the database file that the old password locked.
        var password = LoadOrCreateDatabaseKey(_storeDirectory);
        // The Password keyword makes Microsoft.Data.Sqlite apply the key each time a connection
        // opens, so every later OpenAsync depends on this exact value matching the one written to
        // the key file.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Password = password
        }.ToString();
    }

    /// <summary>
    /// Returns up to limit history rows for one owner, most recently viewed first, mapped back to
    /// TimelineItem objects.
    /// </summary>
    public async Task<IReadOnlyList<TimelineItem>> LoadHistoryAsync(
        string ownerId,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // A blank owner id returns an empty list without waiting on the gate or opening the
        // database.
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return Array.Empty<TimelineItem>();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT *
                FROM browsing_history
                WHERE owner_id = @owner_id
                ORDER BY viewed_at DESC
                LIMIT @limit
                """;
            command.Parameters.AddWithValue("@owner_id", ownerId);
            // In SQLite a negative LIMIT means no limit, so the clamp keeps the result to at least
            // one row: limit 0 or -5 both become 1, while limit 20 stays 20.
            command.Parameters.AddWithValue("@limit", Math.Max(1, limit));

            var items = new List<TimelineItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // SELECT * works here because ReadTimelineItem finds columns by name, so column
                // order does not matter and viewed_at is simply ignored.
                items.Add(ReadTimelineItem(reader));
            }

            return items;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upserts one history row keyed by owner, item id and kind, so viewing the same item again
    /// overwrites every stored field and moves viewed_at to now instead of adding a second row.
    /// </summary>
    public async Task SaveHistoryItemAsync(
        string ownerId,
        TimelineItem item,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO browsing_history
                    (owner_id, item_id, kind, content_number, title, content, author_id, author_name,
                     author_avatar_url, cover_url, video_url, image_urls, tags, view_count, like_count,
                     comment_count, is_liked, is_favorite, created_at, viewed_at)
                VALUES
                    (@owner_id, @item_id, @kind, @content_number, @title, @content, @author_id, @author_name,
                     @author_avatar_url, @cover_url, @video_url, @image_urls, @tags, @view_count, @like_count,
                     @comment_count, @is_liked, @is_favorite, @created_at, @viewed_at)
                ON CONFLICT(owner_id, item_id, kind) DO UPDATE SET
                    content_number = excluded.content_number,
                    title = excluded.title,
                    content = excluded.content,
                    author_id = excluded.author_id,
                    author_name = excluded.author_name,
                    author_avatar_url = excluded.author_avatar_url,
                    cover_url = excluded.cover_url,
                    video_url = excluded.video_url,
                    image_urls = excluded.image_urls,
                    tags = excluded.tags,
                    view_count = excluded.view_count,
                    like_count = excluded.like_count,
                    comment_count = excluded.comment_count,
                    is_liked = excluded.is_liked,
                    is_favorite = excluded.is_favorite,
                    created_at = excluded.created_at,
                    viewed_at = excluded.viewed_at
                """;
            AddTimelineParameters(command, ownerId, item);
            // viewed_at is bound separately because AddTimelineParameters only binds the columns
            // both tables share; the statement cannot run without this parameter.
            command.Parameters.AddWithValue("@viewed_at", DateTimeOffset.Now.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Same query shape as LoadHistoryAsync, against favorite_snapshots and ordered by
    /// favorited_at, with the same blank-owner and limit rules.
    /// </summary>
    public async Task<IReadOnlyList<TimelineItem>> LoadFavoriteSnapshotsAsync(
        string ownerId,
        int limit,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return Array.Empty<TimelineItem>();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT *
                FROM favorite_snapshots
                WHERE owner_id = @owner_id
                ORDER BY favorited_at DESC
                LIMIT @limit
                """;
            command.Parameters.AddWithValue("@owner_id", ownerId);
            command.Parameters.AddWithValue("@limit", Math.Max(1, limit));

            var items = new List<TimelineItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                items.Add(ReadTimelineItem(reader));
            }

            return items;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores a batch of favorites in one transaction; it only inserts or updates rows and never
    /// removes a snapshot for an item that is no longer a favorite.
    /// </summary>
    public async Task SaveFavoriteSnapshotsAsync(
        string ownerId,
        IEnumerable<TimelineItem> items,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        // Non-favorites are dropped and duplicates by (Id, Kind) collapse to their first
        // occurrence, so [A favorite, B not favorite, A again favorite] becomes [A]; the source
        // sequence is enumerated once here, before the gate is taken.
        var snapshots = items
            .Where(item => item.IsFavorite)
            .GroupBy(item => (item.Id, item.Kind))
            .Select(group => group.First())
            .ToList();
        // An empty batch returns without waiting on the gate or opening the database.
        if (snapshots.Count == 0)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // If any upsert throws, the transaction is disposed without CommitAsync and the whole
            // batch rolls back, leaving earlier rows of the batch unsaved too.
            await using var transaction = connection.BeginTransaction();
            foreach (var item in snapshots)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO favorite_snapshots
                        (owner_id, item_id, kind, content_number, title, content, author_id, author_name,
                         author_avatar_url, cover_url, video_url, image_urls, tags, view_count, like_count,
                         comment_count, is_liked, is_favorite, created_at, favorited_at)
                    VALUES
                        (@owner_id, @item_id, @kind, @content_number, @title, @content, @author_id, @author_name,
                         @author_avatar_url, @cover_url, @video_url, @image_urls, @tags, @view_count, @like_count,
                         @comment_count, @is_liked, @is_favorite, @created_at, @favorited_at)
                    ON CONFLICT(owner_id, item_id, kind) DO UPDATE SET
                        content_number = excluded.content_number,
                        title = excluded.title,
                        content = excluded.content,
                        author_id = excluded.author_id,
                        author_name = excluded.author_name,
                        author_avatar_url = excluded.author_avatar_url,
                        cover_url = excluded.cover_url,
                        video_url = excluded.video_url,
                        image_urls = excluded.image_urls,
                        tags = excluded.tags,
                        view_count = excluded.view_count,
                        like_count = excluded.like_count,
                        comment_count = excluded.comment_count,
                        is_liked = excluded.is_liked,
                        is_favorite = excluded.is_favorite,
                        created_at = excluded.created_at,
                        favorited_at = excluded.favorited_at
                    """;
                AddTimelineParameters(command, ownerId, item);
                // Each row reads the clock on its own, so later items in the batch get equal or
                // later favorited_at values than earlier ones.
                command.Parameters.AddWithValue("@favorited_at", DateTimeOffset.Now.ToString("O"));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Walks every file under the store folder on a thread-pool thread and sums their sizes, so the
    /// key file is counted alongside the database.
    /// </summary>
    public Task<BrowsingCenterCacheSummary> GetCacheSummaryAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            long totalBytes = 0;
            var fileCount = 0;
            // A folder removed after construction yields a zero summary rather than an exception.
            if (!Directory.Exists(_storeDirectory))
            {
                return new BrowsingCenterCacheSummary(0, 0, _storeDirectory);
            }

            foreach (var filePath in Directory.EnumerateFiles(_storeDirectory, "*", SearchOption.AllDirectories))
            {
                // Checked per file so a cancel stops a long walk; the token given to Task.Run only
                // prevents a start that has not yet begun.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var file = new FileInfo(filePath);
                    totalBytes += file.Length;
                    fileCount++;
                }
                catch
                {
                    // Keep cache stats resilient when files are moved by another process.
                }
            }

            return new BrowsingCenterCacheSummary(totalBytes, fileCount, _storeDirectory);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns an opened connection with the schema in place; the caller owns it and must dispose
    /// it, as each caller does with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Schema creation runs on every open, so a freshly deleted or new database file works
            // without a separate setup step.
            await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Disposed here because the caller never receives the connection when schema creation
            // fails; the original exception is then rethrown unchanged.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return connection;
    }

    /// <summary>
    /// Creates both tables and their indexes if absent; IF NOT EXISTS makes repeat runs do nothing,
    /// which also means column changes made here never alter tables already on disk.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The composite primary keys are the conflict targets named in both upserts' ON CONFLICT
        // clauses, and each (owner_id, time DESC) index matches a load query's filter and sort.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS browsing_history (
                owner_id TEXT NOT NULL,
                item_id TEXT NOT NULL,
                kind INTEGER NOT NULL,
                content_number TEXT NOT NULL,
                title TEXT NOT NULL,
                content TEXT NOT NULL,
                author_id TEXT NOT NULL,
                author_name TEXT NOT NULL,
                author_avatar_url TEXT,
                cover_url TEXT,
                video_url TEXT,
                image_urls TEXT NOT NULL,
                tags TEXT NOT NULL,
                view_count INTEGER NOT NULL,
                like_count INTEGER NOT NULL,
                comment_count INTEGER NOT NULL,
                is_liked INTEGER NOT NULL,
                is_favorite INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                viewed_at TEXT NOT NULL,
                PRIMARY KEY(owner_id, item_id, kind)
            );

            CREATE INDEX IF NOT EXISTS ix_browsing_history_owner_viewed
                ON browsing_history(owner_id, viewed_at DESC);

            CREATE TABLE IF NOT EXISTS favorite_snapshots (
                owner_id TEXT NOT NULL,
                item_id TEXT NOT NULL,
                kind INTEGER NOT NULL,
                content_number TEXT NOT NULL,
                title TEXT NOT NULL,
                content TEXT NOT NULL,
                author_id TEXT NOT NULL,
                author_name TEXT NOT NULL,
                author_avatar_url TEXT,
                cover_url TEXT,
                video_url TEXT,
                image_urls TEXT NOT NULL,
                tags TEXT NOT NULL,
                view_count INTEGER NOT NULL,
                like_count INTEGER NOT NULL,
                comment_count INTEGER NOT NULL,
                is_liked INTEGER NOT NULL,
                is_favorite INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                favorited_at TEXT NOT NULL,
                PRIMARY KEY(owner_id, item_id, kind)
            );

            CREATE INDEX IF NOT EXISTS ix_favorite_snapshots_owner_favorited
                ON favorite_snapshots(owner_id, favorited_at DESC);
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds the 19 columns both tables share; each caller still adds its own timestamp parameter
    /// before executing.
    /// </summary>
    private static void AddTimelineParameters(SqliteCommand command, string ownerId, TimelineItem item)
    {
        command.Parameters.AddWithValue("@owner_id", ownerId);
        command.Parameters.AddWithValue("@item_id", item.Id);
        // Kind is stored as its integer value and cast back to TimelineKind in ReadTimelineItem.
        command.Parameters.AddWithValue("@kind", (int)item.Kind);
        command.Parameters.AddWithValue("@content_number", item.ContentNumber);
        command.Parameters.AddWithValue("@title", item.Title);
        command.Parameters.AddWithValue("@content", item.Content);
        command.Parameters.AddWithValue("@author_id", item.AuthorId);
        command.Parameters.AddWithValue("@author_name", item.AuthorName);
        // DbValue turns a null or blank URL into SQL NULL, and ReadNullableString turns that back
        // into null on load, so a URL of "  " comes back as null.
        command.Parameters.AddWithValue("@author_avatar_url", DbValue(item.AuthorAvatarUrl));
        command.Parameters.AddWithValue("@cover_url", DbValue(item.CoverUrl));
        command.Parameters.AddWithValue("@video_url", DbValue(item.VideoUrl));
        // Lists are stored as JSON array text such as ["a","b"] and parsed back by ReadStringList.
        command.Parameters.AddWithValue("@image_urls", JsonSerializer.Serialize(item.ImageUrls));
        command.Parameters.AddWithValue("@tags", JsonSerializer.Serialize(item.Tags));
        command.Parameters.AddWithValue("@view_count", item.ViewCount);
        command.Parameters.AddWithValue("@like_count", item.LikeCount);
        command.Parameters.AddWithValue("@comment_count", item.CommentCount);
        // Booleans go in as 1 or 0; ReadBool treats any nonzero value as true.
        command.Parameters.AddWithValue("@is_liked", item.IsLiked ? 1 : 0);
        command.Parameters.AddWithValue("@is_favorite", item.IsFavorite ? 1 : 0);
        // The round-trip "O" format keeps full precision and any offset; ReadDateTime parses it
        // back.
        command.Parameters.AddWithValue("@created_at", item.CreatedAt.ToString("O"));
    }

    /// <summary>
    /// The constructor arguments are positional, so their order, with content_number before kind,
    /// must follow TimelineItem's constructor and not the table's column order.
    /// </summary>
    private static TimelineItem ReadTimelineItem(SqliteDataReader reader)
    {
        return new TimelineItem(
            ReadString(reader, "item_id"),
            ReadString(reader, "content_number"),
            (TimelineKind)ReadInt(reader, "kind"),
            ReadString(reader, "title"),
            ReadString(reader, "content"),
            ReadString(reader, "author_id"),
            ReadString(reader, "author_name"),
            ReadNullableString(reader, "author_avatar_url"),
            ReadNullableString(reader, "cover_url"),
            ReadNullableString(reader, "video_url"),
            ReadStringList(reader, "image_urls"),
            ReadStringList(reader, "tags"),
            ReadInt(reader, "view_count"),
            ReadInt(reader, "like_count"),
            ReadInt(reader, "comment_count"),
            ReadBool(reader, "is_liked"),
            ReadBool(reader, "is_favorite"),
            ReadDateTime(reader, "created_at"));
    }

    private static object DbValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }

    private static string ReadString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // A NULL column reads as an empty string rather than null.
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    private static string? ReadNullableString(SqliteDataReader reader, string column)
    {
        var value = ReadString(reader, column);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static int ReadInt(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // A NULL column reads as 0, which ReadBool then reports as false.
        return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
    }

    private static bool ReadBool(SqliteDataReader reader, string column)
    {
        return ReadInt(reader, column) != 0;
    }

    private static DateTime ReadDateTime(SqliteDataReader reader, string column)
    {
        // An empty or unparseable value falls back to the current local time instead of throwing,
        // so a damaged row shows as created now.
        return DateTime.TryParse(ReadString(reader, column), out var value)
            ? value
            : DateTime.Now;
    }

    private static IReadOnlyList<string> ReadStringList(SqliteDataReader reader, string column)
    {
        var raw = ReadString(reader, column);
        // Blank text yields an empty list without calling the JSON parser.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A stored JSON null deserializes to null and becomes an empty list; malformed JSON is
            // caught below and gives the same result.
            return JsonSerializer.Deserialize<IReadOnlyList<string>>(raw) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Returns the database password, reusing the one in the key file when it decrypts under the
    /// current Windows user, otherwise generating and saving a new one.
    /// </summary>
    private static string LoadOrCreateDatabaseKey(string storeDirectory)
    {
        var keyPath = Path.Combine(storeDirectory, "rennofen_browsing_center.key");
        if (File.Exists(keyPath))
        {
            try
            {
                var protectedBytes = File.ReadAllBytes(keyPath);
                var unprotected = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedBytes,
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var existingPassword = System.Text.Encoding.UTF8.GetString(unprotected);
                // A key that decrypts to blank text is not used; control falls through, deletes
                // the database and overwrites the key file with a new one.
                if (!string.IsNullOrWhiteSpace(existingPassword))
                {
                    return existingPassword;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A foreign key file is deleted so a new key is generated below; a read failure is
                // thrown, and the key is kept.
                File.Delete(keyPath);
            }
        }

        // A database written under an earlier key no longer opens with a new one, so it goes too.
        File.Delete(Path.Combine(storeDirectory, "rennofen_browsing_center.db"));

        // 48 random bytes encode to a 64-character Base64 password with no padding.
        var password = Convert.ToBase64String(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(48));
        // CurrentUser scope ties the key file to this Windows account; for other accounts
        // Unprotect throws CryptographicException and the handler above starts over.
        var protectedPassword = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(password),
            null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // WriteAllBytes replaces any key file still on disk, such as one that decrypted to blank
        // text.
        File.WriteAllBytes(keyPath, protectedPassword);
        return password;
    }
}
