/*
 * Maps the LiteDbToSqliteMigrations table, keyed by table name, so each table has at most one
 * completion flag and insertion time.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System;

namespace Pelridex.Shared.Infrastructure.RepositoryServices.SqliteDb.Entities;

[Table("LiteDbToSqliteMigrations")]
[PrimaryKey(nameof(TableName))]
public class MigrationStatusEntity
{
	public string TableName { get; set; }

	public bool IsCompleted { get; set; }

	public DateTime InsertedDateTime { get; set; }
}
