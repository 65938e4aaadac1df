using Microsoft.EntityFrameworkCore;

namespace Pelridex.VersionUpdater.RepositoryServices;

/// <summary>
/// The updater's own database context; it shares the primary database file with SharedDbContext.
/// </summary>
public class UpdaterDbContext(DbContextOptions<UpdaterDbContext> options) : DbContext(options)
{
}
