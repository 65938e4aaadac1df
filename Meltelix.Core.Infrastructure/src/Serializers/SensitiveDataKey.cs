/*
 * Holds one versioned key for a tenant and product; the unprotection resolver uses Key and Version
 * to fall back to older keys.
 */
using System;

namespace Meltelix.Core.Infrastructure.Serializers;

public class SensitiveDataKey
{
   public Guid Id { get; set; }

   public Guid TenantId { get; set; }

   public int ProductId { get; set; }

   public string Key { get; set; }

   //used for key rotation
   public int Version { get; set; }

   public DateTime InsertedDate { get; set; }

   public Guid? RequestedBy { get; set; }

   public Guid? RequestorTenantId { get; set; }
}
