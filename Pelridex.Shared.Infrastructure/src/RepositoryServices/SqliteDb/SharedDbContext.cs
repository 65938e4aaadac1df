using Microsoft.EntityFrameworkCore;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;

/// <summary>
/// The device's subscriptions, in the primary database file.
/// </summary>
public class SharedDbContext(DbContextOptions<SharedDbContext> options) : DbContext(options)
{
	public DbSet<AssetSubscriptionEntity> AssetSubscriptions => Set<AssetSubscriptionEntity>();

	public DbSet<SubscriptionEntity> Subscriptions => Set<SubscriptionEntity>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// A subscription is always read with its transport tokens.
		modelBuilder.Entity<SubscriptionEntity>().Navigation(e => e.TransportToken).AutoInclude();
	}
}
