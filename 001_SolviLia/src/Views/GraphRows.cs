using System.Windows;
using System.Windows.Controls;

namespace SolviLia.Views;

/// <summary>
/// Collapses or restores the splitter and graph rows of a panel view with a graph.
/// </summary>
internal static class GraphRows
{
    public static void Update(RowDefinition splitterRow, RowDefinition graphRow, bool collapsed)
    {
        if (collapsed)
        {
            // Auto heights with zero minimums let both rows shrink to their content while
            // collapsed.
            splitterRow.Height = GridLength.Auto;
            splitterRow.MinHeight = 0;
            graphRow.Height = GridLength.Auto;
            graphRow.MinHeight = 0;
        }
        else
        {
            splitterRow.Height = new GridLength(6);
            graphRow.MinHeight = 160;
            // Restores 220 after Auto or a height under 50, but keeps a height the user dragged.
            if (graphRow.Height == GridLength.Auto || graphRow.Height.Value < 50)
                graphRow.Height = new GridLength(220);
        }
    }
}
