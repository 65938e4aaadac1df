/*
 * Log record that adds level, text, context and counter fields to the base model's context stamps.
 */
using System;
using LiteDB;
using Newtonsoft.Json;

namespace Pelridex.Shared.Infrastructure.Models
{
    public class LogInputModel : InputModel
    {
        public int LogLevel { get; set; }
        public string? Log { get; set; }
        public string? Context { get; set; }
        public string? HashKey { get; set; }
        public int Count { get; set; } = 1;
        /// <summary>
        /// StartedAt and LastPublishedAt stay at DateTime.MinValue until assigned, unlike
        /// LastOccurredAt.
        /// </summary>
        public DateTime StartedAt { get; set; }
        public DateTime LastOccurredAt { get; set; } = DateTime.UtcNow;
        public DateTime LastPublishedAt { get; set; }
        public int NumberOfTimesPublished { get; set; }
    }
}
