/*
 * Maps rows of the Logs table through Entity Framework Core, keyed by a Guid Id, holding a log's
 * level, text, context, occurrence count and timestamps.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

[Table("Logs")]
[PrimaryKey(nameof(Id))]
public class LogsEntity
{
	public Guid Id { get; set; }

	public int LogLevel { get; set; }

	public string Log { get; set; }

	public string Context { get; set; }

	public string HashKey { get; set; }

	/// <summary>
	/// A new instance starts at 1, and LastOccurredAt starts at the UTC time of construction.
	/// </summary>
	public int Count { get; set; } = 1;

	public DateTime StartedAt { get; set; }

	public DateTime LastOccurredAt { get; set; } = DateTime.UtcNow;

	public DateTime LastPublishedAt { get; set; }

	public int NumberOfTimesPublished { get; set; }
}
