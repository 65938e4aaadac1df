using Microsoft.EntityFrameworkCore;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;

/// <summary>
/// The local log store: errors in Logs, troubleshooting entries in Troubleshoot.
/// </summary>
public class LoggerDbContext(DbContextOptions<LoggerDbContext> options) : DbContext(options)
{
	public DbSet<LogsEntity> Logs => Set<LogsEntity>();

	public DbSet<TroubleshootEntity> Troubleshoots => Set<TroubleshootEntity>();
}
