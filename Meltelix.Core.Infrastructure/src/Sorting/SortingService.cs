/*
 * Moves one item of a sortable list to a new sort position by renumbering the items in between,
 * changing SortOrder on the items themselves. Positions are SortOrder values, not list indices.
 */
#nullable enable

using System.Collections.Generic;
using System.Linq;

namespace Meltelix.Core.Infrastructure.Sorting;

public static class SortingService
{
    public static List<ISortable> Reorder(
        List<ISortable> sortableList,
        int currentPosition,
        int newPosition)
    {
        // Nothing to reorder: the same list instance comes back, null included.
        if (sortableList == null
            || !sortableList.Any()
            || sortableList.Count == 1
            || currentPosition == newPosition)
        {
            return sortableList;
        }
        // Moving towards the end: the item at currentPosition takes newPosition and each item in
        // between moves forward by one; with orders 1..5 and 2→4, items 3 and 4 become 2 and 3.
        if (newPosition > currentPosition)
        {
            // calculate delta
            var entityForPositioningList = sortableList.Where
                (x => x.SortOrder >= currentPosition && x.SortOrder <= newPosition).ToList();

            if (entityForPositioningList.Any())
            {
                // use delta to set new order
                entityForPositioningList.ForEach(
                    currentItem =>
                    {
                        currentItem.SortOrder =
                            (currentItem.SortOrder == currentPosition)
                                ? newPosition
                                : currentItem.SortOrder - 1;
                    });
            }

            // A new list sorted by the renumbered SortOrder is returned.
            return sortableList.OrderBy(x => x.SortOrder).ToList();
        }
        else
        {
            // calculate delta
            var entityForPositioningList = sortableList.Where
                (x => x.SortOrder >= newPosition && x.SortOrder <= currentPosition).ToList();

            if (entityForPositioningList.Any())
            {
                // use delta to set new order
                entityForPositioningList.ForEach(
                    currentItem =>
                    {
                        currentItem.SortOrder =
                            (currentItem.SortOrder == currentPosition)
                                ? newPosition
                                : currentItem.SortOrder + 1;
                    });

                return sortableList.OrderBy(x => x.SortOrder).ToList();
            }
        }

        return sortableList;
    }
}
