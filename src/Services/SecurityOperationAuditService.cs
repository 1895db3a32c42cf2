/*
 * Records, queries and verifies security audit entries in one SQLite table whose rows form a hash
 * chain. The constructor builds the connection string, creates the schema and then imports any
 * legacy CSV files, in that order. Log, QueryAsync, VerifyChain and the import each take _gate and
 * open their own connection. Every write goes through InsertLocked, which links the new row to the
 * cached chain head in _lastHash. Write and query failures from SQLite are logged as warnings,
 * while VerifyChain lets exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Security.Services;

/// <summary>
/// 安全敏感操作审计服务实现。后端为单文件 SQLite（security_audit 表）；
/// 篡改检测为逐行 SHA256 哈希链：
/// hash = SHA256(prev_hash|timestamp|username|action|target|result|detail|context|justification|approver)，
/// 首行 prev_hash 为空串；任一行被修改/删除/重排，后续行校验即失败。
/// 初始化时把既有 <c>SecurityAudit/audit_*.csv</c> 一次性导入并归档为 *.imported。
/// INSERT 同锁区计算链哈希，保证链在并发下天然串行、无分叉。
/// </summary>
[Singleton<ISecurityAuditService>]
public sealed class SecurityOperationAuditService : ISecurityAuditService
{
    /// <summary>
    /// Timestamps are stored as text in this fixed-width, zero-padded layout, so SQL string
    /// comparison and ORDER BY on timestamp follow chronological order. ReadEntry parses with the
    /// same layout.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    /// <summary>
    /// Legacy CSV rows carry whole seconds only; after import they are stored with ".000"
    /// milliseconds.
    /// </summary>
    private const string LegacyDateFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly ILogService _logger;
    /// <summary>
    /// Every operation opens a new connection with this string; pooling keeps that cheap, and WAL
    /// lets readers proceed while a write is in progress.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Serializes all database work in this instance, so reading the chain head, inserting and
    /// advancing the head cannot interleave.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Hash of the newest row. Null means it has not been read yet, and InsertLocked then loads it
    /// from the table; the import resets it to null after a failure.
    /// </summary>
    private string? _lastHash;

    /// <summary>
    /// 创建安全审计服务（SQLite 后端）。
    /// </summary>
    public SecurityOperationAuditService(ILogService logger, IStoragePathService storagePathService)
    {
        _logger = logger;
        // The audit table lives in history.db under the history path. The directory is created
        // first so SQLite can create the file.
        var dbPath = storagePathService.GetHistoryPath("history.db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        _connectionString = $"Data Source={dbPath};Version=3;Pooling=True;Journal Mode=WAL;Synchronous=Normal";
        // The schema must exist before the import below, because the import inserts rows.
        EnsureSchema();
        // Import errors are caught inside, so a failed import never prevents the service from
        // being constructed.
        ImportLegacyCsvDirectory(storagePathService.GetHistoryPath("SecurityAudit"));
    }

    /// <inheritdoc />
    public void Log(SecurityAuditEntry entry)
    {
        // Holding the lock across the insert keeps two concurrent entries from both linking to the
        // same prev_hash.
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                InsertLocked(conn, entry);
            }
            catch (SQLiteException ex)
            {
                // The entry is lost but the chain stays consistent, because InsertLocked assigns
                // _lastHash only after ExecuteNonQuery succeeds.
                _logger.Warn($"[SecurityAudit] 写入审计日志失败: {ex.Message}");
            }
        }
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<SecurityAuditEntry>> QueryAsync(
        DateTime? from = null,
        DateTime? to = null,
        string? username = null,
        string? action = null,
        int maxCount = 500,
        CancellationToken ct = default)
    {
        // The work runs synchronously under the lock and returns an already completed task.
        // Cancellation is checked here and again for each row read.
        ct.ThrowIfCancellationRequested();

        // Defaults to the range from local midnight 30 days ago up to the current time.
        var f = from ?? DateTime.Today.AddDays(-30);
        var t = to ?? DateTime.Now;
        var result = new List<SecurityAuditEntry>();
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                var sql = new StringBuilder(
                    "SELECT timestamp, username, action, target, result, detail, context, justification, approver\r\n" +
                    "FROM security_audit WHERE timestamp >= @from AND timestamp <= @to");
                // Both bounds are compared as formatted strings, which works because of the
                // fixed-width layout; @to is inclusive down to the millisecond.
                cmd.Parameters.AddWithValue("@from", Format(f));
                cmd.Parameters.AddWithValue("@to", Format(t));
                if (!string.IsNullOrEmpty(username))
                {
                    // The username must match exactly, ignoring case.
                    sql.Append(" AND username = @username COLLATE NOCASE");
                    cmd.Parameters.AddWithValue("@username", username);
                }

                if (!string.IsNullOrEmpty(action))
                {
                    sql.Append(" AND action LIKE @action");
                    // The action is a substring match, and SQLite's LIKE ignores ASCII case. A '%'
                    // or '_' inside the argument also acts as a wildcard.
                    cmd.Parameters.AddWithValue("@action", $"%{action}%");
                }

                sql.Append(" ORDER BY timestamp DESC LIMIT @limit");
                // A maxCount of zero or below is raised to 1, so at least one row can come back;
                // for example, maxCount 0 returns the newest matching row.
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, maxCount));
                cmd.CommandText = sql.ToString();

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // An OperationCanceledException here is not caught below and reaches the
                    // caller.
                    ct.ThrowIfCancellationRequested();
                    result.Add(ReadEntry(reader));
                }
            }
            catch (SQLiteException ex)
            {
                // On a SQLite error the caller gets only the rows read before the failure,
                // possibly none.
                _logger.Warn($"[SecurityAudit] 审计查询失败: {ex.Message}");
            }
        }

        return Task.FromResult<IReadOnlyList<SecurityAuditEntry>>(result);
    }

    /// <inheritdoc />
    public (bool IsValid, long? BrokenAtSeq) VerifyChain()
    {
        // Holding the lock stops new rows from being appended while the chain is walked.
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT seq, timestamp, username, action, target, result, detail, context, justification, approver, prev_hash, hash\r\n" +
                "FROM security_audit ORDER BY seq ASC";
            // The first row must carry an empty prev_hash, which matches what InsertLocked writes
            // into an empty table.
            var expectedPrev = string.Empty;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var seq = reader.GetInt64(0);
                var storedPrev = reader.GetString(10);
                var storedHash = reader.GetString(11);
                // The payload is rebuilt from the stored text columns, including the stored
                // timestamp and context JSON, so it reproduces exactly the string InsertLocked
                // hashed. NULL optional columns hash as empty strings.
                var payload = BuildHashPayload(
                    storedPrev, reader.GetString(1), reader.GetString(2), reader.GetString(3),
                    reader.GetString(4), reader.GetString(5), reader.GetString(6), GetNullable(reader, 7), GetNullable(reader, 8), GetNullable(reader, 9));

                // The link check catches deletion and reordering, and the recomputed hash catches
                // edited fields. For example, if row 3 is deleted, row 4's prev_hash is row 3's
                // hash while expectedPrev is row 2's hash, so the result is (false, 4).
                if (storedPrev != expectedPrev || storedHash != ComputeHash(payload))
                {
                    return (false, seq);
                }

                expectedPrev = storedHash;
            }

            // An empty table counts as valid.
            return (true, null);
        }
    }

    private void InsertLocked(SQLiteConnection conn, SecurityAuditEntry entry)
    {
        // The head is read from the table once and then cached. An empty table gives "", the start
        // value VerifyChain expects.
        var prevHash = _lastHash ??= ReadLastHash(conn);
        // The timestamp is formatted once and used for both the payload and the column, so the
        // hash matches the stored text.
        var timestamp = Format(entry.Timestamp);
        // A null or empty context is stored as NULL and hashed as "", which matches how
        // VerifyChain reads it back.
        var contextJson = entry.Context is { Count: > 0 } ? JsonSerializer.Serialize(entry.Context) : null;
        // The enum name is stored and hashed, and ReadEntry parses it back.
        var result = entry.Result.ToString();
        var payload = BuildHashPayload(prevHash, timestamp, entry.Username, entry.Action, entry.Target, result, entry.Detail, contextJson, entry.Justification, entry.ApproverUsername);
        var hash = ComputeHash(payload);

        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO security_audit(timestamp, username, action, target, result, detail, context, justification, approver, prev_hash, hash)\r\n" +
            "VALUES(@timestamp, @username, @action, @target, @result, @detail, @context, @justification, @approver, @prevHash, @hash)";
        cmd.Parameters.AddWithValue("@timestamp", timestamp);
        // Null text fields are stored as "", just as BuildHashPayload hashes them.
        cmd.Parameters.AddWithValue("@username", entry.Username ?? string.Empty);
        cmd.Parameters.AddWithValue("@action", entry.Action ?? string.Empty);
        cmd.Parameters.AddWithValue("@target", entry.Target ?? string.Empty);
        cmd.Parameters.AddWithValue("@result", result);
        cmd.Parameters.AddWithValue("@detail", entry.Detail ?? string.Empty);
        // The optional columns take NULL. Because BuildHashPayload maps null to "", a NULL and an
        // empty string hash the same.
        cmd.Parameters.AddWithValue("@context", (object?)contextJson ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@justification", (object?)entry.Justification ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@approver", (object?)entry.ApproverUsername ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@prevHash", prevHash);
        cmd.Parameters.AddWithValue("@hash", hash);
        cmd.ExecuteNonQuery();
        // The head advances only after the row is written.
        _lastHash = hash;
    }

    private void EnsureSchema()
    {
        // CREATE ... IF NOT EXISTS makes this idempotent on every start. AUTOINCREMENT keeps seq
        // increasing and never reuses it, so ORDER BY seq gives insertion order. The two indexes
        // serve the timestamp range and username filters in QueryAsync.
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "CREATE TABLE IF NOT EXISTS security_audit(\r\n" +
                "    seq           INTEGER PRIMARY KEY AUTOINCREMENT,\r\n" +
                "    timestamp     TEXT NOT NULL,\r\n" +
                "    username      TEXT NOT NULL,\r\n" +
                "    action        TEXT NOT NULL,\r\n" +
                "    target        TEXT NOT NULL,\r\n" +
                "    result        TEXT NOT NULL,\r\n" +
                "    detail        TEXT NOT NULL,\r\n" +
                "    context       TEXT NULL,\r\n" +
                "    justification TEXT NULL,\r\n" +
                "    approver      TEXT NULL,\r\n" +
                "    prev_hash     TEXT NOT NULL,\r\n" +
                "    hash          TEXT NOT NULL);\r\n" +
                "CREATE INDEX IF NOT EXISTS ix_security_audit_timestamp ON security_audit(timestamp);\r\n" +
                "CREATE INDEX IF NOT EXISTS ix_security_audit_username ON security_audit(username);";
            cmd.ExecuteNonQuery();
        }
    }

    private string ReadLastHash(SQLiteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The newest row by seq is the chain head. ExecuteScalar returns null on an empty table,
        // which becomes "".
        cmd.CommandText = "SELECT hash FROM security_audit ORDER BY seq DESC LIMIT 1";
        return cmd.ExecuteScalar() as string ?? string.Empty;
    }

    private void ImportLegacyCsvDirectory(string legacyDir)
    {
        try
        {
            if (!Directory.Exists(legacyDir))
            {
                return;
            }

            // Files are processed in sorted path order, which fixes the order in which their rows
            // join the chain.
            var files = Directory.GetFiles(legacyDir, "audit_*.csv").OrderBy(p => p).ToList();
            if (files.Count == 0)
            {
                return;
            }

            var imported = 0;
            lock (_gate)
            {
                using var conn = Open();
                // A single transaction covers every file, so either all legacy rows are committed
                // or none are.
                using var tx = conn.BeginTransaction();
                foreach (var file in files)
                {
                    // Skip(1) drops the header line of each file.
                    foreach (var line in File.ReadAllLines(file).Skip(1))
                    {
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            continue;
                        }

                        var entry = ParseCsvLine(line);
                        // Lines with fewer than five fields are skipped without a warning.
                        if (entry == null)
                        {
                            continue;
                        }

                        // A rollback drops these rows, so the catch below clears _lastHash and the
                        // chain head is read again from the table.
                        InsertLocked(conn, entry);
                        imported++;
                    }
                }

                tx.Commit();
            }

            foreach (var file in files)
            {
                // Files are archived only after the commit; overwrite replaces any earlier
                // .imported file with the same name.
                File.Move(file, file + ".imported", overwrite: true);
            }

            _logger.Info($"[SecurityAudit] 旧 CSV 审计已导入 SQLite（{files.Count} 个文件 / {imported} 条）并归档");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SQLiteException)
        {
            // _lastHash is shared state, so it is reset under the same lock that InsertLocked runs
            // under.
            lock (_gate) _lastHash = null;
            _logger.Warn($"[SecurityAudit] 旧审计导入失败（保留原文件，下次启动重试）: {ex.Message}");
        }
    }

    private static SecurityAuditEntry? ParseCsvLine(string line)
    {
        var parts = SplitCsvLine(line);
        // Timestamp, username, action, target and result are required; rows with five to nine
        // fields are accepted, and missing trailing fields keep their defaults.
        if (parts.Length < 5)
        {
            return null;
        }

        var entry = new SecurityAuditEntry
        {
            Timestamp = DateTime.TryParseExact(parts[0], LegacyDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts)
                ? ts
                : DateTime.MinValue,
            Username = UnescapeCsv(parts[1]),
            Action = UnescapeCsv(parts[2]),
            Target = UnescapeCsv(parts[3]),
            Result = Enum.TryParse<AuditResult>(parts[4], out var result) ? result : AuditResult.Success,
            Detail = parts.Length > 5 ? UnescapeCsv(parts[5]) : string.Empty
        };

        if (parts.Length > 6)
        {
            var ctx = UnescapeCsv(parts[6]);
            if (!string.IsNullOrWhiteSpace(ctx))
            {
                try
                {
                    entry.Context = JsonSerializer.Deserialize<Dictionary<string, object>>(ctx);
                }
                catch (JsonException)
                {
                    // 历史行上下文损坏；审计记录本身按基础字段保留
                }
            }
        }

        if (parts.Length > 7)
        {
            var just = UnescapeCsv(parts[7]);
            // An empty justification or approver becomes null, so it is stored as NULL.
            entry.Justification = string.IsNullOrEmpty(just) ? null : just;
        }

        if (parts.Length > 8)
        {
            var approver = UnescapeCsv(parts[8]);
            entry.ApproverUsername = string.IsNullOrEmpty(approver) ? null : approver;
        }

        return entry;
    }

    private static string UnescapeCsv(string value)
    {
        // Strips one pair of enclosing quotes and collapses doubled quotes: the field "a,""b"""
        // becomes a,"b".
        if (value.StartsWith('"') && value.EndsWith('"'))
        {
            return value[1..^1].Replace("\"\"", "\"");
        }

        return value;
    }

    /// <summary>
    /// Splits on commas outside quotes and keeps the quote characters in each field for UnescapeCsv
    /// to remove. A doubled quote toggles inQuotes twice and leaves the state unchanged. For
    /// example, x,"a,b",y gives x, "a,b" and y, and a trailing comma adds an empty last field.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        var result = new List<string>();
        var inQuotes = false;
        var current = new StringBuilder();
        foreach (var c in line)
        {
            if (c == '"')
            {
                inQuotes = !inQuotes;
                current.Append(c);
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The text after the last comma is always added, so a line with no commas yields one
        // field.
        result.Add(current.ToString());
        return result.ToArray();
    }

    private SQLiteConnection Open()
    {
        // The caller owns and disposes the returned connection.
        var conn = new SQLiteConnection(_connectionString);
        conn.Open();
        using var pragma = conn.CreateCommand();
        // Waits up to 5000 ms for a lock held by another connection to the same file instead of
        // failing at once as busy.
        pragma.CommandText = "PRAGMA busy_timeout=5000";
        pragma.ExecuteNonQuery();
        return conn;
    }

    private static SecurityAuditEntry ReadEntry(SQLiteDataReader reader)
    {
        // Column ordinals follow the SELECT list in QueryAsync: 0 to 5 are the fixed fields, 6 is
        // context, 7 is justification and 8 is approver.
        var entry = new SecurityAuditEntry
        {
            Timestamp = DateTime.ParseExact(reader.GetString(0), TimeFormat, CultureInfo.InvariantCulture),
            Username = reader.GetString(1),
            Action = reader.GetString(2),
            Target = reader.GetString(3),
            Result = Enum.TryParse<AuditResult>(reader.GetString(4), out var result) ? result : AuditResult.Success,
            Detail = reader.GetString(5),
            Justification = GetNullable(reader, 7),
            ApproverUsername = GetNullable(reader, 8)
        };

        var context = GetNullable(reader, 6);
        // Whitespace-only context is treated as absent and leaves Context unset.
        if (!string.IsNullOrWhiteSpace(context))
        {
            try
            {
                entry.Context = JsonSerializer.Deserialize<Dictionary<string, object>>(context);
            }
            catch (JsonException)
            {
                // 历史行上下文损坏；审计记录本身按基础字段保留
            }
        }

        return entry;
    }

    private static string? GetNullable(SQLiteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// 构造哈希输入；字段以固定分隔串拼接。
    /// </summary>
    private static string BuildHashPayload(string prevHash, string timestamp, string username, string action, string target, string result, string detail, string? contextJson, string? justification, string? approver = null)
    {
        // Fields are joined in a fixed order with "|", and null becomes "", so InsertLocked and
        // VerifyChain produce identical strings for the same row.
        const string sep = "|";
        return string.Join(sep, prevHash, timestamp, username ?? string.Empty, action ?? string.Empty,
            target ?? string.Empty, result ?? string.Empty, detail ?? string.Empty, contextJson ?? string.Empty, justification ?? string.Empty, approver ?? string.Empty);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters; VerifyChain compares these with ordinal string
    /// equality, so the case must match what was stored.
    /// </summary>
    private static string ComputeHash(string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    private static string Format(DateTime time) => time.ToString(TimeFormat, CultureInfo.InvariantCulture);
}
