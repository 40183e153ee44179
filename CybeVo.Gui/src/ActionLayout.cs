using System.Windows;
using System.Windows.Controls;
using CybeVo.App;

namespace CybeVo.Gui;

/// <summary>Picks one of JobsWindow's layout states for the room it has.</summary>
public static class ActionLayout
{
    /// <summary>What the facts (label, path box, Browse) need to stay usable beside the actions.</summary>
    private const double FactsWidth = 420;

    /// <summary>
    /// "FactsBesideActions" when the facts and every action fit on one line, "Cards" when the actions
    /// fit side by side under the facts, else "StackedActions". Screen-reader vision always stacks,
    /// so the actions are read one after another in their order.
    /// </summary>
    public static string ModeName(FrameworkElement actions, double contentWidth, VisionMode vision)
    {
        if (vision == VisionMode.ScreenReader)
            return "StackedActions";
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        double needed = 0;
        // The actions side by side need the sum of their widths, whichever way the panel stacks now.
        foreach (var child in (actions as Panel)?.Children.OfType<UIElement>() ?? Enumerable.Empty<UIElement>())
        {
            child.Measure(infinite);
            needed += child.DesiredSize.Width;
        }
        if (contentWidth >= FactsWidth + needed)
            return "FactsBesideActions";
        return contentWidth >= needed ? "Cards" : "StackedActions";
    }
}
