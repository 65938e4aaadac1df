/*
 * Declares one read-write int property, CurrentDbType, with no further constraints.
 */
namespace Meltelix.Core.Infrastructure.Repository;

public interface IDbType
{
    int CurrentDbType { get; set; }
}
