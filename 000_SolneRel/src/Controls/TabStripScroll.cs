/*
 * A row of tabs wider than the window scrolls sideways: the mouse wheel over the strip scrolls it,
 * and the selected tab is brought into view when it changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;

namespace SolneRel.Controls;

public static class TabStripScroll
{
    public static void Attach(ScrollViewer scroller, SelectingItemsControl strip)
    {
        scroller.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            double d = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;
            scroller.Offset = new Vector(Math.Max(0, scroller.Offset.X - d * 60), scroller.Offset.Y);
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        strip.SelectionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (strip.SelectedIndex >= 0 && strip.ContainerFromIndex(strip.SelectedIndex) is Control c) c.BringIntoView();
        });
    }
}
