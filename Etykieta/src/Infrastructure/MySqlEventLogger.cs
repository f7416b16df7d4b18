/*
 * Writes application events to a MySQL table app_event_log and reads them back. Log runs on the
 * caller's thread and captures every value into an anonymous payload, then queues a write. A
 * single background thread drains that queue and inserts one row per entry. A per-async-flow
 * request id ties together the entries of one print or batch. LoadLogsAsync and LoadLogsTableAsync
 * read the table back as text or as LogEntry rows, and RotateAsync trims it by age and row count.
 */
using Etykieta.Models;
using Etykieta.Services;
using MySqlConnector;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Etykieta.Infrastructure
{
    public sealed class MySqlEventLogger : IEventLogger, IDisposable
    {
        /// <summary>
        /// Dedicated background thread that performs all inserts. It runs Work for the lifetime of
        /// the queue, so inserts never run on the caller's thread.
        /// </summary>
        private readonly Thread _worker;
        /// <summary>
        /// Unbounded queue of pending inserts. Add never blocks, so Log returns at once however
        /// slow the database is.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new();
        /// <summary>
        /// Called once per write, read or rotation. Every caller wraps the result in using, so the
        /// factory must hand out a new connection each time.
        /// </summary>
        private readonly Func<MySqlConnection> _connFactory;
        /// <summary>
        /// Static, so the request id is shared by every logger instance. It is per async flow, not
        /// per thread.
        /// </summary>
        private static readonly AsyncLocal<string?> _corr = new();
        /// <summary>
        /// The first read in a flow with no id generates a GUID and stores it, so later Log calls
        /// in the same flow reuse it. Reads from another flow or thread get their own id.
        /// </summary>
        public string CurrentRequestId => _corr.Value ??= Guid.NewGuid().ToString();

        /// <summary>
        /// Rozpocznij nowy “kontekst requestu” (np. na początku kolejnego wydruku/batcha).
        /// </summary>
        public void NewRequestScope(string? forcedRequestId = null)
            => _corr.Value = forcedRequestId ?? Guid.NewGuid().ToString();

        public MySqlEventLogger(Func<MySqlConnection> connFactory)
        {
            // The null check happens before the thread starts, so a bad argument never leaves a
            // running worker behind.
            _connFactory = connFactory ?? throw new ArgumentNullException(nameof(connFactory));
            _worker = new Thread(Work) { IsBackground = true, Name = "EventLogWriter" };
            _worker.Start();
        }

        /// <summary>
        /// Only level, source and eventName are required by the insert. Each other argument may be
        /// null and is stored as SQL NULL. For example, success false is stored as 0.
        /// </summary>
        public void Log(string level, string source, string eventName, string? message = null, object? details = null,
                        int? clientId = null, int? datasetId = null, int? labelTmplId = null,
                        bool? success = null, int? elapsedMs = null, string? errorCode = null)
        {
            // The user, machine and requestId values are captured here on the caller's thread. The
            // worker thread has no AsyncLocal value of its own and would otherwise generate a
            // fresh id. details is serialized now, so later changes to that object are not logged.
            var payload = new
            {
                level,
                source,
                eventName,
                message,
                detailsJson = details is null ? null : JsonSerializer.Serialize(details),
                user = Environment.UserName,
                machine = Environment.MachineName,
                version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                clientId,
                datasetId,
                labelTmplId,
                success,
                elapsedMs,
                errorCode,
                requestId = CurrentRequestId
            };

            // The lambda closes over the already built payload, so the queued write needs nothing
            // from the caller's context.
            _queue.Add(() => Write(payload));   // fire-and-forget
        }

        /// <summary>
        /// The catch swallows any failure, such as a database that is down or a rejected insert.
        /// That entry is lost, but the thread keeps draining later entries.
        /// </summary>
        private void Work()
        {
            // Blocks while the queue is empty. The loop ends only after Dispose calls
            // CompleteAdding and every remaining item has been taken.
            foreach (var a in _queue.GetConsumingEnumerable())
                try { a(); } catch { /* logowanie nie może wysypać aplikacji */ }
        }

        /// <summary>
        /// The parameter is dynamic because the payload is an anonymous type. Member access is
        /// resolved at run time, so renaming a payload property without changing it here fails only
        /// when the write runs.
        /// </summary>
        private void Write(dynamic p)
        {
            using var conn = _connFactory();
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
INSERT INTO app_event_log
(level, source, event_name, message, details_json, user_name, machine_name, app_version,
 client_id, dataset_id, label_tmpl_id, request_id, elapsed_ms, success, error_code)
VALUES (@l,@s,@e,@m,@d,@u,@mh,@v,@c,@ds,@lt,@r,@t,@ok,@err)";

            cmd.Parameters.AddWithValue("@l", (string)p.level);
            cmd.Parameters.AddWithValue("@s", (string)p.source);
            cmd.Parameters.AddWithValue("@e", (string)p.eventName);
            // The cast turns a null dynamic member into a typed null, so ?? can swap it for
            // DBNull.Value. AddWithValue needs DBNull, not null, to send SQL NULL.
            cmd.Parameters.AddWithValue("@m", (object?)(string)p.message ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@d", (object?)(string)p.detailsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@u", (object?)(string)p.user ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@mh", (object?)(string)p.machine ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@v", (object?)(string)p.version ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@c", (object?)(int?)p.clientId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ds", (object?)(int?)p.datasetId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lt", (object?)(int?)p.labelTmplId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@r", (object?)(string)p.requestId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@t", (object?)(int?)p.elapsedMs ?? DBNull.Value);
            // The nullable bool is stored as 1, 0 or NULL. LoadLogsTableAsync relies on this when
            // it reads the column back with GetInt32 == 1.
            if (p.success == null)
                cmd.Parameters.AddWithValue("@ok", DBNull.Value);
            else
                cmd.Parameters.AddWithValue("@ok", (bool)p.success ? 1 : 0);
            cmd.Parameters.AddWithValue("@err", (object?)(string)p.errorCode ?? DBNull.Value);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// After this call, Log throws InvalidOperationException, as BlockingCollection does once
        /// adding is complete. Entries already queued are still written until the worker's loop
        /// ends.
        /// </summary>
        public void Dispose() => _queue.CompleteAdding();

        /// <summary>
        /// Returns at most 500 rows, the oldest first, as human-readable blocks. Each block ends
        /// with a line of 100 dashes. NULL columns print as empty text.
        /// </summary>
        public async Task<string> LoadLogsAsync()
        {
            var sb = new StringBuilder();

            using (var conn = _connFactory())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                SELECT
                    id, ts, level, source, event_name, message, details_json,
                    user_name, machine_name, app_version, client_id, dataset_id,
                    label_tmpl_id, request_id, elapsed_ms, success, error_code
                FROM app_event_log
                ORDER BY ts ASC
                LIMIT 500;";

                await conn.OpenAsync();

                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        var ts = reader["ts"];
                        var level = reader["level"];
                        var source = reader["source"];
                        var eventName = reader["event_name"];
                        var message = reader["message"];
                        var detailsJson = reader["details_json"];
                        var userName = reader["user_name"];
                        var machineName = reader["machine_name"];
                        var appVersion = reader["app_version"];
                        var clientId = reader["client_id"];
                        var datasetId = reader["dataset_id"];
                        var labelTmplId = reader["label_tmpl_id"];
                        var requestId = reader["request_id"];
                        var elapsedMs = reader["elapsed_ms"];
                        var success = reader["success"];
                        var errorCode = reader["error_code"];

                        sb.AppendLine($"[{ts}] {level} | {source} | {eventName}");
                        sb.AppendLine($"Message : {message}");
                        sb.AppendLine($"Success : {success}, ErrorCode: {errorCode}, Elapsed: {elapsedMs} ms");
                        sb.AppendLine($"User    : {userName}, Machine: {machineName}, App: {appVersion}");
                        sb.AppendLine($"Client  : {clientId}, Dataset: {datasetId}, LabelTemplate: {labelTmplId}");
                        sb.AppendLine($"Request : {requestId}");
                        sb.AppendLine($"Details : {detailsJson}");
                        sb.AppendLine(new string('-', 100));
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deletes rows older than keepDays and then the oldest rows beyond hardLimit. The result
        /// is the total number of rows deleted.
        /// </summary>
        public async Task<int> RotateAsync(int keepDays = 30, int hardLimit = 50000)
        {
            try
            {
                using var conn = _connFactory();
                await conn.OpenAsync();

                int totalDeleted = 0;

                // 1) Usuń stare po czasie
                using (var cmdOld = conn.CreateCommand())
                {
                    // ts is compared with the server clock (NOW()), not the client clock.
                    cmdOld.CommandText = @"
                DELETE FROM app_event_log
                WHERE ts < DATE_SUB(NOW(), INTERVAL @days DAY);";
                    cmdOld.Parameters.AddWithValue("@days", keepDays);
                    totalDeleted += await cmdOld.ExecuteNonQueryAsync();
                }

                // 2) Trzymaj limit rekordów (np. 50 000)
                using (var cmdCount = conn.CreateCommand())
                {
                    cmdCount.CommandText = "SELECT COUNT(*) FROM app_event_log;";
                    var cnt = Convert.ToInt64(await cmdCount.ExecuteScalarAsync());
                    if (cnt > hardLimit)
                    {
                        // For example, 50300 rows with hardLimit 50000 gives toDel = 300, so the
                        // 300 rows with the earliest ts are removed.
                        long toDel = cnt - hardLimit;

                        using var cmdTrim = conn.CreateCommand();
                        // The inner SELECT is wrapped in the derived table x because MySQL rejects
                        // LIMIT directly inside an IN subquery. MySQL also rejects selecting from
                        // the table being deleted in that position.
                        cmdTrim.CommandText = @"
                    DELETE FROM app_event_log
                    WHERE id IN (
                        SELECT id FROM (
                            SELECT id
                            FROM app_event_log
                            ORDER BY ts ASC
                            LIMIT @del
                        ) x
                    );";
                        cmdTrim.Parameters.AddWithValue("@del", toDel);
                        totalDeleted += await cmdTrim.ExecuteNonQueryAsync();
                    }
                }

                return totalDeleted;
            }
            catch
            {
                // rotacja nie może wywalić appki
                return 0;
            }
        }

        /// <summary>
        /// Builds a filtered query newest first, unlike LoadLogsAsync. A null, blank or "ALL" level
        /// or source means no filter on that column.
        /// </summary>
        public async Task<List<LogEntry>> LoadLogsTableAsync(
            string? level = null,
            string? source = null,
            string? search = null,
            int limit = 500)
        {
            var result = new List<LogEntry>();

            var sb = new StringBuilder(@"
        SELECT
            id, ts, level, source, event_name, message, error_code,
            success, elapsed_ms, request_id
        FROM app_event_log
    ");

            var where = new List<string>();

            // These conditions must match the parameter checks below exactly. A clause without its
            // parameter, or a parameter without its clause, breaks the query.
            if (!string.IsNullOrWhiteSpace(level) && !string.Equals(level, "ALL", StringComparison.OrdinalIgnoreCase))
                where.Add("level = @lvl");

            if (!string.IsNullOrWhiteSpace(source) && !string.Equals(source, "ALL", StringComparison.OrdinalIgnoreCase))
                where.Add("source = @src");

            // The search text goes into LIKE inside %...%, so a % or _ typed by the user acts as a
            // wildcard. For example, "timeout" becomes "%timeout%".
            if (!string.IsNullOrWhiteSpace(search))
                where.Add("(message LIKE @q OR event_name LIKE @q OR error_code LIKE @q)");

            // The filters are joined with AND. With no filters, the query has no WHERE and returns
            // the newest rows up to limit.
            if (where.Count > 0)
                sb.Append(" WHERE ").Append(string.Join(" AND ", where));

            sb.Append(" ORDER BY ts DESC LIMIT @limit;");

            using var conn = _connFactory();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sb.ToString();

            if (!string.IsNullOrWhiteSpace(level) && !level.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                cmd.Parameters.AddWithValue("@lvl", level);

            if (!string.IsNullOrWhiteSpace(source) && !source.Equals("ALL", StringComparison.OrdinalIgnoreCase))
                cmd.Parameters.AddWithValue("@src", source);

            if (!string.IsNullOrWhiteSpace(search))
                cmd.Parameters.AddWithValue("@q", "%" + search + "%");

            cmd.Parameters.AddWithValue("@limit", limit);

            await conn.OpenAsync();
            using var reader = await cmd.ExecuteReaderAsync();

            while (await reader.ReadAsync())
            {
                // Id and Ts are read with typed getters, so a NULL in those columns throws. For
                // the text columns, DBNull.ToString() yields an empty string, so NULL Message,
                // ErrorCode or RequestId become "" rather than null.
                var entry = new LogEntry
                {
                    Id = reader.GetInt64(reader.GetOrdinal("id")),
                    Ts = reader.GetDateTime(reader.GetOrdinal("ts")),
                    Level = reader["level"]?.ToString() ?? "",
                    Source = reader["source"]?.ToString() ?? "",
                    EventName = reader["event_name"]?.ToString() ?? "",
                    Message = reader["message"]?.ToString(),
                    ErrorCode = reader["error_code"]?.ToString(),
                    RequestId = reader["request_id"]?.ToString(),
                };

                // success and elapsed_ms stay unset when the column is NULL. Any success value
                // other than 1 reads as false.
                if (!reader.IsDBNull(reader.GetOrdinal("success")))
                    entry.Success = reader.GetInt32(reader.GetOrdinal("success")) == 1;

                if (!reader.IsDBNull(reader.GetOrdinal("elapsed_ms")))
                    entry.ElapsedMs = reader.GetInt32(reader.GetOrdinal("elapsed_ms"));

                result.Add(entry);
            }

            return result;
        }
    }
}
