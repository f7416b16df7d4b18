/*
 * Defines structured event logging for the services. Log records a level, source and event name,
 * plus optional context such as ids, success, elapsed milliseconds and an error code.
 * CurrentRequestId exposes a request id, which NewRequestScope replaces, optionally with a forced
 * value. Stored logs can be read as text or as a filtered table capped at 500 rows by default.
 * RotateAsync takes a day count and a hard limit.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Etykieta.Models;

namespace Etykieta.Services
{
    public interface IEventLogger
    {
        void Log(string level,
                 string source,
                 string eventName,
                 string? message = null,
                 object? details = null,
                 int? clientId = null,
                 int? datasetId = null,
                 int? labelTmplId = null,
                 bool? success = null,
                 int? elapsedMs = null,
                 string? errorCode = null);

        string CurrentRequestId { get; }
        void NewRequestScope(string forcedRequestId = null);

        Task<string> LoadLogsAsync();

        Task<int> RotateAsync(int keepDays = 30, int hardLimit = 50000);
        Task<List<LogEntry>> LoadLogsTableAsync(string? level = null,
                                        string? source = null,
                                        string? search = null,
                                        int limit = 500);
    }
}
