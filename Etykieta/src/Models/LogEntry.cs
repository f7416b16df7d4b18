/*
 * Carries one app_event_log row for the tabular log view. Columns that an event may leave empty
 * are nullable: Success and ElapsedMs stay null when Log was not given them.
 */
using System;

namespace Etykieta.Models
{
    /// <summary>
    /// Wiersz z tabeli app_event_log do widoku tabelarycznego.
    /// </summary>
    public class LogEntry
    {
        public long Id { get; set; }
        public DateTime Ts { get; set; }
        public string Level { get; set; } = "";
        public string Source { get; set; } = "";
        public string EventName { get; set; } = "";
        public string? Message { get; set; }
        public string? ErrorCode { get; set; }
        public string? RequestId { get; set; }
        public bool? Success { get; set; }
        public int? ElapsedMs { get; set; }
    }
}
