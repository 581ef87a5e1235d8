namespace Golems.WinForms.Editors;

internal static class PropertyGridExtensions
{
    /// <summary>
    /// The labels from the top category down to the selected row, which still name the same row
    /// once the grid has been filled again; empty when no row is selected.
    /// </summary>
    public static string[] GetSelectedGridItemPath(this PropertyGrid propertyGrid)
    {
        var path = new List<string>();

        for (var item = propertyGrid.SelectedGridItem; item != null && item.GridItemType != GridItemType.Root; item = item.Parent)
        {
            path.Add(item.Label ?? "");
        }

        path.Reverse();
        return path.ToArray();
    }

    /// <summary>
    /// Selects the row that a path from GetSelectedGridItemPath names, as far down as it is found.
    /// </summary>
    public static void SelectGridItemByPath(this PropertyGrid propertyGrid, string[] path)
    {
        var item = propertyGrid.SelectedGridItem;

        while (item?.Parent != null)
        {
            item = item.Parent;
        }

        foreach (var label in path)
        {
            var child = item?.GridItems.Cast<GridItem>().FirstOrDefault(x => x.Label == label);

            if (child == null)
            {
                break;
            }

            item = child;
        }

        if (item != null && item.GridItemType != GridItemType.Root)
        {
            propertyGrid.SelectedGridItem = item;
        }
    }
}
