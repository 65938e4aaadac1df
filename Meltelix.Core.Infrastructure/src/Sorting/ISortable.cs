/*
 * Declares a single read-write int property, SortOrder.
 */
namespace Meltelix.Core.Infrastructure.Sorting;

public interface ISortable
{
    int SortOrder { get; set; }
}
