/*
 * Records an AddLogCommand in a SQLite-backed store via an Entity Framework context factory.
 * Handle first writes a troubleshoot row when troubleshooting is enabled. It then, only for Error
 * and Critical levels, writes a row to the Logs table. Rows are keyed by a SHA-256 hash of
 * "version-context-message", so a repeat bumps a counter instead of adding a row. The version
 * number is read once from the executable and kept in static fields shared by every instance.
 */
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Pelridex.Shared.Infrastructure.Commands;
using Pelridex.Shared.Infrastructure.RepositoryServices;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb;
using Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;
using System.Diagnostics;
using System.Text;

namespace Pelridex.Shared.Infrastructure.CommandHandlers;
public class LogCommandHandlers : ICommandHandler<AddLogCommand>
{
    private readonly IDbContextFactory<LoggerDbContext> _dbContextFactory;
    /// <summary>
    /// Static, so the first constructor that reads the executable fills these for all later
    /// instances; if the executable is absent, _versionNumber stays 0 and log text starts with
    /// "0-".
    /// </summary>
    private static string _version;
    private static int _versionNumber;
    private readonly ILogger _logger = ApplicationLoggerFactory.CreateLogger<LogCommandHandlers>();

    public LogCommandHandlers(IDbContextFactory<LoggerDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;

        // The file is read again on each construction while _version is still null, which includes
        // when the executable reports no FileVersion.
        if (_version == null)
        {
            if (File.Exists(Path.Combine(GlobalData.Adp, GlobalData.PelridexProcessName + ".exe")))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(GlobalData.Adp, GlobalData.PelridexProcessName + ".exe"));
                if (versionInfo.FileVersion != null)
                {
                    _version = versionInfo.FileVersion;
                }

                // Packs major, minor and build into one integer, for example 2.5.30 gives 2000000
                // + 50000 + 30 = 2050030.
                _versionNumber = (versionInfo.FileMajorPart * 1000000) + (versionInfo.FileMinorPart * 10000) + versionInfo.FileBuildPart;
            }
        }
    }

    public async Task Handle(AddLogCommand command)
    {
        // The troubleshoot write runs for every level, before the level filter below.
        await WriteTroubleshootAsync(command).ConfigureAwait(false);

        if (command.LogLevel == LogLevel.Error || command.LogLevel == LogLevel.Critical)
        {
            var insert = new LogsEntity
            {
                Context = command.Context,
                LogLevel = (int)command.LogLevel,
                Log = $"{_versionNumber}-{command.Context}-{command.Message}",
                StartedAt = command.At,
                LastOccurredAt = DateTime.UtcNow
            };
            var hashKey = GenerateSha256Hash(insert.Log);
            // A null hash means hashing threw, and then nothing is stored for this command.
            if (hashKey != null)
            {
                var ctx = await _dbContextFactory.CreateDbContextAsync();
                await using (ctx)
                {
                    // A match keeps its original StartedAt; only Count and LastOccurredAt change.
                    var existingEntry = await ctx.Logs.FirstOrDefaultAsync(e => e.HashKey == hashKey);
                    if (existingEntry != null)
                    {
                        existingEntry.Count += 1;
                        existingEntry.LastOccurredAt = DateTime.UtcNow;
                        ctx.Logs.Update(existingEntry);
                        await ctx.SaveChangesAsync();
                    }
                    else
                    {
                        // HashKey is set only on new rows, since an existing row already carries
                        // the same key.
                        insert.HashKey = hashKey;
                        await ctx.Logs.AddAsync(insert);
                        await ctx.SaveChangesAsync();
                    }
                }
            }
        }
    }

    private async Task WriteTroubleshootAsync(AddLogCommand command)
    {
        if (GlobalData.EnableTroubleshoot)
        {
            var insert = new TroubleshootEntity()
            {
                Context = command.Context,
                Log = $"{_versionNumber}-{command.Context}-{command.Message}",
                StartedAt = command.At,
                LastOccurredAt = DateTime.UtcNow,
                InsertedAt = DateTime.UtcNow
            };

            // AvoidDupes selects between hash-based merging into one counted row and a plain
            // append of a new row per call.
            if (command.AvoidDupes)
            {
                var hashKey = GenerateSha256Hash(insert.Log);
                if (hashKey != null)
                {
                    try
                    {
                        var ctx = await _dbContextFactory.CreateDbContextAsync();
                        await using (ctx)
                        {
                            var existingEntry = await ctx.Troubleshoots.FirstOrDefaultAsync(e => e.HashKey == hashKey);
                            if (existingEntry != null)
                            {
                                existingEntry.Count += 1;
                                existingEntry.LastOccurredAt = DateTime.UtcNow;
                                ctx.Troubleshoots.Update(existingEntry);
                                await ctx.SaveChangesAsync();
                            }
                            else
                            {
                                insert.HashKey = hashKey;
                                await ctx.Troubleshoots.AddAsync(insert);
                                await ctx.SaveChangesAsync();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure opening the context, querying or saving sends the message to
                        // the application logger instead.
                        LogInsteadOfStoring(command);
                    }
                }
            }
            else
            {
                try
                {
                    // Rows appended here keep HashKey unset.
                    var ctx = await _dbContextFactory.CreateDbContextAsync();
                    await using (ctx)
                    {
                        await ctx.Troubleshoots.AddAsync(insert);
                        await ctx.SaveChangesAsync();
                    }
                }
                catch (Exception)
                {
                    LogInsteadOfStoring(command);
                }
            }
        }
    }

    /// <summary>
    /// When the troubleshoot table can't be written, the message goes to the application logger.
    /// </summary>
    private void LogInsteadOfStoring(AddLogCommand command)
    {
        try
        {
            // Logger failures are swallowed, so troubleshoot writing never throws back into
            // Handle.
            _logger.Log(command.LogLevel, command.Message);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the digest as a 64-character lowercase hex string, or null if any step throws.
    /// </summary>
    private static string GenerateSha256Hash(string inputString)
    {
        try
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(inputString));
            var builder = new StringBuilder();

            // Each of the 32 digest bytes becomes two hex digits.
            foreach (var b in bytes)
            {
                builder.Append(b.ToString("x2")); // Converting byte to hexadecimal string
            }

            return builder.ToString();
        }
        catch (Exception)
        {
        }

        return null;
    }

}
