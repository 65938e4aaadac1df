/*
 * Base class that gives entities nullable insert, update and delete timestamps.
 */
using System;

namespace Meltelix.Core.Infrastructure.Repository
{
	public abstract class EntityBase
	{
		public DateTime? InsertedDate { get; set; }
		public DateTime? UpdatedDate { get; set; }
		public DateTime? DeletedDate { get; set; }
	}
}
