/*
 * Keeps a per-owner local cache of conversation lists and chat messages in a password-keyed SQLite
 * file, plus downloaded copies of message media in a folder beside it. The constructor builds the
 * connection string once, from a key it loads or creates under the current user's data-protection
 * scope. Every public method then waits on one semaphore and opens its own connection, and
 * OpenConnectionAsync creates or extends the schema before any SQL runs. Messages are written
 * through InsertMessageAsync, which first tries to download media so the row can record a local
 * path. Each thread keeps at most 500 messages: a bulk save takes only the newest, and an append
 * trims afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using Microsoft.Data.Sqlite;
using Rennofen.WinUI.Models;

namespace Rennofen.WinUI.Services;

public sealed class ImCacheService : IImCacheService
{
    /// <summary>
    /// Cap on stored rows per owner, scope and thread. SaveMessagesAsync keeps the newest this many
    /// through TakeLast, and TrimMessagesAsync deletes every row past this offset.
    /// </summary>
    private const int MaxMessagesPerConversation = 500;
    /// <summary>
    /// One client is shared by all instances for media downloads. A request running past 20 seconds
    /// throws, and CacheMediaFileAsync turns that into a null path.
    /// </summary>
    private static readonly HttpClient MediaHttpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _connectionString;
    private readonly string _mediaDirectory;
    /// <summary>
    /// Admits one operation at a time across all public methods of this instance, so a save, trim
    /// or clear never interleaves with another on the same file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ImCacheService()
    {
        // Initializes the SQLitePCL native provider before any SqliteConnection is created.
        SQLitePCL.Batteries_V2.Init();

        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RennoFen",
            "WinUI");
        Directory.CreateDirectory(folder);

        var databasePath = Path.Combine(folder, "rennofen_im_cache.db");
        _mediaDirectory = Path.Combine(folder, "im_media");
        Directory.CreateDirectory(_mediaDirectory);
        // Runs before the connection string is built because, when it has to make a new key, it
        // also deletes the database file.
        var password = LoadOrCreateDatabaseKey(folder);
        // Built once and reused; each operation opens a fresh connection from this string.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Password = password,
        }.ToString();
    }

    public async Task<IReadOnlyList<ImListItem>> LoadRecentConversationsAsync(
        string ownerId,
        CancellationToken cancellationToken = default)
    {
        // A blank owner returns an empty list without taking the gate or opening the database.
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return [];
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Newest first. row_updated_at breaks ties between rows with equal updated_at, so the
            // most recently written row comes first.
            command.CommandText = """
SELECT scope, thread_id, title, subtitle, avatar_url, unread_count, updated_at, peer_user_id
FROM im_recent_conversations
WHERE owner_id = @owner_id
ORDER BY updated_at DESC, row_updated_at DESC;
""";
            command.Parameters.AddWithValue("@owner_id", ownerId);

            var conversations = new List<ImListItem>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var source = SourceOf(ReadString(reader, "scope"));
                if (source is not ImPanelTab.Groups and not ImPanelTab.Conversations)
                {
                    continue;
                }

                conversations.Add(new ImListItem(
                    Id: ReadString(reader, "thread_id"),
                    Source: source,
                    Title: ReadString(reader, "title"),
                    Subtitle: ReadString(reader, "subtitle"),
                    AvatarUrl: ReadNullableString(reader, "avatar_url"),
                    UnreadCount: ReadInt(reader, "unread_count"),
                    UpdatedAt: FromUnixMilliseconds(ReadLong(reader, "updated_at")),
                    PeerUserId: ReadNullableString(reader, "peer_user_id")));
            }

            return conversations;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveRecentConversationAsync(
        string ownerId,
        ImListItem conversation,
        CancellationToken cancellationToken = default)
    {
        // Any other tab, a blank owner or a blank conversation id is ignored without an error.
        if (string.IsNullOrWhiteSpace(ownerId)
            || string.IsNullOrWhiteSpace(conversation.Id)
            || conversation.Source is not ImPanelTab.Groups and not ImPanelTab.Conversations)
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // INSERT OR REPLACE on the (owner_id, scope, thread_id) key means saving the same
            // conversation again overwrites its row rather than adding a second one.
            await ExecuteAsync(connection, null, """
INSERT OR REPLACE INTO im_recent_conversations
  (owner_id, scope, thread_id, title, subtitle, avatar_url, unread_count,
   updated_at, peer_user_id, row_updated_at)
VALUES
  (@owner_id, @scope, @thread_id, @title, @subtitle, @avatar_url, @unread_count,
   @updated_at, @peer_user_id, @row_updated_at);
""",
                cancellationToken,
                ("@owner_id", ownerId),
                ("@scope", ScopeOf(conversation.Source)),
                ("@thread_id", conversation.Id),
                ("@title", conversation.Title),
                ("@subtitle", conversation.Subtitle),
                ("@avatar_url", conversation.AvatarUrl),
                ("@unread_count", conversation.UnreadCount),
                ("@updated_at", ToUnixMilliseconds(conversation.UpdatedAt)),
                ("@peer_user_id", conversation.PeerUserId),
                ("@row_updated_at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<ImMessage>> LoadMessagesAsync(
        string ownerId,
        ImListItem conversation,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(conversation.Id))
        {
            return [];
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            // Oldest first, giving display order. Messages with equal send_time follow the order
            // in which they were written.
            command.CommandText = """
SELECT message_id, target_id, target_kind, sender_id, sender_name, sender_avatar_url,
       content, preview_text, kind, file_url, local_file_path, send_time, is_mine
FROM im_messages
WHERE owner_id = @owner_id AND scope = @scope AND thread_id = @thread_id
ORDER BY send_time ASC, row_updated_at ASC;
""";
            command.Parameters.AddWithValue("@owner_id", ownerId);
            // scope comes from the conversation's Source, so the same thread id under Groups and
            // under Conversations reads separate rows.
            command.Parameters.AddWithValue("@scope", ScopeOf(conversation.Source));
            command.Parameters.AddWithValue("@thread_id", conversation.Id);

            var messages = new List<ImMessage>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                messages.Add(new ImMessage(
                    Id: ReadString(reader, "message_id"),
                    TargetId: ReadString(reader, "target_id"),
                    TargetKind: ReadTargetKind(reader),
                    SenderId: ReadString(reader, "sender_id"),
                    SenderName: ReadString(reader, "sender_name"),
                    SenderAvatarUrl: ReadNullableString(reader, "sender_avatar_url"),
                    Content: ReadString(reader, "content"),
                    PreviewText: ReadString(reader, "preview_text"),
                    Kind: (ImMessageKind)ReadInt(reader, "kind"),
                    FileUrl: SelectReadableMediaPath(ReadNullableString(reader, "file_url"), ReadNullableString(reader, "local_file_path")),
                    SendTime: FromUnixMilliseconds(ReadLong(reader, "send_time")),
                    IsMine: ReadBool(reader, "is_mine")));
            }

            return messages;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveMessagesAsync(
        string ownerId,
        ImListItem conversation,
        IEnumerable<ImMessage> messages,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(conversation.Id))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            // The thread is replaced wholesale: old rows are deleted and the new set is inserted
            // in one transaction. A throw before Commit disposes the transaction uncommitted,
            // which rolls it back and leaves the earlier rows in place.
            await ExecuteAsync(connection, transaction, """
DELETE FROM im_messages WHERE owner_id = @owner_id AND scope = @scope AND thread_id = @thread_id;
""",
                cancellationToken,
                ("@owner_id", ownerId),
                ("@scope", ScopeOf(conversation.Source)),
                ("@thread_id", conversation.Id)).ConfigureAwait(false);

            // Sorting by SendTime before TakeLast keeps the newest 500; with 700 input messages,
            // the 200 oldest are dropped. Messages with the same stable id collapse into one row
            // through INSERT OR REPLACE.
            foreach (var message in messages.OrderBy(item => item.SendTime).TakeLast(MaxMessagesPerConversation))
            {
                await InsertMessageAsync(connection, transaction, ownerId, conversation, message, cancellationToken).ConfigureAwait(false);
            }

            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task AppendMessageAsync(
        string ownerId,
        ImListItem conversation,
        ImMessage message,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId) || string.IsNullOrWhiteSpace(conversation.Id))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction();
            // Inserting before trimming means that after Commit the thread holds at most 500 rows,
            // even when the new message made it 501.
            await InsertMessageAsync(connection, transaction, ownerId, conversation, message, cancellationToken).ConfigureAwait(false);
            await TrimMessagesAsync(connection, transaction, ownerId, conversation, cancellationToken).ConfigureAwait(false);
            transaction.Commit();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ClearUserAsync(string ownerId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // Removes every cached message and conversation row for this owner, across all scopes
            // and threads.
            await ExecuteAsync(connection, null, "DELETE FROM im_messages WHERE owner_id = @owner_id;", cancellationToken, ("@owner_id", ownerId)).ConfigureAwait(false);
            await ExecuteAsync(connection, null, "DELETE FROM im_recent_conversations WHERE owner_id = @owner_id;", cancellationToken, ("@owner_id", ownerId)).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Schema setup runs on every open. The caller owns the returned connection and must dispose
    /// it.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // The caller never receives the connection when schema setup throws, so it is disposed
            // here before rethrowing.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return connection;
    }

    /// <summary>
    /// Each statement uses IF NOT EXISTS or a column check, so on a database that already has the
    /// tables, indexes and column, this has no effect.
    /// </summary>
    private static async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await ExecuteAsync(connection, null, """
CREATE TABLE IF NOT EXISTS im_messages (
    owner_id TEXT NOT NULL,
    scope TEXT NOT NULL,
    thread_id TEXT NOT NULL,
    message_id TEXT NOT NULL,
    target_id TEXT NOT NULL,
    target_kind INTEGER NOT NULL,
    sender_id TEXT NOT NULL,
    sender_name TEXT NOT NULL,
    sender_avatar_url TEXT NULL,
    content TEXT NOT NULL,
    preview_text TEXT NOT NULL,
    kind INTEGER NOT NULL,
    file_url TEXT NULL,
    local_file_path TEXT NULL,
    send_time INTEGER NOT NULL,
    is_mine INTEGER NOT NULL,
    row_updated_at INTEGER NOT NULL,
    PRIMARY KEY (owner_id, scope, thread_id, message_id)
);
""", cancellationToken).ConfigureAwait(false);

        // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so a table without
        // local_file_path gets the column added here.
        await EnsureColumnAsync(connection, "im_messages", "local_file_path", "TEXT NULL", cancellationToken).ConfigureAwait(false);

        await ExecuteAsync(connection, null, """
CREATE TABLE IF NOT EXISTS im_recent_conversations (
    owner_id TEXT NOT NULL,
    scope TEXT NOT NULL,
    thread_id TEXT NOT NULL,
    title TEXT NOT NULL,
    subtitle TEXT NOT NULL,
    avatar_url TEXT NULL,
    unread_count INTEGER NOT NULL,
    updated_at INTEGER NOT NULL,
    peer_user_id TEXT NULL,
    row_updated_at INTEGER NOT NULL,
    PRIMARY KEY (owner_id, scope, thread_id)
);
""", cancellationToken).ConfigureAwait(false);

        // Matches the owner filter and sort order of LoadRecentConversationsAsync.
        await ExecuteAsync(connection, null, """
CREATE INDEX IF NOT EXISTS ix_im_recent_conversations_updated
ON im_recent_conversations(owner_id, updated_at DESC, row_updated_at DESC);
""", cancellationToken).ConfigureAwait(false);

        // Serves the thread filter and send_time ordering used by message loads and by trimming.
        await ExecuteAsync(connection, null, """
CREATE INDEX IF NOT EXISTS ix_im_messages_thread_time
ON im_messages(owner_id, scope, thread_id, send_time);
""", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs inside the caller's gate and transaction, so the media download happens while both are
    /// held and before the row is written.
    /// </summary>
    private async Task InsertMessageAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string ownerId,
        ImListItem conversation,
        ImMessage message,
        CancellationToken cancellationToken)
    {
        // A null result only leaves local_file_path NULL; the row is still inserted.
        var localFilePath = await CacheMediaFileAsync(message, cancellationToken).ConfigureAwait(false);

        await ExecuteAsync(connection, transaction, """
INSERT OR REPLACE INTO im_messages
  (owner_id, scope, thread_id, message_id, target_id, target_kind, sender_id,
   sender_name, sender_avatar_url, content, preview_text, kind, file_url,
   local_file_path, send_time, is_mine, row_updated_at)
VALUES
  (@owner_id, @scope, @thread_id, @message_id, @target_id, @target_kind, @sender_id,
   @sender_name, @sender_avatar_url, @content, @preview_text, @kind, @file_url,
   @local_file_path, @send_time, @is_mine, @row_updated_at);
""",
            cancellationToken,
            ("@owner_id", ownerId),
            ("@scope", ScopeOf(conversation.Source)),
            ("@thread_id", conversation.Id),
            ("@message_id", StableMessageId(message)),
            ("@target_id", string.IsNullOrWhiteSpace(message.TargetId) ? conversation.Id : message.TargetId),
            ("@target_kind", (int)message.TargetKind),
            ("@sender_id", message.SenderId),
            ("@sender_name", message.SenderName),
            ("@sender_avatar_url", message.SenderAvatarUrl),
            ("@content", message.Content),
            ("@preview_text", message.PreviewText),
            ("@kind", (int)message.Kind),
            ("@file_url", message.FileUrl),
            ("@local_file_path", localFilePath),
            ("@send_time", ToUnixMilliseconds(message.SendTime)),
            ("@is_mine", message.IsMine ? 1 : 0),
            ("@row_updated_at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())).ConfigureAwait(false);
    }

    private async Task<string?> CacheMediaFileAsync(ImMessage message, CancellationToken cancellationToken)
    {
        // Only media messages whose URL is an absolute http or https address get a local copy;
        // everything else returns null at once.
        if (!message.HasMedia
            || string.IsNullOrWhiteSpace(message.FileUrl)
            || !Uri.TryCreate(message.FileUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return null;
        }

        try
        {
            // AbsolutePath excludes the query, so "/img/a.png?size=2" gives ".png".
            var extension = Path.GetExtension(uri.AbsolutePath);
            if (string.IsNullOrWhiteSpace(extension) || extension.Length > 12)
            {
                // A missing extension, or one longer than 12 characters, is replaced: stickers get
                // ".gif" and other media ".img".
                extension = message.Kind == ImMessageKind.Sticker ? ".gif" : ".img";
            }

            // The name is the 64-character uppercase hex SHA-256 of the absolute URI plus the
            // extension. The same URL therefore always maps to the same file and is downloaded
            // only once.
            var fileName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri))) + extension;
            var targetPath = Path.Combine(_mediaDirectory, fileName);
            // A zero-length file counts as absent and is downloaded again.
            if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 0)
            {
                return targetPath;
            }

            using var response = await MediaHttpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // File.Create overwrites whatever is already at the path, including an empty earlier
            // file.
            await using var target = File.Create(targetPath);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            return targetPath;
        }
        catch
        {
            // Any failure during naming, download or writing yields null, so caching never stops
            // the message insert.
            return null;
        }
    }

    private static async Task TrimMessagesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string ownerId,
        ImListItem conversation,
        CancellationToken cancellationToken)
    {
        // In SQLite, LIMIT -1 OFFSET n selects every row after the first n. With 503 rows in
        // newest-first order, the 3 oldest are deleted.
        await ExecuteAsync(connection, transaction, """
DELETE FROM im_messages
WHERE rowid IN (
  SELECT rowid
  FROM im_messages
  WHERE owner_id = @owner_id AND scope = @scope AND thread_id = @thread_id
  ORDER BY send_time DESC, row_updated_at DESC
  LIMIT -1 OFFSET @max_count
);
""",
            cancellationToken,
            ("@owner_id", ownerId),
            ("@scope", ScopeOf(conversation.Source)),
            ("@thread_id", conversation.Id),
            ("@max_count", MaxMessagesPerConversation)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one non-query on the given connection, enlisted in the transaction when one is passed.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value is sent as DBNull.Value, so nullable columns receive SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureColumnAsync(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string definition,
        CancellationToken cancellationToken)
    {
        await using var pragma = connection.CreateCommand();
        pragma.CommandText = $"PRAGMA table_info({tableName});";
        await using var reader = await pragma.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Column 1 of table_info is the column name. The match ignores case, as SQLite
            // identifiers do.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        await ExecuteAsync(
            connection,
            null,
            $"ALTER TABLE {tableName} ADD COLUMN {columnName} {definition};",
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Every tab other than Groups is stored as "private".
    /// </summary>
    private static string ScopeOf(ImPanelTab source) =>
        source == ImPanelTab.Groups ? "group" : "private";

    /// <summary>
    /// Reverses ScopeOf: "group" in any case gives Groups, and any other text gives Conversations.
    /// </summary>
    private static ImPanelTab SourceOf(string scope) =>
        string.Equals(scope, "group", StringComparison.OrdinalIgnoreCase)
            ? ImPanelTab.Groups
            : ImPanelTab.Conversations;

    private static ImPanelTab ReadTargetKind(SqliteDataReader reader)
    {
        var rawKind = ReadInt(reader, "target_kind");
        return Enum.IsDefined(typeof(ImPanelTab), rawKind)
            ? (ImPanelTab)rawKind
            : ImPanelTab.Conversations;
    }

    /// <summary>
    /// Uses the message's own Id when it has one.
    /// </summary>
    private static string StableMessageId(ImMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.Id))
        {
            return message.Id;
        }

        // Without an Id, these fields are hashed, with SendTime in round-trip "O" format, so
        // saving identical content twice yields the same 64-character hex key.
        var raw = $"{message.TargetKind}:{message.TargetId}:{message.SenderId}:{message.SendTime:O}:{message.Kind}:{message.Content}:{message.FileUrl}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    private static string? SelectReadableMediaPath(string? originalUrl, string? localFilePath)
    {
        return !string.IsNullOrWhiteSpace(localFilePath) && File.Exists(localFilePath)
            ? localFilePath
            : originalUrl;
    }

    private static long ToUnixMilliseconds(DateTime value)
    {
        // The default DateTime is stored as 0, which FromUnixMilliseconds turns back into
        // MinValue.
        if (value == default)
        {
            return 0;
        }

        // An Unspecified value is taken as local time. In a UTC+2 zone, it therefore stores two
        // hours less than the same clock reading marked as UTC.
        var normalized = value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Local)
            : value;
        return new DateTimeOffset(normalized).ToUnixTimeMilliseconds();
    }

    private static DateTime FromUnixMilliseconds(long value)
    {
        // Zero or negative values read as DateTime.MinValue; other values come back as local time.
        return value <= 0
            ? DateTime.MinValue
            : DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime;
    }

    private static string ReadString(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // SQL NULL reads as an empty string, so the non-nullable record fields never get null.
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
    }

    private static string? ReadNullableString(SqliteDataReader reader, string column)
    {
        var value = ReadString(reader, column);
        // Empty or whitespace text reads as null, the same as a stored NULL.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static int ReadInt(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        // SQL NULL reads as 0, so a NULL kind or count becomes the zero value.
        return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
    }

    private static long ReadLong(SqliteDataReader reader, string column)
    {
        var ordinal = reader.GetOrdinal(column);
        return reader.IsDBNull(ordinal) ? 0 : reader.GetInt64(ordinal);
    }

    private static bool ReadBool(SqliteDataReader reader, string column)
    {
        // Any nonzero integer reads as true; is_mine is written as 1 or 0.
        return ReadInt(reader, column) != 0;
    }

    /// <summary>
    /// Returns the database password, reusing the protected key file when it can be read, and
    /// otherwise creating and storing a new key.
    /// </summary>
    private static string LoadOrCreateDatabaseKey(string storeDirectory)
    {
        var keyPath = Path.Combine(storeDirectory, "rennofen_im_cache.key");
        if (File.Exists(keyPath))
        {
            try
            {
                var encrypted = File.ReadAllBytes(keyPath);
                // DataProtectionScope.CurrentUser ties the key to the current Windows user, so
                // another account cannot unprotect it.
                var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                var savedKey = Encoding.UTF8.GetString(bytes);
                // An empty or whitespace key falls through to generating a new one, which also
                // deletes the database.
                if (!string.IsNullOrWhiteSpace(savedKey))
                {
                    return savedKey;
                }
            }
            catch (CryptographicException)
            {
                // If the key file cannot be unprotected, it is deleted so that a fresh key is
                // generated and written below. A read failure is thrown, and the key is kept.
                File.Delete(keyPath);
            }
        }

        // A database written under an earlier key cannot be opened with a new one, so it goes too.
        File.Delete(Path.Combine(storeDirectory, "rennofen_im_cache.db"));

        // 48 random bytes encode to 64 Base64 characters, which become the password.
        var generated = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(generated), null, DataProtectionScope.CurrentUser);
        // Only the protected bytes are written, so the plain key is never stored in the file.
        File.WriteAllBytes(keyPath, protectedBytes);
        return generated;
    }
}
