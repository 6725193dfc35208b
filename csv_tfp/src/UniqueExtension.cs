/*
 * Renames repeated strings so each one differs while keeping the list's order: the first copy
 * keeps its name and later copies gain suffixes 2, 3 and so on. Items are paired with their
 * positions, grouped by value, suffixed by their place within the group, then sorted back by
 * position.
 */
using System.Collections.Generic;
using System.Linq;

namespace csv_tfp
{
    internal static class UniqueExtension
    {
        internal static List<string> Unique(this List<string> List)
        {
            var DupList = List.Select(
                (Item, Index) => new { Item = Item, Index = Index });

            // For A,B,A, group A holds positions 0 and 2 and yields A and A2, so sorting gives
            // A,B,A2.
            var UniqueList = DupList.GroupBy(
                IndexedItem => IndexedItem.Item)

                                    .SelectMany(
                Group => Group.Select(
                (GroupItem, GroupIndex) =>
                           new
                           {
                               Index = GroupItem.Index,
                               UniqueItem = GroupItem.Item +
                                            (GroupIndex == 0 ? string.Empty :
                                             checked(GroupIndex + 1).ToString())
                           }))

                                                            .OrderBy(
                IndexedUniqueItem => IndexedUniqueItem.Index)

                                                    .Select(
                IndexedUniqueItem =>
                           IndexedUniqueItem.UniqueItem).ToList();
            // A new name can meet one already in the list (A,A,A2 would give A,A2,A2), so repeat until all differ.
            return UniqueList.Distinct().Count() == UniqueList.Count ? UniqueList : UniqueList.Unique();
        }
    }
}
