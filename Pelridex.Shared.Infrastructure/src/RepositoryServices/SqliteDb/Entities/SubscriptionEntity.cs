/*
 * Maps a subscription and the transport token level it holds for each scheme to two tables;
 * SharedDbContext auto-includes the token list, so a loaded subscription comes with its tokens.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System;
using System.Collections.Generic;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

/// <summary>
/// A subscription with the transport token level granted for each scheme.
/// </summary>
[Table("Subscriptions")]
[PrimaryKey(nameof(Id))]
public class SubscriptionEntity
{
	public Guid Id { get; set; }

	public bool Deleted { get; set; }

	/// <summary>
	/// Starts empty, so tokens can be added without a null check.
	/// </summary>
	public List<TransportTokenEntity> TransportToken { get; set; } = new();
}

[Table("TransportTokens")]
[PrimaryKey(nameof(Id))]
public class TransportTokenEntity
{
	public Guid Id { get; set; }

	public string Scheme { get; set; }

	public string Level { get; set; }
}
