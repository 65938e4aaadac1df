/*
 * Maps the Troubleshoot table through Entity Framework Core, keyed by a Guid Id; its fields match
 * the log entity's but lack level and publishing data, and add InsertedAt.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

[Table("Troubleshoot")]
[PrimaryKey(nameof(Id))]
public class TroubleshootEntity
{
	public Guid Id { get; set; }

	public string Log { get; set; }

	public string Context { get; set; }

	public string HashKey { get; set; }

	public int Count { get; set; } = 1;

	public DateTime StartedAt { get; set; }

	public DateTime LastOccurredAt { get; set; } = DateTime.UtcNow;

	public DateTime InsertedAt { get; set; }
}
