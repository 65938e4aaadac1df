using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

/// <summary>
/// The tenant credential stored for one device (Tid, Eid and Mid).
/// </summary>
[Table("AssetSubscriptions")]
[PrimaryKey(nameof(Id))]
public class AssetSubscriptionEntity
{
	public Guid Id { get; set; }

	public Guid Tid { get; set; }

	public Guid Eid { get; set; }

	public string Mid { get; set; }

	public string Tn { get; set; }

	public string Pn { get; set; }

	public string Cid { get; set; }

	public string Cs { get; set; }

	public DateTime EffectiveFrom { get; set; }
}
