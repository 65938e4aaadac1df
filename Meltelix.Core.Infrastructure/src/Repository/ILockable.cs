/*
 * Declares a read-write nullable bool IsLocked, allowing null besides true and false.
 */
namespace Meltelix.Core.Infrastructure.Repository;

public interface ILockable
{
    bool? IsLocked { get; set; }
}
